/*
 * Builds two scenes in the test world. The first is a wide sled run that starts from a four-lane
 * block, narrows through wedges to two lanes, turns through a curve, widens back out and ends in
 * straw, and a bob rides it. The second parks and seats each kind of sled on the meadow and on a
 * kit plate and measures how much it still moves. ShowBig grows the run row by row with
 * KitTools.Extend and finds each lane's new plate again with RowPlate. Each row adds points to a
 * Way list through AddLine, and the bob's ride follows that list. StillScene samples StillRec
 * records once per frame and checks their spread and tilt. Both scenes report through _report and
 * Check and finish with ClearRun.
 */
namespace Sledding.Dev
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using BepInEx;
    using HarmonyLib;
    using Jotunn.Managers;
    using Sledding.Core;
    using Sledding.Gameplay;
    using Sledding.Track;
    using Sledding.Track.Kit;
    using UnityEngine;

    /// <summary>
    /// SelfTest's big show run, ridden by a bob, and the stillness checks of
    /// parked and seated sleds.
    /// </summary>
    public partial class SelfTest : MonoBehaviour
    {
        /// <summary>
        /// Places the start block 22 m above and 60 m behind c, then builds the run beside it. In
        /// play mode it stops after naming the gates, which leaves the run standing with no checks
        /// and no ride.
        /// </summary>
        private IEnumerator ShowBig(Player p, Vector3 c)
        {
            // Ride points in build order, one or more for each row, always taken along the second
            // lane (index 1) 1 m in from its -1 edge.
            List<Way> way = new List<Way>();
            Vector3 at = c + new Vector3(0f, 22f, -60f);
            p.PlacePiece(ZNetScene.instance.GetPrefab("sledkit_startblock_4").GetComponent<Piece>(), at, Quaternion.identity, false, false);
            // Gives the block's parts half a second to appear in KitPiece.Built before they are
            // gathered by distance.
            yield return new WaitForSeconds(0.5f);
            // The block's own parts, within its 8 m length (another run may stand within 60 m).
            List<KitPiece> made = KitPiece.Built.Where(k => Vector3.Distance(k.transform.position, at) < 8f).ToList();
            foreach (KitPiece k in made) this._built.Add(k.gameObject);
            // The first gate within 60 m; it may be null, and the naming and lane check below
            // allow for that.
            KitGate startGate = FindObjectsByType<KitGate>(FindObjectsSortMode.None).FirstOrDefault(g => Vector3.Distance(g.transform.position, at) < 60f);
            if (startGate != null) this._built.Add(startGate.gameObject);
            // OrderBy sorts from near to far, so Last picks the floor plate farthest from the
            // origin, which is the block's last row.
            Vector3 lastPos = made.Where(k => k.IsFloor).Select(k => k.transform.position).OrderBy(v => Vector3.Distance(v, at)).Last();
            // The lanes of a row all stand at the row's start, so these are the last row's floor
            // plates (at lastPos), sorted by U0.
            List<KitPiece> lane = made.Where(k => k.IsFloor && Vector3.Distance(k.transform.position, lastPos) < 0.5f).OrderBy(k => k.U0).ToList();
            // And the first row's, at the block's origin.
            List<KitPiece> inner = made.Where(k => k.IsFloor && Vector3.Distance(k.transform.position, at) < 0.5f).OrderBy(k => k.U0).ToList();
            // Index 1 is the second lane once plates are sorted by U0. This throws if fewer than
            // two plates matched, before the lane count check below can report it.
            AddLine(way, inner[1], inner[1].EdgeU(-1, 0f) + 1f);
            AddLine(way, lane[1], lane[1].EdgeU(-1, 0f) + 1f);
            Check(lane.Count == 4 && startGate != null, $"kit show big: a four-lane start block ({lane.Count} lanes, start gate {startGate != null})");
            // Two downhill rows, three straights and one uphill row follow the block.
            string[] rows = new string[] { "down10", "down10", "straight", "straight", "straight", "up10" };
            for (int i = 0; i < rows.Length; i++)
            {
                // Extends from lane 1's far end (s = 1) at its +1 edge. RowPlate then maps each
                // lane to its new plate, so lane[1] always points at the newest row.
                KitTools.Extend(p, lane[1].World(1f, lane[1].EdgeU(1, 1f), 0f), KitShape.Find(rows[i]));
                // Waits one frame so the extended plates exist before RowPlate looks for them.
                yield return null;
                lane = lane.Select(RowPlate).ToList();
                AddLine(way, lane[1], lane[1].EdgeU(-1, 0f) + 1f);
            }
            // The checkpoint and boost pad sit on the plate reached after the uphill row.
            KitGate checkpoint = this.KitGateAt("sledkit_gate_checkpoint", lane[1]);
            this.Pad("sledpad_boost", lane[1], 0.3f);
            // The funnel: the two middle lanes go on straight, and inward wedges stand beside them
            // in slots 0 and 3. This takes the run from four lanes to two.
            List<KitPiece> left = new List<KitPiece> { null, this.Next(lane[1], "straight"), this.Next(lane[2], "straight"), null };
            left[0] = this.Beside(left[1], -1, "sledkit_wedge_in_left");
            left[3] = this.Beside(left[2], 1, "sledkit_wedge_in_right");
            this.Part(left[1], 1, "sledkit_divider");
            this.Part(left[0], -1, "sledkit_bank");
            this.Part(left[3], 1, "sledkit_bank");
            AddLine(way, left[1], left[1].EdgeU(-1, 0f) + 1f);
            // Only the two middle plates carry on from here. Index 0 is the ridden lane and index
            // 1 is the curve's outside.
            List<KitPiece> row = new List<KitPiece> { left[1], left[2] };
            row = this.Row(row, "straight");
            yield return this.StartCoroutine(this.Banks(row));
            this.Part(row[0], 1, "sledkit_divider");
            AddLine(way, row[0], row[0].EdgeU(-1, 0f) + 1f);
            // Keeps each curve row so the check below can see whether the outside's sides were
            // carried along.
            List<KitPiece[]> curve = new List<KitPiece[]>();
            for (int i = 0; i < 4; i++)
            {
                KitTools.Extend(p, row[0].World(1f, row[0].EdgeU(1, 1f), 0f), KitShape.Find("left22"));
                yield return null;
                row = row.Select(RowPlate).ToList();
                curve.Add(row.ToArray());
                // The two leaning walls go only on the first curve plate. The check later expects
                // every later extension to have brought them with it.
                if (i == 0)
                {
                    this.Part(row[1], 1, "sledkit_wall_75");
                    this.Part(row[1], 1, "sledkit_wall_60");
                }
                AddLine(way, row[0], row[0].EdgeU(-1, 0f) + 1f);
            }
            // Outward wedges widen the run back to four lanes after the curve.
            List<KitPiece> right = new List<KitPiece> { null, this.Next(row[0], "straight"), this.Next(row[1], "straight"), null };
            right[0] = this.Beside(right[1], -1, "sledkit_wedge_out_left");
            right[3] = this.Beside(right[2], 1, "sledkit_wedge_out_right");
            this.Part(right[0], -1, "sledkit_bank");
            this.Part(right[3], 1, "sledkit_bank");
            AddLine(way, right[1], right[1].EdgeU(-1, 0f) + 1f);
            // Four straight lanes, with banks added by Banks, and the finish gate on the ridden
            // lane.
            List<KitPiece> outer = new List<KitPiece> { null, this.Next(right[1], "straight"), this.Next(right[2], "straight"), null };
            outer[0] = this.Beside(outer[1], -1, "sledkit_straight");
            outer[3] = this.Beside(outer[2], 1, "sledkit_straight");
            yield return this.StartCoroutine(this.Banks(outer));
            AddLine(way, outer[1], outer[1].EdgeU(-1, 0f) + 1f);
            KitGate finish = this.KitGateAt("sledkit_gate_finish", outer[1]);
            // Four rows of straw, each put by NextSlot at the end of the previous plate that lies
            // away from the curve's last row. Null slots stay null through the Select.
            for (int i = 0; i < 4; i++)
            {
                List<KitPiece> swing = outer.Select(o => o == null ? null : this.NextSlot(o, row[0].transform.position)).ToList();
                yield return this.StartCoroutine(this.Banks(swing));
                outer = swing;
                AddLine(way, outer[1], outer[1].EdgeU(-1, 0f) + 1f, true);
            }
            if (startGate != null) this.Name(startGate.gameObject, "Big");
            this.Name(checkpoint.gameObject, "Big");
            this.Name(finish.gameObject, "Big");
            yield return new WaitForSeconds(1f);
            if (this._play) yield break;
            // Counts every plate within 60 m, so pieces of another run standing close by are
            // counted too.
            int total = KitPiece.Built.Count(k => Vector3.Distance(k.transform.position, at) < 60f);
            this._report.Add($"kit show big: {total} plates");
            // Each curve row's outside plate must show three sides on its +1 side, the bank and
            // both walls. A missing plate is printed as -1.
            Check(curve.All(r => r[1] != null && r[1].SidesOn(1).Count() == 3), $"kit show big: the steep curve's outside, bank and two leaning walls, came along with every extension ({string.Join(",", curve.Select(r => r[1] != null ? r[1].SidesOn(1).Count() : -1))})");
            yield return this.StartCoroutine(this.MainShot("show_big", Look(curve[1][0].transform.position, 160f, 38f, 22f)));
            yield return this.StartCoroutine(this.MainShot("show_big_start", Look(inner[1].World(0.5f, 0f, 0f), 200f, 14f, 7f)));
            yield return this.StartCoroutine(this.MainShot("show_big_curve", Look(curve[2][1].transform.position, 100f, 12f, 6f)));
            // The bob starts 0.3 m above the seventh ride point and faces along that point's
            // direction.
            Sled bob = this.Spawn("bob", way[6].P + Vector3.up * 0.3f, Yaw(way[6].F));
            yield return this.StartCoroutine(this.Board(p, bob));
            RideResult ride = default;
            // Steering is a constant 0. The ride result is captured by the callback into ride.
            yield return this.StartCoroutine(this.RideLine(p, bob, way, (float _) => 0f, 60f, delegate (RideResult r)
            {
                ride = r;
            }, null, "show big"));
            // The first point marked Straw. Each point counts as 0.25 m of run, so index 200 gives
            // strawFrom 50 m.
            int strawIndex = way.FindIndex(w => w.Straw);
            float strawFrom = strawIndex * 0.25f;
            float bobSecs = bob != null ? bob.LastRunSeconds : 0f;
            this._report.Add($"kit show big: bob rode {ride.End:0} m (straw from {strawFrom:0}), top {ride.Top * 3.6f:0} km/h, timed {bobSecs:0.00} s, seated {ride.Seated}, whole {ride.Whole}");
            // Passes when the rider stayed seated, the sled stayed whole, the ride ended no more
            // than 6 m short of the straw, and the timer read over 2 s.
            Check(ride.Seated && ride.Whole && ride.End >= strawFrom - 6f && bobSecs > 2f, $"kit show big: a bob races the wide run through checkpoint, funnel and steep curve to the finish ({ride.Top * 3.6f:0} km/h, {bobSecs:0.00} s)");
            yield return this.StartCoroutine(this.StandUp(p));
            Kill(bob);
            foreach (KitGate gate in FindObjectsByType<KitGate>(FindObjectsSortMode.None))
            {
                // 22500 is 150 m squared, so every gate within 150 m of the block is added to
                // _built before ClearRun.
                if ((gate.transform.position - at).sqrMagnitude < 22500f) this._built.Add(gate.gameObject);
            }
            this.ClearRun();
        }

        // The straw plate in the slot at a plate's open end: the end away from where the run came from.
        private KitPiece NextSlot(KitPiece t, Vector3 from)
        {
            // A point on the plate's middle line at length fraction s.
            Vector3 At(float s) => t.World(s, MidU(t, s), 0f);
            // Picks the end farther from `from`, and a tie picks s = 1. The aim direction runs
            // from 0.05 inside that end out through it: for e = 1 it goes from s = 0.95 to s = 1,
            // and for e = 0 from s = 0.05 to s = 0.
            float e = (At(1f) - from).sqrMagnitude >= (At(0f) - from).sqrMagnitude ? 1f : 0f;
            // Aimed 0.4 m past the middle of that end, along the plate.
            return Kit("sledkit_straw", At(e) + (At(e) - At(Mathf.Abs(e - 0.05f))).normalized * 0.4f);
        }

        /// <summary>
        /// Runs in two passes: first every kind of sled parked on both grounds at once, then each
        /// kind seated, one at a time. TrackBed.Suppress stays true from setup to the very end.
        /// </summary>
        private IEnumerator StillScene(Player p)
        {
            Vector3 site = new Vector3(-170f, 0f, 42f);
            yield return this.StartCoroutine(this.Travel(p, site + new Vector3(0f, 0f, -6f)));
            // The scene is built on the spot FlatSpot returns, not on the raw site, and 60 m
            // around it is cleared.
            Vector3 spot = SelfTest.FlatSpot(site, 14f, 0.8f);
            this.ClearArea(spot, 60f);
            this.ClearStatic(spot, 60f);
            TrackBed.Suppress = true;
            p.m_noPlacementCost = true;
            string[] kinds = new string[] { "wood", "bronze", "silver", "great", "bob" };
            // A comma list in STILLSLED replaces the default kinds, and its names are passed to
            // Spawn as they stand.
            string want = SelfTest.Var("STILLSLED");
            if (!string.IsNullOrEmpty(want)) kinds = want.Split(',');
            // The lane gets one more straight plate for each kind, so kind i parks on lane[i + 1].
            KitPiece start = this.Kit("sledkit_straight", spot + new Vector3(0f, 1.5f, 12f), 90f, true);
            List<KitPiece> lane = new List<KitPiece> { start };
            for (int i = 0; i < kinds.Length; i++) lane.Add(this.Next(lane[lane.Count - 1], "straight"));
            List<(string, Sled)> cases = new List<(string, Sled)>();
            for (int i = 0; i < kinds.Length; i++)
            {
                // Meadow sleds stand 3.5 m apart from x = -8, so five kinds sit at -8, -4.5, -1,
                // 2.5 and 6, each 0.3 m above the ground.
                Vector3 ground = spot + new Vector3(-8f + i * 3.5f, 0f, 0f);
                ground.y = ZoneSystem.instance.GetGroundHeight(ground) + 0.3f;
                cases.Add(("meadow", this.Spawn(kinds[i], ground, 160f)));
                KitPiece floor = lane[i + 1];
                // The plate sled sits mid-length, 1 m in from U0, 0.3 m up, and turned to the
                // plate's yaw.
                cases.Add(("plate", this.Spawn(kinds[i], floor.World(0.5f, floor.U0 + 1f, 0.3f), floor.transform.eulerAngles.y)));
            }
            Stand(p, spot + new Vector3(0f, 0f, -8f));
            // STILLTRACE picks one case by index to trace during the 5 s settle. The index counts
            // both grounds, so 0 is the first meadow sled and 1 is the first plate sled.
            if (int.TryParse(SelfTest.Var("STILLTRACE"), out int traced) && traced < cases.Count) Sled.TraceStill = cases[traced].Item2;
            yield return new WaitForSeconds(5f);
            Sled.TraceStill = null;
            List<StillRec> watch = cases.Select(x => new StillRec(x.Item2)).ToList();
            float begin = Time.time;
            // Samples every sled once per frame, at the frame's end, for 6 s after the settle.
            while (Time.time - begin < 6f)
            {
                yield return new WaitForEndOfFrame();
                foreach (StillRec s in watch) s.Add();
            }
            for (int i = 0; i < cases.Count; i++)
            {
                StillRec s = watch[i];
                this._report.Add($"still {cases[i].Item2?.Spec.Id} parked on the {cases[i].Item1}: {s}");
                // Parked limits are a spread under 1 and a tilt under 0.05.
                this.Check(s.Spread < 1f && s.Tilt < 0.05f, $"still: a parked {cases[i].Item2?.Spec.Id} on the {cases[i].Item1} stands still (moves {s.Spread:0.00} mm, tilts {s.Tilt:0.000}°)");
            }
            foreach ((string, Sled) x in cases) Kill(x.Item2);
            foreach (string kind in kinds)
            {
                foreach (bool onFloor in new bool[] { false, true })
                {
                    // Every seated test reuses the first lane plate, or the meadow 4 m ahead of
                    // the spot.
                    Vector3 at = onFloor ? lane[1].World(0.5f, lane[1].U0 + 1f, 0.3f) : spot + new Vector3(0f, 0f, 4f);
                    if (!onFloor) at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.3f;
                    Sled sled = this.Spawn(kind, at, onFloor ? lane[1].transform.eulerAngles.y : 0f);
                    yield return new WaitForSeconds(1f);
                    Stand(p, at + Vector3.right * 1.2f);
                    // On a plate, the rider is set onto it beside the sled, moving both the
                    // transform and the body, before sitting in seat 0.
                    if (onFloor) p.transform.position = p.m_body.position = at + Vector3.right * 0.5f + Vector3.up * 0.4f;
                    yield return this.StartCoroutine(this.Sit(p, sled, 0));
                    yield return new WaitForSeconds(3f);
                    StillRec seated = new StillRec(sled);
                    begin = Time.time;
                    // Samples for 5 s after a 3 s settle with the rider seated.
                    while (Time.time - begin < 5f)
                    {
                        yield return new WaitForEndOfFrame();
                        seated.Add();
                    }
                    string ground2 = onFloor ? "plate" : "meadow";
                    this._report.Add($"still {kind} seated on the {ground2}: {seated}");
                    // Feet reports and photos are taken on the meadow only. A second rider
                    // position is checked when the sled has more than one seat.
                    if (!onFloor)
                    {
                        this._report.Add($"still {kind} rider's feet in the sled: {SelfTest.Feet(p, sled)}");
                        Vector3 aim = sled.transform.position + Vector3.up * 0.4f;
                        float heading = sled.transform.eulerAngles.y;
                        yield return this.StartCoroutine(this.MainShot("feet_" + kind + "_side", SelfTest.Look(aim, heading + 70f, 2.6f, 0.5f)));
                        yield return this.StartCoroutine(this.MainShot("feet_" + kind + "_low", SelfTest.Look(aim, heading + 30f, 2.4f, -0.15f)));
                        if (sled.m_seats.Length > 1)
                        {
                            yield return this.StartCoroutine(this.StandUp(p));
                            Stand(p, sled.transform.position + sled.transform.right * 1.2f);
                            yield return this.StartCoroutine(this.Sit(p, sled, 1));
                            yield return new WaitForSeconds(1f);
                            this._report.Add($"still {kind} second rider's feet in the sled: {SelfTest.Feet(p, sled)}");
                            yield return this.StartCoroutine(this.MainShot("feet_" + kind + "_back", SelfTest.Look(aim, heading + 110f, 2.6f, 0.4f)));
                        }
                    }
                    // Seated limits are looser than parked ones: a spread under 2 and a tilt under
                    // 0.1.
                    this.Check(seated.Spread < 2f && seated.Tilt < 0.1f, $"still: seated on a {kind} standing on the {ground2}, it stands still (moves {seated.Spread:0.00} mm, tilts {seated.Tilt:0.000}°)");
                    yield return this.StartCoroutine(this.StandUp(p));
                    Kill(sled);
                    yield return new WaitForSeconds(0.5f);
                }
            }
            // StillLook runs inside Safe, and the cleanup and the reset of Suppress come after it.
            yield return this.StartCoroutine(this.Safe(this.StillLook(p, spot)));
            this.ClearRun();
            TrackBed.Suppress = false;
        }
    }
}
