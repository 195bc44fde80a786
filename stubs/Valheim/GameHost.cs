// Stand-in for the game Valheim: the game's start-up (its world, vanilla prefabs, server and local player) for the host (example/, tests).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>Starts the game stand-in. Boot builds the world and the vanilla prefabs; EnterGame starts the local server and spawns the player.</summary>
public static class GameHost
{
    /// <summary>The ground height at (x, z); the host may set a slope or a hill. Flat 0 by default.</summary>
    public static Func<float, float, float> Ground = (x, z) => 0f;
    /// <summary>The biome at (x, z): Mountain at 40 m and above, Meadows below, unless the host sets another.</summary>
    public static Func<float, float, Heightmap.Biome> Biome = DefaultBiome;
    public static Heightmap.Biome DefaultBiome(float x, float z) => Ground(x, z) >= 40f ? Heightmap.Biome.Mountain : Heightmap.Biome.Meadows;

    /// <summary>The inactive holder of every vanilla prefab (its children never run).</summary>
    public static GameObject Prefabs { get; private set; }
    public static PieceTable HammerTable { get; private set; }
    public static GameObject Terrain { get; private set; }
    private static UnityEngine.Audio.AudioMixerGroup Sfx;

    private static readonly string[][] s_items =
    {
        // name, English, weight, stack, material (borrowed by the mod)
        new[] { "Wood", "Wood", "2", "50", "" }, new[] { "FineWood", "Fine wood", "2", "50", "" }, new[] { "Resin", "Resin", "0.3", "100", "" },
        new[] { "Stone", "Stone", "2", "50", "" }, new[] { "Coal", "Coal", "2", "50", "" }, new[] { "Dandelion", "Dandelion", "0.1", "50", "" },
        new[] { "DeerHide", "Deer hide", "1", "50", "deerhide" }, new[] { "LeatherScraps", "Leather scraps", "0.5", "50", "leatherscraps" },
        new[] { "Bronze", "Bronze", "6", "30", "bronze" }, new[] { "Silver", "Silver", "6", "30", "silverbar" }, new[] { "Iron", "Iron", "6", "30", "" },
        new[] { "BlackMetal", "Black metal", "6", "30", "" }, new[] { "WolfPelt", "Wolf pelt", "1", "50", "wolfhide" }, new[] { "LoxPelt", "Lox pelt", "1", "50", "loxpelt" },
        new[] { "LinenThread", "Linen thread", "0.2", "50", "" }, new[] { "GreydwarfEye", "Greydwarf eye", "0.2", "50", "" },
        new[] { "SurtlingCore", "Surtling core", "1", "50", "" }, new[] { "Thongs", "Thongs", "0.1", "50", "" }, new[] { "Coins", "Coins", "0", "999", "" },
    };

    /// <summary>Resets the engine and builds the world (terrain, zones), the vanilla prefabs in ZNetScene, the items in ObjectDB, the HUD, the camera and the start screen.</summary>
    public static void Boot()
    {
        Engine.Reset();
        Localization.Reset();
        ZNetView.m_forceDisableInit = false;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
        Player.m_localPlayer = null;
        Ground = (x, z) => 0f;
        Biome = DefaultBiome;
        Skills.s_addedSkills.Clear();
        new WorldGenerator();
        // the game's world: its gravity, and the layers it keeps apart (a placement ghost touches nothing)
        Physics.gravity = new Vector3(0f, -20f, 0f);
        Physics.IgnoreLayerCollision(LayerMask.NameToLayer("vehicle"), LayerMask.NameToLayer("piece_nonsolid"));
        for (int l = 0; l < 32; l++) Physics.IgnoreLayerCollision(LayerMask.NameToLayer("ghost"), l);

        Terrain = new GameObject("_Terrain") { layer = LayerMask.NameToLayer("terrain") };
        Terrain.AddComponent<Heightmap>();
        Terrain.AddComponent<HeightmapCollider>();
        var world = new GameObject("_World");
        world.AddComponent<ZoneSystem>();
        world.AddComponent<EnvMan>();

        Prefabs = new GameObject("_GamePrefabs");
        Prefabs.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(Prefabs);
        var scene = new GameObject("_NetScene").AddComponent<ZNetScene>();
        var db = new GameObject("_ObjectDB").AddComponent<ObjectDB>();

        // the hammer's piece table
        var tableGo = Child(Prefabs, "_HammerPieceTable");
        HammerTable = tableGo.AddComponent<PieceTable>();
        foreach (Piece.PieceCategory c in new[] { Piece.PieceCategory.Misc, Piece.PieceCategory.Crafting, Piece.PieceCategory.BuildingWorkbench, Piece.PieceCategory.BuildingStonecutter, Piece.PieceCategory.Furniture })
        {
            HammerTable.m_categories.Add(c);
            HammerTable.m_categoryLabels.Add("$radial_" + c.ToString().ToLowerInvariant());
        }

        var en = new Dictionary<string, string> { ["item_hammer"] = "Hammer", ["piece_workbench"] = "Workbench", ["piece_forge"] = "Forge", ["piece_artisanstation"] = "Artisan table",
            ["piece_woodbeam"] = "Wood beam", ["tool_cart"] = "Cart", ["msg_missingrequirement"] = "Missing requirement", ["msg_invalidplacement"] = "Invalid placement",
            ["msg_inuse"] = "In use", ["piece_container_open"] = "Open", ["piece_container_empty"] = "Empty", ["inventory_pickup"] = "Pick up", ["msg_youdied"] = "You died" };
        foreach (string[] it in s_items)
        {
            db.m_items.Add(Item(it[0], "$item_" + it[0].ToLowerInvariant(), float.Parse(it[2], System.Globalization.CultureInfo.InvariantCulture), int.Parse(it[3]), it[4]));
            en["item_" + it[0].ToLowerInvariant()] = it[1];
        }
        GameObject hammer = Item("Hammer", "$item_hammer", 2f, 1, "");
        ItemDrop.ItemData.SharedData hs = hammer.GetComponent<ItemDrop>().m_itemData.m_shared;
        hs.m_buildPieces = HammerTable;
        db.m_items.Add(hammer);
        foreach (var kv in en) Localization.instance.AddWord("English", kv.Key, kv.Value);
        var frost = new SE_Stats();
        frost.name = "Potion_frostresist";
        db.m_StatusEffects.Add(frost);
        db.UpdateRegisters();

        // effects; the sound effects play through the game's effects mixer group
        Sfx = new UnityEngine.Audio.AudioMixerGroup { name = "SFX" };
        GameObject hit = Effect("sfx_cart_hit", true, false), dust = Effect("vfx_SawDust", false, true), broke = Effect("sfx_wood_destroyed", true, false);
        var effects = new List<GameObject> { hit, dust, broke, Effect("sfx_snow_hit_transient", true, false) };
        foreach (string n in new[] { "vfx_firetreecut_snow_small", "vfx_firetreecut_snow", "vfx_pinetreecut_snow" }) effects.Add(Effect(n, false, true, "snow_particle"));

        // stations and pieces
        var pieces = new List<GameObject>
        {
            Station("piece_workbench", "$piece_workbench", 20f, "Wood:10"),
            Station("forge", "$piece_forge", 20f, "Stone:4,Coal:4,Wood:10"),
            Station("piece_artisanstation", "$piece_artisanstation", 20f, "Wood:10,Stone:10"),
            Beam("wood_beam", "$piece_woodbeam", "woodwall", new Vector3(0.26f, 0.26f, 2f), "Wood:1", dust, broke),
            Beam("darkwood_beam", "$piece_darkwoodbeam", "DarkWood_mat", new Vector3(0.26f, 0.26f, 2f), "FineWood:2", dust, broke),
            Beam("iron_grate", "$piece_irongrate", "metalwall", new Vector3(2f, 2f, 0.1f), "Iron:2", dust, broke),
            Beam("wood_floor", "$piece_woodfloor", "woodwall", new Vector3(2f, 0.1f, 2f), "Wood:2", dust, broke),
            Beam("stone_wall_4x2", "$piece_stonewall4x2", "stonewall", new Vector3(4f, 2f, 1f), "Stone:6", dust, broke),
            Beam("wood_wall_log_4x0.5", "$piece_woodwalllog", "woodwall", new Vector3(4f, 0.5f, 0.5f), "Wood:4", dust, broke),
            Slope("wood_roof", "$piece_woodroof", 1f, 0, "Wood:2", dust, broke),
            Slope("wood_roof_45", "$piece_woodroof45", 2f, 0, "Wood:2", dust, broke),
            Slope("wood_stair", "$piece_woodstair", 2f, 4, "Wood:2", dust, broke),
            Cart(dust, broke, hit),
        };
        // Some recipes above are smaller than the game's. The game's forge also takes 6 copper,
        // its artisan table takes 2 dragon tears instead of the stone, and its cart also takes 10
        // bronze nails; none of these items exist here.
        pieces[pieces.Count - 1].GetComponent<Piece>().m_craftingStation = pieces[0].GetComponent<CraftingStation>();
        foreach (GameObject p in pieces) { HammerTable.m_pieces.Add(p); scene.AddPrefab(p); }
        foreach (GameObject g in effects.Concat(db.m_items)) scene.AddPrefab(g);
        scene.AddPrefab(PlayerPrefab());
        scene.AddPrefab(CargoCrate());

        // HUD, camera
        var gui = new GameObject("_GUI");
        gui.AddComponent<Hud>();
        gui.AddComponent<MessageHud>();
        gui.AddComponent<TextInput>();
        gui.AddComponent<Chat>();
        gui.AddComponent<Minimap>();
        gui.AddComponent<InventoryGui>();
        var cam = new GameObject("Main Camera") { tag = "MainCamera" };
        cam.AddComponent<Camera>();
        cam.AddComponent<GameCamera>();
        new GameObject("_FejdStartup").AddComponent<FejdStartup>();
    }

    /// <summary>Starts the local server (ZNet - whose Awake registers the routed RPCs -, ZDOMan, ZRoutedRpc), the game (Game.Start runs on the next frame) and spawns the local player at <paramref name="playerPos"/> with a hammer in the inventory.</summary>
    public static Player EnterGame(Vector3 playerPos)
    {
        new GameObject("_ZNet").AddComponent<ZNet>();
        ObjectDB.instance.UpdateRegisters();
        new GameObject("_Game").AddComponent<Game>();
        GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), playerPos, Quaternion.identity);
        Player p = go.GetComponent<Player>();
        Player.m_localPlayer = p;
        p.GetInventory().AddItem("Hammer", 1, 1, 0, 0L, "", false);
        return p;
    }

    /// <summary>Equips the local player's hammer (building mode).</summary>
    public static void EquipHammer()
    {
        Player p = Player.m_localPlayer;
        ItemDrop.ItemData h = p?.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_buildPieces != null);
        if (h != null) p.EquipItem(h);
    }

    // -- the prefab factory
    private static GameObject Child(GameObject parent, string name, int layer = 0)
    {
        var go = new GameObject(name) { layer = layer };
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    private static Material Mat(string name, string shader = "Custom/Piece") => new Material(Shader.Find(shader)) { name = name };

    private static GameObject Visual(GameObject parent, string name, Vector3 scale, params Material[] mats)
    {
        GameObject v = Child(parent, name, parent.layer);
        v.transform.localScale = scale;
        v.AddComponent<MeshFilter>();
        v.AddComponent<MeshRenderer>().sharedMaterials = mats;
        return v;
    }

    private static Piece.Requirement[] Reqs(string recipe) => recipe.Split(',').Select(r => r.Split(':')).Select(r => new Piece.Requirement
    {
        m_resItem = ObjectDB.instance.GetItemPrefab(r[0]).GetComponent<ItemDrop>(), m_amount = int.Parse(r[1]), m_recover = true,
    }).ToArray();

    private static GameObject Item(string name, string token, float weight, int stack, string mat)
    {
        GameObject go = Child(Prefabs, name, LayerMask.NameToLayer("item"));
        go.AddComponent<Rigidbody>();
        go.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
        go.AddComponent<ZNetView>();
        var d = go.AddComponent<ItemDrop>();
        d.m_itemData.m_shared.m_name = token;
        d.m_itemData.m_shared.m_weight = weight;
        d.m_itemData.m_shared.m_maxStackSize = stack;
        d.m_itemData.m_shared.m_teleportable = Array.IndexOf(new[] { "Bronze", "Silver", "Iron", "BlackMetal" }, name) < 0;   // metal bars can't pass a portal
        d.m_itemData.m_dropPrefab = go;
        Visual(go, "model", Vector3.one * 0.3f, Mat(mat.Length > 0 ? mat : name.ToLowerInvariant(), "Standard"));
        return go;
    }

    private static GameObject Effect(string name, bool sound, bool particles, string mat = "sawdust")
    {
        GameObject go = Child(Prefabs, name, LayerMask.NameToLayer("effect"));
        if (sound)
        {
            go.AddComponent<AudioSource>().outputAudioMixerGroup = Sfx;
            go.AddComponent<ZSFX>().m_audioClips = new[] { AudioClip.Create(name, 4410, 1, 44100, false) };
        }
        if (particles)
        {
            go.AddComponent<ParticleSystem>();
            var r = go.GetComponent<ParticleSystemRenderer>() ?? go.AddComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.sharedMaterial = Mat(mat, "Particles/Standard Unlit");
        }
        go.AddComponent<TimedDestruction>().m_timeout = 2f;
        return go;
    }

    private static EffectList Fx(params GameObject[] prefabs) =>
        new EffectList { m_effectPrefabs = prefabs.Select(p => new EffectList.EffectData { m_prefab = p }).ToArray() };

    private static GameObject BuiltPiece(string name, string token, string recipe, int layer)
    {
        GameObject go = Child(Prefabs, name, layer);
        go.AddComponent<ZNetView>();
        var piece = go.AddComponent<Piece>();
        piece.m_name = token;
        piece.m_description = token + "_description";
        piece.m_resources = Reqs(recipe);
        piece.m_icon = Sprite.Create(new Texture2D(64, 64), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
        return go;
    }

    private static GameObject Station(string name, string token, float range, string recipe)
    {
        GameObject go = BuiltPiece(name, token, recipe, LayerMask.NameToLayer("piece"));
        go.GetComponent<Piece>().m_category = Piece.PieceCategory.Crafting;
        var cs = go.AddComponent<CraftingStation>();
        cs.m_name = token;
        cs.m_rangeBuild = range;
        go.AddComponent<WearNTear>().m_health = 1000f;
        var box = go.AddComponent<BoxCollider>();
        box.size = new Vector3(2f, 1f, 1f);
        box.center = new Vector3(0f, 0.5f, 0f);
        Visual(go, "new", new Vector3(2f, 1f, 1f), Mat("woodwall"));
        return go;
    }

    /// <summary>A building piece of the workbench's tab that wears, with the given hit and break effects.</summary>
    private static WearNTear BuildingPiece(string name, string token, string recipe, GameObject dust, GameObject broke)
    {
        GameObject go = BuiltPiece(name, token, recipe, LayerMask.NameToLayer("piece"));
        go.GetComponent<Piece>().m_category = Piece.PieceCategory.BuildingWorkbench;
        var wear = go.AddComponent<WearNTear>();
        wear.m_health = 200f;
        wear.m_hitEffect = Fx(dust);
        wear.m_destroyedEffect = Fx(dust, broke);
        return wear;
    }

    private static GameObject Beam(string name, string token, string mat, Vector3 size, string recipe, GameObject dust, GameObject broke)
    {
        WearNTear wear = BuildingPiece(name, token, recipe, dust, broke);
        GameObject go = wear.gameObject;
        wear.m_materialType = name.StartsWith("iron") ? WearNTear.MaterialType.Iron : name.StartsWith("stone") ? WearNTear.MaterialType.Stone : WearNTear.MaterialType.Wood;
        Material m = Mat(mat);
        wear.m_new = Visual(go, "new", size, m);
        wear.m_worn = Visual(go, "worn", size, m);
        wear.m_broken = Visual(go, "broken", size, m);
        wear.m_worn.SetActive(false);
        wear.m_broken.SetActive(false);
        go.AddComponent<BoxCollider>().size = size;
        GameObject snap = Child(go, "_snappoint", go.layer);
        snap.tag = "snappoint";
        snap.transform.localPosition = new Vector3(0f, 0f, size.z * 0.5f);
        return go;
    }

    /// <summary>A roof (steps 0: one sloped slab) or a stair (steps: solid steps): 2 m wide and 2 m deep, falling by rise toward +z, with snap points on its high and low edges.</summary>
    private static GameObject Slope(string name, string token, float rise, int steps, string recipe, GameObject dust, GameObject broke)
    {
        WearNTear wear = BuildingPiece(name, token, recipe, dust, broke);
        GameObject go = wear.gameObject;
        float length = Mathf.Sqrt(4f + rise * rise);
        Quaternion pitch = Quaternion.Euler(Mathf.Atan2(rise, 2f) * Mathf.Rad2Deg, 0f, 0f);
        wear.m_new = wear.m_worn = wear.m_broken = Visual(go, "new", new Vector3(2f, 0.1f, length), Mat("woodwall"));
        wear.m_new.transform.localRotation = pitch;
        for (int i = 0; i < Mathf.Max(steps, 1); i++)
        {
            var box = Child(go, "collider", go.layer).AddComponent<BoxCollider>();
            if (steps == 0)
            {
                box.transform.localRotation = pitch;
                box.size = new Vector3(2f, 0.1f, length);
                box.center = new Vector3(0f, -0.05f, 0f);
            }
            else
            {
                // step i's tread lies i steps below the high edge and reaches down to the low edge's level
                box.size = new Vector3(2f, rise * (1f - (float)i / steps), 2f / steps);
                box.center = new Vector3(0f, -rise * i / steps * 0.5f, -1f + (i + 0.5f) * 2f / steps);
            }
        }
        foreach (float x in new[] { -1f, 1f })
            foreach (float z in new[] { -1f, 1f })
            {
                GameObject snap = Child(go, "_snappoint", go.layer);
                snap.tag = "snappoint";
                snap.transform.localPosition = new Vector3(x, -z * rise * 0.5f, z);
            }
        return go;
    }

    /// <summary>The cart: a vehicle with its Rigidbody, Piece, WearNTear, Vagon, ImpactEffect, colliders, wheels and a Container child (its cargo).</summary>
    private static GameObject Cart(GameObject dust, GameObject broke, GameObject hit)
    {
        int vehicle = LayerMask.NameToLayer("vehicle");
        GameObject go = BuiltPiece("Cart", "$tool_cart", "Wood:20", vehicle);
        go.GetComponent<Piece>().m_category = Piece.PieceCategory.Misc;
        var body = go.AddComponent<Rigidbody>();
        body.mass = 20f;
        var wear = go.AddComponent<WearNTear>();
        wear.m_health = 1000f;
        wear.m_noRoofWear = false;
        wear.m_hitEffect = Fx(dust);
        wear.m_destroyedEffect = Fx(dust, broke);
        Material wood = Mat("woodwall"), rope = Mat("cart_rope");
        GameObject model = Visual(go, "Vagon", new Vector3(1.6f, 0.6f, 2.4f), wood, rope);
        model.transform.localPosition = new Vector3(0f, 0.8f, 0f);
        wear.m_new = wear.m_worn = wear.m_broken = model;
        wear.m_fragmentRoots = new[] { model };
        var wheels = new[] { Visual(go, "Wheel1", new Vector3(0.1f, 1f, 1f), wood).transform, Visual(go, "Wheel2", new Vector3(0.1f, 1f, 1f), wood).transform };
        wheels[0].localPosition = new Vector3(-0.9f, 0.5f, 0f);
        wheels[1].localPosition = new Vector3(0.9f, 0.5f, 0f);
        var main = go.AddComponent<BoxCollider>();
        main.size = new Vector3(1.6f, 0.6f, 2.4f);
        main.center = new Vector3(0f, 0.8f, 0f);
        var wheelCol = go.AddComponent<CapsuleCollider>();
        wheelCol.direction = 0;
        wheelCol.radius = 0.5f;
        wheelCol.height = 2f;
        wheelCol.center = new Vector3(0f, 0.5f, 0f);
        GameObject attach = Child(go, "AttachPoint", vehicle);
        attach.transform.localPosition = new Vector3(0f, 0.8f, 2f);
        GameObject line = Child(go, "LineAttach0", vehicle);
        line.transform.localPosition = new Vector3(-0.6f, 0.8f, 1.4f);

        GameObject cargo = Child(go, "Container", vehicle);
        cargo.transform.localPosition = new Vector3(0f, 1.1f, -0.2f);
        var cbox = cargo.AddComponent<BoxCollider>();
        cbox.size = new Vector3(1.4f, 0.5f, 1.8f);
        Visual(cargo, "chest", Vector3.one, wood);
        var container = cargo.AddComponent<Container>();
        container.m_name = "$tool_cart";
        container.m_width = 6;
        container.m_height = 3;
        container.m_rootObjectOverride = go.GetComponent<ZNetView>();

        var vagon = go.AddComponent<Vagon>();
        vagon.m_attachPoint = attach.transform;
        vagon.m_lineAttachPoints0 = line.transform;
        vagon.m_container = container;
        vagon.m_wheels = wheels;
        container.m_wagon = vagon;
        var impact = go.AddComponent<ImpactEffect>();
        impact.m_hitEffect = Fx(hit);
        impact.m_destroyEffect = Fx(dust, broke);
        go.AddComponent<LODGroup>();
        go.AddComponent<LineRenderer>().enabled = false; // the cart's rope line (Vagon draws it to the puller)
        go.AddComponent<DisableInPlacementGhost>().m_components = new Behaviour[0];
        return go;
    }

    /// <summary>The crate that keeps the cargo of a cart that breaks or is taken apart.</summary>
    private static GameObject CargoCrate()
    {
        GameObject go = Child(Prefabs, "CargoCrate", LayerMask.NameToLayer("piece"));
        go.AddComponent<ZNetView>();
        go.AddComponent<BoxCollider>();
        var container = go.AddComponent<Container>();
        container.m_width = 8;
        container.m_height = 4;
        return go;
    }

    private static GameObject PlayerPrefab()
    {
        int character = LayerMask.NameToLayer("character");
        GameObject go = Child(Prefabs, "Player", character);
        var body = go.AddComponent<Rigidbody>();
        body.mass = 50f;
        body.constraints = RigidbodyConstraints.FreezeRotation;
        body.interpolation = RigidbodyInterpolation.Interpolate;
        var cap = go.AddComponent<CapsuleCollider>();
        cap.radius = 0.4f;
        cap.height = 1.85f;
        cap.center = new Vector3(0f, 0.925f, 0f);
        go.AddComponent<ZNetView>().m_persistent = false;
        go.AddComponent<Skills>();
        go.AddComponent<Player>();
        go.AddComponent<PlayerController>();
        Child(go, "EyePos", character).transform.localPosition = new Vector3(0f, 1.6f, 0f);
        Child(go, "Head", character).transform.localPosition = new Vector3(0f, 1.7f, 0f);
        return go;
    }
}

/// <summary>Destroys its object after a while (effects).</summary>
public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    /// <summary>
    /// The timer always starts here at Start, and the object is removed with a plain Destroy. The
    /// game's TimedDestruction can instead wait to be triggered, and it removes a networked object
    /// through ZNetScene.
    /// </summary>
    private void Start() => Invoke(nameof(DestroyNow), m_timeout);
    private void DestroyNow() => Destroy(gameObject);
}
