using System.Collections.Generic;
using Sledding.Gameplay;
using UnityEngine;

namespace Sledding.Track;

/// <summary>
/// Track decoration: poles that swing when a sled brushes them, and walls
/// and spinners whose moving part is driven from the network clock.
/// </summary>
public class SledProp : MonoBehaviour
{
    public enum Kind
    {
        Bale,
        Pole,
        Bumper,
        Wall,
        Spinner,
        Decor
    }

    public Kind m_kind;

    private Transform m_swing;
    private Vector3 m_tilt;
    private Vector3 m_tiltVel;

    private void Awake()
    {
        ZNetView nv = GetComponent<ZNetView>();
        if (nv == null || nv.GetZDO() == null)
            return;
        if (m_kind == Kind.Wall || m_kind == Kind.Spinner)
        {
            Transform mv =
                transform.Find(
                    (m_kind == Kind.Wall ? "sledprop_wall_model" : "sledprop_spinner_model") + "/mover");
            m_mover = mv != null ? mv.GetComponent<Rigidbody>() : null;
            Vector3 pos = transform.position;
            // The phase comes from the map position, so neighbouring walls and spinners move out
            // of step. For example, a prop at x=10, z=20 gives 1.37 + 1.42 = 2.79, which wraps to
            // 0.79.
            m_phase = Mathf.Repeat(pos.x * 0.137f + pos.z * 0.071f, 1f);
        }

        if (m_kind != Kind.Pole)
            return;
        Poles.Add(this);
        m_swing = transform.Find("sledprop_pole_model/swing") ??
                  transform.Find("swing");
    }

    // the moving parts move through fixed updates: the Rigidbody's
    // interpolation wants a Move per physics tick
    private Rigidbody m_mover;
    private float m_phase;

    private void FixedUpdate()
    {
        // Motion follows the shared network clock, so every client puts the mover in the same
        // place.
        if (!m_mover || !ZNet.instance)
            return;
        double t = NetClock.Seconds;
        if (m_kind == Kind.Wall)
        {
            // The wall slides ±4 m along its local x and takes 6 s for one full cycle.
            float x = (float)((t / RaceProps.WallPeriod + m_phase) % 1.0) * Mathf.PI * 2f;
            m_mover.MovePosition(
                transform.TransformPoint(new Vector3(Mathf.Sin(x) * 4f, 0f, 0f)));
        }
        else
        {
            // The spinner makes one full turn every 5 s.
            float deg = (float)((t / RaceProps.SpinnerPeriod + m_phase) % 1.0) * 360f;
            m_mover.MoveRotation(transform.rotation * Quaternion.Euler(0f, deg, 0f));
        }
    }

    internal Vector3 MoverLocal =>
        m_mover ? transform.InverseTransformPoint(m_mover.position) : Vector3.zero;

    internal float MoverYaw =>
        m_mover ? (Quaternion.Inverse(transform.rotation) * m_mover.rotation).eulerAngles.y
        : 0f;

    private void OnDestroy() => Poles.Remove(this);

    /// <summary>A sled went through: the pole leans away, then straightens.</summary>
    public void Brush(Vector3 v)
    {
        // local direction of travel, turned into a tilt away from it
        Vector3 u = transform.InverseTransformDirection(v);
        // Turning the travel direction this way makes the pole lean away from the sled.
        m_tiltVel += new Vector3(u.z, 0f, -u.x) * 9f;
    }

    private void Update()
    {
        if (m_swing == null)
            return;
        // This is a damped spring with stiffness 60 and damping 6, which brings the tilt back to
        // upright within about a second.
        m_tiltVel += (-m_tilt * 60f - m_tiltVel * 6f) * Time.deltaTime;
        m_tilt += m_tiltVel * Time.deltaTime;
        // The lean never exceeds 55 degrees, however many sleds brush the pole.
        m_tilt = Vector3.ClampMagnitude(m_tilt, 55f);
        m_swing.localRotation = Quaternion.Euler(m_tilt);
    }

    public static readonly List<SledProp> Poles = new();
}
