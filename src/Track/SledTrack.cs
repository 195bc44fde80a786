using System.Collections.Generic;
using Sledding.Core;
using UnityEngine;

namespace Sledding.Track;

/// <summary>
/// A piece of sledding run. Its shape follows a TrackSpec found by the
/// piece's spec id, or the kit piece it carries.
/// </summary>
public class SledTrack : MonoBehaviour
{
    public static readonly List<SledTrack> Built = new();

    public string m_specId;
    public Vector3 m_endPos;
    public float m_endYaw;
    public Vector3 m_mid;

    private TrackSpec _spec;
    [System.NonSerialized] public Kit.KitPiece m_kit;
    private const string KeyBed = "sr_bed";

    /// <summary>Index into the per-side arrays: 0 for a negative side, 1 otherwise.</summary>
    public static int SideIndex(int side) => side < 0 ? 0 : 1;

    /// <summary>Height of the wall on the given side at run fraction s.</summary>
    public float WallAt(int side, float s)
    {
        int i = SideIndex(side);
        // Kit pieces, sides without a wall and unknown specs have no wall height.
        if (m_kit != null || !m_wall[i] || Spec == null)
            return 0f;
        return 1.6f * TrackModel.WallLift(
            s * Spec.Run, Spec.Run, m_wallFullStart[i], m_wallFullEnd[i]);
    }

    public static SledTrack Of(Collider c) =>
        c != null ? c.GetComponentInParent<SledTrack>() : null;

    public int JointCount => m_jointPos.Length;

    public Pose Joint(int i) =>
        new(transform.TransformPoint(m_jointPos[i]),
            transform.rotation * Quaternion.Euler(0f, m_jointYaw[i], 0f));

    /// <summary>The turn this piece was laid as; a kit piece answers with its own.</summary>
    public TrackSpec Spec => m_kit != null ? m_kit.Spec : _spec ?? (_spec = TrackSpec.Find(m_specId));

    /// <summary>Becomes another shape where it stands.</summary>
    public void Become(string specId)
    {
        m_specId = specId;
        // The sample cache is keyed by spec id, so clearing the spec is enough to pick up the new
        // shape.
        _spec = null;
    }

    public Surface Surface
    {
        get
        {
            if (m_kit != null)
                return m_kit.Surface;
            return Spec == null ? Surface.Run : Spec.Surface;
        }
    }

    public struct Sample
    {
        public Vector3 P, F;

        public Vector3
            R; // across the floor, at right angles to F

        public Vector3 N; // straight up from the floor at this point

        // metres out to each outline edge
        public float HalfLeft, HalfRight;

        // bank height at each edge, and the profile's divider
        public float WallLeft, WallRight, Divider;
    }

    private void Awake()
    {
        ZNetView nv = GetComponent<ZNetView>();
        // Only networked instances are listed, so placement previews stay out of Built.
        if (nv != null && nv.GetZDO() != null)
            Built.Add(this);
    }

    private void OnDestroy() => Built.Remove(this);

    /// <summary>
    /// The owner presses a bed for the piece into the ground once, the
    /// first time the piece starts.
    /// </summary>
    private void Start()
    {
        ZNetView nv = GetComponent<ZNetView>();
        // Only the owner digs. The saved flag means a reload or another client never digs again.
        if ((m_kit != null && !m_kit.IsFloor) || nv == null || !nv.IsValid() ||
            !nv.IsOwner() || nv.GetZDO().GetBool(KeyBed, false))
            return;
        // The flag is set before digging, so a dig that is skipped here is never retried.
        nv.GetZDO().Set(KeyBed, true);
        TrackBed.Dig(this);
    }

    public Pose End =>
        new(transform.TransformPoint(m_endPos),
            transform.rotation * Quaternion.Euler(0f, m_endYaw, 0f));

    /// <summary>
    /// This is shared by every piece of the same spec. Kit pieces bypass it.
    /// </summary>
    private static readonly Dictionary<string, Sample[]> s_samples = new();

    /// <summary>
    /// Points along the run, at least two per metre, cached per spec.
    /// </summary>
    public Sample[] Samples
    {
        get
        {
            // a kit piece measures its own surface
            if (m_kit != null)
                return m_kit.Samples;
            if (Spec == null)
                return null;
            if (s_samples.TryGetValue(Spec.Id, out Sample[] cached))
                return cached;
            // There are two samples per metre, with at least 8 segments. For example, a 10 m run
            // gives 20 segments and 21 samples.
            int n = Mathf.Max(8, Mathf.CeilToInt(Spec.Run * 2f));
            // ends that differ get twice the density
            if (Spec.In != Spec.Out)
                n = Mathf.Max(8, Mathf.CeilToInt(Spec.Run * 4f));
            // There are n+1 entries, so both ends (s=0 and s=1) are sampled.
            cached = new Sample[n + 1];
            for (int j = 0; j <= n; j++)
            {
                float s = (float)j / n;
                Spec.PointAt(s, out float px, out float py, out float pz);
                float yaw = Spec.HeadingAt(s) * Mathf.Deg2Rad;
                TrackProfile prof = Spec.ProfileAt(s);
                // Yaw is measured from +z toward +x. R is F turned a quarter turn clockwise seen
                // from above. At yaw 0, F is +z and R is +x.
                Vector3 fwd = new(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
                // the floor normal leans with the slope as far as the spec's
                // squareness allows
                float slp = Spec.SlopeAt(s) * Mathf.Deg2Rad;
                Vector3 n1 = Vector3.up * Mathf.Cos(slp) + fwd * Mathf.Sin(slp);
                // A squareness of 0 keeps the normal straight up, and 1 gives the full lean.
                Vector3 nrm = Vector3.Slerp(Vector3.up, n1, TrackSpec.Squareness(Spec.SlopeAt(s)));
                cached[j] = new Sample
                {
                    P = new Vector3(px, py, pz) + nrm * prof.Lift,
                    F = fwd,
                    R = new Vector3(Mathf.Cos(yaw), 0f, -Mathf.Sin(yaw)),
                    N = nrm,
                    HalfLeft = prof.FloorHalf +
                               Mathf.Lerp(TrackSpec.BankWidth(prof.Left, prof.TopLeft), prof.ApronWidth,
                                   prof.ApronLeft),
                    HalfRight = prof.FloorHalf +
                                Mathf.Lerp(TrackSpec.BankWidth(prof.Right, prof.TopRight), prof.ApronWidth,
                                    prof.ApronRight),
                    WallLeft = Mathf.Lerp(prof.Left, 0f, prof.ApronLeft),
                    WallRight = Mathf.Lerp(prof.Right, 0f, prof.ApronRight),
                    Divider = prof.Divider
                };
            }

            s_samples[Spec.Id] = cached;
            return cached;
        }
    }

    // where this piece joins others, in local space
    public Vector3[] m_jointPos = new Vector3[0];

    public float[] m_jointYaw = new float[0];
    public int[] m_jointGauge = new int[0];
    public bool[] m_jointEnd = new bool[0];

    /// <summary>
    /// These arrays are indexed by SideIndex and are not serialized.
    /// </summary>
    [System.NonSerialized] public bool[] m_wall = new bool[2];
    [System.NonSerialized] public bool[] m_wallFullStart = new bool[2];
    [System.NonSerialized] public bool[] m_wallFullEnd = new bool[2];
}
