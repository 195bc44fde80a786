/*
 * Sled race gates and the pads that act on sleds along a track. Each frame a gate checks the sleds
 * this peer simulates, remembers which side of its line each one is on, and tells a sled when it
 * crosses forward; a sled that finishes sends its time back through Submit. All shared values live
 * in the gate's ZDO and are written only inside RPC handlers that run on the owner; callers first
 * go through OwnerRpc.Claim and then invoke the RPC. A start gate keeps a go time in network
 * ticks, and while that time lies ahead it lowers a bar, holds sleds back and puts back any sled
 * that reaches the line early. SledPad keeps a static list of its live pads so other code can ask
 * which pad lies under a point.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sledding.Gameplay;
using UnityEngine;

namespace Sledding.Track
{
    // Race gate on a named track: a start, a checkpoint or a finish. The finish keeps the best
    // time and a top list; the start runs a countdown behind a bar and sets the laps.
    public class SledGate : MonoBehaviour, Hoverable, Interactable, TextReceiver
    {
        /// <summary>
        /// Start adds the bar, countdown, lap key and race start; Finish keeps the record, the top
        /// list and the reset; Checkpoint only reports crossings.
        /// </summary>
        public enum Role { Start, Checkpoint, Finish }

        public Role m_role;
        public float m_lineZ;          // local z over which sleds cross; negative is before it
        /// <summary>
        /// Half the width of the watched lane in gate-local x. The bar is built 0.3 narrower than
        /// this on each side.
        /// </summary>
        public float m_half = 2.6f;

        /// <summary>
        /// Keys of the values kept in the gate's ZDO. Only the owner's RPC handlers write them.
        /// </summary>
        public const string KeyTrack = "sg_track";
        public const string KeyTop = "sg_top";
        const string KeyBest = "sg_best";
        const string KeyBestName = "sg_best_name";
        const string KeyBestSled = "sg_best_sled";
        const string KeySplits = "sg_splits";
        const string KeyGo = "sg_go";
        const string KeyRace = "sg_race";
        const string KeyRaceSeen = "sg_race_seen";
        const string KeyRacePlace = "sg_race_place";
        const string KeyLaps = "sg_laps";
        /// <summary>
        /// The delay from a start press to the go is LineUp plus Countdown, 15 + 5 = 20 seconds;
        /// InRace then stays true for Late, another 20 seconds.
        /// </summary>
        public const int TopCount = 10;
        public const int MaxLaps = 20;
        public const float LineUp = 15f;
        public const float Countdown = 5f;
        public const float Late = 20f;
        ZNetView m_nview;
        Piece m_piece;

        // who is on which side last frame; crossing the line forward is passing the gate
        readonly Dictionary<Sled, float> m_side = new Dictionary<Sled, float>();

        // ---- results ---------------------------------------------

        public struct Result { public float Seconds; public string Pilot; public string Sled; }

        /// <summary>
        /// With no ZDO the component disables itself, so Update and FixedUpdate never run for it.
        /// </summary>
        void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_piece = GetComponent<Piece>();
            if (m_nview == null || m_nview.GetZDO() == null) { enabled = false; return; }
            // The arguments are time, pilot, sled, the comma-joined splits and the race id. The
            // race RPCs are registered here as well, so every handler exists before any call can
            // come in.
            m_nview.Register<float, string, string, string, long>("SG_Record", RPC_Record);
            RegisterRace();
            m_nview.Register("SG_Reset", new System.Action<long>(RPC_Reset));
            m_nview.Register<string>("SG_Name", new System.Action<long, string>(RPC_Name));
        }

        void FixedUpdate()
        {
            if (m_nview == null || !m_nview.IsValid()) return;
            foreach (var sled in Sled.All)
            {
                // Only sleds simulated on this peer are judged, so each sled is checked by the
                // peer that moves it.
                if (sled == null || !sled.IsSimulatedHere) continue;
                var local = transform.InverseTransformPoint(sled.transform.position);
                // The watch box is |x| ≤ m_half and y from -1.5 to 3.6 in gate space. A sled that
                // leaves it loses its remembered side, so re-entering past the line does not
                // count.
                if (Mathf.Abs(local.x) > m_half || local.y < -1.5f || local.y > 3.6f) { m_side.Remove(sled); continue; }
                float side = local.z - m_lineZ;
                // while the bar is down, a sled nosing up to it is held back
                if (Barred && side < 0 && local.z + sled.Spec.Length * 0.5f > m_lineZ - 0.8f) sled.HoldBack(transform.forward);
                // reaching the line early is a false start: the sled is put back behind it
                if (Barred && side >= -0.2f)
                {
                    // The sled goes back at the same lateral x, at least 0.3 up, with its centre
                    // at lineZ - 1.2 - length/2. For a sled 2 long this is lineZ - 2.2, which
                    // leaves its nose 1.2 behind the line. That is past the -0.2 trigger, so it is
                    // not caught again at once.
                    sled.FalseStart(transform.TransformPoint(new Vector3(local.x, Mathf.Max(local.y, 0.3f), m_lineZ - 1.2f - sled.Spec.Length * 0.5f)), transform.rotation);
                    // Because the side is forgotten, the sled must be seen behind the line again
                    // before a crossing can count.
                    m_side.Remove(sled);
                    continue;
                }
                // A pass needs the last frame strictly before the line and this frame on or past
                // it. Backing over the line, or first being seen already past it, never counts.
                if (m_side.TryGetValue(sled, out var was) && was < 0 && side >= 0) sled.PassGate(this);
                m_side[sled] = side;
            }
            // Once more than eight sleds are tracked, all remembered sides are dropped. Each sled
            // then needs one more frame on record before a crossing can count.
            if (m_side.Count > 8) m_side.Clear();
        }

        public bool IsStart => m_role == Role.Start;
        public Role Kind => m_role;

        public string Track
        {
            // The name is cleaned on read as well as on write.
            get => m_nview != null && m_nview.IsValid() ? RaceDirectory.Clean(m_nview.GetZDO().GetString(KeyTrack, "")) : "";
        }
        public string Id => m_nview != null && m_nview.IsValid() ? RaceDirectory.Id(m_nview.GetZDO().m_uid) : "";
        public float Best => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(KeyBest, 0) : 0;
        public string BestName => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(KeyBestName, "") : "";
        public float[] BestSplits => m_nview != null && m_nview.IsValid() ? ParseSplits(m_nview.GetZDO().GetString(KeySplits, "")) : new float[0];
        public List<Result> Top => m_nview != null && m_nview.IsValid() ? Results(m_nview.GetZDO().GetString(KeyTop, "")) : new List<Result>();

        /// <summary>
        /// Each split is formatted to two decimals with F and the splits are joined by commas, so
        /// null splits become an empty string. The call goes to everybody, and only the owner acts
        /// on it.
        /// </summary>
        public void Submit(float seconds, string pilot, string sled, float[] splits, long race = 0)
        {
            OwnerRpc.Claim(m_nview);
            if (m_nview != null && m_nview.IsValid())
                m_nview.InvokeRPC(ZNetView.Everybody, "SG_Record", seconds, pilot, sled, string.Join(",", (splits ?? new float[0]).Select(F).ToArray()), race);
        }

        void RPC_Record(long sender, float seconds, string pilot, string sled, string splits, long race)
        {
            // Only the owner records, and times of zero or below are ignored. This also keeps 0
            // free to mean "no record" in Best.
            if (!m_nview.IsOwner() || seconds <= 0) return;
            var z = m_nview.GetZDO();
            // The placing is counted before the lists change, so every finish in a race gets a
            // place even when it sets no record.
            if (race != 0) Placed(race, seconds, pilot);
            var top = Results(z.GetString(KeyTop, ""));
            // When the list is empty but a best exists, the best is seeded into the list so it is
            // not lost when the list is rebuilt.
            if (top.Count == 0 && Best > 0) top.Add(new Result { Seconds = Best, Pilot = BestName, Sled = z.GetString(KeyBestSled, "") });
            top.Add(new Result { Seconds = seconds, Pilot = pilot ?? "", Sled = sled ?? "" });
            // The list is sorted by time and cut to ten, so the slowest entry falls off. Several
            // runs by one pilot can each keep a place.
            z.Set(KeyTop, Join(top.OrderBy(r => r.Seconds).Take(TopCount)));
            float had = Best;
            // The best changes only on a strictly faster time. A tie keeps the earlier holder, its
            // name and its splits.
            if (had > 0 && seconds >= had) return;
            z.Set(KeyBest, seconds);
            z.Set(KeyBestName, pilot ?? "");
            z.Set(KeyBestSled, sled ?? "");
            z.Set(KeySplits, splits ?? "");
        }

        /// <summary>
        /// Clears the record and the top list. The race counters and the lap count stay.
        /// </summary>
        void RPC_Reset(long sender)
        {
            if (!m_nview.IsOwner()) return;
            var z = m_nview.GetZDO();
            z.Set(KeyBest, 0f);
            z.Set(KeyBestName, "");
            z.Set(KeyBestSled, "");
            z.Set(KeySplits, "");
            z.Set(KeyTop, "");
        }

        void RPC_Name(long sender, string name)
        {
            // The name is cleaned again on the owner's side, whatever the caller sent.
            if (m_nview.IsOwner()) m_nview.GetZDO().Set(KeyTrack, RaceDirectory.Clean(name));
        }

        /// <summary>
        /// Stored as "seconds|pilot|sled" entries joined by ';'. Safe swaps separators in names for
        /// spaces, so a name cannot split an entry.
        /// </summary>
        public static string Join(IEnumerable<Result> list) =>
            string.Join(";", list.Select(r => F(r.Seconds) + "|" + Safe(r.Pilot) + "|" + Safe(r.Sled)));

        /// <summary>
        /// Entries with fewer than three fields, an unreadable time or a time of 0 or less are
        /// skipped. Empty text gives one empty part, which is skipped, so the result is an empty
        /// list.
        /// </summary>
        public static List<Result> Results(string text)
        {
            var list = new List<Result>();
            foreach (var part in (text ?? "").Split(';'))
            {
                var f = part.Split('|');
                if (f.Length >= 3 && float.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var s) && s > 0)
                    list.Add(new Result { Seconds = s, Pilot = f[1], Sled = f[2] });
            }
            return list;
        }

        /// <summary>
        /// Unreadable parts become -1, and every negative value is then dropped, so an empty string
        /// gives an empty array.
        /// </summary>
        public static float[] ParseSplits(string text) =>
            (text ?? "").Split(',')
                .Select(t => float.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : -1)
                .Where(v => v >= 0).ToArray();

        /// <summary>
        /// Uses the invariant culture so the stored text parses back the same on every locale.
        /// Values are rounded to two places, so 61.236 is stored as 61.24.
        /// </summary>
        static string F(float v) => v.ToString("0.00", CultureInfo.InvariantCulture);
        static string Safe(string s) => (s ?? "").Replace("|", " ").Replace(";", " ").Replace("\t", " ").Replace("\n", " ");

        // The text being edited is the track name.
        public string GetText() => Track;

        // Cleaned before it is sent.
        public void SetText(string text) { OwnerRpc.Claim(m_nview); if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("SG_Name", RaceDirectory.Clean(text)); }

        /// <summary>
        /// An empty name shows the localized text for an unnamed track.
        /// </summary>
        public static string TrackLabel(string track) =>
            track.Length > 0 ? "<color=orange>" + track + "</color>" : Lang.T("sledrun_track_unnamed");

        // ---- piece interaction ------------------------------------

        public string GetHoverName() => m_piece ? Localization.instance.Localize(m_piece.m_name) : "";

        public string GetHoverText()
        {
            string text = GetHoverName() + "\n" + Lang.T("sledrun_track", TrackLabel(Track));
            if (m_role == Role.Start)
            {
                text += "\n<color=#888888>$sledrun_gate_start_hint</color>" + RaceHover();
            }
            else if (m_role == Role.Checkpoint)
            {
                text += "\n<color=#888888>$sledrun_gate_checkpoint_hint</color>";
            }
            else if (Best > 0)
            {
                var sled = m_nview.GetZDO().GetString(KeyBestSled, "");
                // The record time is formatted with the current culture here, unlike the stored
                // text. The sled is kept without '$' and turned into a localization token only for
                // display.
                text += "\n" + Lang.T("sledrun_gate_record", Best.ToString("0.00"), BestName + (sled.Length > 0 ? " · " + Localization.instance.Localize("$" + sled) : ""));
            }
            else text += "\n<color=#888888>$sledrun_gate_none</color>";
            if (PrivateArea.CheckAccess(transform.position, 0, false, false))
                text += "\n[<color=yellow><b>$KEY_Use</b></color>] $sledrun_gate_name";
            // The reset hint shows under the same conditions that Interact checks before it allows
            // a reset.
            if (m_role == Role.Finish && Best > 0 && m_piece != null && m_piece.IsCreator())
            {
                string reset = ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive() ? "$KEY_AltKeys + $KEY_Use" : "$KEY_AltPlace + $KEY_Use";
                text += "\n[<color=yellow><b>" + reset + "</b></color>] $sledrun_gate_reset";
            }
            return Localization.instance.Localize(text);
        }

        // plain use names the gate; alt starts a race at a start, and lets the builder clear
        // a finish's record
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // A held use does nothing. Alt-use at a start gate starts a race without an area
            // access check.
            if (hold) return false;
            if (alt && m_role == Role.Start) { StartRace(); return true; }
            if (alt)
            {
                // Only the piece's creator can clear a finish, and only when a record exists.
                if (m_role != Role.Finish || m_piece == null || !m_piece.IsCreator() || Best <= 0) return false;
                OwnerRpc.Claim(m_nview);
                m_nview.InvokeRPC(ZNetView.Everybody, "SG_Reset");
                return true;
            }
            // Returning true when access is denied still counts the use as handled.
            if (!PrivateArea.CheckAccess(transform.position))
                return true;
            // The name is limited to 32 characters. The typed text comes back through SetText.
            TextInput.instance?.RequestText(this, "$sledrun_gate_name", 32);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
        public float GetHoverOffset() => 0f;

        // ---- racing ------------------------------------------------

        public int Laps =>
            m_nview != null && m_nview.IsValid() ? Mathf.Clamp(m_nview.GetZDO().GetInt(KeyLaps, 1), 1, MaxLaps) : 1;

        void RegisterRace()
        {
            m_nview.Register("SG_StartRace", new System.Action<long>(RPC_StartRace));
            m_nview.Register<string, int, float>("SG_Placed", new System.Action<long, string, int, float>(RPC_Placed));
            m_nview.Register<int>("SG_Laps", new System.Action<long, int>(RPC_Laps));
        }

        // Network time in ticks; ZDOs carry long and float, not DateTime.
        static long Ticks => ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0;
        /// <summary>
        /// The go time in network ticks; 0 means no race has been started on this gate.
        /// </summary>
        public long Go => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(KeyGo, 0) : 0;
        public long RaceId => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(KeyRace, 0) : 0;
        /// <summary>
        /// Gives the seconds until the go, negative after it. For example, 50,000,000 ticks ahead
        /// is 5 seconds. When no race was ever started it is negative infinity, so Barred and
        /// InRace are both false.
        /// </summary>
        public float UntilGo => Go != 0 ? (float)((Go - Ticks) / (double)System.TimeSpan.TicksPerSecond) : float.NegativeInfinity;
        public bool Barred => m_role == Role.Start && UntilGo > 0;

        // A race is on from the go until Late seconds after it.
        public bool InRace(out long race, out long go)
        {
            race = RaceId; go = Go;
            // The seconds since the go; the race counts from 0 to Late inclusive.
            float ago = -UntilGo;
            return race != 0 && ago >= 0 && ago <= Late;
        }

        public void StartRace()
        {
            if (m_nview == null || !m_nview.IsValid()) return;
            // The local check avoids sending a request while a countdown runs. The owner checks
            // again when the request arrives.
            if (Barred) { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$sledrace_already"); return; }
            OwnerRpc.Claim(m_nview);
            m_nview.InvokeRPC("SG_StartRace");
        }

        void RPC_StartRace(long sender)
        {
            if (!m_nview.IsOwner() || Barred) return;
            var z = m_nview.GetZDO();
            // Sets the go 20 seconds after now. The race id goes up by one, so the finishing order
            // in Placed starts over.
            z.Set(KeyGo, Ticks + (long)((LineUp + Countdown) * System.TimeSpan.TicksPerSecond));
            z.Set(KeyRace, z.GetLong(KeyRace, 0) + 1);
        }

        void RPC_Laps(long sender, int laps)
        {
            // The owner clamps the value, so SetLaps can pass any number.
            if (m_nview.IsOwner()) m_nview.GetZDO().Set(KeyLaps, Mathf.Clamp(laps, 1, MaxLaps));
        }

        // N on a hovered start gate steps the lap count round.
        void LapKey()
        {
            // Called every frame from Update. The key is ignored while text input, the console or
            // chat has focus.
            var player = Player.m_localPlayer;
            if (m_role != Role.Start || player == null) return;
            bool pressed = ZInput.GetKeyDown(KeyCode.N, true);
            if (!pressed || TextInput.IsVisible() || Console.IsVisible() || Chat.instance != null && Chat.instance.HasFocus()) return;
            var hover = player.GetHoverObject();
            if (hover == null || hover.GetComponentInParent<SledGate>() != this) return;
            if (!PrivateArea.CheckAccess(transform.position)) return;
            // Steps the lap count round from 1 to 20: 7 becomes 8, and 20 % 20 + 1 wraps back to
            // 1.
            SetLaps(Laps % MaxLaps + 1);
        }

        public void SetLaps(int laps)
        {
            if (m_nview == null || !m_nview.IsValid()) return;
            OwnerRpc.Claim(m_nview);
            m_nview.InvokeRPC("SG_Laps", laps);
        }

        string LapHover() => "\n[<color=yellow><b>N</b></color>] " + (Laps > 1 ? Lang.T("sledrace_laps", Laps) : Lang.T("sledrace_laps_one"));

        string RaceHover()
        {
            string key = ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive() ? "$KEY_AltKeys + $KEY_Use" : "$KEY_AltPlace + $KEY_Use";
            // While barred, the hint shows whole seconds rounded up, so 4.2 seconds left reads as
            // 5.
            if (Barred) return LapHover() + "\n<color=orange>" + Lang.T("sledrace_lining_up", Mathf.CeilToInt(UntilGo)) + "</color>";
            return LapHover() + "\n[<color=yellow><b>" + key + "</b></color>] $sledrace_start";
        }

        // The bar: a beam across a start gate with a red band on it. It is down while the
        // countdown runs and raised otherwise.
        float m_barLift;              // 0 down across the line, 1 raised
        /// <summary>
        /// Each whole countdown second is announced only once.
        /// </summary>
        int m_shown = -1;             // the countdown second last announced
        const float BarLow = 0.85f;   // height of the bar when down
        const float BarRise = 1.3f;   // how far it rises

        GameObject m_bar;
        BoxCollider m_barCollider;

        /// <summary>
        /// Only start gates build a bar. The bar's pivot sits at the left end, half a gate-width
        /// across, and 0.6 in front of the line.
        /// </summary>
        void Start()
        {
            if (m_role != Role.Start || m_nview == null || m_nview.GetZDO() == null) return;
            float half = m_half - 0.3f;
            var bar = new GameObject("race_bar");
            bar.transform.SetParent(transform, false);
            bar.transform.localPosition = new Vector3(-half, BarLow, m_lineZ - 0.6f);
            var beam = new Visual.MeshBuilder();
            Visual.MeshKit.Box(beam, new Vector3(half, 0f, 0f), new Vector3(half * 2f, 0.16f, 0.16f), Quaternion.identity, 1.5f);
            var band = new Visual.MeshBuilder();
            // Red blocks 0.4 wide every 0.8 along the beam. They are 0.17 thick against the beam's
            // 0.16, so they show on its surface.
            for (float cx = 0.4f; cx < half * 2f; cx += 0.8f) Visual.MeshKit.Box(band, new Vector3(cx, 0f, 0f), new Vector3(0.4f, 0.17f, 0.17f), Quaternion.identity, 1.5f);
            Visual.MeshKit.Part(bar.transform, "bar", beam.ToMesh("sledrace_bar"), Visual.Mats.Moving(TrackMats.Pad(6)), true);
            Visual.MeshKit.Part(bar.transform, "stripes", band.ToMesh("sledrace_bar_stripes"), BarRed(), true);
            // a band reaching below the beam, so a sled meets it before the beam
            m_barCollider = bar.AddComponent<BoxCollider>();
            // The collider is 1.5 tall and centred 0.15 below the beam, so it spans from 0.9 below
            // to 0.6 above the bar. With the bar down at 0.85, it reaches to about -0.05, near the
            // gate's base.
            m_barCollider.center = new Vector3(half, -0.15f, 0f);
            m_barCollider.size = new Vector3(half * 2f, 1.5f, 0.3f);
            bar.AddComponent<GateBar>();
            bar.layer = gameObject.layer;
            // Each child mesh takes the gate's layer too, so it behaves like the gate in collision
            // and raycast layer checks.
            foreach (var child in bar.GetComponentsInChildren<Transform>()) child.gameObject.layer = gameObject.layer;
            m_bar = bar;
            // The bar starts at its current state, so a bar loaded mid-countdown is already down
            // instead of sliding into place.
            m_barLift = Barred ? 0 : 1;
            PlaceBar();
            m_barCollider.enabled = Barred;
        }

        static Material s_barRed;
        /// <summary>
        /// The material is cached and rebuilt when the wood material is missing or its shader has
        /// changed.
        /// </summary>
        static Material BarRed()
        {
            if (s_barRed != null && Visual.Mats.Wood != null && s_barRed.shader == Visual.Mats.Wood.shader) return s_barRed;
            Visual.Mats.Init();
            s_barRed = new Material(Visual.Mats.Moving(Visual.Mats.Wood))
            {
                name = "Sled_BarRed",
                color = new Color(0.85f, 0.16f, 0.12f, 1f),
                hideFlags = HideFlags.DontUnloadUnusedAsset,
            };
            return s_barRed;
        }

        void Update()
        {
            if (m_nview != null && m_nview.IsValid()) LapKey();
            if (m_bar == null) return;
            bool down = Barred;
            // The collider follows Barred at once, even while the bar is still moving. A full drop
            // takes 1.2 seconds and a full rise 0.45 seconds.
            m_barCollider.enabled = down;
            m_barLift = Mathf.MoveTowards(m_barLift, down ? 0 : 1, Time.deltaTime / (down ? 1.2f : 0.45f));
            PlaceBar();
            Announce();
        }

        /// <summary>
        /// Returns -1 when the gate has no bar.
        /// </summary>
        internal float BarHeight => m_bar != null ? m_bar.transform.localPosition.y : -1f; // the bar's own position

        void PlaceBar()
        {
            var p = m_bar.transform.localPosition;
            // Eases the movement between 0.85 when down and 0.85 + 1.3 = 2.15 when raised.
            p.y = BarLow + BarRise * Mathf.SmoothStep(0, 1, m_barLift);
            m_bar.transform.localPosition = p;
        }

        void Announce()
        {
            var player = Player.m_localPlayer;
            // Only players within 40 of the gate hear the countdown.
            if (player == null || Go == 0 || Vector3.Distance(player.transform.position, transform.position) > 40f) return;
            float until = UntilGo;
            int second = Mathf.CeilToInt(until);
            // Messages stop 1.5 seconds after the go, and the same second is never shown twice.
            if (second == m_shown || until < -1.5f) return;
            m_shown = second;
            string text = null;
            // Rounding up makes second 0 cover the first second after the go, which shows "go".
            // From 1 to 5 a large number shows. Above 5, every fifth second and 20 show a
            // lining-up message, so a fresh start at 20 is announced at once.
            if (until <= 0) text = second == 0 ? "$sledrace_go" : null;
            else if (second <= Countdown) text = "<size=150%>" + second + "</size>";
            else if (second % 5 == 0 || second == Mathf.CeilToInt(Late)) text = Lang.T("sledrace_lining_up", second);
            if (text != null) MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, Localization.instance.Localize(text), 0, null, false, true);
        }

        // Finishes per run, not per pilot: a pilot who drove the lap twice is two finishes
        void Placed(long race, float seconds, string pilot)
        {
            var z = m_nview.GetZDO();
            // The count starts over when the race differs from the last one seen. Two finishes in
            // race 3 are places 1 and 2, and the first finish in race 4 is place 1.
            int done = z.GetLong(KeyRaceSeen, 0) == race ? z.GetInt(KeyRacePlace, 0) + 1 : 1;
            z.Set(KeyRaceSeen, race);
            z.Set(KeyRacePlace, done);
            // The place is sent to everybody, but each peer shows it only to a player within 150
            // of the gate.
            m_nview.InvokeRPC(ZNetView.Everybody, "SG_Placed", pilot ?? "?", done, seconds);
        }

        internal int Places => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(KeyRacePlace, 0) : 0;

        void RPC_Placed(long sender, string pilot, int place, float seconds)
        {
            var player = Player.m_localPlayer;
            if (player == null || Vector3.Distance(player.transform.position, transform.position) > 150f) return;
            player.Message(MessageHud.MessageType.TopLeft, Lang.T("sledrace_placed", place, pilot, Sled.Clock(seconds)));
        }
    }

    // Marks the beam across a start gate.
    public class GateBar : MonoBehaviour
    {

    }

    // A surface that does something to the sled over it: boosts, slows, launches or catches.
    // The kind is set per piece.
    public class SledPad : MonoBehaviour, Hoverable
    {
        public Kind m_kind = Kind.Boost;
        /// <summary>
        /// Holds the pads that have a ZDO; Awake adds them and OnDestroy removes them.
        /// </summary>
        public static readonly List<SledPad> All = new List<SledPad>();

        public enum Kind { Boost, StrongBoost, Slow, Jump, Bounce, BigBounce, Landing, Slush }

        /// <summary>
        /// A slow pad lasts 1.6 and every other kind 2. Push is 0 for the kinds that only lift or
        /// catch, and negative for Slow.
        /// </summary>
        public static float Seconds(Kind k) => k == Kind.Slow ? 1.6f : 2f;
        public static float Push(Kind k) => k == Kind.Boost ? 7f : k == Kind.StrongBoost ? 13f : k == Kind.Slow ? -8f : 0f;

        /// <summary>
        /// Jump and every kind that is not a bounce use JumpLift.
        /// </summary>
        public static float Lift(Kind k) => k == Kind.BigBounce ? 22f : k == Kind.Bounce ? 15.5f : JumpLift;

        /// <summary>
        /// A pad reaches from its origin forward along local z, and is centred across local x.
        /// </summary>
        public static float Half(Kind k) => k == Kind.Landing || k == Kind.Slush ? 1.8f : 0.75f;
        public static float Length(Kind k) => k == Kind.Landing || k == Kind.Slush ? 6 : 2.4f;

        public const float JumpLift = 6.5f;
        public const float SlushBrake = 9f;
        public const float SlushFloor = 2.5f;

        // whether a landing pad lies under a point
        public static bool Catches(Vector3 world)
        {
            foreach (var f in All)
            {
                if (f == null || f.m_kind != Kind.Landing) continue;
                // The 64 is a squared 8, used as a cheap distance filter. The landing area
                // stretches to z 6.5 and x 2.3, which lies inside 7 of the origin, so the filter
                // never drops a real hit.
                if ((f.transform.position - world).sqrMagnitude > 64f) continue;
                var l = f.transform.InverseTransformPoint(world);
                // A landing pad's footprint plus 0.5 all round: |x| < 2.3, z from -0.5 to 6.5, y
                // from -1 to 3.
                if (Mathf.Abs(l.x) < Half(Kind.Landing) + 0.5f && l.z > -0.5f && l.z < Length(Kind.Landing) + 0.5f && l.y > -1f && l.y < 3f) return true;
            }
            return false;
        }

        void Awake() { var z = GetComponent<ZNetView>(); if (z != null && z.GetZDO() != null) All.Add(this); }

        System.Collections.IEnumerator Start()
        {
            var z = GetComponent<ZNetView>();
            if (z == null || z.GetZDO() == null) yield break;
            // After half a second the pad looks for a plate under it and, if one is found, applies
            // KitConform to itself.
            yield return new WaitForSeconds(0.5f);
            var plate = Track.Kit.KitConform.PlateUnder(transform);
            if (plate != null) Track.Kit.KitConform.Apply(gameObject, plate);
        }

        void OnDestroy()
        {
            All.Remove(this);
            // each conformed piece carries its own mesh copies, children included
            foreach (var mf in GetComponentsInChildren<MeshFilter>(true))
                if (mf.sharedMesh != null && mf.sharedMesh.name.EndsWith("_bent")) UnityEngine.Object.Destroy(mf.sharedMesh);
        }

        public bool Under(Vector3 world)
        {
            var local = transform.InverseTransformPoint(world);
            // Uses the pad's own kind and narrower margins than Catches: 0.15 across, 0.2 along,
            // and y from -0.6 to 1.2.
            return Mathf.Abs(local.x) < Half(m_kind) + 0.15f && local.z > -0.2f && local.z < Length(m_kind) + 0.2f && local.y > -0.6f && local.y < 1.2f;
        }

        // the hover shows the piece's name
        public string GetHoverName() { var p = GetComponent<Piece>(); return p == null ? "" : Localization.instance.Localize(p.m_name); }
        public string GetHoverText() => GetHoverName();
        public float GetHoverOffset() => 0f;
    }
}
