// Stand-in for the Unity engine (UnityEngine, UnityEngine.Profiling, UnityEngine.Audio): Debug log, Input and KeyCode, Application, Screen, audio sources, animator.
using System;
using System.Collections.Generic;

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    // Every line is kept in Lines, prefixed by its level, and passed to Application.logMessageReceived.
    public static class Debug
    {
        public static readonly List<string> Lines = new List<string>();
        static void Add(string prefix, object msg, LogType type, string stack = "")
        {
            string s = msg?.ToString() ?? "Null";
            lock (Lines) Lines.Add(prefix + s);
            Application.Raise(s, stack, type);
        }
        public static void Log(object message) => Add("", message, LogType.Log);
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Add("Warning: ", message, LogType.Warning);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Add("Error: ", message, LogType.Error);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception e) => Add("Exception: ", e, LogType.Exception, e?.StackTrace ?? "");
        public static void LogException(Exception e, Object context) => LogException(e);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
        public static void DrawLine(Vector3 a, Vector3 b, Color c = default, float duration = 0f, bool depthTest = true) { }
        public static void DrawRay(Vector3 a, Vector3 dir, Color c = default, float duration = 0f, bool depthTest = true) { }
    }

    public class ScriptableObject : Object { }

    public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, LinuxPlayer = 13 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void Raise(string c, string s, LogType t) => logMessageReceived?.Invoke(c, s, t);
        public static bool isBatchMode { get; set; } = true;
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static string version => "0.220.5";
        public static string unityVersion => "2022.3.50f1";
        public static string productName => "Valheim";
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static string persistentDataPath { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "unity-persistent");
        public static string dataPath { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "unity-data");
        // Nothing runs the player here, so a quit request is only noted.
        public static void Quit() { Debug.Log("Application.Quit"); }
        public static void Quit(int exitCode) => Quit();
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static bool fullScreen { get; set; }
        public static float dpi => 96f;
        public static void SetResolution(int w, int h, bool full) { width = w; height = h; fullScreen = full; }
    }

    public static class ScreenCapture
    {
        // Nothing is drawn, so the screenshot is a blank image of the screen's size.
        public static void CaptureScreenshot(string path, int superSize = 1) =>
            System.IO.File.WriteAllBytes(path, new Texture2D(Screen.width * Math.Max(1, superSize), Screen.height * Math.Max(1, superSize)).EncodeToPNG());
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        // Host: hold or release a key; the frame after a change reads it as down or up.
        public static void Hold(KeyCode k, bool on)
        {
            if (on && held.Add(k)) down.Add(k);
            else if (!on && held.Remove(k)) up.Add(k);
        }
        // Host: a key pressed for the next frame only.
        public static void Press(KeyCode k) => down.Add(k);
        // Engine: called at the end of each frame.
        public static void EndFrame() { down.Clear(); up.Clear(); }
        public static void Reset() { held.Clear(); EndFrame(); mousePosition = Vector3.zero; }
        public static bool GetKey(KeyCode k) => held.Contains(k) || down.Contains(k);
        public static bool GetKeyDown(KeyCode k) => down.Contains(k);
        public static bool GetKeyUp(KeyCode k) => up.Contains(k);
        public static bool GetKey(string name) => GetKey(Parse(name));
        public static bool GetKeyDown(string name) => GetKeyDown(Parse(name));
        public static bool GetKeyUp(string name) => GetKeyUp(Parse(name));
        public static bool GetMouseButton(int b) => GetKey(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonDown(int b) => GetKeyDown(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonUp(int b) => GetKeyUp(KeyCode.Mouse0 + b);
        public static bool anyKey => held.Count > 0 || down.Count > 0;
        public static bool anyKeyDown => down.Count > 0;
        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }
        // Axes follow the held keys (no smoothing): WASD and the arrows.
        public static float GetAxis(string axis) => GetAxisRaw(axis);
        public static float GetAxisRaw(string axis) => axis switch
        {
            "Horizontal" => (GetKey(KeyCode.D) || GetKey(KeyCode.RightArrow) ? 1f : 0f) - (GetKey(KeyCode.A) || GetKey(KeyCode.LeftArrow) ? 1f : 0f),
            "Vertical" => (GetKey(KeyCode.W) || GetKey(KeyCode.UpArrow) ? 1f : 0f) - (GetKey(KeyCode.S) || GetKey(KeyCode.DownArrow) ? 1f : 0f),
            _ => 0f
        };
        static KeyCode Parse(string n) => n.Length == 1 && char.IsLetter(n[0]) ? KeyCode.A + (char.ToLowerInvariant(n[0]) - 'a')
            : n.Length == 1 && char.IsDigit(n[0]) ? KeyCode.Alpha0 + (n[0] - '0')
            : Enum.TryParse(n.Replace(" ", ""), true, out KeyCode k) ? k : throw new ArgumentException($"Input Key named: {n} is unknown");
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41,
        Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows = 312,
        AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5, JoystickButton6,
        JoystickButton7, JoystickButton8, JoystickButton9, JoystickButton10, JoystickButton11, JoystickButton12, JoystickButton13,
        JoystickButton14, JoystickButton15, JoystickButton16, JoystickButton17, JoystickButton18, JoystickButton19,
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    // Holds what is set on it; playing only tracks state (nothing is heard).
    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool mute { get; set; }
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public int priority { get; set; } = 128;
        public AudioRolloffMode rolloffMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float time { get; set; }
        public bool isPlaying { get; private set; }
        public int oneShots { get; private set; }
        public void Play() { isPlaying = clip != null; time = 0f; }
        public void Stop() { isPlaying = false; time = 0f; }
        public void Pause() { isPlaying = false; }
        public void UnPause() { isPlaying = clip != null; }
        public void PlayOneShot(AudioClip c, float volumeScale = 1f) { if (c != null) oneShots++; }
    }

    public enum HumanBodyBones { Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head, LeftToes = 19, RightToes = 20 }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
    }

    // Keeps its parameters by name; no animation is played.
    public class Animator : Behaviour
    {
        readonly Dictionary<string, AnimatorControllerParameter> ps = new Dictionary<string, AnimatorControllerParameter>();
        readonly Dictionary<string, object> vals = new Dictionary<string, object>();
        public bool isHuman { get; set; }
        public float speed { get; set; } = 1f;
        public AnimatorControllerParameter[] parameters { get { var a = new AnimatorControllerParameter[ps.Count]; ps.Values.CopyTo(a, 0); return a; } }
        public Transform GetBoneTransform(HumanBodyBones b) => isHuman ? transform.Find(b.ToString()) : null;
        void Set(string n, AnimatorControllerParameterType t, object v) { if (!ps.ContainsKey(n)) ps[n] = new AnimatorControllerParameter { name = n, type = t }; vals[n] = v; }
        public void SetBool(string n, bool v) => Set(n, AnimatorControllerParameterType.Bool, v);
        public void SetFloat(string n, float v) => Set(n, AnimatorControllerParameterType.Float, v);
        public void SetInteger(string n, int v) => Set(n, AnimatorControllerParameterType.Int, v);
        public void SetTrigger(string n) => Set(n, AnimatorControllerParameterType.Trigger, true);
        public bool GetBool(string n) => vals.TryGetValue(n, out var v) && v is bool b && b;
        public float GetFloat(string n) => vals.TryGetValue(n, out var v) && v is float f ? f : 0f;
        public int GetInteger(string n) => vals.TryGetValue(n, out var v) && v is int i ? i : 0;
    }
}
