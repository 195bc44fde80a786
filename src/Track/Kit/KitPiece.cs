/*
 * Runs one modular sled-track piece: a floor (plain or straw) or a side part (bank, lip, wall,
 * divider) standing on a floor's edge. Awake reads the placement parameters from the ZDO, and
 * OnPlaced applies the pending ones. Both pass them to Set, which saves them when this peer owns
 * the object, clears the caches, rebuilds the meshes and makes nearby pieces rebuild. Every
 * networked piece joins the static Built list, and that list is the only link between pieces: a
 * side part finds its host floor, the parts below it and its continuations by comparing paths and
 * edge positions. Floors expose a TrackSpec and centre-line samples carrying wall heights; side
 * parts return their host floor's samples.
 */
using System.Collections.Generic;
using System.Linq;
using Sledding.Core;
using UnityEngine;

namespace Sledding.Track.Kit
{
    /// <summary>
    /// Floor and Straw count as floors (IsFloor); the other kinds are side parts, and most side
    /// lookups treat Divider apart from the rest.
    /// </summary>
    public enum KitKind { Floor, Bank, Lip, Wall, Divider, Straw }

    public class KitPiece : MonoBehaviour, IPlaced
    {
        /// <summary>
        /// ZDO keys under which Set stores the placement parameters and from which Awake reads them
        /// back.
        /// </summary>
        public const string KeyShape = "kit_shape";
        public const string KeyA0 = "kit_a0";
        public const string KeyU0 = "kit_u0";
        public const string KeySide = "kit_side";
        public const string KeyLevel = "kit_lvl";
        public const string KeyDu = "kit_du";

        public KitKind m_kind;
        public string m_shape = "straight";
        public float m_width = 2f, m_angle = 90f;
        public float m_taperL, m_taperR;
        public MeshFilter m_snow, m_wood;
        public MeshCollider m_collider, m_outer;
        ZNetView m_nview;
        SledTrack m_track;
        /// <summary>
        /// Key of the geometry last built; Rebuild returns early when the new key equals it.
        /// </summary>
        string m_built;
        /// <summary>
        /// True when there is no ZDO; such a piece never joins Built and never makes its neighbours
        /// rebuild.
        /// </summary>
        bool m_ghost;
        public KitShape Shape { get; private set; }
        public float A0 { get; private set; }
        public float U0 { get; private set; }
        /// <summary>
        /// Set stores this as -1 or 1 only.
        /// </summary>
        public int Side { get; private set; } = 1;
        public int Level { get; private set; }
        public float Du { get; private set; }

        /// <summary>
        /// Caches built on demand; Set clears both, and Neighbours clears the samples of pieces on
        /// the same path.
        /// </summary>
        TrackSpec m_spec;
        SledTrack.Sample[] m_samples;

        /// <summary>
        /// Every piece with a ZDO, added in Awake and removed in OnDestroy; all the cross-piece
        /// lookups scan it.
        /// </summary>
        public static readonly List<KitPiece> Built = new List<KitPiece>();
        /// <summary>
        /// Placement parameters recorded before a piece is placed; OnPlaced adopts them only while
        /// fresh and at the same spot.
        /// </summary>
        internal static Pending s_pending;

        internal struct Pending
        {
            public Vector3 Pos; public string Shape;
            public float A0, U0;
            public int Side, Level;
            public float Du;
            /// <summary>
            /// Time.time when the record was made; OnPlaced ignores it after 2 seconds.
            /// </summary>
            public float At;
        }

        public bool IsFloor => m_kind == KitKind.Floor || m_kind == KitKind.Straw;
        public bool IsSide => !IsFloor;

        /// <summary>
        /// Adopts the pending record only for a networked piece, within 2 seconds of the record and
        /// within 0.1 m of its position (squared 0.01); an unknown shape name keeps the current
        /// shape, and save=true writes the values to the ZDO.
        /// </summary>
        public void OnPlaced()
        {
            if (m_nview == null || m_nview.GetZDO() == null) return;
            if (Time.time - s_pending.At > 2f) return;
            if ((s_pending.Pos - transform.position).sqrMagnitude > 0.01f) return;
            Set(KitShape.Find(s_pending.Shape) ?? Shape, s_pending.A0, s_pending.U0,
                s_pending.Side, s_pending.Level, true, s_pending.Du);
        }

        void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_track = GetComponent<SledTrack>();
            m_ghost = m_nview == null || m_nview.GetZDO() == null;
            if (m_track != null) m_track.m_kit = this;
            ZDO z = m_ghost ? null : m_nview.GetZDO();
            KitShape shape = KitShape.Find(z != null ? z.GetString(KeyShape, m_shape) : m_shape) ?? KitShape.Find("straight");
            float a0 = z != null ? z.GetFloat(KeyA0) : 0f;
            // A floor defaults to U0 = -width/2 so it straddles its pivot: width 2 gives edges at
            // u = -1 and u = 1.
            float u0 = z != null ? z.GetFloat(KeyU0, IsFloor ? -m_width * 0.5f : 0f)
                : (IsFloor ? -m_width * 0.5f : 0f);
            int side = z != null ? z.GetInt(KeySide, 1) : 1;
            int lvl = z != null ? z.GetInt(KeyLevel) : 0;
            float du = z != null ? z.GetFloat(KeyDu) : 0f;
            // Joined before Set, so the neighbours it rebuilds see this piece.
            if (!m_ghost) Built.Add(this);
            // save=false, since these values were just read from the ZDO.
            Set(shape, a0, u0, side, lvl, false, du);
        }

        void OnDestroy()
        {
            if (m_ghost) return;
            Built.Remove(this);
            // Runs after removal, so the neighbours rebuild without this piece.
            Neighbours();
        }

        /// <summary>
        /// A0 is wrapped, Side is normalised to -1 or 1, and Du is forced to 0 for floors. The ZDO
        /// is written only when save is set and this peer owns it.
        /// </summary>
        public void Set(KitShape shape, float a0, float u0, int side, int level, bool save, float du = 0f)
        {
            Shape = shape ?? KitShape.Find("straight");
            A0 = (float)KitShape.Wrap(a0);
            U0 = u0; Side = side < 0 ? -1 : 1; Level = level; Du = IsFloor ? 0f : du;
            if (save && m_nview != null && m_nview.GetZDO() != null && m_nview.IsOwner())
            {
                ZDO z = m_nview.GetZDO();
                z.Set(KeyShape, Shape.Id); z.Set(KeyA0, A0); z.Set(KeyU0, U0);
                z.Set(KeySide, Side); z.Set(KeyLevel, Level); z.Set(KeyDu, Du);
            }
            m_spec = null; m_samples = null; Rebuild();
            if (!m_ghost) Neighbours();
        }

        internal void Rebuild()
        {
            KitModel.Meshes m;
            string key;
            if (IsFloor)
            {
                // The key holds the inputs the floor mesh is built from; an unchanged key leaves
                // the meshes as they are.
                key = Shape.Id + "|" + A0 + "|" + U0 + "|" + m_width;
                if (key == m_built) return;
                m = KitModel.Floor(Shape, A0, U0, m_width, m_taperL, m_taperR);
            }
            else
            {
                // A side part's shape depends on other pieces (its base height from the parts
                // below and the ramp start at each end), so these go into the key and a
                // neighbour's change yields a new mesh.
                Vector2 baseAt = BaseAt();
                Vector2? from = RampFoot(0), to = RampFoot(1);
                key = Shape.Id + "|" + A0 + "|" + U0 + "|" + Du + "|" + Side + "|" + baseAt + "|" + from + "|" + to;
                if (key == m_built) return;
                m = KitModel.Side(Shape, A0, U0, Side, m_kind, m_angle, baseAt, Du, from, to);
                if (m_outer != null) { m_outer.sharedMesh = null; m_outer.sharedMesh = m.Outer; }
            }
            if (m_snow != null) m_snow.sharedMesh = m.Snow;
            if (m_wood != null) m_wood.sharedMesh = m.Wood;
            if (m_collider != null) { m_collider.sharedMesh = null; m_collider.sharedMesh = m.Collider; }
            m_built = key;
            // Only floors carry snap points, placed after their mesh.
            if (IsFloor) SnapPoints();
        }

        // a socket at each end on each edge, at the floor and just below it
        void SnapPoints()
        {
            // Eight positions: two ends times two edges, each at the floor surface and 0.16 below
            // it.
            List<Vector3> want = new List<Vector3>();
            foreach (float s in new[] { 0f, 1f })
                foreach (int side in new[] { -1, 1 })
                {
                    float u = EdgeU(side, s);
                    want.Add(Local(s, u, -0.16f));
                    want.Add(Local(s, u, 0f));
                }
            int used = 0;
            // Existing children tagged snappoint are reused in order; any beyond the eighth keep
            // their positions.
            foreach (Transform ch in transform)
                if (ch.CompareTag("snappoint"))
                {
                    if (used < want.Count) ch.localPosition = want[used];
                    used++;
                }
            // Creates whatever sockets are still missing, on this object's layer.
            for (; used < want.Count; used++)
            {
                GameObject go = new GameObject("_snappoint") { tag = "snappoint", layer = gameObject.layer };
                go.transform.SetParent(transform, false);
                go.transform.localPosition = want[used];
            }
        }

        /// <summary>
        /// Same Shape, start angle within 0.5, pivots within 0.02 m (squared 0.0004) and yaw within
        /// 0.5 degrees, so both pieces share one local frame.
        /// </summary>
        public bool SamePath(KitPiece o) => o != null && o.Shape == Shape
            && Mathf.Abs(o.A0 - A0) < .5f
            && (o.transform.position - transform.position).sqrMagnitude < 0.0004f
            && Mathf.Abs(Mathf.DeltaAngle(o.transform.eulerAngles.y, transform.eulerAngles.y)) < .5f;

        /// <summary>
        /// Right edge sits at U0 + width and drifts by taperR along s; left edge at U0 drifts by
        /// taperL. With U0 = -1, width 2, taperR 0.5, taperL 0: right edge 1 at s=0 and 1.5 at s=1,
        /// so WidthAt(1) = 2.5.
        /// </summary>
        public float EdgeU(int side, float s) => side >= 0 ? U0 + m_width + m_taperR * s : U0 + m_taperL * s;
        /// <summary>
        /// The drift a side part needs to follow that edge, matched against its Du in OnEdge.
        /// </summary>
        public float EdgeDu(int side) => side >= 0 ? m_taperR : m_taperL;
        public float WidthAt(float s) => EdgeU(1, s) - EdgeU(-1, s);

        // whether p stands on this floor's edge on the given side
        bool OnEdge(KitPiece p, int side)
            => Mathf.Abs(p.U0 - EdgeU(side, 0f)) < .02f && Mathf.Abs(p.Du - EdgeDu(side)) < .02f;

        /// <summary>
        /// Side parts other than dividers on that edge of the same path, lowest level first.
        /// </summary>
        public IEnumerable<KitPiece> SidesOn(int side) => Built
            .Where(p => p != null && p.IsSide && p.m_kind != KitKind.Divider && p.Side == side
                && OnEdge(p, side) && SamePath(p))
            .OrderBy(p => p.Level);

        // the dividers standing on the given edge of this floor
        public IEnumerable<KitPiece> DividersAt(int side) => Built
            .Where(p => p != null && p.m_kind == KitKind.Divider && OnEdge(p, side) && SamePath(p));

        // the floor this part is riding: its own side, or a divider laid over it
        public KitPiece Host()
        {
            // The first matching floor in Built order wins.
            foreach (KitPiece f in Built)
            {
                if (f == null || !f.IsFloor || !SamePath(f)) continue;
                if (f.OnEdge(this, Side)) return f;
                // A divider matches either edge of a floor, whatever its own Side.
                if (m_kind == KitKind.Divider && (f.OnEdge(this, -1) || f.OnEdge(this, 1))) return f;
            }
            return null;
        }

        /// <summary>
        /// Finds the floor whose strip is nearest to a world point. The point's position along the
        /// path is taken from the nearest of 17 samples on the u=0 line, and the across offset from
        /// a projection. SamePath makes every candidate share this frame.
        /// </summary>
        public KitPiece PlateAt(Vector3 world)
        {
            Vector3 l = transform.InverseTransformPoint(world);
            float s = 0.5f, best = float.MaxValue;
            for (int i = 0; i <= 16; i++)
            {
                float t = i / 16f;
                float d = (Local(t, 0, 0) - l).sqrMagnitude;
                if (d < best) { best = d; s = t; }
            }
            Vector3 p = Local(s, 0, 0);
            Vector3 across = Local(s, 1, 0) - p;
            float u = Vector3.Dot(l - p, across);
            KitPiece pick = null;
            float err = float.MaxValue;
            foreach (KitPiece f in Built)
            {
                if (f == null || !f.IsFloor || !SamePath(f)) continue;
                float lo = f.EdgeU(-1, s), hi = f.EdgeU(1, s);
                // Distance outside the candidate's [lo, hi] strip, zero when inside; ties keep the
                // earlier floor, and no same-path floor gives null.
                float e = u < lo ? lo - u : u > hi ? u - hi : 0f;
                if (e < err) { err = e; pick = f; }
            }
            return pick;
        }

        // a point of this side's profile, in world space
        Vector3 SideWorld(float s, Vector2 q)
            => World(s, U0 + Du * s + Side * q.x, q.y);

        // another side part of the same kind meets this one at this end
        bool SideContinues(float s, Vector2 baseAt)
        {
            Vector2 top = KitModel.Top(m_kind, m_angle, baseAt);
            Vector3 b0 = SideWorld(s, baseAt), b1 = SideWorld(s, top);
            foreach (KitPiece o in Built)
            {
                // Only parts of the same divider-ness within 12 m (squared 144) are compared.
                if (o == null || o == this || !o.IsSide || (o.m_kind == KitKind.Divider) != (m_kind == KitKind.Divider)) continue;
                if ((o.transform.position - transform.position).sqrMagnitude > 144f) continue;
                Vector2 bo = o.BaseAt(), to = KitModel.Top(o.m_kind, o.m_angle, bo);
                foreach (float os in new[] { 0f, 1f })
                    if ((o.SideWorld(os, bo) - b0).sqrMagnitude < .0064f
                        && (o.SideWorld(os, to) - b1).sqrMagnitude < .0064f) return true;
            }
            return false;
        }

        // where the ramp at this end starts: taken from the part below, else this
        // part's own base when no other side continues it here
        Vector2? RampFoot(float s)
        {
            // Recurses down through lower levels, taking the first ramp start found below; null
            // means another part continues here, so there is no ramp at this end.
            Vector2 my = BaseAt();
            KitPiece below = Below(my);
            Vector2? under = below != null ? below.RampFoot(s) : null;
            if (under.HasValue) return under;
            return SideContinues(s, my) ? (Vector2?)null : my;
        }

        KitPiece Below(Vector2 baseAt)
        {
            // Ground-level parts have nothing below them, which ends the recursion in RampFoot and
            // BaseAt.
            if (Level == 0) return null;
            foreach (KitPiece o in Built)
            {
                if (o == null || o == this || !o.IsSide || o.m_kind == KitKind.Divider || o.Side != Side
                    || o.Level >= Level || Mathf.Abs(o.U0 - U0) > .02f || Mathf.Abs(o.Du - Du) > .02f || !SamePath(o)) continue;
                // The part below is one whose top meets this base within 0.02 m.
                if ((KitModel.Top(o.m_kind, o.m_angle, o.BaseAt()) - baseAt).sqrMagnitude < .0004f) return o;
            }
            return null;
        }

        // the top of the highest part of this edge below this one: where this part climbs from
        Vector2 BaseAt()
        {
            Vector2 rise = Vector2.zero;
            // Level 0 stands on the floor itself; higher levels climb from the tallest lower part
            // on the same edge, each found through its own BaseAt.
            if (Level == 0) return rise;
            foreach (KitPiece o in Built)
            {
                if (o == null || o == this || !o.IsSide || o.m_kind == KitKind.Divider || o.Side != Side
                    || o.Level >= Level || Mathf.Abs(o.U0 - U0) > .02f || Mathf.Abs(o.Du - Du) > .02f || !SamePath(o)) continue;
                Vector2 top = KitModel.Top(o.m_kind, o.m_angle, o.BaseAt());
                if (top.y > rise.y) rise = top;
            }
            return rise;
        }

        public Vector2 EdgeTop(int side)
        {
            Vector2 rise = Vector2.zero;
            foreach (KitPiece w in SidesOn(side))
            {
                Vector2 top = KitModel.Top(w.m_kind, w.m_angle, w.BaseAt());
                if (top.y > rise.y) rise = top;
            }
            foreach (KitPiece d in DividersAt(side))
                if (.6f > rise.y) rise = new Vector2(0f, .6f);
            return rise;
        }

        void Neighbours()
        {
            // Same-path pieces drop their cached samples; side parts on the same path or within 12
            // m rebuild, since their bases and ramps depend on this piece.
            foreach (KitPiece o in Built.ToArray())
            {
                if (o == null || o == this) continue;
                bool same = SamePath(o);
                if (same) o.m_samples = null;
                if (o.IsSide && (same || (o.transform.position - transform.position).sqrMagnitude < 144f)) o.Rebuild();
            }
            m_samples = null;
        }

        public TrackSpec Spec
        {
            get
            {
                if (m_spec != null) return m_spec;
                // Straw gives a brake segment, a turning shape a curve, anything else a straight;
                // the slopes are the negated start angle and end angle (A0 plus Bend).
                TrackKind kind = m_kind == KitKind.Straw ? TrackKind.Brake
                    : Shape.Turn != 0 ? TrackKind.Curve : TrackKind.Straight;
                m_spec = new TrackSpec
                {
                    Id = "kit:" + m_kind + ":" + Shape.Id + ":" + A0 + ":" + U0 + ":" + m_width,
                    Kind = kind, Slope0 = -A0, Slope1 = -(A0 + (float)Shape.Bend), Turn = (float)Shape.Turn,
                    Run = 4f, In = Gauge.Single, Out = Gauge.Single
                };
                return m_spec;
            }
        }

        // sampled at the middle of the floor, so the line, the snow and the walls
        // agree about which part is where
        public SledTrack.Sample[] Samples
        {
            get
            {
                if (IsSide)
                {
                    // Side parts report their host floor's samples, or null without a host.
                    KitPiece f = Host();
                    return f == null ? null : f.Samples;
                }
                if (m_samples != null) return m_samples;
                // the wall tops on each edge, and whether a divider stands there
                Vector2 L = EdgeTop(-1), R = EdgeTop(1);
                bool segL = DividersAt(-1).Any();
                bool segR = DividersAt(1).Any();
                // At least 8 steps, giving n+1 samples from s=0 to s=1.
                int n = Mathf.Max(8, KitModel.Steps(Shape));
                SledTrack.Sample[] s = new SledTrack.Sample[n + 1];
                for (int i = 0; i <= n; i++)
                {
                    float v = (float)i / n, half = Mathf.Max(.05f, WidthAt(v) * .5f);
                    // the middle of the floor at this step
                    float center = EdgeU(-1, v) + WidthAt(v) * .5f;
                    KitFrame F = Shape.FrameAt(A0, v);
                    KitVec mid = F.At(center, 0);
                    s[i] = new SledTrack.Sample
                    {
                        P = new Vector3((float)mid.X, (float)mid.Y, (float)mid.Z),
                        F = new Vector3((float)F.F.X, (float)F.F.Y, (float)F.F.Z),
                        R = new Vector3((float)F.R.X, (float)F.R.Y, (float)F.R.Z),
                        N = new Vector3((float)F.U.X, (float)F.U.Y, (float)F.U.Z),
                        HalfLeft = segL ? half - .25f : L.y > 0 ? half + L.x : 99f,
                        HalfRight = segR ? half - .25f : R.y > 0 ? half + R.x : 99f,
                        WallLeft = L.y, WallRight = R.y
                    };
                }
                m_samples = s;
                return s;
            }
        }

        // in this shape's local frame: s along the path, u across, v up
        public Vector3 Local(float s, float u, float v)
        {
            // The frame at s for a path starting at angle A0.
            KitFrame F = Shape.FrameAt(A0, s);
            KitVec p = F.At(u, v);
            return new Vector3((float)p.X, (float)p.Y, (float)p.Z);
        }

        public Vector3 World(float s, float u, float v) => transform.TransformPoint(Local(s, u, v));

        // a1 is the angle the path has at its end, wrapped
        public void EndPose(out Vector3 pos, out Quaternion rot, out float a1)
        {
            KitVec end;
            double h, endA;
            Shape.End(A0, out end, out h, out endA);
            Vector3 e = new Vector3((float)end.X, (float)end.Y, (float)end.Z);
            pos = transform.TransformPoint(e);
            // The end heading h is added as a yaw on top of this piece's rotation.
            rot = transform.rotation * Quaternion.Euler(0, (float)h, 0);
            a1 = (float)KitShape.Wrap(endA);
        }

        public Surface Surface => m_kind == KitKind.Straw ? Surface.Straw : Surface.Run;

        /// <summary>
        /// A floor's midpoint is the centre of its strip halfway along; a side part uses its own
        /// U0.
        /// </summary>
        public Vector3 Middle => World(0.5f, IsFloor ? EdgeU(-1, .5f) + WidthAt(.5f) * .5f : U0, 0f);
    }
}
