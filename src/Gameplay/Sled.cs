/*
 * Simulates a sled as a Unity rigidbody that is shared over the network through its ZNetView and
 * ZDO, and handles seating, rope towing, crash damage, sound and particles, skill gain, portal
 * travel and timed gate runs. Only the ZDO owner runs physics in FixedUpdate. Four downward rays
 * act as springs, and then drag, friction, steering, step-up, track guidance and pad effects are
 * applied in that order on each step. Seats, puller, paint, skill and run timing all live in ZDO
 * keys. Clients change them by sending RPCs to the owner, which checks them, writes them and hands
 * ownership to the puller or the front rider. Other clients only read the ZDO, and they estimate
 * speed and ground contact themselves for effects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using HarmonyLib;
using Jotunn.Managers;
using Sledding.Audio;
using Sledding.Core;
using Sledding.Track;
using Sledding.Visual;
using UnityEngine;

namespace Sledding.Gameplay
{
    /// <summary>
    /// One of the sleds. Every kind is this same script over a prefab with its own spec. Riders seat in order,
    /// the lead drives, anyone can pull with a rope.
    ///
    /// It is simulated by whoever holds its ZDO: the puller if there is one, otherwise the lead rider.
    /// </summary>
    public class Sled : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Every sled whose Awake found a ZDO. Sleds that fail that check are never added, and
        /// OnDestroy removes each sled again, so this list is what players, portals, patches and
        /// the rope logic search to find sleds by user.
        /// </summary>
        public static readonly List<Sled> All = new List<Sled>();

        /// <summary>
        /// Animation name passed to AttachStart when a rider is seated.
        /// </summary>
        public const string SeatAnimation = "attach_lox";
        /// <summary>
        /// Routed RPC names sent to every peer. The static RPC_Eject and RPC_Unseat handlers act
        /// only on the client whose player id matches the one sent.
        /// </summary>
        public const string EjectRpc = "Sledding_Eject";
        public const string UnseatRpc = "Sledding_Unseat";

        /// <summary>
        /// Per-sled RPC names, registered on this ZNetView in Awake; RpcPaint is registered only
        /// when the sled has paintable renderers.
        /// </summary>
        private const string RpcSeat = "SL_Seat";
        private const string RpcSeatReply = "SL_SeatReply";
        private const string RpcLeave = "SL_Leave";
        private const string RpcRope = "SL_Rope";
        private const string RpcRopeReply = "SL_RopeReply";
        private const string RpcFx = "SL_Fx";
        private const string RpcSkill = "SL_Skill";
        private const string RpcTime = "SL_Time";
        private const string RpcSplit = "SL_Split";
        private const string RpcMissed = "SL_Missed";
        private const string RpcLap = "SL_Lap";
        private const string RpcPortal = "SL_Portal";
        private const string RpcPole = "SL_Pole";
        private const string RpcPaint = "SL_Paint";

        /// <summary>
        /// Ground rays start this far above the sled origin. A hit at this distance means the
        /// ground is exactly at local y = 0.
        /// </summary>
        private const float RayStart = 0.35f;
        /// <summary>
        /// Rest compression of each corner spring. Stiffness is chosen so that a quarter of the
        /// mass compresses one spring by this much, and Simulate measures compression as 0.39 minus
        /// the hit distance. At rest the hit distance is 0.39 − 0.04 = 0.35, which equals RayStart,
        /// so the sled sits with its base on the ground.
        /// </summary>
        private const float Sink = 0.04f;
        /// <summary>
        /// Extra forward reach of the step-up rays per m/s of horizontal speed.
        /// </summary>
        private const float GroundReach = 0.12f;
        /// <summary>
        /// Tallest edge that StepUp, EdgeTop and the front-contact check will climb. EdgeTop also
        /// probes for tops just above this height.
        /// </summary>
        internal const float StepMax = 0.6f;
        /// <summary>
        /// Number of vertices in the drawn rope curve, and the size of m_ropeLine.
        /// </summary>
        private const int RopePoints = 10;
        /// <summary>
        /// A timed run older than this is stopped at its next gate instead of being scored.
        /// </summary>
        private const float MaxRunSeconds = 900f;

        /// <summary>
        /// Run-timing state is kept in the ZDO under these string keys. A new owner, such as a
        /// puller taking over, therefore carries on the same run.
        /// </summary>
        private const string KeyRunRace = "sl_run_race";
        private const string KeyRunLaps = "sl_run_laps";
        private const string KeyRunLap = "sl_run_lap";
        private const string KeyRunLapAt = "sl_run_lap_t";
        private const string KeyRunStart = "sl_run_t0";
        private const string KeyRunTrack = "sl_run_track";
        private const string KeyRunNeed = "sl_run_need";
        private const string KeyRunPassed = "sl_run_cp";
        private const string KeyRunSplits = "sl_run_splits";
        private const string KeyRunPause = "sl_run_pause";

        /// <summary>
        /// One hashed key per seat. There are only two, so SeatUser reports seats past index 1 as
        /// empty even if a prefab has more seat transforms.
        /// </summary>
        private static readonly int[] KeySeat = { "sl_seat0".GetStableHashCode(), "sl_seat1".GetStableHashCode() };
        private static readonly int KeyPuller = "sl_puller".GetStableHashCode();
        private static readonly int KeyColor = "sl_color".GetStableHashCode();
        private static readonly int KeySkill = "sl_skill".GetStableHashCode();
        private static readonly int KeySkillUser = "sl_skill_user".GetStableHashCode();

        /// <summary>
        /// Paint choices as a color and a localization key. The ZDO stores only an index into this
        /// array.
        /// </summary>
        public static readonly (Color, string)[] Paints =
        {
            (new Color(0.75f, 0.08f, 0.06f), "sled_paint_red"),
            (new Color(0.06f, 0.2f, 0.65f), "sled_paint_blue"),
            (new Color(0.9f, 0.72f, 0.08f), "sled_paint_yellow"),
            (new Color(0.1f, 0.5f, 0.18f), "sled_paint_green"),
            (new Color(0.07f, 0.07f, 0.08f), "sled_paint_black"),
            (new Color(0.92f, 0.92f, 0.9f), "sled_paint_white"),
            (new Color(0.95f, 0.42f, 0.05f), "sled_paint_orange"),
            (new Color(0.4f, 0.12f, 0.6f), "sled_paint_purple"),
            (new Color(0.62f, 0.64f, 0.68f), "sled_paint_silver"),
            (new Color(0.05f, 0.5f, 0.55f), "sled_paint_teal"),
        };

        // tan of 38 degrees
        private static readonly float ParkedHold = Mathf.Tan(0.6632251f);
        /// <summary>
        /// Distances inward past a struck face at which EdgeTop looks for a top to climb onto,
        /// nearest first.
        /// </summary>
        private static readonly float[] s_edgeProbes = { 0.12f, 0.3f, 0.5f };
        /// <summary>
        /// Layer numbers are looked up lazily; -1 means not yet looked up. These statics are shared
        /// by all sleds.
        /// </summary>
        private static int s_terrainLayer = -1;
        private static int s_pieceLayer = -1;
        /// <summary>
        /// Ground mask for all raycasts; it stays 0 until the first SetupRays call fills it.
        /// </summary>
        private static int s_groundMask;
        /// <summary>
        /// Rope end in the puller's local space. It is used as the joint's connected anchor, for
        /// the slip distance check and for drawing the rope.
        /// </summary>
        private static readonly Vector3 PullerAnchor = new Vector3(0f, 0.95f, 0.12f);
        public static readonly Vector3 PoseHips = new Vector3(0f, 0f, -0.51f);
        /// <summary>
        /// Offset handed to AttachStart for where the rider is placed on leaving the seat.
        /// </summary>
        private static readonly Vector3 DetachOffset = new Vector3(-0.85f, 0.25f, 0f);

        /// <summary>
        /// Set only while Break's fatal ApplyDamage call runs, and reset in a finally block, so
        /// code reached from that call can see which sled is breaking.
        /// </summary>
        internal static Sled BreakingNow;
        /// <summary>
        /// Enables extra logging of run contacts, step-up looks and edge probes.
        /// </summary>
        internal static bool TestTrace;
        /// <summary>
        /// The one sled that logs a per-step spring and contact trace.
        /// </summary>
        internal static Sled TraceStill;
        /// <summary>
        /// Turns off the low-speed cap on spring damping in Simulate.
        /// </summary>
        internal static bool TestNoDampCap;
        /// <summary>
        /// Time until which the TransitScreen patch keeps the loading screen up. RPC_Portal sets it
        /// 30 s ahead when a trip starts and clears it on arrival.
        /// </summary>
        internal static float LocalTransitUntil;
        /// <summary>
        /// When set, SetInput replaces the driver's move and duck input with these values.
        /// </summary>
        internal static Vector3? TestMove;
        internal static bool TestDuck;
        /// <summary>
        /// Set by RPC_Eject to six seconds after a local rider is thrown.
        /// </summary>
        internal static float ProtectedUntil;

        public string m_specId = "wood";
        /// <summary>
        /// Seat transforms. Index 0 is the driving seat: its user steers, takes ownership and
        /// counts as the pilot. FreeSeat fills seats in this order.
        /// </summary>
        public Transform[] m_seats = new Transform[0];
        /// <summary>
        /// Half the spacing between the runners. It places the ground rays, the step-up rays and
        /// the spray emitters.
        /// </summary>
        public float m_runnerX = 0.28f;
        /// <summary>
        /// Local z of the back and front ends of the flat part of the runners. These set the ray
        /// positions, the centre of mass, the front-hit test and the spray position.
        /// </summary>
        public float m_flatBack = -0.7f;
        public float m_flatFront = 0.6f;
        /// <summary>
        /// Rope attach point on the sled, used for the joint anchor, distance checks and the drawn
        /// rope.
        /// </summary>
        public Transform m_tow;
        /// <summary>
        /// Cargo visuals that UpdateLoad switches on as the container fills.
        /// </summary>
        public GameObject m_loadSmall;
        public GameObject m_loadBig;

        /// <summary>
        /// Debug text: LastHit records the last hit faster than 3 m/s, and m_contactTrace gathers
        /// contact details for the traced sled between trace lines.
        /// </summary>
        internal string LastHit = "";
        internal string m_contactTrace = "";

        private ZNetView m_nview;
        private Rigidbody m_body;
        private WearNTear m_wnt;
        private Container m_container;
        private Collider[] m_colliders;
        /// <summary>
        /// Highest speed seen since the last ValidateUsers call. It widens the rider distance check
        /// so that fast, lagging riders are not dropped.
        /// </summary>
        private float m_recentSpeed;
        /// <summary>
        /// Time of the last crash. Crashes within 0.6 s of it are ignored.
        /// </summary>
        private float m_lastCrash;
        /// <summary>
        /// Last time the sled touched an obstacle. KeepRunSpeed stays off for 0.5 s after it, so
        /// real blocks are not undone.
        /// </summary>
        private float m_blockedAt = -10f;

        private AudioSource m_hiss;
        private AudioSource m_scrape;
        private ParticleSystem[] m_spray;
        private ParticleSystem m_puff;
        /// <summary>
        /// Ground state used for effects. The owner copies its simulated values here; other clients
        /// refresh it by a raycast every 0.15 s.
        /// </summary>
        private bool m_fxGrounded;
        private Surface m_fxSurface;
        private float m_fxCheck;
        /// <summary>
        /// Smoothed speed that drives volume, pitch, spray and the run-stat checks.
        /// </summary>
        private float m_fxSpeed;
        private Vector3 m_fxLastPos;

        /// <summary>
        /// Per-rider run statistics, kept only on the local rider's client for the end-of-run
        /// message.
        /// </summary>
        private bool m_running;
        private float m_runDist;
        private float m_runTop;
        private float m_runStartY;
        private float m_runLowY;
        private float m_runStill;
        private float m_runAge;
        private Vector3 m_runLast;

        /// <summary>
        /// Pad state: the boost end time and acceleration, the end of a pad flight window, the
        /// current pad, and the last pole brushed with its time.
        /// </summary>
        private float m_boostUntil;
        private float m_push;
        private float m_flyUntil;
        private SledPad m_onPad;
        private SledProp m_brushed;
        private float m_brushedAt;

        /// <summary>
        /// Renderers that take the paint color. m_painted starts at -1 so the first UpdatePaint
        /// always applies the color.
        /// </summary>
        private readonly List<Renderer> m_paint = new List<Renderer>();
        private int m_painted = -1;

        private StringBuilder m_trace;
        /// <summary>
        /// Ray origins in local space, one at each runner corner, built by SetupRays.
        /// </summary>
        private Vector3[] m_rays;
        /// <summary>
        /// Velocity read at the start of the last simulation step. Collision callbacks use it as
        /// the speed before the contact.
        /// </summary>
        private Vector3 m_prevVel;
        /// <summary>
        /// Seconds since the rays last touched ground. It is zeroed on landing and on clients that
        /// do not own the sled.
        /// </summary>
        private float m_air;
        /// <summary>
        /// Seconds the sled has been held still. After 1.5 s it is put to sleep.
        /// </summary>
        private float m_rest;
        private float m_flipped;
        /// <summary>
        /// Time of the last landing judgement. A new one needs 0.3 s to pass, so the collision path
        /// and the ray path do not judge the same landing twice.
        /// </summary>
        private float m_judged;
        private float m_sleepCheck;
        /// <summary>
        /// Sum of this step's spring forces. The part along the slope is cancelled while the sled
        /// is held still.
        /// </summary>
        private Vector3 m_springs;
        private bool m_sleepNow;
        /// <summary>
        /// Ground normal smoothed across steps, used as the frame for friction, steering and the
        /// hold to the ground.
        /// </summary>
        private Vector3 m_normal = Vector3.up;
        private Surface m_surface;
        private float m_surfaceTime;
        /// <summary>
        /// Layer of the collider last sampled for a surface. A change of layer forces a new sample.
        /// </summary>
        private int m_surfaceLayer = -1;
        /// <summary>
        /// m_flying means the sled left a run in a way that lets it fly free. m_hop means it left a
        /// run with track still ahead, so no landing is judged and RunHug pulls it back down.
        /// </summary>
        private bool m_flying;
        private bool m_hop;
        private bool m_onRun;
        private SledTrack m_run;

        /// <summary>
        /// True from portal entry until the sled is released at the exit. ValidateUsers, the
        /// effects and the KeepRidden patch all treat the sled as busy meanwhile.
        /// </summary>
        private bool m_transit;
        /// <summary>
        /// Last arrival from a portal. For six seconds after it, riders are not unseated for
        /// distance and the sled is kept loaded.
        /// </summary>
        private float m_arrivedAt = -100f;

        private ConfigurableJoint m_joint;
        /// <summary>
        /// Player the current joint is tied to. UpdateRope rebuilds the joint when this differs
        /// from the local puller.
        /// </summary>
        private Player m_jointPlayer;
        private LineRenderer m_line;
        private readonly Vector3[] m_ropeLine = new Vector3[RopePoints];
        /// <summary>
        /// Vector from the tow point to the puller and its length as a fraction of the rope (0 to
        /// 1), set in LateUpdate. GroundForces uses them to steer toward the puller.
        /// </summary>
        private Vector3 m_ropeDir;
        private float m_ropeTaut;

        /// <summary>
        /// Last driver input and the time it arrived. Input older than 0.25 s is ignored.
        /// </summary>
        private Vector3 m_move;
        private bool m_duck;
        private float m_inputTime;
        /// <summary>
        /// Colliders of remote riders whose collisions with the sled are turned off, keyed by user
        /// id, so they can be turned back on when those riders leave.
        /// </summary>
        private readonly Dictionary<long, Collider> m_ignored = new Dictionary<long, Collider>();
        private readonly List<long> m_gone = new List<long>();

        /// <summary>
        /// Pilot skill cached for 0.5 s, with the time it was fetched; -10 forces a fresh read.
        /// </summary>
        private float m_skill;
        private float m_skillAt = -10f;
        /// <summary>
        /// Accumulators for skill gain, emptied about once a second.
        /// </summary>
        private float m_gainDist;
        private float m_gainTime;
        private float m_gainGround;
        private float m_gainRun;
        private Vector3 m_gainLast;
        private bool m_gaining;

        /// <summary>
        /// True while a gate run timed by this client is going; m_gateTop holds the top speed
        /// reached since the start gate.
        /// </summary>
        private bool m_timing;
        private float m_gateTop;

        /// <summary>What this sled is; wood when its id is unknown.</summary>
        public SledSpec Spec { get; private set; }

        /// <summary>
        /// Resolves the spec before the validity check, so Spec is set even on a disabled sled.
        /// Without a ZDO the sled disables itself and is never listed, so Update and FixedUpdate
        /// never run.
        /// </summary>
        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            Spec = SledSpec.ById(m_specId) ?? SledSpec.Wood;
            m_body = GetComponent<Rigidbody>();
            m_wnt = GetComponent<WearNTear>();
            m_container = GetComponentInChildren<Container>();
            m_colliders = GetComponentsInChildren<Collider>();
            if (m_nview == null || m_nview.GetZDO() == null) { enabled = false; return; }
            All.Add(this);

            Heightmap.ForceGenerateAll();
            m_body.maxDepenetrationVelocity = 2f;
            // The centre of mass sits 0.16 m up and halfway along the flat runners. For example,
            // flatBack −0.7 and flatFront 0.6 give z = −0.05.
            m_body.centerOfMass = new Vector3(0f, 0.16f, (m_flatBack + m_flatFront) * 0.5f);
            m_body.solverIterations = 12;

            // Handlers must be registered before any peer sends these RPCs. RpcPaint is added
            // later by SetupPaint.
            m_nview.Register<int, long>(RpcSeat, RPC_Seat);
            m_nview.Register<int, bool>(RpcSeatReply, RPC_SeatReply);
            m_nview.Register<int, long>(RpcLeave, RPC_Leave);
            m_nview.Register<long, bool>(RpcRope, RPC_Rope);
            m_nview.Register<bool, bool>(RpcRopeReply, RPC_RopeReply);
            m_nview.Register<int, Vector3, float>(RpcFx, RPC_Fx);
            m_nview.Register<float>(RpcSkill, RPC_Skill);
            m_nview.Register<float, float, int, string>(RpcTime, RPC_Time);
            m_nview.Register<float, int, int, float>(RpcSplit, RPC_Split);
            m_nview.Register<int, int>(RpcMissed, RPC_Missed);
            m_nview.Register<int, int, float, float>(RpcLap, RPC_Lap);
            m_nview.Register<Vector3, Quaternion, float>(RpcPortal, RPC_Portal);
            m_nview.Register<ZDOID, Vector3>(RpcPole, RPC_Pole);

            SetupRays();
            SetupEffects();
            SetupPaint();
            // Slow runs every second. The random first delay spreads many sleds across different
            // frames.
            InvokeRepeating(nameof(Slow), UnityEngine.Random.Range(0.2f, 1f), 1f);
        }

        /// <summary>
        /// Dropping the joint restores collisions with the puller. RestoreIgnored turns collisions
        /// back on for remote riders that were ignored.
        /// </summary>
        private void OnDestroy()
        {
            All.Remove(this);
            if (m_joint != null) DestroyJoint();
            RestoreIgnored();
        }

        /// <summary>
        /// Once a second: the owner re-checks seats and the puller and recomputes mass. Every
        /// client updates the cargo visuals and shares skill if it pilots without owning.
        /// </summary>
        private void Slow()
        {
            if (m_nview == null || !m_nview.IsValid()) return;
            if (m_nview.IsOwner())
            {
                ValidateUsers();
                UpdateMass();
            }
            UpdateLoad();
            ShareSkill();
        }

        /// <summary>
        /// Runs on every client. Rope, effects, run statistics, skill gain and paint do not depend
        /// on who simulates.
        /// </summary>
        private void Update()
        {
            if (m_nview == null || !m_nview.IsValid()) return;
            UpdateRope();
            UpdateEffects(Time.deltaTime);
            UpdateRunStats(Time.deltaTime);
            UpdateSkillGain(Time.deltaTime);
            UpdatePaint();
        }

        #region Users

        /// <summary>
        /// Returns 0 for an empty seat, an index outside the seat transforms or the two seat keys,
        /// or a ZDO that is not valid.
        /// </summary>
        public long SeatUser(int seat)
        {
            if (seat < 0 || seat >= m_seats.Length || seat >= KeySeat.Length || !m_nview.IsValid()) return 0L;
            return m_nview.GetZDO().GetLong(KeySeat[seat], 0L);
        }

        public long Puller
        {
            get
            {
                if (m_nview == null || !m_nview.IsValid()) return 0L;
                return m_nview.GetZDO().GetLong(KeyPuller, 0L);
            }
        }

        public bool IsPulled => Puller != 0L;

        public bool HasRider
        {
            get
            {
                for (int i = 0; i < m_seats.Length; i++)
                    if (SeatUser(i) != 0L) return true;
                return false;
            }
        }

        /// <summary>
        /// The user id from the player's ZDOID. The code compares this id with RPC senders and
        /// ZDOMan.GetSessionID, and passes it to SetOwner, so it serves as the peer id too.
        /// </summary>
        internal static long Uid(Player p)
        {
            if (p == null) return 0L;
            return p.GetZDOID().UserID;
        }

        /// <summary>
        /// Linear search over loaded players. Returns null for 0 or for a user whose player is not
        /// loaded on this client.
        /// </summary>
        internal static Player FindPlayer(long uid)
        {
            if (uid == 0L) return null;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p != null && p.GetZDOID().UserID == uid) return p;
            }
            return null;
        }

        /// <summary>
        /// True when any seat or the rope is held by someone other than peer; an empty sled gives
        /// false.
        /// </summary>
        public bool InUseByOther(long peer)
        {
            for (int i = 0; i < m_seats.Length; i++)
            {
                long uid = SeatUser(i);
                if (uid != 0L && uid != peer) return true;
            }
            long puller = Puller;
            return puller != 0L && puller != peer;
        }

        public int SeatOf(Player p)
        {
            long uid = Uid(p);
            if (uid == 0L) return -1;
            for (int i = 0; i < m_seats.Length; i++)
                if (SeatUser(i) == uid) return i;
            return -1;
        }

        /// <summary>
        /// Checks the local player's attach point instead of the ZDO, so it turns true as soon as
        /// the player is attached, whatever the seat keys say.
        /// </summary>
        public bool IsLocalRider()
        {
            Player local = Player.m_localPlayer;
            if (local == null || !local.IsAttached()) return false;
            Transform attach = local.GetAttachPoint();
            foreach (Transform seat in m_seats)
                if (seat == attach) return true;
            return false;
        }

        public static Sled LocalRidden()
        {
            foreach (Sled sled in All)
                if (sled != null && sled.IsLocalRider()) return sled;
            return null;
        }

        /// <summary>
        /// Owner-only clean-up, run each second and before seat and rope requests. The allowed
        /// distance grows with recent speed. For example, a top speed of 10 m/s since the last
        /// check gives 4 + 6 = 10 m.
        /// </summary>
        private void ValidateUsers()
        {
            float reach = 4f + Mathf.Max(m_recentSpeed, Speed) * 0.6f;
            m_recentSpeed = 0f;
            // During a portal trip and for 6 s after arrival, riders can be far from the seats, so
            // nothing is cleared.
            if (m_transit || Time.time - m_arrivedAt < 6f) return;

            for (int i = 0; i < m_seats.Length; i++)
            {
                long uid = SeatUser(i);
                if (uid == 0L) continue;
                Player rider = FindPlayer(uid);
                // A rider is dropped if their player is not loaded, is dead or is too far from the
                // seat. The key is cleared first; a loaded rider is also told to detach.
                if (rider == null || rider.IsDead() || Vector3.Distance(rider.transform.position, m_seats[i].position) > reach)
                {
                    m_nview.GetZDO().Set(KeySeat[i], 0L);
                    if (rider != null) Unseat(uid);
                }
            }

            long puller = Puller;
            if (puller != 0L)
            {
                Player p = FindPlayer(puller);
                // The puller is released when missing, dead or farther than the rope plus 4 m from
                // the tow point. Otherwise ownership follows the puller, so the client holding the
                // rope simulates.
                if (p == null || p.IsDead() || Vector3.Distance(p.transform.position, m_tow.position) > Spec.Rope + 4f)
                    m_nview.GetZDO().Set(KeyPuller, 0L);
                else if (puller != ZDOMan.GetSessionID())
                    m_nview.GetZDO().SetOwner(puller);
            }

            long driver = SeatUser(0);
            // With no puller, the front rider gets ownership if they are loaded here, unless the
            // container is open on this client.
            if (Puller == 0L && driver != 0L && driver != ZDOMan.GetSessionID() && FindPlayer(driver) != null
                && (m_container == null || !m_container.IsInUse()))
            {
                m_nview.GetZDO().SetOwner(driver);
            }
        }

        /// <summary>
        /// Mass is the spec mass plus 10 % of the cargo weight plus 30 per rider. For example, 200
        /// cargo and two riders add 20 + 60 = 80 to the spec mass.
        /// </summary>
        private void UpdateMass()
        {
            float cargo = m_container != null && m_container.GetInventory() != null ? m_container.GetInventory().GetTotalWeight() : 0f;
            int riders = 0;
            for (int i = 0; i < m_seats.Length; i++)
                if (SeatUser(i) != 0L) riders++;
            m_body.mass = Spec.Mass + cargo * 0.1f + riders * 30f;
        }

        /// <summary>
        /// SlotsUsedPercentage runs from 0 to 100. The small load shows with any item, and the big
        /// one above half the slots.
        /// </summary>
        private void UpdateLoad()
        {
            if (m_container == null || m_container.GetInventory() == null) return;
            float used = m_container.GetInventory().SlotsUsedPercentage();
            if (m_loadSmall != null) m_loadSmall.SetActive(used > 0f);
            if (m_loadBig != null) m_loadBig.SetActive(used > 50f);
        }

        #endregion

        #region Hover and interaction

        public string GetHoverName()
        {
            return Localization.instance.Localize("$" + Spec.Prefab);
        }

        /// <summary>
        /// Riders see no hover text. Two-seat sleds offer the front seat first, then the back one.
        /// The rope line shows the alternate-key combo, with a different combo for a gamepad
        /// outside classic controls.
        /// </summary>
        public string GetHoverText()
        {
            Player local = Player.m_localPlayer;
            if (local == null || IsLocalRider()) return "";
            string text = GetHoverName();
            long me = Uid(local);
            if (m_seats.Length > 1)
            {
                if (SeatUser(0) == 0L) text += "\n[<color=yellow><b>$KEY_Use</b></color>] $sled_ride_front";
                else if (SeatUser(1) == 0L) text += "\n[<color=yellow><b>$KEY_Use</b></color>] $sled_ride_back";
                else text += "\n<color=#888888>$sled_taken</color>";
            }
            else if (SeatUser(0) == 0L) text += "\n[<color=yellow><b>$KEY_Use</b></color>] $sled_ride";
            else text += "\n<color=#888888>$sled_taken_one</color>";

            text += PaintHover();

            long puller = Puller;
            string keys = ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive() ? "$KEY_AltKeys + $KEY_Use" : "$KEY_AltPlace + $KEY_Use";
            if (puller == me)
                text += "\n[<color=yellow><b>" + keys + "</b></color>] $sled_rope_drop";
            else if (puller == 0L)
                text += "\n[<color=yellow><b>" + keys + "</b></color>] $sled_rope_take";
            else
            {
                Player p = FindPlayer(puller);
                text += "\n<color=#888888>" + Lang.T("sled_pulled_by", p != null ? p.GetPlayerName() : "?") + "</color>";
            }
            return Localization.instance.Localize(text);
        }

        /// <summary>
        /// Only the local player's non-hold presses count. A rider pressing use leaves the seat;
        /// alt toggles the rope; otherwise a seat is requested. It returns false after a seat
        /// request because seating finishes in RPC_SeatReply.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !m_nview.IsValid()) return false;
            Player player = user as Player;
            if (player == null || player != Player.m_localPlayer) return false;
            if (IsLocalRider())
            {
                player.StopDoodadControl();
                return false;
            }
            if (alt)
            {
                ToggleRope(player);
                return true;
            }
            return RequestSeat(player, FreeSeat());
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        /// <summary>
        /// Lowest empty seat index, or -1 when every seat is taken.
        /// </summary>
        private int FreeSeat()
        {
            for (int i = 0; i < m_seats.Length; i++)
                if (SeatUser(i) == 0L) return i;
            return -1;
        }

        #endregion

        #region Damage

        /// <summary>
        /// Judges a landing at speedIntoGround m/s. m_judged is stamped first, so another judgement
        /// within 0.3 s is skipped.
        /// </summary>
        private void Land(float speedIntoGround, Vector3 at)
        {
            m_judged = Time.time;
            // A landing pad under either the sled or the contact point makes any landing harmless.
            // Judge is given zero speed, so LastLanding records a soft landing.
            if (SledPad.Catches(transform.position) || SledPad.Catches(at))
            {
                LastLanding = SledMath.Judge(0f, 1f, 2f);
                SendFx(Fx.Thump, at, Mathf.Clamp01(speedIntoGround / 20f));
                Log(string.Format("{0}: caught by a landing pad ({1:0.0} m/s into it)", name, speedIntoGround));
                return;
            }

            float skill = CurrentSkill();
            // The safe and breaking drop heights both scale with the pilot's skill. Judge turns
            // the impact speed into an equivalent drop height and the damage that goes with it.
            float safe = SledSkill.SafeDrop(Cfg.SafeDrop.Value, skill);
            Landing landing = SledMath.Judge(speedIntoGround, safe, SledSkill.BreakDrop(Cfg.BreakDrop.Value, Cfg.SafeDrop.Value, skill));
            LastLanding = landing;
            // Drops within the safe height cause no damage; only impacts above 3 m/s make a thump.
            if (landing.Height <= safe)
            {
                if (speedIntoGround > 3f) SendFx(Fx.Thump, at, Mathf.Clamp01(speedIntoGround / 10f));
                return;
            }

            Log(string.Format("{0}: landed from {1:0.0} m equivalent ({2:0.0} m/s into the ground), damage {3:P0}{4}",
                name, landing.Height, speedIntoGround, landing.SledDamage, landing.Breaks ? ", breaks" : ""));
            if (landing.Breaks)
            {
                // A breaking landing throws the riders with 40 % of the sled's velocity plus 3 m/s
                // up. Rider damage applies only if the config allows it.
                float riderDamage = Cfg.RiderCanBeHurt.Value ? landing.RiderDamage : 0f;
                EjectRiders(m_body.linearVelocity * 0.4f + Vector3.up * 3f, riderDamage);
                Break(at);
                return;
            }

            SendFx(Fx.Hard, at, 1f);
            // Damage is the judged fraction of maximum health, scaled by the skill wear factor.
            // Hurt returns false once the sled has broken, which skips the crack message.
            if (!Hurt(landing.SledDamage * m_wnt.m_health * SledSkill.Wear(skill), at)) return;
            foreach (Transform seat in m_seats)
            {
                // The crack message reaches only a local player seated here. Since this runs on
                // the owner, it shows only when the owner rides.
                Player local = Player.m_localPlayer;
                if (local != null && local.GetAttachPoint() == seat)
                    local.Message(MessageHud.MessageType.Center, "$sled_msg_cracked", 0, null, false);
            }
        }

        /// <summary>
        /// Returns true while the sled survives, including when there is no WearNTear or no damage.
        /// Damage at or above the current health (read from the ZDO, defaulting to maximum) throws
        /// the riders without hurting them and breaks the sled.
        /// </summary>
        private bool Hurt(float damage, Vector3 at)
        {
            if (m_wnt == null || damage <= 0f) return true;
            float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_wnt.m_health);
            if (damage < health)
            {
                m_wnt.ApplyDamage(damage, null);
                return true;
            }
            EjectRiders(m_body.linearVelocity * 0.4f + Vector3.up * 3f, 0f);
            Break(at);
            return false;
        }

        /// <summary>
        /// Plays the effect, drops the rope and clears the puller before a 1e6 damage hit destroys
        /// the piece. BreakingNow marks this sled only during that call and is reset even if the
        /// call throws.
        /// </summary>
        private void Break(Vector3 at)
        {
            SendFx(Fx.Break, at, 1f);
            if (m_joint != null) DestroyJoint();
            m_nview.GetZDO().Set(KeyPuller, 0L);
            BreakingNow = this;
            try
            {
                m_wnt.ApplyDamage(1e6f, null);
            }
            finally
            {
                BreakingNow = null;
            }
        }

        /// <summary>
        /// When a contact with the run has cost at least 1 m/s, puts back the previous speed along
        /// the surface. Example: 12 m/s before and 9 m/s now restores 12 m/s in the plane plus any
        /// current speed away from the surface, with the vertical part no higher than before or
        /// now.
        /// </summary>
        private void KeepRunSpeed()
        {
            // Brake tracks are meant to slow the sled, and a fresh obstacle hit within 0.5 s is a
            // real block, so speed is not restored in either case.
            if (m_run == null || m_run.Spec == null || m_run.Spec.Kind == TrackKind.Brake || Time.time - m_blockedAt < 0.5f) return;
            Vector3 before = Vector3.ProjectOnPlane(m_prevVel, m_normal);
            Vector3 now = m_body.linearVelocity;
            if (before.magnitude - now.magnitude < 1f) return;
            float away = Vector3.Dot(now, m_normal);
            Vector3 kept = before + m_normal * Mathf.Max(0f, away);
            float maxUp = Mathf.Max(m_prevVel.y, now.y, 0f);
            if (kept.y > maxUp) kept.y = maxUp;
            m_body.linearVelocity = kept;
        }

        /// <summary>
        /// Anything that is not track, and gate bars even on a track, count as obstacles; terrain
        /// never does.
        /// </summary>
        private static bool Obstacle(Collider c)
        {
            if (s_terrainLayer < 0) s_terrainLayer = LayerMask.NameToLayer("terrain");
            return (SledTrack.Of(c) == null || c.GetComponent<GateBar>() != null) && c.gameObject.layer != s_terrainLayer;
        }

        /// <summary>
        /// Runs on every client for the traced sled's log. The owner restores run speed while
        /// touching track pieces other than gate bars, after at most 0.25 s in the air.
        /// </summary>
        private void OnCollisionStay(Collision c)
        {
            if (this == TraceStill && c.contactCount > 0)
            {
                ContactPoint contact = c.GetContact(0);
                m_contactTrace += string.Format("{0}:{1} sep {2:0} imp {3:0.0}; ",
                    contact.thisCollider.GetType().Name, c.collider.name, contact.separation * 1000f, c.impulse.magnitude);
            }
            if (Obstacle(c.collider)) m_blockedAt = Time.time;
            if (m_onRun && m_air <= 0.25f && m_nview != null && m_nview.IsValid() && m_nview.IsOwner()
                && SledTrack.Of(c.collider) != null && c.collider.GetComponent<GateBar>() == null)
            {
                KeepRunSpeed();
            }
        }

        /// <summary>
        /// Owner-only impact handling, in order: record the hit, skip gate bars, bump off props,
        /// ignore players and sleds, then treat the contact as ground, a ledge or a crash.
        /// </summary>
        private void OnCollisionEnter(Collision c)
        {
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || c.contactCount == 0) return;
            if (c.relativeVelocity.magnitude > 3f)
                LastHit = string.Format("{0}/{1} at {2:0.0} m/s", c.collider.name, SledTrack.Of(c.collider)?.Spec?.Id ?? "-", c.relativeVelocity.magnitude);
            if (Obstacle(c.collider)) m_blockedAt = Time.time;
            if (c.collider.GetComponent<GateBar>() != null) return;

            SledProp prop = c.collider.GetComponentInParent<SledProp>();
            if (prop != null)
            {
                Bump(prop, c);
                return;
            }
            if (c.collider.GetComponentInParent<Player>() != null || c.collider.GetComponentInParent<Sled>() != null) return;

            ContactPoint contact = c.GetContact(0);
            // Speed along the contact normal is what counts as the impact, so glancing hits along
            // a surface do little.
            float into = Mathf.Abs(Vector3.Dot(c.relativeVelocity, contact.normal));
            if (s_terrainLayer < 0) s_terrainLayer = LayerMask.NameToLayer("terrain");
            bool terrain = c.collider.gameObject.layer == s_terrainLayer;
            bool onRun = SledTrack.Of(c.collider) != null;

            // Ground-like contacts are faces pointing well upward, gentler terrain slopes (normal
            // y over 0.25), or any track piece.
            if (contact.normal.y > 0.55f || terrain && contact.normal.y > 0.25f || onRun)
            {
                if (TestTrace && onRun && into > 3f)
                {
                    Vector3 local = transform.InverseTransformPoint(contact.point);
                    Log(string.Format("   run contact {0:0.0} m/s: {1} at local ({2:0.00},{3:0.00},{4:0.00}), normal ({5:0.00},{6:0.00},{7:0.00}) local up {8:0.00}, grounded {9}, v {10:0.0}",
                        into, contact.thisCollider.GetType().Name, local.x, local.y, local.z, contact.normal.x, contact.normal.y, contact.normal.z,
                        Vector3.Dot(contact.normal, transform.up), Grounded, m_prevVel.magnitude));
                }
                // A landing is judged after more than 0.25 s of air, or after an off-run hit
                // faster than 8 m/s. It is skipped within 0.3 s of the last judgement, and for a
                // hop back onto the run.
                if ((m_air > 0.25f || into > 8f && !onRun) && Time.time - m_judged > 0.3f && (!onRun || !m_hop))
                {
                    Land(into, contact.point);
                    return;
                }
                if (onRun && m_air <= 0.25f) KeepRunSpeed();
                return;
            }

            Vector3 hitLocal = transform.InverseTransformPoint(contact.point);
            // A side contact may be a ledge when it is below StepMax and either near the front end
            // (within 0.2 m of flatFront) or low (under 0.25 m).
            bool front = hitLocal.z > m_flatFront - 0.2f;
            if (hitLocal.y < StepMax && (front || hitLocal.y < 0.25f))
            {
                Vector3 way = new Vector3(m_prevVel.x, 0f, m_prevVel.z);
                // Without horizontal speed, the probe direction falls back to the sled's flat
                // forward.
                if (way.sqrMagnitude < 0.01f) way = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
                float baseY = transform.TransformPoint(new Vector3(hitLocal.x, 0f, hitLocal.z)).y;
                if (EdgeTop(c.collider, contact.point, contact.normal, way.normalized, baseY, out float rise, out Vector3 top))
                {
                    // Only a front hit lifts the sled. A climbable edge met at the side or back is
                    // simply not treated as a crash.
                    if (front) RideOnto(rise, top);
                    return;
                }
            }

            // Crashes need at least 6 m/s into the face and a 0.6 s gap since the last one. Above
            // 10 m/s the crash effect is used instead of the hard hit.
            if (into < 6f || Time.time - m_lastCrash < 0.6f) return;
            m_lastCrash = Time.time;
            SendFx(into > 10f ? Fx.Crash : Fx.Hard, contact.point, Mathf.Clamp01(into / 20f));
            Log(string.Format("{0}: crashed into {1} ({2}, {3}) at {4:0.0} m/s",
                name, c.collider.name, c.collider.transform.root.name, LayerMask.LayerToName(c.collider.gameObject.layer), into));
            if (TestTrace)
            {
                Log(string.Format("   at local ({0:0.00},{1:0.00},{2:0.00}) front {3:0.00} normal ({4:0.00},{5:0.00},{6:0.00}) layer {7} contacts {8} prev v {9:0.0} up {10:0.00}",
                    hitLocal.x, hitLocal.y, hitLocal.z, m_flatFront, contact.normal.x, contact.normal.y, contact.normal.z,
                    LayerMask.LayerToName(c.collider.gameObject.layer), c.contactCount, m_prevVel.magnitude, transform.up.y));
            }
            // Above 11 m/s the riders may be thrown, taking (into − 11) × 5 damage when allowed.
            // For example, 13 m/s gives 10.
            if (Cfg.CrashThrowsRider.Value && into > 11f && HasRider)
            {
                float riderDamage = Cfg.RiderCanBeHurt.Value ? (into - 11f) * 5f : 0f;
                EjectRiders(m_prevVel * 0.55f + Vector3.up * 4f, riderDamage);
            }
            // Sled damage is (into − 6) / 24 of maximum health, scaled by wear. For example, 12
            // m/s costs a quarter before the skill factor.
            Hurt((into - 6f) / 24f * m_wnt.m_health * SledSkill.Wear(CurrentSkill()), contact.point);
        }

        /// <summary>
        /// Props push the sled away along the horizontal contact normal; decor and poles are
        /// skipped here, and Pads handles poles. A bumper reflects the approaching part of the
        /// velocity, keeps 85 % and adds 4 m/s outward. For example, 10 m/s straight in becomes 8.5
        /// + 4 = 12.5 m/s out. Other props cancel the approach and add 3 m/s.
        /// </summary>
        private void Bump(SledProp prop, Collision c)
        {
            if (prop.m_kind == SledProp.Kind.Decor || prop.m_kind == SledProp.Kind.Pole || c.contactCount == 0) return;
            Vector3 away = c.GetContact(0).normal;
            away.y = 0f;
            if (away.sqrMagnitude < 0.01f) return;
            away.Normalize();
            Vector3 v = m_prevVel;
            float into = Vector3.Dot(v, away);
            if (prop.m_kind == SledProp.Kind.Bumper)
            {
                Vector3 bounced = into < 0f ? v - 2f * into * away : v;
                m_body.linearVelocity = bounced * 0.85f + away * 4f;
            }
            else
            {
                m_body.linearVelocity = v - away * Mathf.Min(0f, into) + away * 3f;
            }
            SendFx(Fx.Thump, c.GetContact(0).point, 0.7f);
        }

        #endregion

        #region Effects

        /// <summary>
        /// Sent to everybody including the sender, so effects play through the same RPC path on
        /// every client.
        /// </summary>
        private void SendFx(Fx kind, Vector3 at, float strength)
        {
            if (m_nview != null && m_nview.IsValid())
                m_nview.InvokeRPC(ZNetView.Everybody, RpcFx, (int)kind, at, strength);
        }

        private void RPC_Fx(long sender, int kind, Vector3 at, float strength)
        {
            // The owner knows the simulated surface; other clients use the surface from their own
            // effect raycast.
            bool snowy = SledMath.IsSnowy(m_nview.IsOwner() ? m_surface : m_fxSurface);
            switch ((Fx)kind)
            {
                case Fx.Thump:
                    if (snowy) Puff(at, strength);
                    Effects.Play(Effects.SoftLand, at);
                    return;
                case Fx.Hard:
                    if (snowy) Puff(at, strength);
                    Effects.Play(Effects.HardHit, at);
                    return;
                case Fx.Crash:
                    Effects.Play(Effects.Splinters, at);
                    Effects.Play(Effects.HardHit, at);
                    return;
                case Fx.Break:
                    if (snowy) Puff(at, 1f);
                    Effects.Play(Effects.Splinters, at);
                    Effects.Play(Effects.BreakSound, at);
                    Player local = Player.m_localPlayer;
                    if (local != null && Vector3.Distance(local.transform.position, at) < 12f)
                        local.Message(MessageHud.MessageType.Center, "$sled_msg_broke", 0, null, false);
                    return;
                default:
                    return;
            }
        }

        private static void Log(string s)
        {
            SleddingPlugin.Log.LogInfo(s);
        }

        /// <summary>
        /// The rope renderer is set up even on headless servers. Audio and particles are skipped
        /// there, and sprays are added only if a snow material exists, one at the back of each
        /// runner.
        /// </summary>
        private void SetupEffects()
        {
            m_line = GetComponent<LineRenderer>();
            if (m_line != null)
            {
                m_line.useWorldSpace = true;
                m_line.widthMultiplier = 1f;
                m_line.startWidth = m_line.endWidth = 0.035f;
                m_line.textureMode = LineTextureMode.Tile;
                m_line.enabled = false;
            }
            if (GUIManager.IsHeadless()) return;

            m_fxLastPos = transform.position;
            m_hiss = Sounds.Loop(gameObject, Sounds.Id.Hiss);
            m_scrape = Sounds.Loop(gameObject, Sounds.Id.Scrape);
            Material snow = Effects.SnowMaterial;
            if (snow == null) return;
            m_spray = new ParticleSystem[2];
            for (int i = 0; i < 2; i++)
            {
                Vector3 at = new Vector3((i == 0 ? -1f : 1f) * m_runnerX, 0.06f, m_flatBack + 0.05f);
                m_spray[i] = Effects.Spray(transform, at, snow);
            }
            m_puff = Effects.Puff(transform, snow);
        }

        /// <summary>
        /// Owner clients use the simulated speed and ground. Other clients take speed from movement
        /// per frame and raycast the ground every 0.15 s.
        /// </summary>
        private void UpdateEffects(float dt)
        {
            if (m_hiss == null) return;
            float speed;
            if (m_nview.IsOwner())
            {
                m_fxGrounded = Grounded;
                m_fxSurface = m_surface;
                speed = Speed;
            }
            else
            {
                speed = dt > 0f ? Vector3.Distance(transform.position, m_fxLastPos) / dt : 0f;
                m_fxCheck -= dt;
                if (m_fxCheck <= 0f)
                {
                    m_fxCheck = 0.15f;
                    Vector3 from = transform.TransformPoint(new Vector3(0f, RayStart, 0f));
                    if (s_groundMask == 0) SetupRays();
                    m_fxGrounded = Physics.Raycast(from, -transform.up, out RaycastHit hit, 0.6f, s_groundMask, QueryTriggerInteraction.Ignore);
                    if (m_fxGrounded) m_fxSurface = SurfaceOf(hit.collider, hit.point);
                }
            }
            m_fxLastPos = transform.position;
            // Exponential smoothing with a factor of 1 − e^(−8·dt); at 60 fps each frame moves
            // about 12.5 % toward the new speed.
            m_fxSpeed = Mathf.Lerp(m_fxSpeed, speed, 1f - Mathf.Exp(-dt * 8f));

            float s = m_fxSpeed;
            bool snowy = m_fxGrounded && SledMath.IsSnowy(m_fxSurface);
            float volume = Cfg.Volume.Value;
            // On snow the hiss reaches 0.85 × volume at 12.4 m/s, with pitch rising from 0.7 to
            // 1.3 by 28 m/s. Grounded off snow, the scrape reaches full level at 6.3 m/s.
            Fade(m_hiss, snowy ? Mathf.Clamp01((s - 0.4f) / 12f) * 0.85f * volume : 0f, 0.7f + Mathf.Clamp01(s / 28f) * 0.6f, dt);
            Fade(m_scrape, m_fxGrounded && !snowy ? Mathf.Clamp01((s - 0.3f) / 6f) * 0.7f * volume : 0f, 0.75f + Mathf.Clamp01(s / 14f) * 0.5f, dt);

            if (m_spray != null)
            {
                // Spray starts above 2.5 m/s on snow. For example, 10 m/s gives (10 − 2.5) × 7 =
                // 52.5 particles a second from each runner.
                float rate = snowy && s > 2.5f ? (s - 2.5f) * 7f : 0f;
                foreach (ParticleSystem spray in m_spray)
                {
                    if (spray == null) continue;
                    ParticleSystem.EmissionModule emission = spray.emission;
                    emission.rateOverTime = rate;
                    ParticleSystem.MainModule main = spray.main;
                    main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f + s * 0.08f, 1.2f + s * 0.16f);
                }
            }
        }

        /// <summary>
        /// Volume changes by at most 2.5 a second and pitch by 1.5. The source is paused once
        /// nearly silent, so a silent sound does not keep playing.
        /// </summary>
        private static void Fade(AudioSource src, float volume, float pitch, float dt)
        {
            src.volume = Mathf.MoveTowards(src.volume, volume, dt * 2.5f);
            src.pitch = Mathf.MoveTowards(src.pitch, pitch, dt * 1.5f);
            if (src.volume > 0.001f && !src.isPlaying) src.Play();
            else if (src.volume <= 0.001f && src.isPlaying) src.Pause();
        }

        /// <summary>
        /// Emits 12 particles at strength 0 up to 60 at strength 1, just above the point.
        /// </summary>
        private void Puff(Vector3 at, float strength)
        {
            if (m_puff == null) return;
            var emit = new ParticleSystem.EmitParams { position = at + Vector3.up * 0.1f, applyShapeToPosition = true };
            m_puff.Emit(emit, Mathf.RoundToInt(Mathf.Lerp(12f, 60f, strength)));
        }

        #endregion

        #region Run stats

        /// <summary>
        /// Resets the local rider's run statistics from the current position.
        /// </summary>
        private void StartRun()
        {
            m_running = true;
            m_runDist = 0f;
            m_runTop = 0f;
            m_runStartY = m_runLowY = transform.position.y;
            m_runLast = transform.position;
            m_runStill = 0f;
            m_runAge = 0f;
        }

        private void UpdateRunStats(float dt)
        {
            if (!m_running) return;
            Player local = Player.m_localPlayer;
            m_runAge += dt;
            // The run ends when the local player is not riding. A rider who is not in the front
            // seat is allowed 2 s before the run ends.
            if (local == null || !IsLocalRider() || SeatUser(0) != Uid(local) && m_runAge > 2f)
            {
                EndRun();
                return;
            }
            Vector3 pos = transform.position;
            float step = Vector3.Distance(pos, m_runLast);
            m_runLast = pos;
            // A jump of over 5 m in one frame, such as a teleport, adds no distance.
            if (step > 5f) return;
            m_runDist += step;
            m_runLowY = Mathf.Min(m_runLowY, pos.y);
            float speed = dt > 0f ? step / dt : 0f;
            // Top speed is clamped to the smoothed speed plus 2, so single-frame spikes do not
            // count.
            m_runTop = Mathf.Max(m_runTop, Mathf.Min(speed, m_fxSpeed + 2f));
            if (m_fxSpeed < 0.4f)
            {
                m_runStill += dt;
                // Standing still for over 2 s after moving at least 1 m ends a run: it is reported
                // and a new one starts.
                if (m_runStill > 2f && m_runDist > 1f)
                {
                    Report();
                    StartRun();
                }
            }
            else
            {
                m_runStill = 0f;
            }
        }

        private void EndRun()
        {
            if (!m_running) return;
            m_running = false;
            Report();
        }

        private void Report()
        {
            float drop = m_runStartY - m_runLowY;
            // Only runs of at least 60 m with an 8 m drop are reported; the speed shows in km/h (×
            // 3.6).
            if (!Cfg.ShowRunStats.Value || m_runDist < 60f || drop < 8f) return;
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft,
                Lang.T("sled_msg_run", Mathf.RoundToInt(m_runDist), Mathf.RoundToInt(m_runTop * 3.6f), Mathf.RoundToInt(drop)), 0, null, false);
        }

        #endregion

        #region Pads and props

        /// <summary>
        /// Called each owner step. The first pad within 4 m (squared distance 16) that reports the
        /// sled under it becomes the current pad. Enter fires only when the pad changes, so each
        /// pad acts once per visit.
        /// </summary>
        private void Pads(float dt)
        {
            Vector3 pos = transform.position;
            SledPad under = null;
            foreach (SledPad pad in SledPad.All)
            {
                if (pad != null && (pad.transform.position - pos).sqrMagnitude < 16f && pad.Under(pos))
                {
                    under = pad;
                    break;
                }
            }
            if (under != null && under != m_onPad) Enter(under);
            m_onPad = under;

            // Slush brakes at 9 m/s² against motion while grounded above 2.5 m/s.
            if (under != null && under.m_kind == SledPad.Kind.Slush && Grounded && Speed > 2.5f)
                m_body.AddForce(-m_body.linearVelocity.normalized * 9f, ForceMode.Acceleration);

            // A boost pushes along the velocity, or along the heading when slow, projected onto
            // the ground. Below 3 m/s it pushes only if the pad's push is positive.
            if (Time.time < m_boostUntil && Grounded)
            {
                Vector3 v = m_body.linearVelocity;
                Vector3 along = Vector3.ProjectOnPlane(v.sqrMagnitude > 1f ? v : transform.forward, m_normal).normalized;
                if (m_push > 0f || Speed > 3f) m_body.AddForce(along * m_push, ForceMode.Acceleration);
            }

            // A pole within 0.5 m horizontally and 2 m vertically slows the sled by 12 %. The same
            // pole is ignored for 1 s afterwards, and every client is told to animate it with the
            // new velocity.
            foreach (SledProp pole in SledProp.Poles)
            {
                if (pole == null) continue;
                Vector3 off = pole.transform.position - pos;
                if (Mathf.Abs(off.y) > 2f) continue;
                if (new Vector2(off.x, off.z).sqrMagnitude > 0.25f) continue;
                if (pole == m_brushed && Time.time - m_brushedAt < 1f) continue;
                m_brushed = pole;
                m_brushedAt = Time.time;
                m_body.linearVelocity *= 0.88f;
                m_nview.InvokeRPC(ZNetView.Everybody, RpcPole, pole.GetComponent<ZNetView>().GetZDO().m_uid, m_body.linearVelocity);
            }
        }

        /// <summary>
        /// Landing and slush pads do nothing on entry. A jump pad removes only the velocity going
        /// down along its up and adds lift, so any upward speed is kept. Bounce pads replace the
        /// whole up component. Both open a flight window of 1.5 s or 4 s and stamp m_judged so the
        /// take-off is not judged as a landing.
        /// </summary>
        private void Enter(SledPad pad)
        {
            if (pad.m_kind == SledPad.Kind.Landing || pad.m_kind == SledPad.Kind.Slush) return;
            if (pad.m_kind == SledPad.Kind.Jump || pad.m_kind == SledPad.Kind.Bounce || pad.m_kind == SledPad.Kind.BigBounce)
            {
                Vector3 v = m_body.linearVelocity;
                Vector3 up = pad.transform.up;
                float lift = SledPad.Lift(pad.m_kind);
                if (pad.m_kind == SledPad.Kind.Jump)
                    m_body.linearVelocity = v - up * Mathf.Min(0f, Vector3.Dot(v, up)) + up * lift;
                else
                    m_body.linearVelocity = v - up * Vector3.Dot(v, up) + up * lift;
                m_judged = Time.time;
                m_flyUntil = Time.time + (pad.m_kind == SledPad.Kind.Jump ? 1.5f : 4f);
                m_flying = true;
            }
            else
            {
                // Any other pad kind starts a timed boost using the pad's duration and push.
                m_boostUntil = Time.time + SledPad.Seconds(pad.m_kind);
                m_push = SledPad.Push(pad.m_kind);
            }
            SendFx(Fx.Thump, pad.transform.position, 0.6f);
        }

        /// <summary>
        /// Runs on every client, so each one animates the pole that was brushed.
        /// </summary>
        private void RPC_Pole(long sender, ZDOID pole, Vector3 v)
        {
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(pole) : null;
            if (go != null) go.GetComponent<SledProp>()?.Brush(v);
        }

        internal bool Boosted => Time.time < m_boostUntil;

        #endregion

        #region Paint

        public bool Paintable => m_paint.Count > 0;

        /// <summary>
        /// Wraps any stored int into the palette. For example, −3 gives 3, and 12 gives 2 with ten
        /// paints.
        /// </summary>
        public int PaintIndex
        {
            get
            {
                if (m_nview == null || !m_nview.IsValid()) return 0;
                return Mathf.Abs(m_nview.GetZDO().GetInt(KeyColor, 0)) % Paints.Length;
            }
        }

        private void SetupPaint()
        {
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                if (r.gameObject.name.EndsWith("_BobPaint")) m_paint.Add(r);
            }
            if (Paintable) m_nview.Register<int>(RpcPaint, RPC_Paint);
        }

        /// <summary>
        /// Reapplies the color only when the index changes. Using r.material gives each renderer
        /// its own material instance.
        /// </summary>
        private void UpdatePaint()
        {
            if (!Paintable) return;
            int index = PaintIndex;
            if (index != m_painted)
            {
                m_painted = index;
                foreach (Renderer r in m_paint)
                    if (r != null) r.material.color = Paints[index].Item1;
            }

            Player local = Player.m_localPlayer;
            // The paint key works only for a local player who is not riding, not typing, and is
            // hovering this sled.
            if (local == null || IsLocalRider() || Chat.instance != null && Chat.instance.HasFocus() || TextInput.IsVisible() || Console.IsVisible()) return;
            GameObject hover = local.GetHoverObject();
            if (hover == null || hover.GetComponentInParent<Sled>() != this) return;
            if (!ZInput.GetKeyDown(KeyCode.N, true)) return;
            // The owner writes the new index, and the next entry in the palette is chosen,
            // wrapping back to the first.
            OwnerRpc.Claim(m_nview);
            m_nview.InvokeRPC(RpcPaint, (index + 1) % Paints.Length);
        }

        private void RPC_Paint(long sender, int index)
        {
            if (m_nview.IsOwner()) m_nview.GetZDO().Set(KeyColor, index, false);
        }

        private string PaintHover()
        {
            if (!Paintable) return "";
            return "\n[<color=yellow><b>N</b></color>] " + Lang.T("sled_paint", Lang.T(Paints[PaintIndex].Item2));
        }

        #endregion

        #region Simulation

        public bool Grounded { get; private set; }

        public float Speed { get; private set; }

        public Surface Ground => m_surface;

        public Landing LastLanding { get; private set; }

        /// <summary>
        /// Clients that do not own the sled zero their air time, so a stale value cannot trigger a
        /// landing when ownership arrives. Kinematic sleds (during portal travel) skip physics and
        /// count as not grounded.
        /// </summary>
        private void FixedUpdate()
        {
            if (m_nview == null || !m_nview.IsValid()) return;
            if (!m_nview.IsOwner()) { m_air = 0f; return; }
            if (m_body.isKinematic) { Grounded = false; m_onRun = false; return; }
            Simulate(Time.fixedDeltaTime);
        }

        /// <summary>
        /// The four rays sit at the runner corners: the back pair 0.06 m in from flatBack, the
        /// front pair Sink behind flatFront.
        /// </summary>
        private void SetupRays()
        {
            if (s_groundMask == 0)
                s_groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            float x = m_runnerX;
            m_rays = new[]
            {
                new Vector3(-x, RayStart, m_flatBack + 0.06f),
                new Vector3(x, RayStart, m_flatBack + 0.06f),
                new Vector3(-x, RayStart, m_flatFront - Sink),
                new Vector3(x, RayStart, m_flatFront - Sink),
            };
        }

        private void Simulate(float dt)
        {
            // The order matters: input, springs, ground state, drag, steering, step-up, track
            // guidance, pads, then the hold to the ground and uprighting. m_prevVel is written
            // last.
            bool driven = DriverInput(out Vector3 move, out bool duck);
            m_trace = this == TraceStill ? new StringBuilder() : null;
            bool idle = !driven || move.sqrMagnitude < 0.01f && !duck;
            // A sleeping sled stays asleep while it has no rope, no puller and no real driver
            // input; it only checks once a second for lost ground.
            if (m_body.IsSleeping() && m_joint == null && !IsPulled && idle)
            {
                if (m_trace != null) Log(string.Format("trace t {0:0.00} asleep", Time.fixedTime));
                WatchWhileAsleep(dt);
                return;
            }

            Vector3 up = transform.up;
            float mass = m_body.mass;
            // Each spring carries a quarter of the weight at Sink compression, and damping is 60 %
            // of critical. For example, mass 100 and g 9.81 give stiffness 25 × 9.81 / 0.04 ≈ 6131
            // N/m and damping ≈ 470.
            float corner = mass * 0.25f;
            float gravity = -Physics.gravity.y;
            float stiffness = corner * gravity / Sink;
            float damping = 2f * Mathf.Sqrt(stiffness * corner) * 0.6f;
            m_springs = Vector3.zero;
            m_sleepNow = false;
            // 0 at 3 m/s or slower and 1 from 5 m/s, blending out the low-speed damping cap.
            float moving = Mathf.Clamp01((m_body.linearVelocity.magnitude - 3f) / 2f);
            Quaternion inertiaRotation = m_body.rotation * m_body.inertiaTensorRotation;
            Vector3 inertia = m_body.inertiaTensor;

            int hits = 0;
            float load = 0f;
            Vector3 normalSum = Vector3.zero;
            Collider ground = null;
            Vector3 groundAt = Vector3.zero;
            for (int r = 0; r < m_rays.Length; r++)
            {
                Vector3 from = transform.TransformPoint(m_rays[r]);
                // Rays reach 0.67 m, but a hit counts as ground only within 0.47 m. The spring
                // itself only pushes within 0.39 m.
                if (!Physics.Raycast(from, -up, out RaycastHit hit, 0.67f, s_groundMask, QueryTriggerInteraction.Ignore) || hit.distance > 0.47f) continue;
                hits++;
                normalSum += hit.normal;
                ground = hit.collider;
                groundAt = hit.point;
                // Compression is 0.39 minus the hit distance. At 0.35 it is 0.04, which gives
                // exactly one corner's weight.
                float compress = 0.39f - hit.distance;
                if (compress <= 0f) continue;

                // Velocity of the ray origin along the sled's up. When positive the point is
                // rising and damping is doubled; when negative it adds push.
                float closing = Vector3.Dot(m_body.GetPointVelocity(from), up);
                // A hard stop adds four times the stiffness for compression past 0.08. For
                // example, 0.12 adds 0.16 × stiffness.
                float stop = Mathf.Max(0f, compress - 0.08f) * stiffness * 4f;
                float damp = (closing > 0f ? 2f : 1f) * damping;
                // At low speed damping is capped at the effective mass at that corner over 4·dt,
                // so one step cannot overshoot and jitter. It blends back to full damping by 5
                // m/s.
                if (moving < 1f && !TestNoDampCap)
                {
                    Vector3 arm = Quaternion.Inverse(inertiaRotation) * Vector3.Cross(from - m_body.worldCenterOfMass, up);
                    float turn = arm.x * arm.x / Mathf.Max(0.001f, inertia.x) + arm.y * arm.y / Mathf.Max(0.001f, inertia.y) + arm.z * arm.z / Mathf.Max(0.001f, inertia.z);
                    damp = Mathf.Lerp(Mathf.Min(damp, 1f / (1f / mass + turn) / (4f * dt)), damp, moving);
                }
                // Spring force never pulls down and is capped at 12 corner weights.
                float force = Mathf.Clamp(stiffness * compress + stop - damp * closing, 0f, corner * gravity * 12f);
                m_trace?.Append(string.Format(" r{0} c{1:0} v{2:0} f{3:0.00}", r, compress * 1000f, closing * 1000f, force / (corner * gravity)));
                m_body.AddForceAtPosition(up * force, from);
                m_springs += up * force;
                load += force;
            }

            Vector3 v = m_body.linearVelocity;
            Speed = v.magnitude;
            if (Speed > m_recentSpeed) m_recentSpeed = Speed;
            TrackRunTop();
            // Taken before this step's update, so it reflects the air time up to now.
            bool wasFlying = m_air > 0.25f;
            bool wasGrounded = Grounded;
            Grounded = hits > 0;
            if (Grounded)
            {
                m_run = SledTrack.Of(ground);
                m_onRun = m_run != null;
                normalSum.Normalize();
                // After a flight the normal snaps to the new ground; otherwise it moves 30 % of
                // the way each step.
                m_normal = Vector3.Slerp(m_normal, normalSum, wasFlying ? 1f : 0.3f);
                // Ray-based landing judgement. A hop back onto the run only stamps the time, while
                // a real landing is judged and may count as a jump for skill.
                if (wasFlying && Time.time - m_judged > 0.3f)
                {
                    if (m_hop)
                    {
                        m_judged = Time.time;
                    }
                    else
                    {
                        Land(-Vector3.Dot(m_prevVel, normalSum), groundAt);
                        JumpLanded(m_air, LastLanding);
                    }
                }
                m_air = 0f;
                // The surface is re-sampled every 0.25 s or when the ground layer changes.
                // SurfaceOf also sets m_onRun.
                if (Time.time - m_surfaceTime > 0.25f || ground.gameObject.layer != m_surfaceLayer)
                {
                    m_surface = SurfaceOf(ground, groundAt);
                    m_surfaceTime = Time.time;
                }
            }
            else
            {
                m_air += dt;
                if (wasGrounded)
                {
                    // Leaving the ground from a run counts as flying when the track throws sleds
                    // off, a pad flight window is open, or no track lies ahead. Otherwise it is a
                    // hop.
                    if (m_onRun)
                        m_flying = m_run == null || m_run.Spec == null || m_run.Spec.ThrowsOff || Time.time < m_flyUntil || !RunAhead();
                    m_hop = m_onRun && !m_flying;
                }
                // While hopping, the run reference follows whatever track is below.
                if (m_onRun && !m_flying)
                {
                    SledTrack below = RunBelow(out _);
                    if (below != null) m_run = below;
                }
            }
            if (Grounded)
            {
                m_flying = false;
                m_hop = false;
            }

            float skill = CurrentSkill();
            // Drag scale: 0.33 in the air; on a run, the run value or the straw value on brake
            // tracks; 1 off a run.
            float dragScale = Grounded
                ? (m_onRun ? (m_run != null && m_run.Spec?.Kind == TrackKind.Brake ? SledMath.StrawDrag : SledMath.RunDrag) : 1f)
                : 0.33f;
            bool straw = Grounded && m_surface == Surface.Straw;
            // Quadratic drag. Straw ignores the spec drag and the skill drag, ducking applies its
            // own factor, and off-run ground adds the spec's off-run factor.
            float drag = SledMath.Drag * (straw ? 1f : Spec.Drag * SledSkill.Drag(skill)) * (duck ? SledMath.DuckDrag : 1f) * dragScale * (Grounded && !m_onRun ? Spec.OffRun : 1f);
            Vector3 resist = -v * (drag * Speed);
            float top = (m_onRun ? Cfg.RunMaxSpeed.Value * Spec.RunTop : Cfg.MaxSpeed.Value) * (Time.time < m_boostUntil ? 1.15f : 1f);
            // Above the top speed, 25 % of the excess is removed per step. For example, top 20,
            // speed 22 and dt 0.02 give 25 m/s², which is 0.5 m/s this step.
            if (Speed > top) resist -= v.normalized * ((Speed - top) / dt * 0.25f);
            m_body.AddForce(resist, ForceMode.Acceleration);

            float steer = driven ? Mathf.Clamp(move.x, -1f, 1f) : 0f;
            if (Grounded) GroundForces(dt, v, load, driven, move, steer, skill);
            else AirControl(dt, v, steer);
            // Step-up also runs during the first 0.3 s in the air, so a ledge met on a small bump
            // is still climbed.
            if (Grounded || m_air < 0.3f) StepUp(v);
            RunGuide();
            if (!Grounded) RunHug();
            Pads(dt);

            // Continuous detection is used on runs, presumably to avoid thin track pieces;
            // speculative detection is used elsewhere.
            CollisionDetectionMode mode = m_onRun ? CollisionDetectionMode.Continuous : CollisionDetectionMode.ContinuousSpeculative;
            if (m_body.collisionDetectionMode != mode) m_body.collisionDetectionMode = mode;
            if (Grounded) HoldToGround();
            Upright(dt);
            if (m_sleepNow) m_body.Sleep();

            if (m_trace != null)
            {
                Vector3 lv = transform.InverseTransformDirection(m_body.linearVelocity) * 1000f;
                Vector3 lw = transform.InverseTransformDirection(m_body.angularVelocity);
                Log(string.Format("trace t {0:0.00} hits {1}{2} | v mm/s ({3:0},{4:0},{5:0}) w ({6:0.000},{7:0.000},{8:0.000}) up^n {9:0.00} rest {10:0.00} mass {11:0} I {12} contacts [{13}]",
                    Time.fixedTime, hits, m_trace, lv.x, lv.y, lv.z, lw.x, lw.y, lw.z, Vector3.Angle(transform.up, m_normal), m_rest, mass,
                    m_body.inertiaTensor.ToString("0.00"), m_contactTrace));
                m_contactTrace = "";
            }
            // The velocity read at the start of the step, so the next collision callbacks see the
            // speed before their contact.
            m_prevVel = v;
        }

        /// <summary>
        /// Applies friction, holding, side grip and steering in the frame of the smoothed ground
        /// normal.
        /// </summary>
        private void GroundForces(float dt, Vector3 v, float load, bool driven, Vector3 move, float steer, float skill)
        {
            float mass = m_body.mass;
            Vector3 normal = m_normal;
            Vector3 forward = Vector3.ProjectOnPlane(transform.forward, normal).normalized;
            Vector3 side = Vector3.Cross(normal, forward);
            float along = Vector3.Dot(v, forward);
            float across = Vector3.Dot(v, side);
            Vector3 planar = Vector3.ProjectOnPlane(v, normal);
            // Pulling back brakes. Pushing forward counts only when Push succeeds, which needs
            // stamina when stamina use is configured.
            bool braking = driven && move.z < -0.5f;
            bool pushing = driven && move.z > 0.5f && Push(dt, along, forward);
            float runners = m_surface == Surface.Straw ? 1f : Spec.Runners * (m_onRun ? 1f : Spec.OffRun);
            float friction = SledMath.RunnerFriction(m_surface, runners) + (braking ? SledMath.BrakeFriction : 0f);
            // A parked sled has no rider and no rope. It holds on slopes up to 38° and slides with
            // at least 1.05 × tan 38° friction.
            bool parked = !HasRider && m_joint == null;
            float hold = parked ? ParkedHold : friction * SledMath.StaticFactor;
            if (parked) friction = Mathf.Max(friction, ParkedHold * 1.05f);

            Vector3 downhill = Vector3.ProjectOnPlane(Physics.gravity, normal);
            // A parked sled stays on slopes up to 38.5° below 0.6 m/s. Otherwise the sled stays
            // when not pushing, below 0.25 m/s, and the downhill pull is within static friction
            // times the spring load.
            bool stays = parked
                ? Vector3.Angle(normal, Vector3.up) <= 38.5f && planar.magnitude < 0.6f
                : !pushing && planar.magnitude < 0.25f && downhill.magnitude * mass <= hold * load + 0.01f;
            if (stays)
            {
                // Holding cancels gravity along the slope, half of the sliding speed per step, and
                // the slope part of the spring forces (at most 2 m/s²).
                Vector3 springSlide = Vector3.ClampMagnitude(Vector3.ProjectOnPlane(m_springs, normal) / mass, 2f);
                m_body.AddForce(-downhill - planar / dt * 0.5f - springSlide, ForceMode.Acceleration);
                // Sleep comes after 1.5 s of being held with no input, rope or puller, and almost
                // no spin.
                if ((parked || move.sqrMagnitude < 0.01f && !pushing) && m_joint == null && !IsPulled && m_body.angularVelocity.sqrMagnitude < 0.01f)
                {
                    m_rest += dt;
                    if (m_rest > 1.5f) m_sleepNow = true;
                }
                else
                {
                    m_rest = 0f;
                }
            }
            else
            {
                m_rest = 0f;
                // Normal load is capped at three body weights. Friction along the runners can at
                // most stop that motion in one step.
                float normalLoad = Mathf.Min(load, mass * -Physics.gravity.y * 3f);
                float slide = Mathf.Min(friction * normalLoad, mass * Mathf.Abs(along) / dt);
                m_body.AddForce(-Mathf.Sign(along) * slide * forward);
                float grip = SledMath.SideGrip(m_surface, Spec.Grip) * SledSkill.Grip(skill);
                float maxSide = (parked ? Mathf.Max(grip, ParkedHold * 1.05f) : grip) * normalLoad;
                // Side grip tries to remove 40 % of the sideways speed each step, limited by grip
                // × load. A parked sled gets at least its parked hold.
                float wanted = mass * across / dt * 0.4f;
                m_body.AddForce(-Mathf.Clamp(wanted, -maxSide, maxSide) * side);
            }

            float yaw = steer * SledMath.TurnRate(along, Spec.Steering * SledSkill.Turn(skill));
            if (along > 1.5f)
            {
                // Above 1.5 m/s, a drift beyond 12° from the nose turns the sled toward its path.
                // For example, 22° gives 10° ≈ 0.17 rad × 4 ≈ 0.7 rad/s, at full strength from 4.5
                // m/s.
                float drift = Vector3.SignedAngle(forward, planar, normal);
                float excess = Mathf.Max(0f, Mathf.Abs(drift) - 12f) * Mathf.Sign(drift);
                yaw += Mathf.Clamp(excess * Mathf.Deg2Rad * 4f, -3f, 3f) * Mathf.Clamp01((along - 1.5f) / 3f);
            }
            // With no driver input and a rope, yaw instead points the nose toward the puller: 2.5
            // × the angle, capped at ±1.8 rad/s and scaled by how taut the rope is.
            if (!driven && m_joint != null && m_ropeDir.sqrMagnitude > 0.01f)
            {
                yaw = Mathf.Clamp(Vector3.SignedAngle(forward, Vector3.ProjectOnPlane(m_ropeDir, normal), normal) * Mathf.Deg2Rad * 2.5f, -1.8f, 1.8f) * Mathf.Clamp01(m_ropeTaut);
            }
            // The yaw rate changes by at most 9 rad/s² toward the target.
            SetYawRate(normal, yaw, 9f, dt);
        }

        /// <summary>
        /// In the air, steering yaws around world up. A sled that is not tipped too far (up.y at
        /// least 0.3) is pitched and rolled so its up stays square to the heading. Above 4 m/s the
        /// heading leans halfway toward the flight path, so the nose follows the arc. Spin other
        /// than yaw is damped.
        /// </summary>
        private void AirControl(float dt, Vector3 v, float steer)
        {
            SetYawRate(Vector3.up, steer * 0.8f, 2f, dt);
            if (transform.up.y < 0.3f) return;
            Vector3 right = transform.right;
            Vector3 heading = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
            if (Speed > 4f)
            {
                Vector3 path = Vector3.ProjectOnPlane(v, right).normalized;
                if (Vector3.Dot(path, heading) > 0f) heading = Vector3.Slerp(heading, path, 0.5f);
            }
            Vector3 wantUp = Vector3.Cross(heading, right).normalized;
            Vector3 correction = Vector3.Cross(transform.up, wantUp);
            Vector3 spin = m_body.angularVelocity;
            Vector3 tumble = spin - Vector3.up * Vector3.Dot(spin, Vector3.up);
            m_body.AddTorque(correction * 14f - tumble * 3.5f, ForceMode.Acceleration);
        }

        /// <summary>
        /// Changes only the part of the spin about the axis, by at most accel·dt, and leaves other
        /// spin untouched.
        /// </summary>
        private void SetYawRate(Vector3 axis, float target, float accel, float dt)
        {
            Vector3 spin = m_body.angularVelocity;
            float current = Vector3.Dot(spin, axis);
            float next = Mathf.MoveTowards(current, target, accel * dt);
            m_body.angularVelocity = spin + axis * (next - current);
        }

        /// <summary>
        /// Torques up toward the smoothed ground normal and damps any tilting spin not about the
        /// normal.
        /// </summary>
        private void HoldToGround()
        {
            Vector3 correction = Vector3.Cross(transform.up, m_normal);
            Vector3 spin = m_body.angularVelocity;
            Vector3 tilt = spin - m_normal * Vector3.Dot(spin, m_normal);
            m_body.AddTorque(correction * 25f - tilt * 4f, ForceMode.Acceleration);
        }

        /// <summary>
        /// After 1.5 s upside down or on its side (up.y at most 0.35) at 2.5 m/s or less, lifts and
        /// rotates the sled back upright.
        /// </summary>
        private void Upright(float dt)
        {
            if (transform.up.y > 0.35f || Speed > 2.5f)
            {
                m_flipped = 0f;
                return;
            }
            m_flipped += dt;
            if (m_flipped < 1.5f) return;
            Vector3 axis = Vector3.Cross(transform.up, Vector3.up);
            if (axis.sqrMagnitude < 0.0001f) axis = transform.forward;
            m_body.AddForce(Vector3.up * 8f, ForceMode.Acceleration);
            m_body.AddTorque(axis.normalized * 18f - m_body.angularVelocity * 4f, ForceMode.Acceleration);
        }

        /// <summary>
        /// Looks ahead from both runner tips for a ledge while moving forward at 1 m/s or more and
        /// fairly upright.
        /// </summary>
        private void StepUp(Vector3 v)
        {
            Vector3 flat = new Vector3(v.x, 0f, v.z);
            float flatSpeed = flat.magnitude;
            if (flatSpeed < 1f || transform.up.y < 0.5f || Vector3.Dot(flat, transform.forward) < 0f) return;
            flat /= flatSpeed;
            if (s_terrainLayer < 0) s_terrainLayer = LayerMask.NameToLayer("terrain");

            // Reach grows with speed. For example, 10 m/s gives 0.6 + 1.2 = 1.8 m.
            float reach = StepMax + flatSpeed * GroundReach;
            float rise = 0f;
            float nearest = float.MaxValue;
            for (int side = -1; side <= 1; side += 2)
            {
                Vector3 tip = transform.TransformPoint(new Vector3(side * m_runnerX, 0f, m_flatFront));
                if (!Physics.Raycast(tip + Vector3.up * 0.1f, flat, out RaycastHit hit, reach, s_groundMask, QueryTriggerInteraction.Ignore)) continue;
                bool found = EdgeTop(hit.collider, hit.point, hit.normal, flat, tip.y, out float top, out _);
                if (TestTrace && hit.collider.gameObject.layer != s_terrainLayer)
                {
                    Log(string.Format("   step look: {0}/{1} at {2:0.00} normal y {3:0.00}, top {4}, v {5:0.0} air {6:0.00}",
                        hit.collider.name, LayerMask.LayerToName(hit.collider.gameObject.layer), hit.distance, hit.normal.y,
                        found ? top.ToString("0.00") : "none", flatSpeed, m_air));
                }
                // Terrain, walkable faces (normal y over 0.55), and track faces while on a run are
                // left to the springs. This check runs after the trace so the log still shows
                // them.
                if (hit.collider.gameObject.layer == s_terrainLayer || hit.normal.y > 0.55f) continue;
                if (m_onRun && SledTrack.Of(hit.collider) != null) continue;
                if (found)
                {
                    rise = Mathf.Max(rise, top);
                    nearest = Mathf.Min(nearest, hit.distance);
                }
            }
            if (rise < 0.05f) return;

            // Vertical speed needed to rise by `rise` by the time the gap is crossed, capped at 7
            // m/s. For example, rise 0.4 m, gap 0.5 m and 5 m/s give 0.1 s, so 4 + 0.49 ≈ 4.5 m/s.
            float gravity = -Physics.gravity.y;
            float time = Mathf.Max(nearest, 0.05f) / flatSpeed;
            float climb = Mathf.Min(rise / time + 0.5f * gravity * time, 7f);
            if (v.y >= climb) return;
            Vector3 onward = new Vector3(v.x, 0f, v.z);
            // A free sled keeps its total speed: horizontal speed shrinks so that |v| stays the
            // same, and the step is skipped if less than 0.5 m²/s² would remain. A roped sled just
            // gains the climb.
            if (m_joint == null)
            {
                float left = v.sqrMagnitude - climb * climb;
                if (left < 0.5f) return;
                onward *= Mathf.Sqrt(left) / onward.magnitude;
            }
            m_body.linearVelocity = onward + Vector3.up * climb;
        }

        /// <summary>
        /// Returns true when a walkable top no higher than StepMax lies just past the struck face.
        /// rise is the top's height above baseY, and normal is the top's normal.
        /// </summary>
        private bool EdgeTop(Collider face, Vector3 at, Vector3 faceNormal, Vector3 way, float baseY, out float rise, out Vector3 normal)
        {
            rise = 0f;
            normal = Vector3.up;
            // Probes go against the face's horizontal normal, or along the travel direction when
            // the face is nearly flat.
            Vector3 inward = -new Vector3(faceNormal.x, 0f, faceNormal.z);
            inward = inward.sqrMagnitude > 0.04f ? inward.normalized : way;
            foreach (float depth in s_edgeProbes)
            {
                Vector3 probe = at + inward * depth;
                probe.y = baseY + StepMax + 0.15f;
                // Anything at StepMax + 0.15 above the base means the obstacle is too tall or
                // overhangs.
                if (Physics.CheckSphere(probe, 0.05f, s_groundMask, QueryTriggerInteraction.Ignore))
                {
                    if (TestTrace) Log(string.Format("   edge: blocked {0:0.00} in", depth));
                    return false;
                }
                if (!Physics.Raycast(probe, Vector3.down, out RaycastHit hit, 1f, s_groundMask, QueryTriggerInteraction.Ignore)) continue;
                // A top on a different object that has something else above it (checked from 6 m
                // up) is a floor beneath a roof or another structure, not a ledge.
                if (hit.collider != face && hit.collider.transform.root != face.transform.root
                    && Physics.Raycast(probe + Vector3.up * 6f, Vector3.down, out RaycastHit over, 6.5f, s_groundMask, QueryTriggerInteraction.Ignore)
                    && over.collider != hit.collider)
                {
                    if (TestTrace) Log(string.Format("   edge: {0} lies under {1} ({2:0.00} up)", hit.collider.name, over.collider.name, over.point.y - baseY));
                    return false;
                }
                rise = Mathf.Max(0f, hit.point.y - baseY);
                normal = hit.normal;
                // The first probe that finds a walkable top (normal y at least 0.6) within StepMax
                // wins.
                if (hit.normal.y >= 0.6f && rise <= StepMax) return true;
            }
            if (TestTrace)
                Log(string.Format("   edge: no top (contact {0:0.00} up, last rise {1:0.00}, normal y {2:0.00})", at.y - baseY, rise, normal.y));
            return false;
        }

        /// <summary>
        /// Acts only when the hit cost at least 1 m/s. It lifts the body onto the top with 3 cm
        /// spare and sends 90 % of the earlier speed along the top surface.
        /// </summary>
        private void RideOnto(float rise, Vector3 topNormal)
        {
            if (m_prevVel.magnitude - m_body.linearVelocity.magnitude < 1f) return;
            m_body.position += Vector3.up * (rise + 0.03f);
            Vector3 along = Vector3.ProjectOnPlane(m_prevVel, topNormal);
            if (along.sqrMagnitude > 0.01f) m_body.linearVelocity = along.normalized * (m_prevVel.magnitude * 0.9f);
        }

        /// <summary>
        /// On enclosed runs, keeps the sled inside the side walls and lane dividers using the
        /// track's sample frames: P is position, R is across, N is up.
        /// </summary>
        private void RunGuide()
        {
            if (m_run == null || !m_onRun || m_run.Spec == null || m_run.Spec.Open) return;
            SledTrack run = m_run;
            // Kits that are not floor kits guide by the plate under the sled.
            if (run.m_kit != null && !run.m_kit.IsFloor)
            {
                var plate = run.m_kit.PlateAt(transform.position);
                if (plate != null) run = plate.GetComponent<SledTrack>();
            }
            SledTrack.Sample[] samples = run.Samples;
            if (samples == null || samples.Length < 2) return;

            Vector3 local = run.transform.InverseTransformPoint(transform.position);
            int nearest = 0;
            float best = float.MaxValue;
            for (int i = 0; i < samples.Length; i++)
            {
                // Distance ignoring the across offset, so the sample nearest along the track wins
                // even near a wall.
                float dist = Vector3.ProjectOnPlane(local - samples[i].P, samples[i].R).sqrMagnitude;
                if (dist < best)
                {
                    best = dist;
                    nearest = i;
                }
            }
            SledTrack.Sample s = samples[nearest];
            Vector3 ahead = Vector3.Cross(s.R, s.N).normalized;
            float past = Vector3.Dot(local - s.P, ahead);
            // Beyond the first or last sample by more than 0.3 m, the sled is off this piece and
            // is left alone.
            if (nearest == 0 && past < -0.3f || nearest == samples.Length - 1 && past > 0.3f) return;

            float u = Vector3.Dot(local - s.P, s.R);
            if (s.Divider > 0.3f && LaneWall(in s, u)) return;
            int sideSign = u < 0f ? -1 : 1;
            float half = sideSign < 0 ? s.HalfLeft : s.HalfRight;
            float wall = sideSign < 0 ? s.WallLeft : s.WallRight;
            float height = Vector3.Dot(local - s.P, s.N);
            // Extra wall height raises the wall and widens the guided half-width by 0.3 × extra /
            // 1.6.
            float extra = run.WallAt(sideSign, (float)nearest / (samples.Length - 1));
            if (extra > 0f)
            {
                wall += extra;
                half += 0.3f * extra / 1.6f;
            }
            // Acts only in a band near the wall, from half − 0.3 to half + 1.2 across, and not
            // more than 1.5 m above the wall.
            if (Mathf.Abs(u) < half - 0.3f || Mathf.Abs(u) > half + 1.2f || height > wall + 1.5f) return;

            Vector3 outward = run.transform.TransformDirection(s.R) * sideSign;
            Vector3 vel = m_body.linearVelocity;
            float outSpeed = Vector3.Dot(vel, outward);
            // Velocity outward across the track is always removed in that band.
            if (outSpeed > 0f) vel -= outward * outSpeed;
            // Near the top of a real wall, upward speed is removed, and the sled is pushed back
            // inside and down at up to 25 m/s². For example, 0.25 m past half − 0.15 gives 7.5
            // m/s², or 0.15 m/s per 0.02 s step.
            if (wall > 0.5f && height > wall - 0.35f)
            {
                Vector3 up = run.transform.TransformDirection(s.N);
                float upSpeed = Vector3.Dot(vel, up);
                if (upSpeed > 0f) vel -= up * upSpeed;
                float dt = Time.fixedDeltaTime;
                float overSide = Mathf.Abs(u) - (half - 0.15f);
                if (overSide > 0f) vel -= outward * Mathf.Min(overSide * 30f, 25f) * dt;
                if (height > wall) vel -= up * Mathf.Min((height - wall + 0.2f) * 30f, 25f) * dt;
            }
            m_body.linearVelocity = vel;
        }

        /// <summary>
        /// Lane dividers sit at ±2 across the track. Their reach grows with divider height; 0.75
        /// gives 0.43. Inside that reach, velocity toward the divider is removed and the outer wall
        /// guide is skipped for this step.
        /// </summary>
        private bool LaneWall(in SledTrack.Sample s, float u)
        {
            foreach (float lane in new[] { -2f, 2f })
            {
                float reach = 0.13f * s.Divider / 0.75f + 0.3f;
                if (Mathf.Abs(u - lane) > reach) continue;
                float sign = u < lane ? 1f : -1f;
                Vector3 toward = m_run.transform.TransformDirection(s.R) * sign;
                Vector3 vel = m_body.linearVelocity;
                float into = Vector3.Dot(vel, toward);
                if (into > 0f) m_body.linearVelocity = vel - toward * into;
                return true;
            }
            return false;
        }

        /// <summary>
        /// While hopping along a run that does not throw sleds off, removes speed away from the
        /// track surface below and pulls toward it at 1 g. Downward-facing hits (normal y under
        /// −0.1) are ignored.
        /// </summary>
        private void RunHug()
        {
            if (!m_onRun || m_run == null || m_run.Spec == null || m_run.Spec.ThrowsOff || m_flying || Time.time < m_flyUntil) return;
            SledTrack below = RunBelow(out RaycastHit hit);
            if (below == null || below.Spec == null || below.Spec.ThrowsOff) return;
            Vector3 normal = hit.normal;
            Vector3 vel = m_body.linearVelocity;
            if (normal.y < -0.1f) return;
            float away = Vector3.Dot(vel, normal);
            if (away > 0f) m_body.linearVelocity = vel - normal * away;
            m_body.AddForce(-normal * -Physics.gravity.y, ForceMode.Acceleration);
        }

        /// <summary>
        /// Casts along the sled's own down first, then straight down 3 m, and returns the first
        /// track hit or null. hit holds the last cast made.
        /// </summary>
        private SledTrack RunBelow(out RaycastHit hit)
        {
            if (Physics.Raycast(transform.position + transform.up * 0.5f, -transform.up, out hit, 2.5f, s_groundMask, QueryTriggerInteraction.Ignore))
            {
                SledTrack track = SledTrack.Of(hit.collider);
                if (track != null) return track;
            }
            if (Physics.Raycast(transform.position + Vector3.up * 0.5f, Vector3.down, out hit, 3f, s_groundMask, QueryTriggerInteraction.Ignore))
                return SledTrack.Of(hit.collider);
            return null;
        }

        /// <summary>
        /// Reports whether track continues about 1.5 m ahead in the direction of travel. Without
        /// samples it answers true, so the sled keeps hugging.
        /// </summary>
        private bool RunAhead()
        {
            SledTrack.Sample[] samples = m_run != null ? m_run.Samples : null;
            if (samples == null || samples.Length < 2) return true;
            Vector3 local = m_run.transform.InverseTransformPoint(transform.position);
            int nearest = 0;
            for (int i = 1; i < samples.Length; i++)
            {
                if ((samples[i].P - local).sqrMagnitude < (samples[nearest].P - local).sqrMagnitude) nearest = i;
            }
            Transform frame = m_run.transform;
            Vector3 ahead = frame.TransformDirection(Vector3.Cross(samples[nearest].R, samples[nearest].N).normalized);
            Vector3 up = frame.TransformDirection(samples[nearest].N);
            // The along-track direction is flipped to match the velocity, so backward travel looks
            // the right way.
            if (Vector3.Dot(ahead, m_body.linearVelocity) < 0f) ahead = -ahead;

            var kit = m_run.m_kit;
            if (kit != null && kit.IsFloor)
            {
                // Floor kits are checked in kit coordinates, a fixed step along the kit's length
                // parameter, casting against the kit's local rise direction.
                float t = (float)nearest / (samples.Length - 1);
                float dir = Vector3.Dot(frame.TransformDirection(samples[nearest].F), m_body.linearVelocity) >= 0f ? 1f : -1f;
                float across = Vector3.Dot(local - samples[nearest].P, samples[nearest].R) + kit.EdgeU(-1, t) + kit.WidthAt(t) * 0.5f;
                float further = t + dir * 1.5f / 4f;
                Vector3 from = kit.World(further, across, 0.6f);
                Vector3 rise = kit.World(further, across, 1.6f) - from;
                return Physics.Raycast(from, -rise.normalized, out RaycastHit hit, 2.5f, s_groundMask, QueryTriggerInteraction.Ignore)
                       && SledTrack.Of(hit.collider) != null;
            }
            return Physics.Raycast(transform.position + ahead * 1.5f + up * 0.6f, -up, out RaycastHit below, 2.5f, s_groundMask, QueryTriggerInteraction.Ignore)
                   && SledTrack.Of(below.collider) != null;
        }

        /// <summary>
        /// Pushing uses the local player's stamina; only the local front rider supplies input. Zero
        /// acceleration at speed still counts as pushing, so the sled is not held still. Running
        /// out of stamina makes it count as not pushing.
        /// </summary>
        private bool Push(float dt, float along, Vector3 forward)
        {
            Player local = Player.m_localPlayer;
            if (local == null) return false;
            float accel = SledMath.PushAccel(along, 4.5f, 6.5f);
            if (accel <= 0f) return true;
            float stamina = Cfg.PushStamina.Value * dt;
            if (stamina > 0f && !local.HaveStamina(stamina)) return false;
            if (stamina > 0f) local.UseStamina(stamina);
            m_body.AddForce(forward * accel, ForceMode.Acceleration);
            return true;
        }

        /// <summary>
        /// Every second a sleeping sled casts one ray down from its middle and wakes if the ground
        /// has gone.
        /// </summary>
        private void WatchWhileAsleep(float dt)
        {
            m_sleepCheck += dt;
            if (m_sleepCheck < 1f) return;
            m_sleepCheck = 0f;
            Vector3 from = transform.TransformPoint(new Vector3(0f, RayStart, (m_flatBack + m_flatFront) * 0.5f));
            if (!Physics.Raycast(from, -transform.up, 0.57f, s_groundMask, QueryTriggerInteraction.Ignore))
                m_body.WakeUp();
        }

        /// <summary>
        /// Debug text: all hits on all layers under each ray, measured from the ray start (cast
        /// from 1 m higher, hence the −1), skipping the sled's own colliders.
        /// </summary>
        internal string DebugRays()
        {
            var sb = new StringBuilder();
            Vector3 up = transform.up;
            float groundY = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(transform.position) : 0f;
            sb.Append(string.Format("y-ground {0:0.00} up {1:0.00} mass {2:0} asleep {3} |", transform.position.y - groundY, up.y, m_body.mass, m_body.IsSleeping()));
            foreach (Vector3 ray in m_rays)
            {
                RaycastHit[] hits = Physics.RaycastAll(transform.TransformPoint(ray) + up, -up, 3f, -1, QueryTriggerInteraction.Ignore);
                Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));
                sb.Append(" [");
                foreach (RaycastHit hit in hits)
                {
                    if (hit.collider.attachedRigidbody != m_body)
                        sb.Append(string.Format("{0}/{1}@{2:0.00} ", hit.collider.name, LayerMask.LayerToName(hit.collider.gameObject.layer), hit.distance - 1f));
                }
                sb.Append(']');
            }
            return sb.ToString();
        }

        internal SledTrack CurrentRun => m_onRun ? m_run : null;

        /// <summary>
        /// Also sets m_surfaceLayer and m_onRun. Terrain uses the biome. Build pieces give the
        /// track's surface, a wood floor for wood and hardwood, or else stone. Other colliders keep
        /// a snowy biome surface and otherwise count as stone.
        /// </summary>
        private Surface SurfaceOf(Collider c, Vector3 at)
        {
            if (s_terrainLayer < 0) s_terrainLayer = LayerMask.NameToLayer("terrain");
            if (s_pieceLayer < 0) s_pieceLayer = LayerMask.NameToLayer("piece");
            m_surfaceLayer = c != null ? c.gameObject.layer : -1;
            m_onRun = false;
            if (m_surfaceLayer == s_terrainLayer) return BiomeSurface(at);
            if (m_surfaceLayer == s_pieceLayer)
            {
                SledTrack track = SledTrack.Of(c);
                if (track != null)
                {
                    m_onRun = true;
                    return track.Surface;
                }
                WearNTear piece = c.GetComponentInParent<WearNTear>();
                if (piece != null && (piece.m_materialType == WearNTear.MaterialType.Wood || piece.m_materialType == WearNTear.MaterialType.HardWood))
                    return Surface.WoodFloor;
                return Surface.StoneFloor;
            }
            Surface biome = BiomeSurface(at);
            if (!SledMath.IsSnowy(biome)) return Surface.StoneFloor;
            return biome;
        }

        /// <summary>
        /// Without a world generator it falls back to grass. The mapping is by biome.
        /// </summary>
        internal static Surface BiomeSurface(Vector3 at)
        {
            if (WorldGenerator.instance == null) return Surface.Grass;
            switch (WorldGenerator.instance.GetBiome(at))
            {
                case Heightmap.Biome.Mountain:
                case Heightmap.Biome.DeepNorth:
                    return Surface.Snow;
                case Heightmap.Biome.Swamp:
                    return Surface.Mud;
                case Heightmap.Biome.BlackForest:
                case Heightmap.Biome.Mistlands:
                    return Surface.Moss;
                case Heightmap.Biome.AshLands:
                    return Surface.Ash;
                case Heightmap.Biome.Ocean:
                    return Surface.Sand;
                default:
                    return Surface.Grass;
            }
        }

        #endregion

        #region Portals

        internal bool InTransit => m_transit;

        /// <summary>
        /// Starts a portal trip for a ridden sled not already travelling. Refusals (untagged
        /// portal, portals disabled, items that cannot teleport for the local rider or in the
        /// cargo) are shown only to a local rider.
        /// </summary>
        internal void EnterPortal(SledPortal portal)
        {
            if (m_transit || !HasRider) return;
            Player local = Player.m_localPlayer;
            string track = portal.Track;
            string refusal = null;
            if (track.Length == 0)
                refusal = "$sledrun_portal_untagged";
            else if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPortals))
                refusal = "$msg_blocked";
            else if (local != null && IsLocalRider() && !local.IsTeleportable(false) || m_container != null && !m_container.GetInventory().IsTeleportable(false))
                refusal = "$msg_noteleport";
            if (refusal != null)
            {
                if (local != null && IsLocalRider()) local.Message(MessageHud.MessageType.Center, refusal, 0, null, false);
                return;
            }

            m_transit = true;
            // Exit speed is at least 4 m/s. The destination comes back asynchronously, and a sled
            // destroyed meanwhile is skipped.
            float speed = Mathf.Max(Speed, 4f);
            RaceDirectory.Request(RaceDirectory.Ask.Exit, track, answer =>
            {
                if (this == null) return;
                if (!RaceDirectory.ParseExit(answer, out Vector3 exit, out float yaw, out string exitId))
                {
                    m_transit = false;
                    // A speed of −2 tells riders that the exit was not found.
                    m_nview.InvokeRPC(ZNetView.Everybody, RpcPortal, Vector3.zero, Quaternion.identity, -2f);
                    return;
                }
                StartCoroutine(Transit(exit, Quaternion.Euler(0f, yaw, 0f), speed, exitId));
            });
        }

        /// <summary>
        /// Announces the trip (a speed of 0 or more starts the riders' black screen), waits for the
        /// fade, then parks the sled kinematic 0.8 m ahead and 0.35 m up of the exit. It waits up
        /// to 25 s for the zone, the exit object and ground, then releases the sled at speed along
        /// the heading.
        /// </summary>
        private IEnumerator Transit(Vector3 exit, Quaternion heading, float speed, string exitId)
        {
            long startedAt = Now;
            Vector3 at = exit + heading * new Vector3(0f, 0.35f, 0.8f);
            m_nview.InvokeRPC(ZNetView.Everybody, RpcPortal, at, heading, speed);
            yield return new WaitForSeconds(0.45f);
            if (this == null) yield break;

            m_body.isKinematic = true;
            m_body.position = at;
            m_body.rotation = heading;
            transform.SetPositionAndRotation(at, heading);
            ZDOID target = ParseId(exitId);
            float until = Time.time + 25f;
            while (Time.time < until)
            {
                yield return null;
                if (this == null) yield break;
                bool ready = ZoneSystem.instance.IsZoneLoaded(at)
                             && (target.IsNone() || ZNetScene.instance.FindInstance(target) != null)
                             && Physics.Raycast(at + Vector3.up, Vector3.down, 4f, s_groundMask == 0 ? -1 : s_groundMask);
                if (ready) break;
            }
            yield return new WaitForSeconds(0.25f);
            if (this == null) yield break;

            m_body.isKinematic = false;
            m_body.linearVelocity = heading * Vector3.forward * speed;
            m_body.angularVelocity = Vector3.zero;
            // Transit time is added to the run pause, so race timing leaves out the trip.
            PauseRun(Now - startedAt);
            m_arrivedAt = Time.time;
            m_transit = false;
            // A speed of −1 marks arrival and clears the riders' black screen.
            m_nview.InvokeRPC(ZNetView.Everybody, RpcPortal, at, heading, -1f);
        }

        /// <summary>
        /// Expects "user:serial". Anything else gives ZDOID.None, and the arrival wait then skips
        /// the exit-object check.
        /// </summary>
        private static ZDOID ParseId(string id)
        {
            string[] parts = (id ?? "").Split(':');
            if (parts.Length == 2 && long.TryParse(parts[0], out long user) && uint.TryParse(parts[1], out uint serial))
                return new ZDOID(user, serial);
            return ZDOID.None;
        }

        /// <summary>
        /// Every client stamps the arrival time, so the sled stays loaded and riders stay seated
        /// whoever owns it.
        /// </summary>
        private void RPC_Portal(long sender, Vector3 at, Quaternion heading, float speed)
        {
            m_arrivedAt = Time.time;
            if (!IsLocalRider()) return;
            if (speed >= 0f)
            {
                LocalTransitUntil = Time.time + 30f;
                return;
            }
            LocalTransitUntil = 0f;
            if (speed < -1.5f)
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$sledrun_portal_lost", 0, null, false);
        }

        #endregion

        #region Rope

        /// <summary>
        /// Drops the rope if held by p. Refuses if a loaded player holds it; a puller who is not
        /// loaded counts as free, and the owner's ValidateUsers in RPC_Rope clears them. It lets go
        /// of any other sled's rope before taking this one.
        /// </summary>
        internal void ToggleRope(Player p)
        {
            long uid = Uid(p);
            long puller = Puller;
            if (puller == uid)
            {
                m_nview.InvokeRPC(RpcRope, uid, false);
                return;
            }
            if (puller != 0L && FindPlayer(puller) != null)
            {
                p.Message(MessageHud.MessageType.Center, "$sled_msg_rope_taken", 0, null, false);
                return;
            }
            foreach (Sled other in All)
            {
                if (other != null && other != this && other.Puller == uid)
                    other.m_nview.InvokeRPC(RpcRope, uid, false);
            }
            m_nview.InvokeRPC(RpcRope, uid, true);
        }

        /// <summary>
        /// Owner side. A take is refused if someone else holds the rope, or if the container is
        /// open here and the request came from another peer. A granted take hands ownership to the
        /// puller. A release by anyone but the puller is ignored.
        /// </summary>
        private void RPC_Rope(long sender, long uid, bool take)
        {
            if (!m_nview.IsOwner()) return;
            ValidateUsers();
            long puller = Puller;
            if (take)
            {
                bool busy = m_container != null && m_container.IsInUse() && sender != ZDOMan.GetSessionID();
                if (puller != 0L && puller != uid || busy)
                {
                    m_nview.InvokeRPC(sender, RpcRopeReply, true, false);
                    return;
                }
                m_nview.GetZDO().Set(KeyPuller, uid);
                m_nview.InvokeRPC(sender, RpcRopeReply, true, true);
                m_nview.GetZDO().SetOwner(sender);
                return;
            }
            if (puller != uid) return;
            m_nview.GetZDO().Set(KeyPuller, 0L);
            m_nview.InvokeRPC(sender, RpcRopeReply, false, true);
            long driver = SeatUser(0);
            // After a release, ownership goes back to the front rider if they are loaded here.
            if (driver != 0L && FindPlayer(driver) != null) m_nview.GetZDO().SetOwner(driver);
        }

        private void RPC_RopeReply(long sender, bool take, bool ok)
        {
            Player local = Player.m_localPlayer;
            if (local == null) return;
            if (!ok) local.Message(MessageHud.MessageType.Center, "$sled_msg_rope_taken", 0, null, false);
        }

        /// <summary>
        /// Only the owner that is the local puller keeps a joint. It drops the rope on death,
        /// teleport, sitting, or straying beyond rope + 3 m, with a message unless dead or seated.
        /// Other clients destroy any joint they hold.
        /// </summary>
        private void UpdateRope()
        {
            long puller = Puller;
            Player local = Player.m_localPlayer;
            bool pulling = m_nview.IsOwner() && local != null && puller != 0L && puller == Uid(local);
            if (pulling)
            {
                float dist = Vector3.Distance(local.transform.TransformPoint(PullerAnchor), m_tow.position);
                if (local.IsDead() || local.IsTeleporting() || local.IsAttached() || dist > Spec.Rope + 3f)
                {
                    m_nview.GetZDO().Set(KeyPuller, 0L);
                    if (!local.IsDead() && !local.IsAttached())
                        local.Message(MessageHud.MessageType.Center, "$sled_msg_rope_slipped", 0, null, false);
                    pulling = false;
                }
            }
            if (pulling && (m_joint == null || m_jointPlayer != local))
            {
                CreateJoint(local);
                return;
            }
            if (!pulling && m_joint != null) DestroyJoint();
        }

        /// <summary>
        /// Limited linear motion makes a slack rope: free within Spec.Rope, then a spring scaled by
        /// sled mass. connectedMassScale makes the player count as a quarter of their mass to the
        /// joint. Player collisions with the sled are turned off so the puller is not knocked by
        /// the sled.
        /// </summary>
        private void CreateJoint(Player p)
        {
            if (m_joint != null) DestroyJoint();
            m_body.WakeUp();
            m_joint = gameObject.AddComponent<ConfigurableJoint>();
            m_joint.autoConfigureConnectedAnchor = false;
            m_joint.anchor = transform.InverseTransformPoint(m_tow.position);
            m_joint.connectedBody = p.m_body;
            m_joint.connectedAnchor = PullerAnchor;
            m_joint.xMotion = ConfigurableJointMotion.Limited;
            m_joint.yMotion = ConfigurableJointMotion.Limited;
            m_joint.zMotion = ConfigurableJointMotion.Limited;
            m_joint.angularXMotion = ConfigurableJointMotion.Free;
            m_joint.angularYMotion = ConfigurableJointMotion.Free;
            m_joint.angularZMotion = ConfigurableJointMotion.Free;
            m_joint.linearLimit = new SoftJointLimit { limit = Spec.Rope, contactDistance = 0.05f };
            m_joint.linearLimitSpring = new SoftJointLimitSpring { spring = 140f * m_body.mass, damper = 14f * m_body.mass };
            m_joint.connectedMassScale = 0.25f;
            m_joint.enableCollision = false;
            m_jointPlayer = p;
            Collider playerCollider = p.GetCollider();
            if (playerCollider != null)
            {
                foreach (Collider c in m_colliders)
                    if (c != null) Physics.IgnoreCollision(playerCollider, c, true);
            }
        }

        private void DestroyJoint()
        {
            // Collisions are left off if the puller is now seated on this sled.
            bool seated = m_jointPlayer != null && m_jointPlayer.IsAttached() && Array.IndexOf(m_seats, m_jointPlayer.GetAttachPoint()) >= 0;
            if (m_jointPlayer != null && !seated)
            {
                Collider playerCollider = m_jointPlayer.GetCollider();
                if (playerCollider != null)
                {
                    foreach (Collider c in m_colliders)
                        if (c != null) Physics.IgnoreCollision(playerCollider, c, false);
                }
            }
            if (m_joint != null) Destroy(m_joint);
            m_joint = null;
            m_jointPlayer = null;
            m_ropeTaut = 0f;
            if (m_body != null) m_body.WakeUp();
        }

        /// <summary>
        /// Runs on every client. It draws the rope sagging in a parabola, 4t(1 − t), and sets
        /// m_ropeDir and m_ropeTaut. For example, rope 3 m and span 2.4 m give sqrt(9 − 5.76) ×
        /// 0.45 ≈ 0.81 m of sag at the middle.
        /// </summary>
        private void LateUpdate()
        {
            if (m_line == null || m_nview == null || !m_nview.IsValid()) return;
            Player puller = FindPlayer(Puller);
            if (puller == null || m_tow == null)
            {
                m_line.enabled = false;
                m_ropeTaut = 0f;
                return;
            }
            Vector3 from = m_tow.position;
            Vector3 to = puller.transform.TransformPoint(PullerAnchor);
            Vector3 span = to - from;
            float length = span.magnitude;
            m_ropeDir = span;
            m_ropeTaut = Mathf.Clamp01(length / Spec.Rope);
            float sag = length < Spec.Rope ? Mathf.Sqrt(Mathf.Max(0f, Spec.Rope * Spec.Rope - length * length)) * 0.45f : 0f;
            for (int i = 0; i < RopePoints; i++)
            {
                float t = i / (RopePoints - 1f);
                m_ropeLine[i] = Vector3.Lerp(from, to, t) + Vector3.down * (sag * 4f * t * (1f - t));
            }
            m_line.positionCount = RopePoints;
            m_line.SetPositions(m_ropeLine);
            m_line.enabled = true;
        }

        #endregion

        #region Seats

        /// <summary>
        /// Refuses when there is no free seat or the player is encumbered, and drops the player's
        /// own rope first. It returns false even when a request is sent, since seating completes in
        /// RPC_SeatReply.
        /// </summary>
        internal bool RequestSeat(Player p, int seat)
        {
            if (seat < 0)
            {
                p.Message(MessageHud.MessageType.Center, "$sled_msg_seat_taken", 0, null, false);
                return false;
            }
            if (p.IsEncumbered())
            {
                p.Message(MessageHud.MessageType.Center, "$sled_msg_encumbered", 0, null, false);
                return false;
            }
            if (Puller == Uid(p)) m_nview.InvokeRPC(RpcRope, Uid(p), false);
            m_nview.InvokeRPC(RpcSeat, seat, Uid(p));
            return false;
        }

        /// <summary>
        /// Owner side. Refuses a seat held by someone else, or the front seat while the container
        /// is open for another peer and no puller exists. Moving seats clears the old one. The
        /// skill cache is reset for the new pilot, and a front rider with no puller becomes owner.
        /// </summary>
        private void RPC_Seat(long sender, int seat, long uid)
        {
            if (!m_nview.IsOwner() || seat < 0 || seat >= m_seats.Length) return;
            ValidateUsers();
            long current = SeatUser(seat);
            bool busy = m_container != null && m_container.IsInUse() && sender != ZDOMan.GetSessionID();
            if (current != 0L && current != uid || seat == 0 && busy && Puller == 0L)
            {
                m_nview.InvokeRPC(sender, RpcSeatReply, seat, false);
                return;
            }
            for (int i = 0; i < m_seats.Length; i++)
            {
                if (SeatUser(i) == uid) m_nview.GetZDO().Set(KeySeat[i], 0L);
            }
            m_nview.GetZDO().Set(KeySeat[seat], uid);
            m_skillAt = -10f;
            m_nview.InvokeRPC(sender, RpcSeatReply, seat, true);
            if (seat == 0 && Puller == 0L) m_nview.GetZDO().SetOwner(sender);
        }

        /// <summary>
        /// Requesting client. A player already attached or dead gives the seat straight back;
        /// otherwise they are attached, given seat control, shown controls, and a run is started.
        /// </summary>
        private void RPC_SeatReply(long sender, int seat, bool granted)
        {
            Player local = Player.m_localPlayer;
            if (local == null) return;
            if (!granted)
            {
                local.Message(MessageHud.MessageType.Center, "$sled_msg_seat_taken", 0, null, false);
                return;
            }
            if (seat < 0 || seat >= m_seats.Length) return;
            if (local.IsAttached() || local.IsDead())
            {
                m_nview.InvokeRPC(RpcLeave, seat, Uid(local));
                return;
            }
            SledSeat seatControl = m_seats[seat].GetComponent<SledSeat>();
            local.AttachStart(m_seats[seat], gameObject, false, false, false, SeatAnimation, DetachOffset, null);
            if (seatControl != null) local.StartDoodadControl(seatControl);
            m_move = Vector3.zero;
            if (Cfg.ShowControls.Value)
            {
                if (seat > 0)
                    local.Message(MessageHud.MessageType.TopLeft, "$sled_msg_passenger", 0, null, false);
                else if (IsPulled)
                    local.Message(MessageHud.MessageType.TopLeft, "$sled_msg_pulled", 0, null, false);
                else
                    local.Message(MessageHud.MessageType.TopLeft, "$sled_msg_controls", 0, null, false);
            }
            StartRun();
        }

        /// <summary>
        /// Called when the seat is left. It tells the owner, detaches, clears input and reports the
        /// run.
        /// </summary>
        internal void OnSeatLeft(SledSeat seat, Player p)
        {
            if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC(RpcLeave, seat.m_index, Uid(p));
            if (p.IsAttached()) p.AttachStop();
            m_move = Vector3.zero;
            EndRun();
        }

        /// <summary>
        /// Clears the seat only if it still holds that user, so a newer rider is not removed.
        /// </summary>
        private void RPC_Leave(long sender, int seat, long uid)
        {
            if (!m_nview.IsOwner() || seat < 0 || seat >= m_seats.Length) return;
            if (SeatUser(seat) == uid) m_nview.GetZDO().Set(KeySeat[seat], 0L);
        }

        /// <summary>
        /// Only front-seat input is kept, stamped so that DriverInput can drop it after 0.25 s.
        /// </summary>
        internal void SetInput(int seat, Vector3 move, bool run)
        {
            if (seat != 0) return;
            if (TestMove.HasValue)
            {
                move = TestMove.Value;
                run = TestDuck;
            }
            m_move = move;
            m_duck = run;
            m_inputTime = Time.time;
        }

        /// <summary>
        /// Input counts only when fresh, the sled is not pulled, and the local player is the front
        /// rider.
        /// </summary>
        private bool DriverInput(out Vector3 move, out bool duck)
        {
            move = Vector3.zero;
            duck = false;
            if (Time.time - m_inputTime > 0.25f || IsPulled) return false;
            Player local = Player.m_localPlayer;
            if (local == null || SeatUser(0) != Uid(local)) return false;
            move = m_move;
            duck = m_duck;
            return true;
        }

        /// <summary>
        /// Moves each seated player onto their seat on every loaded sled.
        /// </summary>
        internal static void SnapRiders()
        {
            foreach (Sled sled in All)
            {
                if (sled != null && sled.m_nview != null && sled.m_nview.IsValid()) sled.Snap();
            }
        }

        /// <summary>
        /// The local rider is moved only when actually attached to that seat. Remote riders are
        /// moved regardless and have collisions with the sled turned off. Ignored riders who have
        /// left get collisions back.
        /// </summary>
        private void Snap()
        {
            Player local = Player.m_localPlayer;
            for (int i = 0; i < m_seats.Length; i++)
            {
                long uid = SeatUser(i);
                Player rider = uid != 0L ? FindPlayer(uid) : null;
                if (rider == null) continue;
                if (rider == local)
                {
                    if (!rider.IsAttached() || rider.GetAttachPoint() != m_seats[i]) continue;
                }
                else
                {
                    IgnoreRider(uid, rider);
                }
                rider.transform.SetPositionAndRotation(m_seats[i].position, m_seats[i].rotation);
                if (rider == local) rider.UpdateEyeRotation();
            }
            if (m_ignored.Count > 0) ForgetLeftRiders();
        }

        /// <summary>
        /// Done once per user. The collider is kept so the change can be undone.
        /// </summary>
        private void IgnoreRider(long uid, Player p)
        {
            if (m_ignored.ContainsKey(uid)) return;
            Collider playerCollider = p.GetCollider();
            if (playerCollider == null) return;
            foreach (Collider c in m_colliders)
                if (c != null) Physics.IgnoreCollision(playerCollider, c, true);
            m_ignored[uid] = playerCollider;
        }

        /// <summary>
        /// Collects first and removes second, because a dictionary cannot be changed while it is
        /// enumerated.
        /// </summary>
        private void ForgetLeftRiders()
        {
            m_gone.Clear();
            foreach (KeyValuePair<long, Collider> pair in m_ignored)
            {
                bool seated = false;
                for (int i = 0; i < m_seats.Length; i++)
                    if (SeatUser(i) == pair.Key) seated = true;
                if (!seated) m_gone.Add(pair.Key);
            }
            foreach (long uid in m_gone)
            {
                Collider playerCollider = m_ignored[uid];
                if (playerCollider != null)
                {
                    foreach (Collider c in m_colliders)
                        if (c != null) Physics.IgnoreCollision(playerCollider, c, false);
                }
                m_ignored.Remove(uid);
            }
        }

        private void RestoreIgnored()
        {
            foreach (Collider playerCollider in m_ignored.Values)
            {
                if (playerCollider == null) continue;
                foreach (Collider c in m_colliders)
                    if (c != null) Physics.IgnoreCollision(playerCollider, c, false);
            }
            m_ignored.Clear();
        }

        /// <summary>
        /// Routed to all peers. Only the client whose player has this id detaches, and only while
        /// riding.
        /// </summary>
        private void Unseat(long uid)
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC(0L, UnseatRpc, uid);
        }

        internal static void RPC_Unseat(long sender, long uid)
        {
            Player local = Player.m_localPlayer;
            if (local == null || Uid(local) != uid || LocalRidden() == null) return;
            local.StopDoodadControl();
            if (local.IsAttached()) local.AttachStop();
        }

        /// <summary>
        /// Clears every seat key and sends each seated user an eject with the same velocity and
        /// damage.
        /// </summary>
        private void EjectRiders(Vector3 velocity, float damage)
        {
            for (int i = 0; i < m_seats.Length; i++)
            {
                long uid = SeatUser(i);
                if (uid == 0L) continue;
                ZRoutedRpc.instance?.InvokeRoutedRPC(0L, EjectRpc, uid, velocity, damage);
                m_nview.GetZDO().Set(KeySeat[i], 0L);
            }
        }

        /// <summary>
        /// On the thrown player's client: six seconds of protection, detach, launch velocity, then
        /// fall-type damage after status-effect reduction and SpareLife. The message shows even
        /// without damage.
        /// </summary>
        internal static void RPC_Eject(long sender, long uid, Vector3 velocity, float damage)
        {
            Player local = Player.m_localPlayer;
            if (local == null || Uid(local) != uid) return;
            ProtectedUntil = Time.time + 6f;
            if (LocalRidden() != null) local.StopDoodadControl();
            if (local.IsAttached()) local.AttachStop();
            local.m_body.linearVelocity = velocity;
            if (damage > 0f && !local.IsDead())
            {
                local.GetSEMan().ModifyFallDamage(damage, ref damage);
                damage = SledMath.SpareLife(damage, local.GetHealth());
                if (damage > 0f)
                {
                    var hit = new HitData { m_point = local.transform.position, m_dir = Vector3.down, m_hitType = HitData.HitType.Fall };
                    hit.m_damage.m_damage = damage;
                    local.Damage(hit);
                }
            }
            local.Message(MessageHud.MessageType.Center, "$sled_msg_thrown", 0, null, false);
        }

        #endregion

        #region Skill

        /// <summary>
        /// The front rider, or the puller when the front seat is empty.
        /// </summary>
        public long Pilot
        {
            get
            {
                long driver = SeatUser(0);
                return driver == 0L ? Puller : driver;
            }
        }

        /// <summary>
        /// Skill is refetched at most every 0.5 s; setting m_skillAt to −10 forces a refetch.
        /// </summary>
        internal float CurrentSkill()
        {
            if (Time.time - m_skillAt < 0.5f) return m_skill;
            m_skillAt = Time.time;
            m_skill = PilotSkill();
            return m_skill;
        }

        /// <summary>
        /// 0 when skill bonuses are off or there is no pilot. A local pilot reads their own factor;
        /// a remote one counts only if the shared value was written by that same pilot.
        /// </summary>
        private float PilotSkill()
        {
            if (!Cfg.SkillBonuses.Value || m_nview == null || !m_nview.IsValid()) return 0f;
            long pilot = Pilot;
            if (pilot == 0L) return 0f;
            if (pilot == ZDOMan.GetSessionID()) return SleddingSkill.LocalFactor();
            ZDO zdo = m_nview.GetZDO();
            if (zdo.GetLong(KeySkillUser, 0L) != pilot) return 0f;
            return SledSkill.Clamp01(zdo.GetFloat(KeySkill, 0f));
        }

        /// <summary>
        /// A pilot who does not own the sled sends their skill factor to the owner each second.
        /// </summary>
        private void ShareSkill()
        {
            Player local = Player.m_localPlayer;
            if (local == null || m_nview == null || !m_nview.IsValid() || m_nview.IsOwner() || Pilot != Uid(local)) return;
            m_nview.InvokeRPC(RpcSkill, SleddingSkill.LocalFactor());
        }

        /// <summary>
        /// Accepts only from the current pilot, clamps to 0–1, and skips writing an unchanged
        /// value.
        /// </summary>
        private void RPC_Skill(long sender, float skill)
        {
            if (!m_nview.IsOwner() || sender != Pilot) return;
            ZDO zdo = m_nview.GetZDO();
            skill = SledSkill.Clamp01(skill);
            if (zdo.GetLong(KeySkillUser, 0L) == sender && Mathf.Approximately(zdo.GetFloat(KeySkill, 0f), skill)) return;
            zdo.Set(KeySkill, skill);
            zdo.Set(KeySkillUser, sender);
            m_skillAt = -10f;
        }

        /// <summary>
        /// Gives skill to the local rider or to a local puller on foot. The first frame only starts
        /// the counters. About once a second it adds grounded distance and time (owner physics or
        /// the effect estimate), ignoring jumps over 5 m.
        /// </summary>
        private void UpdateSkillGain(float dt)
        {
            Player local = Player.m_localPlayer;
            int seat = local != null && IsLocalRider() ? SeatOf(local) : -1;
            bool pulling = local != null && seat < 0 && !local.IsAttached() && Puller == Uid(local);
            if (seat < 0 && !pulling)
            {
                m_gaining = false;
                return;
            }
            Vector3 pos = transform.position;
            if (!m_gaining)
            {
                m_gaining = true;
                m_gainLast = pos;
                m_gainDist = m_gainTime = m_gainGround = m_gainRun = 0f;
                return;
            }
            float step = Vector3.Distance(pos, m_gainLast);
            m_gainLast = pos;
            if ((m_nview.IsOwner() ? Grounded : m_fxGrounded) && step < 5f)
            {
                m_gainDist += step;
                m_gainGround += dt;
                if (m_onRun) m_gainRun += dt;
            }
            m_gainTime += dt;
            if (m_gainTime < 1f) return;

            float gain;
            if (pulling)
            {
                gain = SledSkill.PullGain(m_gainDist);
            }
            else
            {
                // Riding gain follows average grounded speed times grounded time, plus up to 50 %
                // for time on a run. For example, 10 m in 1 s with half on a run gives
                // RideGain(10) × 1.25.
                gain = SledSkill.RideGain(m_gainGround > 0f ? m_gainDist / m_gainGround : 0f) * m_gainGround;
                if (m_gainGround > 0f) gain *= 1f + 0.5f * Mathf.Clamp01(m_gainRun / m_gainGround);
                // Passengers and riders being pulled get only the passenger share.
                if (seat != 0 || IsPulled) gain *= SledSkill.PassengerShare;
            }
            m_gainDist = m_gainTime = m_gainGround = m_gainRun = 0f;
            if (gain > 0f) SleddingSkill.Raise(gain);
        }

        /// <summary>
        /// Called by the owner after a ray landing. It rewards a clean landing from enough air
        /// time, not pulled, nearly upright (up.y at least 0.7), to the local front rider.
        /// </summary>
        private void JumpLanded(float air, Landing l)
        {
            if (air < SledSkill.JumpAir || l.SledDamage > 0f || l.Breaks || IsPulled || transform.up.y < 0.7f) return;
            Player local = Player.m_localPlayer;
            if (local != null && SeatUser(0) == Uid(local) && IsLocalRider()) SleddingSkill.Raise(SledSkill.JumpGain);
        }

        #endregion

        #region Races

        public bool IsSimulatedHere => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();

        /// <summary>
        /// Ticks are 100 ns units, so dividing by 1e7 gives seconds, minus any transit pause.
        /// </summary>
        private float RunSeconds(long now)
        {
            ZDO zdo = m_nview.GetZDO();
            return (float)((now - zdo.GetLong(KeyRunStart, 0L) - zdo.GetLong(KeyRunPause, 0L)) / 1e7);
        }

        /// <summary>
        /// Network time in ticks, shared by every time value in the run keys.
        /// </summary>
        private static long Now => ZNet.instance.GetTime().Ticks;

        /// <summary>
        /// Handles a sled crossing a gate. All run state is written into the ZDO.
        /// </summary>
        internal void PassGate(SledGate gate)
        {
            ZDO zdo = m_nview.GetZDO();
            long now = Now;
            string track = gate.Track;

            if (gate.IsStart)
            {
                // Passing the start again during a multi-lap run on the same track is ignored, so
                // laps are not reset.
                if (zdo.GetLong(KeyRunStart, 0L) != 0L && zdo.GetString(KeyRunTrack, "") == track && zdo.GetInt(KeyRunLaps, 0) > 1) return;
                zdo.Set(KeyRunLaps, gate.Laps);
                zdo.Set(KeyRunLap, 0);
                zdo.Set(KeyRunLapAt, 0L);
                bool inRace = gate.InRace(out long raceId, out long raceStart);
                // Combines the race id with the gate id hash into one value, and uses the race's
                // own start time when the gate belongs to a race.
                zdo.Set(KeyRunRace, inRace ? raceId + gate.Id.GetStableHashCode() * 100000L : 0L);
                if (inRace) now = raceStart;
                zdo.Set(KeyRunStart, now);
                zdo.Set(KeyRunTrack, track);
                // "?" marks the checkpoint list as unknown until the lookup answers.
                zdo.Set(KeyRunNeed, "?");
                zdo.Set(KeyRunPassed, "");
                zdo.Set(KeyRunSplits, "");
                zdo.Set(KeyRunPause, 0L);
                m_timing = true;
                m_gateTop = Speed;
                m_nview.InvokeRPC(ZNetView.Everybody, RpcTime, -1f, 0f, 0, track);

                long started = now;
                RaceDirectory.Request(RaceDirectory.Ask.Checkpoints, track, ids =>
                {
                    // The answer is applied only if it is still the same run (same start time) on
                    // a valid sled.
                    if (this == null || m_nview == null || !m_nview.IsValid() || m_nview.GetZDO().GetLong(KeyRunStart, 0L) != started) return;
                    m_nview.GetZDO().Set(KeyRunNeed, ids);
                    int count = Ids(ids).Count;
                    if (count > 0) m_nview.InvokeRPC(ZNetView.Everybody, RpcTime, -2f, 0f, count, track);
                });
                return;
            }

            // Non-start gates need a running run on the same track. A run with no time yet, or
            // older than the limit, is stopped instead.
            if (zdo.GetLong(KeyRunStart, 0L) == 0L || zdo.GetString(KeyRunTrack, "") != track) return;
            float seconds = RunSeconds(now);
            if (seconds <= 0f || seconds > MaxRunSeconds)
            {
                StopRun();
                return;
            }

            List<string> passed = Ids(zdo.GetString(KeyRunPassed, ""));
            string need = zdo.GetString(KeyRunNeed, "");
            if (gate.Kind == SledGate.Role.Checkpoint)
            {
                // Each checkpoint counts once per lap. Its split is appended, formatted with the
                // invariant culture so that commas stay separators.
                if (passed.Contains(gate.Id)) return;
                passed.Add(gate.Id);
                zdo.Set(KeyRunPassed, string.Join(",", passed));
                List<float> splits = SledGate.ParseSplits(zdo.GetString(KeyRunSplits, "")).ToList();
                splits.Add(seconds);
                zdo.Set(KeyRunSplits, string.Join(",", splits.Select(v => v.ToString("0.00", CultureInfo.InvariantCulture))));
                // The total shown is the known number of checkpoints, never less than the number
                // passed.
                int total = need == "?" ? 0 : Ids(need).Count;
                float delta = 0f;
                bool compared = false;
                SledGate finish = NearestFinish(track);
                if (finish != null)
                {
                    float[] bestSplits = finish.BestSplits;
                    // Compares with the nearest finish gate's best split at the same index, if it
                    // has one. Otherwise NaN tells the display to leave out the delta.
                    if (bestSplits.Length >= splits.Count)
                    {
                        delta = seconds - bestSplits[splits.Count - 1];
                        compared = true;
                    }
                }
                m_nview.InvokeRPC(ZNetView.Everybody, RpcSplit, seconds, passed.Count, Mathf.Max(total, passed.Count), compared ? delta : float.NaN);
                return;
            }

            // With the checkpoint list still unknown, nothing counts as missing.
            List<string> missing = need == "?" ? new List<string>() : Ids(need).Where(id => !passed.Contains(id)).ToList();
            if (missing.Count > 0)
            {
                StopRun();
                m_nview.InvokeRPC(ZNetView.Everybody, RpcMissed, Ids(need).Count - missing.Count, Ids(need).Count);
                return;
            }

            int laps = Mathf.Max(1, zdo.GetInt(KeyRunLaps, 1));
            int lap = zdo.GetInt(KeyRunLap, 0) + 1;
            if (lap < laps)
            {
                // Example: lap 1 ends at 40 s, so the lap mark is stored less the pause. Lap 2
                // ending at 85 s shows 45 s for that lap.
                long lapAt = zdo.GetLong(KeyRunLapAt, 0L), pause = zdo.GetLong(KeyRunPause, 0L);
                // The first lap's time is the total. Later laps run from the previous lap mark,
                // which is kept less the transit pause, so a lap leaves out its own pause too.
                float lapSeconds = lapAt != 0L ? (float)((now - pause - lapAt) / 1e7) : seconds;
                zdo.Set(KeyRunLap, lap);
                zdo.Set(KeyRunLapAt, now - pause);
                zdo.Set(KeyRunPassed, "");
                m_nview.InvokeRPC(ZNetView.Everybody, RpcLap, lap, laps, seconds, lapSeconds);
                return;
            }

            StopRun();
            float best = gate.Best;
            // Place is 1 plus the number of listed times at or under this one. For example, 50, 55
            // and 60 with 57 gives 3.
            int place = 1 + gate.Top.Count(r => r.Seconds <= seconds);
            Player racer = FindPlayer(SeatUser(0)) ?? FindPlayer(Puller);
            gate.Submit(seconds, racer != null ? racer.GetPlayerName() : "?", Spec.Prefab, SledGate.ParseSplits(zdo.GetString(KeyRunSplits, "")), zdo.GetLong(KeyRunRace, 0L));
            // The place sent is 1 for a record or the first result, 2–10 for a listed place, and 0
            // otherwise.
            m_nview.InvokeRPC(ZNetView.Everybody, RpcTime, seconds, m_gateTop, best <= 0f || seconds < best ? 1 : place <= 10 ? place : 0, track);
            LastRunSeconds = seconds;
        }

        /// <summary>
        /// Removes any velocity along forward, leaving backward and sideways motion.
        /// </summary>
        internal void HoldBack(Vector3 forward)
        {
            if (m_body == null || m_body.isKinematic) return;
            Vector3 v = m_body.linearVelocity;
            float ahead = Vector3.Dot(v, forward);
            if (ahead > 0f) m_body.linearVelocity = v - forward * ahead;
        }

        /// <summary>
        /// Puts the sled back at `behind`, stopped, and tells a local rider or puller.
        /// </summary>
        internal void FalseStart(Vector3 behind, Quaternion heading)
        {
            if (m_body == null || m_body.isKinematic) return;
            m_body.position = behind;
            m_body.rotation = heading;
            m_body.linearVelocity = Vector3.zero;
            m_body.angularVelocity = Vector3.zero;
            if (HearsClock())
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, Lang.T("sled_msg_falsestart"), 0, null, false, true);
        }

        private void RPC_Lap(long sender, int lap, int laps, float seconds, float lapSeconds)
        {
            if (HearsClock())
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, Lang.T("sled_msg_lap", lap, laps, Clock(seconds), Clock(lapSeconds)), 0, null, false, true);
        }

        internal int LapsDone
        {
            get
            {
                if (m_nview == null || !m_nview.IsValid()) return 0;
                return m_nview.GetZDO().GetInt(KeyRunLap, 0);
            }
        }

        /// <summary>
        /// Clearing the start time stops gates from handling this run.
        /// </summary>
        private void StopRun()
        {
            m_nview.GetZDO().Set(KeyRunStart, 0L);
            m_timing = false;
        }

        /// <summary>
        /// Adds to the pause only while a run is active.
        /// </summary>
        internal void PauseRun(long ticks)
        {
            ZDO zdo = m_nview.GetZDO();
            if (zdo.GetLong(KeyRunStart, 0L) != 0L)
                zdo.Set(KeyRunPause, zdo.GetLong(KeyRunPause, 0L) + ticks);
        }

        /// <summary>
        /// Splits a comma list and drops empty entries and the "?" marker.
        /// </summary>
        private static List<string> Ids(string text)
        {
            return (text ?? "").Split(',').Where(t => t.Length > 0 && t != "?").ToList();
        }

        /// <summary>
        /// Searches the scene on each call; it is used once per checkpoint.
        /// </summary>
        private SledGate NearestFinish(string track)
        {
            SledGate nearest = null;
            float best = float.MaxValue;
            foreach (SledGate gate in FindObjectsByType<SledGate>(FindObjectsSortMode.None))
            {
                if (gate == null || gate.Kind != SledGate.Role.Finish || gate.Track != track) continue;
                float dist = (gate.transform.position - transform.position).sqrMagnitude;
                if (dist < best)
                {
                    best = dist;
                    nearest = gate;
                }
            }
            return nearest;
        }

        internal float LastRunSeconds { get; private set; }

        private void TrackRunTop()
        {
            if (m_timing && Speed > m_gateTop) m_gateTop = Speed;
        }

        /// <summary>
        /// Only a local rider or the local puller hears race messages.
        /// </summary>
        private bool HearsClock()
        {
            Player local = Player.m_localPlayer;
            return local != null && (IsLocalRider() || Puller == Uid(local));
        }

        /// <summary>
        /// Codes: −1 is the start; −2 is the checkpoint count passed in place. Any other value is a
        /// finish time, where place 1 is a record and above 1 a listed place.
        /// </summary>
        private void RPC_Time(long sender, float seconds, float top, int place, string track)
        {
            if (!HearsClock()) return;
            string prefix = track.Length > 0 ? track + ": " : "";
            string text;
            if (seconds == -1f)
            {
                text = prefix + Lang.T("sled_msg_gate_start");
            }
            else if (seconds == -2f)
            {
                text = prefix + Lang.T("sled_msg_gate_checkpoints", place);
            }
            else
            {
                text = prefix + Lang.T("sled_msg_gate_time", Clock(seconds), Mathf.RoundToInt(top * 3.6f));
                if (place == 1) text += "\n" + Lang.T("sled_msg_gate_record");
                else if (place > 1) text += "\n" + Lang.T("sled_msg_gate_place", place);
            }
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
        }

        /// <summary>
        /// A zero or negative delta is ahead of the best and shown green with a minus; otherwise
        /// red with a plus.
        /// </summary>
        private void RPC_Split(long sender, float seconds, int passed, int total, float delta)
        {
            if (!HearsClock()) return;
            string text = Lang.T("sled_msg_gate_split", passed, total, Clock(seconds));
            if (!float.IsNaN(delta))
                text += string.Format("  <color={0}>{1}{2:0.00}</color>", delta <= 0f ? "#7CFC7C" : "#FF8A70", delta <= 0f ? "−" : "+", Mathf.Abs(delta));
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
        }

        private void RPC_Missed(long sender, int passed, int total)
        {
            if (HearsClock())
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, Lang.T("sled_msg_gate_missed", passed, total), 0, null, false, true);
        }

        /// <summary>
        /// For example, 9.2 gives "9.20" and 75.5 gives "1:15.50".
        /// </summary>
        public static string Clock(float seconds)
        {
            int minutes = Mathf.FloorToInt(seconds / 60f);
            float rest = seconds - minutes * 60f;
            if (minutes <= 0) return rest.ToString("0.00", CultureInfo.InvariantCulture);
            return string.Format("{0}:{1}", minutes, rest.ToString("00.00", CultureInfo.InvariantCulture));
        }

        #endregion

        /// <summary>
        /// Before ZNetScene removes far objects, sleds in transit, just arrived, or ridden locally
        /// are added to the near list, so they count as near.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "RemoveObjects")]
        private static class KeepRidden
        {
            private static void Prefix(List<ZDO> currentNearObjects)
            {
                foreach (Sled sled in All)
                {
                    if (sled == null || sled.m_nview == null || !sled.m_nview.IsValid()) continue;
                    if (sled.m_transit || Time.time - sled.m_arrivedAt <= 6f || sled.IsLocalRider())
                    {
                        ZDO zdo = sled.m_nview.GetZDO();
                        if (!currentNearObjects.Contains(zdo)) currentNearObjects.Add(zdo);
                    }
                }
            }
        }

        /// <summary>
        /// While LocalTransitUntil is ahead, forces the loading screen on, fading in over 0.4 s and
        /// showing teleport progress.
        /// </summary>
        [HarmonyPatch(typeof(Hud), "UpdateBlackScreen")]
        private static class TransitScreen
        {
            private static void Postfix(Hud __instance, Player player, float dt)
            {
                if (player == null || Time.time > LocalTransitUntil || __instance.m_loadingScreen == null) return;
                __instance.m_loadingScreen.gameObject.SetActive(true);
                __instance.m_loadingScreen.alpha = Mathf.MoveTowards(__instance.m_loadingScreen.alpha, 1f, dt / 0.4f);
                __instance.m_loadingProgress.SetActive(false);
                __instance.m_sleepingProgress.SetActive(false);
                __instance.m_teleportingProgress.SetActive(true);
            }
        }

        /// <summary>
        /// Sent as an int in RpcFx and cast back in RPC_Fx.
        /// </summary>
        private enum Fx
        {
            Thump,
            Hard,
            Crash,
            Break,
        }
    }
}
