// Stand-in for the game Valheim: characters and the local player (health, stamina, inventory, skills, attach, hover, messages, placement).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    public enum HitType { Fall }
    public struct DamageTypes
    {
        public float m_damage, m_blunt;
        public float GetTotalDamage() => m_damage + m_blunt;
    }
    public enum DamageModifier { Normal }
    public struct DamageModifiers { public DamageModifier m_blunt, m_slash, m_pierce, m_fire; }
    public DamageTypes m_damage;
    public Vector3 m_point, m_dir;
    public HitType m_hitType;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public virtual void ModifyFallDamage(float baseDamage, ref float damage) { }
}

public class SE_Stats : StatusEffect
{
    public float m_fallDamageModifier;
    public override void ModifyFallDamage(float baseDamage, ref float damage) { damage += baseDamage * m_fallDamageModifier; if (damage < 0f) damage = 0f; }
}

/// <summary>The status effects on a character.</summary>
public class SEMan
{
    private readonly List<StatusEffect> m_effects = new List<StatusEffect>();
    public StatusEffect AddStatusEffect(StatusEffect se, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (se == null) return null;
        StatusEffect have = m_effects.FirstOrDefault(e => e.name == se.name);
        if (have != null) return have;
        StatusEffect copy = UnityEngine.Object.Instantiate(se);
        copy.name = se.name;
        m_effects.Add(copy);
        return copy;
    }
    public void ModifyFallDamage(float baseDamage, ref float damage) { foreach (StatusEffect e in m_effects) e.ModifyFallDamage(baseDamage, ref damage); }
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill;
        public Sprite m_icon;
        public string m_description = "";
    }

    public class Skill
    {
        public float m_level;
        public float m_accumulator;
        public float GetNextLevelRequirement() => Mathf.Pow(Mathf.Floor(m_level + 1f), 1.5f) * 0.5f + 0.5f;
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += factor;
            if (m_accumulator < GetNextLevelRequirement()) return false;
            m_level = Mathf.Clamp(m_level + 1f, 0f, 100f);
            m_accumulator = 0f;
            return true;
        }
    }

    /// <summary>Skill definitions added by mods (Jotunn's SkillManager); every Skills knows them.</summary>
    public static readonly List<SkillDef> s_addedSkills = new List<SkillDef>();
    public List<SkillDef> m_skills = new List<SkillDef>();
    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public SkillDef GetSkillDef(SkillType type)
    {
        foreach (SkillDef d in s_addedSkills) if (!m_skills.Contains(d) && !m_skills.Any(s => s.m_skill == d.m_skill)) m_skills.Add(d);
        return m_skills.FirstOrDefault(d => d.m_skill == type);
    }

    public Skill GetSkill(SkillType type)
    {
        if (m_skillData.TryGetValue(type, out Skill s)) return s;
        SkillDef def = GetSkillDef(type);
        if (def == null) return null;
        return m_skillData[type] = new Skill();
    }

    public float GetSkillFactor(SkillType type) => type == SkillType.None ? 0f : (GetSkill(type)?.m_level ?? 0f) / 100f;
    public float GetSkillLevel(SkillType type) => GetSkill(type)?.m_level ?? 0f;

    public void RaiseSkill(SkillType type, float factor = 1f)
    {
        if (type == SkillType.None) return;
        Skill s = GetSkill(type);
        if (s != null && s.Raise(factor)) GetComponent<Player>()?.OnSkillLevelup(type, s.m_level);
    }
}

/// <summary>A creature or the player: health, damage, look and move.</summary>
public class Character : MonoBehaviour
{
    public string m_name = "";
    public float m_health = 100f;
    public float m_walkSpeed = 4f, m_runSpeed = 7f, m_jumpForce = 8f;
    public Transform m_eye, m_head;
    public Rigidbody m_body;
    public bool m_tamed;
    protected ZNetView m_nview;
    protected CapsuleCollider m_collider;
    protected SEMan m_seman = new SEMan();
    protected Vector3 m_moveDir, m_lookDir = Vector3.forward;
    protected bool m_run, m_jump, m_crouch, m_dead, m_godMode, m_ghostMode, m_onGround = true;
    protected float m_maxAirAltitude = -10000f;
    private float m_hp = -1f;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        if (m_eye == null) m_eye = transform.Find("EyePos");
        if (m_head == null) m_head = transform.Find("Head") ?? m_eye;
        m_lookDir = transform.forward;
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
            m_hp = m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth());
        }
    }

    protected virtual void OnDestroy() { }

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public SEMan GetSEMan() => m_seman;
    public Collider GetCollider() => m_collider;
    public Vector3 GetHeadPoint() => m_head != null ? m_head.position : transform.position + Vector3.up * 1.7f;
    public Vector3 GetEyePoint() => m_eye != null ? m_eye.position : transform.position + Vector3.up * 1.6f;
    public Vector3 GetLookDir() => m_lookDir;
    public virtual float GetMaxHealth() => m_health;
    public float GetHealth() => m_hp < 0f ? GetMaxHealth() : m_hp;
    public void SetHealth(float health)
    {
        m_hp = Mathf.Clamp(health, 0f, GetMaxHealth());
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, m_hp);
        if (m_hp <= 0f) CheckDeath();
    }
    public bool IsDead() => m_dead;
    public bool IsTamed() => m_tamed;
    public bool IsOnGround() => m_onGround;
    /// <summary>
    /// Both fixed at false in this stub, unlike the game's Character, which reports real stagger
    /// and teleport states.
    /// </summary>
    public virtual bool IsStaggering() => false;
    public virtual bool IsTeleporting() => false;
    public virtual bool InGodMode() => m_godMode;
    public virtual bool IsAttached() => false;
    public virtual bool IsEncumbered() => false;
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }
    public virtual float GetSkillFactor(Skills.SkillType skill) => 0f;

    /// <summary>
    /// The transitionTime argument is ignored here, so the look direction changes at once instead
    /// of blending over time as in the game.
    /// </summary>
    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude <= 1e-6f) return;
        m_lookDir = dir.normalized;
        UpdateEyeRotation();
    }

    public void UpdateEyeRotation()
    {
        if (m_eye != null) m_eye.rotation = Quaternion.LookRotation(m_lookDir);
    }

    /// <summary>Damage goes through the owner's RPC_Damage, as in the game.</summary>
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsOwner() || IsDead() || InGodMode() || hit == null) return;
        float damage = Mathf.Max(0f, hit.GetTotalDamage());
        if (damage <= 0f) return;
        m_hp = Mathf.Max(0f, GetHealth() - damage);
        m_nview.GetZDO().Set(ZDOVars.s_health, m_hp);
        CheckDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckDeath()
    {
        if (!IsDead() && GetHealth() <= 0f) OnDeath();
    }

    protected virtual void OnDeath()
    {
        m_dead = true;
        m_moveDir = Vector3.zero;
    }

    /// <summary>Walks, jumps and lands on whatever solid lies under the feet (the engine stand-in has no contact solver).</summary>
    protected virtual void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        if (m_body == null || IsAttached() || m_body.isKinematic) { m_maxAirAltitude = transform.position.y; return; }
        Vector3 pos = m_body.position;
        Vector3 vel = m_body.linearVelocity;
        bool ground = FindGround(pos, Mathf.Max(0.1f, -vel.y * dt + 0.05f), out float gy);
        if (ground && pos.y <= gy + 0.05f)
        {
            if (!m_onGround) OnLand(m_maxAirAltitude - gy);
            m_onGround = true;
            m_maxAirAltitude = gy;
            pos.y = gy;
            if (vel.y < 0f) vel.y = 0f;
            if (!m_dead)
            {
                Vector3 move = Quaternion.Euler(0f, transform.eulerAngles.y, 0f) * Vector3.ClampMagnitude(m_moveDir, 1f);
                float speed = m_run ? m_runSpeed : m_walkSpeed;
                vel.x = move.x * speed;
                vel.z = move.z * speed;
                if (m_jump) { vel.y = m_jumpForce; m_onGround = false; }
            }
            m_body.position = pos;
            transform.position = pos;
            m_body.linearVelocity = vel;
        }
        else
        {
            m_onGround = false;
            m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, pos.y);
        }
        m_jump = false;
        if (!m_dead && m_lookDir.sqrMagnitude > 0f)
        {
            Vector3 flat = Vector3.ProjectOnPlane(m_lookDir, Vector3.up);
            if (flat.sqrMagnitude > 1e-4f) transform.rotation = Quaternion.LookRotation(flat);
        }
    }

    private static int s_groundMask;
    /// <summary>The highest solid surface at most 1 m above the feet and <paramref name="below"/> under them.</summary>
    protected bool FindGround(Vector3 pos, float below, out float y)
    {
        if (s_groundMask == 0) s_groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        y = float.MinValue;
        foreach (RaycastHit h in Physics.RaycastAll(pos + Vector3.up, Vector3.down, 1f + below, s_groundMask, QueryTriggerInteraction.Ignore))
            if (h.collider != null && !h.collider.transform.IsChildOf(transform) && h.point.y > y) y = h.point.y;
        return y > float.MinValue;
    }

    /// <summary>Fall damage as the game deals it: from 4 m, up to 100 at 20 m.</summary>
    protected virtual void OnLand(float fall)
    {
        if (fall <= 4f || m_dead) return;
        var hit = new HitData { m_point = transform.position, m_dir = Vector3.down, m_hitType = HitData.HitType.Fall };
        hit.m_damage.m_damage = Mathf.Clamp01((fall - 4f) / 16f) * 100f;
        float d = hit.m_damage.m_damage;
        m_seman.ModifyFallDamage(d, ref hit.m_damage.m_damage);
        Damage(hit);
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool showBorder = false) { }
}

/// <summary>
/// Unlike the game's Humanoid, which keeps separate hand and armour slots, this stub tracks a
/// single equipped item in m_rightItem.
/// </summary>
public class Humanoid : Character
{
    public int m_inventoryWidth = 8, m_inventoryHeight = 4;
    protected Inventory m_inventory;
    protected ItemDrop.ItemData m_rightItem;
    public Inventory GetInventory() => m_inventory;

    protected override void Awake()
    {
        m_inventory = new Inventory("Inventory", null, m_inventoryWidth, m_inventoryHeight);
        base.Awake();
    }

    public ItemDrop.ItemData GetRightItem() => m_rightItem;

    public virtual bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        if (m_rightItem != null) m_rightItem.m_equipped = false;
        m_rightItem = item;
        item.m_equipped = true;
        return true;
    }

    public virtual void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || item != m_rightItem) return;
        item.m_equipped = false;
        m_rightItem = null;
    }
}

/// <summary>The player. Update handles use, hover and building as the game does; the keys are ZInput's.</summary>
public class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid, PrivateZone, NoRayHits }
    public enum RequirementMode { CanBuild }

    public static Player m_localPlayer;
    public static bool m_debugMode;
    public static readonly List<Player> s_players = new List<Player>();

    public float m_maxStamina = 100f, m_staminaRegen = 6f, m_staminaRegenDelay = 1f, m_maxCarryWeight = 300f;
    public float m_maxPlaceDistance = 8f, m_maxInteractDistance = 5f;
    public float m_placeRotationDegrees = 22.5f;
    public int m_placeRotation;
    public int m_manualSnapPoint = -1;
    public int m_placeRayMask, m_removeRayMask, m_interactMask;
    public bool m_noPlacementCost, m_firstSpawn = true, m_debugFly, m_altPlace;
    public PieceTable m_buildPieces;
    public GameObject m_placementGhost, m_placementMarkerInstance;
    public PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    public GameObject m_hovering;
    public Skills m_skills;
    /// <summary>Host: when set, the placement ghost goes here (and turns so) instead of where the camera looks.</summary>
    public Vector3? m_hostAim;
    public Quaternion? m_hostRot;
    /// <summary>Host: the object that the last PlacePiece made.</summary>
    public GameObject m_lastPlaced;
    public readonly List<string> m_messages = new List<string>();

    private float m_stamina = -1f, m_staminaUsedAt;
    private bool m_attached, m_sleeping, m_attachedToShip, m_ghostValid;
    private Transform m_attachPoint;
    private Vector3 m_detachOffset;
    private GameObject m_attachColliderRoot;
    private IDoodadController m_doodadController;
    private long m_playerID = 1L;
    /// <summary>
    /// The name is fixed here, while the game's Player takes it from the player profile.
    /// </summary>
    private string m_playerName = "Tester";

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_skills = GetComponent<Skills>();
        m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
        m_removeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
        m_interactMask = LayerMask.GetMask("item", "piece", "piece_nonsolid", "Default", "static_solid", "Default_small", "character", "character_net", "terrain", "vehicle");
        if (m_nview != null && m_nview.IsValid()) m_playerID = m_nview.GetZDO().m_uid.UserID;
        m_stamina = m_maxStamina;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
        if (m_placementGhost != null) Destroy(m_placementGhost);
        if (m_placementMarkerInstance != null) Destroy(m_placementMarkerInstance);
    }

    public static List<Player> GetAllPlayers() => s_players;
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public Skills GetSkills() => m_skills;
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills?.RaiseSkill(skill, value);
    public override float GetSkillFactor(Skills.SkillType skill) => m_skills != null ? m_skills.GetSkillFactor(skill) : 0f;
    internal void OnSkillLevelup(Skills.SkillType skill, float level) => Message(MessageHud.MessageType.TopLeft, "$msg_skillup " + skill + ": " + (int)level);

    // -- stamina and weight
    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public bool HaveStamina(float amount = 0f) => m_stamina > amount || m_noPlacementCost && m_debugMode;
    public void UseStamina(float v) { if (v <= 0f || InGodMode()) return; m_stamina = Mathf.Max(0f, m_stamina - v); m_staminaUsedAt = Time.time; }
    public void AddStamina(float v) => m_stamina = Mathf.Clamp(m_stamina + v, 0f, m_maxStamina);
    public override bool IsEncumbered() => m_inventory.GetTotalWeight() > m_maxCarryWeight;
    public bool IsTeleportable(bool log = false) => m_inventory.IsTeleportable(log);
    public bool NoCostCheat() => m_noPlacementCost;
    public void SetGodMode(bool godMode) => m_godMode = godMode;
    public void SetGhostMode(bool ghostmode) => m_ghostMode = ghostmode;
    public bool InBed() => m_attached && m_sleeping;

    /// <summary>
    /// Unlike the game, where a distant teleport runs over several frames while the area loads,
    /// this stub moves the player at once and always returns true, whatever distantTeleport is.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsAttached()) AttachStop();
        transform.SetPositionAndRotation(pos, rot);
        if (m_body != null) { m_body.position = pos; m_body.linearVelocity = Vector3.zero; }
        m_maxAirAltitude = pos.y;
        SetLookDir(rot * Vector3.forward);
        return true;
    }

    /// <summary>
    /// Only movement, jump, crouch and run are applied here. The attack, block, dodge and autoRun
    /// flags are ignored unless a doodad controller is active, so this stub never starts attacks or
    /// blocks.
    /// </summary>
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        if (m_doodadController != null && m_doodadController.IsValid())
        {
            m_doodadController.ApplyControlls(movedir, m_lookDir, run, autoRun, blockHold);
            m_moveDir = Vector3.zero;
            if (jump) StopDoodadControl();
            return;
        }
        if (m_attached && !m_attachedToShip && (movedir.magnitude > 0.1f || jump || crouch)) { AttachStop(); jump = false; }
        m_moveDir = movedir;
        m_run = run;
        m_crouch = crouch;
        m_jump |= jump;
    }

    /// <summary>
    /// Besides showing the text, this stub records each localized message in m_messages. Messages
    /// for any player other than the local one are dropped.
    /// </summary>
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool showBorder = false)
    {
        if (this != m_localPlayer) return;
        string text = Localization.instance.Localize(msg);
        m_messages.Add(text);
        MessageHud.instance?.ShowMessage(type, text, amount, icon);
    }

    protected override void OnDeath()
    {
        base.OnDeath();
        if (IsAttached()) AttachStop();
        Message(MessageHud.MessageType.Center, "$msg_youdied");
    }

    // -- attach and doodads
    public override bool IsAttached() => m_attached || m_doodadController != null && m_doodadController.IsValid();
    public Transform GetAttachPoint() => m_attachPoint;

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        if (m_attached) return;
        m_attached = true;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        m_sleeping = isBed;
        m_attachedToShip = onShip;
        m_attachColliderRoot = colliderRoot;
        IgnoreRoot(true);
        if (m_body != null) { m_body.useGravity = false; m_body.linearVelocity = Vector3.zero; }
        m_moveDir = Vector3.zero;
        UpdateAttach();
    }

    private void IgnoreRoot(bool ignore)
    {
        if (m_attachColliderRoot == null || m_collider == null) return;
        foreach (Collider c in m_attachColliderRoot.GetComponentsInChildren<Collider>()) Physics.IgnoreCollision(m_collider, c, ignore);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttachStop()
    {
        if (!m_attached) return;
        if (m_attachPoint != null) transform.position = m_attachPoint.TransformPoint(m_detachOffset);
        IgnoreRoot(false);
        m_attached = false;
        m_sleeping = false;
        m_attachPoint = null;
        m_attachColliderRoot = null;
        if (m_body != null)
        {
            m_body.useGravity = true;
            m_body.position = transform.position;
            m_body.linearVelocity = Vector3.zero;
        }
        m_maxAirAltitude = transform.position.y;
        Vector3 flat = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
        if (flat.sqrMagnitude > 1e-4f) transform.rotation = Quaternion.LookRotation(flat);
    }

    private void UpdateAttach()
    {
        if (!m_attached) return;
        if (m_attachPoint == null) { AttachStop(); return; }
        transform.SetPositionAndRotation(m_attachPoint.position, m_attachPoint.rotation);
        if (m_body != null) { m_body.position = transform.position; m_body.linearVelocity = Vector3.zero; }
    }

    public void StartDoodadControl(IDoodadController shipControl)
    {
        m_doodadController = shipControl;
    }

    public void StopDoodadControl()
    {
        IDoodadController d = m_doodadController;
        m_doodadController = null;
        if (d != null && d.IsValid()) d.OnUseStop(this);
    }

    public IDoodadController GetDoodadController() => m_doodadController;

    protected override void FixedUpdate()
    {
        UpdateAttach();
        base.FixedUpdate();
        if (Time.time - m_staminaUsedAt > m_staminaRegenDelay) AddStamina(m_staminaRegen * Time.fixedDeltaTime);
    }

    private void LateUpdate() => UpdateAttach();

    // -- the frame: hover, use and building
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (this != m_localPlayer) return;
        if (m_doodadController != null && !m_doodadController.IsValid()) m_doodadController = null;
        UpdateHover();
        bool typing = TextInput.IsVisible() || Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus());
        if (!typing && !IsDead())
        {
            if (ZInput.GetButtonDown("Use"))
            {
                if (m_doodadController != null) StopDoodadControl();
                else if (m_hovering != null) Interact(m_hovering, false, ZInput.GetButton("AltPlace"));
            }
        }
        UpdatePlacement(!typing, Time.deltaTime);
    }

    private void UpdateHover()
    {
        if (IsDead() || InPlaceMode()) { m_hovering = null; return; }
        m_hovering = null;
        Vector3 from = GetEyePoint();
        Camera cam = Utils.GetMainCamera();
        Vector3 dir = m_lookDir;
        if (cam != null && GameCamera.instance != null) { from = cam.transform.position; dir = cam.transform.forward; }
        float best = float.MaxValue;
        foreach (RaycastHit h in Physics.RaycastAll(from, dir, 50f, m_interactMask, QueryTriggerInteraction.Ignore))
        {
            if (h.collider == null || h.collider.transform.IsChildOf(transform) || h.distance >= best) continue;
            if (Vector3.Distance(GetEyePoint(), h.point) > m_maxInteractDistance) continue;
            best = h.distance;
            m_hovering = h.collider.attachedRigidbody != null ? h.collider.attachedRigidbody.gameObject : h.collider.gameObject;
        }
    }

    public GameObject GetHoverObject() => m_hovering;

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null || IsDead()) return false;
        Interactable i = go.GetComponentInParent<Interactable>();
        return i != null && i.Interact(this, hold, alt);
    }

    // -- building
    public bool InPlaceMode() => m_buildPieces != null;
    public Piece GetSelectedPiece() => m_buildPieces != null ? m_buildPieces.GetSelectedPiece() : null;

    public override bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (!base.EquipItem(item, triggerEquipEffects)) return false;
        m_buildPieces = item.m_shared.m_buildPieces;
        if (m_buildPieces != null) { UpdateAvailablePiecesList(); SetupPlacementGhost(); }
        return true;
    }

    public override void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        bool was = item != null && item == m_rightItem;
        base.UnequipItem(item, triggerEquipEffects);
        if (was && item.m_shared.m_buildPieces != null) { m_buildPieces = null; SetupPlacementGhost(); }
    }

    public void UpdateAvailablePiecesList() => m_buildPieces?.UpdateAvailable(this, m_noPlacementCost);

    public void SetSelectedPiece(Vector2Int p)
    {
        if (m_buildPieces == null) return;
        m_buildPieces.SetSelected(p);
        SetupPlacementGhost();
    }

    public bool SetSelectedPiece(Piece p)
    {
        if (m_buildPieces == null || p == null) return false;
        if (!m_buildPieces.SelectPiece(p)) return false;
        SetupPlacementGhost();
        return true;
    }

    public void SetPlacementGhostValid(bool valid) => m_ghostValid = valid;

    private void SetupPlacementGhost()
    {
        if (m_placementGhost != null) { Destroy(m_placementGhost); m_placementGhost = null; }
        GameObject prefab = m_buildPieces != null ? m_buildPieces.GetSelectedPrefab() : null;
        if (prefab == null) return;
        bool enabled = prefab.activeSelf;
        ZNetView.m_forceDisableInit = true;
        try { m_placementGhost = Instantiate(prefab); }
        finally { ZNetView.m_forceDisableInit = false; }
        m_placementGhost.name = prefab.name;
        int ghost = LayerMask.NameToLayer("ghost");
        foreach (Joint j in m_placementGhost.GetComponentsInChildren<Joint>()) Destroy(j);
        foreach (Rigidbody rb in m_placementGhost.GetComponentsInChildren<Rigidbody>()) rb.isKinematic = true;
        foreach (Transform t in m_placementGhost.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = ghost;
        foreach (DisableInPlacementGhost d in m_placementGhost.GetComponentsInChildren<DisableInPlacementGhost>(true)) d.Apply();
        if (m_placementMarkerInstance == null)
        {
            m_placementMarkerInstance = new GameObject("placemarker");
            m_placementMarkerInstance.SetActive(false);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode() || IsDead())
        {
            if (m_placementGhost != null) { Destroy(m_placementGhost); m_placementGhost = null; }
            if (m_placementMarkerInstance != null) m_placementMarkerInstance.SetActive(false);
            return;
        }
        GameObject sel = m_buildPieces.GetSelectedPrefab();
        if (sel == null ? m_placementGhost != null : m_placementGhost == null || m_placementGhost.name != sel.name) SetupPlacementGhost();
        if (takeInput)
        {
            if (ZInput.GetButtonDown("Attack")) TryPlacePiece(m_buildPieces.GetSelectedPiece());
            if (ZInput.GetButtonDown("Remove")) RemovePiece();
        }
        UpdatePlacementGhost(false);
    }

    /// <summary>Puts the ghost of the selected piece where the player aims (or at m_hostAim) and judges the spot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost == null) { if (m_placementMarkerInstance != null) m_placementMarkerInstance.SetActive(false); return; }
        Vector3 point, normal = Vector3.up;
        if (m_hostAim.HasValue) point = m_hostAim.Value;
        else if (!PieceRayTest(out point, out normal))
        {
            m_placementGhost.SetActive(false);
            m_placementMarkerInstance.SetActive(false);
            m_placementStatus = PlacementStatus.NoRayHits;
            return;
        }
        Quaternion rot = m_hostRot ?? Quaternion.Euler(0f, m_placeRotationDegrees * m_placeRotation, 0f);
        m_placementGhost.SetActive(true);
        m_placementGhost.transform.SetPositionAndRotation(point, rot);
        m_placementMarkerInstance.SetActive(true);
        m_placementMarkerInstance.transform.SetPositionAndRotation(point, Quaternion.LookRotation(normal));
        m_placementStatus = PlacementStatus.Valid;
        if (!PrivateArea.CheckAccess(point, 0f, flashGuardStone, false)) m_placementStatus = PlacementStatus.PrivateZone;
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    private bool PieceRayTest(out Vector3 point, out Vector3 normal)
    {
        point = normal = Vector3.zero;
        Camera cam = Utils.GetMainCamera();
        Vector3 from = cam != null && GameCamera.instance != null ? cam.transform.position : GetEyePoint();
        Vector3 dir = cam != null && GameCamera.instance != null ? cam.transform.forward : m_lookDir;
        float best = float.MaxValue;
        foreach (RaycastHit h in Physics.RaycastAll(from, dir, 50f, m_placeRayMask, QueryTriggerInteraction.Ignore))
        {
            if (h.collider == null || h.collider.transform.IsChildOf(transform) || h.distance >= best) continue;
            if (Vector3.Distance(GetEyePoint(), h.point) > m_maxPlaceDistance) continue;
            best = h.distance; point = h.point; normal = h.normal;
        }
        return best < float.MaxValue;
    }

    /// <summary>Host: aims the ghost at <paramref name="pos"/> turned by <paramref name="rot"/>, lets the ghost update (and the mod align it) and places the piece there as the build key does. Returns the placed object or null.</summary>
    public GameObject PlaceAt(Vector3 pos, Quaternion rot)
    {
        m_hostAim = pos;
        m_hostRot = rot;
        m_lastPlaced = null;
        try
        {
            if (!InPlaceMode()) return null;
            GameObject sel = m_buildPieces.GetSelectedPrefab();
            if (m_placementGhost == null || sel == null || m_placementGhost.name != sel.name) SetupPlacementGhost();
            UpdatePlacementGhost(false);
            return TryPlacePiece(m_buildPieces.GetSelectedPiece()) ? m_lastPlaced : null;
        }
        finally { m_hostAim = null; m_hostRot = null; }
    }

    private bool TryPlacePiece(Piece piece)
    {
        if (piece == null || m_placementGhost == null) return false;
        if (m_placementStatus != PlacementStatus.Valid || !m_placementGhost.activeSelf)
        {
            Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
            return false;
        }
        if (!m_noPlacementCost && !HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        Transform g = m_placementGhost.transform;
        if (!PlacePiece(piece, g.position, g.rotation, true, false)) return false;
        if (!m_noPlacementCost) ConsumeResources(piece.m_resources, 0, -1, 1);
        return true;
    }

    /// <summary>Makes the piece at the spot: the prefab's clone, its creator, WearNTear's and IPlaced's OnPlaced, its place effect. Pays nothing.</summary>
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool randomRotation = false)
    {
        if (piece == null) return false;
        GameObject go = Instantiate(piece.gameObject, pos, rot);
        Piece placed = go.GetComponent<Piece>();
        if (placed != null) placed.SetCreator(GetPlayerID());
        go.GetComponent<WearNTear>()?.OnPlaced();
        foreach (IPlaced p in go.GetComponentsInChildren<IPlaced>()) p.OnPlaced();
        placed?.m_placeEffect?.Create(pos, rot, go.transform);
        if (doAttack) UseStamina(1f);
        m_lastPlaced = go;
        return true;
    }

    private bool RemovePiece()
    {
        Camera cam = Utils.GetMainCamera();
        Vector3 from = cam != null ? cam.transform.position : GetEyePoint();
        Vector3 dir = cam != null ? cam.transform.forward : m_lookDir;
        if (!Physics.Raycast(from, dir, out RaycastHit hit, 50f, m_removeRayMask) || Vector3.Distance(hit.point, GetEyePoint()) > m_maxPlaceDistance) return false;
        Piece piece = hit.collider.GetComponentInParent<Piece>();
        if (piece == null || !piece.m_canBeRemoved || !piece.CanBeRemoved()) return false;
        ZNetView nview = piece.GetComponent<ZNetView>();
        if (nview == null || !PrivateArea.CheckAccess(piece.transform.position)) return false;
        piece.DropResources();
        WearNTear wear = piece.GetComponent<WearNTear>();
        if (wear != null) wear.Remove(); else ZNetScene.instance.Destroy(piece.gameObject);
        return true;
    }

    /// <summary>The closest pair of a snap point of the ghost (a) and one of a built piece (b, not a ghost) at most maxSnapDistance apart; pieces gets the built pieces looked at.</summary>
    private bool FindClosestSnapPoints(Transform ghost, float maxSnapDistance, out Transform a, out Transform b, List<Piece> pieces)
    {
        a = b = null;
        var own = new List<Transform>();
        var others = new List<Transform>();
        ghost.GetComponent<Piece>()?.GetSnapPoints(own);
        pieces.Clear();
        pieces.AddRange(FindObjectsByType<Piece>(FindObjectsSortMode.None).Where(pc => pc.gameObject.layer != LayerMask.NameToLayer("ghost")));
        foreach (Piece pc in pieces) pc.GetSnapPoints(others);
        float best = maxSnapDistance;
        foreach (Transform o in own)
            foreach (Transform t in others)
            {
                float d = Vector3.Distance(o.position, t.position);
                if (d <= best) { best = d; a = o; b = t; }
            }
        return a != null;
    }

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece.m_craftingStation != null && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) == null) return false;
        foreach (Piece.Requirement r in piece.m_resources)
            if (r.m_resItem != null && m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.GetAmount(0)) return false;
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement r in requirements)
            if (r.m_resItem != null) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.GetAmount(qualityLevel) * multiplier, itemQuality);
    }
}

/// <summary>Reads the movement keys (ZInput) every fixed step and passes them to the local player, as the game's controller does.</summary>
public class PlayerController : MonoBehaviour
{
    private Player m_character;
    private void Awake() => m_character = GetComponent<Player>();

    /// <summary>
    /// The game's controller also reads mouse and gamepad input. This stub reads only the movement,
    /// attack, block, jump, crouch and run buttons.
    /// </summary>
    private void FixedUpdate()
    {
        if (m_character == null || m_character != Player.m_localPlayer) return;
        if (TextInput.IsVisible() || Console.IsVisible()) { m_character.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false); return; }
        Vector3 move = Vector3.zero;
        if (ZInput.GetButton("Forward")) move.z += 1f;
        if (ZInput.GetButton("Backward")) move.z -= 1f;
        if (ZInput.GetButton("Left")) move.x -= 1f;
        if (ZInput.GetButton("Right")) move.x += 1f;
        m_character.SetControls(move.normalized, ZInput.GetButtonDown("Attack"), ZInput.GetButton("Attack"), false, false, ZInput.GetButtonDown("Block"), ZInput.GetButton("Block"),
            ZInput.GetButtonDown("Jump"), ZInput.GetButton("Crouch"), ZInput.GetButton("Run"), false, false);
    }
}
