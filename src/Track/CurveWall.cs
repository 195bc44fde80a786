using System.Linq;
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Configs;
using Sledding.Core;
using Sledding.Visual;
using UnityEngine;

namespace Sledding.Track
{
    // The wall on a curve's outside edge (left wall on a right turn). Fits itself to whatever
    // piece is underneath, and its ends meet a neighbouring wall just like a straight-to-straight
    // wall. Clipped only when there IS something beside it; a wall waiting to be paired is whole
    // so it reads as a kit part.
    public class CurveWall : MonoBehaviour
    {
        public const string Prefab = "sledrun_curve_wall";

        public MeshFilter m_snow;
        public MeshFilter m_wood;
        public MeshFilter m_dark;
        public MeshCollider m_collider;

        static readonly Dictionary<string, (Mesh, Mesh, Mesh, Mesh)> s_meshes = new();
        static readonly List<CurveWall> s_walls = new();
        string m_fitted;
        float m_lookedAt;
        SledTrack m_run;
        int m_side;
        bool m_fullStart, m_fullEnd;

        const string KeySide = "sw_side";
        static int s_ghostSide;
        static float s_ghostAt = -100f;
        // The model shown in the build menu and in the editor.
        internal static GameObject Shown;

        internal int Side => m_side;
        internal bool FullStart => m_fullStart;
        internal bool FullEnd => m_fullEnd;
        internal SledTrack Run => m_run;

        static (Mesh, Mesh, Mesh, Mesh) Meshes(TrackSpec spec, int side, bool fullStart, bool fullEnd)
        {
            // The key is a plain concatenation, so spec "curve_right_10", side -1, whole start and
            // clipped end give "curve_right_10-1TrueFalse".
            var key = spec.Id + side + fullStart + fullEnd;
            // A destroyed Unity mesh compares equal to null, so a cached entry whose collider mesh
            // has gone is built again instead of being handed out.
            if (!s_meshes.TryGetValue(key, out var m) || m.Item4 == null)
                s_meshes[key] = m = TrackModel.SideWall(spec, side, fullStart, fullEnd);
            return m;
        }

        bool IsGhost
        {
            get
            {
                var nv = GetComponent<ZNetView>();
                // A piece without a ZNetView, or with no ZDO yet, is the build preview.
                return nv == null || nv.GetZDO() == null;
            }
        }

        // One place that decides what the wall looks like. Everything that changes the join runs
        // through here, so the preview, a freshly placed wall, the wall already in the world, and
        // the one on the other side of it can never disagree about the end.
        public void Fit(SledTrack run, int side)
        {
            if (run == null || run.Spec == null) return;
            var ghost = IsGhost;
            // Refitting to the same run and side keeps the wall registered and its marks in place.
            if (m_run != null && (m_run != run || m_side != side))
            {
                // A wall in the world belongs to the run it was built with. Moved, it can STILL be
                // sitting right on another bend, so left where it is it would fit against the
                // curve it was bought for and leave a hole. Only on the network copy: the build
                // ghost is permanently moving and must not claim a side as it slides past.
                if (!ghost) Clear();
            }
            m_run = run;
            m_side = side;
            if (ghost)
            {
                s_ghostSide = side;
                s_ghostAt = Time.time;
            }
            else
            {
                // Only world walls enter the registry, so a preview never makes a neighbour clip
                // its end.
                if (!s_walls.Contains(this)) s_walls.Add(this);
                var nv = GetComponent<ZNetView>();
                // Only the owner writes, and only when the stored side differs, so a refit does
                // not resend an unchanged value.
                if (nv.IsOwner() && nv.GetZDO().GetInt(KeySide) != side)
                    nv.GetZDO().Set(KeySide, side);
            }
            // The start is tested with atEnd false and the end with true. This wall must already
            // be in the registry before the neighbours are refreshed, or they would not find it.
            Apply(Continues(run, side, false, this), Continues(run, side, true, this), ghost);
            if (!ghost) RefreshAround(run);
        }

        void Apply(bool fullStart, bool fullEnd, bool ghost)
        {
            m_fullStart = fullStart;
            m_fullEnd = fullEnd;
            if (!ghost)
            {
                // The marks are set before the early return below, so they stay current even when
                // the meshes do not change.
                Mark(m_run, true);
                // The guide stops at the sides too, so a vehicle settles where the wall starts.
                Mark(GetComponent<SledTrack>(), true);
            }
            // What the layout looks like goes in the key, not just what it was bought from: the
            // same curve wall sits on a quarter turn, a half turn or a close one, and the half
            // turn has a real end a quarter turn has not. Keyed by spec alone the wall would keep
            // whichever ends the first one found.
            var key = m_run.Spec.Id + m_side + fullStart + fullEnd;
            // The same layout as last time needs no mesh swap.
            if (m_fitted == key) return;
            (var snow, var wood, var dark, var col) = Meshes(m_run.Spec, m_side, fullStart, fullEnd);
            m_snow.sharedMesh = snow;
            m_wood.sharedMesh = wood;
            m_dark.sharedMesh = dark;
            // Unity keeps a MeshCollider's bake keyed to the Mesh OBJECT, so swapping sharedMesh
            // between two generated meshes can hand back the old collider. Clear it first.
            if (m_collider != null)
            {
                m_collider.sharedMesh = null;
                m_collider.sharedMesh = col;
            }
            // The guide loft follows the curve of the wall, whichever order the side was chosen in.
            var track = GetComponent<SledTrack>();
            // Become only runs when the spec really differs, so the loft is not rebuilt on every
            // refit.
            if (track != null && (track.Spec == null || track.Spec.Id != m_run.Spec.Id))
                track.Become(m_run.Spec.Id);
            if (!ghost) Mark(track, true);
            m_fitted = key;
        }

        void Mark(SledTrack t, bool on)
        {
            if (t == null) return;
            int idx = SledTrack.SideIndex(m_side);
            t.m_wall[idx] = on;
            // An unmarked side clears both end flags; they can only be set while the wall is on.
            t.m_wallFullStart[idx] = on && m_fullStart;
            t.m_wallFullEnd[idx] = on && m_fullEnd;
        }

        // This wall changed its mind about its end. Whatever it is sitting beside has to change
        // with it, or there is a full half metre of wall where the join used to be.
        void Refresh()
        {
            // A wall that has never been applied is left to Update to fit.
            if (m_run == null || m_fitted == null) return;
            bool s = Continues(m_run, m_side, false, this), e = Continues(m_run, m_side, true, this);
            // Refresh does not call RefreshAround, so neighbours refitting each other cannot
            // recurse.
            if (s != m_fullStart || e != m_fullEnd) Apply(s, e, false);
        }

        // Called from BOTH ends: the builder and the run in the world have to be looked at together,
        // because a wall planted next to an existing one is the same situation as the builder
        // arriving beside an existing wall. Walking only the world's side is what left the join
        // unclipped until something else happened to re-fit.
        // Only the two that are lined up. A wall on its own curve does not touch the other one and
        // has no business being re-fitted.
        static void RefreshAround(SledTrack run)
        {
            // This loops over a snapshot, so the registry may change while walls refit.
            foreach (var w in s_walls.ToArray())
                if (w != null && w.m_run != null && w.m_run != run && Touches(w.m_run, run))
                    w.Refresh();
        }

        static void EndOf(SledTrack t, bool end, int side, out Vector3 pos, out Vector3 outward)
        {
            var s = t.Samples;
            var p = end ? s[s.Length - 1] : s[0];
            pos = t.transform.TransformPoint(p.P);
            // Samples are local to the run. R times side gives the wall's outward direction in
            // world space, so side -1 flips it.
            outward = t.transform.TransformDirection(p.R) * side;
        }

        // Is there a wall on ANOTHER run at this end that this one should join flush? Judged on
        // position and on which way it faces, so two kit bends passing close beside one another
        // are not mistaken for a join.
        static bool Continues(SledTrack run, int side, bool atEnd, CurveWall self)
        {
            if (run.Samples == null || run.Samples.Length < 2) return false;
            EndOf(run, atEnd, side, out var end, out var outward);
            foreach (var w in s_walls)
            {
                if (w == null || w == self || w.m_run == null || w.m_run == run) continue;
                if (w.m_run.Samples == null || w.m_run.Samples.Length < 2) continue;
                foreach (bool o in new[] { false, true })
                {
                    EndOf(w.m_run, o, w.m_side, out var p, out var d);
                    // Ends within 0.4 m (squared 0.16) count, and only if the outward directions
                    // agree: a dot product above 0.5 is under 60 degrees apart for unit vectors.
                    // Both ends of the other run are tried.
                    if ((p - end).sqrMagnitude < 0.4f * 0.4f && Vector3.Dot(outward, d) > 0.5f) return true;
                }
            }
            return false;
        }

        // Whether two runs meet end to end.
        static bool Touches(SledTrack a, SledTrack b)
        {
            if (a.Samples == null || b.Samples == null || a.Samples.Length < 2 || b.Samples.Length < 2) return false;
            foreach (bool ao in new[] { false, true })
                foreach (bool bo in new[] { false, true })
                {
                    // Only position matters here, so side 1 is passed and the direction is thrown
                    // away.
                    EndOf(a, ao, 1, out var pa, out _);
                    EndOf(b, bo, 1, out var pb, out _);
                    // Any of the four end pairings within 0.4 m counts as touching.
                    if ((pa - pb).sqrMagnitude < 0.4f * 0.4f) return true;
                }
            return false;
        }

        // The closest track and which side of it the point sits on. Pieces that belong to a kit
        // are not included.
        public static SledTrack RunAt(Vector3 pos, float near, out int side)
        {
            SledTrack best = null;
            // With no track found, the result is null and side stays 1.
            side = 1;
            var bestD = near;
            foreach (var t in SledTrack.Built)
            {
                // Kit pieces, pieces that take no wall, and wall pieces with their own SledTrack
                // are never candidates.
                if (t == null || t.m_kit != null) continue;
                if (t.Spec == null || !t.Spec.TakesWall) continue;
                if (t.GetComponent<CurveWall>() != null) continue;
                var s = t.Samples;
                if (s == null || s.Length < 2) continue;
                // The point is moved into the run's local space because the samples are stored
                // there.
                var p = t.transform.InverseTransformPoint(pos);
                int idx = 0;
                float idxD = float.MaxValue;
                for (int i = 0; i < s.Length; i++)
                {
                    var d = (s[i].P - p).sqrMagnitude;
                    if (d < idxD) { idxD = d; idx = i; }
                }
                var dist = Mathf.Sqrt(idxD);
                if (dist >= bestD) continue;
                var lateral = Vector3.Dot(p - s[idx].P, s[idx].R);
                // More than 0.4 m off the centreline, the sign of the offset picks the side: -0.7
                // gives -1. Closer in, a curve takes its outside (-1 when Turn is above 0) and a
                // straight takes 1.
                int sd = Mathf.Abs(lateral) > 0.4f ? (lateral < 0 ? -1 : 1)
                    : t.Spec.IsCurve ? (t.Spec.Turn > 0 ? -1 : 1) : 1;
                // A side that already has a wall is skipped, so a farther run may still win.
                if (HasWall(t, sd)) continue;
                bestD = dist;
                best = t;
                side = sd;
            }
            return best;
        }

        // The kit part that this wall is sitting on, so an existing wall keeps its own ends.
        static SledTrack RunUnder(Transform wall)
        {
            foreach (var t in SledTrack.Built)
            {
                if (t == null || t.Spec == null || t.GetComponent<CurveWall>() != null) continue;
                // The piece must be within 0.1 m (squared 0.01) and turned less than 1 degree from
                // the wall.
                if ((t.transform.position - wall.position).sqrMagnitude < 0.01f &&
                    Quaternion.Angle(t.transform.rotation, wall.rotation) < 1f)
                    return t;
            }
            return null;
        }

        // One wall per side of a run: a cluster would be duplicates, not extra track.
        static bool HasWall(SledTrack run, int side)
        {
            foreach (var w in s_walls)
                if (w != null && w.m_run == run && w.m_side == side) return true;
            return false;
        }

        void Clear()
        {
            if (m_run != null) Mark(m_run, false);
            s_walls.Remove(this);
        }

        void OnDestroy()
        {
            // Previews and walls that were already cleared never entered the registry, so there is
            // nothing to undo.
            if (!s_walls.Contains(this)) return;
            var gone = m_run;
            Clear();
            // Neighbours refit once this wall has left the registry, so their ends become whole
            // again.
            if (gone != null) RefreshAround(gone);
        }

        void Update()
        {
            // Walls built before the side was stored, or before their run, retried every second.
            if (m_fitted != null || Time.time - m_lookedAt < 1f) return;
            m_lookedAt = Time.time;
            var nv = GetComponent<ZNetView>();
            if (nv == null || nv.GetZDO() == null) return;
            // Which run a wall belongs to has to come from where the wall IS, not from what it was
            // bought against: nothing stores that any more, and a wall left by a curve that has
            // since been replaced would otherwise keep fitting an outline that is no longer there.
            var run = RunUnder(transform);
            if (run == null) return;
            var side = nv.GetZDO().GetInt(KeySide);
            // A stored side of 0 means none was ever written.
            if (side == 0)
            {
                // A wall bought on its own, not through the builder. One just being looked at in
                // the build menu takes precedence; otherwise fall back on the run's own shape.
                side = Time.time - s_ghostAt < 5f ? s_ghostSide : 0;
                if (side == 0)
                    side = run.Spec != null && run.Spec.IsCurve && run.Spec.Turn > 0 ? -1 : 1;
                // Only the owner stores the side; other clients work out the same value again.
                if (nv.IsOwner()) nv.GetZDO().Set(KeySide, side);
            }
            Fit(run, side);
        }

        // Used by the editor so the choice made before a run exists still applies when one does.
        internal static void AimSide(int side)
        {
            s_ghostSide = side;
            s_ghostAt = Time.time;
        }

        public static void Register(string recipe, string station)
        {
            // The menu model is the curve_right_10 wall on side -1, whole at both ends.
            var (sn, wo, dk, cl) = Meshes(TrackSpec.Find("curve_right_10"), -1, false, false);
            var model = new GameObject("sledrun_curve_wall_model");
            // The model is kept inactive while parts are added and only switched on once it sits
            // under the prefab.
            model.SetActive(false);
            var snow = MeshKit.Part(model.transform, "snow", sn, TrackMats.Snow).GetComponent<MeshFilter>();
            var wood = MeshKit.Part(model.transform, "wood", wo, Mats.Wood).GetComponent<MeshFilter>();
            var dark = MeshKit.Part(model.transform, "rail", dk, Mats.DarkWood).GetComponent<MeshFilter>();
            var icon = Pieces.RenderIcon(model, Quaternion.Euler(30f, 0f, 0f) * Quaternion.Euler(0f, 205f, 0f));
            var cfg = new PieceConfig
            {
                Name = "$sledrun_curve_wall",
                Description = "$sledrun_curve_wall_desc",
                PieceTable = "Hammer",
                Category = "Sledding",
                CraftingStation = (station ?? "").Trim(),
                Icon = icon
            };
            foreach (var rc in Pieces.ParseRecipe(recipe)) cfg.AddRequirement(rc);
            var inHammer = Cfg.ClassicRunPieces.Value;
            var cp = inHammer ? new CustomPiece(Prefab, "wood_beam", cfg) : null;
            var prefab = inHammer ? cp.PiecePrefab : Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(Prefab, "wood_beam");
            if (prefab == null)
            {
                UnityEngine.Object.Destroy(model);
                return;
            }
            var t = prefab.transform;
            // The loop walks backwards because DestroyImmediate removes each child from the list
            // at once.
            for (int i = t.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(t.GetChild(i).gameObject);
            // The beam's old colliders go, leaving the generated mesh collider as the only one.
            foreach (var old in prefab.GetComponents<Collider>())
                UnityEngine.Object.DestroyImmediate(old);
            model.transform.SetParent(t, false);
            model.SetActive(true);
            // The parts take the prefab's layer, so building and collision treat them as the piece
            // itself.
            foreach (var tr in model.GetComponentsInChildren<Transform>(true)) tr.gameObject.layer = prefab.layer;
            var col = prefab.AddComponent<MeshCollider>();
            col.sharedMesh = cl;
            var wear = prefab.GetComponent<WearNTear>();
            if (wear != null)
            {
                // New, worn and broken all show the same model.
                wear.m_new = wear.m_worn = wear.m_broken = model;
                wear.m_health = 600f;
                // A wall going up a bend catches the sun like a roof, and an ice wall can lose
                // health, which fragments against null roots without this.
                wear.m_noRoofWear = true;
                wear.m_fragmentRoots = null;
            }
            var piece = prefab.GetComponent<Piece>();
            if (piece != null) { piece.m_groundOnly = false; piece.m_clipEverything = true; piece.m_allowedInDungeons = false; }
            // The spec is left empty until Fit calls Become on the placed wall.
            prefab.AddComponent<SledTrack>().m_specId = "";
            var cw = prefab.AddComponent<CurveWall>();
            cw.m_snow = snow;
            cw.m_wood = wood;
            cw.m_dark = dark;
            cw.m_collider = col;
            if (inHammer)
            {
                // A blank station setting means no crafting station is needed.
                if (string.IsNullOrWhiteSpace(station)) cp.Piece.m_craftingStation = null;
                Jotunn.Managers.PieceManager.Instance.AddPiece(cp);
            }
            else
            {
                var p = prefab.GetComponent<Piece>();
                p.m_name = cfg.Name;
                p.m_description = cfg.Description;
                p.m_icon = icon;
                Pieces.Apply(prefab, recipe, station);
                Jotunn.Managers.PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, true));
            }
            Shown = prefab;
        }
    }
}
