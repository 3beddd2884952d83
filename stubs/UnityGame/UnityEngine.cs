// Stand-in of the UnityEngine members that 003's ModApi calls. The engine's native side (paths, key state,
// calling Start/Update) is played by the host in stubs/UnityHost, which sets the s_ fields.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        // The engine's registry of live objects; the host finds the behaviours to run here.
        private static readonly List<Object> live = new List<Object>();
        public Object() { live.Add(this); }
        public static Object[] FindObjectsOfType(Type type) { return live.FindAll(type.IsInstanceOfType).ToArray(); }
        // The host never unloads a scene, so every object already survives scene loads.
        public static void DontDestroyOnLoad(Object target) { }
    }

    public class Component : Object { }

    public class MonoBehaviour : Component { }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        public GameObject(string name) { }
        public T AddComponent<T>() where T : Component { var c = Activator.CreateInstance<T>(); components.Add(c); return c; }
    }

    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13 }

    public static class Application
    {
        private static string s_DataPath, s_PersistentDataPath;
        public static string dataPath => s_DataPath;
        public static string persistentDataPath => s_PersistentDataPath;
        public static RuntimePlatform platform => Environment.OSVersion.Platform == PlatformID.Win32NT ? RuntimePlatform.WindowsPlayer : RuntimePlatform.LinuxPlayer;
    }

    public enum KeyCode { None = 0, F6 = 287 }

    public static class Input
    {
        // The key the host pressed down in the current frame; None otherwise.
        private static KeyCode s_KeyDown;
        public static bool GetKeyDown(KeyCode key) { return key != KeyCode.None && key == s_KeyDown; }
    }
}
