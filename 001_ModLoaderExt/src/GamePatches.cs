/*
 * Applies this assembly's Harmony patches and adds guards around the game's settings file, reload
 * hotkey and player stats. ApplyAllPatches creates one Harmony instance and runs a class processor
 * for each class that carries a HarmonyPatch attribute. It then logs the methods that instance
 * owns; HarmonySilent hides patch methods from that log but does not stop them being applied. The
 * nested patch classes send GlobalSettings Load and Save through UserSettingsFileGuard, poll a
 * reload hotkey from the HUD input handler, and normalize draw distance before stats are saved.
 * DisableAll uses the id set by ApplyAllPatches, so it removes nothing unless ApplyAllPatches ran
 * first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using ModLoader;
using Newtonsoft.Json;
using Microsoft.Xna.Framework.Input;
using DNA.CastleMinerZ;
using DNA.Drawing;
using DNA.Drawing.UI;
using DNA.Input;
using DNA.Net.GamerServices;
using DNA.Net.Lidgren;
using DNA.CastleMinerZ.Net.Steam;
using DNA.CastleMinerZ.UI;
using DNA.CastleMinerZ.GraphicsProfileSupport;

namespace ModLoaderExt
{
    // Centralizer for all Harmony patching for the game.
    // - ApplyAllPatches(): patches all classes with [HarmonyPatch] (skips any with [HarmonySilent])
    // - Logs each patched method and every Prefix/Postfix/Transpiler (skips silent ones)
    // - Ends with ModLoader LogSystem line-style summary
    // - DisableAll(): clean unpatch on session shutdown
    internal partial class GamePatches
    {
        /// <summary>
        /// Keyed by provider instance, so an entry lasts as long as its provider without keeping
        /// that provider alive.
        /// </summary>
        private static readonly ConditionalWeakTable<SteamNetworkSessionProvider, PendingSteamHostJoinInfo> _pendingSteamHostJoinInfo = new ConditionalWeakTable<SteamNetworkSessionProvider, PendingSteamHostJoinInfo>();
        /// <summary>
        /// Reflection handle for the private "_steamAPI" field, resolved once when the class
        /// initializes; AccessTools.Field yields null if no such field exists, so code reading it
        /// must check for null first.
        /// </summary>
        private static readonly FieldInfo SteamApiField = AccessTools.Field(typeof(SteamNetworkSessionProvider), "_steamAPI");
        private static readonly FieldInfo LocalPlayerGidField = AccessTools.Field(typeof(NetworkSessionProvider), "_localPlayerGID");

        /// <summary>
        /// Both stay null until ApplyAllPatches runs; the id also drives the owner filter in the
        /// log pass and the UnpatchAll call.
        /// </summary>
        private static Harmony _harmony;
        private static string _harmonyId;

        /// <summary>
        /// IsSilent reads this attribute with inherit false, so it must sit on the patch method
        /// itself or on its directly declaring class.
        /// </summary>
        [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
        internal sealed class HarmonySilentAttribute : Attribute { }

        // Apply all patches
        public static void ApplyAllPatches()
        {
            LogSystem.Log("[Harmony] Starting game patching.");

            // unique ID based on namespace + ".patches"
            _harmonyId = $"castleminerz.mods.{typeof(GamePatches).Namespace}.patches";
            // With namespace ModLoaderExt the id becomes "castleminerz.mods.ModLoaderExt.patches";
            // a second call replaces _harmony but reuses the id, so DisableAll still removes
            // patches from both calls.
            _harmony = new Harmony(_harmonyId);

            // Scan const types that carry [HarmonyPatch]
            var asm = typeof(GamePatches).Assembly;
            // These count patch classes, not patched methods: a class whose processor throws adds
            // one to failed, and later classes are still tried.
            int ok = 0, failed = 0;

            foreach (var t in EnumeratePatchTypes(asm))
            {
                try
                {
                    // THIS line actually applies the patch. It is the one that makes it real.
                    var patched = _harmony.CreateClassProcessor(t)?.Patch(); // list of patched targets
                    ok++;
                    // The count is the number of target methods that this one class patched.
                    LogSystem.Log($"[Harmony] Patched {t.FullName} ({(patched?.Count ?? 0)} target(s)).");
                }
                catch (Exception ex)
                {
                    failed++;
                    LogSystem.Log($"[Harmony] FAILED patching {t.FullName}: {ex.GetType().Name}: {ex.Message}.");
                }
            }

            // GetPatchedMethods covers methods patched by any Harmony instance in the process; the
            // owner check keeps methods with at least one patch registered under our id.
            List<MethodBase> ourPatched = _harmony.GetPatchedMethods()
                .Where(m =>
                {
                    var info = Harmony.GetPatchInfo(m);
                    return info != null && (info.Owners?.Contains(_harmonyId) ?? false);
                })
                .ToList();

            foreach (var m in ourPatched)
            {
                var info = Harmony.GetPatchInfo(m);
                if (info == null) continue;

                // Apply [HarmonySilent] to patch methods only
                var pres = Filter(info.Prefixes).ToList();
                var posts = Filter(info.Postfixes).ToList();
                var trans = Filter(info.Transpilers).ToList();

                // A method whose patches are all silent is left out of the log entirely.
                if (pres.Count == 0 && posts.Count == 0 && trans.Count == 0)
                    continue;

                LogSystem.Log($"[Harmony] Patched method: {Describe(m)} " +
                              $"[Prefixes={pres.Count}] [Postfixes={posts.Count}] [Transpilers={trans.Count}].");

                foreach (var p in pres) LogSystem.Log($"  • Prefix    : {Describe(p.PatchMethod)}.");
                foreach (var p in posts) LogSystem.Log($"  • Postfix   : {Describe(p.PatchMethod)}.");
                foreach (var t in trans) LogSystem.Log($"  • Transpiler: {Describe(t.PatchMethod)}.");
            }

            // MethodsPatchedByUs counts distinct methods, so if two patch classes target one
            // method it can be lower than the sum of the per-class target counts.
            LogSystem.Log($"[Harmony] Patching complete. Success={ok}, Failed={failed}, MethodsPatchedByUs={ourPatched.Count}.");
        }

        // Revert patches
        public static void DisableAll()
        {
            // Without a prior ApplyAllPatches this is a no-op.
            if (_harmony != null)
            {
                LogSystem.Log($"[Harmony] Unpatching all ({_harmonyId}).");
                // UnpatchAll with an id removes only patches registered under that owner, leaving
                // other mods' patches on the same methods in place.
                _harmony.UnpatchAll(_harmonyId);
            }
        }

        // Silent filter
        private static bool IsSilent(MemberInfo mi)
        {
            // A method counts as silent if it carries the attribute or its declaring type does; a
            // Type passed in is checked on itself.
            if (mi == null) return false;
            if (mi.IsDefined(typeof(HarmonySilentAttribute), inherit: false)) return true;

            var decl = (mi as MethodBase)?.DeclaringType ?? mi as Type;
            return decl != null && decl.IsDefined(typeof(HarmonySilentAttribute), inherit: false);
        }

        /// <summary>
        /// Null patch lists become empty sequences, so callers can enumerate without checks.
        /// </summary>
        private static IEnumerable<Patch> Filter(IEnumerable<Patch> src)
            => (src ?? Enumerable.Empty<Patch>()).Where(p => !IsSilent(p.PatchMethod));

        // Any type decorated with [HarmonyPatch]
        private static IEnumerable<Type> EnumeratePatchTypes(Assembly asm)
        {
            // Null entries and non-class types are skipped; static classes pass, since they are
            // classes.
            foreach (var t in AccessTools.GetTypesFromAssembly(asm))
            {
                if (t == null || !t.IsClass) continue;
                // Matching on the attribute's type name rather than its type also accepts a
                // HarmonyPatch attribute defined by another assembly; inherited attributes are
                // included.
                bool isPatchClass = t.GetCustomAttributes(true).Any(a =>
                    a != null &&
                    (a.GetType().FullName == "HarmonyLib.HarmonyPatch" ||
                    a.GetType().Name == "HarmonyPatch"));
                if (isPatchClass) yield return t;
            }
        }

        // Small helper to pretty print a method
        private static string Describe(MethodBase m)
        {
            // Prints declaring type full name, method name and short parameter type names, e.g.
            // the hotkey target ends in ".OnPlayerInput(InputManager, GameController,
            // KeyboardInput, GameTime)"; on a reflection failure it falls back to the method's
            // ToString.
            if (m == null) return "(null)";
            try
            {
                string declaring = m.DeclaringType?.FullName ?? "(global)";
                string args = string.Join(", ",
                    m.GetParameters().Select(p => p.ParameterType.Name));
                
                return $"{declaring}.{m.Name}({args})";
            }
            catch { return m.ToString(); }
        }

        /// <summary>
        /// Logging failures are swallowed so a caller inside a catch block cannot be thrown out by
        /// its own error reporting.
        /// </summary>
        internal static void LogException(Exception exception, string instanceName = null)
        {
            try
            {
                string nm = !string.IsNullOrEmpty(instanceName) ? instanceName + ":" : string.Empty;
                // Output looks like "[NetRx]Name: " followed by the exception's full text,
                // including its stack trace, then a newline; without a name the colon is dropped.
                string message = string.Format("[NetRx]{0} {1}\n", nm, exception);
                var opt = new[] { typeof(ExceptionTap).FullName };
                // Goes to "Caught_Exceptions.log" rather than the main log, passing ExceptionTap's
                // full type name as the extra option.
                LogSystem.Log(message, "Caught_Exceptions.log", opt);
            }
            catch { } //Do Not Rethrow
        }

        /// <summary>
        /// Maps the game's send options onto Lidgren delivery methods: reliability chooses Reliable
        /// versus Unreliable, ordering chooses Ordered or Sequenced.
        /// </summary>
        private static NetDeliveryMethod GetSteamDeliveryMethod(SendDataOptions options)
        {
            switch (options)
            {
                case SendDataOptions.None:
                    return NetDeliveryMethod.Unreliable;
                case SendDataOptions.Reliable:
                    return NetDeliveryMethod.ReliableUnordered;
                case SendDataOptions.InOrder:
                    // InOrder maps to UnreliableSequenced: messages can be lost, and an older
                    // message arriving after a newer one is dropped.
                    return NetDeliveryMethod.UnreliableSequenced;
                case SendDataOptions.ReliableInOrder:
                    return NetDeliveryMethod.ReliableOrdered;
                default:
                    // Any value outside the four listed cases, including combined flags, yields
                    // Unknown.
                    return NetDeliveryMethod.Unknown;
            }
        }

        /// <summary>
        /// True only on a client sending directly to the current host, and only when that host has
        /// a nonzero Id and a nonzero AlternateAddress; a host, a null provider or recipient, or
        /// any other recipient returns false.
        /// </summary>
        private static bool ShouldRewriteHostDirectSend(SteamNetworkSessionProvider provider, NetworkGamer recipient)
        {
            if (provider == null || recipient == null)
                return false;

            if (provider.IsHost)
                return false;

            NetworkGamer host = provider.Host;
            if (host == null) return false;
            if (recipient != host) return false;

            if (recipient.Id == 0) return false;
            if (recipient.AlternateAddress == 0UL) return false;

            return true;
        }

        /// <summary>
        /// Reference-compares the gamer against the current session's LocalGamers; with no game
        /// instance, no session or a null gamer the answer is false, and exceptions are swallowed
        /// as false.
        /// </summary>
        internal static bool IsLocalGamer(Gamer g)
        {
            try
            {
                var session = CastleMinerZGame.Instance?.CurrentNetworkSession;
                if (session == null || g == null) return false;

                for (int i = 0; i < session.LocalGamers.Count; i++)
                    if (session.LocalGamers[i] == g) return true;

                // The type check also catches local gamers not present in the LocalGamers list.
                if (g is LocalNetworkGamer) return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// A chord of required modifiers plus one key; the default value has Key None and never
        /// reports down.
        /// </summary>
        internal struct HotkeyBinding
        {
            public bool Ctrl, Alt, Shift, Win;
            public Keys Key;

            /// <summary>
            /// Example: "Ctrl+Shift+F9" sets Ctrl and Shift and Key = F1 + 8 = F9; if several
            /// non-modifier tokens appear, the last recognised one wins.
            /// </summary>
            public static HotkeyBinding Parse(string s)
            {
                var b = new HotkeyBinding { Key = Keys.None };
                if (string.IsNullOrWhiteSpace(s)) return b;

                // Splitting on both plus and space lets "Ctrl + R" and "ctrl r" parse the same
                // way.
                var parts = s.Split(new[] { '+', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var raw in parts)
                {
                    var p = raw.Trim().ToLowerInvariant();

                    // modifiers
                    switch (p)
                    {
                        case "ctrl":
                        case "control": b.Ctrl = true; continue;
                        case "alt": b.Alt = true; continue;
                        case "shift": b.Shift = true; continue;
                        case "win":
                        case "windows": b.Win = true; continue;
                    }

                    // f-keys
                    if (p.Length >= 2 && p[0] == 'f' && int.TryParse(p.Substring(1), out int f) && f >= 1 && f <= 24)
                    {
                        b.Key = Keys.F1 + (f - 1);
                        continue;
                    }

                    // single letters/digits
                    if (p.Length == 1 && p[0] >= 'a' && p[0] <= 'z')
                    {
                        b.Key = Keys.A + (p[0] - 'a');
                        continue;
                    }
                    // Digits map to the top-row D0..D9 keys, not the numeric keypad.
                    if (p.Length == 1 && p[0] >= '0' && p[0] <= '9')
                    {
                        b.Key = Keys.D0 + (p[0] - '0');
                        continue;
                    }

                    // anything else: try enum by name as-is (e.g., "OemTilde", "OemMinus")
                    Keys k;
                    // Uses the untrimmed token with case-insensitive lookup; a token that matches
                    // nothing is skipped and leaves any earlier key in place.
                    if (Enum.TryParse(raw, true, out k))
                        b.Key = k;
                }
                return b;
            }

            /// <summary>
            /// Extra held modifiers are not rejected, so a binding of plain "R" also reports down
            /// while Ctrl+R is held.
            /// </summary>
            public bool IsDown(KeyboardState ks)
            {
                if (Key == Keys.None) return false;

                bool ctrl = ks.IsKeyDown(Keys.LeftControl) || ks.IsKeyDown(Keys.RightControl);
                bool alt = ks.IsKeyDown(Keys.LeftAlt) || ks.IsKeyDown(Keys.RightAlt);
                bool shift = ks.IsKeyDown(Keys.LeftShift) || ks.IsKeyDown(Keys.RightShift);
                bool win = ks.IsKeyDown(Keys.LeftWindows) || ks.IsKeyDown(Keys.RightWindows);

                if (Ctrl && !ctrl) return false;
                if (Alt && !alt) return false;
                if (Shift && !shift) return false;
                if (Win && !win) return false;

                return ks.IsKeyDown(Key);
            }
        }

        // Small helper to centralize the hotkey edge detection.
        internal static class MLEHotkeys
        {
            /// <summary>
            /// Shared per-process state: the parsed binding and the previous frame's keyboard
            /// snapshot used for edge detection.
            /// </summary>
            private static HotkeyBinding _reload;
            private static bool _hasPrev;
            private static KeyboardState _prev;

            /// <summary>
            /// Clearing _hasPrev makes the next poll only take a snapshot, so a key already held
            /// when the binding changes does not fire.
            /// </summary>
            public static void SetReloadBinding(string s) { _reload = HotkeyBinding.Parse(s); _hasPrev = false; LogSystem.Log("[ModLEx] Reload hotkey set to \"" + s + "\"."); }
            /// <summary>
            /// Returns true only on the frame the chord goes from up to down; it must be called
            /// once per frame, because a second call in the same frame compares against the
            /// snapshot just stored and returns false.
            /// </summary>
            public static bool ReloadPressedThisFrame()
            {
                var ks = Keyboard.GetState();
                // The first poll only seeds the previous state and reports false.
                if (!_hasPrev) { _prev = ks; _hasPrev = true; return false; }

                bool now = _reload.IsDown(ks);
                bool was = _reload.IsDown(_prev);
                _prev = ks;
                return now && !was;
            }
        }

        // Pump the hotkey while the game is actually running
        [HarmonyPatch]
        private static class Patch_Hotkey_ReloadConfig_ModLoaderExt
        {
            /// <summary>
            /// Resolves the exact OnPlayerInput overload by its four parameter types.
            /// </summary>
            static MethodBase TargetMethod()
            => AccessTools.Method(typeof(InGameHUD), "OnPlayerInput",
                new[] { typeof(InputManager), typeof(GameController), typeof(KeyboardInput), typeof(Microsoft.Xna.Framework.GameTime) });

            /// <summary>
            /// Runs after each HUD input call, so the hotkey is only checked while the in-game HUD
            /// is processing input.
            /// </summary>
            static void Postfix(InGameHUD __instance)
            {
                if (!MLEHotkeys.ReloadPressedThisFrame()) return;

                try
                {
                    // Any exception from loading the config is reported as feedback instead of
                    // escaping into the HUD's input handling.
                    MLEConfig.LoadApply();

                    // shorten so we don't print full filesystem paths
                    LogSystem.SendFeedback(
                        "[ModLEx] Config hot-reloaded from \"" +
                        PathShortener.ShortenForLog(MLEConfig.ConfigPath) +
                        "\".",
                        true,
                        null
                    );
                }
                catch (Exception ex)
                {
                    LogSystem.SendFeedback(
                        "[ModLEx] Hot-reload failed: " + ex.Message + ".",
                        true,
                        null
                    );
                }
            }

        }

        // Helper to convert full paths into ModLEx-relative for logging.
        internal static class PathShortener
        {
            // Trim anything before "!Mods\" so we only show ModLEx-ish-path.
            public static string ShortenForLog(string fullPath)
            {
                // Example: "Game/!Mods/A/b.cfg" becomes "\!Mods\A\b.cfg"; the match needs a
                // separator before "!Mods", so a path beginning with "!Mods\" comes back only
                // slash-normalized.
                if (string.IsNullOrEmpty(fullPath))
                    return string.Empty;

                string norm = fullPath.Replace('/', '\\');
                int idx = norm.IndexOf(@"\!Mods\", StringComparison.OrdinalIgnoreCase);
                if (idx >= 0)
                    return norm.Substring(idx);

                return norm;
            }
        }

        // Protects DNA user.settings from invalid/empty file corruption without overriding valid user settings.
        internal static class UserSettingsFileGuard
        {
            /// <summary>
            /// Temp, backup and quarantine files all sit beside the settings file in the app data
            /// directory.
            /// </summary>
            private const string SettingsFileName = "user.settings";
            private const string BackupFileName = "user.settings.bak";
            /// <summary>
            /// One lock guards both load and save; SafeLoad calls SafeSave while holding it, which
            /// works because C# lock is re-entrant on the same thread.
            /// </summary>
            private static readonly object _sync = new object();

            /// <summary>
            /// Nulls are omitted from the JSON while default values are still written.
            /// </summary>
            private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                DefaultValueHandling = DefaultValueHandling.Include
            };

            private static string SettingsPath { get { return Path.Combine(GlobalSettings.GetAppDataDirectory(), SettingsFileName); } }
            private static string BackupPath { get { return Path.Combine(GlobalSettings.GetAppDataDirectory(), BackupFileName); } }
            private static string TempPath { get { return SettingsPath + ".tmp"; } }

            /// <summary>
            /// Tries user.settings, then moves an unreadable one aside, then tries the backup, then
            /// falls back to normalized defaults; the backup and default paths rewrite the file so
            /// the next start reads a valid one.
            /// </summary>
            public static void SafeLoad(GlobalSettings target)
            {
                if (target == null)
                    return;

                lock (_sync)
                {
                    try
                    {
                        string path = SettingsPath;
                        string backup = BackupPath;

                        GlobalSettings loaded;
                        string reason;
                        if (TryReadSettings(path, out loaded, out reason))
                        {
                            ApplyTo(target, loaded);
                            return;
                        }

                        // A missing file skips quarantine and goes straight to the backup.
                        if (File.Exists(path))
                        {
                            LogSystem.Log("[UserSettings] Invalid user.settings detected: " + reason + ". Moving it aside.");
                            QuarantineBadFile(path);
                        }

                        if (TryReadSettings(backup, out loaded, out reason))
                        {
                            ApplyTo(target, loaded);
                            LogSystem.Log("[UserSettings] Recovered settings from user.settings.bak.");
                            // Saving here rewrites user.settings and refreshes the backup from the
                            // recovered values.
                            SafeSave(target);
                            return;
                        }

                        // No valid settings and no valid backup. Keep current defaults and recreate a valid file.
                        Normalize(target);
                        LogSystem.Log("[UserSettings] No valid user.settings backup found. Recreating defaults.");
                        SafeSave(target);
                    }
                    catch (Exception ex)
                    {
                        // On an unexpected failure the target is only normalized in memory;
                        // nothing is written.
                        GamePatches.LogException(ex, "UserSettingsFileGuard.SafeLoad");
                        try { Normalize(target); } catch { }
                    }
                }
            }

            /// <summary>
            /// Writes to a temp file, validates it by reading it back, swaps it into place, then
            /// copies it to the backup, so the backup tracks the last save that passed validation.
            /// </summary>
            public static void SafeSave(GlobalSettings settings)
            {
                if (settings == null)
                    return;

                lock (_sync)
                {
                    try
                    {
                        Directory.CreateDirectory(GlobalSettings.GetAppDataDirectory());
                        // Normalizes the caller's own object, so the game sees the corrected
                        // values too.
                        Normalize(settings);

                        string json = JsonConvert.SerializeObject(settings, Formatting.Indented, JsonSettings);
                        string temp = TempPath;
                        string settingsPath = SettingsPath;
                        string backupPath = BackupPath;

                        WriteTextDurable(temp, json);

                        GlobalSettings ignored;
                        string reason;
                        // A failure here throws before the real file is touched; the catch then
                        // removes the temp file.
                        if (!TryReadSettings(temp, out ignored, out reason))
                            throw new InvalidDataException("Temp user.settings failed validation: " + reason);

                        ReplaceFile(temp, settingsPath);
                        File.Copy(settingsPath, backupPath, true);
                    }
                    catch (Exception ex)
                    {
                        GamePatches.LogException(ex, "UserSettingsFileGuard.SafeSave");
                        try { if (File.Exists(TempPath)) File.Delete(TempPath); } catch { }
                    }
                }
            }

            /// <summary>
            /// Returns false with a reason for a missing, blank, null-deserializing or unparsable
            /// file, and never throws.
            /// </summary>
            private static bool TryReadSettings(string path, out GlobalSettings settings, out string reason)
            {
                settings = null;
                reason = null;

                try
                {
                    if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    {
                        reason = "file does not exist";
                        return false;
                    }

                    string text = File.ReadAllText(path, Encoding.UTF8);
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        reason = "file is empty";
                        return false;
                    }

                    // Deserialization uses default settings, not JsonSettings; a file holding just
                    // "null" gives a null result.
                    settings = JsonConvert.DeserializeObject<GlobalSettings>(text);
                    if (settings == null)
                    {
                        reason = "JSON deserialized to null";
                        return false;
                    }

                    Normalize(settings);
                    return true;
                }
                catch (Exception ex)
                {
                    reason = ex.GetType().Name + ": " + ex.Message;
                    settings = null;
                    return false;
                }
            }

            /// <summary>
            /// Only FullScreen, AskForFacebook, ScreenSize and TextureQualityLevel are copied;
            /// other loaded values are dropped.
            /// </summary>
            private static void ApplyTo(GlobalSettings target, GlobalSettings loaded)
            {
                if (target == null || loaded == null)
                    return;

                Normalize(loaded);
                target.FullScreen = loaded.FullScreen;
                target.AskForFacebook = loaded.AskForFacebook;
                target.ScreenSize = loaded.ScreenSize;
                target.TextureQualityLevel = loaded.TextureQualityLevel;
            }

            /// <summary>
            /// Example: TextureQualityLevel 0 or 5 becomes 1; a 320x200 screen becomes 1280x720,
            /// while 1920x1080 is kept.
            /// </summary>
            private static void Normalize(GlobalSettings settings)
            {
                if (settings == null)
                    return;

                if (settings.TextureQualityLevel < 1 || settings.TextureQualityLevel > 3)
                    settings.TextureQualityLevel = 1;

                int w = settings.ScreenSize.Width;
                int h = settings.ScreenSize.Height;
                if (w < 640 || h < 360 || w > 8192 || h > 8192)
                    settings.ScreenSize = new Size(1280, 720);
            }

            /// <summary>
            /// The writer is flushed into the stream, then Flush(true) asks the OS to flush its
            /// buffers to disk; UTF8Encoding(false) writes no byte-order mark.
            /// </summary>
            private static void WriteTextDurable(string path, string text)
            {
                using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                using (StreamWriter sw = new StreamWriter(fs, new UTF8Encoding(false)))
                {
                    sw.Write(text);
                    sw.Flush();
                    fs.Flush(true);
                }
            }

            /// <summary>
            /// With no existing target a plain move suffices; otherwise File.Replace swaps the
            /// files, keeping the old copy as ".previous", which is then deleted.
            /// </summary>
            private static void ReplaceFile(string tempPath, string finalPath)
            {
                if (!File.Exists(finalPath))
                {
                    File.Move(tempPath, finalPath);
                    return;
                }

                string previous = finalPath + ".previous";
                try
                {
                    File.Replace(tempPath, finalPath, previous, true);
                    try { if (File.Exists(previous)) File.Delete(previous); } catch { }
                }
                catch
                {
                    // Fallback for restrictive ownership/ACL cases.
                    if (File.Exists(finalPath)) File.Delete(finalPath);
                    // If this move fails after the delete, no user.settings exists, and the next
                    // SafeLoad recovers from the backup.
                    File.Move(tempPath, finalPath);
                }
            }

            /// <summary>
            /// Renames the file to "user.settings.bad_" plus a local timestamp to the second; a
            /// name collision within the same second appends _1, _2 and so on.
            /// </summary>
            private static void QuarantineBadFile(string path)
            {
                try
                {
                    if (!File.Exists(path))
                        return;

                    string bad = path + ".bad_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");

                    int n = 1;
                    while (File.Exists(bad))
                    {
                        bad = path + ".bad_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + n.ToString();
                        n++;
                    }

                    File.Move(path, bad);
                }
                catch (Exception ex)
                {
                    // Failures are logged only, so SafeLoad still moves on to the backup.
                    GamePatches.LogException(ex, "UserSettingsFileGuard.QuarantineBadFile");
                }
            }
        }

        [HarmonyPatch(typeof(GlobalSettings), "Load")]
        internal static class GlobalSettings_Load_SafeUserSettings
        {
            /// <summary>
            /// Returning false skips the game's own Load completely, so settings are read only
            /// through the guard.
            /// </summary>
            [HarmonyPrefix]
            private static bool Prefix(GlobalSettings __instance)
            {
                GamePatches.UserSettingsFileGuard.SafeLoad(__instance);
                return false;
            }
        }

        [HarmonyPatch(typeof(GlobalSettings), "Save")]
        internal static class GlobalSettings_Save_SafeUserSettings
        {
            /// <summary>
            /// Returning false skips the game's own Save, so writes go only through the
            /// temp-validate-replace path.
            /// </summary>
            [HarmonyPrefix]
            private static bool Prefix(GlobalSettings __instance)
            {
                GamePatches.UserSettingsFileGuard.SafeSave(__instance);
                return false;
            }
        }

        // Prevent saving render distance stats with lower RDP values
        internal static class PlayerStatsSettingsGuard
        {
            /// <summary>
            /// Process-wide fallback that records the last non-negative draw distance seen by
            /// Normalize.
            /// </summary>
            private static int? _lastKnownGoodDrawDistance;

            private const int VanillaMinDrawDistance = 0;
            private const int VanillaMaxDrawDistance = 4;

            /// <summary>
            /// Snaps to the RenderDistancePlus step table when present, clamps only negatives when
            /// the mod is present without the table, and otherwise clamps to the vanilla range;
            /// every path then records the result.
            /// </summary>
            public static void Normalize(CastleMinerZPlayerStats stats)
            {
                if (stats == null)
                    return;

                int current = stats.DrawDistance;

                // If a draw-distance mod is loaded, do not clamp to vanilla 0..4.
                // Preserve the value the RDP mod just applied.
                if (IsRenderDistancePlusLoaded())
                {
                    // Optional extra safety: if RDP's step table exists, snap to the nearest known value.
                    int[] steps = TryGetRenderDistancePlusSteps();
                    if (steps != null && steps.Length > 0)
                    {
                        stats.DrawDistance = SnapToNearest(current, steps);
                        RememberLastKnownDrawDistance(stats);
                        return;
                    }

                    // RDP may be loaded but its internal step table may be unavailable.
                    // In that case, do not destroy modded values. Only clamp obviously bogus negatives.
                    if (stats.DrawDistance < VanillaMinDrawDistance)
                        stats.DrawDistance = VanillaMinDrawDistance;
                    RememberLastKnownDrawDistance(stats);
                    return;
                }

                // Example without the mod: 7 becomes 4 and -1 becomes 0.
                ClampToVanilla(stats);
                RememberLastKnownDrawDistance(stats);
            }

            private static void ClampToVanilla(CastleMinerZPlayerStats stats)
            {
                if (stats == null)
                    return;

                if (stats.DrawDistance < VanillaMinDrawDistance)
                {
                    stats.DrawDistance = VanillaMinDrawDistance;
                    return;
                }

                if (stats.DrawDistance > VanillaMaxDrawDistance)
                {
                    stats.DrawDistance = VanillaMaxDrawDistance;
                }
            }

            private static void RememberLastKnownDrawDistance(CastleMinerZPlayerStats stats)
            {
                if (stats == null)
                    return;

                // Do not poison the fallback with DNA's uninitialized/load-failed sentinel.
                if (stats.DrawDistance < 0)
                    return;

                _lastKnownGoodDrawDistance = stats.DrawDistance;
            }

            /// <summary>
            /// Does nothing until Normalize has recorded a value at least once in this process.
            /// </summary>
            public static void RestoreLastKnownDrawDistance(CastleMinerZPlayerStats stats)
            {
                if (stats == null)
                    return;

                if (_lastKnownGoodDrawDistance.HasValue == false)
                    return;

                stats.DrawDistance = _lastKnownGoodDrawDistance.Value;
            }

            /// <summary>
            /// Checked on each call, first by the mod's nested type name, then by a
            /// case-insensitive assembly name scan; any exception counts as not loaded.
            /// </summary>
            private static bool IsRenderDistancePlusLoaded()
            {
                try
                {
                    // Best signal: RDP has an internal type with this exact name.
                    if (AccessTools.TypeByName("RenderDistancePlus.GamePatches+RenderSettingSnapper") != null)
                        return true;

                    // Fallback: if ModLoaderExt loads before RDP in some builds, assembly scan catches it later/runtime.
                    foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        AssemblyName name = asm.GetName();
                        if (name != null && string.Equals(name.Name, "RenderDistancePlus", StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }
                catch
                {
                }

                return false;
            }

            /// <summary>
            /// Reads the static RenderSettingByStep field by reflection; a missing type or field, a
            /// value that is not an int array, an empty array or an exception all yield null.
            /// </summary>
            private static int[] TryGetRenderDistancePlusSteps()
            {
                try
                {
                    Type snapperType = AccessTools.TypeByName("RenderDistancePlus.GamePatches+RenderSettingSnapper");
                    if (snapperType == null)
                        return null;

                    FieldInfo field = AccessTools.Field(snapperType, "RenderSettingByStep");
                    if (field == null)
                        return null;

                    int[] steps = field.GetValue(null) as int[];
                    if (steps == null || steps.Length == 0)
                        return null;

                    return steps;
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>
            /// Returns the entry with the smallest absolute difference; ties keep the earlier
            /// entry. With {2, 6}, 4 snaps to 2 and 5 snaps to 6.
            /// </summary>
            private static int SnapToNearest(int value, int[] validValues)
            {
                if (validValues == null || validValues.Length == 0)
                    return value;

                int best = validValues[0];
                int bestDistance = Math.Abs(value - best);

                for (int i = 1; i < validValues.Length; i++)
                {
                    int candidate = validValues[i];
                    int distance = Math.Abs(value - candidate);
                    if (distance < bestDistance)
                    {
                        best = candidate;
                        bestDistance = distance;
                    }
                }

                return best;
            }
        }

        [HarmonyPatch(typeof(CastleMinerZGame), "SavePlayerStats")]
        internal static class CastleMinerZGame_SavePlayerStats_ClampDrawDistance
        {
            [HarmonyPrefix]
            private static void Prefix(CastleMinerZPlayerStats playerStats)
            {
                if (playerStats == null)
                    return;

                try
                {
                    // Stamps the signed-in gamer's tag into the stats before they are written;
                    // failures leave the stored tag unchanged.
                    SignedInGamer current = Screen.CurrentGamer;

                    if (current != null && string.IsNullOrEmpty(current.Gamertag) == false)
                        playerStats.GamerTag = current.Gamertag;
                }
                catch { }

                GamePatches.PlayerStatsSettingsGuard.Normalize(playerStats);
            }
        }
        
        internal static partial class PlayerStatsGamertagMismatchGuard
        {
            /// <summary>
            /// Loads "stats.sav" into fresh stats, keeps the progress even when the stored gamertag
            /// differs, and always assigns a non-null PlayerStats, using a fallback object when
            /// loading throws.
            /// </summary>
            public static void SafeLoad(CastleMinerZGame game)
            {
                if (game == null)
                    return;

                string currentGamerTag = GetCurrentGamerTag();

                try
                {
                    CastleMinerZPlayerStats stats = new CastleMinerZPlayerStats();
                    stats.GamerTag = currentGamerTag;

                    // The save device calls back with the file stream, and stats.Load reads from
                    // it; an exception there, including a missing file, lands in the catch below.
                    game.SaveDevice.Load("stats.sav", delegate(Stream stream)
                    {
                        using (BinaryReader reader = new BinaryReader(stream))
                        {
                            stats.Load(reader);
                        }
                    });

                    // Ordinal comparison, so a change in letter case alone counts as a mismatch.
                    if (string.Equals(stats.GamerTag, currentGamerTag, StringComparison.Ordinal) == false)
                    {
                        LogSystem.Log(
                            "Saved stats Gamertag did not match current Gamertag. Keeping stats and updating profile name. " +
                            "Saved='" + stats.GamerTag + "', Current='" + currentGamerTag + "'");

                        // Preserve the existing progress and metadata.
                        // The next save will write the new Gamertag into stats.sav.
                        stats.GamerTag = currentGamerTag;
                    }

                    // Normalizing here also seeds the last-known draw distance used by later
                    // fallbacks.
                    PlayerStatsSettingsGuard.Normalize(stats);

                    game.PlayerStats = stats;
                }
                catch (Exception ex)
                {
                    // Keep DNA's GamePlayerStats behavior for real first-run / missing save paths,
                    // but never assign null into CastleMinerZGame.PlayerStats.
                    GamePatches.LogException(ex, "PlayerStatsGamertagMismatchGuard.SafeLoad");

                    // A fresh object is used so partly loaded data from the failed read is
                    // discarded.
                    CastleMinerZPlayerStats fallback = new CastleMinerZPlayerStats();
                    fallback.GamerTag = currentGamerTag;

                    if (GraphicsProfileManager.Instance != null && GraphicsProfileManager.Instance.IsReach)
                        fallback.DrawDistance = 0;

                    // This runs after the Reach default, so a remembered draw distance overrides
                    // the 0 set for Reach.
                    PlayerStatsSettingsGuard.RestoreLastKnownDrawDistance(fallback);
                    PlayerStatsSettingsGuard.Normalize(fallback);

                    game.PlayerStats = fallback;
                }
            }
        }

    }
}
