using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Sledding.Gameplay;
using Sledding.Track;
using UnityEngine;

namespace Sledding.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        // Times runs down a named track. The finish keeps each time with the checkpoints' splits.
        // A run that misses a checkpoint does not count. The scoreboard shows the best time.
        private IEnumerator TimedTrack(Player p, Vector3 c)
        {
            List<Way> line = null;
            var race = new List<GameObject>();
            yield return StartCoroutine(LayClear(TimedCourse, c - Vector3.forward * 30f + Vector3.right * 44f, 0f,
                (ways, starts, pieces) => { line = ways; race = pieces; }));
            // Pieces 0, 3, 7 and 10 answer to the test track, and 5 to another. The finish at 10
            // is expected to carry two splits, from the checkpoints at 3 and 7 between start and
            // finish.
            var test = race[0].GetComponent<SledGate>();
            var rival = race[5].GetComponent<SledGate>();
            var finish = race[10].GetComponent<SledGate>();
            foreach (var gate in new[] { race[0], race[3], race[7], race[10] })
                Name(gate, "Test track");
            Name(race[5], "Another track");
            var board = Place(ZNetScene.instance.GetPrefab("sledrace_board"),
                race[10].transform.TransformPoint(new Vector3(7f, 0f, 2f)), race[10].transform.rotation * Quaternion.Euler(0f, -90f, 0f));
            _built.Add(board);

            // Named gates: each one's name says which track it answers to.
            yield return new WaitForSeconds(2f);
            Check(test.Track == "Test track" && rival.Track == "Another track",
                "race timing: gates are named like portals ('" + test.Track + "', '" + rival.Track + "')");

            // Down the whole chain: timed at the finish, with both checkpoints' times.
            var sled = Spawn("silver", line[1].P + Vector3.up * 0.3f, Yaw(line[1].F));
            yield return StartCoroutine(Board(p, sled));
            var ride = new RideResult();
            yield return StartCoroutine(RideLine(p, sled, line, _ => 0f, 40f,
                got => ride = got, null, null));
            yield return new WaitForSeconds(0.5f);
            // Unity's null check catches a sled destroyed during the ride. It reads as 0 s, which
            // fails the check below.
            float timed = (sled != null) ? sled.LastRunSeconds : 0f;
            _report.Add("race timing: run 1 timed " + timed.ToString("0.00") + " s; finish keeps " +
                        finish.Best.ToString("0.00") + " s (" + finish.Top.Count + " times, splits " +
                        string.Join(",", finish.BestSplits.Select(v => v.ToString("0.00")).ToArray()) +
                        "), the other track's finish " + rival.Best.ToString("0.00") + " s");
            // Over 2 s means a real run, not an instant finish. The finish's best must match the
            // sled's own time within 0.01 s. The other track's finish must have recorded nothing
            // (Best still 0 or less).
            Check(timed > 2f && Mathf.Abs(finish.Best - timed) < 0.01f && finish.BestSplits.Length == 2 && rival.Best <= 0f,
                "race timing: timed at its own track's finish only, with both checkpoints' times (" +
                timed.ToString("0.00") + " s, " + finish.BestSplits.Length + " splits, the other finish " +
                rival.Best.ToString("0.00") + ")");
            yield return StartCoroutine(StandUp(p));
            Kill(sled);

            // The same run again with one more checkpoint of the track placed off the run:
            // a run that misses it does not count.
            var gap = Place(ZNetScene.instance.GetPrefab("sledrun_checkpoint"),
                c + new Vector3(70f, 2f, 20f), Quaternion.identity);
            _built.Add(gap);
            // The checkpoint is named a frame after it is placed, and the run starts only after
            // the wait below.
            yield return null;
            Name(gap, "Test track");
            yield return new WaitForSeconds(4f);
            sled = Spawn("silver", line[1].P + Vector3.up * 0.3f, Yaw(line[1].F));
            yield return StartCoroutine(Board(p, sled));
            yield return StartCoroutine(RideLine(p, sled, line, _ => 0f, 40f,
                got => ride = got, null, null));
            yield return new WaitForSeconds(0.5f);
            // Top.Count staying at 1 means only run 1 is kept. A sled destroyed during the ride is
            // accepted too.
            Check(finish.Top.Count == 1 && (sled == null || sled.LastRunSeconds <= 0f),
                "race timing: a run that missed a checkpoint of the track does not count (" + finish.Top.Count + " times kept)");
            yield return StartCoroutine(StandUp(p));
            Kill(sled);
            gap.GetComponent<ZNetView>().Destroy();

            // The scoreboard shows the board's track with its best time.
            var stand = board.GetComponent<SledBoard>();
            stand.Refresh();
            yield return new WaitForSeconds(1f);
            string shown = stand.Shown.Replace("\n", " | ");
            _report.Add("race board: '" + shown + "'");
            // Sled.Clock is the board's own formatting, so the text matches exactly.
            Check(shown.Contains("Test track") && shown.Contains(Sled.Clock(finish.Best)),
                "race board: the scoreboard shows the track with its best time (" + Sled.Clock(finish.Best) + ")");

            yield return StartCoroutine(MainShot("race_board", Look(board.transform.position + Vector3.up * 2f,
                Yaw(-board.transform.forward), 5f, 0.5f)));
            ClearRun();
        }

        // Side walls along a row of track pieces: they join into one wall, the other bank's
        // walls join only their own side, a bob rides the walled row to the straw, and a wall
        // taken out leaves its neighbours running out where it stood.
        private IEnumerator WallRow(Player p, Vector3 c)
        {
            List<Way> line = null;
            var row = new List<GameObject>();
            yield return StartCoroutine(LayClear(WallRowCourse, c - Vector3.forward * 46f - Vector3.right * 40f, 0f,
                (ways, starts, pieces) => { line = ways; row = pieces; }));
            yield return new WaitForSeconds(1f);
            var walls = new List<CurveWall>();
            // Right-side walls on pieces 3 to 12 make ten walls. The frame between them lets each
            // wall see the one laid before it.
            for (int i = 3; i <= 12; i++)
            {
                Wallify(row[i], 1, walls);
                yield return null;
            }
            // Two left-side walls beside the first two pieces, to check the sides do not join
            // across.
            Wallify(row[3], -1, walls);
            Wallify(row[4], -1, walls);
            yield return new WaitForSeconds(1.5f);
            // Where keeps the order walls were added, so right[0] sits on piece 3 and right[9] on
            // piece 12.
            var right = walls.Where(w => w.Side == 1).ToList();
            var left = walls.Where(w => w.Side == -1).ToList();
            // One token per wall: the side (L/R), then the start (= full height, / running out),
            // then the end (= full, | running out).
            string shape = string.Join(" ", walls.Select(w => (w.Side < 0 ? "L" : "R") + (w.FullStart ? "=" : "/") + (w.FullEnd ? "=" : "|")).ToArray());
            _report.Add("race walls: " + walls.Count + " walls (" + right.Count + " right, " + left.Count + " left), ends " + shape);
            bool whole = right.Count == 10 && !right[0].FullStart && right[0].FullEnd && !right[9].FullEnd && right[9].FullStart &&
                         right.Skip(1).Take(8).All(w => w.FullStart && w.FullEnd);
            Check(whole, "race walls: a row of side walls on straights, slopes and curves is one wall: full height through every joint, running out only at its ends");
            Check(left.Count == 2 && !left[0].FullStart && left[0].FullEnd && left[1].FullStart && !left[1].FullEnd,
                "race walls: a wall on the other bank beside it joins only its own side's neighbour");
            // The tops of neighbouring walls meet at the joints.
            float widest = 0f;
            // Keeps the widest gap between one wall's top end and the next wall's top start. It
            // must stay under 5 cm.
            for (int i = 0; i + 1 < right.Count; i++)
            {
                Vector3 e = TopEnd(right[i], true), s = TopEnd(right[i + 1], false);
                widest = Mathf.Max(widest, Vector3.Distance(e, s));
            }
            _report.Add("race walls: the tops meet within " + (widest * 100f).ToString("0.0") + " cm at the joints");
            Check(widest < 0.05f, "race walls: the wall's top runs on smoothly from piece to piece (" + (widest * 100f).ToString("0.0") + " cm at the worst joint)");
            yield return StartCoroutine(MainShot("race_wallrow", Look(row[8].transform.position, 150f, 16f, 8f)));
            yield return StartCoroutine(MainShot("race_wallrow_close", Look(row[7].transform.position + Vector3.up, 250f, 7f, 3f)));

            // The walls through a ride: a bob comes down the line to the straw inside the walls.
            var sled = Spawn("bob", line[2].P + Vector3.up * 0.3f, Yaw(line[2].F));
            yield return StartCoroutine(Board(p, sled));
            var r = new RideResult();
            yield return StartCoroutine(RideLine(p, sled, line, _ => 0f, 60f,
                got => r = got, null, "wallrow"));
            // Ways are counted at 0.25 m each to compare with r.End in metres: straw from way 200
            // is 50 m. Without straw, FindIndex gives -1, i.e. -0.25 m.
            float strawAt = line.FindIndex(w => w.Straw) * 0.25f;
            _report.Add("race walls: bob rode " + r.End.ToString("0") + " m (straw from " + strawAt.ToString("0") + "), top " +
                        (r.Top * 3.6f).ToString("0") + " km/h, highest " + r.MaxUp.ToString("0.00") + " m up, off the run " + r.OffRun +
                        ", seated " + r.Seated + ", whole " + r.Whole);
            // The bob must end no more than 4 m short of the straw and be off the run more than 10
            // times at most.
            Check(r.Seated && r.Whole && r.End >= strawAt - 4f && !(r.OffRun > 10),
                "race walls: a bob at " + (r.Top * 3.6f).ToString("0") + " km/h along the walled row: in the run to the straw");
            yield return StartCoroutine(StandUp(p));
            Kill(sled);
            // right[5] is on piece 8, so the neighbours checked below are right[4] (piece 7) and
            // right[6] (piece 9). Their far ends must stay full.
            right[5].GetComponent<ZNetView>().Destroy();   // take one out of the row

            // A wall taken out of the row: the walls either side run out where it stood.
            yield return new WaitForSeconds(0.5f);
            Check(!right[4].FullEnd && !right[6].FullStart && right[4].FullStart && right[6].FullEnd,
                "race walls: a wall taken out of the row: the walls either side run out where it stood");
            ClearRun();
            yield return new WaitForSeconds(0.5f);
            yield return StartCoroutine(Safe(FieldWays(p, c)));
        }

        private struct Frame
        {
            public float T;
            public float Dt;
            public Vector3 Cam;
            public Vector3 Sled;
            public Vector3 Up;
            public Vector3 Fwd;
            public Vector3 Player;
            public Quaternion CamRot;
        }

        private struct RideResult
        {
            /// <summary>
            /// Top is in m/s; the reports multiply by 3.6 for km/h.
            /// </summary>
            public float Top;
            public float Air;
            public float WorstLane;
            public float End;
            public float MaxUp;
            public int OffRun;
            public bool Seated;
            public bool Whole;
        }

        private struct Way
        {
            public Vector3 P;
            public Vector3 F;
            public bool Straw;
            public float Half;

            /// <summary>A point at a place, facing along a yaw.</summary>
            public Way(Vector3 p, float yaw) : this() { P = p; F = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward; }
        }

        // A curve wall set on a run piece and fitted to one of its sides, as the hammer fits it; listed with the others.
        private void Wallify(GameObject piece, int side, List<CurveWall> walls)
        {
            var go = Place(ZNetScene.instance.GetPrefab(CurveWall.Prefab), piece.transform.position, piece.transform.rotation);
            _built.Add(go);
            var wall = go.GetComponent<CurveWall>();
            wall.Fit(piece.GetComponent<SledTrack>(), side);
            walls.Add(wall);
        }
    }
}
