using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using ModLoader;
using LogSys = ModLoader.LogSystem;

namespace CMZESP
{
    // The mod's start class: the ModLoader creates it and calls Start once CMZESP.dll is loaded.
    public class CMZESPMod : IGameMod
    {
        // ESP colour of each skeleton kind; CMZESP.config beside the mod (written by GameVaultXControl)
        // overrides these defaults.
        public static readonly Dictionary<SkeletonKind, Color> Colors = new Dictionary<SkeletonKind, Color>();

        public void Start()
        {
            EmbeddedResolver.Init();
            LoadConfig(Path.Combine(Path.GetDirectoryName(typeof(CMZESPMod).Assembly.Location), "CMZESP.config"));
        }

        public void Stop() { }

        // Plain key=value text, one colour a line as R,G,B, keyed by the SkeletonKind name. A missing
        // file keeps all defaults; a malformed line is logged and keeps its default.
        private static void LoadConfig(string path)
        {
            Colors[SkeletonKind.Humanoid] = Color.FromArgb(255, 64, 64);
            Colors[SkeletonKind.Quadruped] = Color.FromArgb(64, 255, 64);
            if (!File.Exists(path)) LogSys.Log("[CMZESP] No config at " + path + ", using defaults.");
            else
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    if (line.Trim().Length == 0) continue;
                    string[] kv = line.Split('=');
                    string[] rgb = kv.Length == 2 ? kv[1].Split(',') : new string[0];
                    SkeletonKind kind;
                    byte r, g, b;
                    if (rgb.Length == 3 && Enum.TryParse(kv[0].Trim(), out kind) && Colors.ContainsKey(kind)
                        && byte.TryParse(rgb[0], out r) && byte.TryParse(rgb[1], out g) && byte.TryParse(rgb[2], out b))
                        Colors[kind] = Color.FromArgb(r, g, b);
                    else LogSys.Log("[CMZESP] Malformed config line kept default: " + line);
                }
            }
            foreach (var c in Colors)
                LogSys.Log("[CMZESP] " + c.Key + " = " + c.Value.R + "," + c.Value.G + "," + c.Value.B);
        }
    }
}
