using System.Collections.Generic;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Sledding.Visual;
using static Sledding.Visual.MeshKit;

namespace Sledding.Track;

/// <summary>
/// The racing pieces players lay their own sled track from, with the hammer:
///
///   Pads (<see cref="SledPad"/>)
///        the rectangles a rider drives over: boost pads, a slow pad, a jump,
///          two bounce pads, a landing pad and a slush pad
///   Bale, Pole   props standing by themselves on the snow: a straw bale and
///          a pole with a banner on it
///   Bumper, Wall, Spinner   hazards: a bumper, a wall that travels on a rail,
///          a spinner arm
///   Board   the board a route's times are kept on
///
/// The crafting station comes from the config and is applied again whenever
/// the setting changes or the configuration is synchronized.
/// </summary>
public static class RaceProps
{
    /// <summary>
    /// The vanilla piece every prop is cloned from. Register keeps its Piece and WearNTear but
    /// strips its children and colliders.
    /// </summary>
    private const string BasePrefab = "wood_beam";

    /// <summary>
    /// The pads a rider drives over, one prefab for each <see cref="SledPad.Kind"/>,
    /// in the order of the kinds.
    /// </summary>
    public static readonly string[] PadPrefabs = new[] { "sledpad_boost", "sledpad_boost2", "sledpad_slow", "sledpad_jump", "sledpad_bounce", "sledpad_bounce2", "sledpad_landing", "sledpad_slush" };
    /// <summary>
    /// Indexed by the same kind as PadPrefabs, so the two arrays must keep the same length and
    /// order. A shorter array throws inside Add, and every piece after that point is left
    /// unregistered.
    /// </summary>
    private static readonly string[] PadRecipes =
    {
        "Wood:4,Resin:2", "Wood:4,Resin:4,Coal:2", "Wood:4,Resin:2",
        "Wood:4,Resin:2", "Wood:4,Resin:2,Bronze:1",
        "Wood:4,Resin:2,Bronze:3", "Wood:6,LeatherScraps:6",
        "Wood:2,Stone:6",
    };

    /// <summary>
    /// Every prefab <see cref="ApplyConfig"/> may have to patch, with its recipe,
    /// in the order they were registered.
    /// </summary>
    readonly static List<(GameObject, string)> Prefabs = new();

    /// <summary>The board a timed route's times are kept on.</summary>
    public const string BoardPrefab = "sledrace_board";

    public const float PadHalf = 0.75f;
    public const float PadLength = 2.4f;
    public const float BoardWidth = 3f;
    public const float BoardHeight = 2f;
    public const float BoardBottom = 1.1f;

    /// <summary>
    /// The hazard props: a bumper in two colours, a wall travelling on a rail
    /// and a spinner arm turning on a post.
    /// </summary>
    public const string BumperPrefab = "sledprop_bumper";
    public const string WallPrefab = "sledprop_wall";
    public const string SpinnerPrefab = "sledprop_spinner";

    public const float BumperR = 0.35f;
    public const float BumperH = 1.5f;
    public const float WallLength = 2.4f;
    public const float WallHeight = 1.2f;
    public const float WallThick = 0.45f;
    public const float WallTravel = 8f;  // far and back
    public const float WallPeriod = 6f;
    public const float SpinnerArm = 2.6f;
    public const float SpinnerPeriod = 5f;

    public static void Init()
    {
        PrefabManager.OnVanillaPrefabsAvailable += Add;
        // Applied again after a sync so the station follows the synchronized setting rather than
        // the local one.
        SynchronizationManager.OnConfigurationSynchronized += (_, _) => ApplyConfig();
        Cfg.TrackStation.SettingChanged += (_, _) => ApplyConfig();
    }

    /// <summary>The crafting station the props are built at, from the config: blank is the hand.
    /// Called at start-up, when ZNetScene already exists, and again if the setting is edited.</summary>
    public static void ApplyConfig()
    {
        // Destroyed Unity objects compare equal to null, so a prefab that has since been torn down
        // is skipped.
        foreach (var (prefab, recipe) in Prefabs)
            if (prefab != null) Pieces.Apply(prefab, recipe, Cfg.TrackStation.Value);
    }

    private static void Add()
    {
        // Anything that throws is logged here. Pieces registered before the failure stay
        // registered.
        try
        {
            Mats.Init();
            for (int kind = 0; kind < PadPrefabs.Length; kind++)
            {
                // A fresh copy on each pass, because the lambda below captures the variable.
                // Capturing the loop variable itself would give every pad the last kind.
                int k = kind;
                Register(PadPrefabs[k], PadModel(k), PadRecipes[k], go => SetupPad(go, k));
            }
            Register(BalePrefab, BaleModel(), "Wood:2,Dandelion:4", SetupBale);
            Register(PolePrefab, PoleModel(), "Wood:2,LeatherScraps:1", SetupPole);
            Register(BumperPrefab, BumperModel(), "Wood:3,LeatherScraps:4", SetupBumper);
            Register(WallPrefab, WallModel(), "Wood:8,Resin:4,LeatherScraps:4", SetupWall);
            Register(SpinnerPrefab, SpinnerModel(), "Wood:6,Resin:2,LeatherScraps:4", SetupSpinner);
            Register(BoardPrefab, BoardModel(), "Wood:10,Coal:4", SetupBoard);
        }
        catch (System.Exception e)
        {
            SleddingPlugin.Log.LogError($"Could not register the racing pieces: {e}");
        }
        finally
        {
            // Unsubscribed even after a failure, so a second raise of the event cannot register
            // the pieces twice.
            PrefabManager.OnVanillaPrefabsAvailable -= Add;
        }
    }

    private static void Register(string prefabName, GameObject model, string recipe,
        System.Action<GameObject> setup)
    {
        // the same rotation for every piece, so the icons in the hammer's menu
        // all look at their pieces the same way
        Sprite icon = Pieces.RenderIcon(model, Quaternion.Euler(30f, 0f, 0f) * Quaternion.Euler(0f, 215f, 0f));
        // The "$" names are localization tokens, resolved when the text is shown.
        var config = new PieceConfig
        {
            Name = "$" + prefabName,
            Description = "$" + prefabName + "_desc",
            PieceTable = "Hammer",
            // the board in its own group, every other piece with the field pieces
            Category = prefabName == RaceProps.BoardPrefab ? "SledRace" : "SledField",
            CraftingStation = (Cfg.TrackStation.Value ?? "").Trim(),
            Icon = icon,
        };
        foreach (var req in Pieces.ParseRecipe(recipe)) config.AddRequirement(req);

        var custom = new CustomPiece(prefabName, BasePrefab, config);
        // No prefab was produced, so the unused model is thrown away. This piece is never added to
        // Prefabs, so ApplyConfig never sees it.
        if (custom.PiecePrefab == null) { Object.Destroy(model); return; }
        var prefab = custom.PiecePrefab;

        // replace the log with the prop
        var tr = prefab.transform;
        // Walked backwards because DestroyImmediate removes the child at once, so counting up
        // would skip every other child. Destroy would wait until the end of the frame and leave
        // the log in place while the prop is built.
        for (int i = tr.childCount - 1; i >= 0; i--) Object.DestroyImmediate(tr.GetChild(i).gameObject);
        // Only the colliders added by each setup remain.
        foreach (var c in prefab.GetComponents<Collider>()) Object.DestroyImmediate(c);

        // Local position is kept, so the model's origin sits at the piece's origin.
        model.transform.SetParent(tr, false);
        // Models are built inactive so they never appear as loose objects; they become visible
        // only now, under the piece.
        model.SetActive(true);
        // the model's renderers go on the piece's own layer
        SetLayer(model, prefab.layer);

        var wnt = prefab.GetComponent<WearNTear>();
        if (wnt != null)
        {
            // All three wear states show the same model, so damage never swaps in the log's
            // visuals.
            wnt.m_new = wnt.m_worn = wnt.m_broken = model;
            wnt.m_health = 300f;
            // a track is outside: it takes no wear for standing without a roof
            wnt.m_noRoofWear = true;
            wnt.m_fragmentRoots = null;
        }
        var piece = prefab.GetComponent<Piece>();
        if (piece != null)
        {
            // placeable off the ground and clipping through anything,
            // but not in dungeons
            piece.m_groundOnly = false;
            piece.m_clipEverything = true;
            piece.m_allowedInDungeons = false;
        }

        // Runs after the model is parented above: the wall and spinner setups find their movers by
        // the path "<model name>/mover".
        setup(prefab);
        // A blank setting means the piece is built by hand. The config above was given an empty
        // name, so the station is cleared on the piece itself.
        if (string.IsNullOrWhiteSpace(Cfg.TrackStation.Value)) custom.Piece.m_craftingStation = null;
        PieceManager.Instance.AddPiece(custom);
        // The recipe is kept so ApplyConfig can patch the piece again with a new station.
        Prefabs.Add((prefab, recipe));
    }

    private static void SetLayer(GameObject go, int layer)
    {
        go.layer = layer;
        // Recursive, so nested parts such as the movers also get the layer.
        foreach (Transform child in go.transform) SetLayer(child.gameObject, layer);
    }

    /// <summary>A trigger covering the piece: a snowball or a rider passes through
    /// on top of it, so the track is laid over the snow it crosses, not against it.</summary>
    private static void SoftCollider(GameObject prefab, Vector3 center, Vector3 size)
    {
        var hit = new GameObject("hit");
        hit.transform.SetParent(prefab.transform, false);
        // A trigger on the non-solid piece layer, so it can be hit without blocking anything.
        hit.layer = LayerMask.NameToLayer("piece_nonsolid");
        var box = hit.AddComponent<BoxCollider>();
        box.center = center; box.size = size; box.isTrigger = true;
    }

    // -- the race pads: a coloured top on a dark board -----------------------

    private static GameObject PadModel(int kind)
    {
        var root = new GameObject("sledpad_model_" + kind);
        // Inactive until Register parents it under the piece.
        root.SetActive(false);

        var top = new MeshBuilder();
        var wood = new MeshBuilder();
        // The height of the top. The board under it is centred at 0.012 and is 0.03 thick, so it
        // spans -0.003 to 0.027, just below the top, and reaches 0.04 past each edge.
        const float Y = 0.03f;
        // The pad's size comes from its kind, not from PadHalf and PadLength.
        float lz = SledPad.Length((SledPad.Kind)kind);
        float hw = SledPad.Half((SledPad.Kind)kind);
        var a = new Vector3(-hw, Y, 0f);
        var b = new Vector3(hw, Y, 0f);
        var c = new Vector3(hw, Y, lz);
        var d = new Vector3(-hw, Y, lz);
        QuadN(top, d, c, b, a, Vector3.up, Vector3.up, Vector3.up, Vector3.up,
            new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f), new Vector2(0f, 0f),
            Vector3.up);
        // a dark board under the top, a little larger than it
        Box(wood, new Vector3(0f, Y * 0.4f, lz * 0.5f), new Vector3(hw * 2f + 0.08f, Y, lz + 0.08f), Quaternion.identity, 2f);

        Part(root.transform, "top", top.ToMesh("sledpad_top_" + kind), TrackMats.Pad(kind), castShadows: true);
        Part(root.transform, "board", wood.ToMesh("sledpad_board_" + kind), Mats.DarkWood, castShadows: true);
        return root;
    }

    private static void SetupPad(GameObject prefab, int kind)
    {
        float hw = SledPad.Half((SledPad.Kind)kind), lz = SledPad.Length((SledPad.Kind)kind);
        // The trigger covers the pad's footprint: from z = 0 forward to its length, 0.2 high.
        SoftCollider(prefab, new Vector3(0f, 0.1f, lz * 0.5f), new Vector3(hw * 2f, 0.2f, lz));
        // what the pad does to a rider is read from its kind
        prefab.AddComponent<SledPad>().m_kind = (SledPad.Kind)kind;
    }

    // -- the bale and the pole, out on the flat -----------------------------

    /// <summary>
    /// A straw bale tied round with two ropes, standing by itself on the snow.
    /// </summary>
    public const string BalePrefab = "sledprop_bale";
    public const string PolePrefab = "sledprop_pole";

    private static GameObject BaleModel()
    {
        var root = new GameObject("sledprop_bale_model");
        root.SetActive(false);
        var straw = new MeshBuilder();
        var rope = new MeshBuilder();
        Box(straw, new Vector3(0f, 0.42f, 0f), new Vector3(1.6f, 0.84f, 0.9f), Quaternion.identity, 1.2f);
        foreach (float x in new[] { -0.45f, 0.45f })
            Box(rope, new Vector3(x, 0.42f, 0f), new Vector3(0.05f, 0.88f, 0.94f), Quaternion.identity, 2f);
        Part(root.transform, "straw", straw.ToMesh("sledprop_bale_straw"), TrackMats.Straw, castShadows: true);
        Part(root.transform, "rope", rope.ToMesh("sledprop_bale_rope"), Mats.Rope, castShadows: true);
        return root;
    }

    private static void SetupBale(GameObject prefab)
    {
        var box = prefab.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 0.7f, 0f); box.size = new Vector3(1.6f, 1.4f, 0.9f);
        prefab.AddComponent<SledProp>().m_kind = SledProp.Kind.Bale;
    }

    /// <summary>
    /// A post a couple of metres high with a triangular banner near its top,
    /// both built under a "swing" node with the moving material.
    /// </summary>
    private static GameObject PoleModel()
    {
        var root = new GameObject("sledprop_pole_model");
        root.SetActive(false);
        var pole = new MeshBuilder();
        var flag = new MeshBuilder();
        Cylinder(pole, Vector3.zero, new Vector3(0f, 2.1f, 0f), 0.035f, 8, true, 1f, 1f);
        var top = new Vector3(0f, 2.05f, 0f);
        var corner = new Vector3(0.55f, 1.85f, 0f);
        var foot = new Vector3(0f, 1.6f, 0f);
        // Two triangles with opposite winding and normals, so the banner shows from both sides.
        TriN(flag, top, corner, foot, Vector3.back, Vector3.back, Vector3.back,
            new Vector2(0f, 1f), new Vector2(1f, 1f / 2f), new Vector2(0f, 0f), Vector3.back);
        TriN(flag, top, foot, corner, Vector3.forward, Vector3.forward, Vector3.forward,
            new Vector2(0f, 1f), new Vector2(0f, 0f), new Vector2(1f, 1f / 2f), Vector3.forward);
        var swing = Child(root.transform, "swing");
        Part(swing, "pole", pole.ToMesh(PolePrefab), Mats.Moving(Mats.DarkWood),
             castShadows: true);
        Part(swing, "flag", flag.ToMesh("sledprop_flag"), Mats.Moving(TrackMats.StartBanner),
             castShadows: true);
        return root;
    }

    private static void SetupPole(GameObject prefab)
    {
        SoftCollider(prefab, new Vector3(0f, 1.05f, 0f), new Vector3(0.3f, 2.1f, 0.3f));
        prefab.AddComponent<SledProp>().m_kind = SledProp.Kind.Pole;
    }

    /// <summary>
    /// The board a route's times are kept on: two dark posts with a pale face
    /// between them, a slanted cap above it and a dark rule along the top and
    /// bottom edges of the face.
    /// </summary>
    private static GameObject BoardModel()
    {
        var root = new GameObject("sledrace_board_model");
        root.SetActive(false);
        var posts = new MeshBuilder();   // the dark frame and its legs
        var face = new MeshBuilder();    // the face between them
        // Posts at ±1.6, just outside the 3 m face. They run from 0.6 below ground up to 3.45.
        foreach (float x in new[] {-BoardWidth * 0.5f - 0.1f, BoardWidth * 0.5f + 0.1f })
            Cylinder(posts, new Vector3(x, -0.6f, 0f), new Vector3(x, 3f + 0.45f, 0f),
                0.1f, 10);
        // The face is centred at 2.1 and is 2 high, so it spans 1.1 to 3.1. Its bottom matches
        // BoardBottom.
        Box(face, new Vector3(0f, 3f - 0.9f, 0.02f),
            new Vector3(BoardWidth, BoardHeight, 0.08f), Quaternion.identity, 2f);
        // a slanted cap over the top, and a rule above and below the face
        Box(posts, new Vector3(0f, 3.3f, 0f),
            new Vector3(3.6f, 0.08f, 0.45f), Quaternion.Euler(-8f, 0f, 0f), 2f);
        // The rules are centred at 1.06 and 3.14 and are 0.08 thick, so they meet the face's
        // bottom and top edges.
        foreach (float y in new[] { 2.1f - BoardHeight * 0.5f - 0.04f, 2.1f + BoardHeight * 0.5f + 0.04f })
            Box(posts, new Vector3(0f, y, -0.03f), new Vector3(BoardWidth + 0.1f, 0.08f, 0.1f),
                Quaternion.identity, 2f);
        Part(root.transform, "posts", posts.ToMesh("sledrace_board_dark"), Mats.DarkWood, castShadows: true);
        Part(root.transform, "board", face.ToMesh("sledrace_board_wood"), Mats.Wood, castShadows: true);
        return root;
    }

    private static void SetupBoard(GameObject prefab)
    {
        var box = prefab.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 1.55f, 0f);
        // Spans -0.2 to 3.3 in height. Its 3.4 width reaches the outer sides of the posts: ±1.6
        // plus their 0.1 radius.
        box.size = new Vector3(3.4f, 3.5f, 0.3f);
        prefab.AddComponent<SledBoard>();
    }

    // -- the hazards: a bumper, a wall, a spinner ----------------------------

    /// <summary>
    /// A bumper: a post in alternating bands of two pad colours.
    /// </summary>
    private static GameObject BumperModel()
    {
        var root = new GameObject("sledprop_bumper_model");
        root.SetActive(false);
        var red = new MeshBuilder();
        var white = new MeshBuilder();
        // alternating bands, the top one closed
        const int Bands = 5;
        // i and band advance together. Even bands (0, 2, 4) go to the first mesh and odd bands to
        // the second. Each band is 1.5 / 5 = 0.3 high.
        for (int i = 0, band = 0; band < Bands; band++, i++)
        {
            float y0 = BumperH * band / Bands, y1 = BumperH * (band + 1) / Bands;
            Cylinder(i % 2 == 0 ? red : white, new Vector3(0f, y0, 0f), new Vector3(0f, y1, 0f),
                BumperR, 16, band == Bands - 1, 1f);
        }
        Part(root.transform, "red", red.ToMesh("sledprop_bumper_red"), TrackMats.Pad(2), castShadows: true);
        Part(root.transform, "white", white.ToMesh("sledprop_bumper_white"), TrackMats.Pad(6), castShadows: true);
        return root;
    }

    private static void SetupBumper(GameObject prefab)
    {
        var box = prefab.AddComponent<CapsuleCollider>();
        box.center = new Vector3(0f, 0.75f, 0f);
        // A capsule's height includes its caps. Centred at 0.75 and 2.2 high, it spans -0.35 to
        // 1.85, taller than the 1.5 post.
        box.radius = BumperR; box.height = 2.2f;
        prefab.AddComponent<SledProp>().m_kind = SledProp.Kind.Bumper;
    }

    /// <summary>
    /// A travelling wall: a straw pad in a frame on a mover, above a rail as
    /// long as its travel.
    /// </summary>
    private static GameObject WallModel()
    {
        var root = new GameObject("sledprop_wall_model");
        root.SetActive(false);
        var rail = new MeshBuilder();
        // 10.4 long: the travel plus one wall length, 2.4.
        Box(rail, new Vector3(0f, 0.01f, 0f), new Vector3(RaceProps.WallTravel + RaceProps.WallLength, 0.02f, 0.3f),
            Quaternion.identity, 2f);
        Part(root.transform, "rail", rail.ToMesh("sledprop_wall_rail"), Mats.DarkWood, castShadows: true);
        var mover = Child(root.transform, "mover");
        var straw = new MeshBuilder();
        var frame = new MeshBuilder();
        Box(straw, new Vector3(0f, RaceProps.WallHeight * 0.5f + 0.05f, 0f),
            new Vector3(RaceProps.WallLength, RaceProps.WallHeight, RaceProps.WallThick),
            Quaternion.identity, RaceProps.WallHeight);
        foreach (float x in new[] { -RaceProps.WallLength * 0.5f, RaceProps.WallLength * 0.5f })
            Box(frame, new Vector3(x, RaceProps.WallHeight * 0.5f + 0.05f, 0f),
                new Vector3(0.1f, RaceProps.WallHeight + 0.1f, 0.51f), Quaternion.identity, 2f);
        Part(mover, "pad", straw.ToMesh("sledprop_wall_pad"), Mats.Moving(TrackMats.Straw), castShadows: true);
        Part(mover, "frame", frame.ToMesh("sledprop_wall_frame"), Mats.Moving(Mats.DarkWood), castShadows: true);
        return root;
    }

    private static void SetupWall(GameObject prefab)
    {
        // Find returns null if the model root's name or its "mover" child is renamed, and then
        // AddMoving fails on it.
        var mover = prefab.transform.Find("sledprop_wall_model/mover");
        AddMoving(prefab, mover, new Vector3(0f, RaceProps.WallHeight * 0.5f + 0.05f, 0f),
            new Vector3(RaceProps.WallLength, RaceProps.WallHeight, RaceProps.WallThick));
        // a trigger on the ground under the whole travel
        SoftCollider(prefab, new Vector3(0f, 0.1f, 0f),
            new Vector3(RaceProps.WallTravel + RaceProps.WallLength, 0.2f, 0.4f));
        prefab.AddComponent<SledProp>().m_kind = SledProp.Kind.Wall;
    }

    /// <summary>
    /// A spinner arm: a post with a long bar turning on it, on a kinematic body.
    /// </summary>
    private static GameObject SpinnerModel()
    {
        var root = new GameObject("sledprop_spinner_model");
        root.SetActive(false);
        var post = new MeshBuilder();
        Cylinder(post, Vector3.zero, new Vector3(0f, 1.3f, 0f), 0.22f, 12);
        Part(root.transform, "post", post.ToMesh("sledprop_spinner_post"), Mats.DarkWood, castShadows: true);
        var mover = Child(root.transform, "mover");
        var arm = new MeshBuilder();
        // The arm is 5.2 long, 2.6 on each side, and spans 0.5 to 1.0 in height, below the top of
        // the 1.3 post.
        Box(arm, new Vector3(0f, 0.75f, 0f),
            new Vector3(RaceProps.SpinnerArm * 2f, 0.5f, 0.35f),
            Quaternion.identity, 1.2f);
        Part(mover, "arm", arm.ToMesh("sledprop_spinner_arm"), Mats.Moving(TrackMats.Straw), castShadows: true);
        return root;
    }

    private static void SetupSpinner(GameObject prefab)
    {
        var post = prefab.AddComponent<CapsuleCollider>();
        // Matches the post cylinder: 0 to 1.3 high with a radius of 0.22.
        post.center = new Vector3(0f, 0.65f, 0f); post.radius = 0.22f; post.height = 1.3f;
        var mover = prefab.transform.Find("sledprop_spinner_model/mover");
        AddMoving(prefab, mover, new Vector3(0f, 0.75f, 0f),
            new Vector3(RaceProps.SpinnerArm * 2f, 0.5f, 0.35f));
        prefab.AddComponent<SledProp>().m_kind = SledProp.Kind.Spinner;
    }

    /// <summary>
    /// An animated part: a box collider on the mover and a kinematic,
    /// interpolated body without gravity, so it is moved by code rather than
    /// by forces.
    /// </summary>
    private static void AddMoving(GameObject prefab, Transform mover, Vector3 center, Vector3 size)
    {
        // The collider sits on the mover itself, so it follows the mover as it is animated.
        var box = mover.gameObject.AddComponent<BoxCollider>();
        box.center = center; box.size = size;
        // A collider moved without a rigidbody is handled as static geometry. A kinematic body
        // makes it a moving collider that code drives and forces do not push.
        var rb = mover.gameObject.AddComponent<Rigidbody>();
        rb.isKinematic = true;
        // Smooths the drawn position between physics steps.
        rb.interpolation = RigidbodyInterpolation.Interpolate;
        rb.useGravity = false;
    }
}
