/*
 * Stand-in for the game engine's runtime services: Time, Input with KeyCode, Resources over a
 * registry that the game stand-in fills, Debug raising the Application log events, Application,
 * scenes (SceneManager.sceneLoaded) and UnityAction delegates. The driver in Loop.cs moves time,
 * presses keys and loads scenes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup => unscaledTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadEnter = 271,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new(), down = new();

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool anyKeyDown => down.Count > 0;

        // A press shows as "down" for the next frame that runs, and as held until it is released.
        internal static void Press(KeyCode key) { if (held.Add(key)) down.Add(key); }
        internal static void Release(KeyCode key) => held.Remove(key);
        internal static void EndFrame() => down.Clear();
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> registry = new(StringComparer.OrdinalIgnoreCase);

        internal static void Register(string path, Object asset) => registry[path] = asset;

        public static Object Load(string path) => registry.TryGetValue(path, out var o) && o != null ? o : null;
        public static T Load<T>(string path) where T : Object
        {
            var o = Load(path);
            return o as T ?? (o as GameObject)?.GetComponent<T>();
        }
        public static T[] LoadAll<T>(string path) where T : Object =>
            registry.Where(p => p.Key.StartsWith(path.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase) || p.Key.Equals(path, StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Value as T ?? (p.Value as GameObject)?.GetComponent<T>()).Where(o => o != null).ToArray();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            EngineLoop.LiveObjects<T>(true).Concat(registry.Values.OfType<T>()).Where(o => o != null).Distinct().ToArray();
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        static void Raise(string condition, string stackTrace, LogType type) => Application.RaiseLog(condition, stackTrace, type);

        public static void Log(object message) => Raise(message?.ToString() ?? "Null", Environment.StackTrace, LogType.Log);
        public static void LogWarning(object message) => Raise(message?.ToString() ?? "Null", Environment.StackTrace, LogType.Warning);
        public static void LogError(object message) => Raise(message?.ToString() ?? "Null", Environment.StackTrace, LogType.Error);
        public static void LogException(Exception exception) =>
            Raise(exception.GetType().FullName + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;

        /// <summary>
        /// These are fixed texts in this stub, unlike Unity, which takes them from the build and
        /// the project's player settings.
        /// </summary>
        public static string version => "1.0";
        public static string unityVersion => "2022.3";
        public static string productName => "Game";
        public static string companyName => "Company";
        // The engine's own log file, in the folder the game runs in.
        public static string consoleLogPath => System.IO.Path.GetFullPath("Player.log");

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }
        internal static void RaiseQuitting() => quitting?.Invoke();
        public static void Quit() => EngineLoop.Quit();
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    // A scene that is loaded gets the next build index the first time; the scene of the objects
    // kept across loads has none (-1).
    public struct Scene
    {
        /// <summary>
        /// Build indices are handed out in the order scenes are first loaded in this stub, unlike
        /// Unity, which takes them from the scene list in the build settings. For example, if
        /// "Main" is loaded first it gets 0, and the next new name gets 1.
        /// </summary>
        internal Scene(string name) { this.name = name; buildIndex = SceneManager.BuildIndex(name); }
        public string name { get; }
        public int buildIndex { get; }
        public bool IsValid() => name != null;
    }

    public static class SceneManager
    {
        static readonly List<string> built = new();
        static Scene active = new("Main");

        internal static int BuildIndex(string name)
        {
            if (name == "DontDestroyOnLoad") return -1;
            if (!built.Contains(name)) built.Add(name);
            return built.IndexOf(name);
        }
        public static event Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => active;

        internal static void SetActive(string name)
        {
            active = new Scene(name);
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }
    }
}
