using System;
using System.Collections.Generic;
using System.Linq;
using Sledding.Core;
using Sledding.Visual;
using UnityEngine;

namespace Sledding.Track.Kit
{
    // Segment meshes are swept along floor frames.
    internal static class KitModel
    {
        /// <summary>
        /// Floor leaves Outer null; only Side fills it.
        /// </summary>
        public struct Meshes { public Mesh Snow, Wood, Collider, Outer; }
        /// <summary>
        /// Shared by Floor and Side, whose keys differ by their "floor|" and "side|" prefixes.
        /// Nothing here removes entries.
        /// </summary>
        private static readonly Dictionary<string, Meshes> Cache = new Dictionary<string, Meshes>();

        public const float Thick = 0.16f;
        public const float WallStep = 0.8f;
        public const float BankHeight = 0.75f;
        public const float BankTop = 72f;       // a bank's arc, in degrees
        public const float DividerHeight = 0.6f;
        public const float LipRadius = 0.12f;
        private const float WallThick = 0.08f;  // a wall's thickness behind its face

        // Resolution scales with the geometry.
        public static int Steps(KitShape s) => 8 + (int)(Mathf.Abs((float)s.Bend) / 5f) + (int)(Mathf.Abs((float)s.Turn) / 5f);
        private static Vector3 V(KitVec v) => new Vector3((float)v.X, (float)v.Y, (float)v.Z);

        // A section of floor: the snow deck, its wood sides, underside and end caps, plus its collider.
        public const float SideRamp = 1.5f;     // a side's profile ramps in over this many metres at each end
        // tl and tr shift the left and right edge linearly along the section, so the floor can taper.

        public static Meshes Floor(KitShape s, float a0, float u0, float w, float tl = 0, float tr = 0)
        {
            // Values are rounded in the key, so calls differing by less than the rounding (a0 to
            // 0.1, u0 and w to 0.01) share one cached mesh.
            string key = $"floor|{s.Id}|{a0:0.#}|{u0:0.##}|{w:0.##}|{tl:0.#}|{tr:0.#}";
            // A destroyed Unity mesh compares equal to null, so such an entry is rebuilt rather
            // than returned.
            if (Cache.TryGetValue(key, out Meshes got) && got.Snow != null) return got;
            var snow = new MeshBuilder(); var wood = new MeshBuilder(); var col = new MeshBuilder();
            int n = Steps(s);
            float H = 4f;
            for (int i = 0; i < n; i++)
            {
                // s runs from 0 to 1 along the section, and UV v runs from 0 to 2 over it.
                float s0 = i / (float)n, s1 = (i + 1) / (float)n;
                KitFrame f0 = s.FrameAt(a0, s0), f1 = s.FrameAt(a0, s1);
                float l0 = u0 + tl * s0, r0 = u0 + w + tr * s0;    // this frame's cross section edges
                float l1 = u0 + tl * s1, r1 = u0 + w + tr * s1;
                Vector3 L0 = V(f0.At(l0, 0)), R0 = V(f0.At(r0, 0)), L1 = V(f1.At(l1, 0)), R1 = V(f1.At(r1, 0));
                Vector3 n0 = V(f0.U), n1 = V(f1.U);
                var uv0 = new Vector2(l0 * 0.5f, s0 * H * 0.5f);
                var uv1 = new Vector2(r0 * 0.5f, s0 * H * 0.5f);
                var uv2 = new Vector2(r1 * 0.5f, s1 * H * 0.5f);
                var uv3 = new Vector2(l1 * 0.5f, s1 * H * 0.5f);
                MeshKit.QuadN(snow, L0, R0, R1, L1, n0, n0, n1, n1, uv0, uv1, uv2, uv3, n0);
                // The collider dips slightly below the snow toward each end of the section (see Dip).
                float dL = Dip(s0);
                float dR = Dip(s1);
                // The start edge dips by Dip(s0) and the end edge by Dip(s1), so the collider sits
                // 0.015 below the snow at each end and meets it in the middle.
                MeshKit.QuadN(col, L0 - n0 * dL, R0 - n0 * dL, R1 - n1 * dR, L1 - n1 * dR, n0, n0, n1, n1, uv0, uv1, uv2, uv3, n0);
                Vector3 bl0 = L0 - n0 * Thick, br0 = R0 - n0 * Thick, bl1 = L1 - n1 * Thick, br1 = R1 - n1 * Thick;
                // The left wall faces -R and the right wall +R; both take f0's axis for the whole
                // strip.
                Vector3 nr0 = -V(f0.R), nr1 = V(f0.R);
                MeshKit.QuadN(wood, L0, L1, bl1, bl0, nr0, nr0, nr0, nr0,
                    new Vector2(s0 * H, 0), new Vector2(s1 * H, 0), new Vector2(s1 * H, Thick), new Vector2(s0 * H, Thick), nr0);
                MeshKit.QuadN(wood, R0, br0, br1, R1, nr1, nr1, nr1, nr1,
                    new Vector2(s0 * H, 0), new Vector2(s0 * H, Thick), new Vector2(s1 * H, Thick), new Vector2(s1 * H, 0), nr1);
                MeshKit.QuadN(wood, bl0, bl1, br1, br0, -n0, -n1, -n1, -n0,
                    new Vector2(l0, s0 * H), new Vector2(l1, s1 * H), new Vector2(r1, s1 * H), new Vector2(r0, s0 * H), -n0);
                // Underside of the collider.
                MeshKit.QuadN(col, bl0, bl1, br1, br0, -n0, -n1, -n1, -n0, uv0, uv3, uv2, uv1, -n0);
            }
            // Wood caps at both ends of the section, skipped where the floor is too narrow.
            foreach (bool start in new[] { false, true })
            {
                // With start true the cap sits at s = 1, where tl and tr apply, facing +F;
                // otherwise it sits at s = 0 facing -F, so both caps face away from the section.
                KitFrame f = s.FrameAt(a0, start ? 1 : 0);
                float me = u0 + (start ? tl : 0), other = u0 + w + (start ? tr : 0);
                // A floor tapered to under 1 cm gets no cap, which avoids a degenerate quad.
                if (other - me < 0.01f) continue;
                Vector3 a = V(f.At(me, 0)), b = V(f.At(other, 0)), up = V(f.U) * Thick;
                Vector3 fn = V(f.F) * (start ? 1f : -1f);
                MeshKit.QuadN(wood, a, b, b - up, a - up, fn, fn, fn, fn,
                    new Vector2(0, 0), new Vector2(other - me, 0), new Vector2(other - me, Thick), new Vector2(0, Thick), fn);
            }
            var m = new Meshes { Snow = snow.ToMesh("kit_snow_" + key), Wood = wood.ToMesh("kit_wood_" + key), Collider = col.ToMesh("kit_col_" + key) };
            Cache[key] = m;
            return m;
        }

        // How far the collider drops below the snow: most at the section's ends, none in its middle.
        private static float Dip(float s)
        {
            // Dip is zero once Min(s, 1 - s) reaches 0.075 (0.075 * 4 / 0.3 = 1), so only the
            // outer 7.5% at each end dips.
            return 0.015f * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Min(s, 1f - s) * 4f / 0.3f));
        }

        // One side's silhouette in the cross section: a bank arc, a lip curl, or a straight
        // divider or wall at the given angle.
        public static List<Vector2> Profile(KitKind kind, float angle)
        {
            var p = new List<Vector2>();
            if (kind == KitKind.Bank)
            {
                float sweep = BankTop * Mathf.Deg2Rad;
                // The radius is chosen so the arc rises exactly BankHeight: R = 0.75 / (1 - cos
                // 72°) ≈ 1.085, which puts the top at about (1.03, 0.75).
                float R = BankHeight / (1 - Mathf.Cos(sweep));
                for (int i = 0; i <= 6; i++)
                {
                    float t = sweep * i / 6;
                    p.Add(new Vector2(R * Mathf.Sin(t), R * (1 - Mathf.Cos(t))));
                }
                return p;
            }
            if (kind == KitKind.Lip)
            {
                for (int i = 0; i <= 6; i++)
                {
                    // The lip curls back over 115°, so x goes negative. It is highest (0.12) at
                    // 90°, and x is least (≈ -0.171) at 115°.
                    float t = 115 * Mathf.Deg2Rad * i / 6;
                    p.Add(new Vector2(LipRadius * (Mathf.Cos(t) - 1), LipRadius * Mathf.Sin(t)));
                }
                return p;
            }
            // Any kind other than Bank or Lip becomes a straight two-point segment: 0.6 long for a
            // divider, 0.8 otherwise.
            float drop = kind == KitKind.Divider ? DividerHeight : WallStep;
            float ang = angle * Mathf.Deg2Rad;
            p.Add(Vector2.zero);
            p.Add(new Vector2(Mathf.Cos(ang) * drop, Mathf.Sin(ang) * drop));
            return p;
        }

        // One side's drop as a mesh, swept from its profile placed at baseAt. rampStart and rampEnd,
        // when set, pull the profile onto those points over SideRamp at each end. A divider shows
        // snow on both faces; the other kinds get a wood back, a base seal and a rim.
        public static Meshes Side(KitShape s, float a0, float u, int side,
            KitKind kind, float angle, Vector2 baseAt, float du = 0,
            Vector2? rampStart = null, Vector2? rampEnd = null)
        {
            List<Vector2> Behind(List<Vector2> w)
            {
                // The profile offset back by WallThick, mitered at each corner.
                var g = new List<Vector2>(w.Count);
                for (int i = 0; i < w.Count; i++)
                {
                    // Needs at least two points. At either end only the single adjacent segment is
                    // used, so the offset there is a plain normal.
                    Vector2 a = i > 0 ? (w[i] - w[i - 1]).normalized : (w[i + 1] - w[i]).normalized;
                    Vector2 nb = i + 1 < w.Count ? (w[i + 1] - w[i]).normalized : a;
                    Vector2 ob = new Vector2(-a.y, a.x), oa = new Vector2(-nb.y, nb.x);
                    Vector2 mid = (ob + oa).normalized;
                    // The dot is floored at 0.5, which caps the miter at twice WallThick on sharp
                    // corners.
                    float miter = 1f / Mathf.Max(0.5f, Vector2.Dot(mid, oa));
                    g.Add(w[i] - mid * WallThick * miter);
                }
                return g;
            }
            // angle is keyed to whole degrees and du to 0.1.
            string key = $"side|{s.Id}|{a0:0.#}|{u:0.##}|{du:0.#}|{side}|{kind}|{angle:0}|{baseAt.x:0.##}|{baseAt.y:0.##}|{KeyPart(rampStart)}|{KeyPart(rampEnd)}";
            if (Cache.TryGetValue(key, out Meshes got) && got.Snow != null) return got;

            List<Vector2> rel = Profile(kind, angle);
            var snow = new MeshBuilder(); var wood = new MeshBuilder(); var col = new MeshBuilder();
            var outer = new MeshBuilder();
            float S = 4f;
            // The profile at sy, ramped toward rampStart and rampEnd near the ends.
            List<Vector2> ProfAt(float sy)
            {
                // Each ramp factor is floored at 0.02 so the profile never shrinks to a point.
                // With S = 4, a ramp is complete by sy = 1.5 / 4 = 0.375.
                float rL = Mathf.Max(0.02f, Mathf.SmoothStep(0, 1, sy * S / SideRamp));
                float rR = Mathf.Max(0.02f, Mathf.SmoothStep(0, 1, (1 - sy) * S / SideRamp));
                var w = new List<Vector2>(rel.Count);
                foreach (var q in rel)
                {
                    Vector2 p = baseAt + q;
                    if (rampStart.HasValue) p = rampStart.Value + (p - rampStart.Value) * rL;
                    if (rampEnd.HasValue) p = rampEnd.Value + (p - rampEnd.Value) * rR;
                    w.Add(p);
                }
                return w;
            }
            int n = Steps(s);
            float H = 4f;
            bool divider = kind == KitKind.Divider;
            for (int i = 0; i < n; i++)
            {
                float s0 = i / (float)n, s1 = (i + 1) / (float)n;
                KitFrame f0 = s.FrameAt(a0, s0), f1 = s.FrameAt(a0, s1);
                var p0 = ProfAt(s0); var p1 = ProfAt(s1);
                var q0 = Behind(p0); var q1 = Behind(p1);
                float len = 0f;
                for (int k = 0; k + 1 < p0.Count; k++)
                {
                    Vector2 a = p0[k], b = p0[k + 1];
                    Vector2 c = p1[k], d = p1[k + 1];
                    float u0 = u + du * s0, u1 = u + du * s1;
                    Vector3 A = Pt(f0, u0, side, a), B = Pt(f0, u0, side, b);
                    // C and D take the next frame's b and a, so the quad winds A, B, next B, next
                    // A.
                    Vector3 C = Pt(f1, u1, side, d), D = Pt(f1, u1, side, c);
                    Vector2 tan = (b - a).normalized;
                    // tan rotated by +90°.
                    Vector2 tout = new Vector2(-tan.y, tan.x);   // sideways: away from the deck
                    Vector3 outW = Dir(f0, side, tout), outWn = Dir(f1, side, tout);
                    float seg = (b - a).magnitude;
                    var uv0 = new Vector2(s0 * H * 0.5f, len * 0.5f);
                    var uv1 = new Vector2(s0 * H * 0.5f, (len + seg) * 0.5f);
                    var uv2 = new Vector2(s1 * H * 0.5f, (len + seg) * 0.5f);
                    var uv3 = new Vector2(s1 * H * 0.5f, len * 0.5f);
                    MeshKit.QuadN(snow, A, B, C, D, outW, outW, outWn, outWn, uv0, uv1, uv2, uv3, outW);
                    MeshKit.QuadN(col, A, B, C, D, outW, outW, outWn, outWn, uv0, uv1, uv2, uv3, outW);
                    Vector3 ia = Pt(f0, u0, side, q0[k]), ib = Pt(f0, u0, side, q0[k + 1]);
                    Vector3 ibn = Pt(f1, u1, side, q1[k + 1]), ian = Pt(f1, u1, side, q1[k]);
                    if (divider)
                    {
                        // A divider's back face is snow too, and collides.
                        MeshKit.QuadN(snow, ia, ib, ibn, ian, -outW, -outW, -outWn, -outWn, uv0, uv1, uv2, uv3, -outW);
                        MeshKit.QuadN(col, ia, ib, ibn, ian, -outW, -outW, -outWn, -outWn, uv0, uv1, uv2, uv3, -outW);
                    }
                    else
                    {
                        // Any other side gets a wood back face, also kept as the outer surface.
                        MeshKit.QuadN(wood, ia, ib, ibn, ian, -outW, -outW, -outWn, -outWn, uv0, uv1, uv2, uv3, -outW);
                        MeshKit.QuadN(outer, ia, ib, ibn, ian, -outW, -outW, -outWn, -outWn, uv0, uv1, uv2, uv3, -outW);
                    }
                    len += seg;
                }
                // A side standing at the floor's level gets a wood seal along its base.
                if (baseAt.y < 0.01f && !divider)
                {
                    Vector2 f = p0[0];
                    Vector2 tan = (p0[1] - p0[0]).normalized;
                    Vector2 outS = new Vector2(-tan.y, tan.x);
                    Vector3 o0 = -Dir(f0, side, outS) * WallThick;
                    Vector3 o1 = -Dir(f1, side, outS) * WallThick;
                    Vector3 id0 = Pt(f0, u + du * s0, side, f) + o0;
                    Vector3 id1 = Pt(f1, u + du * s1, side, p1[0]) + o1;
                    Vector3 up0 = V(f0.U) * Thick, up1 = V(f1.U) * Thick, nrm = V(f0.R) * side;
                    MeshKit.QuadN(wood, id0, id0 - up0, id1 - up1, id1, nrm, nrm, nrm, nrm,
                        new Vector2(s0 * H, 0), new Vector2(s0 * H, Thick), new Vector2(s1 * H, Thick), new Vector2(s1 * H, 0), nrm);
                }
                // The side's rim along its top edge, in wood and in the collider.
                Vector2 top = p0[p0.Count - 1];      // the profile's top corner
                // The rim direction comes from the unramped profile, so it stays the same along
                // the whole sweep.
                Vector2 bn = (rel[rel.Count - 1] - rel[rel.Count - 2]).normalized;
                Vector2 onrm = new Vector2(-bn.y, bn.x);
                Vector3 tp0 = Pt(f0, u + du * s0, side, top);
                Vector3 tp1 = Pt(f1, u + du * s1, side, p1[p1.Count - 1]);
                Vector3 back0 = -Dir(f0, side, onrm) * WallThick;
                Vector3 back1 = -Dir(f1, side, onrm) * WallThick;
                Vector3 out0 = Dir(f0, side, bn), out1 = Dir(f1, side, bn);
                MeshKit.QuadN(wood, tp0, tp0 + back0, tp1 + back1, tp1, out0, out0, out1, out1,
                    new Vector2(s0 * H, 0), new Vector2(s0 * H, WallThick), new Vector2(s1 * H, WallThick), new Vector2(s1 * H, 0), out0);
                MeshKit.QuadN(col, tp0, tp0 + back0, tp1 + back1, tp1, out0, out0, out1, out1,
                    new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0), out0);
            }
            var m = new Meshes
            {
                Snow = snow.ToMesh("kit_snow_" + key),
                Wood = wood.ToMesh("kit_wood_" + key),
                Collider = col.ToMesh("kit_col_" + key),
                Outer = outer.ToMesh("kit_outer_" + key)
            };
            Cache[key] = m;
            return m;
        }

        private static Vector3 Pt(KitFrame f, float u, int side, Vector2 q)
            => V(f.At(u + side * q.x, q.y));
        private static Vector3 Dir(KitFrame f, int side, Vector2 d)
            => (V(f.R) * (side * d.x) + V(f.U) * d.y).normalized;

        // Where a downstream kit joins: the profile's top, offset by baseAt. A lip joins at its
        // furthest-back point and its highest point.
        public static Vector2 Top(KitKind kind, float angle, Vector2 baseAt)
        {
            List<Vector2> p = Profile(kind, angle);
            if (kind == KitKind.Lip)
                return baseAt + new Vector2(p.Min(v => v.x), p.Max(v => v.y));
            return baseAt + p[p.Count - 1];
        }

        // A nullable point as part of a cache key.
        internal static string KeyPart(Vector2? v) => v.HasValue ? $"{v.Value.x:0.##},{v.Value.y:0.##}" : "-";
    }
}
