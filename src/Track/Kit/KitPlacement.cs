using System;
using System.Collections.Generic;
using System.Linq;
using Sledding.Core;
using UnityEngine;

namespace Sledding.Track.Kit;

/// <summary>
/// Snaps a floor being placed so it joins the floor you're looking at: ends meet ends, sides
/// meet sides, and the seams come out flush. Side pieces are snapped onto a floor's edge.
/// </summary>
internal static class KitPlacement
{
    private const float Reach = 3f;      // metres out from the point you're looking at
    private const float Tolerance = 12f; // degrees a floor's heading may stray from the yaw

    /// <summary>
    /// Set by <see cref="Near"/> when it turns the yaw to a joint: the number of 22.5°
    /// steps the yaw was turned to.
    /// </summary>
    internal static int? TurnTo;

    /// <summary>
    /// 22.5° — sixteen points around. The same detents the player turns the piece by.
    /// </summary>
    private const float StepDegrees = 22.5f;

    /// <summary>
    /// Snaps the ghost and keeps the pose it settled on as the pose the piece will be built with.
    /// <para>
    /// <paramref name="yaw"/>, when given, is the bearing the player has turned the piece to; a
    /// floor joint is only taken while its heading agrees with it.
    /// </para>
    /// </summary>
    public static bool Align(Transform ghost, KitPiece kit, bool free, Vector3? aim = null, float? yaw = null)
    {
        // Without an aim the ghost's own position is where the search for joints and edges starts.
        Vector3 point = aim ?? ghost.position;
        bool placed = kit.IsFloor ? AlignFloor(ghost, kit, point, free, yaw) : AlignSide(ghost, kit, point);
        // Written after aligning, so it holds the pose the snap settled on; At stamps when it was
        // taken.
        KitPiece.s_pending = new KitPiece.Pending
        {
            Pos = ghost.position,
            Shape = kit.Shape.Id,
            A0 = kit.A0,
            U0 = kit.U0,
            Side = kit.Side,
            Level = kit.Level,
            Du = kit.Du,
            At = Time.time,
        };
        return placed;
    }

    /// <summary>The bearing a floor's palette spin turns its centre line to, in degrees.</summary>
    internal static float? Heading(Quaternion rot, float a0)
    {
        float c = Mathf.Cos(a0 * Mathf.Deg2Rad);
        // When the spin is within about 17° of square to the line (|cos| < 0.3), there is no
        // heading to give.
        if (Mathf.Abs(c) < 0.3f)
        {
            return null;
        }

        // A spin past 90° runs the centre line backwards, so forward is flipped: a0 = 180 gives
        // the reverse of the piece's forward.
        Vector3 line = rot * Vector3.forward * Mathf.Sign(c);
        line.y = 0f;
        // Flattened to the ground plane; a line that is nearly vertical has no bearing.
        return line.sqrMagnitude < 0.01f ? null : (float?)(Mathf.Atan2(line.x, line.z) * Mathf.Rad2Deg);
    }

    /// <summary>Whether a floor's spin runs along <paramref name="yaw"/>, up to Tolerance.</summary>
    internal static bool Faces(Quaternion rot, float a0, float? yaw)
    {
        if (yaw == null)
        {
            return true;
        }

        float? heading = Heading(rot, a0);
        // No heading counts as agreeing. DeltaAngle wraps, so heading 350 against yaw 5 is 15°
        // apart and fails the 12° test.
        return heading == null || Mathf.Abs(Mathf.DeltaAngle(heading.Value, yaw.Value)) < Tolerance;
    }

    /// <summary>
    /// Turns the yaw to the detent nearest the heading of the joint that is nearest the aim.
    /// This happens once when that joint first becomes the nearest; while it stays the nearest,
    /// the yaw is left to the player.
    /// </summary>
    internal static float? Near(int plate, int edge, Quaternion rot, float a0, float? yaw)
    {
        (int, int) key = (plate, edge);
        // The same joint as last time leaves the yaw alone, so the player can turn off it without
        // being pulled back.
        if (yaw == null || s_near == key)
        {
            return yaw;
        }
        // Stored before the heading check, so a joint with no heading still counts as seen and
        // won't be tried again.
        s_near = key;
        // Plate 0 is the "no joint" key that AlignFloor passes; it never turns the yaw.
        float? line = plate != 0 ? Heading(rot, a0) : null;
        if (line == null)
        {
            return yaw;
        }
        // The yaw and the gap are each rounded to steps: yaw 45 (2 steps), heading 90 (gap 45, 2
        // steps) gives 4 steps, 90°.
        int turns = Mathf.RoundToInt(yaw!.Value / StepDegrees)
            + Mathf.RoundToInt(Mathf.DeltaAngle(yaw.Value, line.Value) / StepDegrees);
        // Only set here and never cleared.
        TurnTo = turns;
        return turns * StepDegrees;
    }

    /// <summary>The joint <see cref="AlignFloor"/> is watching.</summary>
    private static (int plate, int edge) s_near = (0, -1);

    /// <summary>
    /// A floor can join an existing floor at either end or along either straight side. Every
    /// joint within reach of the aim that isn't already taken is collected with the pose it
    /// places the ghost in. The nearest joint whose heading agrees with the yaw is taken.
    /// <para>
    /// With no such joint, or when placing freehand, the floor starts a new run at the yaw.
    /// </para>
    /// </summary>
    private static bool AlignFloor(Transform ghost, KitPiece kit, Vector3 aim, bool free, float? yaw)
    {
        // The selected shape falls back to the piece's own when it can't be found.
        KitShape def = KitShape.Find(kit.m_shape) ?? kit.Shape;
        float w = kit.m_width;
        List<Joint> joints = new();
        void Try(int id, int index, Vector3 edge, Vector3 pos, Quaternion rot, KitShape shape, float a0, float u0)
        {
            float d = Vector3.Distance(edge, aim);
            // A joint beyond Reach, or one where a floor already sits, is never collected.
            if (d >= Reach || Taken(pos, rot, shape, a0, u0, w))
            {
                return;
            }
            joints.Add(new Joint { Edge = edge, Pos = pos, Rot = rot, Shape = shape, A0 = a0, U0 = u0, D = d, Plate = id, Index = index });
        }

        // Freehand placement ignores the floors nearby.
        if (!free)
        {
            foreach (KitPiece plate in KitPiece.Built)
            {
                // Plates more than 20 m (400 = 20²) from the aim are skipped.
                if (plate == null || !plate.IsFloor || (plate.transform.position - aim).sqrMagnitude > 400f)
                {
                    continue;
                }
                int id = plate.GetInstanceID();
                // Joint 0 continues from the plate's far end. Width up to 0.5 m at an end is too
                // narrow to join.
                plate.EndPose(out Vector3 pos, out Quaternion rot, out float a0);
                if (plate.WidthAt(1f) > 0.5f)
                {
                    Try(id, 0, plate.World(1f, plate.EdgeU(-1, 1f) + plate.WidthAt(1f) * 0.5f, 0f), pos, rot, def, a0, Line(kit, plate.EdgeU(-1, 1f), plate.EdgeU(1, 1f)));
                }
                if (plate.WidthAt(0f) > 0.5f)
                {
                    // Joint 1 builds backwards off the plate's start: turned 180°, spin negated,
                    // and the edges mirrored and swapped.
                    Try(id, 1, plate.World(0f, plate.EdgeU(-1, 0f) + plate.WidthAt(0f) * 0.5f, 0f),
                        plate.transform.position, plate.transform.rotation * Quaternion.Euler(0f, 180f, 0f),
                        def, -plate.A0, Line(kit, -plate.EdgeU(1, 0f), -plate.EdgeU(-1, 0f)));
                }
                // Side joints (2 right, 3 left) only on an edge whose Du is exactly zero. The new
                // floor shares the plate's shape and spin and is shifted across by the taper on
                // its facing side.
                if (plate.EdgeDu(1) == 0f)
                {
                    Try(id, 2, plate.World(0.5f, plate.EdgeU(1, 0f), 0f), plate.transform.position, plate.transform.rotation,
                        plate.Shape, plate.A0, plate.EdgeU(1, 0f) - Math.Min(0f, kit.m_taperL));
                }
                if (plate.EdgeDu(-1) == 0f)
                {
                    Try(id, 3, plate.World(0.5f, plate.EdgeU(-1, 0f), 0f), plate.transform.position, plate.transform.rotation,
                        plate.Shape, plate.A0, plate.EdgeU(-1, 0f) - w - Math.Max(0f, kit.m_taperR));
                }
            }
        }

        if (!free)
        {
            // The yaw is turned toward the nearest joint before the heading filter, so that joint
            // can then pass it.
            Joint? best = joints.Count > 0 ? joints.OrderBy(j => j.D).First() : (Joint?)null;
            yaw = best != null
                ? Near(best.Value.Plate, best.Value.Index, best.Value.Rot, best.Value.A0, yaw)
                : Near(0, -1, default, 0f, yaw);
            Joint? snap = null;
            foreach (Joint j in joints)
            {
                // The nearest joint that also faces the yaw; a nearer one that doesn't face it is
                // passed over.
                if (snap == null || j.D < snap.Value.D)
                {
                    if (Faces(j.Rot, j.A0, yaw))
                    {
                        snap = j;
                    }
                }
            }
            if (snap != null)
            {
                ghost.SetPositionAndRotation(snap.Value.Pos, snap.Value.Rot);
                kit.Set(snap.Value.Shape, snap.Value.A0, snap.Value.U0, 1, 0, false, 0f);
                return true;
            }
        }

        // A new run, at the player's yaw.
        ghost.rotation = Quaternion.Euler(0f, yaw ?? ghost.rotation.eulerAngles.y, 0f);
        // u0 = -w/2 centres the floor on the ghost.
        kit.Set(def, 0f, -w * 0.5f, 1, 0, false, 0f);
        return true;
    }

    /// <summary>Which edge a new floor lines up on: the right one for a piece with no width and no left taper.</summary>
    private static float Line(KitPiece kit, float l, float r) =>
        kit.m_width < 0.01f && kit.m_taperL >= 0f ? r : l;

    private struct Joint
    {
        public Vector3 Edge;
        public Vector3 Pos;
        public Quaternion Rot;
        public KitShape Shape;
        public float A0;
        public float U0;
        public float D;
        public int Plate;
        public int Index;
    }

    private static bool Taken(Vector3 pos, Quaternion rot, KitShape shape, float a0, float u0, float w)
    {
        // The candidate's middle: halfway along, half a width across, with at least 0.5 m of width
        // assumed.
        var f = shape.FrameAt(a0, 0.5);
        var v = f.At(u0 + Mathf.Max(w, 0.5f) * 0.5f, 0);
        Vector3 spot = pos + (rot * new Vector3((float)v.X, (float)v.Y, (float)v.Z));
        foreach (KitPiece other in KitPiece.Built)
        {
            // Any floor whose Middle is within 0.5 m (0.25 = 0.5²) marks the joint as taken.
            if (other != null && other.IsFloor && (other.Middle - spot).sqrMagnitude < 0.25f)
            {
                return true;
            }
        }
        return false;
    }

    private static bool AlignSide(Transform ghost, KitPiece kit, Vector3 aim)
    {
        // Starting at Reach means only edges closer than 3 m can win.
        float best = Reach;
        KitPiece found = null;
        int foundSide = 1, foundLevel = 0;
        foreach (KitPiece plate in KitPiece.Built)
        {
            if (plate == null || !plate.IsFloor || (plate.transform.position - aim).sqrMagnitude > 400f)
            {
                continue;
            }
            foreach (int side in new[] { -1, 1 })
            {
                // A new side goes one level above the highest already on this edge, 0 on a bare
                // edge.
                int level = 0;
                foreach (KitPiece o in plate.SidesOn(side))
                {
                    level = Mathf.Max(level, o.Level + 1);
                }
                if (kit.m_kind == KitKind.Divider)
                {
                    // A divider needs a straight edge with a floor flush beside it and no divider
                    // yet, and goes only at level 0.
                    if (!HasBeside(plate, side) || plate.DividersAt(side).Any())
                    {
                        continue;
                    }
                    if (level > 0)
                    {
                        continue;
                    }
                }
                else if (kit.m_kind == KitKind.Bank && level > 0)
                {
                    continue;
                }
                // Nothing is stacked on an edge that has a lip.
                if (plate.SidesOn(side).Any(s => s.m_kind == KitKind.Lip))
                {
                    continue;
                }
                // Other pieces skip an edge that already carries a divider.
                if (kit.m_kind == KitKind.Divider || !plate.DividersAt(side).Any())
                {
                    Vector2 t = plate.EdgeTop(side);
                    // The edge is measured at three points along it, at its foot and across its top.
                    float d = float.MaxValue;
                    foreach (float s in new[] { 0.15f, 0.5f, 0.85f })
                    {
                        float e = plate.EdgeU(side, s);
                        d = Mathf.Min(d, Vector3.Distance(aim, plate.World(s, e, 0f)));
                        // t.x reaches outward by side across the top, t.y is its height.
                        d = Mathf.Min(d, Vector3.Distance(aim, plate.World(s, e + side * t.x, t.y)));
                    }
                    if (d >= best)
                    {
                        continue;
                    }
                    best = d;
                    (found, foundSide, foundLevel) = (plate, side, level);
                }
            }
        }
        if (found == null)
        {
            return false;
        }
        ghost.SetPositionAndRotation(found.transform.position, found.transform.rotation);
        // The side takes the plate's shape, spin and edge offset, and the edge's Du.
        kit.Set(found.Shape, found.A0, found.EdgeU(foundSide, 0f), foundSide, foundLevel, false, found.EdgeDu(foundSide));
        return true;
    }

    /// <summary>Whether another floor of the same path lies flush against this straight edge.</summary>
    private static bool HasBeside(KitPiece t, int side)
    {
        // Only a straight edge can have a floor flush beside it.
        if (t.EdgeDu(side) != 0f)
        {
            return false;
        }
        float tu = t.EdgeU(side, 0f);
        foreach (KitPiece o in KitPiece.Built)
        {
            if (o == null || o == t || !o.IsFloor || !t.SamePath(o))
            {
                continue;
            }
            // On the right, a neighbour's left edge (U0) must meet this edge within 2 cm; on the
            // left, its right edge (U0 + width).
            if (side > 0 && Mathf.Abs(o.U0 - tu) < 0.02f)
            {
                return true;
            }
            if (side < 0 && Mathf.Abs(o.U0 + o.m_width - tu) < 0.02f)
            {
                return true;
            }
        }
        return false;
    }
}
