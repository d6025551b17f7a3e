// Stand-in for the Unity engine's Debug, Application, Screen, Input, Cursor, Camera, PlayerPrefs and SceneManager (own code, written from the plug-in's callers).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        public static event Action<string, string, LogType> logMessageReceived;
        static void Write(LogType type, string text)
        {
            string prefix = type == LogType.Log ? "" : type == LogType.Warning ? "Warning: " : type == LogType.Exception ? "Exception: " : "Error: ";
            Console.Out.WriteLine(prefix + text);
            try { logMessageReceived?.Invoke(text, "", type); } catch { }
        }
        public static void Log(object message) => Write(LogType.Log, message?.ToString() ?? "Null");
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null");
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null");
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception?.ToString());
        public static void LogException(Exception exception, Object context) => LogException(exception);
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f, bool depthTest = true) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f, bool depthTest = true) { }
    }

    public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, LinuxPlayer = 13, WindowsServer = 47, LinuxServer = 48 }

    public static class Application
    {
        /// <summary>
        /// Always true here, whereas Unity reports true only when the player was started in batch
        /// mode.
        /// </summary>
        public static bool isBatchMode => true;
        public static bool isPlaying => true;
        public static bool isFocused => true;
        public static bool runInBackground { get; set; } = true;
        public static string persistentDataPath { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "enginestandin");
        public static RuntimePlatform platform => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        public static string version { get; set; } = "1.0.0";
        public static int targetFrameRate { get; set; } = -1;
        public static event Action quitting;
        /// <summary>
        /// Only raises quitting, so nothing shuts down and the process keeps running, unlike Unity,
        /// which closes the player; the overload's exit code is ignored.
        /// </summary>
        public static void Quit() { quitting?.Invoke(); }
        public static void Quit(int exitCode) => Quit();
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }
    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, Keypad0 = 256, KeypadEnter = 271, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }
    public static class Input
    {
        /// <summary>
        /// Every key, button and axis query gives false or zero and mousePosition is the origin,
        /// unlike Unity, which reads the input devices.
        /// </summary>
        public static bool GetKey(KeyCode key) => false;
        public static bool GetKey(string name) => false;
        public static bool GetKeyDown(KeyCode key) => false;
        public static bool GetKeyDown(string name) => false;
        public static bool GetKeyUp(KeyCode key) => false;
        public static bool GetKeyUp(string name) => false;
        public static bool GetMouseButton(int button) => false;
        public static float GetAxis(string name) => 0f;
        public static Vector3 mousePosition => Vector3.zero;
    }

    public static class PlayerPrefs
    {
        /// <summary>
        /// Values live only in this in-memory dictionary and Save does nothing, so they are lost
        /// when the process ends; Unity writes them to platform storage.
        /// </summary>
        static readonly Dictionary<string, object> s_values = new Dictionary<string, object>();
        public static int GetInt(string key, int defaultValue = 0) => s_values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => s_values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;
        public static string GetString(string key, string defaultValue = "") => s_values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        public static void SetInt(string key, int value) => s_values[key] = value;
        public static void SetFloat(string key, float value) => s_values[key] = value;
        public static void SetString(string key, string value) => s_values[key] = value;
        public static bool HasKey(string key) => s_values.ContainsKey(key);
        public static void DeleteKey(string key) => s_values.Remove(key);
        public static void DeleteAll() => s_values.Clear();
        public static void Save() { }
    }

    public sealed class Camera : Behaviour
    {
        internal static readonly List<Camera> s_cameras = new List<Camera>();
        public static Camera main => s_cameras.FirstOrDefault(c => c && c.isActiveAndEnabled && c.gameObject.tag == "MainCamera");
        internal override void OnAdded() { s_cameras.Add(this); }
        internal override void MarkDestroyed() { base.MarkDestroyed(); s_cameras.Remove(this); }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }
    public struct Scene
    {
        public string name => "main";
        public string path => "main";
        public int buildIndex => 0;
        public bool isLoaded => true;
        public bool IsValid() => true;
        public int rootCount => GameObject.s_roots.Count(g => !g.m_destroyed);
        public GameObject[] GetRootGameObjects() => GameObject.s_roots.Where(g => !g.m_destroyed).ToArray();
        public void GetRootGameObjects(List<GameObject> roots) { roots.Clear(); roots.AddRange(GetRootGameObjects()); }
    }
    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene();
        public static int sceneCount => 1;
        public static Scene GetSceneAt(int index) => new Scene();
        public static event UnityEngine.Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityEngine.Events.UnityAction<Scene> sceneUnloaded;
        public static event UnityEngine.Events.UnityAction<Scene, Scene> activeSceneChanged;
        /// <summary>
        /// Loads nothing and ignores the name, raising sceneLoaded, activeSceneChanged and
        /// sceneUnloaded at once with the same fixed scene; Unity completes the load in the next
        /// frame.
        /// </summary>
        public static void LoadScene(string name) { sceneLoaded?.Invoke(new Scene(), LoadSceneMode.Single); activeSceneChanged?.Invoke(new Scene(), new Scene()); sceneUnloaded?.Invoke(new Scene()); }
    }
}
