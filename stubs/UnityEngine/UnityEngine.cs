// Stand-in for the Unity engine (UnityEngine.dll), which no package registry serves: a plain
// replacement holding only what the plugin, the BepInEx stand-in and the game's stand-in call.
// There is no renderer, window or scene file; Host below is the engine loop that a host program
// (the example, the tests) drives in place of the running game.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum KeyCode { F9 = 290 }
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
    public delegate void LogCallback(string condition, string stackTrace, LogType type);

    public static class Application
    {
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action lowMemory;
        public static event Action<bool> focusChanged;
        public static event Action quitting;
        public static int targetFrameRate = -1;

        // The running host stands for the game: its name and version are the game's.
        public static string productName { get { return AppDomain.CurrentDomain.FriendlyName; } }
        public static string version { get { return Assembly.GetEntryAssembly().GetName().Version.ToString(); } }
        public static string unityVersion { get { return typeof(Application).Assembly.GetName().Version + " (stand-in)"; } }

        public static void Quit() { if (quitting != null) quitting(); }

        // Both events fire on the logging thread, which here is always the caller's.
        internal static void Log(object message, LogType type)
        {
            string text = message != null ? message.ToString() : "Null";
            string stack = new StackTrace(2, true).ToString();
            LogCallback h = logMessageReceivedThreaded;
            if (h != null) h(text, stack, type);
            h = logMessageReceived;
            if (h != null) h(text, stack, type);
        }

        internal static void RaiseLowMemory() { if (lowMemory != null) lowMemory(); }
        internal static void RaiseFocus(bool focused) { if (focusChanged != null) focusChanged(focused); }
    }

    public static class Debug
    {
        public static void Log(object message) { Application.Log(message, LogType.Log); }
        public static void LogWarning(object message) { Application.Log(message, LogType.Warning); }
        public static void LogError(object message) { Application.Log(message, LogType.Error); }
    }

    // Stand-in only, not Unity's API: what the engine loop, the OS and the window do in a game.
    public static class Host
    {
        // One frame: Update on every live behaviour, in the order they were added.
        public static void Frame(float seconds)
        {
            Time.unscaled += seconds;
            foreach (MonoBehaviour b in MonoBehaviour.live.ToArray()) Call(b, "Update");
            Input.down.Clear();
        }

        // The key reads as pressed during the next frame only.
        public static void Press(KeyCode key) { Input.down.Add(key); }
        public static void LowMemory() { Application.RaiseLowMemory(); }
        public static void Focus(bool focused) { Application.RaiseFocus(focused); }

        internal static void Call(object target, string method)
        {
            MethodInfo m = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, Type.EmptyTypes, null);
            if (m != null) m.Invoke(target, null);
        }
    }

    public static class Time
    {
        internal static float unscaled;
        public static float timeScale = 1f;
        public static float unscaledTime { get { return unscaled; } }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }
    }

    // Read from this machine where .NET can tell; there is no renderer, so no graphics device.
    public static class SystemInfo
    {
        public static string operatingSystem { get { return RuntimeInformation.OSDescription; } }
        public static int systemMemorySize
        {
            get
            {
                string kb = Proc("/proc/meminfo", "MemTotal");
                return kb != null ? (int)(long.Parse(kb.Split(' ')[0]) / 1024) : 0;
            }
        }
        public static string processorType { get { return Proc("/proc/cpuinfo", "model name") ?? RuntimeInformation.ProcessArchitecture.ToString(); } }
        public static int processorCount { get { return Environment.ProcessorCount; } }
        public static string graphicsDeviceName { get { return "none"; } }
        public static int graphicsMemorySize { get { return 0; } }
        public static string graphicsDeviceVersion { get { return "no renderer"; } }

        // The value after "key:" in a Linux /proc file, or null where there is none.
        static string Proc(string file, string key)
        {
            if (!File.Exists(file)) return null;
            foreach (string line in File.ReadAllLines(file))
                if (line.StartsWith(key)) return line.Substring(line.IndexOf(':') + 1).Trim();
            return null;
        }
    }

    // No window: the host sets what one would report.
    public static class Screen
    {
        public static int width, height;
        public static Resolution currentResolution;
        public static FullScreenMode fullScreenMode = FullScreenMode.Windowed;
    }
    public struct Resolution { public RefreshRate refreshRateRatio; }
    public struct RefreshRate { public double value; }
    public static class QualitySettings { public static int vSyncCount; }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(0f, 0f); } }
        public static implicit operator Vector2(Vector3 v) { return new Vector2(v.x, v.y); }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public class Object
    {
        public string name;
    }

    public sealed class GameObject : Object
    {
        public readonly Transform transform;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.go = this;
            SceneManager.AddRoot(this);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        // Awake runs as the component is added, as in Unity.
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            var b = c as MonoBehaviour;
            if (b != null) { MonoBehaviour.live.Add(b); Host.Call(b, "Awake"); }
            return c;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject { get { return go; } }
        public Transform transform { get { return go.transform; } }
    }

    public class Transform : Component { public Vector3 position; }
    public class Rigidbody2D : Component { public Vector2 velocity; }

    public class MonoBehaviour : Component
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal List<GameObject> roots;
        public string name;
        public int buildIndex;
        public int rootCount { get { return roots != null ? roots.Count : 0; } }
    }

    public static class SceneManager
    {
        // There are no build settings here: a scene's build index is the order its name was first loaded in.
        static readonly List<string> built = new List<string>();
        static Scene active;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() { return active; }

        // Loads an empty scene in place of the active one; objects made after it belong to it.
        public static void LoadScene(string name)
        {
            if (!built.Contains(name)) built.Add(name);
            Scene old = active;
            active = new Scene { name = name, buildIndex = built.IndexOf(name), roots = new List<GameObject>() };
            if (old.roots != null && sceneUnloaded != null) sceneUnloaded(old);
            if (activeSceneChanged != null) activeSceneChanged(old, active);
            if (sceneLoaded != null) sceneLoaded(active, LoadSceneMode.Single);
        }

        internal static void AddRoot(GameObject g) { if (active.roots != null) active.roots.Add(g); }
    }
}
