/*
 * Turns every TrackSpec into a placeable sled run cloned from wood_beam once the vanilla prefabs
 * exist. Add runs a single time: AddOne builds each spec's model and icon, then either registers a
 * Hammer piece or a bare prefab, and Rebuild swaps the beam's insides for the run. Every finished
 * prefab goes into Prefabs so that ApplyConfig can push new recipe and station values onto it
 * later. ApplyConfig runs on config sync and whenever one of the three recipe or station settings
 * changes.
 */
using System.Collections.Generic;
using Sledding.Core;

namespace Sledding.Track
{
    /// <summary>
    /// Registers every sled run spec as a building piece cloned from wood_beam, with its own model,
    /// collider, snap points, recipe and crafting station.
    /// </summary>
    public static class TrackPieces
    {
        private const string BasePrefab = "wood_beam";
        public const string Category = "Sledding";
        public const string CurveCategory = "SledCurves";
        public const string WideCategory = "SledWide";
        public const string RaceCategory = "SledRace";
        public const string FieldCategory = "SledField";
        private const string WallRecipe = "Wood:4,Resin:2";

        private static readonly List<UnityEngine.GameObject> Prefabs = new List<UnityEngine.GameObject>();

        /// <summary>
        /// Ramps and moguls always go into the Hammer as custom pieces; the other specs only when
        /// ClassicRunPieces is on.
        /// </summary>
        private static bool InHammer(TrackSpec s)
        {
            return Cfg.ClassicRunPieces.Value || s.Kind == TrackKind.Ramp || s.Kind == TrackKind.Mogul;
        }

        /// <summary>
        /// The Hammer tab of a spec: gates in the race tab, ramps and moguls in the field tab, broad and
        /// wide pieces in the wide tab, curves in the curve tab and the rest in the main tab.
        /// </summary>
        private static string CategoryOf(TrackSpec s)
        {
            // Gates are tested first, so a broad gate still lands in the race tab rather than the
            // wide one.
            if (s.IsGate) return RaceCategory;
            if (s.Kind == TrackKind.Ramp || s.Kind == TrackKind.Mogul) return FieldCategory;
            if (s.IsBroad || s.Kind == TrackKind.Plate || s.Kind == TrackKind.Ramp || s.Kind == TrackKind.Mogul
                || s.Kind == TrackKind.Outlet || s.Kind == TrackKind.Inlet)
                return WideCategory;
            return s.IsCurve ? CurveCategory : Category;
        }

        private static string RecipeOf(TrackSpec s)
        {
            // Portal entrances and exits cost the portal recipe; every other spec uses the track
            // recipe.
            return s.Kind == TrackKind.PortalIn || s.Kind == TrackKind.PortalOut ? Cfg.PortalRecipe.Value : Cfg.TrackRecipe.Value;
        }

        public static void Init()
        {
            // Cloning wood_beam needs the vanilla prefabs, so registration waits for this event.
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += Add;
            // After a server sync, the recipes and station are re-applied so local pieces match
            // the synced values.
            Jotunn.Managers.SynchronizationManager.OnConfigurationSynchronized += (_, __) => ApplyConfig();
            Cfg.TrackRecipe.SettingChanged += (_, __) => ApplyConfig();
            Cfg.TrackStation.SettingChanged += (_, __) => ApplyConfig();
            Cfg.PortalRecipe.SettingChanged += (_, __) => ApplyConfig();
        }

        /// <summary>
        /// Re-applies the recipe and the crafting station to every piece we made, and to the standing wall as well.
        /// </summary>
        public static void ApplyConfig()
        {
            for (int i = 0; i < Prefabs.Count; i++)
            {
                UnityEngine.GameObject p = Prefabs[i];
                // Rebuild adds a SledTrack before a prefab enters Prefabs, so the spec can be read
                // back from it here.
                if (p != null) Pieces.Apply(p, RecipeOf(p.GetComponent<SledTrack>().Spec), Cfg.TrackStation.Value);
            }
            if (CurveWall.Shown != null) Pieces.Apply(CurveWall.Shown, WallRecipe, Cfg.TrackStation.Value);
        }

        private static void Add()
        {
            try
            {
                // A spec that throws stops the rest of the loop and the wall registration; the
                // error is only logged.
                foreach (TrackSpec spec in TrackSpec.All) AddOne(spec);
                CurveWall.Register(WallRecipe, Cfg.TrackStation.Value);
            }
            catch (System.Exception e)
            {
                SleddingPlugin.Log.LogError("Could not register the sled runs: " + e);
            }
            finally
            {
                // Unsubscribing in finally makes registration run once, even when it failed.
                Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable -= Add;
            }
        }

        private static void AddOne(TrackSpec spec)
        {
            TrackModel m = TrackModel.Create(spec);
            // The icon camera angle: curve, broad, entry, merge and plate pieces are yawed 205°
            // and then tilted 30° (42° when broad); the rest are yawed 250° and tilted 12°.
            UnityEngine.Quaternion turn = spec.IsCurve || spec.IsBroad || spec.Kind == TrackKind.Entry
                || spec.Kind == TrackKind.Merge || spec.Kind == TrackKind.Plate
                ? UnityEngine.Quaternion.Euler(spec.IsBroad ? 42f : 30f, 0f, 0f) * UnityEngine.Quaternion.Euler(0f, 205f, 0f)
                : UnityEngine.Quaternion.Euler(12f, 0f, 0f) * UnityEngine.Quaternion.Euler(0f, 250f, 0f);
            UnityEngine.Sprite icon = Pieces.RenderIcon(m.Root, turn);

            Jotunn.Configs.PieceConfig cfg = new Jotunn.Configs.PieceConfig
            {
                Name = "$" + spec.Prefab,
                Description = "$sledrun_desc_" + DescriptionOf(spec),
                PieceTable = "Hammer",
                Category = CategoryOf(spec),
                CraftingStation = (Cfg.TrackStation.Value ?? "").Trim(),
                Icon = icon
            };
            // Each entry parsed from the recipe string becomes one build requirement.
            foreach (Jotunn.Configs.RequirementConfig rc in Pieces.ParseRecipe(RecipeOf(spec))) cfg.AddRequirement(rc);

            // Outside the Hammer the piece is only registered as a prefab, with its piece fields set by hand.
            if (!InHammer(spec))
            {
                UnityEngine.GameObject piece = Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(spec.Prefab, BasePrefab);
                // Without a clone the model would be left orphaned, so it is destroyed.
                if (piece == null) { UnityEngine.Object.Destroy(m.Root); return; }
                Rebuild(piece, spec, m);
                Piece pc = piece.GetComponent<Piece>();
                pc.m_name = cfg.Name;
                pc.m_description = cfg.Description;
                pc.m_icon = icon;
                // With no PieceConfig applied, the recipe and station are set by hand here.
                Pieces.Apply(piece, RecipeOf(spec), Cfg.TrackStation.Value);
                Jotunn.Managers.PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(piece, true));
                Prefabs.Add(piece);
                return;
            }

            Jotunn.Entities.CustomPiece custom = new Jotunn.Entities.CustomPiece(spec.Prefab, BasePrefab, cfg);
            if (custom.PiecePrefab == null)
            {
                SleddingPlugin.Log.LogError("Cloning " + BasePrefab + " failed; no " + spec.Prefab + ".");
                UnityEngine.Object.Destroy(m.Root);
                return;
            }
            Rebuild(custom.PiecePrefab, spec, m);
            // A blank station setting clears the station the clone inherited, so the piece can be
            // built anywhere.
            if (string.IsNullOrWhiteSpace(Cfg.TrackStation.Value)) custom.Piece.m_craftingStation = null;
            Jotunn.Managers.PieceManager.Instance.AddPiece(custom);
            Prefabs.Add(custom.PiecePrefab);
        }

        /// <summary>The piece description key per shape.</summary>
        private static string DescriptionOf(TrackSpec s)
        {
            // A broad piece with the same gauge at both ends is "triple" or "wide". For example, a
            // broad straight whose In and Out are both Triple gets "triple".
            if (s.In == s.Out && s.IsBroad && (s.Kind == TrackKind.Straight || s.Kind == TrackKind.Crest
                || s.Kind == TrackKind.Dip || s.Kind == TrackKind.Curve))
                return s.In == Gauge.Triple ? "triple" : "wide";
            // Slopes of -0.1 and 0 give a max of 0 and a min below 0, so that piece is described
            // as "up".
            if ((s.Kind == TrackKind.Straight || s.Kind == TrackKind.Crest || s.Kind == TrackKind.Dip)
                && System.Math.Max(s.Slope0, s.Slope1) <= 0f && System.Math.Min(s.Slope0, s.Slope1) < 0f)
                return "up";
            // Every other case uses the kind's name, so a plain Curve gets "curve".
            return s.Kind.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Replaces the cloned beam's children and colliders with the run: its model, a mesh collider,
        /// snap points, wear settings, gate or portal parts, and the joint data a sled track needs.
        /// </summary>
        private static void Rebuild(UnityEngine.GameObject prefab, TrackSpec spec, TrackModel model)
        {
            UnityEngine.Transform tf = prefab.transform;
            // The loop walks backwards because each DestroyImmediate shifts the later children
            // down. Objects must be gone at once, because the new children and colliders are added
            // right after.
            for (int i = tf.childCount - 1; i >= 0; i--) UnityEngine.Object.DestroyImmediate(tf.GetChild(i).gameObject);
            // The beam's own colliders are removed, so only the run's mesh collider remains.
            foreach (UnityEngine.Collider c in prefab.GetComponents<UnityEngine.Collider>()) UnityEngine.Object.DestroyImmediate(c);

            UnityEngine.GameObject root = model.Root;
            root.transform.SetParent(tf, false);
            root.SetActive(true);
            // The model takes the prefab's layer, so physics and raycasts that filter by layer see
            // it like the piece.
            SetLayer(root, prefab.layer);

            UnityEngine.MeshCollider col = prefab.AddComponent<UnityEngine.MeshCollider>();
            col.sharedMesh = model.Collision;
            // The collider stays non-convex so that the hollow of the run is kept exactly.
            col.convex = false;

            for (int i = 0; i < model.Snaps.Count; i++)
            {
                UnityEngine.GameObject sp = new UnityEngine.GameObject("_snappoint" + i) { tag = "snappoint" };
                sp.transform.SetParent(tf, false);
                sp.transform.localPosition = model.Snaps[i];
            }

            WearNTear wnt = prefab.GetComponent<WearNTear>();
            if (wnt != null)
            {
                // All three wear states point at the run model, since the beam's meshes were
                // destroyed above.
                wnt.m_new = root;
                wnt.m_worn = root;
                wnt.m_broken = root;
                wnt.m_health = 600f;
                wnt.m_noRoofWear = true;
                wnt.m_fragmentRoots = null;
            }

            Piece piece = prefab.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_groundOnly = false;
                piece.m_noInWater = false;
                piece.m_allowedInDungeons = false;
                piece.m_clipEverything = true;
            }

            // Only gates and portals have a GateZ of zero or more; every other run skips this
            // block.
            if (model.GateZ >= 0f)
            {
                // A capsule collider for each of the gate's logs.
                foreach (var post in model.Logs)
                {
                    UnityEngine.GameObject log = new UnityEngine.GameObject("gate_log") { layer = prefab.layer };
                    log.transform.SetParent(tf, false);
                    log.transform.localPosition = (post.A + post.B) * 0.5f;
                    // The log's Y axis is turned to follow A to B, which matches direction = 1 on
                    // the capsule below.
                    log.transform.localRotation = UnityEngine.Quaternion.FromToRotation(UnityEngine.Vector3.up, post.B - post.A);
                    UnityEngine.CapsuleCollider pc = log.AddComponent<UnityEngine.CapsuleCollider>();
                    pc.direction = 1;
                    pc.radius = post.R;
                    // The height adds both end caps. Ends 2 m apart with a radius of 0.15 give
                    // 2.3.
                    pc.height = UnityEngine.Vector3.Distance(post.A, post.B) + 2f * post.R;
                }

                // Half width of the line: the floor, the bank and a margin.
                float half = spec.FloorHalfAt(0.5f) + TrackSpec.BankWidth(0.75f, 72f) + 0.4f;
                // Portals get a portal component and a light; every other gate gets a SledGate.
                if (spec.Kind == TrackKind.PortalIn || spec.Kind == TrackKind.PortalOut)
                {
                    SledPortal pt = prefab.AddComponent<SledPortal>();
                    // PortalOut is the exit and PortalIn the entrance.
                    pt.m_exit = spec.Kind == TrackKind.PortalOut;
                    pt.m_lineZ = model.GateZ;
                    pt.m_half = half;

                    // A blue point light over the threshold.
                    UnityEngine.GameObject l = new UnityEngine.GameObject("light");
                    l.transform.SetParent(tf, false);
                    l.transform.localPosition = new UnityEngine.Vector3(0f, 1.8f, model.GateZ);
                    UnityEngine.Light light = l.AddComponent<UnityEngine.Light>();
                    light.type = UnityEngine.LightType.Point;
                    light.color = new UnityEngine.Color(0.45f, 0.8f, 1f);
                    light.range = 7f;
                    light.intensity = 1.4f;
                    light.shadows = UnityEngine.LightShadows.None;
                }
                else
                {
                    SledGate gate = prefab.AddComponent<SledGate>();
                    // Any gate kind other than Start or Checkpoint becomes a Finish.
                    gate.m_role = spec.Kind == TrackKind.Start ? SledGate.Role.Start
                        : spec.Kind == TrackKind.Checkpoint ? SledGate.Role.Checkpoint : SledGate.Role.Finish;
                    gate.m_lineZ = model.GateZ;
                    gate.m_half = half;
                }
            }

            SledTrack track = prefab.AddComponent<SledTrack>();
            track.m_specId = spec.Id;
            track.m_endPos = model.EndPos;
            track.m_endYaw = model.EndYaw;
            // These four arrays share one index per joint. Placement matches joints through them:
            // opposite end kinds, equal gauge, and position and yaw to fit the ghost onto a free
            // joint.
            track.m_jointPos = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(model.Joints, j => j.Pos));
            track.m_jointYaw = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(model.Joints, j => j.Yaw));
            track.m_jointGauge = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(model.Joints, j => (int)j.Gauge));
            track.m_jointEnd = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(model.Joints, j => j.FirstEnd));
            // The midpoint at t = 0.5 becomes m_mid, which placement weighs against the aim point.
            spec.PointAt(0.5f, out float mx, out float my, out float mz);
            track.m_mid = new UnityEngine.Vector3(mx, my, mz);
        }

        private static void SetLayer(UnityEngine.GameObject go, int layer)
        {
            go.layer = layer;
            // The layer is set through the whole model tree, not just its root.
            foreach (UnityEngine.Transform child in go.transform) SetLayer(child.gameObject, layer);
        }
    }
}
