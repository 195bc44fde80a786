using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Sledding.Core;
using Sledding.Gameplay;
using Sledding.Track;
using UnityEngine;

namespace Sledding.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        private IEnumerator MountainScene(Player p, bool steep = false)
        {
            var start = new Vector3(-680, 0, 640);
            if (steep)
            {
                // Find the steepest ground near the test slope and go there.
                var steepest = SteepestNear(start, 300f, out float sl);
                _report.Add($"steep: the steepest ground near the test slope: {sl:0}° at ({steepest.x:0},{steepest.z:0})");
                start = steepest;
                yield return StartCoroutine(Travel(p, start));
                // Step uphill while the ground stays steep, then on a little further.
                for (int i = 0; i < 40; i++)
                {
                    // Step uphill at least seven times. After that, stop once the slope drops
                    // under 38°.
                    Downhill(start, out var s);
                    if (i > 6 && s < 38) break;
                    start -= Downhill(start, out _);
                }
                for (int i = 0; i < 30; i++) start -= Downhill(start, out _);
            }
            yield return StartCoroutine(Travel(p, start));
            ClearArea(start, 170);
            // Pieces left about, other than sleds and track, would get in the way of the run.
            foreach (var p0 in FindObjectsByType<Piece>(FindObjectsSortMode.None))
            {
                // The radius is measured flat, on x and z only. Sleds and track are spared.
                if (p0 == null || Utils.DistanceXZ(p0.transform.position, start) >= 170) continue;
                if (p0.GetComponent<Sled>() != null || p0.GetComponent<SledTrack>() != null) continue;
                p0.GetComponent<ZNetView>()?.Destroy();
            }
            yield return new WaitForSeconds(1f);
            yield return StartCoroutine(Safe(AlignChecks(start)));
            start.y = ZoneSystem.instance.GetGroundHeight(start);
            // The run starts thirty steps down the fall line from here.
            var bottom = start;
            for (int i = 0; i < 30; i++) bottom += Downhill(bottom, out _);
            bottom.y = ZoneSystem.instance.GetGroundHeight(bottom);
            Downhill(bottom, out var slopeHere);
            // A temporary probe takes the track's alignment at the bottom. Only its yaw is kept.
            var align = new GameObject("sledrun_probe").transform;
            align.position = bottom;
            TrackPlacement.Align(align);
            var yaw = align.rotation.eulerAngles.y;
            Destroy(align.gameObject);
            // The nearest of the four entry slopes wins, e.g. 27° picks 30°. On a tie such as 25°,
            // the stable sort keeps the earlier one, so 20°.
            float entry = new[] { 10f, 20f, 30f, 40f }.OrderBy(e => Mathf.Abs(Mathf.DeltaAngle(slopeHere, e))).First();
            _report.Add($"mountain: the run starts {Vector3.Distance(start, bottom):0} m down the fall line, on {slopeHere:0}°, entry at {entry}°");

            // --- The run: piece on piece down the fall line, each fitted to the ground ahead.
            var line = new List<Way>();
            var ids = new List<string>();
            var at = bottom;
            void Add(string id)
            {
                ids.Add(id);
                // An empty id adds up to four points in place without moving on. It stops once the
                // points would cover 6 m.
                if (id == "")
                {
                    for (int i = 0; i < 4 && line.Count * TrackSpec.PieceLength < 6; i++) line.Add(new Way(at, yaw));
                }
                else
                {
                    // The piece is laid, and the next one starts at its end.
                    Lay(new[] { id }, at, yaw, line);
                    var laid = _built[_built.Count - 1].GetComponent<SledTrack>();
                    at = laid.transform.TransformPoint(laid.m_endPos);
                }
            }
            Add("entry_" + entry);
            float slope = entry;
            int mergeI = -1;     // the run's index where the left-hand entry joins it
            for (int i = 0; i < (steep ? 45 : 30); i++)
            {
                // --- The left-hand entry: where the run lies flush with the ground at its
                // left side, a side entry joins it there.
                float rising = at.y - ZoneSystem.instance.GetGroundHeight(at - Quaternion.Euler(0, yaw, 0) * Vector3.right * 3f);
                // Only on the gentle run, and only once. Not in the first two pieces, only at 20°
                // or steeper, and only where the ground 3 m to the left is within 0.4 m of the
                // run.
                if (!steep && mergeI < 0 && i >= 2 && slope >= 20f && Mathf.Abs(rising) < 0.4f)
                {
                    mergeI = line.Count;
                    Add("merge_left_" + slope);
                    // Skipping BestFit keeps the slope unchanged, so the next piece continues from
                    // the merge piece's slope.
                    continue;
                }
                // After the fifth piece, the run stops once the ground 10 m ahead is under 8° and
                // the run is at 20° or less.
                if (i > 4 && GroundSlopeAhead(at, yaw, 10f) < 8f && slope <= 20f) break;
                if (steep && i > 40) break;
                var id = BestFit(at, yaw, slope);
                if (Blocked(at, yaw, id))
                {
                    _report.Add($"mountain: a rock stands in the way after {ids.Count} pieces; the run levels out there");
                    break;
                }
                // The next piece is fitted from where this one ends, not where it starts.
                slope = TrackSpec.Find(id).Slope1;
                Add(id);
            }
            // Bend the run back to level, ten degrees at a time.
            while (slope > 0)
            {
                Add("dip_" + slope + "_" + (slope - 10));
                slope -= 10;
            }
            for (int i = 0; i < 4; i++)
            {
                // Stop short where the ground ahead rises over the run.
                if (i >= 2)
                {
                    var next = at + Quaternion.Euler(0, yaw, 0) * Vector3.forward * 4f;
                    if (ZoneSystem.instance.GetGroundHeight(next) > next.y + 1.5f) break;
                }
                Add("brake");
            }
            // How far the floor sits under the ground it was laid on.
            float minClearance = line.Min(w => w.P.y - ZoneSystem.instance.GetGroundHeight(w.P));
            float drop = line[0].P.y - line[line.Count - 1].P.y;
            if (mergeI < 0) _report.Add("mountain: nowhere flush enough for a side entry");
            _report.Add($"mountain: {ids.Count} pieces ({string.Join(" ", ids)}), {line.Count * 0.25f:0} m of run, {drop:0} m down; the floor at most {-minClearance:0.00} m under the slope as it was");
            // Every 120 points the player stops 4 m right of the run, and every fortieth point
            // within 120 either side is cleared. The end gets its own stop below.
            for (int from = 0; from < line.Count; from += 120)
            {
                yield return StartCoroutine(Travel(p, line[from].P + Vector3.Cross(Vector3.up, line[from].F) * 4));
                for (int i = Mathf.Max(0, from - 120); i < Mathf.Min(line.Count, from + 120); i += 40)
                    ClearArea(line[i].P, 14);
            }
            yield return StartCoroutine(Travel(p, line[line.Count - 1].P + Vector3.Cross(Vector3.up, line[line.Count - 1].F) * 4));
            for (int i = Mathf.Max(0, line.Count - 160); i < line.Count; i += 40)
                ClearArea(line[i].P, 14);
            yield return StartCoroutine(Travel(p, line[0].P + Vector3.Cross(Vector3.up, line[0].F) * 4));
            yield return new WaitForSeconds(4f);
            // Anything solid by the run that is neither track nor terrain gets reported.
            var seen = new HashSet<string>();
            // Every fourth point is probed on all layers, triggers aside. The set reports each
            // object once, at the first place it turns up.
            for (int i = 0; i < line.Count; i += 4)
                foreach (var c in Physics.OverlapSphere(line[i].P + line[i].F * 0 + Vector3.up * 0.6f, 2.2f, ~0, QueryTriggerInteraction.Ignore))
                {
                    if (c == null || SledTrack.Of(c) != null || c.gameObject.layer == LayerMask.NameToLayer("terrain")) continue;
                    var s = $"{c.transform.root.name}/{c.name} ({LayerMask.LayerToName(c.gameObject.layer)}, {c.GetType().Name})";
                    if (seen.Add(s)) _report.Add($"mountain: by the run at {i * 0.25f:0} m: {s}");
                }
            float hump = float.MinValue;
            foreach (var w in line)
                foreach (float lat in new[] { -0.7f, 0f, 0.7f })
                {
                    // Ground is sampled at the centre and 0.7 m either side. A positive value
                    // means ground above the floor, and it must stay under 5 cm.
                    var probe = w.P + Vector3.Cross(Vector3.up, w.F) * lat;
                    hump = Mathf.Max(hump, ZoneSystem.instance.GetGroundHeight(probe) - probe.y);
                }
            Check(hump < 0.05f, $"mountain: no hump of the slope pokes up into the trough (highest {hump:0.00} m over the floor)");
            yield return StartCoroutine(MainShot("mountain_run", Look(line[line.Count / 3].P, 110, 26, 14)));

            // Ride down the run from above its start, on the sled MOUNTSLED names.
            string sledId = Var("MOUNTSLED");
            if (string.IsNullOrEmpty(sledId)) sledId = "silver";
            var top = bottom;
            // Fifteen steps back up the fall line from where the run begins.
            for (int i = 0; i < 15; i++) top -= Downhill(top, out _);
            if (steep)
            {
                // Start on the run itself, a little way down.
                yield return StartCoroutine(Safe(RideIn(p, sledId, line[3].P + Vector3.up * 0.3f, line, "wall", 0)));
            }
            else
            {
                yield return StartCoroutine(Safe(RideIn(p, sledId, top, line, "mouth", 0)));
            }
            if (mergeI >= 0)
            {
                // From the side: six steps up the slope beside the left-hand entry.
                var w = line[mergeI + 12];
                // Cross(up, F) points right, so this is 6 m to the run's left, where the side
                // entry joins.
                var gully = w.P - Vector3.Cross(Vector3.up, w.F) * 6;
                for (int i = 0; i < 6; i++) gully -= Downhill(gully, out _);
                yield return StartCoroutine(Safe(RideIn(p, sledId, gully, line, "side", mergeI)));
            }

            ClearRun();
        }

        /// <summary>The props on a floor of plates: a bumper, a patch of slush, a wall
        /// that slides and a bar that turns.</summary>
        private IEnumerator ObstacleScene(Player p, Vector3 c)
        {
            var start = c + new Vector3(30, 0, 18);
            // The plates sit 0.4 m over the highest ground along the 36 m they cover.
            start.y = HighestGround(start, -4, 32, 6) + 0.4f;
            // Level run, plenty of room to ride it out.
            ClearArea(start + Vector3.forward * 14, 30);
            // Nine rows of three plates, 4 m apart, covering x from -4 to 4 and z from -4 to 28.
            for (int d = -4; d < 32; d += 4)
                for (int s = -1; s <= 1; s++)
                    AddPart("sledrun_plate_0", start + new Vector3(s * 4, 0, d));
            AddPart("sledprop_bumper", start + new Vector3(-4, 0, 12));
            AddPart("sledpad_slush", start + new Vector3(0, 0.01f, 6));
            var wall = AddPart("sledprop_wall", start + new Vector3(0, 0, 22));
            var spinner = AddPart("sledprop_spinner", start + new Vector3(4, 0, 12));
            yield return new WaitForSeconds(1.5f);
            yield return StartCoroutine(MainShot("race_obstacles",
                Look(start + new Vector3(0, 0, 14), 200, 18, 9)));

            // The moving wall slides across the floor; the bar turns.
            var wallProp = wall.GetComponent<SledProp>();
            var spinProp = spinner.GetComponent<SledProp>();
            float spin0 = spinProp.MoverYaw;
            float mn = float.MaxValue, mx = float.MinValue, ran = 0;
            // The wall's local x is sampled every frame for 3.6 s. Its spread is how far the wall
            // slid.
            while (ran < 3.6f) { mn = Mathf.Min(mn, wallProp.MoverLocal.x); mx = Mathf.Max(mx, wallProp.MoverLocal.x); yield return null; ran += Time.deltaTime; }
            float swept = mx - mn;
            float turned = Mathf.Abs(Mathf.DeltaAngle(spin0, spinProp.MoverYaw));
            _report.Add($"race obstacles: the wall slid {swept:0.0} m in {3.6f:0.0} s, the bar turned {turned:0}°");
            Check(swept > 4f && turned > 60f, $"race obstacles: the moving wall slides across and the bar turns ({swept:0.0} m, {turned:0}°)");
            // The slide must move with every physics step: read the marker after each one.
            var jerkS = new List<float>();
            for (int i = 0; i < 150; i++)
            {
                yield return new WaitForFixedUpdate();
                jerkS.Add(wallProp.MoverLocal.x);
            }
            float rms = 0, zero = 0;
            for (int i = 2; i < jerkS.Count; i++)
            {
                float a = jerkS[i] - jerkS[i - 1], b = jerkS[i - 1] - jerkS[i - 2];
                rms += (a - b) * (a - b);
                // A step with under 0.01 mm of motion counts as standing still.
                if (Mathf.Abs(a) < 1e-5f) zero++;
            }
            // This is the second difference of the slide per physics step, as an rms in
            // millimetres. A steady slide of 0, 10, 20 mm gives 0.
            rms = Mathf.Sqrt(rms / (jerkS.Count - 2)) * 1000;
            _report.Add($"race obstacles: the wall's steps: jerk rms {rms:0.0} mm, {zero:0} of {jerkS.Count - 1} steps standing still, at {1f / Time.smoothDeltaTime:0} fps");
            Check(rms < 4f && zero < 5, $"race obstacles: the moving wall moves smoothly, with every physics step (jerk {rms:0.0} mm, {zero:0} steps still)");

            // Ride a sled into each prop, steered onto its own lane.
            var cases = new[] { "bumper", "slush", "wall" };
            for (int i = 0; i < cases.Length; i++)
            {
                var what = cases[i];
                // The bumper has the left lane. The slush and the wall share the centre lane, at 6
                // m and 22 m.
                float lat = what == "bumper" ? -4 : 0;
                var sled = Spawn("silver", start + new Vector3(lat, 0.3f, -2));
                yield return StartCoroutine(Board(p, sled));
                // This aims at a point on the lane 4 m ahead of the sled.
                Vector3 aim() => start + new Vector3(lat, 0, sled.transform.position.z - start.z + 4) - sled.transform.position;
                Vector3 fwd0() => Vector3.ProjectOnPlane(sled.transform.forward, Vector3.up);
                // sled0 takes Health(sled), so the checks below compare health before and after
                // the ride.
                float sled0 = Health(sled), before = 0, after = 0, dip = 0, t0 = Time.time;
                sled.GetComponent<Rigidbody>().linearVelocity = Vector3.forward * 11;
                while (Time.time - t0 < 4f && sled != null)
                {
                    // Steering is the heading error over 30°, clamped. At 15° off it gives half
                    // lock, and 30° or more gives full lock.
                    Sled.TestMove = new Vector3(Mathf.Clamp(Vector3.SignedAngle(fwd0(), Vector3.ProjectOnPlane(aim(), Vector3.up), Vector3.up) / 30, -1, 1), 0, 0);
                    yield return new WaitForFixedUpdate();
                    if (sled == null) break;
                    float along = sled.transform.position.z - start.z;
                    var v = sled.GetComponent<Rigidbody>().linearVelocity;
                    // This keeps updating until 5.5 m, so it holds the last speed before the slush
                    // at 6 m.
                    if (along < 5.5f)        // the ride-in
                        before = sled.Speed;
                    // This takes only the first reading past 12.5 m.
                    if (along > 12.5f && after <= 0)
                        after = sled.Speed;
                    // dip starts at 0 and only goes negative when the sled is thrown backwards.
                    dip = Mathf.Min(dip, v.z);
                }
                Sled.TestMove = null;
                _report.Add($"race obstacles {what}: before {before:0.0} m/s, after the slush {after:0.0}, back at {-dip:0.0} m/s, sled {sled0:0}->{Health(sled):0}, seated {p.IsAttached()}");
                if (what == "bumper") Check(dip < -3 && Health(sled) >= sled0 - 0.5f && p.IsAttached(), $"race obstacles: the bumper throws the sled back ({-dip:0.0} m/s), unharmed");
                // After the slush the sled must be under 70% of its speed, e.g. from 10 m/s to
                // below 7.
                if (what == "slush") Check(after > 0 && after < before * 0.7f, $"race obstacles: slush brakes the sled all the way across ({before:0.0} -> {after:0.0} m/s)");
                if (what == "wall") Check(sled != null && Health(sled) >= sled0 - 0.5f && p.IsAttached(), "race obstacles: running into the moving wall shoves the sled, it stays whole and seated");
                yield return StartCoroutine(StandUp(p));
                Kill(sled);
            }
            ClearRun();
        }

        /// <summary>Four kinds of pad, each on the same plain run: the slush brakes the
        /// sled in place, the boost throws it forward, the strong boost throws it further,
        /// the jump gives it an arc of air.</summary>
        private IEnumerator PadRides(Player p, Vector3 c)
        {
            List<Way> line = null;
            List<GameObject> pieces = null;
            yield return StartCoroutine(LayClear(PadCourse, c - Vector3.forward * 30 + Vector3.left * 22, 0,
                (l, _, o) => { line = l; pieces = o; }));
            yield return new WaitForSeconds(1.5f);
            // The pad goes on the fifth piece.
            var padAt = pieces[4].transform;
            var before = pieces[6].transform.position;
            // Each pad is ridden on the same run under the same throttle, and once with no pad.
            var speeds = new Dictionary<string, float>();
            foreach (var padId in new[] { "none", "sledpad_boost", "sledpad_boost2", "sledpad_slow", "sledpad_jump" })
            {
                GameObject pad = null;
                if (padId != "none")
                {
                    // The pad goes 2 m along the fifth piece and 0.3 m above it, in the piece's
                    // own frame.
                    pad = Place(ZNetScene.instance.GetPrefab(padId), padAt.TransformPoint(new Vector3(0, 0.3f, 2)), padAt.rotation);
                    TrackPlacement.AlignPad(pad.transform);
                    yield return null;
                }
                var sled = Spawn("silver", line[2].P + Vector3.up * 0.3f, Yaw(line[2].F));
                yield return StartCoroutine(Board(p, sled));
                // If a watcher never reports, its value stays 0. A zero then fails the speed
                // comparison below.
                float at = 0, air = 0;
                RideResult r = default;
                var watch = StartCoroutine(Watch(sled, () => true, h => air += h));
                var watch2 = StartCoroutine(SpeedAt(sled, before, h => at = h));
                yield return StartCoroutine(RideLine(p, sled, line, _ => 0, 30, res => r = res));
                // Both watchers stop before the sled is killed.
                StopCoroutine(watch);
                StopCoroutine(watch2);
                speeds[padId] = at;
                // Multiplying by 3.6 turns m/s into km/h.
                _report.Add($"race pads {padId}: {at * 3.6f:0} km/h two pieces after the pad, air {air:0.00} s, top {r.Top * 3.6f:0} km/h, seated {r.Seated}");
                if (padId == "sledpad_jump")
                    Check(r.Seated && air > 0.35f, $"race pads: a jump pad throws the sled into the air ({air:0.00} s)");
                yield return StartCoroutine(StandUp(p));
                Kill(sled);
                // The pad is removed through its ZNetView, so the next ride runs on a bare run.
                if (pad != null) pad.GetComponent<ZNetView>().Destroy();
                yield return new WaitForSeconds(0.3f);
            }
            // The margins are in m/s: boost over none by 2, strong boost over boost by 1.5, slow
            // under none by 2. The jump is checked only for air time.
            Check(speeds["sledpad_boost"] > speeds["none"] + 2 && speeds["sledpad_boost2"] > speeds["sledpad_boost"] + 1.5f
                  && speeds["sledpad_slow"] < speeds["none"] - 2,
                string.Format("race pads: boost {0:0}, strong boost {1:0}, slow {2:0} against {3:0} km/h without",
                    speeds["sledpad_boost"] * 3.6f, speeds["sledpad_boost2"] * 3.6f, speeds["sledpad_slow"] * 3.6f, speeds["none"] * 3.6f));
            ClearRun();
        }
    }
}
