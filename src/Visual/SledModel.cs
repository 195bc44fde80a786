/*
 * Builds a procedural sled from a SledSpec and returns a SledLayout that records the root object,
 * seat points, tow point and bounding volumes. Create picks a Style by tier, then adds geometry
 * group by group into one PartSet and passes each finished group to Emit under a name on the root
 * transform. Runner and handle-bar profiles are built as point lists in the plane x=0, swept into
 * rectangular bars by Sweep, and shifted to each side with Push and Pop. Cargo loads get their own
 * PartSet and their own inactive child objects, and the cowl material is created once and cached
 * in a static field.
 */
using System.Collections.Generic;
using Sledding.Core;
using UnityEngine;

namespace Sledding.Visual
{
    /// <summary>
    /// Procedural sled model. Runners and curved bars are swept rectangular sections; everything else is built from boxes,
    /// cylinders, tori and ellipsoids. All paths lie in the plane x=0 and are placed sideways with <see cref="PartSet.Push"/>.
    /// </summary>
    internal static class SledModel
    {
        /// <summary>
        /// Section sizes in metres that several builders share. BarH is also used as a z offset in
        /// RunnerPath, Rails, GreatBox and the deck's back end, and SlatT is also the cowl's rim
        /// tube radius and the rail fitting half-height.
        /// </summary>
        private const float RunnerH = 0.07f, SlatT = 0.025f, BarH = 0.04f;
        /// <summary>
        /// Cache filled by BobPaint on first read; it is static, so every sled built afterwards
        /// reuses the same material.
        /// </summary>
        private static Material _paint;

        /// <summary>Proportions and materials per tier.</summary>
        private static Style StyleOf(SledSpec s)
        {
            // Tiers 1, 2, 3 and 5 have their own cases; any other value, 4 included, falls to the
            // default, which is the largest sled. A null Shoe leaves the runners bare and a null
            // Pelt puts leather strips on the seat, and the length of SeatZ sets the seat count.
            switch (s.Tier)
            {
                case 1:  return new Style { Deck = 0.24f, Curl = 0.11f, Wood = Mats.Wood, Frame = Mats.Wood, Shoe = null, Pelt = null, Fitting = Mats.Leather,
                    Slats = 4, Posts = 3, SeatZ = new[] { 0.06f }, CargoBack = -0.74f, CargoFront = -0.34f };
                case 2:  return new Style { Deck = 0.27f, Curl = 0.13f, Wood = Mats.Wood, Frame = Mats.Wood, Shoe = Mats.Bronze, Pelt = Mats.DeerHide, Fitting = Mats.Bronze,
                    Slats = 5, Posts = 3, SeatZ = new[] { 0.10f }, CargoBack = -0.84f, CargoFront = -0.36f };
                case 3:  return new Style { Deck = 0.28f, Curl = 0.16f, Wood = Mats.Wood, Frame = Mats.DarkWood, Shoe = Mats.Silver, Pelt = Mats.WolfPelt, Fitting = Mats.Silver,
                    Slats = 5, Posts = 4, Rails = true, Backrest = true, SeatZ = new[] { 0.16f }, CargoBack = -0.94f, CargoFront = -0.42f };
                // Tier 5 is the cowled sled: two seats in line, with a short cargo stretch (-1.2
                // to -0.98) behind the second seat.
                case 5:  return new Style { Deck = 0.20f, Curl = 0.10f, Wood = Mats.DarkWood, Frame = Mats.Iron, Shoe = Mats.Iron, Pelt = Mats.Leather, Fitting = Mats.Iron,
                    Slats = 4, Posts = 4, Cowl = true, SeatZ = new[] { 0.02f, -0.68f }, CargoBack = -1.2f, CargoFront = -0.98f };
                default: return new Style { Deck = 0.36f, Curl = 0.20f, Wood = Mats.Wood, Frame = Mats.DarkWood, Shoe = Mats.BlackMetal, Pelt = Mats.LoxPelt, Fitting = Mats.BlackMetal,
                    Slats = 7, Posts = 5, Box = true, SeatZ = new[] { 0.60f, -0.16f }, CargoBack = -1.38f, CargoFront = -0.66f };
            }
        }

        /// <summary>
        /// Works in a fixed order: runners, frame, deck, bow, optional trim, seats, lashing, then
        /// the two loads, and finally the layout points and volumes, which reuse values such as rx,
        /// gx, zf and backEnd worked out along the way.
        /// </summary>
        public static SledLayout Create(SledSpec spec)
        {
            // Runs before StyleOf, which reads the Mats materials.
            Mats.Init();
            Style st = StyleOf(spec);

            GameObject root = new GameObject("sled_model_" + spec.Id);
            SledLayout lay = new SledLayout { Root = root, Deck = st.Deck, RunnerWidth = 0.05f };

            float halfL = spec.Length * 0.5f, w = lay.RunnerWidth;
            // Runner centre line placed so the runner's outer face sits 5 mm inside half the
            // width; for Width 0.6: 0.3 - 0.025 - 0.005 = 0.27, outer face at 0.295.
            float rx = spec.Width * 0.5f - w * 0.5f - 0.005f;
            lay.RunnerX = rx;
            // The curl is a circle of radius Curl centred at z = zf, so the runner nose (angle 0°)
            // lands exactly at halfL; for Length 1.6 and Curl 0.11, zf = 0.69 and the nose is at
            // 0.80.
            float zf = halfL - st.Curl;                          // zero line of the curl
            lay.FlatBack = -halfL + 0.08f;
            lay.FlatFront = zf;
            // Centre height 0.035 plus Curl for the circle centre, plus Curl again for the point
            // at 90°.
            float bowY = 0.035f + 2f * st.Curl;                  // top of the curl

            // ------------ runners ------------ //
            PartSet set = new PartSet();
            // The runner arc runs to 110°, a little past the top of the curl, while the shoe path
            // stops at -15° and starts 3 cm further forward, so it covers only the underside and
            // the lower front.
            List<Vector3> runner = RunnerPath(-halfL, zf, st.Curl, 110f);
            for (int side = -1; side <= 1; side += 2)
            {
                // Each Push is matched by the Pop below, so the two runners differ only in their x
                // offset.
                set.Push(new Vector3(side * rx, 0, 0), Quaternion.identity);
                Sweep(set[st.Frame], runner, w, RunnerH, 1.6f);
                if (st.Shoe != null)
                {
                    // -0.041 is the runner's half-height (0.035) plus the shoe's half-height
                    // (0.006), so the shoe's top face meets the runner's bottom face along the
                    // whole path.
                    List<Vector3> shoe = Offset(RunnerPath(-halfL + 0.03f, zf, st.Curl, -15f), -(0.041f)); // metal shoe under the runner
                    Sweep(set[st.Shoe], shoe, w + 0.008f, 0.012f, 3f);
                }
                set.Pop();
            }
            set.Emit(root.transform, "runners");

            // ------------ frame: posts on the runners with a cross bar each ------------ //
            float top = st.Deck - SlatT - 0.020f;
            for (int p = 0; p < st.Posts; p++)
            {
                // Posts are spread evenly from 14 cm ahead of the tail to 6 cm behind zf; the
                // Posts == 1 branch avoids dividing by zero. For Posts 3, halfL 0.8, zf 0.69: z =
                // -0.66, 0.015, 0.63.
                float z = Mathf.Lerp(-halfL + 0.14f, zf - 0.060f, st.Posts == 1 ? 0.5f : (float)p / (st.Posts - 1));
                // Post height from the runner top up to 2 cm below the cross bar centre; the box
                // is 1 cm taller than this so it runs into the bar.
                float yb = top - 0.02f - RunnerH;
                for (int side = -1; side <= 1; side += 2)
                {
                    MeshKit.Box(set[st.Frame], new Vector3(side * rx, RunnerH + yb * 0.5f, z), new Vector3(0.042f, yb + 0.01f, 0.050f), Quaternion.identity, 3);
                    MeshKit.Box(set[st.Fitting], new Vector3(side * rx, top, z), new Vector3(0.052f, 0.054f, 0.058f), Quaternion.identity, 4);
                }
                // The cross bar spans both runner centre lines plus RunnerH, so it overhangs each
                // runner by 3.5 cm.
                MeshKit.Box(set[st.Frame], new Vector3(0, top, z), new Vector3(2f * rx + RunnerH, BarH, 0.050f), Quaternion.identity, 2);
            }
            set.Emit(root.transform, "frame");

            // ------------ deck slats ------------ //
            float gx = 2f * rx + w + 0.020f, boardW = (gx - (st.Slats - 1) * 0.014f) / st.Slats;
            // The slats run from BarH ahead of the tail to 2 cm past the curl's zero line.
            float backEnd = -halfL + BarH, frontEnd = zf + 0.02f;
            for (int b = 0; b < st.Slats; b++)
            {
                float x = -gx * 0.5f + boardW * 0.5f + b * (boardW + 0.014f);
                // Centring the slat 0.0125 (half of SlatT) below Deck puts its top face exactly at
                // Deck, the height used for seats, cargo and trim.
                MeshKit.Box(set[st.Wood], new Vector3(x, st.Deck - 0.0125f, (backEnd + frontEnd) * 0.5f), new Vector3(boardW, SlatT, frontEnd - backEnd), Quaternion.identity, 1.2f);
            }
            set.Emit(root.transform, "deck");

            // ------------ bow section - cross bar + tow ring ------------ //
            float tip = zf + st.Curl * Mathf.Cos(100f * Mathf.Deg2Rad); // where the puller grabs
            // The bar reaches 3 cm past each runner centre line, at the curl's top height.
            MeshKit.Cylinder(set[st.Frame], new Vector3(-rx - 0.030f, bowY, tip), new Vector3(rx + 0.030f, bowY, tip), 0.022f, 10, true, 1f, 2f);
            MeshKit.Torus(set[Mats.Rope], new Vector3(0, bowY, tip), Quaternion.Euler(0, 0, 90), 0.030f, 0.009f, 10, 6, 1f, 1f);
            // The tow point is 2 cm ahead of the ring centre.
            lay.Tow = new Vector3(0f, bowY, tip + 0.02f);
            set.Emit(root.transform, "bow");

            // Given rx, the rails stand 1 cm outside the runner centre lines; Cowl and GreatBox
            // also take rx.
            if (st.Rails) Rails(set, st, rx, -halfL + 0.12f, zf - 0.12f);

            // -------- backrest - a laid-back board on two posts with a top rail -------- //
            if (st.Backrest) Backrest(set, st, gx, st.SeatZ[0] - 0.30f);

            // -------- box - walls around the deck with a crossbar -------- //
            if (st.Box) GreatBox(set, st, spec, rx, halfL, zf, bowY);

            // -------- cowl - a wind shield over the crew -------- //
            if (st.Cowl) Cowl(set, st, rx, halfL, zf);

            // Rails, Backrest, GreatBox and Cowl all write into the same set, so their parts are
            // emitted together here; Emit is called even for tiers that add no trim.
            set.Emit(root.transform, "trim");

            // ------------ seat hides ------------ //
            for (int s = 0; s < st.SeatZ.Length; s++)
            {
                // The hide or strips sit 6 cm behind the seat point.
                float cz = st.SeatZ[s] - 0.06f;
                // The pelt covers 92% of the deck width; the 0.7 length applies only when Tier is
                // 4, which reaches this code through the default style. Without a pelt, two
                // leather strips lie 14 cm ahead of and behind cz.
                if (st.Pelt != null) Pelt(set[st.Pelt], new Vector3(0, st.Deck + 0.004f, cz), gx * 0.92f, spec.Tier == 4 ? 0.7f : 0.58f);
                else foreach (int sx in new[] { -1, 1 })
                    MeshKit.Box(set[Mats.Leather], new Vector3(0, st.Deck + 0.004f, cz + sx * 0.14f), new Vector3(gx + 0.01f, 0.010f, 0.05f), Quaternion.identity, 3);
            }
            set.Emit(root.transform, "seat");

            // ------------ lashing + loads ------------ //
            float cz0 = (st.CargoBack + st.CargoFront) * 0.5f, clen = st.CargoFront - st.CargoBack;
            // Two ropes run along the deck edges, 1 cm inside gx, over the cargo stretch from
            // CargoBack to CargoFront.
            if (!st.Box) // a box lashes to its own walls
                for (int sx = -1; sx <= 1; sx += 2)
                    MeshKit.Cylinder(set[Mats.Rope], new Vector3(sx * (gx * 0.5f - 0.010f), st.Deck + 0.01f, st.CargoBack), new Vector3(sx * (gx * 0.5f - 0.010f), st.Deck + 0.01f, st.CargoFront), 0.008f, 6, true, 1f, 6f);
            set.Emit(root.transform, "lashing");
            // Both loads are always built and returned inactive, so only one of them needs to be
            // switched on.
            lay.LoadSmall = Load(root.transform, "load_small", st, gx, cz0, clen, false);
            lay.LoadBig = Load(root.transform, "load_big", st, gx, cz0, clen, true);

            // ------------ seat centres + volumes ------------ //
            // Under the cowl the crew sits 12 cm higher and the second seat leans 4° back.
            if (st.Cowl) lay.SeatLean = new[] { 0f, 4f };

            // One seat per SeatZ entry, each 2 cm above the deck, plus 12 cm under the cowl.
            lay.Seats = new Vector3[st.SeatZ.Length];
            for (int i = 0; i < lay.Seats.Length; i++)
                lay.Seats[i] = new Vector3(0, st.Deck + 0.02f + (st.Cowl ? 0.12f : 0), st.SeatZ[i]);
            // The hull top is 24 cm above the deck when a box stands on it, otherwise 8 cm.
            float yTop = st.Deck + (st.Box ? 0.24f : 0.08f);
            // The hull spans y 0.13 to yTop and z from the deck's back end to zf; for Deck 0.24
            // without a box, yTop = 0.32, so it is 0.19 tall and centred at y 0.225.
            lay.Hull = new Bounds(new Vector3(0, (0.13f + yTop) * 0.5f, (backEnd + zf) * 0.5f), new Vector3(spec.Width, yTop - 0.13f, zf - backEnd));
            // The height is the curl circle's centre; z is 2 cm ahead of it.
            lay.BowCenter = new Vector3(0, 0.035f + st.Curl, zf + 0.02f);
            // BowRadius is the curl centre height less 6 cm: for Curl 0.11, 0.145 - 0.06 = 0.085.
            lay.BowRadius = 0.035f + st.Curl - 0.06f;
            // The cargo volume is 26 cm tall resting on the deck, the full deck width across and
            // CargoBack to CargoFront along.
            lay.Cargo = new Bounds(new Vector3(0, st.Deck + 0.13f, cz0), new Vector3(gx, 0.26f, clen));
            return lay;
        }

        /// <summary>A runner profile: a raised tail, then the curl arcing around its centre from -90° up to <paramref name="endDeg"/>.</summary>
        private static List<Vector3> RunnerPath(float zBack, float zf, float curl, float endDeg)
        {
            // 0.035 is half of RunnerH, so the runner section centred on this line has its bottom
            // at y = 0 along the flat.
            float y = 0.035f;
            List<Vector3> path = new List<Vector3>
            {
                new Vector3(0, y + 0.035f, zBack), new Vector3(0, y + 0.012f, zBack + BarH), new Vector3(0, y, zBack + 0.1f),
            };
            // About one step per 12° of arc, never fewer than 2; for endDeg 110: 200 / 12 = 16.7,
            // so 17 steps and 18 arc points, and for the shoe's -15°: 75 / 12 = 6.25, so 7 steps.
            int steps = Mathf.Max(2, Mathf.CeilToInt((endDeg + 90f) / 12f));
            for (int i = 0; i <= steps; i++)
            {
                float th = Mathf.Lerp(-90f, endDeg, (float)i / steps) * Mathf.Deg2Rad;
                // At -90° this gives (y, zf), so the straight run from the third tail point to zf
                // joins the arc with no step in height.
                path.Add(new Vector3(0, y + curl + curl * Mathf.Sin(th), zf + curl * Mathf.Cos(th)));
            }
            return path;
        }

        /// <summary>
        /// Moves each point along its local up normal by d; a negative d moves the copy to the
        /// underside of the curve.
        /// </summary>
        private static List<Vector3> Offset(List<Vector3> path, float d)
        {
            List<Vector3> r = new List<Vector3>(path.Count);
            for (int i = 0; i < path.Count; i++) r.Add(path[i] + Up(path, i) * d);
            return r;
        }

        // For paths in the plane x=0: the normal is the tangent crossed with the x axis.
        private static Vector3 Tangent(System.Collections.Generic.IList<Vector3> p, int i)
        {
            int n = p.Count;
            // Central difference inside the path and one-sided differences at the two ends, so the
            // path needs at least two points.
            return (i == 0 ? p[1] - p[0] : i == n - 1 ? p[n - 1] - p[n - 2] : p[i + 1] - p[i - 1]).normalized;
        }
        /// <summary>
        /// For a path heading toward +z the cross product with +x gives +y, so the normal points up
        /// on the flat and turns backward and downward as the curl goes over.
        /// </summary>
        private static Vector3 Up(System.Collections.Generic.IList<Vector3> p, int i) { return Vector3.Cross(Tangent(p, i), Vector3.right).normalized; }

        /// <summary>
        /// Sweep of a rectangular cross-section along a path in the plane x=0: quads on the four long sides and a cap at both ends.
        /// UV runs along the arc length, scaled by <paramref name="uvPerMeter"/>.
        /// </summary>
        internal static void Sweep(MeshBuilder mb, IList<Vector3> path, float width, float height, float uvPerMeter)
        {
            int n = path.Count;
            // With fewer than two points nothing is drawn.
            if (n < 2) return;
            Vector3[] up = new Vector3[n];
            float[] arc = new float[n];
            for (int i = 0; i < n; i++)
            {
                up[i] = Up(path, i);
                // Cumulative arc length gives the U coordinate, so texture spacing follows
                // distance along the path instead of point count.
                arc[i] = i == 0 ? 0 : arc[i - 1] + Vector3.Distance(path[i], path[i - 1]);
            }
            Vector3 right = Vector3.right; // the path lies in the plane x=0, so this is its normal
            float hw = width * 0.5f, hh = height * 0.5f;
            // Corner of the section at point i: sx picks the side along x and sy picks top or
            // bottom along that point's normal.
            Vector3 P(int i, int sx, int sy) { return path[i] + right * (sx * hw) + up[i] * (sy * hh); }
            // vw and vh are the V extents across the top and side faces and both caps, scaled by
            // the same uvPerMeter as U.
            float vw = width * uvPerMeter, vh = height * uvPerMeter;
            for (int i = 0; i < n - 1; i++)
            {
                float a = arc[i] * uvPerMeter, b = arc[i + 1] * uvPerMeter;
                Vector3 ua = up[i], ub = up[i + 1];
                MeshKit.QuadN(mb, P(i,-1, 1), P(i, 1, 1), P(i+1, 1, 1), P(i+1,-1, 1), ua, ua, ub, ub, new Vector2(a,0), new Vector2(a,vw), new Vector2(b,vw), new Vector2(b,0), ua + ub);   // top
                MeshKit.QuadN(mb, P(i,-1,-1), P(i, 1,-1), P(i+1, 1,-1), P(i+1,-1,-1), -ua, -ua, -ub, -ub, new Vector2(a,0), new Vector2(a,vw), new Vector2(b,vw), new Vector2(b,0), -(ua + ub)); // bottom
                MeshKit.QuadN(mb, P(i, 1,-1), P(i, 1, 1), P(i+1, 1, 1), P(i+1, 1,-1), right, right, right, right, new Vector2(a,0), new Vector2(a,vh), new Vector2(b,vh), new Vector2(b,0), right);  // outside
                MeshKit.QuadN(mb, P(i,-1,-1), P(i,-1, 1), P(i+1,-1, 1), P(i+1,-1,-1), -right, -right, -right, -right, new Vector2(a,0), new Vector2(a,vh), new Vector2(b,vh), new Vector2(b,0), -right);
            }
            // The back cap faces back along the path's start and the front cap faces forward along
            // its end.
            Vector3 t0 = -Tangent(path, 0), t1 = Tangent(path, n - 1);
            MeshKit.FlatQuad(mb, P(0,-1,-1), P(0, 1,-1), P(0, 1, 1), P(0,-1, 1), t0, new Vector2(0,0), new Vector2(vw,0), new Vector2(vw,vh), new Vector2(0,vh));
            MeshKit.FlatQuad(mb, P(n-1,-1,-1), P(n-1, 1,-1), P(n-1, 1, 1), P(n-1,-1, 1), t1, new Vector2(0,0), new Vector2(vw,0), new Vector2(vw,vh), new Vector2(0,vh));
        }

        /// <summary>The cowl's paint: a copy of the iron material with a plain light grey texture and no normal map.</summary>
        public static Material BobPaint
        {
            get
            {
                // Created on first read and then returned from the cache.
                if (_paint != null) return _paint;
                Texture2D grey = new Texture2D(4, 4) { name = "Sled_BobPaint" };
                Color[] px = new Color[16];
                // A 4×4 texture filled with one flat grey value, 0.82 per channel.
                for (int i = 0; i < px.Length; i++) px[i] = new Color(0.820f, 0.820f, 0.820f);
                grey.SetPixels(px);
                grey.Apply();
                // Copies the iron material and swaps in the grey texture; DontUnloadUnusedAsset
                // keeps Unity's unused-asset unload from freeing it while it is cached.
                _paint = new Material(Mats.Iron) { name = "Sled_BobPaint", hideFlags = HideFlags.DontUnloadUnusedAsset, mainTexture = grey, color = Color.white };
                // The normal map is cleared only when the shader has that property.
                if (_paint.HasProperty("_BumpMap")) _paint.SetTexture("_BumpMap", null);
                return _paint;
            }
        }

        /// <summary>The cowl: a wind shield over the crew.</summary>
        /// <remarks>
        /// A double-walled shell lofted along z from the back of the sled to past its front. The width tapers in at the back
        /// and closes off towards the front; the crown rises in a hump after u=0.68 and drops past u=0.85. Two raked iron
        /// handles stand at the back.
        /// </remarks>
        private static void Cowl(PartSet set, Style st, float rx, float halfL, float zf)
        {
            const float bottom = 0.05f, rim = 0.52f;
            float wMax = rx + 0.26f, z0 = -halfL + 0.06f, z1 = halfL + BarH;
            // u runs from the back (0) to the front (1); a is the angle around the section: 0
            // gives bottom centre, ±90 gives the rim at full half-width f, and ±180 gives the
            // crown 14 cm above the rim. Near the nose f stops at √0.02 ≈ 0.14 of wMax, and at u =
            // 1 the rim height drops to 0.52 - 0.15 × 1.6 = 0.28.
            Vector3 P(float u, float a)
            {
                float z = Mathf.Lerp(z0, z1, u);
                float f = wMax * (u < 0.15f ? Mathf.Lerp(0.9f, 1f, u / 0.15f)
                        : u > 0.80f ? Mathf.Sqrt(Mathf.Max(0.02f, 1f - Mathf.Pow((u - 0.8f) / 0.2f, 2f))) : 1f);
                float y = rim + (u > 0.68f ? 0.12f * Mathf.Sin(Mathf.Clamp01((u - 0.68f) / 0.32f) * Mathf.PI) : 0f)
                        - (u > 0.85f ? (u - 0.85f) * 1.6f : 0f);
                float s = a * Mathf.Deg2Rad, x = f * Mathf.Sign(Mathf.Sin(s)) * Mathf.Pow(Mathf.Abs(Mathf.Sin(s)), 0.45f),
                      drop = Mathf.Abs(a) <= 90f ? y - (y - bottom) * Mathf.Pow(Mathf.Max(0f, Mathf.Cos(s)), 0.5f) : y + 0.14f * Mathf.Pow(Mathf.Max(0f, -Mathf.Cos(s)), 0.8f);
                return new Vector3(x, drop, z);
            }
            MeshBuilder skin = set[BobPaint];
            // 32 rings along the length, 20 quads around each ring.
            for (int i = 0; i < 32; i++)
            {
                // Rings from i = 22 (u0 = 0.6875) sweep the full -180°..180° and close over the
                // top; earlier rings only sweep -90°..90°, leaving an open tub.
                float u0 = i / 32f, u1 = (i + 1) / 32f, cap = u0 >= 0.68f ? 180f : 90f;
                for (int j = 0; j < 20; j++)
                {
                    float a0 = Mathf.Lerp(-cap, cap, j / 20f), a1 = Mathf.Lerp(-cap, cap, (j + 1) / 20f);
                    Vector3 p00 = P(u0, a0), p01 = P(u0, a1), p11 = P(u1, a1), p10 = P(u1, a0);
                    // The normal is taken from the quad's centre to a point on the shell's axis at
                    // mid-height and the same z, which points outward around the whole section.
                    Vector3 n = (p00 + p01 + p11 + p10) * 0.25f - new Vector3(0, (bottom + rim) * 0.5f, (p00.z + p11.z) * 0.5f);
                    Vector3 nn = n.normalized;
                    MeshKit.QuadN(skin, p00, p01, p11, p10, nn, nn, nn, nn, new Vector2(u0, j / 20f), new Vector2(u0, (j + 1) / 20f), new Vector2(u1, (j + 1) / 20f), new Vector2(u1, j / 20f), n);
                    Vector3 off = -nn * 0.012f; // the inner wall behind it
                    // The inner copy lists its corners in reverse order and uses the flipped
                    // normal, so it faces inward.
                    MeshKit.QuadN(skin, p00 + off, p10 + off, p11 + off, p01 + off, -nn, -nn, -nn, -nn, new Vector2(u0, j / 20f), new Vector2(u1, j / 20f), new Vector2(u1, (j + 1) / 20f), new Vector2(u0, (j + 1) / 20f), -n);
                }
                // Rim tubes run along a = ±90 only while u1 ≤ 0.7 (rings 0 to 21), matching the
                // open part of the shell.
                if (u1 <= 0.7f) foreach (int s in new[] { -1, 1 })
                    MeshKit.Cylinder(set[Mats.BlackMetal], P(u0, s * 90f), P(u1, s * 90f), SlatT, 6, false, 1f, 1f);
            }
            // The back wall is a box 1 cm ahead of z0, 1.8 × wMax wide and 80% of the
            // rim-to-bottom height.
            MeshKit.Box(skin, new Vector3(0, (bottom + rim) * 0.4f, z0 + 0.01f), new Vector3(wMax * 1.8f, (rim - bottom) * 0.8f, 0.03f), Quaternion.identity, 2f);
            for (int s = -1; s <= 1; s += 2)
            {
                // Each handle rises from 5 cm below the rim, 25 cm ahead of the back, to 25 cm
                // above the rim at the back and 5 cm outside wMax; the second cylinder is a grip
                // reaching 16 cm further out.
                Vector3 bot = new Vector3(s * (wMax - 0.03f), rim - 0.05f, z0 + 0.25f),
                        top = new Vector3(s * (wMax + 0.05f), rim + 0.25f, z0 + 0.02f);
                MeshKit.Cylinder(set[Mats.Iron], bot, top, 0.02f, 8, true, 1f, 1f); // the outward-raked handle
                MeshKit.Cylinder(set[Mats.Iron], top, top + new Vector3(s * 0.16f, 0.02f, -0.04f), 0.02f, 8, true, 1f, 1f);
            }
        }

        /// <summary>Side rails: a top rail on each side carried by three posts with round fittings.</summary>
        private static void Rails(PartSet set, Style st, float rx, float z0, float z1)
        {
            // The rail sits 13 cm above the deck and 1 cm outside the runner centre line.
            float top = st.Deck + 0.13f;
            foreach (int side in new[] { -1, 1 })
            {
                float x = side * (rx + 0.01f);
                MeshKit.Cylinder(set[st.Frame], new Vector3(x, top, z0), new Vector3(x, top, z1), 0.018f, 8, true, 1f, 2f);
                for (int i = 0; i < 3; i++)
                {
                    // Three posts, evenly spaced from BarH inside each rail end; each fitting
                    // covers SlatT above and below the rail.
                    float z = Mathf.Lerp(z0 + BarH, z1 - BarH, i / 2f);
                    MeshKit.Cylinder(set[st.Frame], new Vector3(x, st.Deck - 0.01f, z), new Vector3(x, top, z), 0.014f, 6, false, 1f, 1f);
                    MeshKit.Cylinder(set[st.Fitting], new Vector3(x, top - SlatT, z), new Vector3(x, top + SlatT, z), 0.022f, 8, true, 1f, 1f);
                }
            }
        }

        /// <summary>
        /// The tier-3 backrest: a board on two posts, laid back 16°, with a rail along its top.
        /// </summary>
        private static void Backrest(PartSet set, Style st, float deckW, float z)
        {
            // Called with z 30 cm behind the first seat; the board, both posts and the top rail
            // all share this -16° tilt about x.
            Quaternion lean = Quaternion.Euler(-16, 0, 0);
            MeshKit.Box(set[st.Frame], new Vector3(0, st.Deck + 0.13f, z), new Vector3(deckW * 0.86f, 0.20f, 0.030f), lean, 2);
            foreach (int side in new[] { -1, 1 })
                MeshKit.Box(set[st.Frame], new Vector3(side * deckW * 0.40f, st.Deck + 0.10f, z - 0.02f), new Vector3(0.035f, 0.22f, 0.035f), lean, 3);
            MeshKit.Box(set[st.Fitting], new Vector3(0, st.Deck + 0.225f, z - 0.028f), new Vector3(deckW * 0.88f, 0.018f, BarH), lean, 4); // the top rail
        }

        /// <summary>The great box: side walls, a back wall and a cross wall on the deck, plus two curved handle bars at the front.</summary>
        private static void GreatBox(PartSet set, Style st, SledSpec spec, float rx, float halfL, float zf, float top)
        {
            const float h = 0.22f;
            // u is the wall's x position, 2 cm inside half the sled width; the walls run from b (5
            // cm ahead of the tail) to f (20 cm behind zf).
            float u = spec.Width * 0.5f - 0.02f, b = -halfL + 0.05f, f = zf - 0.20f;
            foreach (int side in new[] { -1, 1 })
            {
                // Each side wall is two boards: a lower one 52% of h tall, and an upper one 46% of
                // h, set 4 mm further in, 6 cm shorter and shifted 3 cm forward.
                MeshKit.Box(set[st.Frame], new Vector3(side * u, st.Deck + h * 0.27f, (b + f) * 0.5f), new Vector3(0.03f, h * 0.52f, f - b), Quaternion.identity, 1.2f);
                MeshKit.Box(set[st.Frame], new Vector3(side * (u - 0.004f), st.Deck + h * 0.77f, (b + f) * 0.5f + 0.03f), new Vector3(0.028f, h * 0.46f, f - b - 0.06f), Quaternion.identity, 1.2f);
                // Two fitting positions are fixed z values (-0.62 and 0.25) rather than values
                // taken from the sled's length.
                foreach (float z in new[] { b + 0.03f, -0.62f, 0.25f, f - 0.03f }) // wall fittings
                    MeshKit.Box(set[st.Fitting], new Vector3(side * (u + 0.004f), st.Deck + h * 0.5f, z), new Vector3(0.036f, h + 0.01f, 0.05f), Quaternion.identity, 4);
            }
            MeshKit.Box(set[st.Frame], new Vector3(0, st.Deck + h * 0.5f, b), new Vector3(2f * u, h, 0.03f), Quaternion.identity, 1.2f);
            // The cross wall is 18 cm tall and stands 2 cm ahead of CargoFront, marking the front
            // of the cargo area.
            MeshKit.Box(set[st.Frame], new Vector3(0, st.Deck + 0.09f, st.CargoFront + 0.02f), new Vector3(2f * u - 0.03f, 0.18f, 0.03f), Quaternion.identity, 1.2f);
            foreach (int side in new[] { -1, 1 })
            {
                List<Vector3> bar = new List<Vector3>
                {
                    new Vector3(0, st.Deck - BarH, zf - 0.14f), new Vector3(0, top, zf - 0.03f), new Vector3(0, 0.70f, zf + 0.06f), new Vector3(0, 0.86f, zf + 0.10f),
                };
                // Centre of the scroll, 7.5 cm behind the last straight point; at 0° the arc point
                // coincides with that point.
                Vector2 arc = new Vector2(zf + 0.10f - 0.075f, 0.86f);
                // Starting at i = 1 avoids repeating that last straight point; the radius shrinks
                // to 65% (0.075 to 0.04875) over 250°.
                for (int i = 1; i <= 9; i++)
                {
                    float th = Mathf.Lerp(0, 250f, i / 9f) * Mathf.Deg2Rad, r = 0.075f * (1f - 0.35f * i / 9f);
                    bar.Add(new Vector3(0, arc.y + r * Mathf.Sin(th), arc.x + r * Mathf.Cos(th)));
                }
                // Placed sideways at the runner centre lines, the same way the runners are.
                set.Push(new Vector3(side * rx, 0, 0), Quaternion.identity);
                Sweep(set[st.Frame], bar, 0.055f, 0.06f, 2f);
                MeshKit.Box(set[st.Fitting], new Vector3(0, top + 0.02f, zf - 0.02f), new Vector3(0.068f, 0.05f, 0.075f), Quaternion.Euler(-20, 0, 0), 4);
                set.Pop();
            }
        }

        /// <summary>A flat hide lying on the deck, with a thin edge at its back end.</summary>
        private static void Pelt(MeshBuilder mb, Vector3 c, float w, float len)
        {
            float hw = w * 0.5f, hl = len * 0.5f;
            Vector3 u = Vector3.up;
            // Top face 12 mm above c; U runs from 1 at -x to 0 at +x.
            MeshKit.FlatQuad(mb, c + new Vector3(-hw, 0.012f, -hl), c + new Vector3(-hw, 0.012f, hl), c + new Vector3(hw, 0.012f, hl), c + new Vector3(hw, 0.012f, -hl), u,
                new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1), new Vector2(0, 0));
            // The thin back edge closes the 12 mm gap at -hl and faces backward.
            MeshKit.FlatQuad(mb, c + new Vector3(-hw, 0, -hl), c + new Vector3(-hw, 0.012f, -hl), c + new Vector3(hw, 0.012f, -hl), c + new Vector3(hw, 0, -hl), Vector3.back,
                new Vector2(0, 0), new Vector2(0, 0.02f), new Vector2(1, 0.02f), new Vector2(1, 0));
        }

        /// <summary>A cargo load as its own inactive object: one bundle when small; a bundle plus a tied roll when big.</summary>
        private static GameObject Load(Transform parent, string name, Style st, float deckW, float cz, float clen, bool big)
        {
            GameObject go = new GameObject(name);
            // Parented without keeping world position, so the coordinates below are relative to
            // the sled root.
            go.transform.SetParent(parent, false);
            PartSet set = new PartSet();
            float top = st.Deck;
            // Bundle size is capped at 30 cm wide and 26 cm deep, and it is 3 cm taller when the
            // sled has a box.
            float w = Mathf.Min(deckW * 0.36f, 0.30f), d = Mathf.Min(clen * 0.32f, 0.26f), hh = st.Box ? 0.14f : 0.11f;
            if (!big)
            {
                Bundle(set, new Vector3(0, top + hh * 0.92f, cz + clen * 0.12f), new Vector3(w, hh, d));
            }
            else
            {
                Bundle(set, new Vector3(-w * 0.2f, top + hh * 0.90f, cz - clen * 0.22f), new Vector3(w * 0.9f, hh * 0.95f, d * 0.9f));
                // The big load's roll lies across 80% of the deck width at RunnerH above the deck;
                // with a 6.5 cm radius it clears the deck by 5 mm. Tiers without a pelt use deer
                // hide for it.
                MeshKit.Cylinder(set[st.Pelt ?? Mats.DeerHide], new Vector3(-deckW * 0.4f, top + RunnerH, cz + clen * 0.30f), new Vector3(deckW * 0.4f, top + RunnerH, cz + clen * 0.30f), 0.065f, 10, true, 1f, 1.5f);
                // Two rope bands with a 4 mm larger radius tie the roll at 20–22% of the deck
                // width on each side.
                MeshKit.Cylinder(set[Mats.Rope], new Vector3(-deckW * 0.22f, top + RunnerH, cz + clen * 0.30f), new Vector3(-deckW * 0.2f, top + RunnerH, cz + clen * 0.30f), 0.069f, 10, true, 1f, 1f);
                MeshKit.Cylinder(set[Mats.Rope], new Vector3(deckW * 0.2f, top + RunnerH, cz + clen * 0.30f), new Vector3(deckW * 0.22f, top + RunnerH, cz + clen * 0.30f), 0.069f, 10, true, 1f, 1f);
            }
            set.Emit(go.transform, name);
            // Left inactive here; Create stores both loads in the layout.
            go.SetActive(false);
            return go;
        }

        /// <summary>A sack bundle: an ellipsoid with two rope rings around it and a knot on top.</summary>
        private static void Bundle(PartSet set, Vector3 c, Vector3 r)
        {
            MeshKit.Ellipsoid(set[Mats.Sack], c, r, Quaternion.identity, 14, 9);
            for (int s = -1; s <= 1; s += 2)
            {
                // pr is the geometric mean of the x and y radii, used as the ring's z scale.
                float pr = Mathf.Sqrt(r.x * r.y);
                // At ±0.40 of r.z the ellipsoid's section radii shrink to √(1 - 0.16) ≈ 0.917 of
                // r.x and r.y, so a unit ring scaled by 0.93 sits just outside the sack's surface.
                set.Push(c + new Vector3(0, 0, s * r.z * 0.40f), Quaternion.identity, new Vector3(r.x * 0.93f, r.y * 0.93f, pr));
                // The tube radius is divided by pr so that, after the push's scale, the rope comes
                // out roughly 1.4 cm thick.
                MeshKit.Torus(set[Mats.Rope], Vector3.zero, Quaternion.Euler(90f, 0f, 0f), 1f, 0.014f / pr, 20, 5, 1f, 1f);
                set.Pop();
            }
            MeshKit.Sphere(set[Mats.Rope], c + new Vector3(0, r.y * 0.97f, 0), 0.024f, 8, 5); // the knot
        }

        /// <summary>
        /// Per-tier settings read by Create and the trim builders: Deck is the slat top height,
        /// Curl the runner nose radius, SeatZ one z per seat, and CargoBack to CargoFront the
        /// cargo's z range.
        /// </summary>
        private sealed class Style
        {
            public float Deck;
            public float Curl;
            public Material Wood;
            public Material Frame;
            public Material Shoe;
            public Material Pelt;
            public Material Fitting;
            public int Slats;
            public int Posts;
            public bool Rails;
            public bool Backrest;
            public bool Box;
            public bool Cowl;
            public float[] SeatZ;
            public float CargoBack;
            public float CargoFront;
        }
    }
}
