using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Sledding.Track
{
    // One clock both ends agree on. Every finish time a player sees was measured on someone else's
    // machine, so the stopwatch and the recording have to both run on the server's timeline or a
    // lap delta is not what it looks like. The offset to the server's time only ever moves a
    // little per frame, unless it is more than a second off, because a clock that jumps is
    // visible in the run itself.
    internal static class NetClock
    {
        static double s_offset;
        static bool s_set;
        static int s_frame = -1;

        public static double Seconds
        {
            get
            {
                // Without a ZNet, local time is used as is.
                if (ZNet.instance == null) return Time.timeAsDouble;
                // The offset is updated at most once per frame, so every read within a frame gives
                // the same time.
                if (s_frame != Time.frameCount)
                {
                    s_frame = Time.frameCount;
                    // The measured offset is the server's time minus the local time.
                    var measured = ZNet.instance.GetTimeSeconds() - Time.timeAsDouble;
                    // On the first read, or when the offset is more than a second off, it jumps
                    // straight to the measured value.
                    if (!s_set || Math.Abs(measured - s_offset) > 1.0)
                        s_offset = measured;
                    else
                        s_offset += (measured - s_offset) * Mathf.Clamp01(Time.deltaTime * 0.5f);
                    s_set = true;
                }
                return Time.timeAsDouble + s_offset;
            }
        }
    }

    // Ownership moves between clients during a run (vehicles change hands, joiners race), so a
    // piece that nobody owns is claimed before it is written to.
    internal static class OwnerRpc
    {
        public static void Claim(ZNetView nv)
        {
            // An owned piece is left alone; only a piece with no owner is claimed.
            if (nv != null && nv.IsValid() && !nv.GetZDO().HasOwner()) nv.ClaimOwnership();
        }
    }

    /// <summary>
    /// Asks the SERVER questions about a whole track rather than about the piece in front of you. A
    /// client only has pieces within hearing distance, so a registry map or a scoreboard it builds
    /// alone is whatever happens to be nearby: the point of finding a race is that it is the whole
    /// track, and that it is the same for everyone.
    /// </summary>
    public static class RaceDirectory
    {
        const string AskRpc = "Sledding_RaceAsk";
        const string AnswerRpc = "Sledding_RaceAnswer";

        /// <summary>
        /// The callbacks waiting for an answer, keyed by request id.
        /// </summary>
        static readonly Dictionary<int, Action<string>> s_pending = new();
        static int s_next;
        static HashSet<int> s_hashes;

        // The gates as the server finds them, rescanned no more than every few seconds: scanning
        // ZDOs is cheap but not free when ten finish posts all ask at once.
        static float s_scanned = -100f;
        static readonly List<ZDO> s_found = new();

        // Every prefab a check-in pad or its finish can be, classic and studio alike.
        static readonly string[] CheckpointPrefabs =
        {
            "sledrun_checkpoint", "sledrun_triple_checkpoint", "sledkit_gate_checkpoint" };
        static readonly string[] FinishPrefabs =
        {
            "sledrun_finish", "sledrun_triple_finish", "sledkit_gate_finish" };
        static readonly string[] ExitPrefabs = { "sledrun_portal_out", "sledkit_portal_out" };

        public enum Ask { Checkpoints, Board, Exit }

        // Registered on every ZNet.Awake rather than once: the RPCs belong to a connection, and the
        // registry belongs to whatever World just loaded, so a join or a 'start' has to start clean.
        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static class Register
        {
            private static void Postfix()
            {
                // Answers meant for the old connection can never arrive, so their callbacks are
                // dropped.
                s_pending.Clear();
                s_found.Clear();
                s_scanned = -100f;
                ZRoutedRpc.instance?.Register<int, int, string>(AskRpc, RPC_Ask);
                ZRoutedRpc.instance?.Register<int, string>(AnswerRpc, RPC_Answer);
            }
        }

        public static void Request(Ask what, string track, Action<string> answer)
        {
            if (ZRoutedRpc.instance == null || ZNet.instance == null) return;
            // Ids start at 1 and only go up, so the smallest key is the oldest request.
            int id = ++s_next;
            s_pending[id] = answer;
            // A query nobody ever answers must not be remembered forever, including across a
            // disconnect: the map and the scoreboard reissue while their UI stays up, so the old
            // ones are genuinely dead rather than merely slow to arrive.
            if (s_pending.Count > 64) s_pending.Remove(s_pending.Keys.Min());
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), AskRpc,
                id, (int)what, Clean(track));
        }

        static void RPC_Answer(long sender, int id, string text)
        {
            // An unknown or evicted id is ignored. The id is removed before the call, so a
            // callback that throws is never called again.
            if (!s_pending.TryGetValue(id, out var cb)) return;
            s_pending.Remove(id);
            try { cb(text ?? ""); }
            catch (Exception e) { SleddingPlugin.Log.LogWarning("A race answer could not be used: " + e.Message); }
        }

        public static string Clean(string name)
        {
            name = (name ?? "").Trim();
            // Both ends clean the name the same way, so names compare equal. "  Ridge  " becomes
            // "Ridge", and anything past 32 characters is cut off.
            return name.Length > 32 ? name.Substring(0, 32) : name;
        }

        /// <summary>
        /// This matches the prefab hash stored in a ZDO, and it is the same on every machine.
        /// </summary>
        static int Hash(string prefab) => prefab.GetStableHashCode();

        static List<ZDO> Pieces(bool fresh)
        {
            if (s_hashes == null) s_hashes = new HashSet<int>(
                CheckpointPrefabs.Concat(FinishPrefabs).Concat(ExitPrefabs).Select(Hash));
            // Real time is used, so the 3 second cache does not depend on the game's time scale.
            if (!fresh && Time.realtimeSinceStartup - s_scanned < 3f) return s_found;
            s_scanned = Time.realtimeSinceStartup;
            s_found.Clear();
            var zm = ZDOMan.instance;
            if (zm == null) return s_found;
            // This walks every ZDO the server holds, not only the ones near a player.
            foreach (var zdo in zm.m_objectsByID.Values)
                if (zdo != null && s_hashes.Contains(zdo.GetPrefab())) s_found.Add(zdo);
            return s_found;
        }

        static void RPC_Ask(long sender, int id, int what, string track)
        {
            // Only the server answers; on a client an ask is ignored.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            string text;
            try
            {
                // The map and the scoreboard reissue every half second while their UIs are up, so
                // a scan a few seconds old is answered from; an ask that finds nothing at all is
                // scanned again now, because a gate that has only just been built must not be
                // reported as absent.
                text = AnswerFor((Ask)what, Clean(track), false);
                // The rescan only happens when the answer is empty and the cache is older than 1.5
                // s.
                if (text.Length == 0 && Time.realtimeSinceStartup - s_scanned > 1.5f)
                    text = AnswerFor((Ask)what, Clean(track), true);
            }
            catch (Exception e) { SleddingPlugin.Log.LogWarning("Could not look up the track: " + e.Message); text = ""; }
            // A reply always goes back, empty on failure, so the asker's callback still runs.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, AnswerRpc, id, text);
        }

        static string AnswerFor(Ask what, string track, bool fresh)
        {
            var all = Pieces(fresh);
            switch (what)
            {
                case Ask.Checkpoints:
                {
                    var hashes = new HashSet<int>(CheckpointPrefabs.Select(Hash));
                    // A comma-separated list of "user:id" pairs. An empty track name only matches
                    // gates with no name.
                    return string.Join(",", all.Where(z => z.IsValid() && hashes.Contains(z.GetPrefab()) &&
                        Clean(z.GetString(SledGate.KeyTrack, "")) == track).Select(z => Id(z.m_uid)));
                }
                case Ask.Exit:
                {
                    // The odd one out is an EXIT portal rather than a gate, so the answer comes
                    // back as a position rather than a list of ZDO ids.
                    if (track.Length == 0) return "";
                    var exits = new HashSet<int>(ExitPrefabs.Select(Hash));
                    var z = all.FirstOrDefault(o => o.IsValid() && exits.Contains(o.GetPrefab()) &&
                        Clean(o.GetString(SledGate.KeyTrack, "")) == track);
                    if (z == null) return "";
                    var p = z.GetPosition();
                    // The format is "x;y;z;yaw;user:id", for example "12.5;30;-4.25;90;123:45".
                    return F(p.x) + ";" + F(p.y) + ";" + F(p.z) + ";" + F(z.GetRotation().eulerAngles.y) + ";" + Id(z.m_uid);
                }
                default:
                {
                    var finish = new HashSet<int>(FinishPrefabs.Select(Hash));
                    // Every finish post's results, gathered per track name; one row per track with
                    // its ten fastest.
                    var byTrack = new Dictionary<string, List<SledGate.Result>>();
                    foreach (var zdo in all)
                    {
                        if (!zdo.IsValid() || !finish.Contains(zdo.GetPrefab())) continue;
                        var t = Clean(zdo.GetString(SledGate.KeyTrack, ""));
                        // An empty track name asks for every track.
                        if (track.Length > 0 && t != track) continue;
                        if (!byTrack.TryGetValue(t, out var list))
                            byTrack[t] = list = new List<SledGate.Result>();
                        list.AddRange(SledGate.Results(zdo.GetString(SledGate.KeyTop, "")));
                    }
                    var rows = new List<string>();
                    foreach (var kv in byTrack.OrderBy(e => e.Key, StringComparer.OrdinalIgnoreCase))
                        rows.Add(kv.Key.Replace("\t", " ") + "\t" +
                            SledGate.Join(kv.Value.OrderBy(r => r.Seconds).Take(SledGate.TopCount)));
                    return string.Join("\n", rows);
                }
            }
        }

        public static string Id(ZDOID id) =>
            id.UserID.ToString(CultureInfo.InvariantCulture) + ":" + id.ID.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// At most three decimals, with '.' as the separator whatever the locale.
        /// </summary>
        static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        public static bool ParseExit(string text, out Vector3 pos, out float yaw, out string id)
        {
            pos = Vector3.zero; yaw = 0f; id = "";
            var part = (text ?? "").Split(';');
            // Fewer than five fields is a failed parse; the outputs keep their zero values.
            if (part.Length < 5) return false;
            var ci = CultureInfo.InvariantCulture;
            if (!float.TryParse(part[0], NumberStyles.Float, ci, out pos.x) ||
                !float.TryParse(part[1], NumberStyles.Float, ci, out pos.y) ||
                !float.TryParse(part[2], NumberStyles.Float, ci, out pos.z) ||
                !float.TryParse(part[3], NumberStyles.Float, ci, out yaw)) return false;
            id = part[4];
            return true;
        }
    }
}
