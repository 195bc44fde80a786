/*
 * Self-test race rides on the sled courses: each coroutine lays a course with LayClear or Place,
 * takes a main screenshot, spawns a sled, boards the player, rides it, and judges the result.
 * RideLine drives the sled along the course's ways with a steering function and hands back a
 * RideResult. Findings go into _report, and pass or fail goes through Check. Every ride ends in
 * the same order: StandUp, then Kill of the sled, then ClearRun. Watch and SpeedAt run beside a
 * ride, sampling the sled on each physics step until they are stopped or the sled is gone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Sledding.Core;
using Sledding.Gameplay;
using Sledding.Track;

namespace Sledding.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        /// <summary>
        /// Rides the lane course once per entry of TrackSpec.LaneOffsets, holding the sled on that
        /// lane from just before the fork to just past the join.
        /// </summary>
        private IEnumerator LaneRides(Player p, Vector3 c)
        {
            // Both lists are filled by the LayClear callback: line holds the course's ways, and
            // starts holds the index into line where each piece begins.
            List<Way> line = null; List<int> starts = null;
            yield return StartCoroutine(LayClear(LaneCourse, c - Vector3.forward * 40f, 0f,
                (l, s, _) => { line = l; starts = s; }));
            yield return new WaitForSeconds(2f);

            // Piece indices 4, 5, 10 and 11 mark the fork, the first lane piece, the join and the
            // piece after it; lanesTo and join are the same index. Ways are taken as 0.25 m apart,
            // so index × 0.25 is metres along the line.
            int fork = starts[4], lanesFrom = starts[5], lanesTo = starts[10], join = starts[10], after = starts[11];
            // The shot is aimed at the way halfway through the lane pieces.
            yield return StartCoroutine(MainShot("race_lanes", Look(line[(lanesFrom + lanesTo) / 2].P, 200f, 26f, 18f)));

            foreach (float laneU in TrackSpec.LaneOffsets)
            {
                // Aimed at the lane for the whole way down. Each flank runs on its own flat,
                // which is less forgiving than the middle, so a half-metre wobble in the steering band
                // is all it takes to slide off it.
                var s = Spawn("silver", line[2].P + Vector3.up * 0.3f, Yaw(line[2].F));
                yield return StartCoroutine(Board(p, s));
                RideResult r = new RideResult();
                // The steering function maps distance down the line to a sideways offset. For
                // example, with fork=400, lanesFrom=480, join=800 and after=880, this gives a=94,
                // b=106, g=200 and e=222. At 100 m the offset is SmoothStep(0,1,0.5) = half of
                // laneU; from 106 to 200 m it is the full laneU, then it eases back to 0 by 222 m.
                yield return StartCoroutine(RideLine(p, s, line,
                    dist => { float a = fork * 0.25f - 6f, b = (fork + (lanesFrom - fork) * 0.3f) * 0.25f,
                              g = join * 0.25f, e = after * 0.25f + 2f;
                        // Outside a..e the sled is steered down the middle, so the checks on
                        // either side of the lanes see no offset.
                        if (dist < a || dist > e) return 0f;
                        if (dist < b) return laneU * Mathf.SmoothStep(0, 1, (dist - a) / (b - a));
                        if (dist > g) return laneU * Mathf.SmoothStep(1, 0, (dist - g) / (e - g));
                        return laneU; }, 60f, x => r = x,
                    laneCheck: idx => idx > lanesFrom + 8 && idx < lanesTo,
                    trace: Var("TRACE") == "1" ? "lane " + laneU : null));
                // The metre mark of the first straw way; if no way is marked Straw, FindIndex
                // gives -1 and mid is -0.25.
                float mid = line.FindIndex(w => w.Straw) * 0.25f;
                // The format +0;-0;0 prints the lane as a signed whole number, and Top × 3.6 turns
                // m/s into km/h.
                _report.Add($"race lanes {laneU:+0;-0;0}: rode {r.End:0} m (straw from {mid:0}), top {r.Top * 3.6f:0} km/h, widest off its lane {r.WorstLane:0.00} m, off the run {r.OffRun}, seated {r.Seated}, whole {r.Whole}");
                // To pass, the sled must reach within 4 m of the straw, stay under 1.3 m off its
                // lane, spend at most 10 steps beside the run, and stay seated and whole.
                Check(r.Seated && r.Whole && r.End >= mid - 4 && r.WorstLane < 1.3f && r.OffRun <= 10,
                    $"race lanes: lane {laneU:+0;-0;0} ridden through the fork, three lanes and the join into one run (off its lane at most {r.WorstLane:0.00} m)");

                yield return StartCoroutine(StandUp(p));
                Kill(s);
            }
            ClearRun();
        }

        /// <summary>
        /// Rides the wide course over a ramp on the upper run and past a hump on the lower one,
        /// then off the last way onto a laid landing, timing the air at both places.
        /// </summary>
        private IEnumerator WideRide(Player p, Vector3 c)
        {
            List<Way> line = null; List<GameObject> pieces = null;
            yield return StartCoroutine(LayClear(WideCourse, c - Vector3.forward * 45f + Vector3.right * 20f, 0f,
                (l, _, g) => { line = l; pieces = g; }));
            // Clears 45 m around the last way so the landing laid below can sit there.
            ClearArea(line[line.Count - 1].P, 45f);

            // A ramp and a hump, on the wide run, each held over it 0.3 m up. The ramp goes on
            // the upper run out of the fork and the hump on the lower one.
            Transform w2 = pieces[5].transform, b = pieces[7].transform;    // the upper run, the lower one
            // Both props are placed in their piece's local frame, 2 m along and 0.3 m up; the ramp
            // is also 3 m to the side.
            var ramp = Place(ZNetScene.instance.GetPrefab("sledrun_ramp_small"), w2.TransformPoint(new Vector3(-3f, 0.3f, 2f)), w2.rotation);
            var bump = Place(ZNetScene.instance.GetPrefab("sledrun_mogul"), b.TransformPoint(new Vector3(0f, 0.3f, 2f)), b.rotation);
            // Passes only if AlignPad reports success for both the ramp and the hump.
            Check(TrackPlacement.AlignPad(ramp.transform) && TrackPlacement.AlignPad(bump.transform), "race wide: a ramp and a hump held over the run lie on its floor");
            _built.Add(ramp); _built.Add(bump);

            Way lip = line[line.Count - 1];
            // The landing starts 4 m ahead of the lip and 1.2 m below it, facing the same way. Its
            // ways go into a throwaway list, so line still ends at the lip.
            Lay(new[] { "straight_20", "straight_20", "straight_20", "straight_20", "dip_20_10", "dip_10_0", "brake","brake","brake","brake" },
                lip.P + lip.F * 4f - Vector3.up * 1.2f, Yaw(lip.F), new List<Way>());
            yield return new WaitForSeconds(2f);
            yield return StartCoroutine(MainShot("race_wide", Look(w2.position, 230f, 20f, 12f)));

            var s = Spawn("silver", line[2].P + Vector3.up * 0.3f, Yaw(line[2].F));
            yield return StartCoroutine(Board(p, s));
            // The landing taken before the ride. A landing counts further down only if its Height
            // differs from this one, so a new landing of exactly the same height reads as not
            // landed.
            var before = s.LastLanding;
            float airAtRamp = 0f, airAtLip = 0f;
            Vector3 lipAt = lip.P;
            int rampIdx = 0;
            // Finds the way nearest the ramp. If that is way 0, rampIdx stays 0 and the steering
            // below never turns toward it.
            for (int i = 1; i < line.Count; i++) if (Vector3.Distance(line[i].P, ramp.transform.position) < Vector3.Distance(line[rampIdx].P, ramp.transform.position)) rampIdx = i;
            RideResult r = new RideResult();
            var watch = StartCoroutine(Watch(s, () => s != null && Vector3.Distance(s.transform.position, ramp.transform.position) < 5f, dt => airAtRamp += dt));
            var watchLip = StartCoroutine(Watch(s, () => s != null && Vector3.Distance(s.transform.position, lipAt) < 14f, dt => airAtLip += dt));
            // Within 6 m either side of the ramp's distance, the offset is -3, matching the ramp's
            // -3 local x; elsewhere it is 0.
            yield return StartCoroutine(RideLine(p, s, line, d => rampIdx > 0 && Mathf.Abs(d - rampIdx * 0.25f) < 6f ? -3f : 0f, 50f, x => r = x));
            // Watch ends on its own only once the sled is gone, so both watchers are stopped here
            // once the ride returns.
            StopCoroutine(watch); StopCoroutine(watchLip);
            bool landed = s != null && s.LastLanding.Height != before.Height;
            _report.Add($"race wide: rode {r.End:0} of {line.Count * 0.25f:0} m, top {r.Top * 3.6f:0} km/h, air {r.Air:0.0} s (at the ramp {airAtRamp:0.0} s, off the uphill end {airAtLip:0.0} s), landed {landed} judged {s?.LastLanding.Height:0.0} m, seated {r.Seated}, whole {r.Whole}");
            Check(r.Seated && airAtRamp > 0.15f, $"race wide: the ramp on the wide run throws the sled up ({airAtRamp:0.00} s in the air there)");
            Check(r.Seated && r.Whole && landed && airAtLip > 0.35f, $"race wide: off the uphill end and down onto the landing, seated and unharmed ({airAtLip:0.0} s in the air)");
            yield return StartCoroutine(StandUp(p));
            Kill(s);
            ClearRun();
        }

        /// <summary>
        /// On each physics step, adds fixedDeltaTime to air while the sled is off the ground and
        /// the where predicate holds. It ends when the sled is destroyed; otherwise it runs until
        /// stopped by the caller.
        /// </summary>
        private IEnumerator Watch(Sled s, Func<bool> where, Action<float> air)
        {
            while (s != null)
            {
                yield return new WaitForFixedUpdate();
                if (s == null) yield break;
                if (!s.Grounded && where()) air(Time.fixedDeltaTime);
            }
        }

        /// <summary>
        /// Rides the curve course with a bob, plain first. If the RACE variable contains
        /// "oldwalls", it rides a second round with a curve wall on each curve, then runs the
        /// FastCurve variants.
        /// </summary>
        private IEnumerator CurveRides(Player p, Vector3 c)
        {
            List<Way> line = null; List<GameObject> pieces = null;
            yield return StartCoroutine(LayClear(CurveCourse, c - Vector3.forward * 40f + Vector3.right * 30f, 0f,
                (l, s, g) => { line = l; pieces = g; }));
            yield return new WaitForSeconds(2f);

            var results = new List<RideResult>();
            int rounds = Var("RACE").Contains("oldwalls") ? 2 : 1;
            for (int round = 0; round < rounds; round++)
            {
                if (round == 1)
                {
                    // A wall over each curve, the way a player lays them. Also proofs
                    // the wall fits itself onto every curve.
                    int fitted = 0; var curves = pieces.Where(g => g.GetComponent<SledTrack>().Spec.IsCurve).ToList();
                    foreach (var curve in curves)
                    {
                        var wall = Place(ZNetScene.instance.GetPrefab("sledrun_curve_wall"),
                            curve.transform.TransformPoint(curve.GetComponent<SledTrack>().m_mid) + Vector3.up * 0.5f, Quaternion.identity);
                        bool ok = TrackPlacement.AlignWall(wall.transform, wall.GetComponent<CurveWall>());
                        _built.Add(wall);
                        // A wall counts as fitted only if AlignWall returned true and, after this
                        // wait, the wall's SledTrack Spec equals the curve's.
                        yield return new WaitForSeconds(1.2f);
                        if (ok && wall.GetComponent<SledTrack>().Spec == curve.GetComponent<SledTrack>().Spec) fitted++;
                    }
                    Check(fitted == curves.Count, $"race curves: a curve wall fits itself onto each curve it is set on ({fitted}/{curves.Count})");
                    yield return StartCoroutine(MainShot("race_curvewall", Look(pieces[8].transform.position, 140f, 14f, 9f)));
                }

                var s = Spawn("bob", line[2].P + Vector3.up * 0.3f, Yaw(line[2].F));
                yield return StartCoroutine(Board(p, s));
                RideResult r = new RideResult();
                yield return StartCoroutine(RideLine(p, s, line, _ => 0f, 60f, x => r = x, trace: round == 1 ? "walled" : null));
                float mid = line.FindIndex(w => w.Straw) * 0.25f;
                _report.Add($"race curves {(round == 0 ? "plain" : "walled")}: bob rode {r.End:0} m (straw from {mid:0}), top {r.Top * 3.6f:0} km/h, highest {r.MaxUp:0.00} m above the floor's middle, off the run {r.OffRun}, seated {r.Seated}, whole {r.Whole}");
                // Round 1 compares its OffRun with results[0], which holds only because round 0's
                // result is added below before round 1 begins.
                if (round == 0)
                    Check(r.Seated && r.Whole, $"race curves: down curves at 20° and up curves at 10°, plain banks, at {r.Top * 3.6f:0} km/h: seated and unharmed ({r.OffRun} steps beside the run)");
                else
                    Check(r.Seated && r.Whole && r.End >= mid - 4 && r.OffRun <= 10 && r.OffRun <= results[0].OffRun, $"race curves: the same with curve walls: in the run all the way to the straw ({r.OffRun} steps beside it, {results[0].OffRun} without walls)");
                results.Add(r);
                yield return StartCoroutine(StandUp(p));
                Kill(s);
            }
            ClearRun();
            yield return new WaitForSeconds(0.5f);

            // Two FastCurve runs, or four with "oldwalls" (fast and tight, each plain and walled),
            // each wrapped in Safe.
            foreach (bool fast in new[] { false, true })
                foreach (bool walled in rounds == 2 ? new[] { false, true } : new[] { false })
                    yield return StartCoroutine(Safe(FastCurve(p, c, walled, fast)));
        }

        /// <summary>
        /// Returns, in world space, the snow-mesh vertex highest along the run's normal N among
        /// those lying within 0.05 of the cross-section plane at the first or last sample. If no
        /// vertex is in that band, it returns the wall's origin.
        /// </summary>
        private static Vector3 TopEnd(CurveWall w, bool end)
        {
            var verts = w.m_snow.sharedMesh.vertices;
            var run = w.Run; var sm = end ? run.Samples[run.Samples.Length - 1] : run.Samples[0];
            Vector3 best = Vector3.zero; float h = float.MinValue;
            foreach (var v in verts)
            {
                var x = v - sm.P;
                // Vector3.Cross(sm.R, sm.N) is the plane's normal, so this skips vertices more
                // than 0.05 off the cross-section.
                if (Mathf.Abs(Vector3.Dot(x, Vector3.Cross(sm.R, sm.N).normalized)) > 0.05f) continue;
                float a = Vector3.Dot(x, sm.N);
                if (a > h) { h = a; best = v; }
            }
            return w.transform.TransformPoint(best);
        }

        /// <summary>
        /// Rides the field-way course, which leaves the run onto plates and comes back into a run.
        /// The ride passes if it reaches the straw seated and whole with under 0.6 s of air in
        /// total.
        /// </summary>
        private IEnumerator FieldWays(Player p, Vector3 c)
        {
            List<Way> line = null; List<GameObject> pieces = null;
            yield return StartCoroutine(LayClear(FieldWayCourse, c - Vector3.forward * 46f - Vector3.right * 40f, 0f,
                (l, _, g) => { line = l; pieces = g; }));
            yield return new WaitForSeconds(1f);
            yield return StartCoroutine(MainShot("race_fieldway", Look(pieces[4].transform.position, 140f, 14f, 7f)));

            var s = Spawn("silver", line[2].P + Vector3.up * 0.3f, Yaw(line[2].F));
            yield return StartCoroutine(Board(p, s));
            RideResult r = new RideResult();
            yield return StartCoroutine(RideLine(p, s, line, _ => 0f, 60f, x => r = x, trace: "fieldway"));
            float at = line.FindIndex(w => w.Straw) * 0.25f;
            _report.Add($"race field ways: rode {r.End:0} m (straw from {at:0}), top {r.Top * 3.6f:0} km/h, in the air {r.Air:0.00} s, seated {r.Seated}, whole {r.Whole}");
            Check(r.Seated && r.Whole && r.End >= at - 4 && r.Air < 0.6f, "race field ways: out of the run onto the plates and back into a run, smoothly");
            yield return StartCoroutine(StandUp(p));
            Kill(s);
            ClearRun();
        }

        // A fast curve, the wide sweep or the tight one, with plain banks or a curve wall:
        // the speed at its mouth is measured, then the ride is judged to the straw.
        private IEnumerator FastCurve(Player p, Vector3 c, bool walled, bool fast)
        {
            List<Way> line = null; List<GameObject> pieces = null;
            string[] course = fast ? FastCurveCourse : QuickCurveCourse;
            yield return StartCoroutine(LayClear(course, c - Vector3.forward * 50f + Vector3.right * 34f, 0f,
                (l, _, g) => { line = l; pieces = g; }));
            // Pieces are indexed like the course ids, so the first id starting with "curve" picks
            // its piece.
            GameObject curve = pieces[Array.FindIndex(course, id => id.StartsWith("curve"))];
            if (walled)
                foreach (var wg in pieces.Where(g => g.GetComponent<SledTrack>().Spec.IsCurve))
                {
                    var wall = Place(ZNetScene.instance.GetPrefab("sledrun_curve_wall"),
                        wg.transform.TransformPoint(wg.GetComponent<SledTrack>().m_mid) + Vector3.up * 0.5f, Quaternion.identity);
                    TrackPlacement.AlignWall(wall.transform, wall.GetComponent<CurveWall>());
                    _built.Add(wall);
                    // Walls are placed one frame apart.
                    yield return null;
                }
            yield return new WaitForSeconds(2f);

            // A bob: a loaded sled the fast way round.
            var s = Spawn("bob", line[2].P + Vector3.up * 0.3f, Yaw(line[2].F));
            yield return StartCoroutine(Board(p, s));
            // The speed at the mouth: poll from shortly before it and keep the last reading.
            float into = 0;
            // into keeps 0 if the sled never passes within 3 m of the curve piece's origin.
            var poll = StartCoroutine(SpeedAt(s, curve.transform.position, v => into = v));
            RideResult r = new RideResult();
            yield return StartCoroutine(RideLine(p, s, line, _ => 0f, 60f, x => r = x, trace: walled ? "fast walled" : "fast plain"));
            // SpeedAt may still be polling if the sled never came close, so it is stopped here.
            StopCoroutine(poll);
            float at = line.FindIndex(w => w.Straw) * 0.25f;
            _report.Add($"race fast curve {(walled ? "walled" : "plain")}: into {(fast ? "the wide 90° sweep" : "the tight 45° curve")} at {into * 3.6f:0} km/h, highest {r.MaxUp:0.00} m up, rode {r.End:0} m (straw from {at:0}), off the run {r.OffRun}, seated {r.Seated}, whole {r.Whole}");
            Check(r.Seated && r.Whole && r.End >= at - 4 && r.OffRun <= 10, $"race fast curve: {(fast ? "a wide 90° sweep" : "a tight 45° curve")} at {into * 3.6f:0} km/h {(walled ? "with a curve wall" : "with its lip alone")}: through it and into the straw");
            yield return StartCoroutine(StandUp(p));
            Kill(s);
            ClearRun();
        }

        /// <summary>
        /// Tracks the distance to at on each physics step and reports the speed on the first step
        /// where the distance grows again while still under 3 m. For example, distances of 4.0,
        /// 2.5, 1.2 and then 1.5 report the speed at the 1.5 step. last starts at MaxValue, so the
        /// first step can never report.
        /// </summary>
        private IEnumerator SpeedAt(Sled s, Vector3 at, Action<float> got)
        {
            float last = float.MaxValue;
            while (s != null)
            {
                yield return new WaitForFixedUpdate();
                if (s == null) yield break;
                float d = Vector3.Distance(s.transform.position, at);
                if (d > last && d < 3f) { got(s.Speed); yield break; }   // just past the nearest
                last = d;
            }
        }

        /// <summary>
        /// Lays a 3 × 6 grid of plates 4 m apart (x = -4, 0 and 4; z = 0 to 20) and puts a pole at
        /// z 8 and a bale at z 19 in the middle lane.
        /// </summary>
        private IEnumerator FieldRide(Player p, Vector3 c)
        {
            // A field of plates, three wide and six long, with a slalom pole and a straw bale
            // in the middle lane, down which the sled is pushed.
            Vector3 o = c + new Vector3(24f, 0f, -10f);
            // The field is set 0.4 m above the ground at its corner only, so it sits level
            // whatever the slope.
            o.y = ZoneSystem.instance.GetGroundHeight(o) + 0.4f;
            var plates = new List<GameObject>();
            for (int i = -1; i <= 1; i++) for (int row = 0; row < 6; row++)
            {
                var pl = Place(ZNetScene.instance.GetPrefab("sledrun_plate_0"), o + new Vector3(i * 4, 0, row * 4), Quaternion.identity);
                _built.Add(pl); plates.Add(pl);
            }
            var pole = Place(ZNetScene.instance.GetPrefab("sledprop_pole"), o + new Vector3(0, 0, 8f), Quaternion.identity);
            var bale = Place(ZNetScene.instance.GetPrefab("sledprop_bale"), o + new Vector3(0, 0, 19f), Quaternion.identity);
            _built.Add(pole); _built.Add(bale);
            yield return new WaitForSeconds(1.5f);
            yield return StartCoroutine(MainShot("race_field", Look(o + new Vector3(0, 0, 12f), 200f, 18f, 10f)));

            // Pushed in at 12 m/s and left unsteered for up to six seconds; the speed before and
            // past the pole and how far the sled gets are judged.
            var s = Spawn("silver", o + new Vector3(0, 0.3f, 1f), 0);
            yield return StartCoroutine(Board(p, s));
            // The sled gets its 12 m/s along world forward, the same axis the plates and props run
            // along.
            s.GetComponent<Rigidbody>().linearVelocity = Vector3.forward * 12f;
            float hp0 = Health(s), before = 0, after = 0, farthest = 0;
            bool onRun = false;
            float t0 = Time.time;
            while (Time.time - t0 < 6f && s != null)
            {
                // Setting Sled.TestMove to zero on every step holds the sled unsteered. It is set
                // back to null once the loop ends, so other tests get normal input.
                Sled.TestMove = Vector3.zero;
                yield return new WaitForFixedUpdate();
                if (s == null) break;
                float z = s.transform.position.z - o.z;
                // Logs every twelfth frame to keep the trace short.
                if (Time.frameCount % 12 == 0)
                    _report.Add($"   field z {z:0.0} v {s.Speed:0.0} ground {s.Grounded} {s.Ground} run {s.CurrentRun?.Spec?.Id} y {s.transform.position.y - o.y:0.00} up {s.transform.up.y:0.00}");
                if (z > farthest) { farthest = z; }
                // Before the pole, and just past it: the pole should cost a little, not all.
                if (z < 7f) before = s.Speed; else if (z < 10f) after = s.Speed;
                // Latched: a single step on a Plate run is enough.
                onRun |= s.CurrentRun != null && s.CurrentRun.Spec.Kind == TrackKind.Plate;
            }
            Sled.TestMove = null;
            float stopped = s != null ? s.transform.position.z - o.z : 0;
            _report.Add($"race field: on the plates as on a run {onRun}, speed before the pole {before:0.0} after {after:0.0} m/s, stopped at {stopped:0.0} m (bale at 19), sled {hp0:0}->{Health(s):0}, seated {p.IsAttached()}");
            Check(onRun, "race field: plates ride like a run");
            // Passes if the pole costs 5–40% of the speed; for example, 10 m/s before needs after
            // between 6 and 9.5 m/s.
            Check(after < before * 0.95f && after > before * 0.6f, $"race field: brushing the slalom pole costs a little speed ({before:0.0} -> {after:0.0} m/s)");
            // The farthest reach must fall between 16.5 and 19.5 m, short of or at the bale at 19.
            // The sled must lose no more than 0.5 health, and the player must still be attached.
            Check(s != null && farthest > 16.5f && farthest < 19.5f && Health(s) >= hp0 - 0.5f && p.IsAttached(),
                $"race field: the straw bale stops the sled without harm (it reached {farthest:0.0} m, the bale at 19, and is whole)");
            yield return StartCoroutine(StandUp(p));
            Kill(s);
            ClearRun();
        }

        /// <summary>
        /// Returns the highest ground height on a 2 m grid over world-axis offsets from o, with z
        /// running from z0 to z1 and x from -half to half; for example, z0=0, z1=4 and half=2 give
        /// 9 samples. With no samples it returns float.MinValue.
        /// </summary>
        private static float HighestGround(Vector3 o, float z0, float z1, float half)
        {
            float h = float.MinValue;
            for (float z = z0; z <= z1; z += 2f)
                for (float x = -half; x <= half; x += 2f)
                    h = Mathf.Max(h, ZoneSystem.instance.GetGroundHeight(o + new Vector3(x, 0, z)));
            return h;
        }
    }
}
