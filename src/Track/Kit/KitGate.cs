/*
 * Builds the visible frame, banners and collision posts of a sled-track gate or portal piece from
 * a half-width and a list of lane offsets, and registers five such hammer pieces. While the player
 * places one, Align snaps the ghost onto the nearest row of floor plates, works out the span,
 * applies it to the ghost and stashes it in static fields. When the real piece wakes, Awake takes
 * that stash if it matches and saves it in the piece's ZDO; a piece loaded later reads the span
 * back from there. Span clamps the values, passes the width on to the SledGate or SledPortal, and
 * Rebuild regenerates the meshes and posts only when the shape has changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Sledding.Visual;
using UnityEngine;

namespace Sledding.Track.Kit
{
    public class KitGate : MonoBehaviour
    {
        /// <summary>
        /// Register casts each index of Prefabs to a Kind, so the two lists must stay in the same
        /// order.
        /// </summary>
        public enum Kind { Start, Checkpoint, Finish, PortalIn, PortalOut }

        public static readonly string[] Prefabs = { "sledkit_gate_start", "sledkit_gate_checkpoint", "sledkit_gate_finish", "sledkit_portal_in", "sledkit_portal_out" };

        public Kind m_kind;
        public MeshFilter m_frame;
        public MeshFilter m_cloth;
        /// <summary>
        /// Height of the crossbeam; every banner hangs from just under it.
        /// </summary>
        public const float Top = 3.4f;

        /// <summary>
        /// Local x distance from the centre to each post.
        /// </summary>
        private float m_half = 2f;
        /// <summary>
        /// Comma-separated x offsets of banner centres, written with invariant culture; "0" means
        /// one banner in the middle.
        /// </summary>
        private string m_lanes = "0";
        private ZNetView m_nview;
        /// <summary>
        /// Key of the shape last built; null until the first Rebuild, so the first Span always
        /// builds.
        /// </summary>
        private string m_built;
        private readonly List<CapsuleCollider> m_posts = new List<CapsuleCollider>();
        /// <summary>
        /// ZDO keys under which the span travels with the placed piece.
        /// </summary>
        private const string KeyHalf = "kg_half", KeyLanes = "kg_lanes";

        /// <summary>Align hands their span to the new piece.</summary>
        internal static float s_pendingAt = -100f;
        /// <summary>
        /// Align's last result, waiting for Awake; s_pendingAt starts at -100 so the two-second
        /// window cannot match before any Align has run.
        /// </summary>
        internal static float s_pendingHalf;
        internal static string s_pendingLanes;
        internal static Vector3 s_pendingPos;

        private void Awake()
        {
            // Without a ZNetView or ZDO, as on the prefab itself, the gate falls back to a 2 m
            // half-width and one central banner.
            m_nview = GetComponent<ZNetView>();
            ZDO z = m_nview != null ? m_nview.GetZDO() : null;
            if (z != null)
            {
                // A newly placed gate takes the span Align last gave its ghost, if it stands
                // where that ghost stood within the last two seconds; a loaded gate keeps
                // the span stored with it.
                if (z.GetFloat(KeyHalf, 0f) <= 0f && Time.time - s_pendingAt < 2f
                    && (s_pendingPos - transform.position).sqrMagnitude < 0.01f && m_nview.IsOwner())
                {
                    // Only the owner writes, and only while no span is stored yet (half ≤ 0), so
                    // the other clients read the synced values instead.
                    z.Set(KeyHalf, s_pendingHalf);
                    z.Set(KeyLanes, s_pendingLanes ?? "0");
                }
                // A ZDO with no stored span gives the defaults 2 and "0".
                Span(z.GetFloat(KeyHalf, 2f), z.GetString(KeyLanes, "0"));
            }
            else Span(2f, "0");
        }

        /// <summary>A gate either spans a run of plates side by side (lanes, a banner over each) or none.</summary>
        public void Span(float half, string lanes)
        {
            // Never narrower than 1; for example, 0.4 becomes 1.
            m_half = Mathf.Max(1f, half);
            m_lanes = string.IsNullOrEmpty(lanes) ? "0" : lanes;
            SledGate gate = GetComponent<SledGate>();
            // The trigger is 0.3 narrower than the posts, so half 3.4 gives a 3.1 trigger.
            if (gate != null) gate.m_half = m_half - 0.3f;
            SledPortal portal = GetComponent<SledPortal>();
            if (portal != null) portal.m_half = m_half - 0.3f;
            Rebuild();
        }

        private void Rebuild()
        {
            // For example, half 3.4 with lanes "-2,0,2" gives "3.4|-2,0,2"; a repeated Span with
            // the same values returns here without rebuilding.
            string key = m_half.ToString("0.##") + "|" + m_lanes;
            if (key == m_built) return;
            m_built = key;

            MeshBuilder beams = new MeshBuilder(), cloth = new MeshBuilder();
            // Two timber posts at the ends, a crossbeam over them, a broad rope banner per lane.
            foreach (int s in new[] { -1, 1 })
            {
                // Posts reach 0.6 below the base and rise to 3.65, just above the beam.
                Vector3 ground = new Vector3(s * m_half, -0.6f, 0f);
                Vector3 top = new Vector3(s * m_half, Top + 0.25f, 0f);
                MeshKit.Cylinder(beams, ground, top, 0.13f, 10);
                // A diagonal brace from the post up to the beam.
                MeshKit.Cylinder(beams, new Vector3(s * m_half, 2.7f, 0f), new Vector3(s * (m_half - 0.7f), Top, 0f), 0.06f, 8);
            }
            // The beam overhangs each post by 0.25.
            MeshKit.Cylinder(beams, new Vector3(-m_half - 0.25f, Top, 0f), new Vector3(m_half + 0.25f, Top, 0f), 0.13f, 10);

            if (m_kind == Kind.PortalIn || m_kind == Kind.PortalOut)
            {
                // A portal spans the track: one sheet under the beam the sled rides through.
                Hang(cloth, 0f, m_half - 0.25f, 3.25f, 0.05f);
            }
            else foreach (string t in m_lanes.Split(','))
            {
                // Each lane banner is 1.7 wide, hanging from 3.28 down to 2.35. Entries that don't
                // parse are skipped, so an unparsable list gives no banners.
                if (float.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out float u)) Hang(cloth, u, 0.85f, Top - 0.12f, Top - 1.05f);
            }

            // Both meshes are rebuilt whole, so each Rebuild replaces the previous geometry.
            if (m_frame != null) m_frame.sharedMesh = beams.ToMesh("kitgate_frame");
            if (m_cloth != null) m_cloth.sharedMesh = cloth.ToMesh("kitgate_cloth");

            // Invisible posts at both ends that players and sleds collide with.
            foreach (Transform t in transform.Cast<Transform>().Where(t => t.name == "kitgate_post").ToList()) DestroyImmediate(t.gameObject);
            // The old post objects were destroyed just above, so the list starts over and holds
            // only the two new capsules.
            m_posts.Clear();
            foreach (int s in new[] { -1, 1 })
            {
                // Uses the gate's own layer so the posts collide like the rest of the piece.
                GameObject p = new GameObject("kitgate_post") { layer = gameObject.layer };
                p.transform.SetParent(transform, false);
                p.transform.localPosition = new Vector3(s * m_half, 1.7f, 0f);
                CapsuleCollider c = p.AddComponent<CapsuleCollider>();
                // Direction 1 is the Y axis; centred at 1.7 with height 4, each capsule spans y
                // -0.3 to 3.7.
                c.direction = 1;
                c.radius = 0.13f;
                c.height = 4f;
                p.AddComponent<GateBar>();
                m_posts.Add(c);
            }
        }

        /// <summary>A banner on both faces, hanging from y0 to y1 at z = ±0.012.</summary>
        private static void Hang(MeshBuilder cloth, float u, float w, float y0, float y1)
        {
            // Two quads, 0.024 apart along z, each with its normal facing outward. The U
            // coordinates are swapped on the +z face, because seen from that side x runs the other
            // way.
            foreach (int v in new[] { -1, 1 })
            {
                Vector3 n = Vector3.forward * v;
                Vector3 d = Vector3.forward * (v * 0.012f);
                Vector3 a = new Vector3(u - w, y0, 0f) + d, b = new Vector3(u + w, y0, 0f) + d, c = new Vector3(u + w, y1, 0f) + d, e = new Vector3(u - w, y1, 0f) + d;
                bool flip = v > 0;
                MeshKit.QuadN(cloth, a, b, c, e, n, n, n, n,
                    new Vector2(flip ? 1f : 0f, 1f), new Vector2(flip ? 0f : 1f, 1f), new Vector2(flip ? 0f : 1f, 0f), new Vector2(flip ? 1f : 0f, 0f), n);
            }
        }


        /// <summary>Snap a gate (or a portal - it is the same piece) across the plates its ghost stands on.</summary>
        public static bool Align(Transform ghost, KitGate gate)
        {
            // The search radius starts at 4, so only a floor plate whose Middle lies nearer than 4
            // to the ghost can be chosen.
            Vector3 gp = ghost.position;
            KitPiece best = null;
            float bestD = 4f;
            // The nearest floor plate within reach of the ghost.
            foreach (KitPiece p in KitPiece.Built)
            {
                if (p != null && p.IsFloor)
                {
                    float d = Vector3.Distance(p.Middle, gp);
                    if (d < bestD) { bestD = d; best = p; }
                }
            }
            // No plate is in reach: the ghost keeps its position and its current span.
            if (best == null) return false;

            // The whole width of the row this plate belongs to, and the lane of every plate
            // along it that is wide enough to carry a banner.
            List<KitPiece> row = KitPiece.Built.Where(p => p != null && p.IsFloor && best.SamePath(p)).ToList();
            // Left and right are the row's outermost edges, measured halfway along the plates.
            float left = row.Min(p => p.EdgeU(-1, 0.5f) - p.EdgeTop(-1).x);
            float right = row.Max(p => p.EdgeU(1, 0.5f) + p.EdgeTop(1).x);
            float mid = (left + right) * 0.5f;
            // Half the row's width plus a 0.65 margin. With edges at -3 and 3: mid 0, half 3.65.
            float half = (right - left) * 0.5f + 0.65f;
            // Each plate wider than 0.9 gives its centre relative to mid; a plate from -3 to -1
            // gives "-2". If no plate qualifies, the string is empty and Span turns it into "0".
            string lanes = string.Join(",", row.Where(p => p.WidthAt(0.5f) > 0.9f)
                .Select(p => (p.EdgeU(-1, 0.5f) + p.WidthAt(0.5f) * 0.5f - mid).ToString("0.##", CultureInfo.InvariantCulture)));

            // Stand the ghost on the middle of the row, halfway along the plate's own curve,
            // facing along it.
            Vector3 at = best.World(0.5f, mid, 0f);
            // A short step along the plate at the row's middle. With it as forward, the gate's
            // local x (its span) lies across the row.
            Vector3 side = best.World(0.55f, mid, 0f) - best.World(0.45f, mid, 0f);
            // Up is the plate's own normal direction at that point, so the gate leans with a
            // banked or sloped plate.
            Vector3 up = best.World(0.5f, mid, 1f) - at;
            ghost.SetPositionAndRotation(at, Quaternion.LookRotation(side, up));
            gate.Span(half, lanes);
            s_pendingHalf = half; s_pendingLanes = lanes; s_pendingPos = at; s_pendingAt = Time.time; // for Awake - see there

            return true;
        }


        public static void Register(string gateRecipe, string portalRecipe, string station)
        {
            // One piece per Kind, built in index order.
            for (int i = 0; i < Prefabs.Length; i++)
            {
                Kind kind = (Kind)i;
                bool portal = kind == Kind.PortalIn || kind == Kind.PortalOut;
                GameObject model = new GameObject(Prefabs[i] + "_model");
                // The model stays inactive while it hangs unparented and is switched on below,
                // once it sits under the prefab.
                model.SetActive(false);
                // Frame and cloth start with empty meshes, which the Span call further down fills.
                MeshRenderer frame = MeshKit.Part(model.transform, "frame", new Mesh(), Mats.DarkWood, true);
                Material banner = kind == Kind.Start ? TrackMats.StartBanner
                    : kind == Kind.Finish ? TrackMats.FinishBanner
                    : portal ? TrackMats.Veil : TrackMats.CheckpointBanner;
                MeshRenderer cloth = MeshKit.Part(model.transform, "cloth", new Mesh(), banner, true);

                PieceConfig cfg = new PieceConfig
                {
                    Name = "$" + Prefabs[i],
                    Description = "$" + Prefabs[i] + "_desc",
                    PieceTable = "Hammer",
                    Category = "SledRace",
                    CraftingStation = (station ?? "").Trim()
                };
                // Portals take their cost from the portal recipe, gates from the gate recipe.
                foreach (Jotunn.Configs.RequirementConfig r in Pieces.ParseRecipe(portal ? portalRecipe : gateRecipe)) cfg.AddRequirement(r);
                CustomPiece cp = new CustomPiece(Prefabs[i], "wood_beam", cfg);
                // If no piece prefab was created, the unused model is discarded and this kind is
                // skipped.
                if (cp.PiecePrefab == null) { Destroy(model); continue; }

                GameObject prefab = cp.PiecePrefab;
                Transform t = prefab.transform;
                // Removes the cloned piece's own children and colliders, so only this model and
                // the posts Rebuild adds remain. ToArray copies the list first, because destroying
                // children while enumerating them would change it.
                foreach (Transform child in Enumerable.ToArray(t.Cast<Transform>())) DestroyImmediate(child.gameObject);
                foreach (Collider old in prefab.GetComponents<Collider>()) DestroyImmediate(old);
                model.transform.SetParent(t, false);
                model.SetActive(true);
                // The new parts take the prefab's layer so they behave like the rest of the piece.
                foreach (Transform tr in model.GetComponentsInChildren<Transform>(true)) tr.gameObject.layer = prefab.layer;

                WearNTear w = prefab.GetComponent<WearNTear>();
                if (w != null)
                {
                    // The same model stands for the new, worn and broken states.
                    w.m_new = w.m_worn = w.m_broken = model;
                    w.m_health = 600f;
                    w.m_noRoofWear = true;
                    w.m_fragmentRoots = null; // one model, nothing to fragment into
                }
                Piece piece = prefab.GetComponent<Piece>();
                piece.m_groundOnly = false;
                piece.m_clipEverything = true;
                piece.m_allowedInDungeons = false;

                KitGate gate = prefab.AddComponent<KitGate>();
                gate.m_kind = kind;
                gate.m_frame = frame.GetComponent<MeshFilter>();
                gate.m_cloth = cloth.GetComponent<MeshFilter>();
                if (portal)
                {
                    SledPortal portalAuthor = prefab.AddComponent<SledPortal>();
                    portalAuthor.m_exit = kind == Kind.PortalOut;
                    // The trigger line lies at z 0, the plane the banners hang in.
                    portalAuthor.m_lineZ = 0f;
                    GameObject light = new GameObject("light");
                    light.transform.SetParent(t, false);
                    light.transform.localPosition = new Vector3(0f, 1.8f, 0f);
                    Light l = light.AddComponent<Light>();
                    l.type = LightType.Point;
                    l.color = new Color(0.45f, 0.8f, 1f);
                    l.range = 7f;
                    l.intensity = 1.4f;
                    l.shadows = LightShadows.None;
                }
                else
                {
                    SledGate gateAuthor = prefab.AddComponent<SledGate>();
                    // Kinds that are neither Start nor Checkpoint map to Finish; portals never
                    // reach this branch.
                    gateAuthor.m_role = kind == Kind.Start ? SledGate.Role.Start : kind == Kind.Checkpoint ? SledGate.Role.Checkpoint : SledGate.Role.Finish;
                    gateAuthor.m_lineZ = 0f;
                }
                // Builds the prefab's meshes now so the icon render below has geometry to draw.
                gate.Span(3.4f, "-2,0,2"); // the default row: three plates abreast, a banner over each
                cp.Piece.m_icon = Pieces.RenderIcon(model, Quaternion.Euler(14f, 0f, 0f) * Quaternion.Euler(0f, 200f, 0f));
                // An empty station name leaves the piece craftable without a station.
                if (string.IsNullOrWhiteSpace(station)) cp.Piece.m_craftingStation = null;
                KitPieces.Prefabs.Add(prefab);
                PieceManager.Instance.AddPiece(cp);
            }
        }

        /// <summary>Localization keys with their English and German texts.</summary>
        public static IEnumerable<(string, string, string)> Names()
        {
            // Each tuple is key, English, German. The keys are the Prefabs names plus "_desc"
            // variants, matching the "$" tokens set in Register.
            yield return ("sledkit_gate_start", "Run gate: start", "Bahntor: Start");
            yield return ("sledkit_gate_start_desc", "A sled passing under it starts its clock. Name the track with E; Shift + E starts a race together (a barrier, a countdown, \"Go!\"), N sets the laps. Set onto a plate: it spans the whole row of plates side by side there, with a banner over every plate.", "Ein Schlitten, der darunter durchfährt, startet seine Uhr. Mit E die Strecke benennen; Umschalt + E startet ein gemeinsames Rennen (Schranke, Countdown, „LOS!“), N stellt die Runden ein. Auf eine Platte gesetzt, überspannt es die ganze Reihe nebeneinanderliegender Platten dort, mit einem Banner über jeder Platte.");
            yield return ("sledkit_gate_checkpoint", "Run gate: checkpoint", "Bahntor: Checkpoint");
            yield return ("sledkit_gate_checkpoint_desc", "Every checkpoint of a track must be passed for the run to count; the riders see their time there. Set onto a plate: it spans the whole row of plates side by side there, with a banner over every plate.", "Jeder Checkpoint einer Strecke muss durchfahren werden, damit die Fahrt zählt; die Fahrer sehen dort ihre Zwischenzeit. Auf eine Platte gesetzt, überspannt es die ganze Reihe nebeneinanderliegender Platten dort, mit einem Banner über jeder Platte.");
            yield return ("sledkit_gate_finish", "Run gate: finish", "Bahntor: Ziel");
            yield return ("sledkit_gate_finish_desc", "Stops the clock of a run started at the same track's start, and keeps the ten best. Set onto a plate: it spans the whole row of plates side by side there, with a banner over every plate.", "Stoppt die Uhr einer Fahrt, die am Start derselben Strecke begann, und merkt sich die zehn Besten. Auf eine Platte gesetzt, überspannt es die ganze Reihe nebeneinanderliegender Platten dort, mit einem Banner über jeder Platte.");
            yield return ("sledkit_portal_in", "Sled portal: way in", "Schlittenportal: Eingang");
            yield return ("sledkit_portal_in_desc", "A sled riding through it comes out of the way out of the same name, wherever it stands, at the speed it came in. Set onto a plate: it spans the whole row of plates side by side there, with a banner over every plate.", "Ein Schlitten, der hindurchfährt, kommt am gleichnamigen Ausgang heraus, wo immer er steht, mit dem Tempo, mit dem er hineinfuhr. Auf eine Platte gesetzt, überspannt es die ganze Reihe nebeneinanderliegender Platten dort, mit einem Banner über jeder Platte.");
            yield return ("sledkit_portal_out", "Sled portal: way out", "Schlittenportal: Ausgang");
            yield return ("sledkit_portal_out_desc", "Where sleds come out of the way in of the same name. Set onto a plate: it spans the whole row of plates side by side there, with a banner over every plate.", "Hier kommen Schlitten aus dem gleichnamigen Eingang heraus. Auf eine Platte gesetzt, überspannt es die ganze Reihe nebeneinanderliegender Platten dort, mit einem Banner über jeder Platte.");
        }
    }
}
