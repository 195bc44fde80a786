using System;

namespace Sledding.Core
{
    // The rider's sledding skill as pure formulas: a level factor f (0..1) scales grip,
    // turning, drag, safe and breaking drop heights and sled wear.
    public static class SledSkill
    {
        public const float GripBonus = 0.25f;
        public const float TurnBonus = 0.15f;
        public const float DragCut = 0.08f;
        public const float SafeBonus = 0.5f;
        public const float BreakBonus = 1f / 3f;
        public const float WearCut = 0.3f;

        public const float GainFrom = 5f;   // no gain until this fast
        public const float GainPer = 6f;    // m/s per point
        public const float GainMax = 2.5f;
        public const float RunGain = 1.5f;

        public const float PullPerMetre = 0.04f; // gain per metre pulled
        public const float JumpAir = 0.7f;
        public const float JumpGain = 2f;

        /// <summary>
        /// Clamped, so f past 1 gives no more. At f = 1: grip 1.25, turn 1.15, drag 0.92, wear 0.7.
        /// </summary>
        public static float Grip(float f) { return 1f + GripBonus * Clamp01(f); }
        public static float Turn(float f) { return 1f + TurnBonus * Clamp01(f); }
        public static float Drag(float f) { return 1f - DragCut * Clamp01(f); }
        public static float Wear(float f) { return 1f - WearCut * Clamp01(f); }

        // Both drop limits widen with the level; the break height stays at least half a
        // metre above the safe one.
        public static float SafeDrop(float safe, float f) { return safe * (1f + SafeBonus * Clamp01(f)); }
        /// <summary>
        /// Safe 4, breaks 4.5, f = 1: safe 6, and the break height is max(6, 6.5) = 6.5.
        /// </summary>
        public static float BreakDrop(float breaks, float safe, float f) { return Math.Max(breaks * (1f + BreakBonus * Clamp01(f)), SafeDrop(safe, f) + 0.5f); }

        public const float PassengerShare = 0.25f;

        /// <summary>
        /// 11 m/s gains 1; capped at 2.5 from 20 m/s.
        /// </summary>
        public static float RideGain(float speed) { float g = (speed - GainFrom) / GainPer; return g <= 0f ? 0f : Math.Min(g, GainMax); }

        public static float PullGain(float metres) { return metres <= 0f ? 0f : metres * PullPerMetre; }

        #region Level curve

        /// <summary>
        /// Level 0 needs 1 point; level 3 needs 4^1.5 × 0.5 + 0.5 = 4.5.
        /// </summary>
        public static float NextLevel(int level) { return (float)(Math.Pow(level + 1, 1.5) * 0.5 + 0.5); }
        /// <summary>
        /// Sums at most the first 100 levels.
        /// </summary>
        public static float PointsTo(int level) { float sum = 0f; for (int i = 0; i < level && i < 100; i++) sum += NextLevel(i); return sum; }

        public static float Clamp01(float x) { return x < 0 ? 0 : (x > 1 ? 1 : x); }

        #endregion
    }
}
