using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using ModLoader;

namespace ModLoaderExt
{
    // The mod's start: the loader calls Start after loading the mod and Stop at shutdown.
    public sealed class ModStart : IGameMod
    {
        public void Start()
        {
            MLEConfig.LoadApply();
            GamePatches.ApplyAllPatches();
        }

        public void Stop()
        {
            GamePatches.DisableAll();
        }
    }

    // Plain key=value config in the mod's folder under !Mods; '#' and ';' start comment lines.
    internal static class MLEConfig
    {
        private const string DefaultText =
            "# ModLoaderExt settings\r\n" +
            "ReloadHotkey=Ctrl+Shift+R\r\n" +
            "SuppressUpstreamCrashReporting=false\r\n" +
            "StabilizeSelfIlluminatingFancyBlocks=true\r\n";

        public static string ConfigPath
        {
            get { return Path.Combine(Path.GetDirectoryName(typeof(MLEConfig).Assembly.Location), "ModLoaderExt.cfg"); }
        }

        // Reads the config, creating it with defaults when missing, and applies each setting.
        public static void LoadApply()
        {
            if (!File.Exists(ConfigPath))
                File.WriteAllText(ConfigPath, DefaultText);

            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in File.ReadAllLines(ConfigPath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.Length == 0 || line[0] == '#' || line[0] == ';' || eq < 0)
                    continue;
                values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }

            string v;
            if (values.TryGetValue("ReloadHotkey", out v))
                GamePatches.MLEHotkeys.SetReloadBinding(v);
            if (values.TryGetValue("SuppressUpstreamCrashReporting", out v))
                ExceptionTap.SuppressUpstreamCrashReporting = bool.Parse(v);
            if (values.TryGetValue("StabilizeSelfIlluminatingFancyBlocks", out v))
                GamePatches.TerrainLightBlockRenderStability.Apply(bool.Parse(v));
        }
    }

    // Where crashes the game reports are tapped.
    internal static class ExceptionTap
    {
        // When set, the game's own crash reporter (which ends the game) is skipped.
        public static bool SuppressUpstreamCrashReporting;

        public static void LogReported(Exception ex)
        {
            GamePatches.LogException(ex, "ExceptionTap");
        }
    }

    internal static class TerrainRenderingConfig
    {
        public static bool StabilizeSelfIlluminatingFancyBlocks;
    }

    // The game's texts for the keys this mod shows; an unknown key is returned as it is.
    internal static class CMZStrings
    {
        private static readonly Dictionary<string, string> Texts = new Dictionary<string, string>
        {
            { "Session_Ended", "Session Ended" },
            { "You_have_been_banned_by_the_host_of_this_session_", "You have been banned by the host of this session." },
            { "You_have_been_kicked_by_the_host_of_the_session_", "You have been kicked by the host of the session." },
            { "You_have_been_disconnected_from_the_network_session_", "You have been disconnected from the network session." },
        };

        public static string Get(string key)
        {
            string text;
            return Texts.TryGetValue(key, out text) ? text : key;
        }
    }

    internal sealed class PendingSteamHostJoinInfo
    {
    }

    internal partial class GamePatches
    {
        internal static partial class Player_ProfileCallback_SafePrefix
        {
            [ThreadStatic]
            private static bool _inCallback;

            // Runs the player's profile callback itself, inside a try, and skips the second run:
            // a failing callback is logged instead of crashing the game.
            static bool Prefix(object __instance, IAsyncResult __0, MethodBase __originalMethod)
            {
                if (_inCallback)
                    return true;

                _inCallback = true;
                try
                {
                    __originalMethod.Invoke(__instance, new object[] { __0 });
                }
                catch (TargetInvocationException ex)
                {
                    GamePatches.LogException(ex.InnerException ?? ex, "Player.ProfileCallback");
                }
                finally
                {
                    _inCallback = false;
                }
                return false;
            }
        }
    }
}
