using System;
using System.Collections.Generic;

namespace Sledding.Core
{
    // The classic run pieces as plain data: their catalogue, the centre line of each in its own
    // frame (starting at the origin, heading +z) and the cross-section along it.

    /// <summary>What may join a run's end: a single run, a wide one, three lanes, or nothing.</summary>
    public enum Gauge { Single, Wide, Triple, None }

    public enum TrackKind
    {
        Straight, Crest, Dip, Curve, Steep, Outrun, Entry, Merge, Start, Finish, Kicker, Brake, Checkpoint,
        PortalIn, PortalOut, Widen, Narrow, Fork, Join, LanesBegin, LanesEnd, Plate, Ramp, Mogul, Outlet, Inlet
    }

    /// <summary>
    /// A run's cross-section, in metres across and up: the floor's half width; each bank's height
    /// and fold (degrees of arc); how far each bank has given way to a flat apron (0 to 1) and that
    /// apron's width; the height of the lane dividers at ±2; and a lift of the whole section.
    /// </summary>
    public struct TrackProfile
    {
        public float FloorHalf, Left, Right, TopLeft, TopRight, ApronLeft, ApronRight, ApronWidth, Divider, Lift;
    }

    public sealed class TrackSpec
    {
        public const float PieceLength = 4f;
        public static readonly float[] LaneOffsets = { -4f, 0f, 4f };

        /// <summary>The joint that the run's ends offer unless a piece says otherwise.</summary>
        public static class End { public const Gauge Default = Gauge.Single; }

        private const float Bank = 0.75f, Fold = 72f;
        private const double Deg = Math.PI / 180.0;

        // A single floor is as wide as one lane of three: the lanes lie 4 m apart, and a divider
        // between two takes 0.13 of top and a bank's width (1.03) on each side, which leaves ≈ 0.84.
        private static readonly float Half = 2f - 0.13f - BankWidth(Bank, Fold);

        public string Id;
        public TrackKind Kind;
        public float Slope0, Slope1;    // degrees at the start and the end, positive downhill
        public float Turn;              // degrees turned over the piece, negative to the left
        public float Run;               // metres along the centre line
        public Gauge In, Out;
        public int Side;                // a merge's open side, below zero left
        private float _flat;            // a plate's, ramp's or hump's half width

        public string Prefab => "sledrun_" + Id;
        public bool IsBroad => In == Gauge.Wide || In == Gauge.Triple || Out == Gauge.Wide || Out == Gauge.Triple;
        public bool HasLanes => In == Gauge.Triple || Out == Gauge.Triple;
        public bool IsGate => Kind == TrackKind.Start || Kind == TrackKind.Finish || Kind == TrackKind.Checkpoint
            || Kind == TrackKind.PortalIn || Kind == TrackKind.PortalOut;
        public bool IsCurve => Turn != 0f;
        /// <summary>Straights, slopes and curves of any width take a side wall.</summary>
        public bool TakesWall => Kind == TrackKind.Straight || Kind == TrackKind.Crest || Kind == TrackKind.Dip || Kind == TrackKind.Curve;
        /// <summary>A sled leaving these flies: nothing holds it down to them.</summary>
        public bool ThrowsOff => Kind == TrackKind.Kicker || Kind == TrackKind.Ramp || Kind == TrackKind.Mogul;
        /// <summary>No banks: plates, and the ramps and humps set onto a run.</summary>
        public bool Open => Kind == TrackKind.Plate || Kind == TrackKind.Ramp || Kind == TrackKind.Mogul;
        public Surface Surface => Kind == TrackKind.Brake ? Surface.Straw : Surface.Run;

        /// <summary>Metres the end lies below the start; negative for a climb.</summary>
        public float Drop { get { PointAt(1f, out _, out float y, out _); return -y; } }

        // Turn and slope both change evenly along the run, so a curve keeps one radius.
        public float HeadingAt(float s) { return Turn * s; }
        public float SlopeAt(float s) { return Slope0 + (Slope1 - Slope0) * s; }

        /// <summary>The centre line at fraction s of the run.</summary>
        public void PointAt(float s, out float x, out float y, out float z)
        {
            // Midpoint sum, 64 steps over the whole run and never fewer than 8: exact on a
            // straight, within half a millimetre on a 90° bend.
            int n = Math.Max(8, (int)Math.Ceiling(64 * Math.Abs(s)));
            double step = Run * s / n, px = 0, py = 0, pz = 0;
            for (int i = 0; i < n; i++)
            {
                float u = (i + 0.5f) / n * s;
                double h = HeadingAt(u) * Deg, a = SlopeAt(u) * Deg;
                px += Math.Sin(h) * Math.Cos(a) * step;
                py -= Math.Sin(a) * step;
                pz += Math.Cos(h) * Math.Cos(a) * step;
            }
            x = (float)px; y = (float)py; z = (float)pz;
        }

        /// <summary>
        /// The cross-section at fraction s. Every joinable end has its gauge's standard one, so any
        /// end meets any other of the same gauge; what a piece is shows between its ends.
        /// </summary>
        public TrackProfile ProfileAt(float s)
        {
            float t = SledMath.Clamp01(s), e = SledMath.SmoothStep(0f, 1f, t);
            // 0 at both ends, 1 from a third of the way in to a third from the end.
            float mid = SledMath.SmoothStep(0f, 0.35f, t) * SledMath.SmoothStep(0f, 0.35f, 1f - t);
            TrackProfile a = Standard(In), b = Standard(Out);
            // How far the width and the dividers have gone from one end to the other: a fork
            // widens first and then parts its lanes, a join closes them first.
            float w = e, d = e;
            switch (Kind)
            {
                case TrackKind.Fork: w = SledMath.SmoothStep(0f, 0.6f, t); d = SledMath.SmoothStep(0.5f, 1f, t); break;
                case TrackKind.Join: w = SledMath.SmoothStep(0.4f, 1f, t); d = SledMath.SmoothStep(0f, 0.5f, t); break;
                // a mouth 7 m across, flush with the slope
                case TrackKind.Entry: a = Flat(2f, 1.5f); break;
                // the plates' width: one plate, or three for a wide run
                case TrackKind.Outlet: b = Flat(IsBroad ? 6f : 2f, 0.05f); break;
                case TrackKind.Inlet: a = Flat(IsBroad ? 6f : 2f, 0.05f); break;
                case TrackKind.Plate: case TrackKind.Ramp: case TrackKind.Mogul: a = b = Flat(_flat, 0.05f); break;
            }
            var p = new TrackProfile
            {
                FloorHalf = Lerp(a.FloorHalf, b.FloorHalf, w),
                Left = Lerp(a.Left, b.Left, w), Right = Lerp(a.Right, b.Right, w),
                TopLeft = Lerp(a.TopLeft, b.TopLeft, w), TopRight = Lerp(a.TopRight, b.TopRight, w),
                ApronLeft = Lerp(a.ApronLeft, b.ApronLeft, w), ApronRight = Lerp(a.ApronRight, b.ApronRight, w),
                ApronWidth = Lerp(a.ApronWidth, b.ApronWidth, w),
                Divider = Lerp(a.Divider, b.Divider, d),
            };
            // The outside of a bend: the left bank on a right turn.
            int outer = Turn > 0f ? -1 : 1;
            switch (Kind)
            {
                case TrackKind.Curve:
                    Raise(ref p, outer, 0.45f * mid, 8f * mid);
                    break;
                case TrackKind.Steep:
                    // The outer wall rises to 2.4 m and 88°, nearly upright, within a fifth of the run.
                    float m = SledMath.SmoothStep(0f, 0.2f, t) * SledMath.SmoothStep(0f, 0.2f, 1f - t);
                    Raise(ref p, outer, 1.65f * m, 16f * m);
                    break;
                case TrackKind.Merge:
                    // The open side's bank gives way to an apron 2.5 m wide; the far one stands higher.
                    if (Side < 0) p.ApronLeft = mid; else p.ApronRight = mid;
                    p.ApronWidth = 2.5f;
                    Raise(ref p, Side < 0 ? 1 : -1, 0.5f * mid, 0f);
                    break;
            }
            return p;
        }

        public float FloorHalfAt(float s) { return ProfileAt(s).FloorHalf; }

        public void BanksAt(float s, out float left, out float right, out float topLeft, out float topRight)
        {
            var p = ProfileAt(s);
            left = p.Left; right = p.Right; topLeft = p.TopLeft; topRight = p.TopRight;
        }

        /// <summary>The radius of a bank's arc that rises by height over fold degrees.</summary>
        public static float BankRadius(float height, float fold)
        {
            // 0.75 at 72°: 0.75 / (1 - 0.309) ≈ 1.085. Height 0 gives 0.
            return height / (float)(1.0 - Math.Cos(fold * Deg));
        }

        /// <summary>How far out a bank's top lies from its foot: 1.03 for 0.75 at 72°.</summary>
        public static float BankWidth(float height, float fold)
        {
            return BankRadius(height, fold) * (float)Math.Sin(fold * Deg);
        }

        /// <summary>
        /// How far a section leans from plumb to square with the floor at this slope. Up to 40° it
        /// stands plumb, so an end meets every other end of its gauge whatever their slopes; from
        /// 50° on it stands square, or the banks would lie down along the floor.
        /// </summary>
        public static float Squareness(float slope)
        {
            return SledMath.SmoothStep(40f, 50f, Math.Abs(slope));
        }

        private static float Lerp(float a, float b, float t) { return a + (b - a) * t; }

        private static void Raise(ref TrackProfile p, int side, float height, float fold)
        {
            if (side < 0) { p.Left += height; p.TopLeft += fold; }
            else { p.Right += height; p.TopRight += fold; }
        }

        private static TrackProfile Standard(Gauge g)
        {
            // A wide run is the three lanes without their dividers: 12 m between the outer walls.
            bool broad = g == Gauge.Wide || g == Gauge.Triple;
            return new TrackProfile
            {
                FloorHalf = broad ? Half + LaneOffsets[2] : Half,
                Left = Bank, Right = Bank, TopLeft = Fold, TopRight = Fold,
                Divider = g == Gauge.Triple ? Bank : 0f,
            };
        }

        // A floor without banks, half wide, with an apron that drops 0.12 over its width at each side.
        private static TrackProfile Flat(float half, float apron)
        {
            var p = Standard(Gauge.Single);
            p.FloorHalf = half;
            p.ApronLeft = p.ApronRight = 1f;
            p.ApronWidth = apron;
            return p;
        }

        #region The catalogue

        public static readonly TrackSpec[] All = Build();
        private static readonly Dictionary<string, TrackSpec> ById = new Dictionary<string, TrackSpec>();

        public static TrackSpec Find(string id)
        {
            // Filled on first lookup; TryGetValue throws on a null key.
            if (ById.Count == 0) foreach (var s in All) ById[s.Id] = s;
            TrackSpec found;
            return id != null && ById.TryGetValue(id, out found) ? found : null;
        }

        private static TrackSpec[] Build()
        {
            var list = new List<TrackSpec>();
            void Add(string id, TrackKind k, float a, float b, float run, float turn = 0f,
                Gauge i = Gauge.Single, Gauge o = Gauge.Single, int side = 0, float flat = 0f)
            {
                list.Add(new TrackSpec { Id = id, Kind = k, Slope0 = a, Slope1 = b, Run = run, Turn = turn, In = i, Out = o, Side = side, _flat = flat });
            }
            // Straights every 10° from level to 80°, and between each two a crest (steeper) and a
            // dip (flatter): straight_20, crest_20_30, dip_30_20.
            for (int a = 0; a <= 80; a += 10)
            {
                Add("straight_" + a, TrackKind.Straight, a, a, PieceLength);
                if (a < 80) Add("crest_" + a + "_" + (a + 10), TrackKind.Crest, a, a + 10, PieceLength);
                if (a > 0) Add("dip_" + a + "_" + (a - 10), TrackKind.Dip, a, a - 10, PieceLength);
            }
            // Climbs: up_10, and up_0_10 bending into a climb, up_10_0 out of it.
            foreach (int a in new[] { 10, 20 })
            {
                Add("up_" + a, TrackKind.Straight, -a, -a, PieceLength);
                Add("up_" + (a - 10) + "_" + a, TrackKind.Dip, 10 - a, -a, PieceLength);
                Add("up_" + a + "_" + (a - 10), TrackKind.Crest, -a, 10 - a, PieceLength);
            }
            // Curves of 22.5° to 90° on one radius (8 m of run per 45°), level, down or up:
            // curve_left, curve_right_10, curve_left_22_20, curve_right_67_10, curve_right_up10.
            foreach (int side in new[] { -1, 1 })
                foreach (float turn in new[] { 22.5f, 45f, 67.5f, 90f })
                    foreach (int slope in new[] { 0, 10, 20, -10 })
                        Add("curve_" + (side < 0 ? "left" : "right") + (turn == 45f ? "" : "_" + (int)turn)
                            + (slope == 0 ? "" : slope < 0 ? "_up" + -slope : "_" + slope),
                            TrackKind.Curve, slope, slope, turn / 45f * 8f, side * turn);
            // Bobsleigh curves, 10° down unless named 20: steep_left_90, steep_right_180_20.
            foreach (int side in new[] { -1, 1 })
                foreach (int turn in new[] { 90, 180 })
                    foreach (int slope in new[] { 10, 20 })
                        Add("steep_" + (side < 0 ? "left" : "right") + "_" + turn + (slope == 10 ? "" : "_" + slope),
                            TrackKind.Steep, slope, slope, turn / 90f * 12f, side * turn);
            Add("outrun_0_15", TrackKind.Outrun, 0, -15, 8f);
            // Up to 28° and a metre high over its 4.2 m; nothing joins its lip.
            Add("kicker", TrackKind.Kicker, 0, -28, 4.2f, 0f, Gauge.Single, Gauge.None);
            Add("brake", TrackKind.Brake, 0, 0, PieceLength);
            Add("start", TrackKind.Start, 0, 0, PieceLength);
            Add("finish", TrackKind.Finish, 0, 0, PieceLength);
            Add("checkpoint", TrackKind.Checkpoint, 10, 10, PieceLength);
            Add("portal_in", TrackKind.PortalIn, 0, 0, PieceLength);
            Add("portal_out", TrackKind.PortalOut, 0, 0, PieceLength);
            for (int a = 10; a <= 40; a += 10)
            {
                Add("entry_" + a, TrackKind.Entry, a, a, 6f, 0f, Gauge.None);
                Add("merge_left_" + a, TrackKind.Merge, a, a, 8f, 0f, side: -1);
                Add("merge_right_" + a, TrackKind.Merge, a, a, 8f, 0f, side: 1);
            }
            foreach (int a in new[] { 0, 10 })
            {
                Add("fan_" + a, TrackKind.Widen, a, a, 12f, 0f, Gauge.Single, Gauge.Wide);
                Add("funnel_" + a, TrackKind.Narrow, a, a, 12f, 0f, Gauge.Wide, Gauge.Single);
                Add("fork_" + a, TrackKind.Fork, a, a, 12f, 0f, Gauge.Single, Gauge.Triple);
                Add("join_" + a, TrackKind.Join, a, a, 12f, 0f, Gauge.Triple, Gauge.Single);
                Add("lanes_begin_" + a, TrackKind.LanesBegin, a, a, 8f, 0f, Gauge.Wide, Gauge.Triple);
                Add("lanes_end_" + a, TrackKind.LanesEnd, a, a, 8f, 0f, Gauge.Triple, Gauge.Wide);
                Add("outlet_" + a, TrackKind.Outlet, a, a, 6f, 0f, Gauge.Single, Gauge.None);
                Add("inlet_" + a, TrackKind.Inlet, a, a, 6f, 0f, Gauge.None, Gauge.Single);
                Add("wide_outlet_" + a, TrackKind.Outlet, a, a, 6f, 0f, Gauge.Wide, Gauge.None);
                Add("wide_inlet_" + a, TrackKind.Inlet, a, a, 6f, 0f, Gauge.None, Gauge.Wide);
                // 4 m square
                Add("plate_" + a, TrackKind.Plate, a, a, PieceLength, 0f, Gauge.None, Gauge.None, flat: 2f);
            }
            Add("ramp_small", TrackKind.Ramp, 0, -25, 3f, 0f, Gauge.None, Gauge.None, flat: 0.8f);
            Add("ramp_big", TrackKind.Ramp, 0, -35, 5f, 0f, Gauge.None, Gauge.None, flat: 1.5f);
            // up and down again, 0.35 m high
            Add("mogul", TrackKind.Mogul, -20, 20, PieceLength, 0f, Gauge.None, Gauge.None, flat: 0.8f);
            // The wide run and the three lanes: wide_straight_10, triple_curve_left_22_10.
            foreach (Gauge g in new[] { Gauge.Wide, Gauge.Triple })
            {
                string tag = g == Gauge.Wide ? "wide_" : "triple_";
                foreach (int a in new[] { 0, 10, 20 }) Add(tag + "straight_" + a, TrackKind.Straight, a, a, PieceLength, 0f, g, g);
                foreach (int a in new[] { 0, 10 })
                {
                    Add(tag + "crest_" + a + "_" + (a + 10), TrackKind.Crest, a, a + 10, PieceLength, 0f, g, g);
                    Add(tag + "dip_" + (a + 10) + "_" + a, TrackKind.Dip, a + 10, a, PieceLength, 0f, g, g);
                }
                Add(tag + "curve_left_22_10", TrackKind.Curve, 10, 10, 8f, -22.5f, g, g);
                Add(tag + "curve_right_22_10", TrackKind.Curve, 10, 10, 8f, 22.5f, g, g);
            }
            Add("triple_start", TrackKind.Start, 0, 0, PieceLength, 0f, Gauge.Triple, Gauge.Triple);
            Add("triple_finish", TrackKind.Finish, 0, 0, PieceLength, 0f, Gauge.Triple, Gauge.Triple);
            Add("triple_checkpoint", TrackKind.Checkpoint, 10, 10, PieceLength, 0f, Gauge.Triple, Gauge.Triple);
            return list.ToArray();
        }

        #endregion
    }
}
