// Stand-in for the Unity engine (UnityEngine): physics queries, colliders, layers, collisions (the plainest contact, no solver).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    /// <summary>
    /// Only Minimum here; Unity's enum also has Average, Multiply and Maximum.
    /// </summary>
    public enum PhysicsMaterialCombine { Minimum }

    public struct Ray
    {
        Vector3 m_o, m_d;
        public Ray(Vector3 origin, Vector3 direction) { m_o = origin; m_d = direction.normalized; }
        public Vector3 origin { get => m_o; set => m_o = value; }
        public Vector3 direction { get => m_d; set => m_d = value.normalized; }
        public Vector3 GetPoint(float distance) => m_o + m_d * distance;
        public override string ToString() => $"Origin: {m_o}, Dir: {m_d}";
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Vector3 barycentricCoordinate { get; set; }
        public int triangleIndex { get; set; }
        public Collider collider { get; set; }
    }

    /// <summary>
    /// No mask value is held and there are no int conversions, unlike Unity's LayerMask, which
    /// wraps an int and converts implicitly to and from it.
    /// </summary>
    public struct LayerMask
    {
        static readonly string[] s_names = new string[32];
        static LayerMask()
        {
            // The names come from a fixed table here; Unity reads them from the project's tags and
            // layers settings.
            string[] n = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle", "Default_small", "viewblock", "pathblock", "WaterVolume", "weapon", "blocker", "smoke", "skybox", "playerUI", "viewport" };
            Array.Copy(n, s_names, n.Length);
        }
        public static int NameToLayer(string layerName) => Array.IndexOf(s_names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] ?? "" : "";
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    public class PhysicsMaterial : Object
    {
        public float dynamicFriction = 0.6f, staticFriction = 0.6f, bounciness;
        /// <summary>
        /// Both default to Minimum here, the enum's only member, while Unity's default combine mode
        /// is Average.
        /// </summary>
        public PhysicsMaterialCombine frictionCombine, bounceCombine;
        public PhysicsMaterial(string name) { this.name = name; }
    }

    public struct ContactPoint
    {
        public ContactPoint(Vector3 point, Vector3 normal, Collider thisCollider, Collider otherCollider, float separation = 0f, Vector3 impulse = default)
        { this.point = point; this.normal = normal; this.thisCollider = thisCollider; this.otherCollider = otherCollider; this.separation = separation; this.impulse = impulse; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public Vector3 impulse { get; set; }
        public Collider thisCollider { get; set; }
        public Collider otherCollider { get; set; }
        public float separation { get; set; }
    }

    /// <summary>An impact as the engine reports it (Rigidbody's contact pass hands it to Engine.SendCollision).</summary>
    public class Collision
    {
        public Collider collider { get; set; }
        public Vector3 relativeVelocity { get; set; }
        public Vector3 impulse { get; set; }
        public ContactPoint[] contacts { get; set; } = Array.Empty<ContactPoint>();
        public int contactCount => contacts.Length;
        public ContactPoint GetContact(int index) => contacts[index];
    }

    public class Collider : Component
    {
        [NonSerialized] internal static readonly List<Collider> s_all = new();
        bool m_enabled = true;
        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public bool isTrigger;
        public PhysicsMaterial sharedMaterial;
        public Collider() { s_all.Add(this); }
        public Rigidbody attachedRigidbody => m_go?.GetComponentInParent<Rigidbody>(true);
        /// <summary>World-space axis-aligned bounds.</summary>
        public Bounds bounds => ComputeBounds();
        protected virtual Bounds ComputeBounds() => new Bounds(transform.position, Vector3.zero);
        public virtual bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) { hitInfo = default; return false; }
        /// <summary>The point of the collider nearest to position (position itself when inside).</summary>
        public virtual Vector3 ClosestPoint(Vector3 position) => position;
        internal bool Usable => !m_dead && m_enabled && m_go != null && m_go.activeInHierarchy;
        internal virtual bool OverlapSphere(Vector3 c, float r) => (ClosestPoint(c) - c).sqrMagnitude <= r * r;

        // ---- contact: a shape stands as sample spheres against another, which tells how deep a sphere reaches into it
        /// <summary>Spheres (centre, radius) that stand for this shape when it meets another.</summary>
        internal virtual void Samples(List<(Vector3 p, float r)> into) { }
        /// <summary>How deep the sphere (c, r), a step ago at <paramref name="from"/>, reaches into this shape; the normal points out of it.</summary>
        protected internal virtual bool Penetration(Vector3 c, float r, Vector3 from, out Vector3 normal, out float depth) { normal = Vector3.up; depth = 0f; return false; }
        // A sphere against the round shape about the segment a-b (a sphere, a capsule).
        internal static bool Round(Vector3 a, Vector3 b, float radius, Vector3 c, float r, Vector3 from, out Vector3 normal, out float depth)
        {
            var s = ClosestOnSegment(a, b, c); var d = c - s; float l = d.magnitude;
            normal = l > 1e-6f ? d / l : (from - s).sqrMagnitude > 1e-12f ? (from - s).normalized : Vector3.up;
            depth = radius + r - l;
            return depth > 0f;
        }

        // helpers for the shapes
        internal static Bounds BoxBounds(Transform t, Vector3 center, Vector3 size)
        {
            var h = size * 0.5f; Vector3 mn = Vector3.one * float.MaxValue, mx = -mn;
            for (int i = 0; i < 8; i++)
            {
                var p = t.TransformPoint(center + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z));
                mn = Vector3.Min(mn, p); mx = Vector3.Max(mx, p);
            }
            var b = new Bounds(); b.SetMinMax(mn, mx); return b;
        }
        // Slab test of a (local) ray against an axis-aligned box; t of entry, axis and side of the face.
        internal static bool RayBox(Vector3 o, Vector3 d, Vector3 mn, Vector3 mx, out float tNear, out int axis, out float tFar)
        {
            tNear = float.NegativeInfinity; tFar = float.PositiveInfinity; axis = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f) { if (o[i] < mn[i] || o[i] > mx[i]) return false; continue; }
                float t1 = (mn[i] - o[i]) / d[i], t2 = (mx[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tNear) { tNear = t1; axis = i; }
                if (t2 < tFar) tFar = t2;
                if (tNear > tFar) return false;
            }
            return tFar >= 0;
        }
        internal static float MaxAbs(Vector3 v) => Math.Max(Math.Abs(v.x), Math.Max(Math.Abs(v.y), Math.Abs(v.z)));
        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a; float l = ab.sqrMagnitude;
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }
        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            var oc = o - c; float b = Vector3.Dot(oc, d), cc = oc.sqrMagnitude - r * r, h = b * b - cc;
            t = -b - (float)Math.Sqrt(Math.Max(h, 0));
            return h >= 0 && cc > 0 && t >= 0;
        }
        internal bool Finish(Ray ray, Vector3 normal, float t, float max, out RaycastHit hit)
        {
            hit = default;
            if (t < 0 || t > max) return false;
            hit = new RaycastHit { point = ray.GetPoint(t), normal = normal.normalized, distance = t, collider = this };
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        protected override Bounds ComputeBounds() => BoxBounds(transform, center, size);
        public override bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default; var t = transform; var h = size * 0.5f;
            Vector3 o = t.InverseTransformPoint(ray.origin), d = t.InverseTransformVector(ray.direction);
            if (!RayBox(o, d, center - h, center + h, out float tn, out int ax, out _) || tn < 0) return false;
            var n = Vector3.zero; n[ax] = d[ax] > 0 ? -1f : 1f;
            var s = t.lossyScale;
            return Finish(ray, t.rotation * new Vector3(n.x / s.x, n.y / s.y, n.z / s.z), tn, maxDistance, out hit);
        }
        public override Vector3 ClosestPoint(Vector3 p)
        {
            var t = transform; var h = size * 0.5f;
            return t.TransformPoint(Vector3.Max(center - h, Vector3.Min(center + h, t.InverseTransformPoint(p))));
        }
        // the corners, the middles of the edges and of the faces
        internal override void Samples(List<(Vector3 p, float r)> into)
        {
            var t = transform; var h = size * 0.5f;
            for (int x = -1; x <= 1; x++) for (int y = -1; y <= 1; y++) for (int z = -1; z <= 1; z++)
                    if (x != 0 || y != 0 || z != 0) into.Add((t.TransformPoint(center + new Vector3(x * h.x, y * h.y, z * h.z)), 0f));
        }
        protected internal override bool Penetration(Vector3 c, float r, Vector3 from, out Vector3 normal, out float depth)
        {
            var t = transform; var h = size * 0.5f; Vector3 mn = center - h, mx = center + h, l = t.InverseTransformPoint(c);
            var q = Vector3.Max(mn, Vector3.Min(mx, l));
            if ((q - l).sqrMagnitude > 0f)
            {
                var d = c - t.TransformPoint(q); float dl = d.magnitude;
                normal = dl > 1e-6f ? d / dl : Vector3.up; depth = r - dl;
                return depth > 0f;
            }
            // inside: out through the face it came in by this step, else the nearest face
            var s = t.lossyScale; int ax = 0; float sign = 1f, best = float.MaxValue;
            var f = t.InverseTransformPoint(from);
            if (RayBox(f, l - f, mn, mx, out float tn, out int entry, out _) && tn >= 0f)
            {
                ax = entry; sign = l[ax] - f[ax] > 0f ? -1f : 1f;
                best = (sign < 0f ? l[ax] - mn[ax] : mx[ax] - l[ax]) * Math.Abs(s[ax]);
            }
            else
                for (int i = 0; i < 3; i++)
                {
                    float lo = (l[i] - mn[i]) * Math.Abs(s[i]), hi = (mx[i] - l[i]) * Math.Abs(s[i]);
                    if (lo < best) { best = lo; ax = i; sign = -1f; }
                    if (hi < best) { best = hi; ax = i; sign = 1f; }
                }
            var n = Vector3.zero; n[ax] = sign;
            normal = t.rotation * n; depth = best + r;
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal float WorldRadius => radius * MaxAbs(transform.lossyScale);
        protected override Bounds ComputeBounds() => new Bounds(transform.TransformPoint(center), Vector3.one * 2f * WorldRadius);
        public override bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default; var c = transform.TransformPoint(center);
            return RaySphere(ray.origin, ray.direction, c, WorldRadius, out float tt) && Finish(ray, ray.GetPoint(tt) - c, tt, maxDistance, out hit);
        }
        public override Vector3 ClosestPoint(Vector3 p)
        {
            var c = transform.TransformPoint(center); float r = WorldRadius;
            return (p - c).sqrMagnitude <= r * r ? p : c + (p - c).normalized * r;
        }
        internal override void Samples(List<(Vector3 p, float r)> into) => into.Add((transform.TransformPoint(center), WorldRadius));
        protected internal override bool Penetration(Vector3 c, float r, Vector3 from, out Vector3 normal, out float depth)
        {
            var o = transform.TransformPoint(center);
            return Round(o, o, WorldRadius, c, r, from, out normal, out depth);
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
        // World segment ends and radius.
        internal void World(out Vector3 a, out Vector3 b, out float r)
        {
            var t = transform; var s = t.lossyScale; var ax = Vector3.zero; ax[direction] = 1f;
            float sa = Math.Abs(s[direction]), sr = 0f;
            for (int i = 0; i < 3; i++) if (i != direction) sr = Math.Max(sr, Math.Abs(s[i]));
            r = radius * sr;
            float half = Math.Max(0f, height * sa * 0.5f - r);
            var c = t.TransformPoint(center); var w = t.rotation * ax;
            a = c - w * half; b = c + w * half;
        }
        protected override Bounds ComputeBounds()
        {
            World(out var a, out var b, out float r);
            var bb = new Bounds(); bb.SetMinMax(Vector3.Min(a, b) - Vector3.one * r, Vector3.Max(a, b) + Vector3.one * r); return bb;
        }
        public override bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default; World(out var a, out var b, out float r);
            Vector3 o = ray.origin, d = ray.direction;
            if ((ClosestOnSegment(a, b, o) - o).sqrMagnitude <= r * r) return false;
            float best = float.PositiveInfinity;
            if (RaySphere(o, d, a, r, out float t1)) best = t1;
            if (RaySphere(o, d, b, r, out float t2)) best = Math.Min(best, t2);
            // cylinder body
            var ba = b - a; var oa = o - a; float baba = ba.sqrMagnitude, bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa);
            float qa = baba - bard * bard, qb = baba * Vector3.Dot(d, oa) - baoa * bard, qc = baba * oa.sqrMagnitude - baoa * baoa - r * r * baba, h = qb * qb - qa * qc;
            if (qa > 1e-9f && h >= 0)
            {
                float t = (-qb - (float)Math.Sqrt(h)) / qa, y = baoa + t * bard;
                if (t >= 0 && y > 0 && y < baba) best = Math.Min(best, t);
            }
            if (float.IsInfinity(best)) return false;
            var p = ray.GetPoint(best);
            return Finish(ray, p - ClosestOnSegment(a, b, p), best, maxDistance, out hit);
        }
        public override Vector3 ClosestPoint(Vector3 p)
        {
            World(out var a, out var b, out float r);
            var s = ClosestOnSegment(a, b, p);
            return (p - s).sqrMagnitude <= r * r ? p : s + (p - s).normalized * r;
        }
        // the ends, the quarters and the middle
        internal override void Samples(List<(Vector3 p, float r)> into)
        {
            World(out var a, out var b, out float r);
            for (int i = 0; i <= 4; i++) into.Add((Vector3.Lerp(a, b, i * 0.25f), r));
        }
        protected internal override bool Penetration(Vector3 c, float r, Vector3 from, out Vector3 normal, out float depth)
        {
            World(out var a, out var b, out float radius);
            return Round(a, b, radius, c, r, from, out normal, out depth);
        }
    }

    public class MeshCollider : Collider
    {
        Mesh m_mesh;
        [NonSerialized] Vector3[] m_v;
        [NonSerialized] int[] m_tri;
        [NonSerialized] Vector3 m_min, m_max;
        [NonSerialized] Vector3[] m_tmin, m_tmax;
        /// <summary>
        /// Stored only: every query here uses the triangles as given, whereas Unity collides a
        /// convex mesh collider as the convex hull of its mesh.
        /// </summary>
        public bool convex;
        public Mesh sharedMesh { get => m_mesh; set { m_mesh = value; m_v = null; } }
        bool Load()
        {
            if (m_mesh == null) return false;
            if (m_v == null)
            {
                m_v = m_mesh.vertices ?? Array.Empty<Vector3>(); m_tri = m_mesh.triangles ?? Array.Empty<int>();
                m_min = Vector3.one * float.MaxValue; m_max = -m_min;
                foreach (var v in m_v) { m_min = Vector3.Min(m_min, v); m_max = Vector3.Max(m_max, v); }
                m_tmin = new Vector3[m_tri.Length / 3]; m_tmax = new Vector3[m_tri.Length / 3];
                for (int i = 0; i + 2 < m_tri.Length; i += 3)
                {
                    Vector3 a = m_v[m_tri[i]], b = m_v[m_tri[i + 1]], c = m_v[m_tri[i + 2]];
                    m_tmin[i / 3] = Vector3.Min(a, Vector3.Min(b, c)); m_tmax[i / 3] = Vector3.Max(a, Vector3.Max(b, c));
                }
            }
            return m_tri.Length >= 3;
        }
        protected override Bounds ComputeBounds() => Load() ? BoxBounds(transform, (m_min + m_max) * 0.5f, m_max - m_min) : new Bounds(transform.position, Vector3.zero);
        public override bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            if (!Load()) return false;
            var t = transform;
            Vector3 o = t.InverseTransformPoint(ray.origin), d = t.InverseTransformVector(ray.direction);
            if (!RayBox(o, d, m_min - Vector3.one * 1e-4f, m_max + Vector3.one * 1e-4f, out float bn, out _, out _) || bn > maxDistance) return false;
            float best = maxDistance; int bi = -1; float bu = 0, bv = 0;
            bool both = Physics.queriesHitBackfaces;
            for (int i = 0; i + 2 < m_tri.Length; i += 3)
            {
                Vector3 v0 = m_v[m_tri[i]], e1 = m_v[m_tri[i + 1]] - v0, e2 = m_v[m_tri[i + 2]] - v0;
                var pv = Vector3.Cross(d, e2); float det = Vector3.Dot(e1, pv);
                // det > 0: the ray meets the face from its front (clockwise) side
                if (det < 1e-12f && (!both || det > -1e-12f)) continue;
                float inv = 1f / det; var tv = o - v0;
                float u = Vector3.Dot(tv, pv) * inv; if (u < 0 || u > 1) continue;
                var qv = Vector3.Cross(tv, e1); float v = Vector3.Dot(d, qv) * inv; if (v < 0 || u + v > 1) continue;
                float tt = Vector3.Dot(e2, qv) * inv;
                if (tt >= 0 && tt <= best) { best = tt; bi = i; bu = u; bv = v; }
            }
            if (bi < 0) return false;
            Vector3 w0 = t.TransformPoint(m_v[m_tri[bi]]), w1 = t.TransformPoint(m_v[m_tri[bi + 1]]), w2 = t.TransformPoint(m_v[m_tri[bi + 2]]);
            var n = Vector3.Cross(w1 - w0, w2 - w0);
            if (Vector3.Dot(n, ray.direction) > 0) n = -n;
            if (!Finish(ray, n, best, maxDistance, out hit)) return false;
            hit.triangleIndex = bi / 3;
            hit.barycentricCoordinate = new Vector3(1 - bu - bv, bu, bv);
            return true;
        }
        /// <summary>
        /// Searches every triangle whether or not convex is set; Unity's ClosestPoint supports a
        /// mesh collider only when it is convex.
        /// </summary>
        public override Vector3 ClosestPoint(Vector3 p)
        {
            if (!Load()) return p;
            var t = transform; Vector3 best = p; float bd = float.MaxValue;
            for (int i = 0; i + 2 < m_tri.Length; i += 3)
            {
                var q = ClosestOnTriangle(p, t.TransformPoint(m_v[m_tri[i]]), t.TransformPoint(m_v[m_tri[i + 1]]), t.TransformPoint(m_v[m_tri[i + 2]]));
                float dd = (q - p).sqrMagnitude; if (dd < bd) { bd = dd; best = q; }
            }
            return best;
        }
        internal override bool OverlapSphere(Vector3 c, float r)
        {
            if (!Load()) return false;
            var b = bounds; b.Expand(2f * r);
            if (c.x < b.min.x || c.y < b.min.y || c.z < b.min.z || c.x > b.max.x || c.y > b.max.y || c.z > b.max.z) return false;
            return (ClosestPoint(c) - c).sqrMagnitude <= r * r;
        }
        // The triangles as shells: a sphere in front within its radius (beyond a face's edge, round the edge), or right behind a face
        // by up to half a metre: out to the side it came from (a face it passed this step before any other), else to the front.
        protected internal override bool Penetration(Vector3 c, float r, Vector3 from, out Vector3 normal, out float depth)
        {
            normal = Vector3.up; depth = 0f;
            if (!Load()) return false;
            var t = transform; var s = t.lossyScale;
            float reach = r + 0.5f, lr = reach / Math.Max(1e-6f, Math.Min(Math.Abs(s.x), Math.Min(Math.Abs(s.y), Math.Abs(s.z))));
            var l = t.InverseTransformPoint(c);
            if (l.x < m_min.x - lr || l.y < m_min.y - lr || l.z < m_min.z - lr || l.x > m_max.x + lr || l.y > m_max.y + lr || l.z > m_max.z + lr) return false;
            float bd = float.MaxValue; bool bf = false, bx = false; Vector3 bq = c, bn = Vector3.up;
            for (int i = 0; i + 2 < m_tri.Length; i += 3)
            {
                Vector3 lo = m_tmin[i / 3], hi = m_tmax[i / 3];
                if (l.x < lo.x - lr || l.y < lo.y - lr || l.z < lo.z - lr || l.x > hi.x + lr || l.y > hi.y + lr || l.z > hi.z + lr) continue;
                Vector3 w0 = t.TransformPoint(m_v[m_tri[i]]), w1 = t.TransformPoint(m_v[m_tri[i + 1]]), w2 = t.TransformPoint(m_v[m_tri[i + 2]]);
                var n = Vector3.Cross(w1 - w0, w2 - w0);
                if (n.sqrMagnitude < 1e-12f) continue;
                n = n.normalized;
                var q = ClosestOnTriangle(c, w0, w1, w2); float dd = (c - q).sqrMagnitude, h = Vector3.Dot(c - q, n);
                // behind: under the face itself, not off past its edge
                bool front = h >= 0f || dd - h * h > 1e-6f, passed = !front && dd <= reach * reach && Vector3.Dot(from - q, n) >= -1e-3f;
                if (passed && !bx || passed == bx && (dd < bd - 1e-8f || dd < bd + 1e-8f && front && !bf)) { bd = dd; bf = front; bx = passed; bq = q; bn = n; }
            }
            if (bd > reach * reach) return false;
            float dist = (float)Math.Sqrt(bd);
            if (bf && dist >= r) return false;
            normal = bf && dist > 1e-6f ? (c - bq) / dist : bn; depth = bf ? r - dist : r + dist;
            return true;
        }
        static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0 && d2 <= 0) return a;
            var bp = p - b; float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0 && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
            var cp = p - c; float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0 && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / (d4 - d3 + d5 - d6));
            float den = 1f / (va + vb + vc);
            return a + ab * (vb * den) + ac * (vc * den);
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5, AllLayers = -1;
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers = true, queriesHitBackfaces;
        public static float sleepThreshold = 0.005f, defaultContactOffset = 0.01f, bounceThreshold = 2f, defaultMaxAngularSpeed = 7f;
        public static int defaultSolverIterations = 6, defaultSolverVelocityIterations = 1;
        static readonly HashSet<(int, int)> s_ignore = new();
        static readonly bool[,] s_ignoreLayer = new bool[32, 32];

        internal static void ResetState()
        {
            gravity = new Vector3(0f, -9.81f, 0f); queriesHitTriggers = true; queriesHitBackfaces = false;
            s_ignore.Clear(); Array.Clear(s_ignoreLayer);
        }

        static (int, int) Key(Collider a, Collider b) => a.m_id < b.m_id ? (a.m_id, b.m_id) : (b.m_id, a.m_id);
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 == null || collider2 == null) return;
            if (ignore) s_ignore.Add(Key(collider1, collider2)); else s_ignore.Remove(Key(collider1, collider2));
        }
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => collider1 != null && collider2 != null && s_ignore.Contains(Key(collider1, collider2));
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => s_ignoreLayer[layer1, layer2];
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true) => s_ignoreLayer[layer1, layer2] = s_ignoreLayer[layer2, layer1] = ignore;

        // The colliders a query sees.
        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            var all = Collider.s_all;
            for (int i = 0; i < all.Count; i++)
            {
                var c = all[i];
                if (c.m_dead) { all.RemoveAt(i--); continue; }
                if (c.Usable && (layerMask & (1 << c.m_go.layer)) != 0 && (triggers || !c.isTrigger)) yield return c;
            }
        }

        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q, bool all)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f) return hits;
            var ray = new Ray(origin, direction);
            Vector3 inv = new Vector3(1f / ray.direction.x, 1f / ray.direction.y, 1f / ray.direction.z);
            foreach (var c in Candidates(layerMask, q))
            {
                var b = c.bounds; b.Expand(0.002f);
                if (!Collider.RayBox(origin, ray.direction, b.min, b.max, out float tn, out _, out _) || tn > maxDistance) continue;
                if (c.Raycast(ray, out var h, maxDistance) && h.distance <= maxDistance)
                {
                    h.collider = c;
                    if (all || hits.Count == 0) hits.Add(h); else if (h.distance < hits[0].distance) hits[0] = h;
                }
            }
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction, false).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var h = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction, false);
            hitInfo = h.Count > 0 ? h[0] : default;
            return h.Count > 0;
        }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var r = new List<Collider>();
            foreach (var c in Candidates(layerMask, queryTriggerInteraction)) if (c.OverlapSphere(position, radius)) r.Add(c);
            return r.ToArray();
        }
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            foreach (var c in Candidates(layerMask, queryTriggerInteraction)) if (c.OverlapSphere(position, radius)) return true;
            return false;
        }
    }
}
