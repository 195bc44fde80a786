/*
 * Builds sled kit tracks in the world and rides a bob down them, checking each stage and adding
 * lines to the report. KitLoop places a start block, checks what it turns into, then chains plates
 * through an eight-piece loop into straw and lays a pad on a straight and in the loop. KitRun
 * builds three lanes, extends them with the kit tool, funnels them into one, then adds a fall, a
 * climb, a walled curve, straw and timing gates. In both, every plate's line is appended to `ways`
 * in build order, so the ride follows the track from top to bottom. Each run turns
 * `TrackBed.Suppress` on at its start and off after `ClearRun` at its end.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Sledding.Core;
using Sledding.Gameplay;
using Sledding.Track;
using Sledding.Track.Kit;
using UnityEngine;

namespace Sledding.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        private IEnumerator KitLoop(Player p, Vector3 c)
        {
            TrackBed.Suppress = true;
            var ways = new List<Way>();

            var a = c + new Vector3(25f, 32f, -55f);
            p.m_noPlacementCost = true;
            p.PlacePiece(ZNetScene.instance.GetPrefab("sledkit_startblock_1")
                .GetComponent<Piece>(), a, Quaternion.identity, false, false);
            // The half-second wait gives the start block time to turn into its parts before
            // `KitPiece.Built` is searched.
            yield return new WaitForSeconds(0.5f);

            var start = KitPiece.Built
                .Where(k => Vector3.Distance(k.transform.position, a) < 8f).ToList();
            // The start block should break up into two floor plates and four banks within its
            // 8 m length from where it was placed, with a start gate on it.
            int floors = start.Count(k => k.IsFloor), banks = start.Count(k => k.IsSide);
            // 64 is 8 squared, the same 8 m radius as the plate and bank search above.
            bool gate = Object.FindObjectsByType<KitGate>(FindObjectsSortMode.None)
                .Any(g => (g.transform.position - a).sqrMagnitude < 64f);
            Check(floors == 2 && banks == 4 && gate,
                $"kit loop: a start block becomes its parts: {floors} plates, {banks} banks, a start gate {gate}");
            // Recorded in `_built` together with the pads and gates placed later.
            foreach (var k in start) _built.Add(k.gameObject);

            // The block's two plates are sorted by height, the upper first, so the track goes on
            // from the lower one. The upper plate is added to the ways first so the line runs
            // downhill.
            var tops = start.Where(k => k.IsFloor).OrderByDescending(k => k.World(0, 0, 1f).y);
            // Ordered by the height of `World(0, 0, 1f)` on each plate, so `Last()` is the lower
            // plate.
            var low = tops.Last();
            AddLine(ways, tops.First(), 0f, false);
            AddLine(ways, low, 0f, false);
            var pieces = new List<KitPiece> { low };
            // The track runs two 22° drops, seven straights, two 22° climbs and one more straight
            // before the loop.
            foreach (var r in new[] { "down22", "down22", "straight", "straight", "straight",
                "straight", "straight", "straight", "straight", "up22", "up22", "straight" })
            { low = Next(low, r); pieces.Add(low); AddLine(ways, low, 0f, false); }
            // `bottom` is the last piece before the loop, so the loop's first piece is always
            // `pieces[pieces.IndexOf(bottom) + 1]`.
            var bottom = low;
            // Eight `loop_right` pieces make the whole loop.
            for (int i = 0; i < 8; i++) { low = Next(low, "loop_right"); pieces.Add(low); AddLine(ways, low, 0f, false); }
            foreach (var r in new[] { "straight", "straight", "straight" })
            { low = Next(low, r); pieces.Add(low); AddLine(ways, low, 0f, false); }
            for (int i = 0; i < 4; i++)
            { low = NextPiece(low, "sledkit_straw"); pieces.Add(low); AddLine(ways, low, 0f, true); }
            // `Skip(1)` leaves out the start block's lower plate, which already has its own banks.
            foreach (var k in pieces.Skip(1))
            { Part(k, -1, "sledkit_bank"); Part(k, 1, "sledkit_bank"); }

            // A pad at each speed: the slow one on a straight plate after the loop, the
            // boost one on the first piece of the loop.
            var pads = new List<GameObject>();
            // The four straw plates are last, so `Count - 6` is the second of the three straights
            // after the loop. `pads[0]` is the slow pad there, and `pads[1]` is the boost pad on
            // the loop's first piece. The check further down relies on this order.
            foreach (var s in new[] { pieces[pieces.Count - 6], pieces[pieces.IndexOf(bottom) + 1] })
            {
                var fab = ZNetScene.instance.GetPrefab(s == pieces[pieces.Count - 6] ? "sledpad_slow" : "sledpad_boost");
                // The flag is set only around `Instantiate`, so the temporary copy is made with it
                // and is reset right after.
                ZNetView.m_forceDisableInit = true;
                // Pointed along the plate from `World(0.4, 0, 0)` to `World(0.6, 0, 0)` at its
                // middle.
                var ghost = Object.Instantiate(fab, s.World(0.5f, 0, 0.2f),
                    Quaternion.LookRotation(s.World(0.6f, 0, 0) - s.World(0.4f, 0, 0)));
                ZNetView.m_forceDisableInit = false;
                // The copy is only used so `AlignPad` can give a position and rotation. It is then
                // destroyed, and the real pad is placed with that pose.
                TrackPlacement.AlignPad(ghost.transform);
                var (at, rot) = (ghost.transform.position, ghost.transform.rotation);
                Object.Destroy(ghost);
                var pad = Place(fab, at, rot);
                _built.Add(pad);
                pads.Add(pad);
            }

            // These gates are searched within 10 m (100 squared), a wider radius than the 8 m used
            // for the start check.
            foreach (var kitGate in Object.FindObjectsByType<KitGate>(FindObjectsSortMode.None))
                if ((kitGate.transform.position - a).sqrMagnitude < 100f) _built.Add(kitGate.gameObject);
            yield return new WaitForSeconds(1f);

            // Each piece is tested as a Unity object, so a destroyed plate counts as false.
            Check(pieces.All(k => k), $"kit loop: built, {pieces.Count} plates, the loop of eight pieces among them");

            // The top of the loop is the highest of its eight pieces.
            KitPiece top = pieces.Skip(pieces.IndexOf(bottom) + 1)
                .Take(8).OrderByDescending(k => k.World(0.5f, 0, 0).y).First();
            // `up` is the step along `World`'s third argument at the highest loop piece. A `y`
            // below -0.9 means that direction points almost straight down.
            var up = top.World(0.5f, 0, 1f) - top.World(0.5f, 0, 0);
            Check(up.y < -0.9f, $"kit loop: at its top the floor faces down ({up.y:0.00})");
            yield return new WaitForSeconds(1f);

            // A pad bends to the floor it is laid on, so one in the loop lies along its
            // curve and one on a straight plate stays flat under the sled.
            Check(HasBentMesh(pads[1]) && !HasBentMesh(pads[0]),
                $"kit loop: a pad laid in the loop bends along it, one on a straight plate stays flat (loop {HasBentMesh(pads[1])}, straight {HasBentMesh(pads[0])})");
            yield return StartCoroutine(MainShot("kit_loop_pad", Look(pieces[pieces.IndexOf(bottom) + 1].World(0.5f, 0, 0), 60f, 7f, 2f)));
            yield return StartCoroutine(MainShot("kit_loop", Look(top.transform.position + Vector3.down * 4f, 90f, 22f, 4f)));

            // `ways` starts with the upper plate, the lower plate and the two drops, so `ways[4]`
            // is the first straight after the drops.
            var bob = Spawn("bob", ways[4].P + Vector3.up * 0.3f, Yaw(ways[4].F));
            yield return StartCoroutine(Board(p, bob));
            RideResult r2 = default;
            // Runs alongside the ride and is stopped once `RideLine` has finished.
            var watch = StartCoroutine(RiderAtTop(bob));
            yield return StartCoroutine(RideLine(p, bob, ways, _ => 0f, 40f,
                res => r2 = res, null, "kit loop"));
            StopCoroutine(watch);
            // The index of the first straw way, times 0.25, is reported in metres as where the
            // straw begins. The check then lets the ride end up to 4 m short of it.
            float straw = ways.FindIndex(w => w.Straw) * 0.25f;
            _report.Add($"kit loop: bob rode {r2.End:0} m (straw from {straw:0}), " +
                        $"top {r2.Top * 3.6f:0} km/h, in the air {r2.Air:0.0} s, seated {r2.Seated}, whole {r2.Whole}");
            Check(r2.Seated && r2.Whole && r2.End >= straw - 4f,
                $"kit loop: a bob rides round the loop and on into the straw ({r2.Top * 3.6f:0} km/h)");
            yield return StartCoroutine(StandUp(p));

            Kill(bob);
            ClearRun();
            TrackBed.Suppress = false;
        }

        private IEnumerator KitRun(Player p, Vector3 c)
        {
            TrackBed.Suppress = true;
            var ways = new List<Way>();

            // Three parallel `sledkit_straight` plates form the start row. Only the middle lane
            // gets a line, and banks go on the two outer plates.
            var a = c + new Vector3(-30f, 24f, -40f);
            var lane1 = Kit("sledkit_straight", a, 0f, true);
            var lane0 = Beside(lane1, -1, "sledkit_straight");
            var lane2 = Beside(lane1, 1, "sledkit_straight");
            var rows = new List<KitPiece[]> { new[] { lane0, lane1, lane2 } };
            AddLine(ways, lane1, 0f, false);
            Part(lane0, -1, "sledkit_bank");
            Part(lane2, 1, "sledkit_bank");

            p.m_noPlacementCost = true;
            int sections = 0;
            // Five extensions give `rows[0]` to `rows[5]` as three-plate rows.
            string[] going = { "down10", "down10", "straight", "straight", "straight" };
            for (int i = 0; i < going.Length; i++)
            {
                var last = rows[rows.Count - 1];
                // Extends from the far end of the middle plate, `World(1f, 0f, 0f)`, and adds the
                // number of pieces it built. The yielded frame comes before `RowPlate` looks up
                // the new plates.
                sections += KitTools.Extend(p, last[1].World(1f, 0f, 0f), KitShape.Find(going[i]));
                yield return null;
                var left = RowPlate(last[0]);
                var mid = RowPlate(last[1]);
                var right = RowPlate(last[2]);
                rows.Add(new[] { left, mid, right });
                AddLine(ways, mid, 0f, false);
                // `rows.Count == 2` is true only after the first extension.
                if (rows.Count == 2)
                {
                    // The first row past the start gets the dividers and the outer walls.
                    Part(left, 1, "sledkit_divider");
                    Part(mid, 1, "sledkit_divider");
                    Part(left, -1, "sledkit_wall_90");
                    Part(right, 1, "sledkit_wall_90");
                }
            }
            _report.Add($"kit run: the lanes extended five times, {sections} pieces built by it");
            // `rows[5]` is built only by `Extend`, so dividers there and two sides on the right
            // plate show that it carried on the parts added to `rows[1]`.
            Check(rows.Skip(1).All(r => r.All(k => k)) && rows[5][0].DividersAt(1).Any() &&
                  rows[5][2].SidesOn(1).Count() == 2,
                $"kit run: extending builds the whole cross-section on: three plates, banks, walls and dividers ({sections} pieces)");

            // A wedge on each side narrows the lanes into one, then a fall and a climb, a fan
            // out to the right, and four turns to the left with a plate beside each.
            var end = rows[rows.Count - 1];
            // Rows from here on are: 6 for the wedges, 7 to 12 for the fall and climb, 13 for the
            // fan, 14 to 17 for the curve, 18 for a plain plate and 19 to 22 for straw. This makes
            // 23 rows.
            var entry = Next(end[1], "straight");
            var wedge = Beside(entry, -1, "sledkit_wedge_in_left");
            var wedgeRight = Beside(entry, 1, "sledkit_wedge_in_right");
            rows.Add(new[] { wedge, entry, wedgeRight });
            AddLine(ways, entry, 0f, false);
            var fall = entry;
            foreach (var r in new[] { "down10", "straight", "straight", "up10", "up10", "up10" })
            { fall = Next(fall, r); rows.Add(new[] { null, fall, null }); AddLine(ways, fall, 0f, false); }
            var ground = Next(fall, "straight");
            var fan = Beside(ground, 1, "sledkit_wedge_out_right");
            rows.Add(new[] { null, ground, fan });
            AddLine(ways, ground, 0f, false);
            var cur = ground;
            KitPiece lastSide = null;
            var curve = new List<KitPiece[]>();
            for (int i = 0; i < 4; i++)
            {
                cur = Next(cur, "left22");
                lastSide = Beside(cur, 1, "sledkit_straight");
                curve.Add(new[] { cur, lastSide });
                rows.Add(new[] { null, cur, lastSide });
                // Curve rows and later rows pass `cur.EdgeU(1, 0f)` to `AddLine` instead of the 0
                // used elsewhere.
                AddLine(ways, cur, cur.EdgeU(1, 0f), false);
            }

            // One more plate and then four of straw, two wide.
            for (int i = 0; i < 5; i++)
            {
                bool straw = i >= 1;
                cur = NextPiece(cur, straw ? "sledkit_straw" : "sledkit_straight");
                lastSide = Beside(cur, 1, straw ? "sledkit_straw" : "sledkit_straight");
                rows.Add(new[] { null, cur, lastSide });
                AddLine(ways, cur, cur.EdgeU(1, 0f), straw);
            }
            yield return new WaitForSeconds(0.5f);

            // Null slots and destroyed plates both count as false, so only plates that exist are
            // summed.
            int plates = rows.Sum(r => r.Count(x => x));
            _report.Add($"kit run: {plates} plates in {rows.Count} rows");
            // Only the first six rows are checked for all three lanes, because later rows leave
            // the left slot, and sometimes the right slot, null.
            Check(rows.All(r => r[1]) && rows.Take(6).All(r => r[0] && r[2]) && curve.All(r => r[1]),
                $"kit run: every plate found its place: on at an end, beside another, a wedge and a fan beside ({plates} plates)");

            int sides = 0;
            // `Part` may return nothing, so only parts that exist are counted.
            void CountSide(Object part) { if (part) sides++; }
            foreach (var row in rows.Skip(6))
            {
                // Where a row has no outer plate, both banks go on the middle plate.
                var left = row[0] ?? row[1];
                var right = row[2] ?? row[1];
                CountSide(Part(left, -1, "sledkit_bank"));
                CountSide(Part(right, 1, "sledkit_bank"));
            }
            foreach (var row in curve)
            {
                // Two walls are stacked on the outer bank of each curve row.
                CountSide(Part(row[1], 1, "sledkit_wall_75"));
                CountSide(Part(row[1], 1, "sledkit_wall_60"));
            }
            yield return new WaitForSeconds(1f);

            _report.Add($"kit run: {sides} side parts");
            // `curve[1][1]` is the outer plate beside the second left turn.
            var edge = curve[1][1].EdgeTop(1);
            Check(edge.y > 2f && edge.x > 0.8f,
                $"kit run: the curve's outside is a bank with two walls stacked on it, leaning out ({edge.y:0.00} m high, {edge.x:0.00} m out)");
            Check(rows[3][0].DividersAt(1).Any() && rows[3][1].DividersAt(-1).Any(),
                "kit run: a divider stands between two plates, for both of them");
            var startGate = KitGateAt("sledkit_gate_start", rows[1][1]);
            // `rows.Count - 5` is row 18, the plain plate just before the straw.
            var finishGate = KitGateAt("sledkit_gate_finish", rows[rows.Count - 5][1]);
            Name(startGate.gameObject, "Kit run");
            Name(finishGate.gameObject, "Kit run");
            yield return new WaitForSeconds(1f);

            var span = startGate.GetComponent<SledGate>();
            // An `m_half` above 3 m from the middle means the gate reaches across all three lanes.
            Check(span && span.m_half > 3f,
                $"kit run: the start gate spans the three lanes ({(span ? span.m_half : 0f):0.0} m from its middle)");
            yield return StartCoroutine(MainShot("kit_run_start", Look(rows[2][1].transform.position, 160f, 16f, 9f)));
            yield return StartCoroutine(MainShot("kit_run_funnel", Look(rows[6][1].transform.position, 220f, 13f, 7f)));
            yield return StartCoroutine(MainShot("kit_run_curve", Look(curve[1][1].transform.position, 120f, 14f, 8f)));
            // `rows[10]` is the first climb plate, near the middle of the run.
            yield return StartCoroutine(MainShot("kit_run_all", Look(rows[10][1].transform.position, 200f, 40f, 24f)));

            // `ways` holds the start plate and then the five extended middles, so `ways[4]` is the
            // second straight extension.
            var bob = Spawn("bob", ways[4].P + Vector3.up * 0.3f, Yaw(ways[4].F));
            yield return StartCoroutine(Board(p, bob));
            RideResult ride = default;
            yield return StartCoroutine(RideLine(p, bob, ways, _ => 0f, 60f,
                res => ride = res, null, "kit run"));
            float straw0 = ways.FindIndex(w => w.Straw) * 0.25f;
            _report.Add($"kit run: bob rode {ride.End:0} m (straw from {straw0:0}), top {ride.Top * 3.6f:0} km/h, " +
                        $"in the air {ride.Air:0.0} s, off the line {ride.OffRun}, seated {ride.Seated}, whole {ride.Whole}");
            Check(ride.Seated && ride.Whole && ride.End >= straw0 - 4f,
                $"kit run: a bob rides it all, through the lanes, the funnel and the steep curve, into the straw ({ride.Top * 3.6f:0} km/h)");
            // If the bob is gone, the time becomes 0 s and fails the check.
            var seconds = bob ? bob.LastRunSeconds : 0f;
            var gate = finishGate.GetComponent<SledGate>();
            _report.Add($"kit run: timed {seconds:0.00} s, the finish keeps {gate.Best:0.00} s");
            // The finish gate's `Best` must equal the bob's own timed run to within 0.01 s.
            Check(seconds > 2f && Mathf.Abs(gate.Best - seconds) < 0.01f,
                $"kit run: timed between the kit's start and finish gates ({seconds:0.00} s)");
            yield return StartCoroutine(StandUp(p));

            Kill(bob);
            ClearRun();
            TrackBed.Suppress = false;
        }
    }
}
