/*
 * Drives the live-game checks that need a running world: riding sleds off a slope into a built
 * run, snapping every track piece onto the ends of existing ones, a multiplayer pass over seats,
 * driving and the tow rope, and building a whole play world with its camera spots and map pins
 * before handing control to the player. Results go into the shared _report list and through Check,
 * and placed objects are tracked in _built. Sled.TestMove steers the sled while it is set and is
 * cleared before the player stands up. TrackBed.Suppress stays on across the play world's show
 * scenes. Small static helpers search the terrain for flat ground or the highest ground in a box,
 * and place race boards and parked sleds on kit plates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Sledding.Core;
using Sledding.Track;
using Sledding.Gameplay;
using Kit = Sledding.Track.Kit;
using ItemManager = Jotunn.Managers.ItemManager;
using ItemConfig = Jotunn.Configs.ItemConfig;
using RequirementConfig = Jotunn.Configs.RequirementConfig;

namespace Sledding.Dev
{
    /// <summary>
    /// Runs inside a live game and checks what unit tests cannot: the prefabs, the GUI,
    /// a sled that drives with a rider aboard, a world build with ground and building
    /// pieces, and crashes inside any of them.
    /// </summary>
    public partial class SelfTest : MonoBehaviour
    {
        /// <summary>
        /// Spawns sled id at from, aimed along the run, seats the player and steers by
        /// Sled.TestMove for up to 60 s: first toward the way in, then along the run's centre line.
        /// It then checks how the ride went in and how it ended. Each step of line counts as 0.25 m
        /// in the distances it reports. The value of how changes the aim, the expected first piece,
        /// the speed check and the screenshot.
        /// </summary>
        IEnumerator RideIn(Player p, string id, Vector3 from, List<Way> line, string how, int target)
        {
            // A "wall" start keeps the height it was given. Every other start is put 0.25 m over
            // the ground.
            if (how != "wall")
            {
                from.y = ZoneSystem.instance.GetGroundHeight(from) + 0.25f;
            }
            // The aim is 2 line points (0.5 m) past target for a mouth entry and 12 (3 m)
            // otherwise, clamped to the last point. For example, target 100 on a 105-point line
            // with how "side" gives min(104, 112) = 104.
            var aim = line[Mathf.Min(line.Count - 1, target + (how == "mouth" ? 2 : 12))].P;
            var dir = Vector3.ProjectOnPlane(aim - from, Vector3.up).normalized;
            var s = Spawn(id, from, Yaw(dir));
            yield return new WaitForSeconds(0.5f);
            // Puts the player 1.2 m to the right of the sled and 0.3 m up. It sets both the
            // transform and the rigidbody and zeroes the velocity, so no motion carries over into
            // the seating.
            var a = from + Vector3.Cross(Vector3.up, dir) * 1.2f + Vector3.up * 0.3f;
            p.transform.position = a;
            p.m_body.position = a;
            p.m_body.linearVelocity = Vector3.zero;
            yield return Sit(p, s);
            // Health is refilled and the sled's health is read right after seating. The damage
            // check at the end compares against this sled0.
            p.SetHealth(p.GetMaxHealth());
            float sled0 = Health(s);
            Check(p.IsAttached(), "mountain " + how + ": seated on the slope");
            var body = s.GetComponent<Rigidbody>();
            // slopeTop and runTop keep the top speed before and after the sled counts as on the
            // run. still adds up the time spent nearly stopped. nextLog sets the time of the next
            // once-a-second report line.
            float t0 = Time.time, slopeTop = 0, runTop = 0, entrySpeed = 0, still = 0, nextLog = 0;
            string firstRun = null;
            int idx = target, offRun = 0;
            bool on = false;
            // The ride stops after 60 s, when the sled is gone or when the player is no longer
            // seated.
            while (Time.time - t0 < 60f && s != null && p.IsAttached())
            {
                float t = Time.time - t0;
                var pos = s.transform.position;
                var cr = s.CurrentRun;
                // Entry detection runs only until the first success. It finds the nearest line
                // point by checking every point. The sled counts as on when its sideways offset is
                // under the half-width minus 0.4 m and it is less than 1.2 m above that point.
                // With Half 2, for example, the sideways offset must stay under 1.6 m.
                if (!on && cr != null)
                {
                    var nearest = Enumerable.Range(0, line.Count)
                        .OrderBy(k => Vector3.Distance(line[k].P, pos)).First();
                    var off = pos - line[nearest].P;
                    if (Mathf.Abs(Vector3.Dot(off, Vector3.Cross(Vector3.up, line[nearest].F))) < line[nearest].Half - 0.4f
                        && off.y < 1.2f)
                    {
                        on = true;
                        firstRun = cr.Spec.Id;
                        entrySpeed = s.Speed;
                        idx = nearest;
                    }
                }
                // The steering goal is 24 points (6 m) ahead of the tracked point while on the
                // run, and the fixed aim before that.
                var goal = on ? line[Mathf.Min(line.Count - 1, idx + 24)].P : aim;
                if (on)
                {
                    // The tracked point is searched only from idx to 59 points ahead. idx
                    // therefore never goes back, and a later part of the line that passes close by
                    // cannot be picked.
                    for (int k = idx; k < Mathf.Min(line.Count, idx + 60); k++)
                    {
                        if (Vector3.Distance(line[k].P, pos) < Vector3.Distance(line[idx].P, pos)) idx = k;
                    }
                    goal = line[Mathf.Min(line.Count - 1, idx + 24)].P;
                }
                var want = Vector3.ProjectOnPlane(goal - pos, Vector3.up);
                var fwd = Vector3.ProjectOnPlane(s.transform.forward, Vector3.up).normalized;
                // Steering is the signed angle to the goal divided by 30 and clamped: 15° gives
                // 0.5, and 30° or more gives full lock. Forward push is held only for the first
                // 1.5 s, and the sled coasts after that.
                Sled.TestMove = new Vector3(Mathf.Clamp(Vector3.SignedAngle(fwd, want, Vector3.up) / 30f, -1f, 1f), 0, t < 1.5f ? 1 : 0);
                // The camera follows the velocity once the sled moves faster than 1 m/s, and the
                // sled's forward direction before that.
                FaceCamera(p, body.linearVelocity.sqrMagnitude > 1f ? body.linearVelocity : s.transform.forward);
                yield return new WaitForFixedUpdate();
                // The sled can be destroyed during the physics step, so it is checked again before
                // it is read.
                if (s == null) break;
                if (on) runTop = Mathf.Max(runTop, s.Speed); else slopeTop = Mathf.Max(slopeTop, s.Speed);
                // A step counts as off the run when the sled is beyond the half-width sideways, or
                // more than 0.6 m below the tracked floor point.
                if (on)
                {
                    var w = line[idx];
                    var off = pos - w.P;
                    if (Mathf.Abs(Vector3.Dot(off, Vector3.Cross(Vector3.up, w.F))) > w.Half || off.y < -0.6f) offRun++;
                }
                // The fine log is limited to one line per 0.1 s through the _fineLog field, which
                // keeps its value from one ride to the next.
                if (on && Time.time - _fineLog > 0.1f)
                {
                    _fineLog = Time.time;
                    var w = line[idx];
                    _report.Add(string.Format("   {0} {1:0.00}: at {2:0.0} m, speed {3:0.0}, ground {4} {5}, {6:0.00} m over the floor, up {7:0.00}, piece {8}",
                        how, t, idx * 0.25f, s.Speed, s.Grounded, s.Ground, pos.y - w.P.y, s.transform.up.y, s.CurrentRun?.Spec?.Id));
                }
                // Once a second there is a coarse line. Before entry it gives the distance to the
                // aim and the signed sideways offset from the start direction.
                if (t >= nextLog)
                {
                    nextLog += 1;
                    var off = aim - pos;
                    _report.Add(string.Format("mountain {0} t {1:0}: {2}, speed {3:0.0} ({4:0} km/h), ground {5} {6}, hp {7:0}",
                        how, t, on ? string.Format("on the run at {0:0} m", idx * 0.25f)
                            : string.Format("on the slope, {0:0.0} m to the way in ({1:0.0} m aside)", off.magnitude, Vector3.Dot(off, Vector3.Cross(Vector3.up, dir))), s.Speed, s.Speed * 3.6f, s.Grounded, s.Ground, Health(s)));
                }
                // Only one mountain screenshot is taken across all rides: the first time a ride
                // other than "side" passes the middle of the line.
                if (how != "side" && on && idx > line.Count / 2 && !_mountainShot)
                {
                    _mountainShot = true;
                    yield return Shot("mountain_ride");
                }
                // After the first 4 s, each fixed step under 0.3 m/s adds to still, and any faster
                // step resets it. About 1.5 s of standing still ends the ride.
                if (t > 4 && s.Speed < 0.3f) still += Time.fixedDeltaTime; else still = 0;
                if (still > 1.5f) break;
            }
            // Progress and length in metres. For example, idx 400 on a 440-point line gives 100 of
            // 110 m.
            float got = idx * 0.25f;
            float total = line.Count * 0.25f;
            // A destroyed sled reads as 0 health, so the no-damage check fails for it.
            float endHp = s != null ? Health(s) : 0;
            _report.Add(string.Format("mountain {0}: {1} came in on '{2}' at {3:0} km/h (top on the slope {4:0} km/h), top on the run {5:0} km/h, rode to {6:0} of {7:0} m, off the run {8} steps, sled {9:0}->{10:0}, seated {11}",
                how, id, firstRun, entrySpeed * 3.6f, slopeTop * 3.6f, runTop * 3.6f, got, total, offRun, sled0, endHp, p.IsAttached()));
            // The first run piece touched must be a "merge_" piece for a side entry and an
            // "entry_" piece otherwise. A ride that never entered leaves firstRun null and fails.
            string entryPrefix = how == "side" ? "merge_" : "entry_";
            Check(firstRun != null && firstRun.StartsWith(entryPrefix),
                "mountain " + how + ": rode into the run through its " + (how == "side" ? "side entry" : "mouth") + " (" + firstRun + ")");
            // A wall start is spared the speed check. Every other ride must be more than 2 m/s
            // (7.2 km/h) faster on the run than its top speed on the slope.
            if (how != "wall")
            {
                Check(runTop > slopeTop + 2f, string.Format("mountain {0}: faster on the run than on the slope ({1:0} against {2:0} km/h)", how, runTop * 3.6f, slopeTop * 3.6f));
            }
            // Up to 10 physics steps beyond the walls are tolerated.
            Check(offRun <= 10, string.Format("mountain {0}: never left the run ({1} steps beyond its walls)", how, offRun));
            Check(s != null && p.IsAttached() && endHp >= sled0 - 0.5f, string.Format("mountain {0}: no damage, still seated ({1:0}->{2:0})", how, sled0, endHp));
            // The sled must get within 13 m of the end. A 110 m line, for example, needs more than
            // 97 m.
            Check(got > total - 13, string.Format("mountain {0}: down to the straw ({1:0} of {2:0} m)", how, got, total));
            // TestMove is cleared before standing up, so the steering does not carry into the next
            // scene.
            Sled.TestMove = null;
            yield return StandUp(p);
            Kill(s);
            yield return new WaitForSeconds(0.5f);
        }

        /// <summary>
        /// Places a straight, a curve and a hairpin as bases. For each base, every piece with a
        /// default In end is held slightly off its end, at (0.6, 0.2, -0.9) m and a 112.5° yaw, and
        /// TrackPlacement.Align must move it to within 0.01 m and 0.5° of the end. A second check
        /// aligns an entry piece on the slope and compares its heading with the fall line.
        /// </summary>
        IEnumerator AlignChecks(Vector3 slopeAt)
        {
            int ghostLayer = LayerMask.NameToLayer("ghost");
            int good = 0, total = 0;
            float worstPos = 0, worstAng = 0;
            // The bases go 40 m east and north of the slope and 8 m over the ground, at a 37° yaw,
            // so the test joins are neither level nor axis-aligned.
            var clear = slopeAt + new Vector3(40, 0, 40);
            clear.y = ZoneSystem.instance.GetGroundHeight(clear) + 8;
            foreach (string baseId in new[] { "straight_20", "curve_left_67_10", "steep_right_180" })
            {
                var first = Place(ZNetScene.instance.GetPrefab(TrackSpec.Find(baseId).Prefab), clear, Quaternion.Euler(0, 37, 0));
                _built.Add(first);
                var end = first.GetComponent<SledTrack>().End;
                yield return null;
                foreach (var spec in TrackSpec.All)
                {
                    if (spec.In != TrackSpec.End.Default) continue;
                    // The flag is set only around the Instantiate call and cleared right after it,
                    // so later spawns are not affected by it.
                    ZNetView.m_forceDisableInit = true;
                    var m = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(spec.Prefab),
                        end.position + new Vector3(0.6f, 0.2f, -0.9f), Quaternion.Euler(0, 112.5f, 0));
                    ZNetView.m_forceDisableInit = false;
                    foreach (var t in m.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = ghostLayer;
                    bool moved = TrackPlacement.Align(m.transform);
                    float dp = Vector3.Distance(m.transform.position, end.position);
                    float da = Quaternion.Angle(m.transform.rotation, end.rotation);
                    total++;
                    // A join counts as good only if Align reports a move and both offsets are
                    // within tolerance. Each failure is logged on its own line.
                    if (moved && dp < 0.01f && da < 0.5f) good++;
                    else _report.Add(string.Format("align: {0} after {1}: moved {2}, {3:0.00} m and {4:0.0}° off", spec.Id, baseId, moved, dp, da));
                    worstPos = Mathf.Max(worstPos, dp);
                    worstAng = Mathf.Max(worstAng, da);
                    UnityEngine.Object.Destroy(m);
                }
                // The base goes through its ZNetView and is taken off _built. Each test copy goes
                // through a plain Destroy.
                first.GetComponent<ZNetView>()?.Destroy();
                _built.Remove(first);
                yield return null;
            }
            Check(good == total, string.Format("align: every piece held near the end of a straight, a curve and a hairpin joins it exactly ({0}/{1}, worst {2:0.000} m, {3:0.0}°)",
                good, total, worstPos, worstAng));

            // The entry piece is placed at ground height at the slope foot with a 90° yaw. After
            // Align its horizontal forward must lie within 4° of the direction Downhill returns.
            // sl is only reported.
            var foot = slopeAt;
            foot.y = ZoneSystem.instance.GetGroundHeight(foot);
            var down = Downhill(foot, out float sl);
            ZNetView.m_forceDisableInit = true;
            var e = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("sledrun_entry_30"), foot, Quaternion.Euler(0, 90, 0));
            ZNetView.m_forceDisableInit = false;
            foreach (var t in e.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = ghostLayer;
            TrackPlacement.Align(e.transform);
            float heading = Vector3.Angle(Vector3.ProjectOnPlane(e.transform.forward, Vector3.up), down);
            UnityEngine.Object.Destroy(e);
            Check(heading < 4, string.Format("align: an entry held on the {0:0}° slope points down the fall line ({1:0.0}° off)", sl, heading));
        }

        // Flat land for the small pieces: the kit snaps down to the ground, so a plate has to
        // fit its footing or one end hangs in the air. Plain level ground.
        // The footprint is what counts, not the height at the start: a plate put at the highest
        // corner would go under the rest of the spread.
        static Vector3 BigFlat(Vector3 from)
        {
            var wg = WorldGenerator.instance;
            float water = ZoneSystem.instance.m_waterLevel;
            float worst = float.MaxValue;
            Vector3 best = from;
            // Scans a 31 by 31 grid of candidates, 40 m apart within 600 m on each axis. Only
            // meadows candidates are scored. If none qualifies, from is returned, and the result
            // keeps from's height in every case.
            for (float dx = -600; dx <= 600; dx += 40f)
            {
                for (float dz = -600; dz <= 600; dz += 40f)
                {
                    var p = from + new Vector3(dx, 0, dz);
                    if (wg.GetBiome(p) != Heightmap.Biome.Meadows) continue;
                    float lo = float.MaxValue, hi = float.MinValue;
                    // Each candidate is sampled on a 7 by 7 grid, 20 m apart across a 120 m
                    // square. The spread is the difference between the highest and lowest sample.
                    for (float a = -60; a <= 60; a += 20)
                    {
                        for (float b = -60; b <= 60; b += 20)
                        {
                            float h = wg.GetHeight(p.x + a, p.z + b);
                            lo = Mathf.Min(lo, h);
                            hi = Mathf.Max(hi, h);
                        }
                    }
                    // A footprint that dips within 3 m of the water level is skipped.
                    if (lo < water + 3) continue;
                    // A small distance penalty of 0.002 per metre makes closer ground win a tie.
                    // The far corner (600, 600), about 849 m out, adds about 1.7 m of spread.
                    float spread = hi - lo + new Vector2(dx, dz).magnitude * 0.002f;
                    if (spread < worst)
                    {
                        worst = spread;
                        best = p;
                    }
                }
            }
            return best;
        }

        IEnumerator MpScenes()
        {
            // Ghost and god mode are switched on, and _godSet records that god mode was set here.
            // Without a server peer the whole scene ends after one failed check.
            var p = Player.m_localPlayer;
            p.SetGhostMode(true);
            p.SetGodMode(true);
            _godSet = true;
            var server = ZNet.instance.GetServerPeer();
            Check(server != null, "mp: connected to a server");
            if (server == null) yield break;

            Vector3 spot = FlatSpot(p.transform.position + new Vector3(45, 0, 45), 4, 0.5f);
            yield return Travel(p, spot + new Vector3(2.5f, 0, 0));
            // The Travel is set up slightly east of the target, so the clearance has to cover
            // where the spot really is.
            ClearArea(spot, 20);
            // The sled is spawned 0.15 m over the ground. After 2 s the sled's owner is logged
            // next to this session's id and the server's id.
            spot.y = ZoneSystem.instance.GetGroundHeight(spot) + 0.15f;
            var s = Spawn("great", spot, 0);
            var nv = s.GetComponent<ZNetView>();
            yield return new WaitForSeconds(2f);
            _report.Add(string.Format("mp: sled owner {0}, me {1}, server {2}", nv.GetZDO().GetOwner(), ZDOMan.GetSessionID(), server.m_uid));

            Stand(p, spot + Vector3.right * 1.4f);
            yield return new WaitForSeconds(0.3f);
            // The skill must be registered with an icon in the player's skill list.
            Check(SleddingSkill.Type != Skills.SkillType.None
                && p.GetSkills().m_skills.Exists((Skills.SkillDef d) => d.m_skill == SleddingSkill.Type && d.m_icon != null),
                "mp: the sledding skill is in the skill list");
            // At level 50 the sled's CurrentSkill must read 0.5. The level is set back to 0 before
            // the kick-off test.
            SetSkill(p, 50f);
            // The player asks for seat 0 and waits up to 5 s to be attached. The drive check
            // requires seat 0 to hold this player and the local side to own the sled.
            s.RequestSeat(p, 0);
            float until = Time.time + 5f;
            while (!p.IsAttached() && Time.time < until) yield return null;
            yield return new WaitForSeconds(1f);
            Check(p.IsAttached() && nv.IsOwner() && s.SeatUser(0) == Sled.Uid(p),
                string.Format("mp: sits in front and drives (attached {0}, owner {1})", p.IsAttached(), nv.IsOwner()));
            Check(Mathf.Approximately(s.CurrentSkill(), 0.5f),
                string.Format("mp: the driver's skill is in the physics ({0:0.00} at level 50, bonuses from the server {1})",
                    s.CurrentSkill(), Cfg.SkillBonuses.Value));
            SetSkill(p, 0);
            var start = s.transform.position;
            Downhill(start, out float slope);
            // Stamina is logged before and after 4 s of full forward input. The sled must move
            // more than 1 m in that time.
            float st0 = p.GetStamina();
            Sled.TestMove = new Vector3(0, 0, 1f);
            yield return new WaitForSeconds(4f);
            Sled.TestMove = null;
            float moved = Vector3.Distance(start, s.transform.position);
            _report.Add(string.Format("mp: kick off on {0} (slope {1:0}°, grounded {2}, mass {3:0}), stamina {4:0}->{5:0}, speed now {6:0.0}",
                s.Ground, slope, s.Grounded, s.GetComponent<Rigidbody>().mass, st0, p.GetStamina(), s.Speed));
            Check(moved > 1f, string.Format("mp: the driver kicks off ({0:0.00} m in 4 s)", moved));
            yield return StandUp(p);
            yield return new WaitForSeconds(1f);
            // After standing up, seat 0 must read 0L.
            Check(s.SeatUser(0) == 0L, "mp: standing up frees the seat");
            Stand(p, s.transform.position + s.transform.right * 1.4f);
            yield return new WaitForSeconds(0.3f);
            // In seat 1 the player must sit within 5 cm of the seat transform, with seat 0 still
            // empty.
            s.RequestSeat(p, 1);
            until = Time.time + 5f;
            while (!p.IsAttached() && Time.time < until) yield return null;
            yield return new WaitForSeconds(1.5f);
            float err = Vector3.Distance(p.transform.position, s.m_seats[1].position);
            Check(p.IsAttached() && s.SeatUser(1) == Sled.Uid(p) && s.SeatUser(0) == 0L,
                "mp: sits behind (seat 1 taken, seat 0 free)");
            Check(err < 0.05f, string.Format("mp: the passenger sits on the seat as drawn ({0:0.0} cm)", err * 100));
            yield return Shot("mp_passenger");
            yield return StandUp(p);
            yield return new WaitForSeconds(1f);

            // The rope: with it taken the sled follows the puller, not the driver.
            var dir = Vector3.forward;
            // The player stands 1.5 m along +z from the tow point, facing +z. After the rope is
            // taken, the puller must be this player and the local side must own the sled.
            Stand(p, s.m_tow.position + dir * 1.5f);
            p.transform.rotation = Quaternion.LookRotation(dir);
            yield return new WaitForSeconds(0.5f);
            s.ToggleRope(p);
            yield return new WaitForSeconds(1.5f);
            Check(s.Puller == Sled.Uid(p) && nv.IsOwner(),
                string.Format("mp: the rope is taken, the puller owns the sled (puller {0}, owner {1})", s.Puller, nv.IsOwner()));
            // Face and push at once, and hold the controls: a character with physics
            // disabled resets its rotation, and a pull that lets go for a frame is a tug.
            var pc = p.GetComponent<PlayerController>();
            // The PlayerController is switched off during the pull, so it does not feed its own
            // input in between. It is switched back on afterwards.
            if (pc != null) pc.enabled = false;
            start = s.transform.position;
            // Look direction and forward input are set every frame for 5 s. The sled must follow
            // for more than 5 m.
            for (float t = 0; t < 5f; t += Time.deltaTime)
            {
                p.SetLookDir(dir);
                p.SetControls(new Vector3(0, 0, 1), false, false, false, false, false, false, false, false, false, false, false);
                yield return null;
            }
            // Zero controls end the push before the controller returns.
            p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            if (pc != null) pc.enabled = true;
            moved = Vector3.Distance(start, s.transform.position);
            Check(moved > 5f, string.Format("mp: the pulled sled follows ({0:0.0} m)", moved));
            // A second toggle lets the rope go, so Puller must read 0L.
            s.ToggleRope(p);
            yield return new WaitForSeconds(1f);
            Check(s.Puller == 0L, "mp: the rope is let go");
            Kill(s);
            yield return new WaitForSeconds(1f);

            // The kit: a piece of it is a network object, and a floor is its own collider.
            ClearArea(spot, 70);
            yield return Safe(RideCourse(p, spot, "C", "wood"));

            // After the course ride, the optional scenes run only when asked for. RACE and KIT are
            // variables, and the jitter scene runs on a JITTER flag or when ONLY contains
            // "jitter". Each one searches for its own flat ground from the player's current
            // position.
            ClearRun();
            if (!string.IsNullOrEmpty(Var("RACE")))
            {
                var flat = BigFlat(p.transform.position);
                _report.Add(string.Format("mp: racing on the flattest dry ground near the spawn, at ({0:0},{1:0})", flat.x, flat.z));
                yield return Safe(RaceScene(p, flat));
            }

            if (!string.IsNullOrEmpty(Var("KIT")))
            {
                var flat = BigFlat(p.transform.position);
                yield return Safe(KitScene(p, flat));
            }

            if (Flag("JITTER") || Var("ONLY").Contains("jitter"))
            {
                var flat = BigFlat(p.transform.position);
                yield return Safe(JitterScene(p, flat));
            }
        }

        // The play world: a flat spot is found and cleared before anything is built.
        IEnumerator PlayScene(Player p)
        {
            // The world is built around a fixed point. The player travels 6 m south of it first,
            // then the flat spot c is found and up to 250 m around it is cleared.
            var near = new Vector3(-170f, 0f, 42f);
            yield return Travel(p, near + new Vector3(0, 0, -6));
            var c = FlatSpot(near, 14, 0.8f);
            ClearArea(c, 240f);
            ClearStatic(c, 250f);
            p.SetGodMode(true);
            _godSet = true;
            p.m_noPlacementCost = true;
            yield return Safe(KitGrand(p, c));

            // Suppress is held on from here through PlayMore and set back afterwards.
            TrackBed.Suppress = true;
            // Each camera spot is lifted over the ground of its box, with box coordinates relative
            // to c. This first box covers x -127 to -75 and z -64 to 2.
            var middleCam = Lifted(c, new Vector3(-80, 0, 0), new Rect(-127f, -64f, 52f, 66f));
            yield return Safe(ShowBig(p, middleCam));
            var boxCam = Lifted(c, new Vector3(-60, 0, 60), new Rect(-104f, 6f, 30f, 72f));
            yield return Safe(ShowSmall(p, boxCam));
            yield return Travel(p, c + new Vector3(80, 0, -60));
            // The spot has to be empty of foundations and plates first, or "clear" is a lie.
            ClearArea(c + new Vector3(110, 0, -60), 90);
            ClearStatic(c + new Vector3(110, 0, -60), 90);
            var mixedCam = Lifted(c, new Vector3(75, 0, -30), new Rect(105f, -110f, 30f, 100f));
            yield return Safe(ShowMixed(p, mixedCam));
            yield return Safe(PlayMore(p, c));
            TrackBed.Suppress = false;

            // Counts floor plates whose middle lies more than 0.1 m below the ground there.
            int floors = Kit::KitPiece.Built.Count(k => k != null && k.IsFloor
                && ZoneSystem.instance.GetGroundHeight(k.Middle) > k.Middle.y + 0.1f);
            _report.Add(string.Format("play: {0} kit pieces built, {1} plates under the ground", Kit::KitPiece.Built.Count, floors));
            yield return MainShot("play_overview", Look(c + new Vector3(-30, 0, -20), 200, 110, 70));

            Stand(p, c + new Vector3(-20, 0, -26));
            p.SetLookDir((c + new Vector3(10, 0, -95) - p.transform.position).normalized);
            // Adds seven named map pins, one per run. AddPin is called by reflection with its
            // parameter defaults, and the first five arguments are overwritten: position, Icon3,
            // name and two flags. Nothing is added when the minimap or the method is missing.
            foreach (var (lp, n) in new[] { (new Vector3(10, 0, -95), "Grand Tour"),
                (new Vector3(-80, 0, -60), "Big"), (new Vector3(-100, 0, 10), "Small"),
                (new Vector3(120, 0, -105), "Loop"), (new Vector3(60, 0, -205), "Serpentine"),
                (new Vector3(-25, 0, -215), "Duel"), (new Vector3(100, 0, 30), "Round") })
            {
                var pin = typeof(Minimap).GetMethod("AddPin");
                ParameterInfoDefaults(pin, out object[] args);
                args[0] = c + lp;
                args[1] = Minimap.PinType.Icon3;
                args[2] = n;
                args[3] = true;
                args[4] = false;
                if (Minimap.instance != null) pin?.Invoke(Minimap.instance, args);
            }

            // The player explores it with the normal tools: cheat mode for building and the
            // hammer handed over.
            Terminal.m_cheat = true;
            Player.m_debugMode = true;
            p.SetGodMode(true);
            p.m_noPlacementCost = true;
            var inv = p.GetInventory();
            // A hammer is added only when no item carries the hammer's shared name, so a second
            // run adds no duplicate.
            if (!inv.GetAllItems().Any(i => i.m_shared.m_name == "$item_hammer"))
                inv.AddItem("Hammer", 1, 1, 0, 0, "", false, false);
            Application.runInBackground = false;
            // A centre message tells the player how many runs are built and which admin keys to
            // use.
            p.Message(MessageHud.MessageType.Center,
                "Sledding: sieben Bahnen gebaut - viel Spass!\nAdmin: devcommands, God, nocost, Z = fliegen", 0, null);
            _report.Add("play: ready, the player takes over at " + p.transform.position.ToString("0"));
            SleddingPlugin.Log.LogInfo("Sledding play world ready");
        }

        static void ParameterInfoDefaults(MethodInfo m, out object[] args)
        {
            // Each argument gets the parameter's default value, or a zeroed value type, or null.
            // With fewer than five parameters, or no method at all, args becomes five nulls, so
            // writing indices 0 to 4 cannot go out of range. In that case the collected defaults
            // are dropped.
            var ps = m != null ? m.GetParameters() : new ParameterInfo[0];
            args = ps.Select(x => x.HasDefaultValue ? x.DefaultValue : (x.ParameterType.IsValueType ? Activator.CreateInstance(x.ParameterType) : null)).ToArray();
            if (args.Length < 5) args = new object[5];
        }

        // The camera spot over the village: 3 m under its tallest point in the box,
        // but never below the spot itself.
        static Vector3 Lifted(Vector3 c, Vector3 off, Rect box)
        {
            // The box is scanned every 4 m. x runs over xMin to xMax, and z runs over the rect's
            // yMin to yMax.
            float high = float.MinValue;
            for (float a = box.xMin; a <= box.xMax; a += 4)
            {
                for (float b = box.yMin; b <= box.yMax; b += 4)
                {
                    high = Mathf.Max(high, ZoneSystem.instance.GetGroundHeight(new Vector3(c.x + a, 0, c.z + b)));
                }
            }
            // The height of off is replaced. For example, c.y 30 with a highest point of 40 gives
            // 37, and a highest point of 31 gives 30.
            var cam = c + off;
            cam.y = Mathf.Max(c.y, high - 3f);
            return cam;
        }

        // The highest ground in a box around a point.
        static float GroundTop(Vector3 c, Rect box)
        {
            // The same 4 m scan as Lifted. A box with a negative width or height samples nothing
            // and returns float.MinValue.
            float high = float.MinValue;
            for (float a = box.xMin; a <= box.xMax; a += 4)
            {
                for (float b = box.yMin; b <= box.yMax; b += 4)
                {
                    high = Mathf.Max(high, ZoneSystem.instance.GetGroundHeight(new Vector3(c.x + a, 0, c.z + b)));
                }
            }
            return high;
        }

        // The middle of a piece across its width, at s along it.
        static float MidU(Kit.KitPiece k, float s)
        {
            // Adds half the width at s to the u of the side -1 edge.
            return k.EdgeU(-1, s) + k.WidthAt(s) * 0.5f;
        }

        // A race board 2.5 m beside a plate's edge, on the ground but no more than 1.5 m
        // under the plate, facing it.
        void BoardBeside(Kit.KitPiece plate, int side, string track)
        {
            // Side is ±1. The board goes halfway along the plate, 2.5 m past that side's edge. It
            // faces -side times the plate's right, which points back toward the plate.
            var p3 = plate.World(0.5f, plate.EdgeU(side, 0.5f) + side * 2.5f, 0);
            p3.y = Mathf.Max(ZoneSystem.instance.GetGroundHeight(p3), plate.World(0.5f, 0f, 0f).y - 1.5f);
            var m = Place(ZNetScene.instance.GetPrefab("sledrace_board"), p3, Quaternion.LookRotation(-side * plate.transform.right));
            _built.Add(m);
            Name(m, track);
        }

        // Sleds of the given kinds side by side across a plate, facing along it.
        void ParkOn(Kit.KitPiece plate, params string[] kinds)
        {
            // Sleds are 1.6 m apart and centred on the plate's middle, 40% of the way along and
            // 0.35 m up. Three kinds, for example, sit at -1.6, 0 and +1.6 m.
            for (int i = 0; i < kinds.Length; i++)
            {
                float u = MidU(plate, 0.4f) + (i - (kinds.Length - 1) * 0.5f) * 1.6f;
                var p = plate.World(0.4f, u, 0.35f);
                Spawn(kinds[i], p, plate.transform.eulerAngles.y);
            }
        }

        /// <summary>
        /// Builds the serpentine and the duel in one cleared area south of c, and the round run in
        /// a second area to the east. It then brings the player back near c.
        /// </summary>
        IEnumerator PlayMore(Player p, Vector3 c)
        {
            // The new stretches, past the finished tiers.
            yield return Travel(p, c + new Vector3(30, 0, -170));
            ClearArea(c + new Vector3(20, 0, -170), 110f);
            ClearStatic(c + new Vector3(20, 0, -170), 110f);
            yield return Safe(PlaySerpentine(p, c));
            yield return Safe(PlayDuel(p, c));
            yield return Travel(p, c + new Vector3(80, 0, 0));
            ClearArea(c + new Vector3(110, 0, -20), 110f);
            ClearStatic(c + new Vector3(110, 0, -20), 110f);
            yield return Safe(PlayRound(p, c));
            yield return Travel(p, c + new Vector3(0, 0, -6));
        }
    }
}
