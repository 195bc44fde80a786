using System;

namespace Sledding.Core
{
    public static class SledMath
    {
        public const float Gravity = 20f;
        public const float Drag = 0.016f;          // times v², in m/s²
        public const float DuckDrag = 0.75f;
        public const float RunDrag = 0.3f;
        public const float StrawDrag = 8f;         // straw piled behind a finish
        public const float StaticFactor = 1.6f;    // static/kinetic friction
        public const float ParkedFriction = 0.7f;
        public const float BrakeFriction = 0.45f; // dragging the runners

        // How much of the sideways motion the runners hold: less on snow, ice and the run,
        // most on every other ground.
        public static float SideGrip(Surface s, float grip)
        {
            switch (s)
            {
                case Surface.Snow: return 0.55f * grip;
                case Surface.Ice: return 0.25f * grip;
                case Surface.Run: return 0.55f * grip;
            }
            // Every surface not listed grips like a parked sled.
            return ParkedFriction * grip;
        }

        public static float Friction(Surface s)
        {
            switch (s)
            {
                case Surface.Snow: return 0.05f;
                case Surface.Ice: return 0.03f;
                case Surface.Grass: return 0.24f;
                case Surface.Mud: return 0.34f;
                case Surface.Moss: return 0.28f;
                case Surface.Ash: return 0.42f;
                case Surface.WoodFloor: return 0.15f;
                case Surface.StoneFloor: return 0.32f;
                case Surface.Sand: return 0.4f;
                case Surface.Run: return 0.015f;
                case Surface.Straw: return 0.8f;
            }
            // Surfaces not listed fall back to RunDrag, 0.3.
            return RunDrag;
        }

        // Runner friction: the runners' factor scales the ground's friction fully on snowy
        // ground and half as much elsewhere.
        public static bool IsSnowy(Surface s) { return s == Surface.Snow || s == Surface.Ice || s == Surface.Run; }

        public static float RunnerFriction(Surface s, float runners)
        {
            // Runners at 0.6 on grass: 0.24 × 0.8 = 0.192. On snow: 0.05 × 0.6 = 0.03.
            float onGround = IsSnowy(s) ? runners : 1f - 0.5f * (1f - runners);
            return Friction(s) * onGround;
        }

        // Steepest ground a sled can rest on.
        public static float HoldAngle(float friction)
        {
            // Snow, 0.05: atan(0.08) ≈ 4.6°. Grass, 0.24: ≈ 21°.
            return (float)(Math.Atan(friction * StaticFactor) * 180.0 / Math.PI);
        }

        // Along the slope: g (sin a - mu cos a) - drag v².
        public static float SlopeAccel(float slopeDeg, float friction, float v, float drag = Drag)
        {
            double a = slopeDeg * Math.PI / 180.0;
            // Negative once friction and drag outweigh the slope.
            return (float)(Gravity * (Math.Sin(a) - friction * Math.Cos(a)) - drag * v * v);
        }

        public static float TerminalSpeed(float slopeDeg, float friction, float drag = Drag)
        {
            double a = slopeDeg * Math.PI / 180.0;
            double denom = Gravity * (Math.Sin(a) - friction * Math.Cos(a));
            // 0 when the slope cannot beat friction. A 20° snow slope: sqrt(20 × 0.295 / 0.016) ≈
            // 19.2 m/s.
            return denom <= 0 ? 0f : (float)Math.Sqrt(denom / drag);
        }

        // A fall from rest: h = v²/(2 g) and v = sqrt(2 g h).
        public static float DropHeight(float speedIntoGround)
        {
            // Uses this mod's gravity of 20: hitting at 10 m/s counts as a 2.5 m drop.
            return speedIntoGround <= 0f ? 0f : speedIntoGround * speedIntoGround / (2f * Gravity);
        }

        public static float ImpactSpeed(float height)
        {
            return height <= 0f ? 0f : (float)Math.Sqrt(2 * Gravity * height);
        }

        // Over the safe height the sled takes damage growing towards the break height; from
        // the break height on the sled breaks and the rider is hurt the more, the higher the drop.
        public static Landing Judge(float speedIntoGround, float safe, float breaks)
        {
            float h = DropHeight(speedIntoGround);
            var res = new Landing { Height = h };
            // Keeps the damage ramp below from dividing by zero or running backwards.
            if (breaks <= safe) breaks = safe + 0.5f;
            if (h <= safe) return res;
            if (h < breaks)
            {
                // Safe 2, breaks 6, a 4 m drop: 0.8 × 2 / 4 = 0.4.
                res.SledDamage = 0.8f * (h - safe) / (breaks - safe);
                return res;
            }
            res.Breaks = true;
            res.SledDamage = 1f;
            // At least 25 at the break height, reaching 100 twelve metres above it.
            res.RiderDamage = Clamp01((h - (breaks - 4f)) / 16f) * 100f;
            return res;
        }

        // Damage capped so that at least one point of health is left.
        public static float SpareLife(float damage, float health)
        {
            // Health 30, damage 50: 29. Health of 1 or less: 0.
            return Math.Max(0f, Math.Min(damage, health - 1f));
        }

        // Turn rate: rises as the sled gets going and eases off again at high speed.
        public static float TurnRate(float speed, float steering)
        {
            float s = Math.Abs(speed);
            // 1.1 × steering at rest, 1.6 between 6 and 8 m/s, easing to 0.65 from 26 m/s.
            return (1.1f + 0.5f * SmoothStep(0f, 6f, s) - 0.95f * SmoothStep(8f, 26f, s)) * steering;
        }

        // Extra push per second, fading out towards the top push speed.
        public static float PushAccel(float forwardSpeed, float maxPushSpeed = 4.5f, float accel = 4f)
        {
            if (forwardSpeed >= maxPushSpeed) return 0f;
            // Full push up to 3 m/s; at 3.75 m/s it is 4 × 0.5 = 2.
            return accel * Clamp01((maxPushSpeed - forwardSpeed) / 1.5f);
        }

        #region Math helpers

        public static float Clamp01(float x) { return x < 0 ? 0 : (x > 1 ? 1 : x); }
        public static float SmoothStep(float a, float b, float x) { float t = Clamp01((x - a) / (b - a)); return t * t * (3 - 2 * t); }

        #endregion
    }
}
