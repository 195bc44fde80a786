using System;
using System.Collections.Generic;
using System.Linq;
using Sledding.Gameplay;
using Sledding.Track;
using Sledding.Track.Kit;
using UnityEngine;

namespace Sledding.Dev
{
    /// <summary>
    /// Automatic in-game checks of the sled runs: test courses are built, ridden and measured,
    /// and torn down again afterwards.
    /// </summary>
    public partial class SelfTest : MonoBehaviour
    {
        // ---------------------------------------------------------------- courses

        // A long level run between a crest and a dip, ending in brakes.
        static readonly string[] JitterCourse = {
            "straight_0", "crest_0_10", "straight_10",
            "straight_10", "straight_10", "straight_10", "straight_10", "straight_10", "straight_10", "straight_10",
            "straight_10", "straight_10", "straight_10", "straight_10",
            "dip_10_0", "brake", "brake", "brake",
        };

        // Forks into three lanes, bends them both ways and joins back into one.
        static readonly string[] LaneCourse = {
            "straight_0", "crest_0_10", "straight_10", "straight_10", "fork_10", "triple_straight_10",
            "triple_curve_left_22_10", "triple_straight_10", "triple_curve_right_22_10", "triple_straight_10",
            "join_10", "straight_10", "dip_10_0", "brake", "brake", "brake",
        };

        // Fans out to the wide track and funnels back, runs over a crest and down, then climbs again.
        static readonly string[] WideCourse = {
            "straight_0", "crest_0_10", "straight_10",
            "fan_10", "wide_straight_10", "wide_straight_10", "wide_straight_10", "wide_straight_10", "funnel_10",
            "crest_10_20", "straight_20", "straight_20", "dip_20_10", "dip_10_0",
            "up_0_10", "up_10_20",
        };

        // Bends of several angles both ways between crests and dips, and a climbing bend.
        static readonly string[] CurveCourse = {
            "straight_0", "crest_0_10", "crest_10_20", "crest_20_30", "straight_30", "straight_30",
            "straight_30", "dip_30_20", "curve_left_20", "curve_right_67_20", "curve_left_22_20",
            "curve_right_90_20", "dip_20_10", "dip_10_0", "curve_right_up10", "up_10_0",
            "straight_0", "brake", "brake", "brake",
        };

        // Four shallow left bends in a row after a run down.
        static readonly string[] WallRowCourse = {
            "straight_0", "crest_0_10", "crest_10_20", "straight_20", "straight_20",
            "dip_20_10", "dip_10_0",
            "curve_left_22", "curve_left_22", "curve_left_22", "curve_left_22",
            "straight_0", "straight_0", "brake", "brake", "brake", "brake",
        };

        // An outlet, two plates and an inlet along a level run.
        static readonly string[] FieldWayCourse = {
            "straight_0", "crest_0_10", "straight_10",
            "outlet_10", "plate_10", "plate_10", "inlet_10",
            "straight_10", "dip_10_0", "brake", "brake", "brake", "brake",
        };

        // Four shallow left bends in a row at the bottom of a long, high run.
        static readonly string[] FastCurveCourse = {
            "straight_0", "crest_0_10", "crest_10_20", "crest_20_30", "crest_30_40",
            "straight_40", "straight_40", "straight_40", "straight_40", "straight_40",
            "dip_40_30", "dip_30_20", "dip_20_10", "dip_10_0",
            "curve_left_22", "curve_left_22", "curve_left_22", "curve_left_22",
            "straight_0", "brake", "brake", "brake", "brake",
        };

        // A single curve after a run down from three crests.
        static readonly string[] QuickCurveCourse = {
            "straight_0", "crest_0_10", "crest_10_20", "crest_20_30", "straight_30", "straight_30",
            "dip_30_20", "dip_20_10", "dip_10_0", "curve_left", "straight_0",
            "brake", "brake", "brake", "brake",
        };


        // A level run for the pad checks.
        static readonly string[] PadCourse = {
            "straight_0", "crest_0_10", "straight_10",
            "straight_10", "straight_10", "straight_10", "straight_10", "straight_10",
            "dip_10_0", "brake", "brake", "brake",
        };

        // A short run from the start with two checkpoints and two finish gates.
        static readonly string[] TimedCourse = {
            "start", "crest_0_10", "straight_10", "checkpoint", "straight_10", "finish", "straight_10",
            "checkpoint", "straight_10", "dip_10_0", "finish", "brake", "brake", "brake",
        };

        // Bends both ways at two heights, and two sharp ones at the bottom.
        static readonly string[] CourseA = {
            "straight_0", "crest_0_10", "crest_10_20", "straight_20", "straight_20",
            "dip_20_10", "curve_left_10", "curve_left_10", "straight_10", "curve_right_10",
            "curve_right_10", "dip_10_0", "curve_right", "curve_left", "straight_0",
            "brake", "brake", "brake",
        };

        // A run down to a kicker, and the landing that follows it, built as its own course.
        static readonly string[] CourseB = {
            "straight_0", "crest_0_10", "crest_10_20", "straight_20", "dip_20_10", "dip_10_0",
            "kicker",
        };
        /// <summary>
        /// The landing is its own course and is not appended to CourseB.
        /// </summary>
        static readonly string[] CourseBLanding = {
            "straight_30", "straight_30", "straight_30", "straight_30", "straight_30", "straight_30",
            "dip_30_20", "dip_20_10", "dip_10_0", "brake", "brake", "brake", "brake", "brake",
        };

        // A timed course from start to finish with steep turns and bends between, and an outrun.
        static readonly string[] CourseC = {
            "start", "crest_0_10", "straight_10", "steep_left_90", "straight_10", "curve_right_10",
            "curve_left_67_10", "curve_right_67_10", "curve_left_10", "straight_10",
            "steep_right_180", "steep_right_180", "straight_10", "straight_10", "steep_left_90",
            "steep_right_180", "steep_right_90", "straight_10", "dip_10_0", "finish",
            "outrun_0_15", "brake", "brake", "brake",
        };

        // A long climb over eight crests, a level stretch and the way back down.
        static readonly string[] CourseD = {
            "straight_0", "crest_0_10", "crest_10_20", "crest_20_30", "crest_30_40",
            "crest_40_50", "crest_50_60", "crest_60_70", "crest_70_80",
            "straight_80", "straight_80", "straight_80", "straight_80", "straight_80",
            "dip_80_70", "dip_70_60", "dip_60_50", "dip_50_40", "dip_40_30",
            "dip_30_20", "dip_20_10", "dip_10_0", "brake", "brake", "brake", "brake",
        };

        /// <summary>True if the part is selected, or nothing is selected at all.</summary>
        static bool IsSelected(string part, ref string only) { return string.IsNullOrEmpty(only) || only.Contains(part); }

        /// <summary>A short "kind/id/A0/U0/side/level/Du" string describing a kit piece.</summary>
        internal static string Describe(KitPiece k)
        {
            // A null piece gives "missing". A0 is shown with up to one decimal, U0 with up to two.
            return k == null ? "missing" : $"{k.m_kind}/{k.Shape.Id}/{k.A0:0.#}/{k.U0:0.##}/{k.Side}/{k.Level}/{k.Du:0.#}";
        }

        /// <summary>True if any mesh under the object is a bent one.</summary>
        internal static bool HasBentMesh(GameObject pd)
        {
            // Only meshes whose name ends in "_bent" count. Filters without a shared mesh are
            // skipped.
            return pd.GetComponentsInChildren<MeshFilter>().Any(mf => mf.sharedMesh != null && mf.sharedMesh.name.EndsWith("_bent"));
        }

        /// <summary>As <see cref="IsSelected" />, for the other set of options.</summary>
        bool IsKitPartSelected(string part) { return string.IsNullOrEmpty(only) || only.Contains(part); }

        /// <summary>The parts of the kit scene to run (SLED_SELFTEST_KIT); empty runs them all.</summary>
        string only = "";

        /// <summary>Instantiates a run piece without initialising its network view.</summary>
        internal static GameObject SpawnRun(string id, Vector3 pos, Quaternion rot)
        {
            // Instantiates with network view init switched off, so the piece's ZNetView skips its
            // own setup during Awake. The flag is reset right after so later instantiations
            // initialise normally.
            ZNetView.m_forceDisableInit = true;
            var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("sledrun_" + id), pos, rot);
            ZNetView.m_forceDisableInit = false;
            return go;
        }

        /// <summary>
        /// Positions within 2 cm count as the same point, taking a unit as a metre, as the
        /// millimetre figures below do.
        /// </summary>
        internal static bool Close(Vector3 a, Vector3 b) { return Vector3.Distance(a, b) < 0.02f; }

        /// <summary>An extra part, remembered so the tear-down removes it.</summary>
        GameObject AddPart(string prefab, Vector3 at)
        {
            // Recorded in _built so the tear-down removes it with the rest of the course.
            GameObject part = Place(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
            _built.Add(part);
            return part;
        }

        /// <summary>As <see cref="AddPart" />.</summary>
        GameObject AddPartNow(string prefab, Vector3 at)
        {
            // Also recorded in _built for the tear-down.
            GameObject part = Place(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
            _built.Add(part);
            return part;
        }

        /// <summary>
        /// While a test runs, notes in the report when and from where the local player gets off
        /// their sled, unless they stood up.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Player), "AttachStop")]
        static class LogGetOff
        {
            static void Prefix(Player __instance)
            {
                // Only the local player is logged, only while a test runs, and only if they are
                // still attached; otherwise there is no get-off to report.
                if (s_running == null || __instance != Player.m_localPlayer || !__instance.IsAttached()) return;
                // A stand-up is a deliberate get-off, so any StandUp frame in the stack means
                // nothing is logged.
                string[] st = Environment.StackTrace.Split('\n');
                if (st.Any(l => l.Contains("StandUp"))) return;
                // Skips the first three frames and keeps the next four callers, innermost first,
                // so "a < b" reads as "a, called from b".
                string from = string.Join(" < ", st.Skip(3).Take(4).Select(l => l.Trim().Replace("at ", "")));
                s_running._report.Add($"   got off at t {Time.time:0.0}: {from}");
            }
        }

        /// <summary>
        /// While a test runs, track pieces, kit gates and pads take no wear for lack of support.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(WearNTear), "Awake")]
        static class NoSupportWearInTest
        {
            static void Postfix(WearNTear __instance)
            {
                // This runs after Awake, so only pieces created while a test is running get the
                // change. Pieces built before the test keep their support wear.
                if (s_running != null && (__instance.GetComponent<SledTrack>() != null
                    || __instance.GetComponent<KitGate>() != null || __instance.GetComponent<SledPad>() != null))
                    __instance.m_noSupportWear = false;
            }
        }

        /// <summary>
        /// While a test runs with god mode set, the local player is kept alive with full health
        /// instead of dying; the first time it happens is noted in the report.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Character), "CheckDeath")]
        static class NoDeathOnServer
        {
            static bool Prefix(Character __instance)
            {
                // Any other case falls through to the normal death check. A living player with
                // health above zero is not dying anyway.
                if (s_running == null || !s_running._godSet || __instance != Player.m_localPlayer
                    || __instance.IsDead() || __instance.GetHealth() > 0f) return true;
                // The report gets one line per test. The flag is set on every save, but only the
                // first one is written.
                if (!s_running._deathNoted)
                    s_running._report.Add($"   watchdog: the player would have died at t {Time.time:0.0} (at {__instance.transform.position.ToString("0")}), kept alive");
                s_running._deathNoted = true;
                // Health goes back to the maximum, and returning false skips the original
                // CheckDeath, so the player never dies here.
                __instance.SetHealth(__instance.GetMaxHealth());
                return false;
            }
        }

        /// <summary>A log of one sled at rest: how far from its mean position it is, how it is tilted, whether anything has to wake it.</summary>
        sealed class StillRec
        {
            readonly Sled m_sled;
            readonly Rigidbody m_body;
            int m_asleep;
            int m_wakes;
            int m_frames;
            bool m_was;
            float m_spin;
            readonly List<Vector3> m_pos = new List<Vector3>();
            readonly List<Vector3> m_up = new List<Vector3>();

            /// <summary>
            /// With a null sled, Add logs nothing. With no rigidbody, the sled is never counted as
            /// asleep.
            /// </summary>
            public StillRec(Sled s) { m_sled = s; m_body = s != null ? s.GetComponent<Rigidbody>() : null; }

            public void Add()
            {
                // Logging stops once the sled is gone, and that includes a destroyed Unity object.
                if (m_sled == null) return;
                m_frames++;
                m_pos.Add(m_sled.transform.position);
                m_up.Add(m_sled.transform.up);
                bool down = m_body != null && m_body.IsSleeping();
                if (down) m_asleep++;
                // A wake is a frame that is awake right after a sleeping one. The first frame has
                // no frame before it, so it cannot count.
                if (m_frames > 1 && m_was && !down) m_wakes++;
                m_was = down;
                // Keeps the highest angular speed over all frames. It stays zero if the sled has
                // no rigidbody.
                if (m_body != null) m_spin = Mathf.Max(m_spin, m_body.angularVelocity.magnitude);
            }

            /// <summary>The largest move between two logged frames, in millimetres.</summary>
            public float Spread
            {
                get
                {
                    // With fewer than two frames there is no step to measure. Example: positions
                    // 0, 0.001 and 0.003 m give steps of 1 and 2 mm, so Spread is 2.
                    if (m_pos.Count < 2) return 0f;
                    return Enumerable.Range(1, m_pos.Count - 1).Max(i => (m_pos[i] - m_pos[i - 1]).magnitude) * 1000f;
                }
            }

            /// <summary>The most the sled's own up axis swung between two logged frames, degrees.</summary>
            public float Tilt
            {
                get
                {
                    // Compares each frame's up axis with the one before and keeps the largest
                    // angle.
                    if (m_up.Count < 2) return 0f;
                    return Enumerable.Range(1, m_up.Count - 1).Max(i => Vector3.Angle(m_up[i], m_up[i - 1]));
                }
            }

            public override string ToString()
            {
                if (m_pos.Count < 2) return "no frames";
                // Deviation is each frame's distance from the mean position. Drift is only first
                // frame to last, so a sled that wanders and comes back shows a large deviation but
                // little drift.
                Vector3 mean = m_pos.Aggregate(Vector3.zero, (a, b) => a + b) / m_pos.Count;
                float dev = m_pos.Max(q => (q - mean).magnitude) * 1000f;
                float drift = (m_pos[m_pos.Count - 1] - m_pos[0]).magnitude * 1000f;
                // The asleep share uses integer division and rounds down: 7 asleep of 9 frames
                // gives 700 / 9 = 77 %.
                return $"{m_frames} frames, jump {Spread:0.00} mm, tilt jump {Tilt:0.000}°, off its mean {dev:0.0} mm, drift {drift:0.0} mm, asleep {m_asleep * 100 / Mathf.Max(1, m_frames)} %, woke {m_wakes}x, spin max {m_spin:0.000} rad/s";
            }
        }
    }
}
