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
    public enum LogType { Error, Warning, Log, Exception }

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
        public static void LogWarning(object message) => Add("Warning: ", message, LogType.Warning);
        public static void LogError(object message) => Add("Error: ", message, LogType.Error);
        public static void LogException(Exception e) => Add("Exception: ", e, LogType.Exception, e?.StackTrace ?? "");
    }

    public class ScriptableObject : Object { }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void Raise(string c, string s, LogType t) => logMessageReceived?.Invoke(c, s, t);
        public static bool runInBackground { get; set; }
        public static event Action quitting;
        // Nothing runs the player here: a quit request is noted and told to the host, which stops running frames.
        public static void Quit() { Debug.Log("Application.Quit"); quitting?.Invoke(); }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
    }

    public static class ScreenCapture
    {
        // Nothing is drawn, so the screenshot is a blank image of the screen's size.
        public static void CaptureScreenshot(string path, int superSize = 1) =>
            System.IO.File.WriteAllBytes(path, new Texture2D(Screen.width * Math.Max(1, superSize), Screen.height * Math.Max(1, superSize)).EncodeToPNG());
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
        // Host: hold or release a key; the frame after a change reads it as down.
        public static void Hold(KeyCode k, bool on)
        {
            if (on && held.Add(k)) down.Add(k);
            else if (!on) held.Remove(k);
        }
        // Host: a key pressed for the next frame only.
        public static void Press(KeyCode k) => down.Add(k);
        // Engine: called at the end of each frame.
        public static void EndFrame() { down.Clear(); }
        public static void Reset() { held.Clear(); EndFrame(); }
        public static bool GetKey(KeyCode k) => held.Contains(k) || down.Contains(k);
        public static bool GetKeyDown(KeyCode k) => down.Contains(k);
    }

    public enum KeyCode
    {
        None, Tab, Space,
        A, D, E, J, K, M, N, R, S, W, RightShift, LeftShift, LeftControl,
        Mouse0, Mouse1, Mouse2, JoystickButton2, JoystickButton4, JoystickButton5,
    }

    // Holds what is set on it; playing only tracks state (nothing is heard).
    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float time { get; set; }
        public bool isPlaying { get; private set; }
        public void Play() { isPlaying = clip != null; time = 0f; }
        public void Pause() { isPlaying = false; }
    }

    public enum HumanBodyBones { LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, LeftToes, RightToes }
    public enum AnimatorControllerParameterType { }
    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
    }

    // Keeps its parameters by name; no animation is played.
    public class Animator : Behaviour
    {
        readonly Dictionary<string, AnimatorControllerParameter> ps = new Dictionary<string, AnimatorControllerParameter>();
        public bool isHuman { get; set; }
        public AnimatorControllerParameter[] parameters { get { var a = new AnimatorControllerParameter[ps.Count]; ps.Values.CopyTo(a, 0); return a; } }
        public Transform GetBoneTransform(HumanBodyBones b) => isHuman ? transform.Find(b.ToString()) : null;
    }
}
