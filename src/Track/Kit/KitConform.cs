using System.Collections.Generic;
using UnityEngine;

namespace Sledding.Track.Kit
{
    /// <summary>Bends the roof onto the kit piece it sits on. The roof's own mesh never changes:
    /// each render mesh keeps a frozen copy of its original vertices, bends those copies
    /// (the shape and where the roof overhangs) and assigns the result as the live mesh, always bent
    /// from the frozen copy, never from the previous result: re-applying it to its own output drifts
    /// the roof to the side.</summary>
    internal static class KitConform
    {
        private static readonly Dictionary<MeshFilter, Mesh> Original = new Dictionary<MeshFilter, Mesh>();
        /// <summary>Last plate and pose each conformed piece was bent for: while a roof is pinned
        /// to the ground these hold steady, so the mesh is not rebuilt every frame.</summary>
        private static readonly Dictionary<GameObject, (KitPiece, Vector3, Quaternion)> Last =
            new Dictionary<GameObject, (KitPiece, Vector3, Quaternion)>();

        /// <summary>The kit plate the piece is on while it overhangs: a ray from above the pad,
        /// nearest hit wins. Null when the roof is on a hand-built floor or on nothing.</summary>
        public static KitPiece PlateUnder(Transform pad)
        {
            // The ray starts 0.6 above the pad and 0.3 ahead of it, and reaches 0.9 below. Only
            // the "piece" layer is tested and triggers are ignored.
            if (!Physics.Raycast(pad.position + pad.up * 0.6f + pad.forward * 0.3f,
                -pad.up, out var hit, 1.5f, LayerMask.GetMask("piece"), QueryTriggerInteraction.Ignore))
            {
                return null;
            }
            var track = SledTrack.Of(hit.collider);
            return track != null && track.m_kit != null && track.m_kit.IsFloor ? track.m_kit : null;
        }

        public static void Apply(GameObject pad, KitPiece plate)
        {
            // Only curved plates bend the roof. Straight plates, floors that are not kit plates,
            // and no plate at all all give the flat original.
            var bend = plate != null && !plate.Shape.IsStraight;
            // frozen while the roof rests on the same plate and the pose is unchanged
            if (Last.TryGetValue(pad, out var prev) && prev.Item1 == plate &&
                (prev.Item2 - pad.transform.position).sqrMagnitude < 0.0001f &&
                Quaternion.Angle(prev.Item3, pad.transform.rotation) < 0.1f)
            {
                return;
            }
            Last[pad] = (plate, pad.transform.position, pad.transform.rotation);
            // Destroyed roofs compare equal to null in Unity. Their entries, and the frozen
            // originals of their filters, are dropped once the table grows past 256.
            if (Last.Count > 256)
            {
                foreach (var key in new List<GameObject>(Last.Keys))
                {
                    if (key == null) { Last.Remove(key); }
                }
                foreach (var key in new List<MeshFilter>(Original.Keys))
                {
                    if (key == null) { Original.Remove(key); }
                }
            }
            foreach (var filter in pad.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!Original.TryGetValue(filter, out var original))
                {
                    // only meshes we bend; never freeze the mesh of an unrelated filter
                    if (!bend) { continue; }
                    original = filter.sharedMesh;
                    // Vertices can only be read from readable meshes, so any other mesh is left as
                    // it is.
                    if (original == null || !original.isReadable) { continue; }
                    Original[filter] = original;
                }
                var bent = filter.sharedMesh;
                // The previous bent copy is destroyed before it is replaced, so the bent meshes do
                // not pile up. The name check keeps the frozen original and any foreign mesh from
                // being destroyed.
                if (bent != null && bent != original && bent.name.EndsWith("_bent"))
                {
                    UnityEngine.Object.Destroy(bent);
                }
                if (!bend)
                {
                    filter.sharedMesh = original; // flat: restore the frozen copy
                    continue;
                }
                var lp = plate.transform.InverseTransformPoint(pad.transform.position);
                // which way the plate's path runs under the pad (sampled near the pad)
                var s = NearestS(plate, lp, out var offset);
                var along = plate.transform.TransformDirection(
                    plate.Local(Mathf.Clamp01(s + 0.01f), offset, 0f) -
                    plate.Local(Mathf.Clamp01(s - 0.01f), offset, 0f));
                // If the pad faces against the plate's path, both the along and the sideways
                // direction are flipped.
                var sign = Vector3.Dot(along, pad.transform.forward) >= 0f ? 1f : -1f;
                var verts = original.vertices;
                var world = new Vector3[verts.Length];
                for (var i = 0; i < verts.Length; i++)
                {
                    var wp = filter.transform.TransformPoint(verts[i]);
                    var lw = pad.transform.InverseTransformPoint(wp);
                    // along the plate by the vertex's own length, sideways by its own offset
                    var u = s + sign * lw.z / 4f;
                    var l = plate.World(u, offset + sign * lw.x, lw.y);
                    world[i] = filter.transform.InverseTransformPoint(l);
                }
                // The frozen original is copied, never edited, so the next bend starts from the
                // same vertices.
                var b = UnityEngine.Object.Instantiate(original);
                b.name = original.name + "_bent";
                b.vertices = world;
                b.RecalculateNormals();
                b.RecalculateBounds();
                filter.sharedMesh = b;
            }
        }

        /// <summary>Nearest station along the plate to a point, and the sideways distance there.</summary>
        private static float NearestS(KitPiece plate, Vector3 lp, out float u)
        {
            var bestS = 0f;
            var best = float.MaxValue;
            // The plate is sampled at 41 stations, s = 0, 0.025, … 1, and the one whose width
            // centre lies nearest the point is kept.
            for (var i = 0; i <= 40; i++)
            {
                var s = i / 40f;
                var d = (plate.Local(s, plate.EdgeU(-1, s) + plate.WidthAt(s) * 0.5f, 0f) - lp).sqrMagnitude;
                if (d < best) { best = d; bestS = s; }
            }
            var a0 = plate.Local(bestS, 0f, 0f);
            var t = plate.Local(bestS, 1f, 0f) - a0;
            // The sideways distance is the projection onto the direction of increasing u, measured
            // from u = 0 at that station.
            u = Vector3.Dot(lp - a0, t.normalized);
            return bestS;
        }
    }
}
