/*
 * Self-test scenes for sleds in the air and on race tracks, each a coroutine on the partial
 * SelfTest component. A scene builds its pieces with AddPart or LayClear, spawns a sled, boards
 * the player and drives it through the static Sled.TestMove input. It then writes measurements to
 * _report and a pass or fail through Check. Each drive loop sets TestMove back to null afterwards,
 * and each scene ends by standing the player up and removing the sled. Pads are removed by walking
 * the shared _built list, and races are cleared with ClearRun. WatchTogether runs beside a race
 * ride and is stopped when it ends, and PortalWatch writes a single snapshot line.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Sledding.Gameplay;
using UnityEngine;

namespace Sledding.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        // A big jump pad throws the sled free, and it comes down onto a landing pad four metres higher and carries on.
        // And where there is no landing pad the same jump still just counts as down.
        IEnumerator AirScene(Player p, Vector3 c)
        {
            var o = c + new Vector3(-28f, 0f, -8f);
            // The origin sits 0.4 m above whatever HighestGround returns for this stretch.
            o.y = HighestGround(o, -8f, 40f, 6f) + 0.4f;
            ClearArea(o + Vector3.forward * 12f, 30f);
            // Five ground plates at z = -8, -4, 0, 4 and 8 lead up to where the raised platform
            // begins at z = 12.
            for (int z = -8; z < 12; z += 4) AddPart("sledrun_plate_0", o + new Vector3(0, 0, z));
            for (int z = 12; z < 40; z += 4) // a platform four metres high for it to land on, three plates wide
                for (int x = -1; x <= 1; x++) AddPart("sledrun_plate_0", o + new Vector3(x * 4f, 4f, z));
            // The big jump pad sits 1 m past the origin, 7 m ahead of where the sled is spawned at
            // z = -6.
            AddPart("sledpad_bounce2", o + new Vector3(0, 0.01f, 1));
            // Nine landing pads in a 3 by 3 grid sit just above the platform surface, covering z
            // 12 to 24 and x -3.6 to 3.6.
            foreach (var z in new[] {12f, 18f, 24f}) foreach (var x in new[] {-3.6f, 0f, 3.6f}) AddPart("sledpad_landing", o + new Vector3(x, 4.01f, z));

            yield return new WaitForSeconds(1.5f);
            yield return StartCoroutine(MainShot("race_air", Look(o + new Vector3(0, 3f, 10f), 260f, 16f, 6f)));

            var s = Spawn("silver", o + new Vector3(0, 0.3f, -6f), 0f);
            yield return StartCoroutine(Board(p, s));
            var hp0 = Health(s);
            // apex is the highest point above the origin, landed stays 0 until the first ground
            // contact after the jump, and rel is where that contact happened, relative to the
            // origin.
            var apex = 0f; var t0 = Time.time; var landed = 0f; var rel = Vector3.zero;
            s.GetComponent<Rigidbody>().linearVelocity = Vector3.forward * 8f;
            // Ends after 6 s, when the sled is gone, or one second after the landing has been
            // recorded.
            while (Time.time - t0 < 6f && s != null && (landed <= 0f || Time.time - landed < 1f))
            {
                // The target is a point on the x = o.x centre line, 4 m ahead of the sled. A sled
                // at x +2, z +5 aims at x 0, z +9, so want is (-2, dy, 4) and it steers back to
                // the middle.
                var want = o + new Vector3(0, 0, s.transform.position.z - o.z + 4f) - s.transform.position;
                // Steering is the flat signed yaw angle to the target divided by 30 and clamped to
                // [-1, 1]. For example, 15° gives 0.5 and anything past 30° gives full lock; only
                // the x component is set.
                Sled.TestMove = new Vector3(Mathf.Clamp(Vector3.SignedAngle(Vector3.ProjectOnPlane(s.transform.forward, Vector3.up),
                    Vector3.ProjectOnPlane(want, Vector3.up), Vector3.up) / 30f, -1f, 1f), 0f, 0f);
                yield return new WaitForFixedUpdate();
                // The sled can be destroyed during the physics step.
                if (s == null) break;
                apex = Mathf.Max(apex, s.transform.position.y - o.y);
                // With the TRACE variable set to "1", a line is logged on every fifteenth frame.
                if (Var("TRACE") == "1" && Time.frameCount % 15 == 0)
                    _report.Add($"   air z {s.transform.position.z - o.z:0.0} x {s.transform.position.x - o.x:0.0} y {s.transform.position.y - o.y:0.0} v {s.Speed:0.0} ground {s.Grounded} on {s.CurrentRun?.Spec?.Id}");
                // The apex > 6 guard keeps ground contact on the run-up plates from counting as
                // the landing.
                if (landed <= 0f && apex > 6f && s.Grounded) { landed = Time.time; rel = s.transform.position - o; }
            }
            Sled.TestMove = null;
            _report.Add($"race air: big jump pad: up to {apex:0.0} m, came down {rel.z:0.0} m on, {rel.x:0.0} m aside and {rel.y:0.0} m up, landing judged {s?.LastLanding.Height:0.0} m, sled {hp0:0}->{Health(s):0}, seated {p.IsAttached()}");
            Check(apex > 10f, $"race air: a big jump pad throws the sled about 12 m up ({apex:0.0} m)");
            // rel.y > 3.5 means it came down on the 4 m platform, and rel.z > 12 means past the
            // platform's near edge. A drop in health of up to 0.5 is allowed.
            Check(s != null && rel.y > 3.5f && rel.z > 12f && Health(s) >= hp0 - 0.5f && p.IsAttached(), $"race air: up onto the platform 4 m higher and down onto its landing pad, whole and seated ({rel.y:0.0} m up, {rel.z:0.0} m on)");

            yield return StartCoroutine(StandUp(p));
            Kill(s);
            // Iterates a copy because entries are removed from _built inside the loop. Only the
            // landing pads go, so the plates and the big jump pad stay for the repeat jump.
            foreach (var go in _built.ToList()) if (go != null && go.name.StartsWith("sledpad_landing")) { go.GetComponent<ZNetView>().Destroy(); _built.Remove(go); }
            yield return new WaitForSeconds(0.5f);

            // the same jump, but where the pad has already gone, so the landing is judged as before and a hit on it hurts again
            s = Spawn("silver", o + new Vector3(0, 0.3f, -6f), 0f);
            yield return StartCoroutine(Board(p, s));
            hp0 = Health(s);
            t0 = Time.time;
            s.GetComponent<Rigidbody>().linearVelocity = Vector3.forward * 8f;
            // Runs for a fixed 5 s with no landing detection, since the outcome is judged only by
            // health afterwards.
            while (Time.time - t0 < 5f && s != null)
            {
                var want = o + new Vector3(0, 0, s.transform.position.z - o.z + 4f) - s.transform.position;
                Sled.TestMove = new Vector3(Mathf.Clamp(Vector3.SignedAngle(Vector3.ProjectOnPlane(s.transform.forward, Vector3.up),
                    Vector3.ProjectOnPlane(want, Vector3.up), Vector3.up) / 30f, -1f, 1f), 0f, 0f);
                yield return new WaitForFixedUpdate();
            }
            Sled.TestMove = null;
            _report.Add($"race air: the same jump without a landing pad: judged {s?.LastLanding.Height:0.0} m, sled {hp0:0}->{Health(s):0}");
            // Passes when the sled lost more than 0.5 health or was destroyed outright.
            Check(s == null || Health(s) < hp0 - 0.5f, $"race air: missing the landing pad, the landing counts as always (sled {hp0:0}->{Health(s):0})");

            yield return StartCoroutine(StandUp(p));
            Kill(s);
            // Removes every pad, the big jump pad included, before a smaller jump pad and a
            // landing pad are laid on the ground plates.
            foreach (var go in _built.ToList()) if (go != null && go.name.StartsWith("sledpad_"))
                { go.GetComponent<ZNetView>().Destroy(); _built.Remove(go); }
            AddPart("sledpad_bounce", o + new Vector3(0f, 0.01f, -4f));
            AddPart("sledpad_landing", o + new Vector3(0f, 0.01f, 1f));
            yield return new WaitForSeconds(0.5f);

            // a jump pad throws the sled about 6m up, and a landing pad catches it
            s = Spawn("silver", o + new Vector3(0, 0.3f, -7.5f), 0f);
            yield return StartCoroutine(Board(p, s));
            hp0 = Health(s);
            apex = 0f;
            t0 = Time.time;
            // A slower 3 m/s push than the 8 m/s used for the big pad.
            s.GetComponent<Rigidbody>().linearVelocity = Vector3.forward * 3f;
            while (Time.time - t0 < 4f && s != null)
            {
                // A zero input, not null, is held for the whole flight.
                Sled.TestMove = Vector3.zero;
                yield return new WaitForFixedUpdate();
                if (s != null) apex = Mathf.Max(apex, s.transform.position.y - o.y);
            }
            Sled.TestMove = null;
            _report.Add($"race air: jump pad: up to {apex:0.0} m, sled {hp0:0}->{Health(s):0}, seated {p.IsAttached()}");
            // The apex must fall between 5 and 8 m, which brackets the expected 6 m.
            Check(apex > 5f && apex < 8f && s != null && Health(s) >= hp0 - 0.5f && p.IsAttached(), $"race air: a jump pad throws the sled about 6 m up, and a landing pad catches it ({apex:0.0} m)");

            yield return StartCoroutine(StandUp(p));
            Kill(s);

            // dropped from 20m onto a landing pad
            s = Spawn("wood", o + new Vector3(0, 0.3f, 3f), 0f);
            yield return StartCoroutine(Board(p, s));
            hp0 = Health(s);
            var hw = s.GetComponent<Rigidbody>();
            // Moving the rigidbody straight up 20 m with zero velocity makes this a free fall onto
            // the same spot.
            hw.position = o + new Vector3(0, 20.3f, 3f);
            hw.linearVelocity = Vector3.zero;
            yield return new WaitForSeconds(3.5f);
            _report.Add($"race air: dropped 20 m onto a landing pad: sled {hp0:0}->{Health(s):0}, seated {p.IsAttached()}, judged {s?.LastLanding.Height:0.0} m");
            Check(s != null && Health(s) >= hp0 - 0.5f && p.IsAttached(), $"race air: a 20 m drop onto a landing pad: the sled stays whole and the rider on it");

            yield return StartCoroutine(StandUp(p));
            Kill(s);
            ClearRun();
        }

        // once a second, for up to twelve seconds, notes who simulates the sled and how the start gate stands
        IEnumerator WatchTogether(Sled s, Track.SledGate start)
        {
            // At most twelve samples, and sampling stops early once the sled is destroyed.
            for (int i = 0; i < 12 && s != null; i++)
            {
                var z = s.GetComponent<ZNetView>(); var rb = s.GetComponent<Rigidbody>();
                // The rigidbody may be missing, in which case kinematic reads false and speed is
                // logged as -1.
                _report.Add($"   together watch: simulated here {s.IsSimulatedHere}, owner {z.GetZDO().GetOwner()}, kinematic {rb != null && rb.isKinematic}, " +
                    $"v {(rb != null ? rb.linearVelocity.magnitude : -1f):0.0}, barred {start.Barred} (go in {start.UntilGo:0.0} s), net time {ZNet.instance.GetTimeSeconds():0.0}");
                yield return new WaitForSeconds(1f);
            }
        }

        // A race on a three-lane track: the sled waits behind the barrier until "Go!", and the finish gives it its place and keeps the race time.
        IEnumerator RaceTogether(Player p, Vector3 c)
        {
            List<Way> line = null; List<GameObject> pieces = null;
            // The callback hands back the waypoint line and the laid pieces.
            yield return StartCoroutine(LayClear(new[]{"triple_straight_0","triple_start","triple_straight_10","triple_straight_10","triple_straight_10","triple_finish","join_0","brake","brake","brake"},
                c - Vector3.forward*34f + Vector3.left*60f, 0f, (l,_,g)=>{line=l;pieces=g;}));
            // Indices 1 and 5 are the positions of triple_start and triple_finish in the piece
            // list passed to LayClear.
            var start = pieces[1].GetComponent<Track.SledGate>();
            var finish = pieces[5].GetComponent<Track.SledGate>();
            // Start and finish get the same name.
            Name(pieces[1],"Together"); Name(pieces[5],"Together");
            yield return new WaitForSeconds(1f);
            var ct = pieces[1].transform;
            // The sled is placed 4 m to the left of the start piece's centre and 3 m behind its
            // line, in the piece's local frame, facing down the track.
            var s = Spawn("silver", ct.TransformPoint(new Vector3(-4f, 0.3f, start.m_lineZ - 3f)), Yaw(ct.forward));
            yield return StartCoroutine(Board(p, s));

            start.StartRace();
            yield return new WaitForSeconds(0.5f);
            var gz = start.GetComponent<ZNetView>();
            _report.Add($"race together: start owned here {gz.IsOwner()} (owner {gz.GetZDO().GetOwner()}, me {ZDOMan.GetSessionID()}), go {start.Go}, race {start.RaceId}");
            // Half a second after StartRace the barrier must already be down.
            Check(start.Barred, $"race together: the barrier comes down (go in {start.UntilGo:0.0} s)");
            yield return StartCoroutine(MainShot("race_together", Look(ct.TransformPoint(new Vector3(0, 1, start.m_lineZ)), Yaw(-ct.forward) + 30, 12, 5)));

            // off against the closed barrier: the sled has to wait behind the line
            var lineZ = float.MinValue;
            var kickUntil = Time.time + 4f;
            while (start.UntilGo > 0f && s != null)
            {
                // Full forward input for the first 4 s against the closed barrier, then none until
                // the countdown ends.
                Sled.TestMove = new Vector3(0f, 0f, Time.time < kickUntil ? 1f : 0f);
                FaceCamera(p, ct.forward);
                yield return new WaitForFixedUpdate();
                lineZ = Mathf.Max(lineZ, ct.InverseTransformPoint(s.transform.position).z - start.m_lineZ);
            }
            // The nose is the middle plus half the sled's length along the track, measured from
            // the line.
            var ahead = s != null ? ct.InverseTransformPoint(s.transform.position).z + s.Spec.Length * 0.5f - start.m_lineZ : 0f;
            // Both the middle and the nose must stay behind the line, the nose by at least 0.3 m.
            Check(lineZ < 0f && ahead < -0.3f, $"race together: kicking off against the barrier, the sled waits behind it (its middle {lineZ:0.00} m, its nose {ahead:0.00} m from the line)");

            var goAt = Time.time;
            // Stamina is topped up before the ride.
            p.AddStamina(p.GetMaxStamina());
            Sled.TestMove = Vector3.zero;
            yield return new WaitForSeconds(1f);
            // One second after "Go!" the bar must stand higher than 2 m.
            Check(start.BarHeight > 2f, $"race together: at \"Go!\" the barrier rises straight up, the same for every lane ({start.BarHeight:0.00} m)");
            yield return StartCoroutine(MainShot("race_together_go", Look(ct.TransformPoint(new Vector3(0, 1, start.m_lineZ)), Yaw(-ct.forward) + 30, 12, 5)));

            RideResult r = default;
            var watch = StartCoroutine(WatchTogether(s, start));
            // line.Count * 0.25 is the track length in metres used in the report. The lambda
            // returns -4, matching the sled's starting offset, until 22 m before the end, then
            // eases to 0 over 6 m. On a 100 m line, distance 78 gives -4, 81 gives -2 and 84 or
            // more gives 0.
            yield return StartCoroutine(RideLine(p, s, line, dist => -4f * Mathf.Clamp01(((line.Count * 0.25f - 16f) - dist) / 6f), 40f, x => r = x, null, "together"));
            // The watcher is stopped as soon as the ride ends, even if it has samples left.
            StopCoroutine(watch);
            yield return new WaitForSeconds(0.5f);
            var time = s != null ? s.LastRunSeconds : 0f;
            // The sled's ZDO is read directly so the run fields stored under the sl_run keys can
            // be logged.
            var seen = s != null ? s.GetComponent<ZNetView>().GetZDO() : null;
            _report.Add($"race together: timed {time:0.00} s, rode {r.End:0} of {line.Count * 0.25f:0} m, ended {Time.time - goAt:0.0} s after go, place {finish.Places}, seated {r.Seated}; " +
                $"sled run: start {seen?.GetLong("sl_run_t0", 0)}, track '{seen?.GetString("sl_run_track", "")}', race {seen?.GetLong("sl_run_race", 0)}, need '{seen?.GetString("sl_run_need", "")}'; " +
                $"finish '{finish.Track}' times {finish.Top.Count}, start '{start.Track}' race {start.RaceId}");
            Check(time > 2f && finish.Places == 1, $"race together: the finish gives the sled its place in the race (place {finish.Places}, {time:0.00} s)");
            // The finish's best time must match the sled's own run time within 0.01 s.
            Check(s != null && finish.Best > 0f && Mathf.Abs(finish.Best - time) < 0.01f, "race together: the finish keeps the race time");

            yield return StartCoroutine(StandUp(p));
            Kill(s);
            ClearRun();
        }

        // Two laps on one stretch of track: over the line before "Go!" puts you back behind it, the first pass of the finish is a lap, and the second pass is the one that counts.
        IEnumerator LapRace(Player p, Vector3 c)
        {
            List<Way> line = null; List<GameObject> pieces = null;
            yield return StartCoroutine(LayClear(new[]{"straight_0","start","straight_10","straight_10","finish","brake","brake","brake"}, c - Vector3.forward*30f + Vector3.left*80f, 0f, (l,_,g)=>{line=l;pieces=g;}));
            var start = pieces[1].GetComponent<Track.SledGate>();
            var finish = pieces[4].GetComponent<Track.SledGate>();
            Name(pieces[1],"Round"); Name(pieces[4],"Round");
            start.SetLaps(2);
            yield return new WaitForSeconds(1f);
            // Read back after a one-second wait.
            Check(start.Laps == 2, $"race laps: the start is set to {start.Laps} laps");
            var ct = pieces[1].transform; var ft = pieces[4].transform;
            // Spawned on the centre line, 3 m behind the start line.
            var s = Spawn("silver", ct.TransformPoint(new Vector3(0f, 0.3f, start.m_lineZ - 3f)), Yaw(ct.forward));
            yield return StartCoroutine(Board(p, s));

            start.StartRace();
            yield return new WaitForSeconds(1f);

            // over the line before "Go!": the sled is put back behind it
            var b = s.GetComponent<Rigidbody>();
            // Teleports the sled 1 m past the line while the barrier is still down.
            b.position = ct.TransformPoint(new Vector3(0f, 0.3f, start.m_lineZ + 1f));
            yield return new WaitForSeconds(0.5f);
            // A negative value means behind the line, and the check needs at least 0.5 m.
            var back = ct.InverseTransformPoint(s.transform.position).z - start.m_lineZ;
            Check(start.Barred && back < -0.5f, $"race laps: over the line before \"Go!\" the sled is put back behind it ({back:0.00} m)");

            while (start.UntilGo > 0f) yield return null;
            p.AddStamina(p.GetMaxStamina());
            // the first pass of the finish counts a lap, and the run goes on
            RideResult r = default;
            // An offset of 0 keeps the ride on the centre line for its whole length.
            yield return StartCoroutine(RideLine(p, s, line, dist => 0f, 20f, x => r = x, null, null));
            // -1 stands for a sled that no longer exists.
            var lapped = s != null ? s.LapsDone : -1;
            // The finish must not have kept any time after this first pass.
            var keeping = finish.Top.Count;
            // put back before the finish for the second pass, which ends the run and keeps the time
            b.position = ft.TransformPoint(new Vector3(0f, 0.4f, finish.m_lineZ - 1.5f));
            b.rotation = ft.rotation; b.linearVelocity = ft.forward * 8f;
            yield return new WaitForSeconds(3f);
            var time = s != null ? s.LastRunSeconds : 0f;
            _report.Add($"race laps: after the first pass {lapped} lap(s) done and {keeping} times kept; after the second {finish.Top.Count} kept, timed {time:0.00} s, place {finish.Places}");
            Check(lapped == 1 && keeping == 0, $"race laps: the first pass of the finish is a lap, the run goes on ({lapped} done, {keeping} times kept)");
            Check(finish.Top.Count == 1 && time > 3f, $"race laps: the second pass ends the run and keeps its time ({time:0.00} s)");

            yield return StartCoroutine(StandUp(p));
            Kill(s);
            ClearRun();
        }

        // Three bobsleighs side by side: painted, red to begin with and repaintable, and the pilot sits in leaning forward.
        IEnumerator BobShow(Player p, Vector3 c)
        {
            var o = c + new Vector3(-12, 0f, 20f);
            var bobs = new List<Sled>();
            for (int i = 0; i < 3; i++)
            {
                // Three bobs 1.6 m apart along x, each 0.3 m above the ground and turned to a yaw
                // of 20.
                var q = o + new Vector3(i * 1.6f, 0f, 0f);
                q.y = ZoneSystem.instance.GetGroundHeight(q) + 0.3f;
                bobs.Add(Spawn("bob", q, 20f));
            }
            yield return new WaitForSeconds(1f);
            // All three must be paintable and start at paint index 0.
            Check(bobs.All(b => b.Paintable && b.PaintIndex == 0), $"bob: painted, red to begin with ({bobs.Count(b => b.Paintable)} paintable)");

            // Paint each over again a different number of times, and each shows its own colour.
            for (int i = 0; i < bobs.Count; i++)
                for (int k = 0; k <= i * 3; k++)
                    bobs[i].GetComponent<ZNetView>().InvokeRPC("SL_Paint", (bobs[i].PaintIndex + 1) % Sled.Paints.Length);
            yield return new WaitForSeconds(0.5f);
            // The shown colour is read from the child renderer whose object name ends in
            // _BobPaint; First throws if there is none.
            var shownAfter = bobs[2].GetComponentsInChildren<Renderer>().First(r => r.gameObject.name.EndsWith("_BobPaint")).material.color;
            _report.Add($"bob: colours {string.Join(", ", bobs.Select(b => b.PaintIndex))}, the third shows {shownAfter}");
            // The indices must all differ, and the third bob's renderer colour must equal the
            // first item of its Paints entry.
            Check(bobs.Select(b => b.PaintIndex).Distinct().Count() == 3 && shownAfter == Sled.Paints[bobs[2].PaintIndex].Item1,
                "bob: each painted its own colour, and shows it");

            // The player is stood 1.2 m to the right of the middle bob before sitting in seat 0.
            Stand(p, bobs[1].transform.position + Vector3.right * 1.2f);
            yield return StartCoroutine(Sit(p, bobs[1], 0));
            // The pilot's lean is the angle between the player's up and the bob's up, which must
            // exceed 9°.
            var tip = Vector3.Angle(p.transform.up, bobs[1].transform.up);
            Check(p.IsAttached() && tip > 9f, $"bob: the pilot sits in and leans forward ({tip:0}°)");

            yield return new WaitForSeconds(1f);
            // Four shots of the middle bob from different angles, distances and heights.
            yield return StartCoroutine(MainShot("bob_three", Look(bobs[1].transform.position + Vector3.up * 0.6f, 120f, 5.5f, 2f)));
            yield return StartCoroutine(MainShot("bob_side", Look(bobs[1].transform.position + Vector3.up * 0.6f, 70f, 3.5f, 0.8f)));
            yield return StartCoroutine(MainShot("bob_back", Look(bobs[1].transform.position + Vector3.up * 0.4f, Yaw(-bobs[1].transform.forward), 3.2f, 1.6f)));
            yield return StartCoroutine(MainShot("bob_back_low", Look(bobs[1].transform.position + Vector3.up * 0.3f, Yaw(-bobs[1].transform.forward) + 25, 2.4f, 0.3f)));

            yield return StartCoroutine(StandUp(p));
            foreach (var b in bobs) Kill(b);
        }

        /// <summary>
        /// Logs one snapshot of a sled's ZDO by id: whether it and a scene instance exist, its
        /// owner against this session, and how far the sled and player are from the exit point.
        /// </summary>
        void PortalWatch(Player p, ZDOID sid, Vector3 far)
        {
            var z = ZDOMan.instance.GetZDO(sid);
            var inst = z != null ? ZNetScene.instance.FindInstance(z) : null;
            _report.Add($"   portal watch t {Time.time:0.0}: zdo {z != null}, instance {inst != null}, owner {z?.GetOwner()} (me {ZDOMan.GetSessionID()}), " +
                $"sled {(z != null ? Vector3.Distance(z.GetPosition(), far) : -1f):0} m from the exit, player {Vector3.Distance(p.transform.position, far):0} m, attached {p.IsAttached()}");
        }
    }
}
