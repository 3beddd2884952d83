/* Stand-in of the Unity game's native player, for 003's mod. Like the game it embeds Mono (this machine's
   libmonosgen-2.0), loads Assembly-CSharp and the mod, calls InitMod on the mod's IModApi classes, then Start on
   the behaviours, fires ModEvents.GameStartDone and runs three Update frames with F6 pressed in the second.
   Usage: gamehost DATA_PATH PERSISTENT_DATA_PATH MONO_CONFIG MOD_DLL   (run.sh lays these out) */
#include <stdio.h>
#include <string.h>
#include <mono/jit/jit.h>
#include <mono/metadata/assembly.h>
#include <mono/metadata/mono-config.h>
#include <mono/metadata/tokentype.h>

static MonoDomain *dom;
static MonoImage *game;

static MonoClass *cls(const char *ns, const char *name) { return mono_class_from_name(game, ns, name); }

/* Calls a method (private ones too, as Unity calls Start/Update), looked up along the class chain. */
static MonoObject *call(MonoClass *k, const char *name, int n, void *obj, void **args)
{
    MonoMethod *m = NULL;
    for (; k && !(m = mono_class_get_method_from_name(k, name, n)); k = mono_class_get_parent(k));
    if (!m) return NULL;
    MonoObject *exc = NULL, *r = mono_runtime_invoke(m, obj, args, &exc);
    if (exc) mono_print_unhandled_exception(exc);
    return r;
}

static void set_static(MonoClass *k, const char *field, void *v)
{
    mono_field_static_set_value(mono_class_vtable(dom, k), mono_class_get_field_from_name(k, field), v);
}

int main(int argc, char **argv)
{
    if (argc != 5) { fprintf(stderr, "usage: %s DATA_PATH PERSISTENT_DATA_PATH MONO_CONFIG MOD_DLL\n", argv[0]); return 2; }
    setvbuf(stdout, NULL, _IOLBF, 0);
    mono_config_parse(NULL);    /* this machine's Mono config */
    mono_config_parse(argv[3]); /* the game's own, with its dll maps */
    dom = mono_jit_init_version("UnityHost", "v4.0.30319");
    char path[4096];
    snprintf(path, sizeof path, "%s/Managed/Assembly-CSharp.dll", argv[1]);
    MonoAssembly *ga = mono_domain_assembly_open(dom, path), *ma = ga ? mono_domain_assembly_open(dom, argv[4]) : NULL;
    if (!ma) { fprintf(stderr, "cannot load %s\n", ga ? argv[4] : path); return 1; }
    game = mono_assembly_get_image(ga);
    set_static(cls("UnityEngine", "Application"), "s_DataPath", mono_string_new(dom, argv[1]));
    set_static(cls("UnityEngine", "Application"), "s_PersistentDataPath", mono_string_new(dom, argv[2]));

    MonoImage *mod = mono_assembly_get_image(ma);
    MonoClass *api = cls("", "IModApi");
    MonoObject *modInstance = mono_object_new(dom, cls("", "Mod"));
    mono_runtime_object_init(modInstance);
    for (int row = 2, rows = mono_image_get_table_rows(mod, MONO_TABLE_TYPEDEF); row <= rows; row++) /* row 1: <Module> */
    {
        MonoClass *k = mono_class_get(mod, MONO_TOKEN_TYPE_DEF | row);
        if (!mono_class_is_assignable_from(api, k)) continue;
        MonoObject *o = mono_object_new(dom, k);
        mono_runtime_object_init(o);
        printf("[host] %s.InitMod\n", mono_class_get_name(k));
        void *a[] = { modInstance };
        call(k, "InitMod", 1, o, a);
    }

    void *t[] = { mono_type_get_object(dom, mono_class_get_type(cls("UnityEngine", "MonoBehaviour"))) };
    MonoArray *bs = (MonoArray *)call(cls("UnityEngine", "Object"), "FindObjectsOfType", 1, NULL, t);
    int nb = (int)mono_array_length(bs);
    printf("[host] Start (%d behaviours)\n", nb);
    for (int i = 0; i < nb; i++) { MonoObject *b = mono_array_get(bs, MonoObject *, i); call(mono_object_get_class(b), "Start", 0, b, NULL); }

    printf("[host] ModEvents.GameStartDone\n");
    MonoClass *ev = cls("", "ModEvents");
    MonoObject *gsd = NULL;
    mono_field_static_get_value(mono_class_vtable(dom, ev), mono_class_get_field_from_name(ev, "GameStartDone"), &gsd);
    char data[16] = { 0 };
    void *d[] = { data };
    call(mono_object_get_class(gsd), "Invoke", 1, gsd, d);

    for (int f = 1; f <= 3; f++)
    {
        int key = f == 2 ? 287 : 0; /* KeyCode.F6 goes down in frame 2 */
        set_static(cls("UnityEngine", "Input"), "s_KeyDown", &key);
        printf("[host] frame %d%s\n", f, key ? " (F6 down)" : "");
        for (int i = 0; i < nb; i++) { MonoObject *b = mono_array_get(bs, MonoObject *, i); call(mono_object_get_class(b), "Update", 0, b, NULL); }
    }
    mono_jit_cleanup(dom);
    return 0;
}
