/*
 * Builds one sled-run piece from a TrackSpec. Create samples the spec into cross-sections along
 * the run. It sweeps 2D outlines (snow surface, wooden shell, skirt) between each neighbouring
 * pair of sections and adds bands, rails, divider rungs, end caps and an optional gate into four
 * mesh builders. The visual meshes become parts under an inactive root, while the snow and shell
 * quads also feed a collision mesh whose start is sunk slightly by Chamfer. Build then records the
 * end pose, gauge joints and snap points used for attaching neighbours. The static SideWall path
 * reuses the same section sampling without building the piece, producing a raised wall whose
 * height is ramped by WallLift.
 */
using System;
using System.Collections.Generic;
using Sledding.Core;
using Sledding.Visual;
using UnityEngine;

namespace Sledding.Track
{
    /// One instantiable blueprint: the visible model, its walkable collision
    /// mesh, and the positions where neighbours may attach. Everything is built
    /// by sweeping a 2D cross-section (x = lateral, y = up) along the run.
    internal sealed class TrackModel
    {
        /// <summary>
        /// One sampled frame of the run. C is the centre, F the horizontal heading, R the
        /// horizontal right vector, Up the possibly slope-tilted up axis and Pr the cross-section
        /// profile there; Dist is filled in by Sections as distance from the start.
        /// </summary>
        private struct Section
        {
            public Vector3 C, F, R, Up;
            public float Slope, Dist;
            public TrackProfile Pr;
            public float Left => Pr.Left;
            public float Right => Pr.Right;
        }

        public GameObject Root;                 // sledrun_model_<id>
        public Mesh Collision;                  // sledrun_col_<id>
        /// <summary>
        /// Attachment points in the piece's local space; which points are added depends on the
        /// spec's kind.
        /// </summary>
        public readonly List<Vector3> Snaps = new();
        /// <summary>
        /// EndPos and EndYaw give the pose where a following piece starts: the last section's
        /// centre and a yaw equal to the spec's total Turn.
        /// </summary>
        public Vector3 EndPos;
        public float EndYaw;
        /// <summary>
        /// Stays -1 unless Gate runs, which sets it to the gate section's local z.
        /// </summary>
        public float GateZ = -1f;
        /// <summary>
        /// Cylinders recorded by Gate as end points and radius: the two posts and the crossbar,
        /// each 0.13 m.
        /// </summary>
        public readonly List<(Vector3 A, Vector3 B, float R)> Logs = new();
        /// <summary>
        /// Start entries carry yaw 0 and false, end entries yaw Turn and true; a Triple gauge adds
        /// one Single entry per lane.
        /// </summary>
        public readonly List<(Vector3 Pos, float Yaw, Gauge Gauge, bool FirstEnd)> Joints = new();

        private readonly TrackSpec _spec;
        private readonly int _n;

        private TrackModel(TrackSpec spec)
        {
            _spec = spec;
            // Segment count: one per 3° of turn or per degree of slope change, never below 4. Turn
            // 45 with slopes 5→15 gives max(15, 10) = 15.
            _n = Mathf.Max(4, Mathf.CeilToInt(Mathf.Max(Mathf.Abs(spec.Turn) / 3f, Mathf.Abs(spec.Slope1 - spec.Slope0))));
            // Pieces whose entry and exit gauges differ get at least two segments per unit of Run,
            // so Run 10 forces 20.
            if (spec.In != spec.Out) _n = Mathf.Max(_n, Mathf.CeilToInt(spec.Run * 2f));
        }

        public static TrackModel Create(TrackSpec spec)
        {
            // The constructor only fixes the segment count; Build fills every public field, so a
            // usable piece needs both steps.
            var m = new TrackModel(spec);
            m.Build();
            return m;
        }

        /// <summary>
        /// Shell wall thickness, underside depth below the section centre, skirt depth and the sink
        /// at a full apron's outer edge, all in metres.
        /// </summary>
        private const float Wall = 0.12f, Floor = 0.15f, Skirt = 1f, ApronDrop = 0.12f;
        /// <summary>
        /// Each SidePoint or Divider arc yields ArcSteps + 1 = 9 points.
        /// </summary>
        private const int ArcSteps = 8;
        private const float RailR = 0.09f;

        /// <summary>
        /// WallRise is the raised wall's height at lift 1; WallRamp is the longest distance over
        /// which WallLift ramps it in or out.
        /// </summary>
        public const float WallRise = 1.6f;
        public const float WallRamp = 3.5f;
        /// <summary>
        /// Number of points in the rising part of WallShape.
        /// </summary>
        private const int WallSteps = 7;

        /// <summary>
        /// Samples the spec at run fraction s (0 start, 1 end). dist is stored unchanged, so
        /// sections made with At(…, 0f) outside Sections carry Dist 0.
        /// </summary>
        private Section At(float s, float dist)
        {
            _spec.PointAt(s, out float x, out float y, out float z);
            float hr = _spec.HeadingAt(s) * Mathf.Deg2Rad;
            // R = (cos h, 0, -sin h) is F turned 90° clockwise seen from above, so positive
            // lateral u in P is to the right of the heading.
            var F = new Vector3(Mathf.Sin(hr), 0f, Mathf.Cos(hr));
            float sr = _spec.SlopeAt(s) * Mathf.Deg2Rad;
            // Up leans from world up toward the slope normal by the spec's squareness.
            var upTan = Vector3.up * Mathf.Cos(sr) + F * Mathf.Sin(sr);
            return new Section
            {
                C = new Vector3(x, y, z), F = F, R = new Vector3(Mathf.Cos(hr), 0f, -Mathf.Sin(hr)),
                Up = Vector3.Slerp(Vector3.up, upTan, TrackSpec.Squareness(_spec.SlopeAt(s))),
                Slope = _spec.SlopeAt(s), Pr = _spec.ProfileAt(s), Dist = dist,
            };
        }

        private Section[] Sections()
        {
            // _n + 1 sections bound _n segments. Dist accumulates straight-line distance between
            // consecutive centres, so on turns it runs slightly short of the curve's length.
            var secs = new Section[_n + 1];
            float d = 0f; Vector3 prev = Vector3.zero;
            for (int j = 0; j <= _n; j++)
            {
                var sc = At((float)j / _n, 0f);
                if (j > 0) d += Vector3.Distance(sc.C, prev);
                sc.Dist = d; prev = sc.C; secs[j] = sc;
            }
            return secs;
        }

        /// <summary>
        /// Maps section coordinates to world: u along R, v along Up. For example u = 2, v = 0 lies
        /// 2 m to the right of the centre.
        /// </summary>
        private static Vector3 P(in Section sc, float u, float v) => sc.C + sc.R * u + sc.Up * v;

        // ── per-section cross-section ────────────────────────────────────────

        /// Section-space normal (lateral, up) to world space, tilted for slope.
        private static Vector3 N(in Section sc, Vector2 n)
        {
            // Unlike P, the normal's up axis always takes the full slope tilt, not the
            // Squareness-blended Up.
            float sr = sc.Slope * Mathf.Deg2Rad;
            return (sc.R * n.x + (Vector3.up * Mathf.Cos(sr) + sc.F * Mathf.Sin(sr)) * n.y).normalized;
        }

        /// The running surface from the left top fold across the floor (and
        /// lane dividers) to the right top fold, as (position, normal) pairs.
        private List<(Vector2 P, Vector2 N)> Snow(in Section sc)
        {
            // Points run left to right, giving 18 per section, or 54 with the two 18-point
            // dividers. Build and Caps pair points by index across sections; this works because
            // HasLanes belongs to the whole spec.
            var list = new List<(Vector2, Vector2)>();
            var pr = sc.Pr;
            // The left side is walked from its top fold down to the floor corner, so its order
            // mirrors the right side's.
            for (int k = ArcSteps; k >= 0; k--) list.Add(SidePoint(in pr, -1, k));
            if (_spec.HasLanes)
                foreach (float d in new float[] { -2f, 2f }) Divider(list, in pr, d);
            for (int k = 0; k <= ArcSteps; k++) list.Add(SidePoint(in pr, 1, k));
            return list;
        }

        /// <summary>
        /// Adds a ridge centred at lateral offset d. Nine points climb a 72° arc (w = 0.4π rad) on
        /// its left face, then nine descend the mirrored arc on its right face, with normals tilted
        /// out of each face. A negative Divider counts as 0.
        /// </summary>
        private static void Divider(List<(Vector2 P, Vector2 N)> list, in TrackProfile pr, float d)
        {
            float dv = Mathf.Max(0f, pr.Divider);
            float w = 2f * Mathf.PI * 0.2f, Rc = TrackSpec.BankRadius(dv, 72f), reach = TrackSpec.BankWidth(dv, 72f);
            // The gap between the two faces scales with divider height: 0.13 m each way at 0.75,
            // 0.065 m at 0.375.
            float half = 0.13f * dv / 0.75f;
            for (int k = 0; k <= ArcSteps; k++)
            {
                float a = w * k / ArcSteps;
                list.Add((new Vector2(d - half - reach + Rc * Mathf.Sin(a), Rc * (1f - Mathf.Cos(a)) + pr.Lift),
                          new Vector2(-Mathf.Sin(a), Mathf.Cos(a))));
            }
            for (int k = ArcSteps; k >= 0; k--)
            {
                float a = w * k / ArcSteps;
                list.Add((new Vector2(d + half + reach - Rc * Mathf.Sin(a), Rc * (1f - Mathf.Cos(a)) + pr.Lift),
                          new Vector2(Mathf.Sin(a), Mathf.Cos(a))));
            }
        }

        /// One side of the cross-section at step k (k=0 at the floor corner,
        /// k=ArcSteps at the top fold): the bank arc blended toward the flat
        /// apron by that side's apron amount.
        private static (Vector2 P, Vector2 N) SidePoint(in TrackProfile pr, int side, int k)
        {
            // w, th and ap are the chosen side's width, top angle and apron amount; the bank
            // radius follows from width and top angle.
            float w = side < 0 ? pr.Left : pr.Right, th = side < 0 ? pr.TopLeft : pr.TopRight;
            float ap = side < 0 ? pr.ApronLeft : pr.ApronRight;
            float Rc = TrackSpec.BankRadius(w, th);
            // a sweeps from 0 to th degrees, so k = ArcSteps reaches the fold at the side's top
            // angle.
            float a = th * Mathf.Deg2Rad * k / ArcSteps;
            var inner = new Vector2(pr.FloorHalf + Rc * Mathf.Sin(a), Rc * (1f - Mathf.Cos(a)));
            var innerN = new Vector2(-Mathf.Sin(a), Mathf.Cos(a));
            float wall = (float)k / ArcSteps;
            // Apron target: runs outward from the floor corner to FloorHalf + ApronWidth, sinking
            // quadratically to ApronDrop (0.12 m) at the far end.
            var wallPt = new Vector2(pr.FloorHalf + pr.ApronWidth * wall, -ApronDrop * wall * wall);
            var wallN = new Vector2(0.06f * wall, 1f).normalized;
            // ap 0 gives the pure bank arc and 1 the flat apron; at 0.5 every point sits halfway
            // between the two shapes.
            var p = Vector2.Lerp(inner, wallPt, ap);
            var n = Vector2.Lerp(innerN, wallN, ap).normalized;
            // Mirrored to the left for side -1 and raised by the profile's Lift. The normal
            // mirrors only its lateral part.
            return (new Vector2(side * p.x, p.y + pr.Lift), new Vector2(side * n.x, n.y));
        }

        /// Where the running surface meets the shell wall at a section, and
        /// the lip height that stands above it.
        private static Vector2 Edge(in Section sc, int side, out float lip)
        {
            var pr = sc.Pr;
            float ap = side < 0 ? pr.ApronLeft : pr.ApronRight;
            // The lip is 0.14 m with no apron and shrinks linearly to 0 at a full apron, e.g. 0.07
            // m at apron 0.5.
            lip = 0.14f * (1f - ap);
            return SidePoint(in pr, side, ArcSteps).P;
        }

        /// Outer shell outline, lips included: left lip, left wall, underside,
        /// right wall, right lip.
        private static List<Vector2> Shell(in Section sc)
        {
            // Eight points give seven faces. The first and last are the inner lip faces, which
            // Sweep flips when lips is set. The underside stays at -Floor whatever the profile's
            // Lift.
            var l = Edge(in sc, -1, out float ll);
            var r = Edge(in sc, 1, out float rl);
            return new List<Vector2>
            {
                l,
                new Vector2(l.x, l.y + ll),
                new Vector2(l.x - Wall, l.y + ll),
                new Vector2(l.x - Wall, -Floor),
                new Vector2(r.x + Wall, -Floor),
                new Vector2(r.x + Wall, r.y + rl),
                new Vector2(r.x, r.y + rl),
                r,
            };
        }

        /// The skirt outline: down from the shell's underside to one metre
        /// below the section on both sides.
        private static List<Vector2> SkirtShape(in Section sc)
        {
            // The skirt's sides continue the shell's outer wall x, so they line up with it from
            // -Floor down to -Skirt.
            var l = Edge(in sc, -1, out _);
            var r = Edge(in sc, 1, out _);
            return new List<Vector2>
            {
                new Vector2(l.x - Wall, -Floor),
                new Vector2(l.x - Wall, -Skirt),
                new Vector2(r.x + Wall, -Skirt),
                new Vector2(r.x + Wall, -Floor),
            };
        }

        // ── build ────────────────────────────────────────────────────────────

        private void Build()
        {
            // Mats.Init runs before any Mats material is read further down.
            Mats.Init();
            var secs = Sections();
            Root = new GameObject("sledrun_model_" + _spec.Id);
            // The root is created inactive, and nothing in this class activates it.
            Root.SetActive(false);

            var snow = new MeshBuilder();   // running surfaces: floor, walls, fold arcs
            var frame = new MeshBuilder();  // wood: shell, skirt, end caps
            var ribs = new MeshBuilder();   // dark wood: bands, rails, divider rungs, gate
            var col = new MeshBuilder();    // collision: snow surface and shell

            for (int j = 0; j < _n; j++)
            {
                var a = secs[j];
                var b = secs[j + 1];
                // Both outlines share one index order (see Snow), so point k of sa joins point k
                // of sb.
                var sa = Snow(in a);
                var sb = Snow(in b);

                // snow surface, section-to-section
                float dist = 0f;
                for (int k = 0; k + 1 < sa.Count; k++)
                {
                    float len = Vector2.Distance(sa[k].P, sa[k + 1].P);
                    var f0 = P(in a, sa[k].P.x, sa[k].P.y);
                    var f1 = P(in a, sa[k + 1].P.x, sa[k + 1].P.y);
                    var t1 = P(in b, sb[k + 1].P.x, sb[k + 1].P.y);
                    var t0 = P(in b, sb[k].P.x, sb[k].P.y);
                    var n0 = N(in a, sa[k].N);
                    var n1 = N(in a, sa[k + 1].N);
                    var n2 = N(in b, sb[k + 1].N);
                    var n3 = N(in b, sb[k].N);
                    // The summed vertex normals are passed to QuadN as its final reference
                    // direction.
                    var centroid = n0 + n1 + n2 + n3;
                    // U runs along the outline in metres (accumulated in dist); V runs along the
                    // run by section Dist. The 0.5 scale repeats the texture every 2 m.
                    var uv0 = new Vector2(dist * 0.5f, a.Dist * 0.5f);
                    var uv1 = new Vector2((dist + len) * 0.5f, a.Dist * 0.5f);
                    var uv2 = new Vector2((dist + len) * 0.5f, b.Dist * 0.5f);
                    var uv3 = new Vector2(dist * 0.5f, b.Dist * 0.5f);
                    MeshKit.QuadN(snow, f0, f1, t1, t0, n0, n1, n2, n3, uv0, uv1, uv2, uv3, centroid);
                    // The same quad goes into collision, so the ridden surface matches the visible
                    // snow.
                    MeshKit.QuadN(col, f0, f1, t1, t0, n0, n1, n2, n3, uv0, uv1, uv2, uv3, centroid);
                    dist += len;
                }

                // The shell is swept with collision and lips = true, so its inner lip faces turn
                // toward the run.
                Sweep(frame, col, a, b, Shell(a), Shell(b), 0f, true);
                // The skirt is visual only: no collision band.
                Sweep(frame, null, a, b, SkirtShape(a), SkirtShape(b), 0f, false);
            }

            // timber bands around the shell, about every two metres
            float total = secs[_n].Dist;
            // Band count example: total 10 m gives round(5) + 1 = 6 bands at fractions 1/12, 3/12,
            // …, 11/12, clamped to 0.04–0.96 to keep them off the very ends.
            int bands = Mathf.Max(2, Mathf.RoundToInt(total / 2f) + 1);
            for (int i = 0; i < bands; i++)
            {
                float t = Mathf.Clamp((i + 0.5f) / bands, 0.04f, 0.96f);
                // Half-width in run fraction is 0.14/total, e.g. 0.014 for 10 m. That is roughly a
                // 0.28 m band where fraction tracks distance evenly.
                float half = 0.07f / Mathf.Max(1f, total) * 2f;
                var s0 = At(t - half, 0f);
                var s1 = At(t + half, 0f);
                // Points 1–6 skip the two fold points on the snow, so each band wraps the lip
                // tops, walls and underside but not the running surface. Out pushes it 0.035 m
                // proud of the shell.
                Sweep(ribs, null, s0, s1, Shell(s0).GetRange(1, 6), Shell(s1).GetRange(1, 6), 0.035f, false);
            }

            // guide rails along both lips, thinning out where the apron flattens
            for (int side = -1; side <= 1; side += 2)
                for (int j = 0; j < _n; j++)
                {
                    // Each rail segment joins the rail points of two neighbouring sections, so the
                    // rail follows the lip and tapers with its radius.
                    var a = RailAt(secs[j], side, out float ra);
                    var b = RailAt(secs[j + 1], side, out float rb);
                    if (ra > 0.01f || rb > 0.01f)   // zero-length cylinders bake NaN normals
                        MeshKit.Cylinder(ribs, a, b, ra, rb, 8, false, false, 1f, 1f, false);
                }
            // lane divider rungs, without collision
            if (_spec.HasLanes)
                foreach (float d in new float[] { -2f, 2f })
                    for (int j = 0; j < _n; j++)
                    {
                        // Divider heights at both segment ends. A rung is skipped only when both
                        // are under 0.05 m.
                        float ha = secs[j].Pr.Divider, hb = secs[j + 1].Pr.Divider;
                        if (ha < 0.05f && hb < 0.05f) continue;
                        // Rung radius scales with height, reaching RailR (0.09 m) at 0.75. The
                        // rung centre sits half a radius above the ridge height plus Lift at
                        // offset d.
                        float r0 = RailR * ha / 0.75f, r1 = RailR * hb / 0.75f;
                        MeshKit.Cylinder(ribs, P(in secs[j], d, ha + secs[j].Pr.Lift + r0 * 0.5f), P(in secs[j + 1], d, hb + secs[j + 1].Pr.Lift + r1 * 0.5f), r0, r1, 8, false, false, 1f, 1f, false);
                    }

            // Caps face backwards at the first section and forwards at the last.
            Caps(frame, secs[0], true);
            Caps(frame, secs[_n], false);
            // The gate stands at the run's midpoint. It is sampled with At, so its Dist is 0.
            if (_spec.IsGate) Gate(ribs, At(0.5f, 0f));

            string tag = "_" + _spec.Id;
            var snowMesh = snow.ToMesh("sledrun_snow" + tag);
            // Brake pieces use straw on the running surface; all other kinds use snow.
            MeshKit.Part(Root.transform, "snow", snowMesh, _spec.Kind == TrackKind.Brake ? TrackMats.Straw : TrackMats.Snow, true);
            MeshKit.Part(Root.transform, "frame", frame.ToMesh("sledrun_frame" + tag), Mats.Wood, true);
            MeshKit.Part(Root.transform, "ribs", ribs.ToMesh("sledrun_ribs" + tag), Mats.DarkWood, true);

            // Chamfer edits the finished collision vertices, so it must follow ToMesh. The visible
            // snow keeps its unsunk shape.
            Collision = col.ToMesh("sledrun_col" + tag);
            Chamfer(Collision, secs);
            var hEnd = secs[_n];
            EndPos = hEnd.C;
            EndYaw = _spec.Turn;

            AddJoints(in secs[0], _spec.In, false);
            AddJoints(in hEnd, _spec.Out, true);

            // attachment points (tube local space)
            if (_spec.Kind == TrackKind.Outlet || _spec.Kind == TrackKind.Inlet)
            {
                var sec = _spec.Kind == TrackKind.Outlet ? hEnd : secs[0];
                float step = 2f, reach = _spec.IsBroad ? 3f * step : step;
                for (float d = -reach; d <= reach + 0.01f; d += step) Snaps.Add(P(in sec, d, 0f));
            }
            // Plate: a 3×3 grid at run fractions 0, 0.5, 1 and offsets -2, 0, 2, minus its centre,
            // giving eight points.
            if (_spec.Kind == TrackKind.Plate)
            {
                float half = 2f;
                foreach (float t in new[] { 0f, 0.5f, 1f })
                    foreach (float d in new[] { -half, 0f, half })
                        if (t != 0.5f || d != 0f) Snaps.Add(P(At(t, 0f), d, 0f));
            }
            else
            {
                // Every kind except Plate, including Outlet and Inlet, gets four points at each
                // end: both floor corners at Lift height and the outer top corners of both lips.
                foreach (var sec in new[] { secs[0], hEnd })
                {
                    var l = Edge(in sec, -1, out float ll);
                    var r = Edge(in sec, 1, out float rl);
                    Snaps.Add(P(in sec, -sec.Pr.FloorHalf, sec.Pr.Lift));
                    Snaps.Add(P(in sec, sec.Pr.FloorHalf, sec.Pr.Lift));
                    Snaps.Add(P(in sec, l.x - Wall, l.y + ll));
                    Snaps.Add(P(in sec, r.x + Wall, r.y + rl));
                }
            }
        }

        /// <summary>
        /// Adds nothing for Gauge.None. A Triple gauge adds the centre joint plus one Single joint
        /// at each LaneOffsets lateral offset, all sharing the end's yaw.
        /// </summary>
        private void AddJoints(in Section sc, Gauge g, bool end)
        {
            if (g == Gauge.None) return;
            float yaw = end ? _spec.Turn : 0f;
            Joints.Add((sc.C, yaw, g, end));
            if (g == Gauge.Triple)   // each lane also gets a single-gauge joint
                foreach (float d in TrackSpec.LaneOffsets)
                    Joints.Add((P(in sc, d, 0f), yaw, Gauge.Single, end));
        }

        /// Sinks collision vertices slightly near the start of the run, fading
        /// out over 0.4 m, so the seam to the previous piece is not a ledge.
        private static void Chamfer(Mesh mesh, Section[] secs)
        {
            // For each vertex, scans all sections for the one whose cross-section plane is
            // nearest, ignoring lateral offset; the work is vertices × sections. bd is that
            // section's Dist plus the vertex's signed offset along Cross(R, Up), which points
            // forward along the run.
            var v = mesh.vertices;
            for (int i = 0; i < v.Length; i++)
            {
                float best = float.MaxValue, bd = 0f;
                var bn = Vector3.up;
                foreach (var sc in secs)
                {
                    var d = v[i] - sc.C;
                    float px = Vector3.ProjectOnPlane(d, sc.R).sqrMagnitude;   // cross-plane distance
                    if (px < best)
                    {
                        best = px;
                        var along = Vector3.Cross(sc.R, sc.Up).normalized;
                        bd = sc.Dist + Vector3.Dot(d, along);
                        bn = sc.Up;
                    }
                }
                const float fade = 0.4f;
                // The sink runs along that section's Up and tapers linearly: 0.02 m at bd ≤ 0,
                // 0.01 m at bd = 0.2, and none from 0.4 on.
                if (bd < fade) v[i] -= bn * (0.02f * (1f - Mathf.Clamp01(bd / fade)));
            }
            mesh.vertices = v;
            // Bounds are recomputed because vertices moved; normals are left as they were.
            mesh.RecalculateBounds();
        }

        // ── caps, gate ───────────────────────────────────────────────────────

        /// Close a tube end with the whole hull profile: under the snow, the
        /// two walls and the skirt.
        private void Caps(MeshBuilder mb, in Section sc, bool start)
        {
            // Every cap face uses one flat normal pointing out of the piece: backwards at the
            // start, forwards at the end.
            var face = start ? -sc.F : sc.F;
            var pts = Snow(in sc);
            // Each snow segment, dividers included, is closed by a quad dropping straight to
            // -Floor, which fills the space under the running surface.
            for (int k = 0; k + 1 < pts.Count; k++)
                Quad(mb, in sc, pts[k].P, pts[k + 1].P, new(pts[k + 1].P.x, -Floor), new(pts[k].P.x, -Floor), face);
            float ll, rl;
            var l = Edge(in sc, -1, out ll);
            var r = Edge(in sc, 1, out rl);
            // Then come the left and right shell walls from lip top to -Floor, and the skirt band
            // from -Floor down to -Skirt.
            Quad(mb, in sc, new(l.x - Wall, l.y + ll), new(l.x, l.y + ll), new(l.x, -Floor), new(l.x - Wall, -Floor), face);
            Quad(mb, in sc, new(r.x, r.y + rl), new(r.x + Wall, r.y + rl), new(r.x + Wall, -Floor), new(r.x, -Floor), face);
            Quad(mb, in sc, new(l.x - Wall, -Floor), new(r.x + Wall, -Floor), new(r.x + Wall, -Skirt), new(l.x - Wall, -Skirt), face);
        }

        /// <summary>
        /// Maps four section-space corners to world with one flat normal. UVs are the section
        /// coordinates halved, matching the 2 m texture repeat used elsewhere.
        /// </summary>
        private static void Quad(MeshBuilder mb, in Section sc, Vector2 a, Vector2 b, Vector2 cp, Vector2 d, Vector3 face)
        {
            var wa = P(in sc, a.x, a.y); var wb = P(in sc, b.x, b.y);
            var wc = P(in sc, cp.x, cp.y); var wd = P(in sc, d.x, d.y);
            MeshKit.QuadN(mb, wa, wb, wc, wd, face, face, face, face, a * 0.5f, b * 0.5f, cp * 0.5f, d * 0.5f, face);
        }

        /// A hanging cloth panel u∓w wide, y0..y1 over the section, built on
        /// both faces.
        private static void Hanging(MeshBuilder cloth, in Section sc, float u, float w, float y0, float y1)
        {
            // Front and back panels are each pushed 0.012 m along their own facing, so the two
            // faces are not coplanar. The back mirrors U, so the image is not reversed when seen
            // from behind.
            foreach (int face in new[] { -1, 1 })
            {
                var lift = sc.F * (face * 0.012f);
                var n = sc.F * face;
                var q0 = P(in sc, u - w, y0) + lift;
                var q1 = P(in sc, u + w, y0) + lift;
                var q2 = P(in sc, u + w, y1) + lift;
                var q3 = P(in sc, u - w, y1) + lift;
                bool back = face > 0;
                MeshKit.QuadN(cloth, q0, q1, q2, q3, n, n, n, n,
                    new(back ? 1 : 0, 1), new(back ? 0 : 1, 1), new(back ? 0 : 1, 0), new(back ? 1 : 0, 0), n);
            }
        }

        private void Gate(MeshBuilder dark, Section sc)
        {
            // GateZ records the gate centre's z in the piece's local space.
            GateZ = sc.C.z;
            // posts stand just outside the shell wall
            float a = sc.Pr.FloorHalf + TrackSpec.BankWidth(0.75f, 72f) + 0.12f + 0.3f;
            foreach (int side in new[] { -1, 1 })
            {
                var f0 = P(in sc, side * a, -1f);
                var f1 = P(in sc, side * a, 3.65f);
                // Posts run from 1 m below the section to 3.65 m up and are recorded in Logs, as
                // is the crossbar; the knee braces are not recorded.
                MeshKit.Cylinder(dark, f0, f1, 0.13f, 10, true, 1f, 1f);
                Logs.Add((f0, f1, 0.13f));
                var br0 = P(in sc, side * a, 2.7f);
                var br1 = P(in sc, side * (a - 0.7f), 3.4f);
                MeshKit.Cylinder(dark, br0, br1, 0.06f, 8, true, 1f, 1f);        // knee brace
            }
            // The crossbar at 3.4 m overhangs each post by 0.25 m.
            var rA = P(in sc, -a - 0.25f, 3.4f);
            var rB = P(in sc, a + 0.25f, 3.4f);
            MeshKit.Cylinder(dark, rA, rB, 0.13f, 10, true, 1f, 1f);
            Logs.Add((rA, rB, 0.13f));

            // portal gates get a veil filling the whole frame; other gates a banner per lane
            bool portal = _spec.Kind == TrackKind.PortalIn || _spec.Kind == TrackKind.PortalOut;
            var cloth = new MeshBuilder();
            // Portal kinds get one veil spanning between the posts from 3.25 m down to 0.05 m, and
            // return before any banner is built.
            if (portal)
            {
                Hanging(cloth, in sc, 0f, a - 0.25f, 3.25f, 0.05f);
                MeshKit.Part(Root.transform, "veil", cloth.ToMesh("sledrun_veil_" + _spec.Id), TrackMats.Veil, true);
                return;
            }
            // Otherwise each banner is 2.8 m wide and hangs from 3.28 m to 2.35 m. The material
            // follows the kind, and any kind other than Start or Checkpoint gets the finish
            // banner.
            foreach (float d in _spec.IsBroad ? TrackSpec.LaneOffsets : new[] { 0f })
                Hanging(cloth, in sc, d, 1.4f, 3.28f, 2.35f);
            MeshKit.Part(Root.transform, "banner", cloth.ToMesh("sledrun_banner_" + _spec.Id),
                _spec.Kind == TrackKind.Start ? TrackMats.StartBanner
                    : _spec.Kind == TrackKind.Checkpoint ? TrackMats.CheckpointBanner
                    : TrackMats.FinishBanner, true);
        }

        // ── primitives ───────────────────────────────────────────────────────

        /// Guide rail position on a lip, and its radius, which shrinks to zero
        /// as that side's apron takes over.
        private static Vector3 RailAt(in Section sc, int side, out float radius)
        {
            // The rail centre sits 0.3·RailR (0.027 m) outside the fold and 0.036 m below the lip
            // top. With no apron: lip 0.14, centre 0.104 m above the fold, radius 0.09.
            var e = Edge(in sc, side, out float lip);
            float ap = side < 0 ? sc.Pr.ApronLeft : sc.Pr.ApronRight;
            radius = RailR * (1f - ap);
            float cx = e.x + side * RailR * 0.3f;
            return P(in sc, cx, e.y + lip - 0.036f);
        }

        /// Quad strip between two section outlines with flat face normals
        /// pointing away from a point just above the run's axis. Flat top faces
        /// point up; with `lips` the first and last faces are flipped. With
        /// `off` the outline is pushed outward by that amount.
        private static void Sweep(MeshBuilder mb, MeshBuilder col, in Section a, in Section b, List<Vector2> pa, List<Vector2> pb, float off, bool lips)
        {
            // c accumulates outline length for V, while U follows the run by section Dist, the
            // reverse of the snow's mapping.
            float c = 0f;
            for (int k = 0; k + 1 < pa.Count; k++)
            {
                var a0 = Out(pa[k], off);
                var a1 = Out(pa[k + 1], off);
                var b0 = Out(pb[k], off);
                var b1 = Out(pb[k + 1], off);
                var p0 = P(in a, a0.x, a0.y);
                var p1 = P(in a, a1.x, a1.y);
                var p2 = P(in b, b1.x, b1.y);
                var p3 = P(in b, b0.x, b0.y);
                var nCell = (p0 + p1 + p2 + p3) * 0.25f;
                var nSup = (a.Up + b.Up).normalized;
                // The reference point lies 0.3 m above the midpoint of the two centres. nD is the
                // cell centre's offset from it with the along-run part removed, so faces point
                // radially away from the axis.
                var nc = (a.C + b.C) * 0.5f + nSup * 0.3f;
                var nD = Vector3.ProjectOnPlane(nCell - nc, (b.C - a.C).normalized);
                // A level segment above the section centre, such as a lip top, faces straight up
                // instead. With lips set, the first and last segments (the inner lip faces) are
                // flipped to face into the run.
                if (Mathf.Abs(a0.y - a1.y) < 0.01f && a0.y > 0f)
                    nD = nSup;
                else if (lips && (k == 0 || k == pa.Count - 2))
                    nD = -nD;
                var n = nD.normalized;
                float slen = Vector2.Distance(pa[k], pa[k + 1]);
                var uv0 = new Vector2(a.Dist * 0.5f, c * 0.5f);
                var uv1 = new Vector2(a.Dist * 0.5f, (c + slen) * 0.5f);
                var uv2 = new Vector2(b.Dist * 0.5f, (c + slen) * 0.5f);
                var uv3 = new Vector2(b.Dist * 0.5f, c * 0.5f);
                MeshKit.QuadN(mb, p0, p1, p2, p3, n, n, n, n, uv0, uv1, uv2, uv3, nD);
                // Collision gets the identical quad only when col is given.
                if (col != null) MeshKit.QuadN(col, p0, p1, p2, p3, n, n, n, n, uv0, uv1, uv2, uv3, nD);
                c += slen;
            }
        }

        /// Pushes an outline point outward by off: up or down always, sideways
        /// only beyond 0.8 m from the centre line.
        private static Vector2 Out(Vector2 p, float off)
        {
            // With off 0.035, (1.5, 0.2) becomes (1.535, 0.235), while (0.5, -0.15) keeps x 0.5
            // and drops to -0.185. A non-positive off returns the point unchanged.
            if (off <= 0) return p;
            float ox = p.x < 0 ? -off : off;
            return new Vector2(p.x + (Mathf.Abs(p.x) > 0.8f ? ox : 0), p.y < 0 ? p.y - off : p.y + off);
        }

        // ── side walls ───────────────────────────────────────────────────────

        /// Wall height factor at a distance along the run: ramps in and out
        /// over WallRamp metres unless that end is full height.
        public static float WallLift(float dist, float total, bool fullStart, bool fullEnd)
        {
            // The ramp is capped at 45% of the run, so the two ramps never overlap and the middle
            // reaches 1. E.g. total 4 gives ramp 1.8; at dist 0.9 the start factor is
            // SmoothStep(0.5) = 0.5 and the end factor 1, giving 0.5.
            float ramp = Mathf.Min(WallRamp, total * 0.45f);
            float start = fullStart ? 1f : Mathf.SmoothStep(0f, 1f, dist / ramp);
            float end = fullEnd ? 1f : Mathf.SmoothStep(0f, 1f, (total - dist) / ramp);
            return Mathf.Min(start, end);
        }

        /// Builds a raised side wall for one side of a piece: snow face, wooden
        /// back, top rail and collision.
        public static (Mesh, Mesh, Mesh, Mesh) SideWall(TrackSpec spec, int side, bool fullStart, bool fullEnd)
        {
            // A bare model is used only for its section sampling. Build never runs here, so no
            // GameObject or piece meshes are created.
            var model = new TrackModel(spec);
            var secs = model.Sections();
            var snow = new MeshBuilder();
            var wood = new MeshBuilder();
            var rail = new MeshBuilder();
            var col = new MeshBuilder();

            var shapes = new List<Vector2>[secs.Length];
            for (int j = 0; j < secs.Length; j++)
            {
                float t = (float)j / (secs.Length - 1);
                // Lift is evaluated at the section's fraction times spec.Run, not at its measured
                // Dist.
                shapes[j] = WallShape(spec, in secs[j], side, WallLift(t * spec.Run, spec.Run, fullStart, fullEnd));
            }

            for (int j = 0; j + 1 < secs.Length; j++)
            {
                var a = secs[j];
                var b = secs[j + 1];
                var pa = shapes[j];
                var pb = shapes[j + 1];
                // R·side points out of the run on that side, so inward points back toward the
                // centre.
                var inward = -(a.R * side);
                float c = 0f;
                for (int k = 0; k + 1 < pa.Count; k++)
                {
                    var p0 = P(in a, pa[k].x, pa[k].y);
                    var p1 = P(in a, pa[k + 1].x, pa[k + 1].y);
                    var p2 = P(in b, pb[k + 1].x, pb[k + 1].y);
                    var p3 = P(in b, pb[k].x, pb[k].y);
                    // The face normal comes from the quad's edges and is flipped to agree with
                    // inward-and-slightly-up. It falls back to inward when the quad is degenerate,
                    // as happens where lift is 0 and the rising points collapse onto the foot.
                    var face = Vector3.Cross(p1 - p0, p3 - p0);
                    if (Vector3.Dot(face, inward + a.Up * 0.3f) < 0f) face = -face;
                    if (face.sqrMagnitude < 1e-10f) face = inward;
                    float len = Vector2.Distance(pa[k], pa[k + 1]);
                    var n = face.normalized;
                    var uv0 = new Vector2(c * 0.5f, a.Dist * 0.5f);
                    var uv1 = new Vector2((c + len) * 0.5f, a.Dist * 0.5f);
                    var uv2 = new Vector2((c + len) * 0.5f, b.Dist * 0.5f);
                    var uv3 = new Vector2(c * 0.5f, b.Dist * 0.5f);
                    MeshKit.QuadN(snow, p0, p1, p2, p3, n, n, n, n, uv0, uv1, uv2, uv3, face);
                    MeshKit.QuadN(col, p0, p1, p2, p3, n, n, n, n, uv0, uv1, uv2, uv3, face);
                    // The wooden back is the same quad moved 0.06 m outward with its normal
                    // reversed.
                    var back = -inward * 0.06f;
                    MeshKit.QuadN(wood, p0 + back, p1 + back, p2 + back, p3 + back, -n, -n, -n, -n, uv0, uv1, uv2, uv3, -face);
                    c += len;
                }

                var ta = pa[pa.Count - 1];
                var tb = pb[pb.Count - 1];
                // Rail radius grows with the outline's rise from its first point to its top,
                // reaching the full 0.09 m at a third of WallRise (about 0.53 m). Rails under 0.01
                // m are skipped at both ends.
                float ra = RailR * Mathf.Clamp01((ta.y - pa[0].y) / WallRise * 3f);
                float rb = RailR * Mathf.Clamp01((tb.y - pb[0].y) / WallRise * 3f);
                if (ra > 0.01f || rb > 0.01f)
                    MeshKit.Cylinder(rail, P(in a, ta.x, ta.y + ra * 0.5f), P(in b, tb.x, tb.y + rb * 0.5f), ra, rb, 8, false, false, 1f, 1f, false);
            }

            // The tag encodes the side and both full flags, so each variant gets a distinct mesh
            // name. Meshes are returned as snow, wood, rail, collision.
            string tag = spec.Id + (side < 0 ? "_l" : "_r") + (fullStart ? "1" : "0") + (fullEnd ? "1" : "0");
            return (snow.ToMesh("sledrun_wall_snow_" + tag), wood.ToMesh("sledrun_wall_wood_" + tag),
                    rail.ToMesh("sledrun_wall_rail_" + tag), col.ToMesh("sledrun_wall_col_" + tag));
        }

        /// Side wall outline: the last 14° of the bank arc lifted toward the
        /// lip, then a curved rise of WallRise scaled by lift up to 86°.
        private static List<Vector2> WallShape(TrackSpec spec, in Section sc, int side, float lift)
        {
            // Eleven points: four on the bank arc from 0.2443461 rad (14°) below the fold up to
            // it, then WallSteps rising points. The arc part follows the bank only, not any apron
            // blend.
            var pr = sc.Pr;
            float w = side < 0 ? pr.Left : pr.Right;
            float th = side < 0 ? pr.TopLeft : pr.TopRight;
            float Rc = TrackSpec.BankRadius(w, th);
            float top = th * Mathf.Deg2Rad;
            Edge(in sc, side, out float lip);
            var list = new List<Vector2>();

            float from = top - 0.2443461f;
            for (int m = 0; m <= 3; m++)
            {
                float ang = Mathf.Lerp(from, top, m / 3f);
                // Rise eases from 0.03 m below the bank arc up to (lip + 0.07)·lift − 0.03 at the
                // fold. With lift 1 and no apron that is 0.18 m.
                float rise = (lip + 0.07f) * Mathf.SmoothStep(0f, 1f, m / 3f) * lift - 0.03f;
                list.Add(new Vector2(side * (pr.FloorHalf + Rc * Mathf.Sin(ang)), Rc * (1f - Mathf.Cos(ang)) + rise + pr.Lift));
            }

            var foot = list[list.Count - 1];
            // 1.5009831 rad is the 86° end angle.
            float end = 1.5009831f;
            float height = WallRise * lift;
            // The rise follows a circular arc from the fold angle to 86°, with r = height / span
            // chosen so it climbs exactly height. E.g. top 72°, lift 1: span ≈ 0.239, r ≈ 6.69,
            // and the top leans about 0.31 m outward.
            float span = Mathf.Cos(top) - Mathf.Cos(end);
            for (int p = 1; p <= WallSteps; p++)
            {
                float ang = Mathf.Lerp(top, end, p / (float)WallSteps);
                // When the fold is already steeper than about 83°, span drops below 0.05, and a
                // straight vertical rise replaces the near-unbounded radius.
                if (span < 0.05f)
                    list.Add(new Vector2(foot.x, foot.y + height * p / WallSteps));
                else
                {
                    float r = height / span;
                    list.Add(new Vector2(foot.x + side * r * (Mathf.Sin(ang) - Mathf.Sin(top)),
                                         foot.y + r * (Mathf.Cos(top) - Mathf.Cos(ang))));
                }
            }
            return list;
        }
    }
}
