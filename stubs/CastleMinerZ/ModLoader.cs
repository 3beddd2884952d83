// Stand-in of the game's ModLoader: only the members that the mods here call. It loads mod
// assemblies from a !Mods folder, starts each IGameMod they hold, stops them at shutdown, and
// writes the log lines the mods send.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace ModLoader
{
    /// <summary>What a mod's start class implements; the loader calls Start after loading and Stop at shutdown.</summary>
    public interface IGameMod
    {
        void Start();
        void Stop();
    }

    public static class LogSystem
    {
        public enum LogType { Mod, Loader }

        /// <summary>Folder of the log files; the run chooses it.</summary>
        public static string LogDirectory = Path.Combine(Environment.CurrentDirectory, "!Mods", "Logs");
        public const string ModLogFile = "ModLoader.log";
        private static readonly object Sync = new object();

        /// <summary>Writes a line to the given file of the log folder, or to the mod log when none is named.</summary>
        public static void Log(string message, string file = null, string[] opt = null, LogType type = LogType.Mod)
        {
            string tag = opt != null && opt.Length > 0 ? "[" + string.Join(",", opt) + "] " : "";
            lock (Sync)
            {
                Directory.CreateDirectory(LogDirectory);
                File.AppendAllText(Path.Combine(LogDirectory, file ?? ModLogFile),
                    DateTime.Now.ToString("HH:mm:ss") + " [" + type + "] " + tag + message + Environment.NewLine);
            }
        }

        /// <summary>In-game feedback: the console here, and the mod log.</summary>
        public static void SendFeedback(string message, bool toLog, string color)
        {
            Console.WriteLine(message);
            if (toLog) Log("[Feedback] " + message);
        }
    }

    public static class Loader
    {
        public static readonly List<IGameMod> Mods = new List<IGameMod>();

        /// <summary>Loads every mod assembly in modsDir and in its sub folders, and starts their IGameMod classes.</summary>
        public static void LoadAll(string modsDir)
        {
            var files = new List<string>(Directory.GetFiles(modsDir, "*.dll"));
            foreach (var dir in Directory.GetDirectories(modsDir))
                files.AddRange(Directory.GetFiles(dir, Path.GetFileName(dir) + ".dll"));
            foreach (var file in files)
                Start(Assembly.LoadFrom(file));
        }

        public static void Start(Assembly asm)
        {
            Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types; }
            foreach (var t in types)
            {
                if (t == null || t.IsAbstract || !typeof(IGameMod).IsAssignableFrom(t)) continue;
                var mod = (IGameMod)Activator.CreateInstance(t);
                LogSystem.Log("Starting mod " + t.FullName + ".", null, null, LogSystem.LogType.Loader);
                mod.Start();
                Mods.Add(mod);
            }
        }

        public static void StopAll()
        {
            foreach (var mod in Mods)
                mod.Stop();
            Mods.Clear();
        }
    }
}
