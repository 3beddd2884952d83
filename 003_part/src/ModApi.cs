/*
 * Reads the field layouts of game classes from the running Mono runtime by loading its native
 * library and calling its embedding API through delegates. ModApi creates a persistent GameObject
 * that carries OffsetsDump and runs a one-time boot pass right away. The component repeats the
 * work when game start completes and whenever F6 is pressed. Every pass first goes through
 * ResolveApi, which loads the runtime module and caches the function pointers in static fields
 * that all calls share. DumpAll logs a fixed set of global-namespace classes, and SweepAll logs
 * the classes listed in a text file beside the mod assembly, then copies that output to a file in
 * the persistent data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

/// <summary>
/// Entry object called through IModApi; InitMod does all of the setup in a single call.
/// </summary>
public class ModApi : IModApi
{
    public void InitMod(Mod _modInstance)
    {
        // The GameObject hosts the component so Unity calls its Start and Update;
        // DontDestroyOnLoad keeps it alive across scene loads, so the F6 key keeps working after
        // level changes.
        var go = new GameObject("TorleVia");
        go.AddComponent<OffsetsDump>();
        UnityEngine.Object.DontDestroyOnLoad(go);
        Log.Out("[TorleVia] v1.7 loaded. F6 to re-dump; full sweep runs on boot.");
        // Runs the first full pass synchronously during mod init; the later Start call finds
        // _bootSweepDone set and returns at once.
        OffsetsDump.RunBootSweep();
    }
}

/// <summary>
/// Unity component whose static members hold the resolved runtime functions and do the dumping; its
/// instance methods only wire those statics to game events and keyboard input.
/// </summary>
public class OffsetsDump : MonoBehaviour
{
    private const string MAC_MONO = "libmonobdwgc-2.0.dylib";
    private const string WIN_MONO = "UnityPlayer.dll";
    private const string WIN_MONO_FALLBACK = "mono-2.0-bdwgc.dll";
    private const int RTLD_LAZY = 1;
    private const uint MONO_FIELD_ATTR_STATIC = 16u;
    private const uint TABLE_TYPEDEF = 2u;
    /// <summary>
    /// Filled by OnAssembly during a mono_assembly_foreach call; the native callback has no other
    /// place to put results, so CollectAssemblies clears this list first and hands back a copy.
    /// </summary>
    private static readonly List<IntPtr> _assemblyCollector = new List<IntPtr>();

    /// <summary>
    /// Names that DumpAll looks up in the empty namespace of each loaded image; each name is logged
    /// once, from the first image that resolves it.
    /// </summary>
    private static readonly string[] TARGETS = new[]
    {
        "GameManager","World","LocalPlayerData","GameRandom","WeatherManager",
        "Entity","EntityAlive","EntityPlayer","EntityPlayerLocal","EntityZombie","EntityAnimal","EntityEnemyAnimal","EntityVulture",
        "EntityItem","EntitySupplyCrate","EntityLootContainer","EntityTurret","EntityVehicle",
        "EntityCar","EntityMinibike","Entity4x4Truck","EntityMotorcycle","EntityGyrocopter",
        "EntityDrone","EntityCart","EntityNPC","EntityTrader","EntityBandit","EntitySoldier",
        "EntitySpider","EntityGhost","EntitySpawnBlocker","EntityEgg","EntityFallingBlock","EntityStaticLootContainer",
        "EntityChicken","EntityRabbit","EntityPig","EntityBoar","EntityBear","EntityStag","EntityWolf","EntityDireWolf","EntityCoyote",
        "ItemValue","ItemStack","ItemClass","ItemInventoryData","Block","BlockValue","Chunk","DamageSource","Prefab",
        "EntityStats","MultiPlayerManager","NetPackageEntityEvent"
    };

    private static readonly string[] SWEEP_PREFIXES = new[]
    {
        "Entity","Block","Item","Game","World","Chunk","Loot","Quest"
    };

    /// <summary>
    /// Set before the boot pass runs, so RunBootSweep never retries a pass that threw; F6 and game
    /// start call the dump methods directly instead.
    /// </summary>
    private static bool _bootSweepDone;

    // --- mono api delegates ---
    private delegate void MonoAssemblyIter(IntPtr assembly, IntPtr user_data);
    /// <summary>
    /// These signatures mirror native Mono embedding functions, and Get&lt;T&gt; turns exported
    /// symbols into instances of them; ClassFromName marshals both names as ANSI C strings.
    /// </summary>
    private delegate void AssemblyForeachFunc(MonoAssemblyIter callback, IntPtr user_data);
    private delegate IntPtr AssemblyGetImage(IntPtr assembly);
    private delegate IntPtr ClassFromName(IntPtr image, [MarshalAs(UnmanagedType.LPStr)] string ns, [MarshalAs(UnmanagedType.LPStr)] string name);
    private delegate IntPtr ClassGet(IntPtr image, uint token);
    /// <summary>
    /// The iterator is an opaque cursor advanced by Mono: start it at IntPtr.Zero and pass the same
    /// variable back on each call until the function returns IntPtr.Zero.
    /// </summary>
    private delegate IntPtr ClassGetFields(IntPtr klass, ref IntPtr iter);
    private delegate uint ClassGetInstanceSize(IntPtr klass);
    private delegate uint FieldGetFlags(IntPtr field);
    private delegate IntPtr FieldGetName(IntPtr field);
    private delegate int FieldGetOffset(IntPtr field);
    private delegate IntPtr GetRootDomain();
    private delegate IntPtr ImageGetName(IntPtr image);
    private delegate IntPtr ImageGetTableInfo(IntPtr image, int table_id);
    private delegate int ImageGetTableRows(IntPtr table);
    private delegate uint MetadataDecodeRowCol(IntPtr table, int row, int col);
    private delegate IntPtr MetadataStringHeap(IntPtr image, uint index);

    /// <summary>
    /// Function pointers cached by ResolveApi; the flags and instance-size functions are optional
    /// and are null-checked wherever they are called.
    /// </summary>
    private static GetRootDomain _monoGetRootDomain;
    private static AssemblyForeachFunc _monoAssemblyForeach;
    private static AssemblyGetImage _monoAssemblyGetImage;
    private static ImageGetTableInfo _monoImageGetTableInfo;
    private static ImageGetTableRows _monoImageGetTableRows;
    private static MetadataDecodeRowCol _monoMetadataDecodeRowCol;
    private static MetadataStringHeap _monoMetadataStringHeap;
    private static ImageGetName _monoImageGetName;
    private static ClassGet _monoClassGet;
    private static ClassFromName _monoClassFromName;
    private static ClassGetFields _monoClassGetFields;
    private static FieldGetOffset _monoFieldGetOffset;
    private static FieldGetName _monoFieldGetName;
    private static FieldGetFlags _monoFieldGetFlags;
    private static ClassGetInstanceSize _monoClassGetInstanceSize;
    /// <summary>
    /// Set only after every required symbol resolved; while it is false, each ResolveApi call loads
    /// the library and looks up all symbols again.
    /// </summary>
    private static bool _apiResolved;

    // --- native library loading ---
    [DllImport("kernel32.dll", EntryPoint = "LoadLibrary", CharSet = CharSet.Unicode)]
    private static extern IntPtr LoadLibrary(string name);
    [DllImport("kernel32.dll", EntryPoint = "GetProcAddress")]
    private static extern IntPtr GetProcAddress(IntPtr lib, string name);
    [DllImport("libc.dylib", EntryPoint = "dlopen")]
    private static extern IntPtr dlopen(string name, int mode);
    [DllImport("libc.dylib", EntryPoint = "dlsym")]
    private static extern IntPtr dlsym(IntPtr handle, string symbol);

    /// <summary>
    /// Callback for mono_assembly_foreach; it drops null assembly pointers.
    /// </summary>
    private static void OnAssembly(IntPtr assembly, IntPtr userData) { if (assembly != IntPtr.Zero) _assemblyCollector.Add(assembly); }
    /// <summary>
    /// Clears the shared list, lets Mono enumerate the loaded assemblies into it, then returns a
    /// copy so a later collection cannot change a list that is still being iterated.
    /// </summary>
    private static List<IntPtr> CollectAssemblies() { _assemblyCollector.Clear(); _monoAssemblyForeach(OnAssembly, IntPtr.Zero); return new List<IntPtr>(_assemblyCollector); }

    // entry point for the boot sweep (called from ModApi.InitMod).
    public static void RunBootSweep()
    {
        if (_bootSweepDone) return;
        _bootSweepDone = true;
        // Any exception from resolution or dumping is logged rather than thrown, so a failure
        // cannot abort mod init.
        try { DumpAll(); SweepAll(); }
        catch (Exception e) { Log.Out("[TorleVia] boot sweep failed: " + e); }
    }

    /// <summary>
    /// Unity calls this once before the first Update; the empty catch means a failed handler
    /// registration still leaves F6 dumping available.
    /// </summary>
    private void Start()
    {
        // already done at boot; no-op.
        RunBootSweep();
        try { ModEvents.GameStartDone.RegisterHandler(OnGameStartDone); } catch { }
    }
    /// <summary>
    /// Repeats the dump once the game start completes; DumpAll ends by running the sweep as well.
    /// </summary>
    private void OnGameStartDone(ref ModEvents.SGameStartDoneData _data)
    {
        try { DumpAll(); }
        catch (Exception e) { Log.Out("[TorleVia] start-dump failed: " + e); }
    }

    private void Update()
    {
        // GetKeyDown is true only in the frame the key goes down, so holding F6 triggers just one
        // pass.
        if (Input.GetKeyDown(KeyCode.F6)) SafeSweep();
    }

    /// <summary>
    /// Manual pass with the same exception logging as the boot pass but without the once-only flag.
    /// </summary>
    private void SafeSweep() { try { DumpAll(); SweepAll(); } catch (Exception e) { Log.Out("[TorleVia] F6 dump failed: " + e); } }

    // --- platform-agnostic library resolution ---
    private static bool IsWindows() { return Application.platform == RuntimePlatform.WindowsPlayer; }

    /// <summary>
    /// Tries candidate module paths in order and returns the first handle that both loads and
    /// exports mono_get_root_domain, or IntPtr.Zero when none qualifies. Bare file names fall back
    /// to the OS loader's own search path.
    /// </summary>
    private static IntPtr ResolveLibrary()
    {
        string dataPath = Application.dataPath;
        var candidates = new List<string>();
        if (IsWindows())
        {
            candidates.Add(Combine(dataPath, "..", "MonoBleedingEdge", "EmbedRuntime", WIN_MONO_FALLBACK));
            candidates.Add(WIN_MONO_FALLBACK);
            candidates.Add(WIN_MONO); // UnityPlayer.dll itself exports these symbols on some builds
            candidates.Add(WIN_MONO_FALLBACK);
        }
        else
        {
            candidates.Add(Combine(dataPath, "..", "..", "Frameworks", "Mono", "EmbedRuntime", MAC_MONO));
            candidates.Add(Combine(dataPath, "..", "MonoBleedingEdge", "EmbedRuntime", MAC_MONO));
            candidates.Add(MAC_MONO);
        }

        foreach (var c in candidates)
        {
            // Non-Windows players use dlopen with RTLD_LAZY, which defers resolving the module's
            // own symbols until they are first used.
            IntPtr lib = IsWindows() ? LoadLibrary(c) : dlopen(c, RTLD_LAZY);
            Log.Out("[TorleVia] Try '" + c + "' -> " + (lib != IntPtr.Zero ? "loaded" : "failed"));
            if (lib == IntPtr.Zero) continue;

            // Verify this module actually exports the probe symbol before committing.
            IntPtr probe = IsWindows() ? GetProcAddress(lib, "mono_get_root_domain") : dlsym(lib, "mono_get_root_domain");
            if (probe != IntPtr.Zero)
                return lib;
            Log.Out("[TorleVia]   probe missing - trying next candidate");
        }
        Log.Out("[TorleVia] ! no usable mono runtime module found");
        return IntPtr.Zero;
    }

    /// <summary>
    /// Folds Path.Combine over each part in order; '..' segments stay in the text and the OS loader
    /// resolves them, so 'X/Game_Data' plus '..' and 'MonoBleedingEdge' gives
    /// 'X/Game_Data/../MonoBleedingEdge'.
    /// </summary>
    private static string Combine(string p, params string[] parts) { string s = p; foreach (var x in parts) s = Path.Combine(s, x); return s; }

    // --- resolve the Mono functions we need from the runtime library ---
    private static bool ResolveApi()
    {
        if (_apiResolved) return true;

        IntPtr lib = ResolveLibrary();
        if (lib == IntPtr.Zero)
        {
            Log.Out("[TorleVia] ! could not resolve mono runtime library");
            return false;
        }

        // Every symbol is looked up and logged before the required set is checked, so one log
        // shows all the missing functions rather than only the first.
        _monoGetRootDomain       = Get<GetRootDomain>(lib, "mono_get_root_domain");
        LogResolved("mono_get_root_domain", _monoGetRootDomain != null);
        _monoAssemblyForeach     = Get<AssemblyForeachFunc>(lib, "mono_assembly_foreach");
        LogResolved("mono_assembly_foreach", _monoAssemblyForeach != null);
        _monoAssemblyGetImage    = Get<AssemblyGetImage>(lib, "mono_assembly_get_image");
        LogResolved("mono_assembly_get_image", _monoAssemblyGetImage != null);
        _monoClassFromName       = Get<ClassFromName>(lib, "mono_class_from_name");
        LogResolved("mono_class_from_name", _monoClassFromName != null);
        _monoClassGetFields      = Get<ClassGetFields>(lib, "mono_class_get_fields");
        LogResolved("mono_class_get_fields", _monoClassGetFields != null);
        _monoFieldGetOffset      = Get<FieldGetOffset>(lib, "mono_field_get_offset");
        LogResolved("mono_field_get_offset", _monoFieldGetOffset != null);
        _monoFieldGetName        = Get<FieldGetName>(lib, "mono_field_get_name");
        LogResolved("mono_field_get_name", _monoFieldGetName != null);
        _monoFieldGetFlags       = Get<FieldGetFlags>(lib, "mono_field_get_flags");
        LogResolved("mono_field_get_flags", _monoFieldGetFlags != null);
        _monoClassGetInstanceSize= Get<ClassGetInstanceSize>(lib, "mono_class_get_instance_size");
        LogResolved("mono_class_get_instance_size [optional]", _monoClassGetInstanceSize != null);

        _monoImageGetTableInfo   = Get<ImageGetTableInfo>(lib, "mono_image_get_table_info");
        LogResolved("mono_image_get_table_info", _monoImageGetTableInfo != null);
        _monoImageGetTableRows   = Get<ImageGetTableRows>(lib, "mono_image_get_table_rows");
        LogResolved("mono_image_get_table_rows", _monoImageGetTableRows != null);
        _monoMetadataDecodeRowCol= Get<MetadataDecodeRowCol>(lib, "mono_metadata_decode_row_col");
        LogResolved("mono_metadata_decode_row_col", _monoMetadataDecodeRowCol != null);
        _monoMetadataStringHeap  = Get<MetadataStringHeap>(lib, "mono_metadata_string_heap");
        LogResolved("mono_metadata_string_heap", _monoMetadataStringHeap != null);
        _monoImageGetName        = Get<ImageGetName>(lib, "mono_image_get_name");
        LogResolved("mono_image_get_name", _monoImageGetName != null);
        _monoClassGet            = Get<ClassGet>(lib, "mono_class_get");
        LogResolved("mono_class_get", _monoClassGet != null);

        // Only these seven are required; DumpAll and SweepAll null-check the flags and
        // instance-size functions before calling them.
        if (_monoGetRootDomain == null || _monoAssemblyForeach == null || _monoAssemblyGetImage == null ||
            _monoClassFromName == null || _monoClassGetFields == null || _monoFieldGetOffset == null ||
            _monoFieldGetName == null)
        {
            Log.Out("[TorleVia] ! mono api resolution incomplete (see above)");
            return false;
        }

        _apiResolved = true;
        return true;
    }

    private static void LogResolved(string symbol, bool ok) { Log.Out("[TorleVia] resolve " + symbol + ": " + (ok ? "ok" : "MISSING")); }

    // --- function-pointer wrapper for per-OS native API ---
    private static T Get<T>(IntPtr lib, string symbol) where T : class
    {
        // The handle comes from ResolveLibrary, so the lookup must use the matching OS call:
        // GetProcAddress on Windows, dlsym elsewhere.
        IntPtr p = IsWindows() ? GetProcAddress(lib, symbol) : dlsym(lib, symbol);
        if (p == IntPtr.Zero) return null;
        // Wraps the raw address as a delegate of type T; nothing checks the signature at this
        // point, so T must match the native function exactly.
        return Marshal.GetDelegateForFunctionPointer(p, typeof(T)) as T;
    }

    // --- dump main ---
    private static void DumpAll()
    {
        // Returns quietly on failure because ResolveApi has already logged which step failed.
        if (!ResolveApi()) return;

        Log.Out("[TorleVia] ---- dumping offsets ----");

        // Mono object header size of two pointers, 16 bytes on 64-bit and 8 on 32-bit; it only
        // feeds the obj+ column and the closing summary line.
        int headerSize = IntPtr.Size == 8 ? 16 : 8;
        // Ordinal set of targets already dumped, so a name defined in several assemblies is
        // printed only from the first image that resolves it.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // A null root domain means no runtime domain is available, so assembly enumeration is not
        // attempted.
        IntPtr root = _monoGetRootDomain();
        if (root == IntPtr.Zero) { Log.Out("[TorleVia] ! null root domain"); return; }

        // enumerate loaded assemblies via the callback API
        foreach (var asm in CollectAssemblies())
        {
            IntPtr image = _monoAssemblyGetImage(asm);
            if (image == IntPtr.Zero) continue;

            foreach (var t in TARGETS)
            {
                if (seen.Contains(t)) continue;
                // Passing an empty namespace means only targets declared in the global namespace
                // can match.
                IntPtr klass = _monoClassFromName(image, "", t);
                if (klass == IntPtr.Zero) continue;
                seen.Add(t);

                // instance_size is optional - skip it when not resolved.
                if (_monoClassGetInstanceSize != null)
                {
                    uint sz = _monoClassGetInstanceSize(klass);
                    Log.Out("[TorleVia] == " + t + " == instance_size=0x" + sz.ToString("X"));
                }
                else
                {
                    Log.Out("[TorleVia] == " + t + " == instance_size=n/a");
                }

                IntPtr iter = IntPtr.Zero, field;
                while ((field = _monoClassGetFields(klass, ref iter)) != IntPtr.Zero)
                {
                    if (_monoFieldGetFlags != null)
                    {
                        uint flags = _monoFieldGetFlags(field);
                        // 0x10 is the Static bit of the ECMA-335 field attributes, and static
                        // fields have no per-object offset; if the flags function was not
                        // resolved, statics are printed too.
                        if ((flags & MONO_FIELD_ATTR_STATIC) != 0) continue;
                    }
                    int off = _monoFieldGetOffset(field);
                    string fname = Marshal.PtrToStringUTF8(_monoFieldGetName(field));
                    // The last column adds the header size, so on 64-bit an offset of 0x20 prints
                    // as offset=0x20 (obj+0x30).
                    Log.Out(string.Format("[TorleVia]   {0}:: {1} offset=0x{2:X}  (obj+0x{3:X})", t, fname, off, headerSize + off));
                }
            }
        }

        // Targets that no image matched are listed after the full scan.
        foreach (var t in TARGETS) if (!seen.Contains(t)) Log.Out("[TorleVia] ! not found in any assembly: " + t);

        Log.Out(string.Format("[TorleVia] ---- done. Mono object header = 0x{0:X} on this build ----", headerSize));
        Log.Out("[TorleVia] note: mono_field_get_offset reports offsets within the object,");
        Log.Out("[TorleVia]       INCLUDING the object header (class ptr at 0x0). Instance");
        Log.Out("[TorleVia]       data thus starts at obj+0x10 (64-bit) / obj+0x8 (32-bit).");
        Log.Out("[TorleVia]       Reader math = obj + offset. No extra header add.");

        // by-name sweep of the class list across all mono images.
        SweepAll();
    }

    private static bool SweepRelevant(string full)
    {
        foreach (var p in SWEEP_PREFIXES)
            if (full.StartsWith(p, StringComparison.Ordinal)) return true;
        // and a few exact ones
        return full == "DamageSource" || full == "StaticSpawner";
    }

    /// <summary>
    /// Reads one class per line from the list file, looks each class up across all loaded images,
    /// and logs its instance fields while collecting the same lines in a buffer for the dump file.
    /// </summary>
    private static void SweepAll()
    {
        if (!ResolveApi()) return;
        Log.Out("[TorleVia] ---- sweep: class list from evlatia_classnames.txt ----");
        // Uses the location of the mod's own assembly, so the list file must sit in the same
        // folder as the mod DLL.
        string path = Path.Combine(Path.GetDirectoryName(typeof(ModApi).Assembly.Location),
                                             "evlatia_classnames.txt");
        if (!File.Exists(path)) { Log.Out("[TorleVia] ! class list missing: " + path); return; }

        // collect all mono images into one list
        var imgs = new List<IntPtr>();
        foreach (var asmi in CollectAssemblies())
        {
            IntPtr im = _monoAssemblyGetImage(asmi);
            if (im != IntPtr.Zero) imgs.Add(im);
        }
        if (imgs.Count == 0) { Log.Out("[TorleVia] ! no mono images"); return; }

        int headerSize = IntPtr.Size == 8 ? 16 : 8;
        // The initial capacity is 1 << 20 = 1,048,576 chars; the builder still grows past that if
        // needed.
        var dump = new StringBuilder(1 << 20);
        int dumped = 0, notfound = 0;
        foreach (var raw in File.ReadAllLines(path))
        {
            string full = raw.Trim();
            if (full.Length == 0) continue;
            // The line format is namespace, tab, class name; with no tab, the whole line is a
            // global-namespace class. For 'Foo\tBar', ns is 'Foo', leaf is 'Bar' and qualifiedName
            // is 'Foo.Bar', and Trim turns '\tBar' into plain 'Bar'.
            int tab = full.IndexOf('\t');
            string ns = tab < 0 ? "" : full.Substring(0, tab);
            string leaf = tab < 0 ? full : full.Substring(tab + 1);
            string qualifiedName = string.IsNullOrEmpty(ns) ? leaf : ns + "." + leaf;
            // These lines count neither as dumped nor as not found, so they are absent from the
            // final totals.
            if (leaf.Length == 0 || qualifiedName.IndexOf('+') >= 0) continue;  // skip nested/blank
            // search every image for the class (by namespace + leaf)
            IntPtr klass = IntPtr.Zero;
            // The first image that resolves the name wins, and later images are not searched.
            foreach (var im in imgs)
            {
                klass = _monoClassFromName(im, ns, leaf);
                if (klass != IntPtr.Zero) break;
            }
            if (klass == IntPtr.Zero) { notfound++; continue; }

            // The instance size is not queried here even when the function is resolved; an
            // estimate follows the fields instead.
            string hdr = "[TorleVia] == " + qualifiedName + " == instance_size=n/a";
            Log.Out(hdr); dump.AppendLine(hdr);
            IntPtr fIter = IntPtr.Zero, field;
            // maxEnd holds the largest instance field offset seen and stays -1 when no instance
            // field was listed.
            int maxEnd = -1, shown = 0;
            const int MAX_FIELDS_PER_CLASS = 64;
            while ((field = _monoClassGetFields(klass, ref fIter)) != IntPtr.Zero)
            {
                // The cap check comes before the static test, so after 64 instance fields are
                // shown, the next field of any kind prints the note and ends the loop.
                if (shown >= MAX_FIELDS_PER_CLASS) { string line0 = "   ... (+more fields)"; Log.Out("[TorleVia] " + line0); dump.AppendLine("[TorleVia] " + line0); break; }
                // Static fields are skipped before counting, so they use none of the 64-field
                // budget.
                if (_monoFieldGetFlags != null && (_monoFieldGetFlags(field) & MONO_FIELD_ATTR_STATIC) != 0) continue;
                int off = _monoFieldGetOffset(field);
                if (off > maxEnd) maxEnd = off;
                string fname = PtrString(_monoFieldGetName(field));
                string line = string.Format("[TorleVia]   {0}:: {1} offset=0x{2:X}  (obj+0x{3:X})", qualifiedName, fname, off, headerSize + off);
                Log.Out(line); dump.AppendLine(line);
                shown++;
            }
            // The estimate is the largest offset plus two pointer sizes, for example 0x48 + 16 =
            // 0x58 on 64-bit; classes with no listed instance field get no estimate.
            if (maxEnd >= 0) { string eq = string.Format("   [instance_size approx: 0x{0:X}]", maxEnd + 2 * IntPtr.Size); Log.Out("[TorleVia] " + eq); dump.AppendLine("[TorleVia] " + eq); }
            // Counts every class that resolved, including classes whose fields were all static or
            // absent.
            dumped++;
        }
        Log.Out("[TorleVia] ---- sweep done: " + dumped + " dumped, " + notfound + " not-found ----");

        // mirror the sweep to a plain file in our save dir so we can read it offline
        if (dumped == 0) return;
        // The file is written only when at least one class was dumped, it is replaced on every
        // sweep, and a write failure is logged without throwing.
        try
        {
            string dumpPath = Path.Combine(Application.persistentDataPath, "offsets_dump.txt");
            File.WriteAllText(dumpPath, dump.ToString());
            Log.Out("[TorleVia] full dump mirrored to " + dumpPath);
        }
        catch (Exception e) { Log.Out("[TorleVia] ! could not write dump file: " + e); }
    }

    // native string -> managed (handles null/empty pointers; mono returns char* not a marshalled string)
    private static string PtrString(IntPtr p)
    {
        // The ?? keeps the result non-null, so the string.Format calls never receive a null field
        // name.
        return p == IntPtr.Zero ? "" : (Marshal.PtrToStringUTF8(p) ?? "");
    }
}
