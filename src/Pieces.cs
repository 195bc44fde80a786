using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Sledding.Core;
using Sledding.Gameplay;
using Sledding.Visual;
using UnityEngine;

namespace Sledding
{
    /// <summary>
    /// The sled pieces: clones of the vanilla Cart whose children, cart script
    /// and colliders are replaced by the sled model, its own colliders, a cargo
    /// box and seats. Recipes, stations and cargo size come from the config.
    /// </summary>
    public static class Pieces
    {
        private const string BasePrefab = "Cart";

        public const string SledCategory = "SledSleds";
        /// <summary>
        /// Filled only for sleds whose clone succeeded, so ApplyConfig silently skips any spec that
        /// failed to register.
        /// </summary>
        private static readonly Dictionary<SledSpec, GameObject> Prefabs = new Dictionary<SledSpec, GameObject>();
        /// <summary>
        /// Indexed like SledSpec.All. An entry stays null when headless or when rendering failed.
        /// </summary>
        public static Sprite[] Icons { get; } = new Sprite[SledSpec.All.Length];

        /// <summary>Reapply the configured recipes when a world starts.</summary>
        [HarmonyPatch(typeof(Game), "Start")]
        private static class ApplyOnWorldStart
        {
            /// <summary>
            /// Runs after Game.Start, so item and station names that could not be resolved at
            /// registration get another lookup.
            /// </summary>
            private static void Postfix() => Pieces.ApplyConfig();
        }

        /// <summary>Register the sleds once vanilla prefabs exist and follow config changes.</summary>
        public static void Init()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Add;
            SynchronizationManager.OnConfigurationSynchronized += (_, __) => ApplyConfig();
            // Instant effect while editing, both standalone and from the server.
            for (int i = 0; i < SledSpec.All.Length; i++)
            {
                // Any change to any of these entries reapplies every sled, not just sled i, so the
                // handler needs no captured index.
                ConfigEntry<string>[] cfgs = { Cfg.Recipe[i], Cfg.Station[i], Cfg.Cargo[i] };
                foreach (ConfigEntry<string> cfg in cfgs)
                    cfg.SettingChanged += (_, __) => ApplyConfig();
            }
        }

        /// <summary>
        /// Reapply the configured recipes and stations to the registered sleds.
        /// Pushed over the server connection when a client joins.
        /// </summary>
        public static void ApplyConfig()
        {
            for (int i = 0; i < SledSpec.All.Length; i++)
            {
                SledSpec spec = SledSpec.All[i];
                // The Unity null check also skips a prefab that was destroyed after it was stored.
                if (Prefabs.TryGetValue(spec, out GameObject p) && p != null)
                {
                    Apply(p, Cfg.Recipe[i].Value, Cfg.Station[i].Value);
                    Container c = p.GetComponentInChildren<Container>(true);
                    if (c != null)
                        Cfg.CargoOf(spec, out c.m_width, out c.m_height);
                }
            }
        }

        /// <summary>Item prefab or crafting station prefab, or null.</summary>
        internal static GameObject FindPrefab(string name)
        {
            // Null or empty names return null without touching any registry.
            if (string.IsNullOrEmpty(name)) return null;
            GameObject go = null;
            // Lookup order is ObjectDB items, then ZNetScene, then Jotunn's registry, and the
            // first hit wins. An exception from the last one yields null.
            if (ObjectDB.instance != null) go = ObjectDB.instance.GetItemPrefab(name);
            if (go == null && ZNetScene.instance != null) go = ZNetScene.instance.GetPrefab(name);
            if (go == null)
                try { go = PrefabManager.Instance.GetPrefab(name); }
                catch (Exception) { }
            return go;
        }

        /// <summary>Write a recipe and station onto a piece prefab.</summary>
        internal static void Apply(GameObject prefab, string recipe, string station)
        {
            try
            {
                Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                if (piece == null) return;

                var reqs = new List<Piece.Requirement>();
                foreach (RequirementConfig rc in ParseRecipe(recipe))
                {
                    ItemDrop item = FindPrefab(rc.Item)?.GetComponent<ItemDrop>();
                    // An unknown item drops only that entry. The rest of the recipe still applies.
                    if (item == null)
                    {
                        SleddingPlugin.Log.LogWarning($"{prefab.name} recipe: unknown item '{rc.Item}'.");
                        continue;
                    }
                    reqs.Add(new Piece.Requirement { m_resItem = item, m_amount = rc.Amount, m_recover = true });
                }
                // If no entry resolves, the previous resources stay. An empty or fully invalid
                // recipe never makes the piece free.
                if (reqs.Count > 0) piece.m_resources = reqs.ToArray();

                // A blank station removes the requirement. An unknown name keeps whatever station
                // was set before.
                if (string.IsNullOrWhiteSpace(station))
                    piece.m_craftingStation = null;
                else
                {
                    CraftingStation cs = FindPrefab(station.Trim())?.GetComponent<CraftingStation>();
                    if (cs != null) piece.m_craftingStation = cs;
                    else SleddingPlugin.Log.LogWarning($"{prefab.name} station: unknown crafting station '{station}'.");
                }
            }
            catch (Exception e)
            {
                SleddingPlugin.Log.LogWarning($"Could not apply the recipe of {prefab?.name}: {e.Message}");
            }
        }

        private static void Add()
        {
            try
            {
                // Must come before the models are built, because Rebuild maps every material
                // through Mats.Moving.
                Mats.Init();
                // The sled tab plus the track kit, race and field tabs.
                foreach (string category in new[] { SledCategory, "SledKitFloor", "SledKitCurves", "SledKitSides", "SledRace", "SledField" })
                    PieceManager.Instance.AddPieceCategory(category);
                for (int i = 0; i < SledSpec.All.Length; i++)
                {
                    SledSpec spec = SledSpec.All[i];
                    SledLayout layout = SledModel.Create(spec);
                    // Rendered before Register reparents layout.Root into the prefab. RenderIcon
                    // works on a copy, so the model itself is not moved.
                    Icons[i] = RenderIcon(layout.Root, Quaternion.Euler(-24f, 128f, 0f));
                    GameObject prefab = Register(spec, Cfg.Recipe[i].Value, Cfg.Station[i].Value, Icons[i], layout);
                    if (prefab != null) Prefabs[spec] = prefab;
                }
            }
            catch (Exception e)
            {
                SleddingPlugin.Log.LogError("Could not register the sleds: " + e);
            }
            finally
            {
                // Unsubscribed in finally so registration runs at most once, even after a failure.
                // A second run would add the pieces again.
                PrefabManager.OnVanillaPrefabsAvailable -= Add;
            }
        }

        private static GameObject Register(SledSpec spec, string recipe, string station, Sprite icon, SledLayout layout)
        {
            var info = new PieceConfig
            {
                Name = "$" + spec.Prefab,
                Description = "$" + spec.Prefab + "_desc",
                PieceTable = "Hammer",
                Category = SledCategory,
                CraftingStation = station ?? "",
                Icon = icon,
            };
            foreach (RequirementConfig r in ParseRecipe(recipe)) info.AddRequirement(r);

            // Clone Cart for the build cost, repair, crafting stations and the
            // placement ghost.
            var custom = new CustomPiece(spec.Prefab, BasePrefab, info);
            if (custom.PiecePrefab == null)
            {
                SleddingPlugin.Log.LogError($"Cloning {BasePrefab} failed; no {spec.Prefab}.");
                // The model was never parented to a prefab, so nothing else would destroy it.
                UnityEngine.Object.Destroy(layout.Root);
                return null;
            }
            // The clone carries Cart's Piece. Clearing the station here means a blank setting
            // never inherits Cart's station.
            if (string.IsNullOrWhiteSpace(station))
            {
                Piece p = custom.PiecePrefab.GetComponent<Piece>();
                if (p != null) p.m_craftingStation = null;
            }
            Rebuild(custom.PiecePrefab, spec, layout);
            PieceManager.Instance.AddPiece(custom);
            return custom.PiecePrefab;
        }

        private static PhysicsMaterial _slick;
        private static PhysicsMaterial Slick =>
            _slick != null ? _slick : _slick = new PhysicsMaterial("sled_slick")
            {
                dynamicFriction = 0f,
                staticFriction = 0f,
                bounciness = 0f,
                frictionCombine = PhysicsMaterialCombine.Minimum,
                bounceCombine = PhysicsMaterialCombine.Minimum,
            };

        /// <summary>
        /// Strip the cart down: its children (except the container), its Vagon
        /// script, impact effect, LOD group and colliders go; the sled model,
        /// frictionless colliders, the cargo box, the sled script and its seats
        /// are added.
        /// </summary>
        private static void Rebuild(GameObject prefab, SledSpec spec, SledLayout layout)
        {
            Transform root = prefab.transform;
            int vehicleLayer = LayerMask.NameToLayer("vehicle");

            // The cargo box survives; everything else that belongs to the cart
            // goes. DestroyImmediate, because the prefab is being edited.
            Container container = prefab.GetComponentInChildren<Container>(true);
            // The loop below spares only direct children of root. The container is lifted to root
            // first so it is not destroyed along with its original parent.
            if (container != null) container.transform.SetParent(root, false);
            // Iterates backwards because each destroy shifts the remaining child indices.
            for (int i = root.childCount - 1; i >= 0; i--)
            {
                if (container != null && root.GetChild(i) == container.transform) continue;
                UnityEngine.Object.DestroyImmediate(root.GetChild(i).gameObject);
            }

            // The cart script, its impact sounds, its LOD group and the
            // placement-ghost toggle.
            foreach (Type t in new[] { typeof(Vagon), typeof(ImpactEffect), typeof(LODGroup), typeof(DisableInPlacementGhost) })
                foreach (UnityEngine.Component c in prefab.GetComponents(t))
                    UnityEngine.Object.DestroyImmediate(c);
            // All root colliders go. The sled's own colliders live on the "colliders" child built
            // below.
            foreach (Collider c in prefab.GetComponents<Collider>())
                UnityEngine.Object.DestroyImmediate(c);

            // The sled model.
            GameObject visual = layout.Root;
            visual.transform.SetParent(root, false);
            // Swap the materials of every renderer in the model.
            foreach (Renderer r in visual.GetComponentsInChildren<Renderer>(true))
                r.sharedMaterials = Array.ConvertAll(r.sharedMaterials, Mats.Moving);
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            // The model takes the prefab's layer on every descendant, not just its root.
            SetLayer(visual, prefab.layer);

            // Colliders on a child on the vehicle layer; runners, hull and bow
            // all use the frictionless material.
            var colliders = new GameObject("colliders");
            colliders.transform.SetParent(root, false);
            colliders.layer = vehicleLayer;
            // Runner capsules run along z and are 0.1 longer than the flat section, so their 0.05
            // end caps sit at its ends. For example, FlatBack -0.8 and FlatFront 1.0 give a height
            // of 1.9 centred at z 0.1.
            float flatLength = layout.FlatFront - layout.FlatBack;
            // s takes -1 then 1, giving one runner at each side, at ±RunnerX.
            for (int s = -1; s <= 1; s += 2)
            {
                var r = colliders.AddComponent<CapsuleCollider>();
                r.direction = 2;
                r.radius = 0.05f;
                r.height = flatLength + 0.1f;
                r.center = new Vector3(s * layout.RunnerX, 0.13f, (layout.FlatBack + layout.FlatFront) * 0.5f);
                r.sharedMaterial = Slick;
            }
            var hull = colliders.AddComponent<BoxCollider>();
            hull.center = layout.Hull.center;
            hull.size = layout.Hull.size;
            hull.sharedMaterial = Slick;
            // The bow nose, across the full width of the sled.
            var bow = colliders.AddComponent<CapsuleCollider>();
            // Direction 0 lays the capsule along x, and a height of spec.Width spans the whole
            // sled.
            bow.direction = 0;
            bow.center = layout.BowCenter;
            bow.radius = layout.BowRadius;
            bow.height = spec.Width;
            bow.sharedMaterial = Slick;

            // Cargo.
            if (container != null)
            {
                Transform cargo = container.transform;
                for (int i = cargo.childCount - 1; i >= 0; i--)
                    UnityEngine.Object.DestroyImmediate(cargo.GetChild(i).gameObject);
                // Only the cart's visuals and colliders go. The Container and any other components
                // stay.
                foreach (UnityEngine.Component c in cargo.GetComponents<UnityEngine.Component>())
                    if (c is Collider || c is MeshRenderer || c is MeshFilter) UnityEngine.Object.DestroyImmediate(c);
                cargo.name = "cargo";

                // 1.2 above the cargo area's centre; the box collider is placed
                // back over the cargo area itself.
                cargo.localPosition = layout.Cargo.center + Vector3.up * 1.2f;
                cargo.localRotation = Quaternion.identity;

                var box = cargo.gameObject.AddComponent<BoxCollider>();
                // Offsets the 1.2 lift back down, so the collider sits exactly on the cargo area.
                // For example, a cargo centre of (0, 0.3, -0.5) gives localPosition (0, 1.5, -0.5)
                // and a box centre of (0, -1.2, 0).
                box.center = layout.Cargo.center - cargo.localPosition;
                box.size = layout.Cargo.size;
                box.sharedMaterial = Slick;

                container.m_name = "$sled_cargo";
                container.m_wagon = null;                      // the cart's own wagon check
                // The container is tied to the sled's ZNetView rather than to an object of its
                // own.
                container.m_rootObjectOverride = prefab.GetComponent<ZNetView>();
                Cfg.CargoOf(spec, out container.m_width, out container.m_height);
            }

            Piece piece = prefab.GetComponent<Piece>();
            if (piece != null) piece.m_canBeRemoved = true;

            Rigidbody body = prefab.GetComponent<Rigidbody>();
            body.mass = spec.Mass;
            body.linearDamping = 0f;
            body.angularDamping = 0.8f;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;

            // The sled model stands in for every wear state; hit and destroyed
            // effects are taken from the wood beam.
            WearNTear wear = prefab.GetComponent<WearNTear>();
            if (wear != null)
            {
                // All three wear states show the same model, so damage never swaps the visuals.
                wear.m_new = visual;
                wear.m_worn = visual;
                wear.m_broken = visual;
                wear.m_health = spec.Health;
                wear.m_fragmentRoots = null;
                WearNTear fragment = FindPrefab("wood_beam")?.GetComponent<WearNTear>();
                if (fragment != null)
                {
                    wear.m_destroyedEffect = fragment.m_destroyedEffect;
                    wear.m_hitEffect = fragment.m_hitEffect;
                }
            }

            var sled = prefab.AddComponent<Sled>();
            sled.m_specId = spec.Id;
            sled.m_runnerX = layout.RunnerX;
            sled.m_flatBack = layout.FlatBack;
            sled.m_flatFront = layout.FlatFront;
            sled.m_loadSmall = layout.LoadSmall;
            sled.m_loadBig = layout.LoadBig;
            sled.m_tow = MeshKit.Child(root, "tow", layout.Tow, Quaternion.identity);
            sled.m_seats = new Transform[layout.Seats.Length];
            for (int i = 0; i < layout.Seats.Length; i++)
            {
                // SeatLean is optional. A missing or shorter array gives a lean of 0 for the
                // remaining seats.
                float lean = layout.SeatLean != null && i < layout.SeatLean.Length ? layout.SeatLean[i] : 0f;
                var rot = Quaternion.Euler(lean, 0, 0);
                // 8 cm above the seat point, shifted back by the hip offset of
                // the sitting pose.
                Transform anchor = MeshKit.Child(root, "seat" + i, layout.Seats[i] + new Vector3(0f, 0.08f, 0f) - rot * Sled.PoseHips, rot);
                SledSeat seat = anchor.gameObject.AddComponent<SledSeat>();
                seat.m_sled = sled;
                seat.m_index = i;
                sled.m_seats[i] = anchor;
            }
        }

        private static void SetLayer(GameObject go, int layer)
        {
            go.layer = layer;
            // Recursive, so it reaches every descendant.
            foreach (Transform c in go.transform) SetLayer(c.gameObject, layer);
        }

        /// <summary>
        /// Render the sled model for its icon through Jotunn's RenderManager,
        /// using a temporary copy placed at the origin. Returns null when
        /// headless or when rendering fails.
        /// </summary>
        internal static Sprite RenderIcon(GameObject visual, Quaternion rotation)
        {
            // Headless servers skip rendering entirely and get null icons.
            if (GUIManager.IsHeadless()) return null;
            GameObject copy = null;
            try
            {
                // The copy is destroyed in finally on both success and failure, so no stray object
                // stays in the scene.
                copy = UnityEngine.Object.Instantiate(visual);
                copy.transform.position = Vector3.zero;
                copy.transform.rotation = Quaternion.identity;
                // Show the load parts on the icon.
                foreach (Transform child in copy.transform)
                    if (child.name.StartsWith("load_", StringComparison.Ordinal))
                        child.gameObject.SetActive(true);
                return RenderManager.Instance.Render(new RenderManager.RenderRequest(copy)
                {
                    Rotation = rotation,
                    Width = 128,
                    Height = 128,
                    ParticleSimulationTime = -1f,
                    UseCache = false,
                });
            }
            catch (Exception e)
            {
                SleddingPlugin.Log.LogWarning("Icon rendering failed: " + e.Message);
                return null;
            }
            finally
            {
                if (copy != null) UnityEngine.Object.DestroyImmediate(copy);
            }
        }

        /// <summary>"Wood:4,Thongs:2" -> requirement list. Malformed entries are skipped.</summary>
        public static List<RequirementConfig> ParseRecipe(string recipe)
        {
            var result = new List<RequirementConfig>();
            if (string.IsNullOrWhiteSpace(recipe)) return result;
            // Both ',' and ';' separate entries, and empty ones are dropped. For example,
            // "Wood:4;Thongs:2,,Iron:0" gives Wood 4 and Thongs 2 and warns about "Iron:0".
            // "Wood:4:1" is also rejected.
            foreach (string part in recipe.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = part.Split(':');
                if (kv.Length == 2 && int.TryParse(kv[1].Trim(), out int amount) && amount > 0 && kv[0].Trim().Length > 0)
                    result.Add(new RequirementConfig(kv[0].Trim(), amount, 0, true));
                else
                    SleddingPlugin.Log.LogWarning($"Ignoring invalid recipe entry '{part}'.");
            }
            return result;
        }
    }
}
