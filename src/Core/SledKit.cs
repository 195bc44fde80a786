using System;
using System.Collections.Generic;

namespace Sledding.Core
{
    // The kit's shape logic as plain data: the position of every standard shape at a
    // given angle through its arc, and the tangent and up of its cross-section.

    #region Maths

    public struct KitVec
    {
        public double X, Y, Z;
        public KitVec(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static KitVec operator +(KitVec a, KitVec b) { return new KitVec(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static KitVec operator -(KitVec a, KitVec b) { return new KitVec(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static KitVec operator *(KitVec a, double k) { return new KitVec(a.X * k, a.Y * k, a.Z * k); }
        public static KitVec operator -(KitVec a) { return new KitVec(-a.X, -a.Y, -a.Z); }

        public double Length { get { return Math.Sqrt(X * X + Y * Y + Z * Z); } }
        public static double Dot(KitVec a, KitVec b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
        public override string ToString() { return string.Format("({0:0.00}, {1:0.00}, {2:0.00})", X, Y, Z); }
    }

    // A point on a kit shape: where it is, where it points, to its right and above it.
    // Ahead x Right = Up, so a sled carried around on Right and Up is always the right way up.
    public struct KitFrame
    {
        public KitVec P, F, R, U;
        public KitVec At(double u, double v) { return P + R * u + U * v; }
    }

    #endregion

    #region The shapes

    /// <summary>
    /// A segment's shape. Bend and Turn are spread evenly along the segment; Drift is a straight
    /// sideways offset.
    /// </summary>
    public sealed class KitShape
    {
        public const double Length = 4.0;      // one segment, Unity units
        public const double PlateWidth = 2.0;

        public string Id;
        public double Bend;   // degrees climbed or dived over the segment
        public double Turn;   // degrees turned to one side over the segment
        public double Drift;  // metres the end leaves the start's axis

        /// <summary>
        /// Only the "straight" shape has all three at zero; loops count as bent by their Drift too.
        /// </summary>
        public bool IsStraight { get { return Bend == 0.0 && Turn == 0.0 && Drift == 0.0; } }

        public static readonly List<KitShape> All = Build();
        static readonly Dictionary<string, KitShape> ById = new Dictionary<string, KitShape>();

        public KitFrame FrameAt(double a0, double s)
        {
            // a is the pitch in degrees (start pitch plus Bend·s) and b the yaw. At a = b = 0: F =
            // (0,0,1), R = (1,0,0), U = (0,1,0), and F × R = U.
            double a = (a0 + Bend * s) * Math.PI / 180.0;
            double b = Turn * s * Math.PI / 180.0;
            var F = new KitVec(Math.Sin(b) * Math.Cos(a), Math.Sin(a), Math.Cos(b) * Math.Cos(a));
            var R = new KitVec(Math.Cos(b), 0, -Math.Sin(b));
            var U = new KitVec(-Math.Sin(b) * Math.Sin(a), Math.Cos(a), -Math.Cos(b) * Math.Sin(a));
            return new KitFrame { P = PointAt(a0, s), F = F, R = R, U = U };
        }

        // The point on the centre line at fraction s of the segment.
        public KitVec PointAt(double a0, double s)
        {
            // Every shape starts at the origin with no drift.
            if (s == 0) return new KitVec(0, 0, 0);
            // Midpoint sum: 96 steps per whole segment, never fewer than 8. s = 0.5 takes 48
            // steps; s = 0.05 takes 8.
            int steps = Math.Max(8, (int)Math.Ceiling(96 * Math.Abs(s)));
            double step = Length * s / steps;
            var p = new KitVec(0, 0, 0);
            for (int i = 0; i < steps; i++)
            {
                double u = (i + 0.5) / steps * s;
                double a = (a0 + Bend * u) * Math.PI / 180.0;
                double b = Turn * u * Math.PI / 180.0;
                p += new KitVec(Math.Sin(b) * Math.Cos(a), Math.Sin(a), Math.Cos(b) * Math.Cos(a)) * step;
            }
            // Drift runs along the start's x axis, not the turned path. loop_right ends 0.5 m
            // right of where its climb alone would put it. Example: up45 ends about 3.60 ahead and
            // 1.49 up.
            return p + new KitVec(1, 0, 0) * (Drift * s);
        }

        // Handed on: where this ends, how far it turned, and the pitch it leaves at.
        public void End(double a0, out KitVec pos, out double turn, out double a1)
        {
            // turn is only this segment's yaw; the caller adds it to the yaw so far. Pitch, by
            // contrast, is handed on in full as a1.
            pos = PointAt(a0, 1.0);
            turn = Turn;
            a1 = a0 + Bend;
        }

        /// <summary>
        /// Brings any angle into (-180, 180]: 270 gives -90, 540 and -180 give 180.
        /// </summary>
        public static double Wrap(double a)
        {
            a = a % 360.0;
            if (a > 180.0) a -= 360.0;
            if (a <= -180.0) a += 360.0;
            return a;
        }

        static List<KitShape> Build()
        {
            var list = new List<KitShape> { new KitShape { Id = "straight" } };
            double[] bends = { 5, 10, 22.5, 45 };
            foreach (double b in bends)
            {
                list.Add(new KitShape { Id = "up" + Name(b), Bend = b });
                list.Add(new KitShape { Id = "down" + Name(b), Bend = -b });
            }
            double[] turns = { 22.5, 45 };
            foreach (double t in turns)
            {
                list.Add(new KitShape { Id = "left" + Name(t), Turn = -t });
                list.Add(new KitShape { Id = "right" + Name(t), Turn = +t });
                foreach (double b in new[] { 5.0, 10.0 })
                {
                    list.Add(new KitShape { Id = "left" + Name(t) + "_up" + Name(b), Turn = -t, Bend = b });
                    list.Add(new KitShape { Id = "left" + Name(t) + "_down" + Name(b), Turn = -t, Bend = -b });
                    list.Add(new KitShape { Id = "right" + Name(t) + "_up" + Name(b), Turn = +t, Bend = b });
                    list.Add(new KitShape { Id = "right" + Name(t) + "_down" + Name(b), Turn = +t, Bend = -b });
                }
            }
            // Loops: a 45-degree climb drifting half a metre to one side.
            list.Add(new KitShape { Id = "loop_left", Bend = 45, Drift = -0.5 });
            list.Add(new KitShape { Id = "loop_right", Bend = 45, Drift = +0.5 });
            return list;
        }

        static string Name(double v)
        {
            // Fractions are floored: 22.5 gives "22", so ids read "up22" or "left22_down5".
            return v == Math.Floor(v) ? ((int)v).ToString() : ((int)Math.Floor(v)).ToString();
        }

        public static KitShape Find(string id)
        {
            // Filled on first lookup. The null check comes first because TryGetValue throws on a
            // null key.
            if (ById.Count == 0) foreach (var s in All) ById[s.Id] = s;
            KitShape found;
            return id != null && ById.TryGetValue(id, out found) ? found : null;
        }
    }

    #endregion
}
