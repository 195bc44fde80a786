/*
 * Builds a fixed catalogue of sled run kit pieces and registers each one as a hammer piece once
 * the vanilla prefabs exist. The catalogue holds one floor plate per KitShape, plus a half plate,
 * straw, four wedges, a bank, four leaning walls, a divider and a lip. AddOne turns an Entry into
 * a piece cloned from a beam prefab, swapping in a generated model, icon, colliders and a KitPiece
 * component that carries the entry's parameters. Each registered prefab goes into Prefabs, so
 * later setting changes or a server sync can reapply recipe and station through ApplyConfig. Names
 * yields English and German texts for every token the kit uses, derived from the same catalogue.
 * Init has to be called before the vanilla prefabs become available, or Add never runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Sledding.Core;
using Sledding.Visual;

namespace Sledding.Track.Kit
{
    public static class KitPieces
    {
        /// <summary>
        /// Every kit piece is cloned from this vanilla prefab. AddOne then strips its children and
        /// colliders, keeping its Piece and WearNTear components and retuning them.
        /// </summary>
        const string BasePrefab = "wood_beam";
        public const string FloorCategory = "SledKitFloor"; //floor plates that do not turn
        /// <summary>
        /// Floor plates whose shape has a nonzero Turn land on this page. Bank, walls, divider and
        /// lip go on the sides page.
        /// </summary>
        public const string CurveCategory = "SledKitCurves";
        public const string SideCategory = "SledKitSides";
        /// <summary>
        /// AddOne and RecipeOf pick PlateRecipe for floor and straw plates and SideRecipe for every
        /// other kind. The string is handed to Pieces.ParseRecipe or Pieces.Apply.
        /// </summary>
        const string SideRecipe = "Wood:3,Resin:1";
        const string PlateRecipe = "Wood:3,Resin:1";
        /// <summary>
        /// One catalogue row. AddOne copies its fields onto the built piece's KitPiece, so the
        /// placed piece keeps the parameters it was made from.
        /// </summary>
        public sealed class Entry
        {
            public string Prefab;       // piece prefab name
            public string Shape;        // KitShape id for floor pieces
            public KitKind Kind;
            /// <summary>
            /// AddOne passes -Width/2 as the left edge, so a plate is centred on the prefab. Width
            /// 2 spans -1 to 1, and Width 1 spans -0.5 to 0.5.
            /// </summary>
            public float Width = 2f;    // floor width: 2 = full plate, 1 = half, 0-with-taper = a wedge plate
            public float TaperL;        // floor edge slant of the left edge
            public float TaperR;        //  and of the right edge
            public float Angle = 90f;   // side height angle (90 = upright)
            public string Category;     // picks one of three kit pages on the hammer
        }
        /// <summary>
        /// Built once during static initialisation. Both Add and Names walk this list, so a new row
        /// gets a piece and its texts. A kind missing from Names' switch falls to the floor branch
        /// there.
        /// </summary>
        public static readonly List<Entry> Entries = Build();

        static List<Entry> Build()
        {
            var list = new List<Entry>();
            // Each entry's prefab name comes from the shape id, and its page from whether the
            // shape turns.
            foreach (var s in KitShape.All)               //one floor plate per shape
                list.Add(new Entry { Prefab = "sledkit_" + s.Id, Shape = s.Id, Kind = KitKind.Floor,
                    Category = s.Turn != 0 ? CurveCategory : FloorCategory });
            //half plates for widths in between, straw floors that stop a sled, wedge ends for
            //entrances that narrow and exits that widen
            list.Add(new Entry { Prefab = "sledkit_half", Shape = "straight", Kind = KitKind.Floor, Width = 1f, Category = FloorCategory });
            // Straw keeps the default full width and counts as a floor in AddOne: straw material,
            // plate recipe and 600 health.
            list.Add(new Entry { Prefab = "sledkit_straw", Shape = "straight", Kind = KitKind.Straw, Category = FloorCategory });
            // Inward wedges keep the default Width 2 and Names reads Width > 0 as narrowing. The
            // sign of each taper is interpreted by KitModel.Floor.
            list.Add(new Entry { Prefab = "sledkit_wedge_in_right", Shape = "straight", Kind = KitKind.Floor, TaperR = -2f, Category = FloorCategory }); //narrows, right edge
            list.Add(new Entry { Prefab = "sledkit_wedge_in_left", Shape = "straight", Kind = KitKind.Floor, TaperL = 2f, Category = FloorCategory });  //narrows, left edge
            // Outward wedges start from Width 0, so all of their width comes from the taper. Names
            // reads this as widening.
            list.Add(new Entry { Prefab = "sledkit_wedge_out_right", Shape = "straight", Kind = KitKind.Floor, Width = 0, TaperR = 2f, Category = FloorCategory }); //widens, right edge
            list.Add(new Entry { Prefab = "sledkit_wedge_out_left", Shape = "straight", Kind = KitKind.Floor, Width = 0, TaperL = -2f, Category = FloorCategory });  //widens, left edge
            list.Add(new Entry { Prefab = "sledkit_bank", Kind = KitKind.Bank, Category = SideCategory });
            // The int cast gives the name suffix, for example sledkit_wall_75. The angle itself
            // stays a float on the entry.
            foreach (var angle in new[] { 90f, 75f, 60f, 45f })
                list.Add(new Entry { Prefab = "sledkit_wall_" + (int)angle, Kind = KitKind.Wall, Angle = angle, Category = SideCategory });
            list.Add(new Entry { Prefab = "sledkit_divider", Kind = KitKind.Divider, Category = SideCategory });
            list.Add(new Entry { Prefab = "sledkit_lip", Kind = KitKind.Lip, Category = SideCategory });
            return list;
        }

        /// <summary>
        /// Init subscribes once per call. The station, recipe and sync handlers all funnel into
        /// ApplyConfig.
        /// </summary>
        public static void Init()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Add;
            //the station setting moves the kit pieces to another crafting station
            Cfg.TrackStation.SettingChanged += (_, __) => ApplyConfig();
            // the gates, portals and start blocks follow their recipes too, also when synchronized
            Cfg.TrackRecipe.SettingChanged += (_, __) => ApplyConfig();
            Cfg.PortalRecipe.SettingChanged += (_, __) => ApplyConfig();
            // A sync can replace local values with the server's, so pieces are re-costed
            // afterwards as well.
            SynchronizationManager.OnConfigurationSynchronized += (_, __) => ApplyConfig();
        }

        //registered kit prefabs, gates and start blocks, updated when a setting changes
        internal static readonly List<GameObject> Prefabs = new List<GameObject>();

        /// <summary>
        /// Unity's overloaded null check also skips prefabs that have since been destroyed. Each
        /// live prefab gets its recipe from RecipeOf and the current station string.
        /// </summary>
        public static void ApplyConfig()
        {
            foreach (var p in Prefabs)
                if (p != null)
                    Pieces.Apply(p, RecipeOf(p), Cfg.TrackStation.Value);
        }

        // A start block's cost is its own (null leaves it); gates and portals take their settings.
        static string RecipeOf(GameObject p)
        {
            // Kit pieces need only their IsFloor flag. For gates, only the two portal kinds take
            // the portal recipe; every other gate kind takes the track recipe.
            var k = p.GetComponent<KitPiece>();
            if (k != null) return k.IsFloor ? PlateRecipe : SideRecipe;
            var g = p.GetComponent<KitGate>();
            if (g == null) return null;
            return g.m_kind == KitGate.Kind.PortalIn || g.m_kind == KitGate.Kind.PortalOut ? Cfg.PortalRecipe.Value : Cfg.TrackRecipe.Value;
        }

        /// <summary>
        /// Registers catalogue pieces first, then gates and start blocks. An exception in any entry
        /// skips every later entry and the gate and block registration, and is only logged.
        /// </summary>
        static void Add()
        {
            try
            {
                foreach (var e in Entries) AddOne(e);
                KitGate.Register(Cfg.TrackRecipe.Value, Cfg.PortalRecipe.Value, Cfg.TrackStation.Value);
                KitBlock.Register(Cfg.TrackStation.Value);
            }
            catch (Exception ex) { SleddingPlugin.Log.LogError("Could not register the run kit: " + ex); }
            finally { PrefabManager.OnVanillaPrefabsAvailable -= Add; }
        }

        /// <summary>
        /// Steps: build the model under a detached root, render its icon, clone the beam, replace
        /// its visuals and colliders, retune WearNTear and Piece, attach SledTrack and KitPiece,
        /// then register.
        /// </summary>
        static void AddOne(Entry e)
        {
            // Side entries carry no Shape and are built along the straight shape.
            var shape = KitShape.Find(e.Shape ?? "straight");
            bool floor = e.Kind == KitKind.Floor || e.Kind == KitKind.Straw;
            var root = new GameObject(e.Prefab + "_model");  //2 m across, 4 m along
            // The root stays inactive until it is parented under the piece prefab further down.
            root.SetActive(false);
            // Straw gets straw, the lip gets wood, floors and the bank get snow, and walls and the
            // divider get wall snow.
            var mat = e.Kind == KitKind.Straw ? TrackMats.Straw : e.Kind == KitKind.Lip ? Mats.Wood
                : (floor || e.Kind == KitKind.Bank ? TrackMats.Snow : TrackMats.WallSnow);
            var m = floor
                ? KitModel.Floor(shape, 0f, -e.Width * 0.5f, e.Width, e.TaperL, e.TaperR)
                : KitModel.Side(shape, 0f, 1f, 1, e.Kind, e.Angle, Vector2.zero, 0f, null, null);
            // Both mesh parts are kept as MeshFilters so KitPiece can reach them later.
            var snow = MeshKit.Part(root.transform, "snow", m.Snow, mat).GetComponent<MeshFilter>();
            var wood = MeshKit.Part(root.transform, "wood", m.Wood, Mats.Wood).GetComponent<MeshFilter>();
            GameObject plate = null;
            if (!floor)   //side parts are shown on a full plate in their icon
            {
                // A full plate from -1 spanning 2 m, the same span as a default floor entry, so
                // the icon shows a side part standing on a plate edge.
                var b = KitModel.Floor(shape, 0f, -1f, 2f, 0f, 0f);
                plate = MeshKit.Part(root.transform, "icon_plate", b.Snow, TrackMats.Snow).gameObject;
            }
            // Turning shapes and all side parts use the angled view. Ramps use the low side view.
            // Flat straight plates, including straw, half and wedges, use the plain top view.
            var view = shape.Turn != 0 || !floor ? Quaternion.Euler(35, 0, 0) * Quaternion.Euler(0, 205, 0)
                : shape.Bend != 0 ? Quaternion.Euler(8, 0, 0) * Quaternion.Euler(0, 270, 0)  //up-ramps and down-ramps read as a slope from the side
                : Quaternion.Euler(30, 0, 0) * Quaternion.Euler(0, 220, 0);
            var icon = Pieces.RenderIcon(root, view);
            // Destroyed right after rendering, so the plate never becomes part of the prefab's
            // model.
            if (plate != null) UnityEngine.Object.DestroyImmediate(plate);  //the plate only serves the icon

            var pieceConfig = new PieceConfig
            {
                Name = "$" + e.Prefab,
                Description = "$" + e.Prefab + "_desc",
                PieceTable = "Hammer",
                Category = e.Category,
                CraftingStation = (Cfg.TrackStation.Value ?? "").Trim(),
                Icon = icon
            };
            foreach (var r in Pieces.ParseRecipe(floor ? PlateRecipe : SideRecipe))
                pieceConfig.AddRequirement(r);
            var cp = new CustomPiece(e.Prefab, BasePrefab, pieceConfig);
            // When no prefab results, the detached model is destroyed and the entry is neither
            // added to the PieceManager nor to Prefabs.
            if (cp.PiecePrefab == null) { UnityEngine.Object.Destroy(root); return; }
            var prefab = cp.PiecePrefab;
            //strip the beam's children and colliders
            var pt = prefab.transform;
            // Runs backwards because each removal shifts the following child indices.
            // DestroyImmediate clears the beam's visuals before the new root is attached.
            for (int i = pt.childCount - 1; i >= 0; i--) UnityEngine.Object.DestroyImmediate(pt.GetChild(i).gameObject);
            // The beam's own colliders go as well, so only the kit meshes collide.
            foreach (var c in prefab.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(c);
            root.transform.SetParent(pt, false);
            root.SetActive(true);
            // Recursive, so every generated mesh part shares the prefab's layer.
            SetLayer(root, prefab.layer);

            // The collision mesh comes from the model builder separately from the visible snow and
            // wood meshes.
            var col = prefab.AddComponent<MeshCollider>();
            col.sharedMesh = m.Collider;
            col.convex = false;
            MeshCollider outer = null;
            // Floors get only the main collider. Side parts add a child collider using the model's
            // Outer mesh.
            if (!floor)
            {
                //side parts also get an outer collider on the non-solid piece layer
                var go = new GameObject("outer");
                go.transform.SetParent(prefab.transform, false);
                go.layer = LayerMask.NameToLayer("piece_nonsolid");
                outer = go.AddComponent<MeshCollider>();
                outer.sharedMesh = m.Outer;
                outer.convex = false;
            }

            var wear = prefab.GetComponent<WearNTear>();
            if (wear != null)
            {
                // All three wear states point at the same root, so the model does not swap as the
                // piece takes damage.
                wear.m_new = wear.m_worn = wear.m_broken = root;
                // Floors and straw get 600 health, all side parts 400.
                wear.m_health = floor ? 600f : 400f;
                wear.m_noRoofWear = true;  //runs lie in the open
                wear.m_fragmentRoots = null;
            }
            var piece = prefab.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_groundOnly = false;     //bridges and overpasses
                piece.m_noInWater = false;      //runs may end in water
                piece.m_allowedInDungeons = false;
                piece.m_clipEverything = true;
            }
            prefab.AddComponent<SledTrack>().m_specId = "";
            // The runtime component receives the entry's parameters, the resolved shape id, and
            // the mesh filters and colliders created above.
            var kp = prefab.AddComponent<KitPiece>();
            kp.m_kind = e.Kind;
            kp.m_shape = shape.Id;
            kp.m_width = e.Width;
            kp.m_taperL = e.TaperL;
            kp.m_taperR = e.TaperR;
            kp.m_angle = e.Angle;
            kp.m_snow = snow;
            kp.m_wood = wood;
            kp.m_collider = col;
            kp.m_outer = outer;

            //an empty station setting means no crafting station
            if (string.IsNullOrWhiteSpace(Cfg.TrackStation.Value))
                cp.Piece.m_craftingStation = null;
            // Registration comes last, after the prefab is fully rebuilt.
            PieceManager.Instance.AddPiece(cp);
            // Tracked here so ApplyConfig can later reapply recipe and station to it.
            Prefabs.Add(prefab);
        }

        /// <summary>
        /// Depth-first: sets the layer on the object, then recurses into each child.
        /// </summary>
        static void SetLayer(GameObject go, int layer)
        {
            go.layer = layer;
            foreach (Transform t in go.transform) SetLayer(t.gameObject, layer);
        }

        /// <summary>
        /// Yields (token, English, German) triples. First come the three category tokens and the
        /// kit's messages, then a name and a _desc token per catalogue entry.
        /// </summary>
        public static IEnumerable<(string token, string en, string de)> Names()
        {
            // Category tokens are jotunn_cat_ followed by the lower-cased category constant, for
            // example SledKitFloor becomes jotunn_cat_sledkitfloor.
            yield return ("jotunn_cat_sledkitfloor", "Run: floor", "Bahn: Boden");
            yield return ("jotunn_cat_sledkitcurves", "Run: curves", "Bahn: Kurven");
            yield return ("jotunn_cat_sledkitsides", "Run: sides", "Bahn: Seitenteile");
            // {0} and {1} are format placeholders filled in by the code that shows these messages.
            yield return ("sledkit_keys", "Run kit: [{0}] next piece, [Shift+{0}] back · [{1}] extend the run you look at", "Bahnbaukasten: [{0}] nächstes Teil, [Umschalt+{0}] zurück · [{1}] Bahn verlängern, auf die du schaust");
            yield return ("sledkit_extend_none", "No open end of a run kit run here", "Hier ist kein offenes Ende einer Baukasten-Bahn");
            yield return ("sledkit_extend_cost", "Not enough: {0} {1} needed", "Nicht genug: {0} {1} nötig");
            yield return ("sledkit_extended", "Run extended: {0} pieces", "Bahn verlängert: {0} Teile");
            foreach (var e in Entries)
            {
                string en, de;
                switch (e.Kind)
                {
                    case KitKind.Straw:
                        en = "Run floor: straw";
                        de = "Bahnboden: Stroh";
                        yield return (e.Prefab, en, de);
                        yield return (e.Prefab + "_desc", "A floor plate of straw: it stops a sled from any speed in a few plates, unharmed. Lay three or four at a run's end.", "Eine Bodenplatte aus Stroh: hält einen Schlitten aus jedem Tempo in wenigen Platten an, ohne Schaden. Drei oder vier ans Ende einer Bahn legen.");
                        break;
                    case KitKind.Bank:
                        en = "Run side: bank";
                        de = "Bahnseite: Bande";
                        yield return (e.Prefab, en, de);
                        yield return (e.Prefab + "_desc", "A low curved bank on a floor plate's edge, as high as a run's (0.75 m): the sled rides up it. Walls go on top of it.", "Eine niedrige, gerundete Bande auf der Kante einer Bodenplatte, so hoch wie die einer Bahn (0,75 m): Der Schlitten fährt an ihr hoch. Wände lassen sich darauf setzen.");
                        break;
                    case KitKind.Wall:
                        // The 89 threshold catches the 90° wall. A 75° wall reads "Run side: wall,
                        // leaning 75°".
                        en = e.Angle >= 89f ? "Run side: wall, upright" : string.Format("Run side: wall, leaning {0:0}°", e.Angle);
                        de = e.Angle >= 89f ? "Bahnseite: Wand, senkrecht" : string.Format("Bahnseite: Wand, geneigt {0:0}°", e.Angle);
                        yield return (e.Prefab, en, de);
                        yield return (e.Prefab + "_desc", "A wall 0.8 m high on a floor plate's edge, or on the bank or wall already there: stack them as high as you like; leaning out, for curves taken fast. Walls side by side along a run join without a seam.", "Eine 0,8 m hohe Wand auf der Kante einer Bodenplatte oder auf der Bande oder Wand, die dort schon steht: beliebig hoch stapelbar; nach außen geneigt für schnelle Kurven. Wände nebeneinander entlang der Bahn gehen ohne Fuge ineinander über.");
                        break;
                    case KitKind.Lip:
                        en = "Run side: lip";
                        de = "Bahnseite: Abschlusslippe";
                        yield return (e.Prefab, en, de);
                        yield return (e.Prefab + "_desc", "A wooden lip on top of a bank or wall (or right on a plate's edge), curling in over the run: a sled riding up the side meets it from below and is turned back in instead of flying out. It closes the edge: nothing goes on it.", "Eine Holzlippe oben auf Bande oder Wand (oder direkt auf der Plattenkante), die sich nach innen über die Bahn krümmt: Ein Schlitten, der die Seite hochfährt, stößt von unten dagegen und wird zurückgelenkt, statt hinauszufliegen. Sie schließt die Kante ab: Darauf kommt nichts mehr.");
                        break;
                    case KitKind.Divider:
                        en = "Run side: lane divider";
                        de = "Bahnseite: Spurtrenner";
                        yield return (e.Prefab, en, de);
                        yield return (e.Prefab + "_desc", "A low wall between two floor plates side by side: it keeps each sled in its own lane. Put it on the edge between them.", "Eine niedrige Wand zwischen zwei nebeneinanderliegenden Bodenplatten: Sie hält jeden Schlitten in seiner Spur. Auf die Kante zwischen ihnen setzen.");
                        break;
                    // Reached by Floor entries and by any kind the cases above do not name.
                    default:
                        var s = KitShape.Find(e.Shape);
                        // Tapers are tested before width, so the widening wedges, whose Width 0 is
                        // below 2, never fall into the half-plate branch.
                        if (e.TaperL != 0f || e.TaperR != 0f)  //the wedge plates
                        {
                            // For example, wedge_in_right (Width 2, TaperR -2) gives "narrowing,
                            // right", and wedge_out_left (Width 0, TaperL -2) gives "widening,
                            // left".
                            bool narrowing = e.Width > 0f;              //narrowing wedges keep a width, widening ones start from none
                            bool right = e.TaperR != 0f;                //which edge does the work
                            en = "Run floor: wedge, " + (narrowing ? "narrowing" : "widening") + ", " + (right ? "right" : "left");
                            de = "Bahnboden: Keil, " + (narrowing ? "verengend" : "weitend") + ", " + (right ? "rechts" : "links");
                            yield return (e.Prefab, en, de);
                            yield return (e.Prefab + "_desc", narrowing
                                ? "A plate whose " + (right ? "right" : "left") + " edge slants in to nothing: the end of a column of plates, where a wide run narrows (a wall on it makes the funnel). " + KitDesc("en")
                                : "A plate opening from nothing on its " + (right ? "right" : "left") + ": a column of plates beginning, where a run widens. " + KitDesc("en"),
                                narrowing
                                ? "Eine Platte, deren " + (right ? "rechte" : "linke") + " Kante schräg auf null zuläuft: das Ende einer Plattenreihe, wo sich eine breite Bahn verengt (eine Wand darauf bildet den Trichter). " + KitDesc("de")
                                : "Eine Platte, die sich " + (right ? "rechts" : "links") + " aus dem Nichts öffnet: der Anfang einer Plattenreihe, wo sich eine Bahn weitet. " + KitDesc("de"));
                            break;
                        }
                        // Only non-wedge plates narrower than 2 m get here; in this catalogue that
                        // is sledkit_half.
                        if (e.Width < 2f)
                        {
                            en = "Run floor: half plate";
                            de = "Bahnboden: halbe Platte";
                            yield return (e.Prefab, en, de);
                            yield return (e.Prefab + "_desc", "A floor plate half as wide (1 m), for widths in between. " + KitDesc("en"),
                                "Eine halb so breite Bodenplatte (1 m) für Breiten dazwischen. " + KitDesc("de"));
                            break;
                        }
                        ShapeName(s, out var shapeEn, out var shapeDe);
                        en = "Run floor: " + shapeEn;
                        de = "Bahnboden: " + shapeDe;
                        yield return (e.Prefab, en, de);
                        // Shapes with a drift are loop pieces and get the loop text before the
                        // shared plate text.
                        if (s.Drift == 0)
                            yield return (e.Prefab + "_desc", KitDesc("en"), KitDesc("de"));
                        else
                            yield return (e.Prefab + "_desc", "One eighth of a loop, rising 45° and drifting half a metre to the " + (s.Drift > 0 ? "right" : "left")
                                + ": eight make a loop whose way out passes beside its way in. A sled needs about 100 km/h going in. " + KitDesc("en"),
                                "Ein Achtel eines Loopings, 45° steigend und einen halben Meter nach " + (s.Drift > 0 ? "rechts" : "links")
                                + " versetzt: acht ergeben einen Looping, dessen Ausfahrt neben der Einfahrt vorbeiführt. Ein Schlitten braucht etwa 100 km/h hinein. " + KitDesc("de"));
                        break;
                }
            }
        }

        //English and German names of a floor shape
        public static void ShapeName(KitShape s, out string en, out string de)
        {
            // Whole values print without decimals, others with one decimal in invariant culture:
            // 15 gives "15", 22.5 gives "22.5". DegDe turns the latter into "22,5".
            string Deg(double v) => v == Math.Floor(v) ? ((int)v).ToString() : v.ToString("0.0", CultureInfo.InvariantCulture);
            string DegDe(double v) => Deg(v).Replace('.', ',');
            // Drifting shapes are named only by drift direction; Turn and Bend are left out of the
            // name.
            if (s.Drift != 0)
            {
                en = "loop piece, drifting " + (s.Drift > 0 ? "right" : "left");
                de = "Looping-Stück, Versatz " + (s.Drift > 0 ? "rechts" : "links");
                return;
            }
            // A negative bend prints as a positive falling angle: Bend -10 gives "falling 10°".
            var slope = s.Bend > 0 ? "rising " + Deg(s.Bend) + "°" : s.Bend < 0 ? "falling " + Deg(-s.Bend) + "°" : "";
            var slopeDe = s.Bend > 0 ? "steigend " + DegDe(s.Bend) + "°" : s.Bend < 0 ? "fallend " + DegDe(-s.Bend) + "°" : "";
            // A flat, non-turning shape is "straight"; a non-turning ramp is named by its slope
            // alone.
            if (s.Turn == 0)
            {
                en = s.Bend == 0 ? "straight" : slope;
                de = s.Bend == 0 ? "gerade" : slopeDe;
                return;
            }
            // A negative Turn means left. Turn -45 with Bend 5 gives "curve left 45°, rising 5°".
            en = "curve " + (s.Turn < 0 ? "left" : "right") + " " + Deg(Math.Abs(s.Turn)) + "°" + (s.Bend != 0 ? ", " + slope : "");
            de = "Kurve " + (s.Turn < 0 ? "links" : "rechts") + " " + DegDe(Math.Abs(s.Turn)) + "°" + (s.Bend != 0 ? ", " + slopeDe : "");
        }

        //The closing text every floor plate's description shares, in English or German.
        static string KitDesc(string lang) => lang == "de"
            ? "Eine Bodenplatte des Bahnbaukastens, 2 m breit und 4 m lang: nebeneinander gelegt für eine Bahn so breit wie "
              + "gewünscht, hintereinander so lang wie gewünscht. Auf ihre Kanten kommen Seitenteile. Sie passt an jede "
              + "freie Kante einer anderen Platte, in beide Richtungen; seitlich angelegt nimmt sie deren Form an."
            : "A floor plate of the run kit, 2 m across and 4 m along: lay plates side by side for a run as wide as you "
              + "like, end to end for one as long. Side parts go on its edges. It joins any free edge of another plate, "
              + "either way; on the side of one it takes that one's shape.";
    }
}
