using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Sledding.Core;
using Sledding.Gameplay;
using Sledding.Track;
using Sledding.Track.Kit;
using UnityEngine;

namespace Sledding.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        /// <summary>
        /// The serpentine run: two straights with the start gate, a drop, a
        /// chain of left and right corners with straights between them, a
        /// climb and a closing straight. Every corner gets a wall and a lip on
        /// its outside, the seventeenth plate a checkpoint, the last straight
        /// the finish gate and a board, then four plates of straw to stop on.
        /// Two sleds are parked at the start.
        /// </summary>
        IEnumerator PlaySerpentine(Player p, Vector3 c)
        {
            Vector3 at = c + new Vector3(60f, 0f, -205f);
            at.y = GroundTop(c, new Rect(35f, -210f, 50f, 110f)) + 16f;
            KitPiece t = Kit("sledkit_straight", at, 0f, true);
            var lineUp = t;
            var all = new List<KitPiece> { t };
            t = Next(t, "straight");
            all.Add(t);
            KitGate b = KitGateAt("sledkit_gate_start", t);
            Name(b.gameObject, "Serpentine");
            KitPiece checkAt = null;
            foreach (string id in new[] {
                "down10",
                "straight", "left22", "left22", "straight",
                "right22", "right22", "right22", "right22",
                "straight",
                "left22", "left22", "left22", "left22",
                "straight", "straight",
                "right22", "right22",
                "up10", "straight" })
            {
                t = Next(t, id);
                all.Add(t);
                // The count includes both opening straights, so seventeen falls on the fifteenth
                // id, the first straight after the left corners. If an edit leaves no straight at
                // that count, no checkpoint is placed.
                if (id == "straight" && all.Count == 17)
                    checkAt = t;
            }
            foreach (KitPiece k in all)
                yield return StartCoroutine(Banks(new[] { k }));
            foreach (KitPiece k in all.Where(k => k != null && k.Shape.Turn != 0))
            {
                // The wall and lip take the opposite sign of the piece's turn.
                int sign = k.Shape.Turn > 0 ? -1 : 1;
                Part(k, sign, "sledkit_wall_75");
                Part(k, sign, "sledkit_lip");
            }
            if (checkAt != null)
                Name(KitGateAt("sledkit_gate_checkpoint", checkAt).gameObject,
                    "Serpentine");
            t = Next(t, "straight");
            yield return StartCoroutine(Banks(new[] { t }));
            Name(KitGateAt("sledkit_gate_finish", t).gameObject, "Serpentine");
            BoardBeside(t, +1, "Serpentine");
            for (int i = 0; i < 4; i++)
            {
                t = NextPiece(t, "sledkit_straw");
                yield return StartCoroutine(Banks(new[] { t }));
            }
            ParkOn(lineUp, new[] { "bob", "silver" });
            // Twenty ids after two opening straights make 22 plates. The finish straight and four
            // straw plates bring the total to 27.
            _report.Add($"play serpentine: {all.Count + 5} plates, start at {at:0}");
        }

        /// <summary>
        /// The grand tour, south from where its map pin stands: two straights with the start
        /// gate, a gentle drop through swings both ways with a wall and a lip round every
        /// outside, a checkpoint, a boost pad, the finish gate and a board, then four plates
        /// of straw. In play it is left standing with two sleds parked at the start; otherwise
        /// a bob rides it down to the straw.
        /// </summary>
        IEnumerator KitGrand(Player p, Vector3 c)
        {
            TrackBed.Suppress = true;
            p.m_noPlacementCost = true;
            Vector3 at = c + new Vector3(10f, 0f, -95f);
            at.y = GroundTop(c, new Rect(-5f, -215f, 30f, 125f)) + 18f;
            KitPiece t = Kit("sledkit_straight", at, 180f, true);
            var lineUp = t;
            var all = new List<KitPiece> { t };
            var line = new List<Way>();
            AddLine(line, t, 0f);
            t = Next(t, "straight");
            all.Add(t);
            AddLine(line, t, 0f);
            var gates = new List<KitGate> { KitGateAt("sledkit_gate_start", t) };
            KitPiece checkAt = null, boostAt = null;
            foreach (string id in new[] {
                "down10", "straight", "left22", "left22", "straight",
                "right22", "right22", "right22", "right22", "straight",
                "left22", "left22", "straight", "straight", "straight", "straight",
                "right22", "right22", "left22", "left22", "straight", "up10" })
            {
                t = Next(t, id);
                if (t == null)
                    break;
                all.Add(t);
                AddLine(line, t, 0f);
                // The first and third of the four straights after the swings.
                if (all.Count == 15) checkAt = t;
                if (all.Count == 17) boostAt = t;
            }
            foreach (KitPiece k in all)
                yield return StartCoroutine(Banks(new[] { k }));
            foreach (KitPiece k in all.Where(k => k.Shape.Turn != 0))
            {
                int sign = k.Shape.Turn > 0 ? -1 : 1;
                Part(k, sign, "sledkit_wall_75");
                Part(k, sign, "sledkit_lip");
            }
            if (checkAt != null) gates.Add(KitGateAt("sledkit_gate_checkpoint", checkAt));
            if (boostAt != null) Pad("sledpad_boost", boostAt, 0.4f);
            t = Next(t, "straight");
            AddLine(line, t, 0f);
            yield return StartCoroutine(Banks(new[] { t }));
            gates.Add(KitGateAt("sledkit_gate_finish", t));
            BoardBeside(t, +1, "Grand Tour");
            foreach (var g in gates)
                Name(g.gameObject, "Grand Tour");
            for (int i = 0; i < 4; i++)
            {
                t = NextPiece(t, "sledkit_straw");
                AddLine(line, t, 0f, true);
                yield return StartCoroutine(Banks(new[] { t }));
            }
            yield return new WaitForSeconds(1f);
            _report.Add($"kit grand: {all.Count + 5} plates, start at {at:0}");
            if (_play)
            {
                ParkOn(lineUp, new[] { "bob", "great" });
                TrackBed.Suppress = false;
                yield break;
            }
            var bob = Spawn("bob", line[4].P + Vector3.up * 0.3f, Yaw(line[4].F));
            yield return StartCoroutine(Board(p, bob));
            RideResult r = default;
            yield return StartCoroutine(RideLine(p, bob, line, _ => 0f, 60f, x => r = x, trace: "kit grand"));
            float straw = line.FindIndex(w => w.Straw) * 0.25f;
            float secs = bob != null ? bob.LastRunSeconds : 0f;
            _report.Add($"kit grand: bob rode {r.End:0} m (straw from {straw:0}), top {r.Top * 3.6f:0} km/h, timed {secs:0.00} s, seated {r.Seated}, whole {r.Whole}");
            Check(r.Seated && r.Whole && r.End >= straw - 6f && secs > 2f,
                $"kit grand: a bob rides the grand tour through its gates down to the straw ({r.Top * 3.6f:0} km/h, {secs:0.00} s)");
            yield return StartCoroutine(StandUp(p));
            Kill(bob);
            ClearRun();
            TrackBed.Suppress = false;
        }

        /// <summary>
        /// Two lanes running the same course side by side. A two-lane start
        /// block is placed and its rows are extended piece by piece: a drop,
        /// four straights, two lefts, two rights, a straight, a climb and a
        /// straight. Boost pads, jump pads and poles go on the early rows, lips
        /// on the outside of the corners, then a finish row with a divider,
        /// the finish gate, a board and four rows of straw. A sled is parked
        /// on each lane of the start.
        /// </summary>
        IEnumerator PlayDuel(Player p, Vector3 c)
        {
            Vector3 at = c + new Vector3(-25f, 0f, -215f);
            at.y = GroundTop(c, new Rect(-40f, -220f, 30f, 95f)) + 11f;
            p.PlacePiece(ZNetScene.instance.GetPrefab("sledkit_startblock_2")
                .GetComponent<Piece>(), at, Quaternion.identity, false, false);
            // The half-second wait comes before the block's pieces are looked up in
            // KitPiece.Built.
            yield return new WaitForSeconds(0.5f);
            // 150 is a squared distance, about 12.2 m around the block.
            var mine = Sledding.Track.Kit.KitPiece.Built.Where(k => k != null
                && (k.transform.position - at).sqrMagnitude < 150f).ToList();
            foreach (var k in mine)
                _built.Add(k.gameObject);
            foreach (var g in FindObjectsByType<KitGate>(FindObjectsSortMode.None))
                if ((g.transform.position - at).sqrMagnitude < 150f)
                {
                    _built.Add(g.gameObject);
                    Name(g.gameObject, "Duel");
                }
            // A row's plates share one position and differ by U0. The floor position farthest from
            // the start therefore marks the block's last row, ordered lane by lane.
            Vector3 lastPos = mine.Where(k => k.IsFloor).Select(k => k.transform.position)
                .OrderBy(v => (v - at).sqrMagnitude).Last();
            var row = mine.Where(k => k.IsFloor && (k.transform.position - lastPos)
                .sqrMagnitude < 0.01f).OrderBy(k => k.U0).ToList();
            var first = mine.Where(k => k.IsFloor && (k.transform.position - at)
                .sqrMagnitude < 0.01f).OrderBy(k => k.U0).ToList();
            var rows = new List<List<KitPiece>>();
            string[] spine = { "down10",
                "straight", "straight", "straight", "straight",
                "left22", "left22",
                "right22", "right22",
                "straight",
                "up10", "straight" };
            foreach (string id in spine)
            {
                // Only the first lane's plate is extended, and RowPlate then yields each lane's
                // new plate. A null in any lane ends the loop, so rows holds only complete rows.
                Sledding.Track.Kit.KitTools.Extend(p,
                    row[0].World(1f, MidU(row[0], 1f), 0f), Sledding.Core.KitShape.Find(id));
                // One frame passes for the extension before the plates are looked up.
                yield return null;
                row = row.Select(RowPlate).ToList();
                if (row.Any(k => k == null))
                    break;
                rows.Add(row);
            }
            // Row indices follow spine order: row 0 is the drop, 1 to 4 the straights, 5 and 6 the
            // lefts, 7 and 8 the rights. Changing spine means changing these indices and the count
            // guards.
            if (rows.Count > 4)
            {
                foreach (var k in rows[1])
                    PropOn("sledpad_boost", k, 0.4f, MidU(k, 0.4f), 0f);
                foreach (var k in rows[3])
                    PropOn("sledpad_jump", k, 0.5f, MidU(k, 0.5f), 0f);
                foreach (var k in rows[4])
                {
                    PropOn("sledprop_pole", k, 0.25f, MidU(k, 0.25f) - 0.6f, 0f);
                    PropOn("sledprop_pole", k, 0.75f, MidU(k, 0.75f) + 0.6f, 0f);
                }
            }
            if (rows.Count > 8)
            {
                // Left corners take the lip on lane 1 at +1, right corners on lane 0 at -1.
                Part(rows[5][1], +1, "sledkit_lip");
                Part(rows[6][1], +1, "sledkit_lip");
                Part(rows[7][0], -1, "sledkit_lip");
                Part(rows[8][0], -1, "sledkit_lip");
            }
            var fin = rows.Count > 0 ? rows[rows.Count - 1] : row;
            var left = Row(fin, "straight");
            yield return StartCoroutine(Banks(left));
            Part(left[0], +1, "sledkit_divider");
            Name(KitGateAt("sledkit_gate_finish", left[0]).gameObject, "Duel");
            BoardBeside(left[1], +1, "Duel");
            var straw = left;
            for (int i = 0; i < 4; i++)
            {
                straw = straw.Select(k => NextPiece(k, "sledkit_straw")).ToList();
                yield return StartCoroutine(Banks(straw));
            }
            foreach (var k in first)
                ParkOn(k, new[] { "bob" });
            _report.Add($"play duel: {rows.Count} rows extended, start at {at:0}");
        }

        /// <summary>
        /// A closed lap: a straight, five more straights, eight right
        /// corners, six straights and eight right corners again. Every corner
        /// gets a 60 degree wall and a lip on its inside, the first plate the
        /// finish gate, the third a start gate set to three laps, and boost
        /// pads go on the fifth, eighteenth and twentieth plates. A board and
        /// two parked sleds complete it, and the report says how closely the
        /// last plate's end meets the first.
        /// </summary>
        IEnumerator PlayRound(Player p, Vector3 c)
        {
            Vector3 at = c + new Vector3(100f, 0f, 30f);
            at.y = GroundTop(c, new Rect(90f, 15f, 40f, 60f)) + 0.6f;
            KitPiece t = Kit("sledkit_straight", at, 0f, true);
            var all = new List<KitPiece> { t };
            var steps = new List<string>();
            // Each side has six straights (the first plate plus five, then six), joined by two
            // groups of eight corners. The lap only closes if each group turns a half circle; the
            // reported distance shows how far it misses.
            for (int i = 0; i < 5; i++) steps.Add("straight");
            for (int i = 0; i < 8; i++) steps.Add("right22");
            for (int i = 0; i < 6; i++) steps.Add("straight");
            for (int i = 0; i < 8; i++) steps.Add("right22");
            foreach (string id in steps)
            {
                t = Next(t, id);
                if (t == null)
                    break;
                all.Add(t);
            }
            foreach (KitPiece k in all)
                yield return StartCoroutine(Banks(new[] { k }));
            foreach (KitPiece k in all.Where(k => k.Shape.Turn != 0))
            {
                Part(k, -1, "sledkit_wall_60");
                Part(k, -1, "sledkit_lip");
            }
            KitGate b = KitGateAt("sledkit_gate_finish", all[0]);
            Name(b.gameObject, "Round");
            var sg = KitGateAt("sledkit_gate_start", all[2]);
            Name(sg.gameObject, "Round");
            // Without a SledGate on the start gate, the lap count is left as it was.
            sg.GetComponent<SledGate>()?.SetLaps(3);
            PropOn("sledpad_boost2", all[4], 0.5f, MidU(all[4], 0.5f), 0f);
            // A full lay gives 28 plates. These guards skip the later pads when Next stopped
            // early.
            if (all.Count > 17)
                PropOn("sledpad_boost2", all[17], 0.5f, MidU(all[17], 0.5f), 0f);
            if (all.Count > 19)
                PropOn("sledpad_boost", all[19], 0.5f, MidU(all[19], 0.5f), 0f);
            BoardBeside(all[1], -1, "Round");
            ParkOn(all[1], new[] { "bob", "silver" });
            Vector3 close = Vector3.zero;
            // The last plate's end is measured against the first plate's position.
            all[all.Count - 1].EndPose(out close, out Quaternion q, out float top);
            _report.Add($"play round: {all.Count} plates, closes within " +
                $"{Vector3.Distance(close, all[0].transform.position):0.00} m, start at {at:0}");
        }

        /// <summary>
        /// Lays the pieces one after another, each from the end of the one
        /// before, and returns the centreline together with the index on it
        /// where each piece begins and the pieces themselves.
        /// </summary>
        List<Way> LayChain(IList<string> ids, Vector3 at, float yaw,
            out List<int> starts, out List<GameObject> pieces)
        {
            var line = new List<Way>();
            starts = new List<int>();
            pieces = new List<GameObject>();
            foreach (string id in ids)
            {
                // starts[i] is the line index of piece i's first point.
                starts.Add(line.Count);
                Lay(new[] { id }, at, yaw, line);
                // The piece just laid is taken as the last entry of _built, so Lay must add it
                // last.
                var go = _built[_built.Count - 1];
                pieces.Add(go);
                var t = go.GetComponent<SledTrack>();
                // Each piece starts at the previous end in world space, and yaw accumulates. A yaw
                // of 10 with end yaws of 15 and -15 gives 25, then 10.
                at = go.transform.TransformPoint(t.m_endPos);
                yaw += t.m_endYaw;
            }
            return line;
        }

        /// <summary>
        /// Lays the chain once to find how low it comes over the ground, takes
        /// it up again and lays it raised so its lowest point is a metre and a
        /// half above the ground, then hands that chain on.
        /// </summary>
        IEnumerator LayClear(IList<string> ids, Vector3 at, float yaw,
            System.Action<List<Way>, List<int>, List<GameObject>> done)
        {
            // TrackBed stays suppressed through both lays and is released just before done is
            // called.
            TrackBed.Suppress = true;
            int mark = _built.Count;
            var line = LayChain(ids, at, yaw, out List<int> starts, out List<GameObject> pieces);
            // Clearance is measured only at centreline points and is negative where the line dips
            // under ground. An empty line makes Min throw.
            float lowest = line.Min(w => w.P.y - Ground(w.P));
            // Removal runs back to front so the remaining indices stay valid. Null entries are
            // dropped too, so _built ends at mark.
            for (int i = _built.Count - 1; i >= mark; i--)
            {
                if (_built[i] != null)
                {
                    var n = _built[i].GetComponent<ZNetView>();
                    if (n != null)
                        n.Destroy();
                }
                _built.RemoveAt(i);
            }
            // One frame passes so the first chain is gone before the second is laid.
            yield return null;
            // A lowest clearance of 0.4 raises the start by 1.1 m; -2 raises it by 3.5 m. Yaw is
            // unchanged, so the chain keeps its shape.
            at.y += 1.5f - lowest;
            var back = LayChain(ids, at, yaw, out List<int> backStarts, out List<GameObject> backPieces);
            TrackBed.Suppress = false;
            done(back, backStarts, backPieces);
        }

        static float Ground(Vector3 p)
        {
            // Outside a loaded zone, the generator's height is used instead.
            if (ZoneSystem.instance.IsZoneLoaded(p))
                return ZoneSystem.instance.GetGroundHeight(p);
            return WorldGenerator.instance.GetHeight(p.x, p.z);
        }

        /// <summary>
        /// Steers the sled along the centreline, each point offset across the
        /// floor by whatever lane returns for it, until the time is up, the
        /// sled stands still or the rider is no longer seated; then reports
        /// how that went and clears the input again.
        /// </summary>
        IEnumerator RideLine(Player p, Sled s, List<Way> line,
            System.Func<float, float> lane, float seconds,
            System.Action<RideResult> done,
            System.Func<int, bool> laneCheck = null, string trace = null)
        {
            float nextTrace = 0f;
            var r = new RideResult();
            var body = s.GetComponent<Rigidbody>();
            float t0 = Time.time;
            float still = 0f;
            float hp0 = Health(s);
            int idx = 0;
            while (Time.time - t0 < seconds && s != null)
            {
                float t = Time.time - t0;
                Vector3 pos = s.transform.position;
                // Points are treated as 0.25 m apart, so this searches 40 points (10 m) ahead.
                // Because the search starts at idx, the nearest point never moves back.
                for (int i = idx; i < Mathf.Min(line.Count, idx + 40); i++)
                    if (Vector3.Distance(line[i].P, pos) < Vector3.Distance(line[idx].P, pos))
                        idx = i;
                var here = line[idx];
                // The sled aims 16 points (4 m) ahead, held to the last point near the end.
                var a = line[Mathf.Min(line.Count - 1, idx + 16)];
                var right = Vector3.Cross(Vector3.up, a.F).normalized;
                Vector3 lanePos = a.P + right * lane(idx * 0.25f);
                Vector3 want = Vector3.ProjectOnPlane(lanePos - pos, Vector3.up);
                Vector3 have = Vector3.ProjectOnPlane(s.transform.forward, Vector3.up).normalized;
                // Steering is the heading error over 30 degrees: 15 degrees gives half lock, and
                // 30 or more gives full lock. Throttle is given only in the first two seconds;
                // after that the sled coasts.
                Sled.TestMove = new Vector3(
                    Mathf.Clamp(Vector3.SignedAngle(have, want, Vector3.up) / 30f, -1f, 1f),
                    0f, t < 2f ? 1f : 0f);
                FaceCamera(p, body.linearVelocity.sqrMagnitude > 1f
                    ? body.linearVelocity : s.transform.forward);
                yield return new WaitForFixedUpdate();
                if (s == null)
                    break;
                r.Top = Mathf.Max(r.Top, s.Speed);
                if (!s.Grounded)
                    r.Air += Time.fixedDeltaTime;
                // pos was read before the physics step, so offset and height refer to that
                // position. Positive off lies to the right of the line's direction.
                float off = Vector3.Dot(pos - here.P, Vector3.Cross(Vector3.up, here.F));
                // OffRun counts fixed steps, not metres or separate exits.
                if (Mathf.Abs(off) > here.Half || pos.y - here.P.y < -0.6f)
                    r.OffRun++;
                r.MaxUp = Mathf.Max(r.MaxUp, pos.y - here.P.y);
                if (trace != null && t >= nextTrace)
                {
                    nextTrace += 0.5f;
                    _report.Add($"   {trace} t {t:0.0}: at {idx * 0.25f:0} m, {s.Speed * 3.6f:0} km/h, off {off:0.00} up {pos.y - here.P.y:0.00}, on {s.CurrentRun?.Spec?.Id ?? s.Ground.ToString()}{(s.Grounded ? "" : " (air)")}{(s.LastHit.Length > 0 ? ", hit " + s.LastHit : "")}");
                    // Cleared after each trace line, so each hit is reported once.
                    s.LastHit = "";
                }
                if (laneCheck != null && laneCheck(idx))
                    r.WorstLane = Mathf.Max(r.WorstLane, Mathf.Abs(off - lane(idx * 0.25f)));
                // A stop only counts after the first four seconds, and the speed must stay below
                // 0.3 for 1.5 s unbroken.
                if (t > 4f && s.Speed < 0.3f)
                    still += Time.fixedDeltaTime;
                else
                    still = 0f;
                if (still > 1.5f || !p.IsAttached() || s.InTransit)
                    break;
            }
            // Cleared on every way out of the loop, including a destroyed sled, so no further test
            // input reaches the sled.
            Sled.TestMove = null;
            r.End = idx * 0.25f;
            r.Seated = p.IsAttached();
            // Up to half a point of health lost still counts as whole.
            r.Whole = s != null && Health(s) >= hp0 - 0.5f;
            done(r);
        }

        /// <summary>
        /// Puts the player beside the sled and seats them, trying twice, then
        /// fills up their health and stamina.
        /// </summary>
        IEnumerator Board(Player p, Sled s)
        {
            yield return new WaitForSeconds(0.5f);
            for (int tries = 0; tries < 2 && s != null && !p.IsAttached(); tries++)
            {
                // The spot is 1.2 m to the sled's right and half a metre up. Both the transform
                // and the body are moved, and velocity is zeroed.
                Vector3 spot = s.transform.position + s.transform.right * 1.2f + Vector3.up * 0.5f;
                p.transform.position = spot;
                p.m_body.position = spot;
                p.m_body.linearVelocity = Vector3.zero;
                yield return StartCoroutine(Sit(p, s, 0));
            }
            // Health and stamina are filled even if seating failed.
            p.SetHealth(p.GetMaxHealth());
            p.AddStamina(p.GetMaxStamina());
        }

        void Name(GameObject go, string track)
        {
            // The first of SledGate, SledPortal and SledBoard found takes the text. With none
            // present, nothing is named.
            TextReceiver tr = go.GetComponent<SledGate>();
            if (tr == null) tr = go.GetComponent<SledPortal>();
            if (tr == null) tr = go.GetComponent<SledBoard>();
            if (tr != null) tr.SetText(track);
        }

        IEnumerator RaceScene(Player p)
        {
            return RaceScene(p, new Vector3(-170f, 0f, 42f));
        }

        /// <summary>
        /// Holds pieces near a run and checks where they join: at a run's
        /// end, before its start, not at a joint two pieces already share, in
        /// the gap of a piece taken out, and on a fork's lanes.
        /// </summary>
        IEnumerator JoinChecks(Vector3 at)
        {
            GameObject first = Place(ZNetScene.instance.GetPrefab("sledrun_straight_10"),
                at, Quaternion.Euler(0f, 20f, 0f));
            _built.Add(first);
            yield return null;
            var run = first.GetComponent<SledTrack>();

            // The piece is held slightly off the end and turned 90 degrees. It only passes if
            // Align moves and turns it onto the end within half a degree.
            GameObject held = SpawnRun("curve_left_10",
                run.End.position + new Vector3(0.4f, 0.1f, 0.3f), Quaternion.Euler(0f, 90f, 0f));
            bool moved = TrackPlacement.Align(held.transform);
            Check(moved && Close(held.transform.position, run.End.position)
                && Quaternion.Angle(held.transform.rotation, run.End.rotation) < 0.5f,
                $"join: a piece held at a run's end joins it, going on down " +
                $"({Vector3.Distance(held.transform.position, run.End.position):0.000} m off)");
            Destroy(held);

            Vector3 start = first.transform.position;
            // The piece is held behind the start, facing back. Its end, not its start, must meet
            // the run's start, with its end yaw matching the run.
            held = SpawnRun("dip_20_10", start - first.transform.forward * 1.5f + Vector3.up * 0.6f,
                Quaternion.Euler(0f, 200f, 0f));
            moved = TrackPlacement.Align(held.transform);
            var heldTrack = held.GetComponent<SledTrack>();
            Vector3 heldEnd = held.transform.TransformPoint(heldTrack.m_endPos);
            Check(moved && Close(heldEnd, start)
                && Quaternion.Angle(held.transform.rotation * Quaternion.Euler(0f, heldTrack.m_endYaw, 0f),
                    first.transform.rotation) < 0.5f,
                $"join: a piece held before a run's start joins it with its end, built back up the run " +
                $"({Vector3.Distance(heldEnd, start):0.000} m off)");
            Destroy(held);

            // Placed on the run's end so that joint is shared. The held piece must then join there
            // with neither of its ends.
            GameObject second = Place(ZNetScene.instance.GetPrefab("sledrun_straight_10"),
                run.End.position, run.End.rotation);
            _built.Add(second);
            yield return null;
            held = SpawnRun("straight_0", run.End.position + new Vector3(0.2f, 0.1f, 0.2f), run.End.rotation);
            moved = TrackPlacement.Align(held.transform);
            Check(!Close(held.transform.position, run.End.position)
                && !Close(held.transform.TransformPoint(held.GetComponent<SledTrack>().m_endPos), run.End.position),
                $"join: where two pieces already meet a third does not join (moved {moved}, now " +
                $"{Vector3.Distance(held.transform.position, run.End.position):0.00} m from the joint)");
            Destroy(held);

            Pose secondEnd = second.GetComponent<SledTrack>().End;
            GameObject third = Place(ZNetScene.instance.GetPrefab("sledrun_straight_10"),
                secondEnd.position, secondEnd.rotation);
            _built.Add(third);
            yield return null;
            // Taken out after the third is placed, leaving a one-piece gap between the run's end
            // and the third's start.
            second.GetComponent<ZNetView>().Destroy();
            yield return null;
            // The piece is held turned round; it must still land with its start on the run's end
            // and its end on the third's start.
            held = SpawnRun("straight_10", run.End.position + run.End.rotation * new Vector3(0.3f, 0f, 1.2f),
                run.End.rotation * Quaternion.Euler(0f, 180f, 0f));
            moved = TrackPlacement.Align(held.transform);
            heldTrack = held.GetComponent<SledTrack>();
            Check(moved && Close(held.transform.position, run.End.position)
                && Close(held.transform.TransformPoint(heldTrack.m_endPos), third.transform.position),
                $"join: a new piece fills the gap of one taken out " +
                $"({Vector3.Distance(held.transform.position, run.End.position):0.000} m off at its start, " +
                $"{Vector3.Distance(held.transform.TransformPoint(heldTrack.m_endPos), third.transform.position):0.000} m at its end)");
            Destroy(held);

            GameObject fork = Place(ZNetScene.instance.GetPrefab("sledrun_fork_0"),
                at + new Vector3(-30f, 0f, 0f), Quaternion.identity);
            _built.Add(fork);
            yield return null;
            Pose forkEnd = fork.GetComponent<SledTrack>().End;
            int lanes = 0;
            foreach (float offset in Sledding.Core.TrackSpec.LaneOffsets)
            {
                // Each lane end is the fork's end moved across by the lane offset. The check
                // expects three offsets.
                Vector3 laneEnd = forkEnd.position + forkEnd.rotation * new Vector3(offset, 0f, 0f);
                held = SpawnRun("straight_0", laneEnd + new Vector3(0.3f, 0.1f, 0.4f), forkEnd.rotation);
                if (TrackPlacement.Align(held.transform) && Close(held.transform.position, laneEnd))
                    lanes++;
                Destroy(held);
            }
            held = SpawnRun("triple_straight_0", forkEnd.position + new Vector3(1.2f, 0.1f, 0.6f), forkEnd.rotation);
            bool triple = TrackPlacement.Align(held.transform) && Close(held.transform.position, forkEnd.position);
            Destroy(held);
            held = SpawnRun("wide_straight_0", forkEnd.position + new Vector3(0.2f, 0.1f, 0.4f), forkEnd.rotation);
            // Passes if Align fails or the wide run lands off the fork's end.
            bool wideApart = !TrackPlacement.Align(held.transform) || !Close(held.transform.position, forkEnd.position);
            Destroy(held);
            Check(lanes == 3 && triple && wideApart,
                $"join: a single run joins each of a fork's three lanes ({lanes}/3), three lanes join its end " +
                $"({triple}), an open wide run does not ({wideApart})");
            // One frame passes before the run is cleared.
            yield return null;
            ClearRun();
        }
    }
}
