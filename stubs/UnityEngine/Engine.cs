// Stand-in for the Unity engine (UnityEngine): the player loop (host's own Engine) and Time.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        internal static double s_time, s_fixedTime, s_unscaled;
        internal static float s_dt = 0.02f;
        internal static bool s_inFixed;
        public static float time => (float)timeAsDouble;
        public static double timeAsDouble => s_inFixed ? s_fixedTime : s_time;
        public static float deltaTime => s_inFixed ? fixedDeltaTime : s_dt;
        /// <summary>
        /// Unity smooths this value over recent frames. Here it simply equals deltaTime.
        /// </summary>
        public static float smoothDeltaTime => deltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime => (float)s_fixedTime;
        public static float unscaledDeltaTime { get; internal set; } = 0.02f;
        /// <summary>
        /// Unity reads the wall clock here. This stub advances only by 0.02 s per Engine.Step,
        /// whatever time actually passes.
        /// </summary>
        public static float realtimeSinceStartup => (float)s_unscaled;
        public static float timeScale { get; set; } = 1f;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static int frameCount { get; internal set; }
    }

    /// <summary>The host's own frame loop (not Unity API).</summary>
    public static class Engine
    {
        public const float FrameTime = 0.02f;
        internal static readonly List<MonoBehaviour> s_behaviours = new();
        internal static readonly List<Coroutine> s_coroutines = new();
        internal static readonly List<(Object obj, double at)> s_destroyQueue = new();
        internal static readonly List<Invocation> s_invokes = new();
        internal static int s_fixedSteps;
        internal class Invocation { public MonoBehaviour owner; public string method; public double at; public float repeat; }

        /// <summary>Destroys every object and clears scene, time, physics and input state.</summary>
        public static void Reset()
        {
            foreach (var o in Object.s_all) o.m_dead = true;
            Object.s_all.Clear();
            s_behaviours.Clear(); s_coroutines.Clear(); s_destroyQueue.Clear(); s_invokes.Clear();
            Rigidbody.s_all.Clear(); Collider.s_all.Clear();
            Physics.ResetState();
            Time.s_time = Time.s_fixedTime = Time.s_unscaled = 0; Time.s_dt = FrameTime; Time.s_inFixed = false;
            Time.fixedDeltaTime = FrameTime; Time.timeScale = 1f; Time.frameCount = 0; s_fixedSteps = 0;
            Input.Reset();
        }

        /// <summary>Runs frames of 1/50 s until the given game time has passed.</summary>
        public static void Advance(float seconds)
        {
            for (double left = seconds; left > 1e-5; left -= FrameTime) Step();
        }

        /// <summary>Runs one frame of 1/50 s in Unity's order.</summary>
        public static void Step()
        {
            float dt = Math.Min(FrameTime * Time.timeScale, Time.maximumDeltaTime);
            Time.frameCount++;
            Time.unscaledDeltaTime = FrameTime;
            Time.s_unscaled += FrameTime;
            Time.s_time += dt;
            Time.s_dt = dt;
            // fixed steps
            while (Time.fixedDeltaTime > 0 && Time.s_fixedTime + Time.fixedDeltaTime <= Time.s_time + 1e-6)
            {
                Time.s_fixedTime += Time.fixedDeltaTime;
                Time.s_inFixed = true;
                try
                {
                    StartPending();
                    Each("FixedUpdate");
                    Rigidbody.Simulate(Time.fixedDeltaTime);
                    s_fixedSteps++;
                    RunCoroutines(c => c.m_wait is WaitForFixedUpdate && c.m_fixed < s_fixedSteps);
                }
                finally { Time.s_inFixed = false; }
            }
            StartPending();
            Each("Update");
            RunCoroutines(c => c.m_frame < Time.frameCount && !(c.m_wait is WaitForFixedUpdate || c.m_wait is WaitForEndOfFrame) && Ready(c));
            RunInvokes();
            Each("LateUpdate");
            RunCoroutines(c => c.m_wait is WaitForEndOfFrame);
            foreach (var d in s_destroyQueue.ToArray())
                if (d.at <= Time.timeAsDouble + 1e-6) { s_destroyQueue.Remove(d); Object.DestroyImmediate(d.obj); }
            Input.EndFrame();
        }

        static bool Ready(Coroutine c) => c.m_wait switch
        {
            WaitForSeconds => Time.timeAsDouble >= c.m_until - 1e-6,
            WaitForSecondsRealtime => Time.s_unscaled >= c.m_until - 1e-6,
            Coroutine other => other.m_done,
            CustomYieldInstruction y => !y.keepWaiting,
            _ => true,
        };

        static bool Live(MonoBehaviour b) => !b.m_dead && b.m_go != null && !b.m_go.m_dead;

        static void StartPending()
        {
            for (int i = 0; i < s_behaviours.Count; i++)
            {
                var b = s_behaviours[i];
                if (!b.m_started && Live(b) && b.isActiveAndEnabled) { b.m_started = true; b.Message("Start"); }
            }
        }

        static void Each(string message)
        {
            s_behaviours.RemoveAll(b => !Live(b));
            foreach (var b in s_behaviours.ToArray())
                if (Live(b) && b.m_started && b.isActiveAndEnabled) b.Message(message);
        }

        static void RunCoroutines(Predicate<Coroutine> ready)
        {
            foreach (var c in s_coroutines.ToArray())
            {
                if (c.m_done) continue;
                if (!Live(c.m_owner) || !c.m_owner.m_go.activeInHierarchy) { c.m_done = true; s_coroutines.Remove(c); continue; }
                if (ready(c)) c.Run();
            }
        }

        static void RunInvokes()
        {
            foreach (var i in s_invokes.ToArray())
            {
                if (!Live(i.owner)) { s_invokes.Remove(i); continue; }
                if (i.at > Time.timeAsDouble + 1e-6 || !i.owner.m_go.activeInHierarchy) continue;
                if (i.repeat > 0) i.at += i.repeat; else s_invokes.Remove(i);
                if (MonoBehaviour.FindMethod(i.owner.GetType(), i.method) == null) Debug.LogError("Trying to Invoke method: " + i.owner.GetType().Name + "." + i.method + " couldn't be called.");
                else i.owner.Message(i.method);
            }
        }

        /// <summary>Delivers OnCollisionEnter (enter) or OnCollisionStay to the target's behaviours (Rigidbody's contact pass, on an impact).</summary>
        internal static void SendCollision(GameObject target, Collision c, bool enter)
        {
            if (target == null || !target.activeInHierarchy) return;
            foreach (var b in target.GetComponents<MonoBehaviour>())
                if (b.isActiveAndEnabled) b.Message(enter ? "OnCollisionEnter" : "OnCollisionStay", c);
        }
    }
}
