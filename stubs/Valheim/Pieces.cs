// Stand-in for the game Valheim: items, inventories, build pieces and their parts (Piece, WearNTear, Container, CraftingStation, Vagon, ...).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Imitates Valheim's items, inventories and build pieces with simplified bodies. Item stacks fill
/// a count-based Inventory. Pieces keep their health and creator in their ZDO. A Container answers
/// open, stack and take-all requests through RPCs handled by its owner, and empties into a cargo
/// crate when its WearNTear is destroyed.
/// </summary>
public interface IPlaced { void OnPlaced(); }
public interface Hoverable { string GetHoverText(); string GetHoverName(); }
public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }
public interface TextReceiver { string GetText(); void SetText(string text); }
public interface IDoodadController
{
    void OnUseStop(Player player);
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
    Component GetControlledComponent();
    Vector3 GetPosition();
    bool IsValid();
}

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemData
    {
        [Serializable]
        public class SharedData
        {
            public string m_name = "", m_description = "";
            public float m_weight = 1f;
            public int m_maxStackSize = 1;
            public bool m_teleportable = true;
            public PieceTable m_buildPieces;
        }
        public SharedData m_shared = new SharedData();
        public int m_stack = 1, m_quality = 1;
        public bool m_equipped;
        public GameObject m_dropPrefab;
        public ItemData Clone() { var c = (ItemData)MemberwiseClone(); c.m_equipped = false; return c; }
        public float GetWeight() => m_shared.m_weight * m_stack;
    }

    public ItemData m_itemData = new ItemData();

    private void Awake()
    {
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null) m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
    }

    public string GetHoverText() => Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
    public string GetHoverName() => m_itemData.m_shared.m_name + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "");

    /// <summary>Picks the item up into the user's inventory.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user == null || !user.GetInventory().AddItem(m_itemData)) return false;
        ZNetView nv = GetComponent<ZNetView>();
        if (nv != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject); else Destroy(gameObject);
        return true;
    }

    public bool UseItem(Humanoid user, ItemData item) => false;
}

/// <summary>A grid of item stacks.</summary>
public class Inventory
{
    public string m_name;
    public int m_width, m_height;
    public Sprite m_bkg;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_bkg = bkg; m_width = w; m_height = h; }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public float SlotsUsedPercentage() => (float)m_inventory.Count / (m_width * m_height) * 100f;
    public bool IsTeleportable(bool log = false) => m_inventory.All(i => i.m_shared.m_teleportable);
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public float GetTotalWeight() => m_inventory.Sum(i => i.GetWeight());
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => (name == null || i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);
    public bool HaveItem(string name, bool matchWorldLevel = true) => CountItems(name) > 0;
    private void Changed() => m_onChanged?.Invoke();

    /// <summary>Adds the item, filling stacks of the same item first; false when it does not fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        // This stub's inventory has no grid positions. Room is only the empty slots times the
        // stack size plus the space left in matching stacks. In Valheim each stack sits at its own
        // grid position.
        int left = item.m_stack, max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int free = GetEmptySlots() * max + m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality).Sum(i => Mathf.Max(0, max - i.m_stack));
        if (free < left) return false;
        foreach (ItemDrop.ItemData i in m_inventory)
        {
            if (left <= 0) break;
            if (i.m_shared.m_name != item.m_shared.m_name || i.m_quality != item.m_quality || i.m_stack >= max) continue;
            int n = Mathf.Min(left, max - i.m_stack);
            i.m_stack += n; left -= n;
        }
        while (left > 0)
        {
            ItemDrop.ItemData c = item.Clone();
            c.m_stack = Mathf.Min(left, max);
            left -= c.m_stack;
            m_inventory.Add(c);
        }
        Changed();
        return true;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop d = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (d == null) return false;
        ItemDrop.ItemData item = d.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, bool extra = false)
    {
        GameObject prefab = ObjectDB.instance?.GetItemPrefab(name);
        ItemDrop d = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (d == null) return null;
        ItemDrop.ItemData item = d.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(stack, Mathf.Max(1, item.m_shared.m_maxStackSize));
        item.m_quality = quality;
        if (!AddItem(item)) return null;
        return m_inventory.LastOrDefault(i => i.m_shared.m_name == item.m_shared.m_name);
    }

    public bool RemoveItem(ItemDrop.ItemData item) { bool r = m_inventory.Remove(item); if (r) Changed(); return r; }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData i in m_inventory.ToList())
        {
            if (amount <= 0) break;
            if (i.m_shared.m_name != name || (itemQuality >= 0 && i.m_quality != itemQuality)) continue;
            int n = Mathf.Min(amount, i.m_stack);
            i.m_stack -= n; amount -= n;
            if (i.m_stack <= 0) m_inventory.Remove(i);
        }
        Changed();
    }

    public void RemoveAll() { m_inventory.Clear(); Changed(); }

    /// <summary>Moves every item of <paramref name="from"/> that fits.</summary>
    public void MoveAll(Inventory from)
    {
        foreach (ItemDrop.ItemData i in from.m_inventory.ToList())
            if (AddItem(i)) from.m_inventory.Remove(i);
        from.Changed();
    }
}

public class PieceTable : MonoBehaviour
{
    public const int Width = 15;
    public List<GameObject> m_pieces = new List<GameObject>();
    public bool m_useCategories = true;
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
    public List<string> m_categoryLabels = new List<string>();
    public Piece.PieceCategory m_selectedCategory;
    private readonly Dictionary<Piece.PieceCategory, Vector2Int> m_selectedPiece = new Dictionary<Piece.PieceCategory, Vector2Int>();
    /// <summary>The pieces the player may choose from: every enabled piece of the table.</summary>
    private List<Piece> Available() => m_pieces.Select(g => g != null ? g.GetComponent<Piece>() : null).Where(p => p != null && p.m_enabled).ToList();

    /// <summary>Keeps the selected tab on one that has pieces.</summary>
    public void UpdateAvailable(Player player, bool noPlacementCost)
    {
        List<Piece> all = Available();
        if (m_useCategories && !all.Any(p => p.m_category == m_selectedCategory) && all.Count > 0) m_selectedCategory = all[0].m_category;
    }


    public List<Piece> GetPiecesInSelectedCategory()
    {
        return Available().Where(p => p != null && (!m_useCategories || p.m_category == m_selectedCategory)).ToList();
    }

    public Vector2Int GetSelectedIndex() => m_selectedPiece.TryGetValue(m_selectedCategory, out Vector2Int v) ? v : Vector2Int.zero;
    public void SetSelected(Vector2Int p) => m_selectedPiece[m_selectedCategory] = p;

    public Piece GetSelectedPiece()
    {
        List<Piece> list = GetPiecesInSelectedCategory();
        Vector2Int at = GetSelectedIndex();
        int i = at.y * Width + at.x;
        return i >= 0 && i < list.Count ? list[i] : null;
    }

    public GameObject GetSelectedPrefab() => GetSelectedPiece()?.gameObject;

    /// <summary>Selects the piece (its category and place); false when the table lacks it.</summary>
    public bool SelectPiece(Piece piece)
    {
        if (!Available().Contains(piece)) return false;
        m_selectedCategory = piece.m_category;
        int i = GetPiecesInSelectedCategory().IndexOf(piece);
        SetSelected(new Vector2Int(i % Width, i / Width));
        return true;
    }
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1;
        public bool m_recover = true;
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public bool m_enabled = true;
    public string m_name = "", m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public bool m_canBeRemoved = true, m_canRotate = true, m_randomInitBuildRotation, m_groundPiece, m_groundOnly, m_allowedInDungeons,
        m_noInWater, m_notOnWood, m_notOnFloor, m_onlyInTeleportArea, m_waterPiece, m_clipGround, m_clipEverything, m_noClipping, m_cultivatedGroundOnly,
        m_vegetationGroundOnly, m_isUpgrade, m_repairPiece;
    public EffectList m_placeEffect = new EffectList();
    private ZNetView m_nview;
    public long m_creator;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null) m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L);
    }

    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public bool IsCreator() => Player.m_localPlayer != null && m_creator == Player.m_localPlayer.GetPlayerID();

    /// <summary>
    /// This stub allows every piece to be removed. In Valheim a piece whose container still holds
    /// items cannot be taken apart.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBeRemoved() => true;   // a cart's cargo goes into a crate (Container.DropAllItems)

    /// <summary>The snap points: children tagged "snappoint".</summary>
    public void GetSnapPoints(List<Transform> points)
    {
        foreach (Transform c in transform) if (c.CompareTag("snappoint")) points.Add(c);
    }

    /// <summary>Drops what the piece cost (recoverable requirements) as item stacks around it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropResources(HitData hitData = null)
    {
        foreach (Requirement r in m_resources)
        {
            if (r.m_resItem == null || !r.m_recover) continue;
            int amount = r.m_amount, max = Mathf.Max(1, r.m_resItem.m_itemData.m_shared.m_maxStackSize);
            while (amount > 0)
            {
                int n = Mathf.Min(amount, max);
                amount -= n;
                Vector3 at = transform.position + Vector3.up * 0.5f + new Vector3(UnityEngine.Random.Range(-0.3f, 0.3f), 0f, UnityEngine.Random.Range(-0.3f, 0.3f));
                GameObject go = Instantiate(r.m_resItem.gameObject, at, Quaternion.identity);
                go.GetComponent<ItemDrop>().m_itemData.m_stack = n;
            }
        }
    }
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true, m_attach, m_scale;
        public int m_variant = -1;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>Instantiates every enabled effect prefab at the spot.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var made = new List<GameObject>();
        foreach (EffectData e in m_effectPrefabs)
        {
            if (!e.m_enabled || e.m_prefab == null || (variant >= 0 && e.m_variant >= 0 && e.m_variant != variant)) continue;
            GameObject go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            if (e.m_scale) go.transform.localScale *= scale;
            made.Add(go);
        }
        return made.ToArray();
    }
}

/// <summary>Health of a built piece, its damage and its destruction.</summary>
public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood }
    public GameObject m_new, m_worn, m_broken;
    public float m_health = 100f;
    public MaterialType m_materialType;
    /// <summary>
    /// Nothing here reads m_supports or the wear flags. This stub has no structural support, so
    /// unlike in Valheim a piece never breaks because nothing holds it up.
    /// </summary>
    public bool m_noRoofWear = true, m_noSupportWear = true, m_supports = true, m_autoCreateFragments = true, m_triggerPrivateArea;
    public GameObject[] m_fragmentRoots;
    public EffectList m_destroyedEffect = new EffectList(), m_hitEffect = new EffectList(), m_switchEffect = new EffectList();
    public HitData.DamageModifiers m_damages;
    public Action m_onDestroyed;
    public Action m_onDamaged;
    private ZNetView m_nview;
    private Piece m_piece;
    private bool m_destroyed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        m_nview.Register("RPC_Remove", RPC_Remove);
    }

    public void OnPlaced()
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
    }

    public float GetHealthPercentage() => m_nview != null && m_nview.IsValid() ? Mathf.Clamp01(m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) / m_health) : 1f;

    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || hit == null) return;
        if (!ApplyDamage(hit.GetTotalDamage(), hit)) return;
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
    }

    /// <summary>Takes the damage off the health kept in the ZDO; at 0 the piece is destroyed.</summary>
    public bool ApplyDamage(float damage, HitData hitData = null)
    {
        if (m_nview == null || !m_nview.IsValid() || m_destroyed || damage <= 0f) return false;
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        m_onDamaged?.Invoke();
        if (health <= 0f) Destroy(hitData, false);
        return true;
    }

    public void Remove(bool repairMode = false) { if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Remove"); }
    private void RPC_Remove(long sender) { if (m_nview.IsOwner()) Destroy(null, true); }

    /// <summary>Breaks the piece: effects, its callbacks, its resources (unless blocked), then the object and its ZDO go.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        if (m_destroyed || m_nview == null || !m_nview.IsValid()) return;
        m_destroyed = true;
        m_destroyedEffect.Create(transform.position, transform.rotation, transform);
        m_onDestroyed?.Invoke();
        if (!blockDrop && m_piece != null) m_piece.DropResources(hitData);
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class CraftingStation : MonoBehaviour
{
    public static readonly List<CraftingStation> s_allStations = new List<CraftingStation>();
    public string m_name = "";
    public Sprite m_icon;
    public float m_rangeBuild = 10f;

    private void Awake() { if (GetComponent<ZNetView>()?.GetZDO() != null) s_allStations.Add(this); }
    private void OnDestroy() => s_allStations.Remove(this);

    /// <summary>A built station of that name whose build range reaches the point.</summary>
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point) =>
        s_allStations.FirstOrDefault(s => s != null && s.m_name == name && Vector3.Distance(s.transform.position, point) <= s.m_rangeBuild);
}

/// <summary>The chest of a piece (the cart's cargo): an inventory opened, stacked into and emptied over RPCs.</summary>
public class Container : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// This stub has only Public. Valheim also has Private and Group chests.
    /// </summary>
    public enum PrivacySetting { Public }
    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3, m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public Vagon m_wagon;
    public ZNetView m_rootObjectOverride;
    public EffectList m_openEffects = new EffectList(), m_closeEffects = new EffectList();
    private ZNetView m_nview;
    private Inventory m_inventory;
    private bool m_inUse;
    private Humanoid m_user;

    private void Awake()
    {
        m_nview = m_rootObjectOverride ? m_rootObjectOverride : GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        if (m_nview == null || m_nview.GetZDO() == null) return;
        WearNTear wnt = m_rootObjectOverride ? m_rootObjectOverride.GetComponent<WearNTear>() : GetComponent<WearNTear>();
        if (wnt != null) wnt.m_onDestroyed += DropAllItems;
        m_nview.Register<long>("RPC_RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("RPC_OpenResponse", RPC_OpenResponse);
        m_nview.Register<long>("RPC_RequestStack", RPC_RequestStack);
        m_nview.Register<bool>("RPC_StackResponse", RPC_StackResponse);
        m_nview.Register<long>("RPC_RequestTakeAll", RPC_RequestTakeAll);
        m_nview.Register<bool>("RPC_TakeAllResponse", RPC_TakeAllResponse);
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse) { m_inUse = inUse; if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = m_name + (m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "")
            + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open";
        return Localization.instance.Localize(text);
    }

    public string GetHoverName() => m_name;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position)) return true;
        m_user = character;
        long id = character is Player p ? p.GetPlayerID() : 0L;
        if (alt) m_nview.InvokeRPC("RPC_RequestStack", id);
        else m_nview.InvokeRPC("RPC_RequestOpen", id);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    /// <summary>The user closes the chest.</summary>
    public void Close() { if (m_nview != null && m_nview.IsOwner()) SetInUse(false); if (InventoryGui.instance != null && InventoryGui.instance.m_currentContainer == this) InventoryGui.instance.m_currentContainer = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RequestOpen(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        bool ok = !m_inUse || uid == ZDOMan.GetSessionID();
        if (ok) SetInUse(true);
        m_nview.InvokeRPC(uid, "RPC_OpenResponse", ok);
    }

    private void RPC_OpenResponse(long uid, bool granted)
    {
        if (!granted) { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$msg_inuse"); return; }
        m_openEffects.Create(transform.position, transform.rotation);
        if (InventoryGui.instance != null) InventoryGui.instance.m_currentContainer = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RequestStack(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.InvokeRPC(uid, "RPC_StackResponse", !m_inUse || uid == ZDOMan.GetSessionID());
    }

    private void RPC_StackResponse(long uid, bool granted)
    {
        Inventory from = (m_user ?? Player.m_localPlayer)?.GetInventory();
        if (!granted || from == null) { if (!granted) Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$msg_inuse"); return; }
        foreach (ItemDrop.ItemData i in from.GetAllItems().ToList())
            if (!i.m_equipped && m_inventory.HaveItem(i.m_shared.m_name) && m_inventory.AddItem(i)) from.RemoveItem(i);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RequestTakeAll(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.InvokeRPC(uid, "RPC_TakeAllResponse", !m_inUse || uid == ZDOMan.GetSessionID());
    }

    private void RPC_TakeAllResponse(long uid, bool granted)
    {
        Inventory to = (m_user ?? Player.m_localPlayer)?.GetInventory();
        if (!granted) { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$msg_inuse"); return; }
        to?.MoveAll(m_inventory);
    }

    /// <summary>Drops every stack of the chest around it (when its piece is destroyed).</summary>
    /// <summary>The cargo of a cart that breaks or is taken apart stays in a cargo crate where the cart stood.</summary>
    public void DropAllItems()
    {
        if (m_inventory.NrOfItems() == 0) return;
        Transform at = m_rootObjectOverride ? m_rootObjectOverride.transform : transform;
        Inventory crate = Instantiate(ZNetScene.instance.GetPrefab("CargoCrate"), at.position, at.rotation).GetComponent<Container>().GetInventory();
        foreach (ItemDrop.ItemData i in m_inventory.GetAllItems()) crate.AddItem(i);
        m_inventory.RemoveAll();
    }
}

/// <summary>The cart script (plain: the mod strips it).</summary>
public class Vagon : MonoBehaviour
{
    public Transform m_attachPoint, m_lineAttachPoints0;
    public Vector3 m_attachOffset = new Vector3(0f, 0.8f, 0f), m_lineAttachOffset;
    public float m_detachDistance = 2f, m_breakForce = 10000f, m_spring = 5000f, m_springDamping = 1000f, m_baseMass = 20f, m_itemWeightMassFactor = 1f, m_playerExtraPullMass;
    public Container m_container;
    public Transform[] m_wheels = new Transform[0];
    public GameObject m_deepSnowWalkObj;
    public Collider m_slipperyCollider;
}

public class ImpactEffect : MonoBehaviour
{
    public EffectList m_hitEffect = new EffectList(), m_destroyEffect = new EffectList();
}

/// <summary>Turns off the listed components in a placement ghost.</summary>
public class DisableInPlacementGhost : MonoBehaviour
{
    public Behaviour[] m_components = new Behaviour[0];
    public GameObject[] m_objects = new GameObject[0];
    internal void Apply()
    {
        foreach (Behaviour b in m_components) if (b != null) b.enabled = false;
        foreach (GameObject g in m_objects) if (g != null) g.SetActive(false);
    }
}

public class Chair : MonoBehaviour
{
    public string m_name = "Chair", m_attachAnimation = "attach_chair";
    public float m_useDistance = 2f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public bool m_inShip;
}

/// <summary>A ward: building near it needs its creator's access.</summary>
public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public bool m_enabledByDefault = true;
    private Piece m_piece;
    private void Awake() { m_piece = GetComponent<Piece>(); m_allAreas.Add(this); }
    private void OnDestroy() => m_allAreas.Remove(this);
    public bool IsEnabled() => m_enabledByDefault;

    /// <summary>
    /// Only the ward's creator gets access in this stub, and the flash and wardCheck arguments are
    /// ignored. In Valheim a ward also admits the players it permits.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (PrivateArea a in m_allAreas)
            if (a != null && a.IsEnabled() && Vector3.Distance(a.transform.position, point) <= a.m_radius + radius && (a.m_piece == null || !a.m_piece.IsCreator()))
                return false;
        return true;
    }
}

/// <summary>Plays clips on an AudioSource.</summary>
public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_minPitch = 1f, m_maxPitch = 1f, m_minVol = 1f, m_maxVol = 1f;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public readonly Dictionary<int, TerrainOp> m_terrainOpsByHash = new Dictionary<int, TerrainOp>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake() { instance = this; UpdateRegisters(); }
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Rebuilds the lookup of items by the hash of their name.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject g in m_items) if (g != null) m_itemByHash[g.name.GetStableHashCode()] = g;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.TryGetValue(hash, out GameObject g) && g != null) return g;
        return m_items.FirstOrDefault(i => i != null && i.name.GetStableHashCode() == hash);
    }

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(s => s != null && s.name.GetStableHashCode() == nameHash);
}
