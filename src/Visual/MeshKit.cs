using UnityEngine;
using UnityEngine.Rendering;

namespace Sledding.Visual
{
    /// Shapes added to a MeshBuilder, and the nodes that carry the meshes. Every shape winds its
    /// triangles so that their front faces look along the normal or facing given (outwards for
    /// the solids), so the same calls serve for mesh colliders.
    internal static class MeshKit
    {
        private static readonly Vector3[] Axes = { Vector3.right, Vector3.up, Vector3.forward };

        /// <summary>A triangle with its own normals; wound to face along <paramref name="facing"/>.</summary>
        public static void TriN(MeshBuilder mb, Vector3 a, Vector3 b, Vector3 c, Vector3 na, Vector3 nb, Vector3 nc,
            Vector2 ua, Vector2 ub, Vector2 uc, Vector3 facing)
        {
            int ia = mb.Add(a, na, ua), ib = mb.Add(b, nb, ub), ic = mb.Add(c, nc, uc);
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), facing) >= 0f) mb.Tri(ia, ib, ic);
            else mb.Tri(ia, ic, ib);
        }

        /// <summary>
        /// A quad a-b-c-d (corners in order around it) with its own normals; wound to face along
        /// <paramref name="facing"/>. The diagonals' cross product judges a bent quad as a whole.
        /// </summary>
        public static void QuadN(MeshBuilder mb, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 na, Vector3 nb, Vector3 nc, Vector3 nd,
            Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud, Vector3 facing)
        {
            int ia = mb.Add(a, na, ua), ib = mb.Add(b, nb, ub), ic = mb.Add(c, nc, uc), id = mb.Add(d, nd, ud);
            if (Vector3.Dot(Vector3.Cross(c - a, d - b), facing) >= 0f) mb.Quad(ia, ib, ic, id);
            else mb.Quad(ia, id, ic, ib);
        }

        /// <summary>A flat quad with one normal, facing along it.</summary>
        public static void FlatQuad(MeshBuilder mb, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 n,
            Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud)
        {
            QuadN(mb, a, b, c, d, n, n, n, n, ua, ub, uc, ud, n);
        }

        /// <summary>A box of <paramref name="size"/> turned by <paramref name="rot"/> about its centre; UVs in metres times <paramref name="uv"/>.</summary>
        public static void Box(MeshBuilder mb, Vector3 center, Vector3 size, Quaternion rot, float uv)
        {
            Vector3 h = size * 0.5f;
            for (int f = 0; f < 6; f++)
            {
                int ax = f >> 1;
                Vector3 n = Axes[ax] * ((f & 1) == 0 ? 1f : -1f), u = Axes[(ax + 1) % 3], v = Axes[(ax + 2) % 3];
                float hn = Vector3.Dot(h, Axes[ax]), hu = Vector3.Dot(h, u), hv = Vector3.Dot(h, v);
                Vector3 P(float su, float sv) { return center + rot * (n * hn + u * (su * hu) + v * (sv * hv)); }
                Vector2 T(float su, float sv) { return new Vector2(su * hu, sv * hv) * uv; }
                FlatQuad(mb, P(-1, -1), P(1, -1), P(1, 1), P(-1, 1), rot * n, T(-1, -1), T(1, -1), T(1, 1), T(-1, 1));
            }
        }

        /// <summary>
        /// A round bar from <paramref name="a"/> to <paramref name="b"/>, closed at both ends when
        /// <paramref name="caps"/>. UVs: the way around times <paramref name="uvAround"/>, metres along
        /// times <paramref name="uvAlong"/>.
        /// </summary>
        public static void Cylinder(MeshBuilder mb, Vector3 a, Vector3 b, float r, int sides, bool caps = true, float uvAround = 1f, float uvAlong = 1f)
        {
            Cylinder(mb, a, b, r, r, sides, caps, caps, uvAround, uvAlong, false);
        }

        /// <summary>
        /// A bar tapering from radius <paramref name="ra"/> at a to <paramref name="rb"/> at b, each end
        /// closed on its own. Flat: one normal per side (faceted) instead of smooth shading.
        /// </summary>
        public static void Cylinder(MeshBuilder mb, Vector3 a, Vector3 b, float ra, float rb, int sides, bool capA, bool capB,
            float uvAround, float uvAlong, bool flat)
        {
            Vector3 axis = b - a;
            float len = axis.magnitude;
            if (len < 1e-5f || sides < 3) return;
            Vector3 dir = axis / len;
            Vector3 x = Vector3.Cross(dir, Mathf.Abs(dir.y) < 0.99f ? Vector3.up : Vector3.right).normalized;
            Vector3 y = Vector3.Cross(dir, x);
            // The side normals lean towards the thin end by the taper.
            Vector3 lean = dir * ((ra - rb) / len);
            float vb = len * uvAlong;
            for (int i = 0; i < sides; i++)
            {
                float t0 = (float)i / sides, t1 = (float)(i + 1) / sides;
                Vector3 e0 = Ring(x, y, t0), e1 = Ring(x, y, t1);
                Vector3 n0 = (e0 + lean).normalized, n1 = (e1 + lean).normalized;
                if (flat) n0 = n1 = (Ring(x, y, (t0 + t1) * 0.5f) + lean).normalized;
                QuadN(mb, a + e0 * ra, a + e1 * ra, b + e1 * rb, b + e0 * rb, n0, n1, n1, n0,
                    new Vector2(t0 * uvAround, 0f), new Vector2(t1 * uvAround, 0f), new Vector2(t1 * uvAround, vb), new Vector2(t0 * uvAround, vb), e0 + e1);
                if (capA) TriN(mb, a, a + e0 * ra, a + e1 * ra, -dir, -dir, -dir,
                    new Vector2(0.5f, 0.5f), Disc(e0, x, y), Disc(e1, x, y), -dir);
                if (capB) TriN(mb, b, b + e0 * rb, b + e1 * rb, dir, dir, dir,
                    new Vector2(0.5f, 0.5f), Disc(e0, x, y), Disc(e1, x, y), dir);
            }
        }

        /// <summary>
        /// A ring of radius <paramref name="radius"/> round the local y axis, its tube
        /// <paramref name="tube"/> thick, turned by <paramref name="rot"/>.
        /// </summary>
        public static void Torus(MeshBuilder mb, Vector3 center, Quaternion rot, float radius, float tube, int segments, int sides, float uvAround, float uvAlong)
        {
            Vector3 N(int i, int j)
            {
                float th = 2f * Mathf.PI * i / segments, ph = 2f * Mathf.PI * j / sides;
                return new Vector3(Mathf.Cos(th) * Mathf.Cos(ph), Mathf.Sin(ph), Mathf.Sin(th) * Mathf.Cos(ph));
            }
            Vector3 P(int i, int j)
            {
                float th = 2f * Mathf.PI * i / segments;
                return center + rot * (new Vector3(Mathf.Cos(th), 0f, Mathf.Sin(th)) * radius + N(i, j) * tube);
            }
            Vector2 T(int i, int j) { return new Vector2((float)i / segments * uvAlong, (float)j / sides * uvAround); }
            for (int i = 0; i < segments; i++)
                for (int j = 0; j < sides; j++)
                {
                    Vector3 n00 = rot * N(i, j), n10 = rot * N(i + 1, j), n11 = rot * N(i + 1, j + 1), n01 = rot * N(i, j + 1);
                    QuadN(mb, P(i, j), P(i + 1, j), P(i + 1, j + 1), P(i, j + 1), n00, n10, n11, n01,
                        T(i, j), T(i + 1, j), T(i + 1, j + 1), T(i, j + 1), n00 + n10 + n11 + n01);
                }
        }

        public static void Sphere(MeshBuilder mb, Vector3 center, float r, int segments, int rings)
        {
            Ellipsoid(mb, center, new Vector3(r, r, r), Quaternion.identity, segments, rings);
        }

        /// <summary>An ellipsoid with the radii <paramref name="radii"/> on its own axes, turned by <paramref name="rot"/>.</summary>
        public static void Ellipsoid(MeshBuilder mb, Vector3 center, Vector3 radii, Quaternion rot, int segments, int rings)
        {
            // s is the point on the unit sphere; the normal of the stretched sphere divides by
            // the radii where the position multiplies.
            Vector3 S(int i, int j)
            {
                float th = 2f * Mathf.PI * i / segments, ph = Mathf.PI * ((float)j / rings - 0.5f);
                return new Vector3(Mathf.Cos(th) * Mathf.Cos(ph), Mathf.Sin(ph), Mathf.Sin(th) * Mathf.Cos(ph));
            }
            Vector3 P(int i, int j) { Vector3 s = S(i, j); return center + rot * new Vector3(s.x * radii.x, s.y * radii.y, s.z * radii.z); }
            Vector3 N(int i, int j) { Vector3 s = S(i, j); return (rot * new Vector3(s.x / radii.x, s.y / radii.y, s.z / radii.z)).normalized; }
            Vector2 T(int i, int j) { return new Vector2((float)i / segments, (float)j / rings); }
            for (int i = 0; i < segments; i++)
                for (int j = 0; j < rings; j++)
                {
                    Vector3 p00 = P(i, j), p10 = P(i + 1, j), p11 = P(i + 1, j + 1), p01 = P(i, j + 1);
                    QuadN(mb, p00, p10, p11, p01, N(i, j), N(i + 1, j), N(i + 1, j + 1), N(i, j + 1),
                        T(i, j), T(i + 1, j), T(i + 1, j + 1), T(i, j + 1), (p00 + p10 + p11 + p01) * 0.25f - center);
                }
        }

        /// <summary>A child object showing <paramref name="mesh"/>; it casts shadows only when <paramref name="castShadows"/>.</summary>
        public static MeshRenderer Part(Transform parent, string name, Mesh mesh, Material material, bool castShadows = false)
        {
            Transform t = Child(parent, name);
            t.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = t.gameObject.AddComponent<MeshRenderer>();
            r.sharedMaterial = material;
            r.shadowCastingMode = castShadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            r.receiveShadows = true;
            return r;
        }

        /// <summary>An empty child at the parent's origin.</summary>
        public static Transform Child(Transform parent, string name)
        {
            return Child(parent, name, Vector3.zero, Quaternion.identity);
        }

        public static Transform Child(Transform parent, string name, Vector3 localPos, Quaternion localRot)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = localRot;
            return go.transform;
        }

        private static Vector3 Ring(Vector3 x, Vector3 y, float t)
        {
            float a = t * 2f * Mathf.PI;
            return x * Mathf.Cos(a) + y * Mathf.Sin(a);
        }

        private static Vector2 Disc(Vector3 e, Vector3 x, Vector3 y)
        {
            return new Vector2(0.5f + 0.5f * Vector3.Dot(e, x), 0.5f + 0.5f * Vector3.Dot(e, y));
        }
    }
}
