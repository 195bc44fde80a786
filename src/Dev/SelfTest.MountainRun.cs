/*
 * Test scenarios for the sled, written as coroutines on the SelfTest component: a timed downhill
 * ride with speed, drift, landing and seat-gap measurements, an empty sled parked on a slope, a
 * crash into a wall and a high eject, documentation screenshots, attach-pose measurements, and
 * skill checks. Most scenarios follow the same order: travel the player to a fixed spot, clear the
 * area, spawn a sled a little above the ground, wait for physics to settle, measure, take a shot,
 * and kill the sled. Results go into the shared _report lines and through Check as pass or fail.
 * During rides the static Sled.TestMove supplies the steering and throttle input, and it is set
 * back to null before the rider stands up.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Sledding.Core;
using Sledding.Gameplay;
using UnityEngine;

namespace Sledding.Dev;

/// <summary>
/// Drives the sleds through their real paths in a run,
/// measures the numbers the report quotes, and takes the screenshots.
/// </summary>
public partial class SelfTest : MonoBehaviour
{
    // A run: start on top of the mountain, straight down, check the numbers and the jitter.
    IEnumerator MountainRun(Player p)
    {
        // Run "B" picks the second start point; any other value, including an empty one, picks run
        // A.
        var which = Var("RUN");
        var at = which == "B"
            ? new Vector3(2200f, 0f, -200f)
            : new Vector3(-680f, 0f, 640f);
        // The player travels there first; the area is then cleared and given a second before the
        // ground height is read.
        yield return StartCoroutine(Travel(p, at));
        ClearArea(at, 120f);
        yield return new WaitForSeconds(1f);

        float slope;
        // Downhill gives the horizontal fall-line direction and returns the slope angle through
        // the out parameter, which the report prints in degrees.
        var down = Downhill(at, out slope);
        // The sled is placed 0.20 m above the sampled ground height.
        at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.20f;
        var id = Var("SLED");
        // Falls back to the silver sled when SLED is unset or empty.
        if (string.IsNullOrEmpty(id)) id = "silver";
        var s = Spawn(id, at, Yaw(down));
        yield return new WaitForSeconds(1.5f);
        // This is measured before anyone sits, so it shows how far an empty sled slides at the top
        // of the slope.
        _report.Add($"ride: the empty sled at the top of the {slope:0}° slope moved " +
                    $"{Vector3.Distance(s.transform.position, at):0.00} m");

        // Cross(up, down) is horizontal and at right angles to the fall line, so the rider is
        // placed 1.2 m beside the sled rather than in front of or behind it.
        Stand(p, at + Vector3.Cross(Vector3.up, down) * 1.2f);
        yield return StartCoroutine(Sit(p, s, 0));
        Check(p.IsAttached(), "ride: seated at the top");
        // Full throttle for 0.8 s gets the sled moving before the measured loop starts.
        Sled.TestMove = new Vector3(0f, 0f, 1f);
        yield return new WaitForSeconds(0.8f);

        var t0 = Time.time;
        float top = 0f, drop0 = s.transform.position.y, air = 0f, maxDrift = 0f;
        int frames = 0, landings = 0;
        float jitterCam = 0f, jitterSeat = 0f, maxSeatGap = 0f;
        var lastOff = Vector3.zero;
        var lastOff2 = Vector3.zero;
        bool hadOff = false;
        int rawFrames = 0;
        var lastL = new Landing();
        float dist = 0f;
        var last = s.transform.position;
        int shots = 0;
        var nextLog = 0f;
        float still = 0f;
        // The ride ends after 40 s, when the sled is gone, when the rider is no longer attached,
        // or, further down, after 2 s at rest.
        while (Time.time - t0 < 40f && s != null && p.IsAttached())
        {
            var t = Time.time - t0;
            var pos = s.transform.position;
            var down2 = Downhill(pos, out float sl);
            // Signed angle from the sled's flattened heading to the fall line around the up axis;
            // positive and negative values give the side to steer toward.
            var cross = Vector3.SignedAngle(
                Vector3.ProjectOnPlane(s.transform.forward, Vector3.up).normalized, down2, Vector3.up);
            // Steer toward the fall line, and brake hard for one stretch to see the drift.
            bool brake = t > 14f && t < 16f;
            // Steering is the angle divided by 45 and clamped, so 22.5° off gives 0.5 and anything
            // beyond 45° gives full lock. Throttle is forward for the first 1.5 s, full brake from
            // 14 to 16 s, and zero otherwise.
            Sled.TestMove = new Vector3(Mathf.Clamp(cross / 45f, -1f, 1f), 0f, brake ? -1f : (t < 1.5f ? 1f : 0f));
            // Aims the camera along the velocity once speed is above 1 m/s (squared magnitude
            // above 1), otherwise along the sled's forward axis.
            FaceCamera(p, s.GetComponent<Rigidbody>().linearVelocity.sqrMagnitude > 1f
                ? s.GetComponent<Rigidbody>().linearVelocity : s.transform.forward);
            // Measuring after the end of the frame reads the rider and camera as they were drawn.
            yield return new WaitForEndOfFrame();
            if (!p.IsAttached()) break;
            // How much the rider wobbles in view: the second difference of where the camera sees him.
            var cam = Utils.GetMainCamera();
            if (cam != null)
            {
                var off = cam.transform.InverseTransformPoint(p.transform.position + Vector3.up * 0.8f);
                // The second difference is zero for steady motion: offsets 0, 1, 2 add nothing,
                // while 0, 1, 0 add 2. Two earlier samples are needed, hence hadOff and frames >
                // 1.
                if (hadOff && frames > 1) jitterCam += (off - 2f * lastOff + lastOff2).magnitude;
                lastOff2 = lastOff; lastOff = off; hadOff = true;
            }
            // A few raw frames after the first seconds: the rider, the camera, the rider in the camera's
            // own space, and whether the game's own camera is on.
            if (t > 4f && rawFrames < 6 && cam != null)
            {
                rawFrames++;
                var rel = cam.transform.InverseTransformPoint(p.transform.position + Vector3.up * 0.8f);
                _report.Add(
                    $"   frame dt {Time.deltaTime * 1000f:0.0} ms fixed# {s_fixedCount} rider " +
                    $"({p.transform.position.x:0.000},{p.transform.position.y:0.000},{p.transform.position.z:0.000}) " +
                    $"cam ({cam.transform.position.x:0.000},{cam.transform.position.y:0.000},{cam.transform.position.z:0.000}) " +
                    $"local ({rel.x:0.000},{rel.y:0.000},{rel.z:0.000}) gc {(GameCamera.instance != null && GameCamera.instance.enabled)}");
            }
            // Gap between the rider and seat 0 as drawn this frame; the maximum must stay under 5
            // cm for the final check.
            var jitter = Vector3.Distance(p.transform.position, s.m_seats[0].position);
            maxSeatGap = Mathf.Max(maxSeatGap, jitter);
            jitterSeat += jitter;
            frames++;
            top = Mathf.Max(top, s.Speed);
            // Path length is the sum of the per-frame steps, so it counts turns as well as
            // straight-line distance.
            dist += Vector3.Distance(pos, last);
            last = pos;
            // Airtime adds the frame time of every frame in which the sled is not grounded.
            if (!s.Grounded) air += Time.deltaTime;
            var vel = s.GetComponent<Rigidbody>().linearVelocity;
            // Drift is measured only above 4 m/s: the angle between the velocity flattened onto
            // the sled's own plane and its forward axis.
            if (vel.magnitude > 4f)
                maxDrift = Mathf.Max(maxDrift, Vector3.Angle(
                    Vector3.ProjectOnPlane(vel, s.transform.up), s.transform.forward));
            // A new landing is detected by a change in the judged height, so two landings in a row
            // with exactly the same height count as one.
            if (s.LastLanding.Height != lastL.Height)
            {
                lastL = s.LastLanding; landings++;
                _report.Add($"ride: landing at {t:0.0} s, judged {lastL.Height:0.0} m, " +
                            $"damage {lastL.SledDamage:P0}");
            }
            // nextLog rises by one second per log, so after a long frame (a screenshot, for
            // example) the log catches up over several following frames.
            if (t >= nextLog)
            {
                nextLog += 1f;
                _report.Add($"ride t {t:0.0}: pos ({pos.x:0},{pos.y:0.0},{pos.z:0}) speed {s.Speed:0.0} " +
                            $"ground {s.Grounded} {s.Ground} slope {sl:0} steer {Sled.TestMove.Value.x:0.00} " +
                            $"drift {Vector3.Angle(Vector3.ProjectOnPlane(vel, s.transform.up), s.transform.forward):0}");
                _report.Add("   rays " + s.DebugRays());
            }
            // Up to three shots, after 3, 7 and 11 s; the loop pauses while each one is taken.
            if (shots < 3 && t > 3f + shots * 4f) { shots++; yield return StartCoroutine(Shot("ride_cam_" + shots)); }
            // Time at rest counts only after 6 s and below 0.5 m/s, and resets on any faster
            // frame.
            if (t > 6f && s.Speed < 0.5f) still += Time.deltaTime; else still = 0f;
            if (still > 2f) break;   // it came to rest
        }
        // If the sled is gone the drop is reported as 0.
        var drop = drop0 - (s != null ? s.transform.position.y : drop0);
        _report.Add($"ride: {id} on run {(which == "B" ? "B" : "A")}: {dist:0} m, top {top:0.0} m/s " +
                    $"({top * 3.6f:0} km/h), {drop:0} m down, air {air:0.0} s, max drift {maxDrift:0}°, " +
                    $"landings {landings}");
        // The averages divide by at least 1 frame; the seat gap is shown in cm and the camera
        // wobble in mm per frame.
        _report.Add($"ride: {frames} frames, {Time.timeScale:0.0}x, rider off the seat as drawn avg " +
                    $"{jitterSeat / Mathf.Max(1, frames) * 100f:0.00} cm, max {maxSeatGap * 100f:0.0} cm " +
                    $"(camera wobble in view {jitterCam / Mathf.Max(1, frames) * 1000f:0} mm/frame, frame rate dependent)");
        Check(s != null, "ride: the sled survives the run");
        // A run counts as real only with a top speed above 10 m/s and more than 60 m travelled.
        Check(top > 10f && dist > 60f, $"ride: a real run ({dist:0} m, top {top:0.0} m/s)");
        Check(maxSeatGap < 0.05f, $"ride: the rider stays on the seat as drawn (max {maxSeatGap * 100:0.0} cm)");
        yield return StartCoroutine(MainShot("ride_end", Look(s != null ? s.transform.position + Vector3.up * 0.5f : at, 150f, 4f, 1.6f)));
        // Input is released before standing up so it does not drive the sled afterwards.
        Sled.TestMove = null;
        yield return StartCoroutine(StandUp(p));
        Kill(s);
    }

    // An empty sled holds where it stops.
    IEnumerator Parking(Player p)
    {
        var at = new Vector3(-560f, 0f, 880f);
        // The player is put 4 m east of the parking spot, so he is not standing on it.
        yield return StartCoroutine(Travel(p, at + new Vector3(4f, 0f, 0f)));
        ClearArea(at, 30f);
        float slope;
        var down = Downhill(at, out slope);
        at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.20f;
        // Adding 90° to the downhill yaw puts the sled across the slope.
        var s = Spawn("great", at, Yaw(down) + 90f);
        yield return new WaitForSeconds(5f);
        // Only horizontal movement is measured, so settling onto the ground does not count; the
        // limit is 0.4 m in 5 s.
        var moved = Vector3.Distance(new Vector3(at.x, 0f, at.z), new Vector3(s.transform.position.x, 0f, s.transform.position.z));
        Check(moved < 0.4f, $"park: an empty sled stays where it was left on a {slope:0}° slope " +
              $"(moved {moved:0.00} m, asleep {s.GetComponent<Rigidbody>().IsSleeping()})");
        yield return StartCoroutine(MainShot("park", Look(s.transform.position + Vector3.up * 0.4f, Yaw(down) + 200f, 4.5f, 2f)));
        Kill(s);
    }

    // A crash into a wall at 17 m/s: the rider is thrown off and hurt, the sled takes damage.
    // Then a throw from 25 m up, whose landing hurts but must not kill.
    IEnumerator Crash(Player p)
    {
        // A flat spot near the player, offset 30 m east and 30 m south.
        var c = FlatSpot(p.transform.position + new Vector3(30, 0, -30), 8f, 0.6f);
        yield return StartCoroutine(Travel(p, c + new Vector3(3f, 0f, 0f)));
        ClearArea(c, 30f);
        // Removes every built piece within 20 m horizontally except sleds, so only the placed wall
        // can stop the sled.
        foreach (var s0 in Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
            if (s0 != null && Utils.DistanceXZ(s0.transform.position, c) < 20f && s0.GetComponent<Sled>() == null)
                s0.GetComponent<ZNetView>()?.Destroy();
        // A log wall is used if the stone wall prefab is missing; with neither, no wall is placed
        // and the test runs without one.
        var wallPrefab = ZNetScene.instance.GetPrefab("stone_wall_4x2")
                         ?? ZNetScene.instance.GetPrefab("wood_wall_log_4x0.5");
        var wallPoint = c + new Vector3(0f, 0f, 6f);
        // The wall sits 6 m north of the centre, 0.8 m above the ground.
        wallPoint.y = ZoneSystem.instance.GetGroundHeight(wallPoint) + 0.8f;
        var wall = wallPrefab != null ? Object.Instantiate(wallPrefab, wallPoint, Quaternion.identity) : null;
        // Prints the wall's colliders as the game placed them.
        if (wall != null)
            foreach (var col in wall.GetComponentsInChildren<Collider>())
                _report.Add($"crash: wall {wall.name} collider {col.name} {col.GetType().Name} from " +
                            $"{col.bounds.min.y - wallPoint.y + 0.8f:0.00} to {col.bounds.max.y - wallPoint.y + 0.8f:0.00} m above the ground, " +
                            $"{col.bounds.size.z:0.00} m thick, layer {LayerMask.LayerToName(col.gameObject.layer)}");
        // The sled starts 2 m south of the centre, which puts the wall 8 m ahead along +z.
        var at = c - new Vector3(0, 0, 2);
        at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.20f;
        var s = Spawn("wood", at, 0f);
        yield return new WaitForSeconds(1f);
        Stand(p, at + Vector3.right * 1.2f);
        yield return StartCoroutine(Sit(p, s, 0));
        // Full health first, so the loss can be read straight from hp0.
        p.SetHealth(p.GetMaxHealth());
        var hp0 = p.GetHealth();
        var sled0 = Health(s);
        var body = s.GetComponent<Rigidbody>();
        // Push the sled at 17 m/s toward the wall until it is stopped.
        for (int i = 0; i < 80 && s != null && (i < 5 || s.Speed > 12f); i++)
        {
            // Only the z component is overwritten; x and y keep what the physics gave.
            body.linearVelocity = new Vector3(body.linearVelocity.x, body.linearVelocity.y, 17f);
            yield return new WaitForFixedUpdate();
        }
        yield return new WaitForSeconds(2f);
        var hpAfter = p.GetHealth();
        _report.Add($"crash: rider {hp0:0.0}->{hpAfter:0.0}, attached {p.IsAttached()}, " +
                    $"sled {sled0:0}->{(s != null ? Health(s) : 0f):0}{(s == null ? " BROKEN" : "")}");
        // Passes only if the rider is detached, lost health and kept at least 1 point.
        Check(!p.IsAttached() && hpAfter < hp0 && hpAfter >= 1f,
              $"crash: thrown off at 17 m/s, hurt but alive");
        Check(s == null || Health(s) < sled0, "crash: the sled took damage");
        Kill(s);

        // Thrown off 25 m up.
        yield return new WaitForSeconds(0.5f);
        // The ground is read again at the same spot before the second sled is spawned.
        at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.20f;
        s = Spawn("wood", at, 0f);
        yield return new WaitForSeconds(1f);
        Stand(p, at + Vector3.right * 1.2f);
        yield return StartCoroutine(Sit(p, s, 0));
        p.SetHealth(p.GetMaxHealth());
        // Straight up.
        body = s.GetComponent<Rigidbody>();
        // The seated sled is lifted 25 m with zero velocity, so the rider falls from rest.
        body.position = at + Vector3.up * 25f; body.linearVelocity = Vector3.zero;
        yield return new WaitForSeconds(0.3f);
        // Sled.RPC_Eject's wire shape: the rider's uid, the velocity impulse and the fall damage.
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, Sled.EjectRpc,
            Sled.Uid(p), Vector3.zero, 0f);
        var end = Time.time + 6f;
        // Waits at least 2 s, then until the rider is detached and on the ground, and never longer
        // than 6 s.
        while (Time.time < end && (p.IsAttached() || (!p.IsOnGround() || Time.time < end - 4f)))
            yield return null;
        yield return new WaitForSeconds(1f);
        var hpEnd = p.GetHealth();
        _report.Add($"crash: thrown off at 25 m, rider {p.GetMaxHealth():0}->{hpEnd:0.0}, dead {p.IsDead()}");
        // Passes only if the rider lives with at least 1 point and below full health.
        Check(!p.IsDead() && hpEnd >= 1f && hpEnd < p.GetMaxHealth(),
              "crash: thrown off high up, the landing hurts but does not kill");
        yield return StartCoroutine(MainShot("crash", Look(c + Vector3.up * 0.6f, 120f, 7f, 2.5f)));
        Kill(s);
        if (wall != null) wall.GetComponent<ZNetView>()?.Destroy();
    }

    // Like Look, but the camera never sits lower than 1.2 m above the ground.
    static Pose GLook(Vector3 target, float bearing, float dist, float height)
    {
        // Example: if Look puts the camera at y 100 over ground at 100.5, it is raised to 101.7;
        // the rotation is then recomputed so it still faces the target.
        var p = Look(target, bearing, dist, height);
        var g = p.position; g.y = Mathf.Max(g.y, ZoneSystem.instance.GetGroundHeight(p.position) + 1.2f);
        return new Pose(g, Quaternion.LookRotation(target - g));
    }
    // The documentation shots, in the natural environment and in a forced one (ENV, Clear by default).
    IEnumerator DocShots(Player p)
    {
        // Sets the environment's debug time to 0.4 for all the shots below.
        EnvMan.instance.m_debugTime = 0.4f;
        _report.Add("environments: " + string.Join(", ", System.Linq.Enumerable.Select(EnvMan.instance.m_environments, e => e.m_name)));
        var env = Var("ENV");
        var foot = new Vector3(-728f, 0f, 586f);
        yield return StartCoroutine(Travel(p, foot + new Vector3(6f, 0f, 0f)));
        ClearArea(foot, 60f);
        yield return new WaitForSeconds(1f);
        // An empty debug environment leaves the natural weather, which gets 4 s to settle before
        // the shot.
        EnvMan.instance.m_debugEnv = "";
        yield return new WaitForSeconds(4f);
        _report.Add("env now: " + EnvMan.instance.GetCurrentEnvironment()?.m_name);
        yield return StartCoroutine(MainShot("env_natural", GLook(foot + Vector3.up * 0.4f, 200f, 9f, 2.5f)));
        // Forces ENV, or Clear when ENV is unset or empty.
        EnvMan.instance.m_debugEnv = string.IsNullOrEmpty(env) ? "Clear" : env;
        yield return new WaitForSeconds(4f);
        yield return StartCoroutine(MainShot("env_forced", GLook(foot + Vector3.up * 0.4f, 200f, 9f, 2.5f)));

        // The docs: the grades lined up, two of them filled with stacks.
        var d = Downhill(foot, out float _);
        var cross = Vector3.Cross(Vector3.up, d).normalized;
        var row = new List<Sled>();
        for (int i = 0; i < SledSpec.All.Length; i++)
        {
            // Sleds are 2.6 m apart across the slope, starting 3.9 m to one side; with four specs
            // the offsets are -3.9, -1.3, 1.3 and 3.9, symmetric about the foot.
            var at = foot + cross * (-3.9f + i * 2.6f);
            at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.10f;
            // Yaw of the negated fall line turns each sled to face uphill, plus 10°.
            row.Add(Spawn(SledSpec.All[i].Id, at, Yaw(-d) + 10f));
        }
        yield return new WaitForSeconds(3f);
        // Index 3 gets five stacks of 20 and index 2 ten wood, so the lineup needs at least four
        // specs.
        var great = row[3].GetComponentInChildren<Container>().GetInventory();
        foreach (var name in new[] { "Wood", "Stone", "Coal", "FineWood", "Flint" })
            great.AddItem(ObjectDB.instance.GetItemPrefab(name), 20);
        row[2].GetComponentInChildren<Container>().GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 10);
        yield return new WaitForSeconds(2.5f);
        // The player is moved 12 m down the fall line from the foot.
        p.transform.position = foot + d * 12f;
        yield return StartCoroutine(MainShot("docs_lineup", GLook(foot + Vector3.up * 0.4f, Yaw(d) + 20f, 9f, 2.4f)));
        yield return StartCoroutine(MainShot("docs_great", GLook(row[3].transform.position + Vector3.up * 0.5f,
            Yaw(d) + 120f, 3.6f, 1.5f)));
        yield return StartCoroutine(MainShot("icon_raw", GLook(row[2].transform.position + Vector3.up * 0.35f,
            Yaw(d) + 35f, 2.3f, 0.9f)));
        foreach (var sled in row) Kill(sled);

        // A run down the mountain, at speed.
        var top = new Vector3(-680f, 0f, 640f);
        yield return StartCoroutine(Travel(p, top));
        ClearArea(top, 100f);
        var d2 = Downhill(top, out float s2);
        top.y = ZoneSystem.instance.GetGroundHeight(top) + 0.1f;
        var s = Spawn("silver", top, Yaw(d2));
        yield return new WaitForSeconds(1.5f);
        Stand(p, top + Vector3.Cross(Vector3.up, d2) * 1.2f);
        yield return StartCoroutine(Sit(p, s, 0));
        Sled.TestMove = new Vector3(0f, 0f, 1f);
        var t0 = Time.time; int got = 0;
        // A 9 s ride, steered to the fall line the same way as in MountainRun.
        while (Time.time - t0 < 9f && s != null && p.IsAttached())
        {
            var pos = s.transform.position;
            var down = Downhill(pos, out float _);
            var cross2 = Vector3.SignedAngle(
                Vector3.ProjectOnPlane(s.transform.forward, Vector3.up), down, Vector3.up);
            Sled.TestMove = new Vector3(Mathf.Clamp(cross2 / 45f, -1f, 1f), 0f, Time.time - t0 < 1.5f ? 1f : 0f);
            // At most three shots, after 2.5, 4.5 and 6.5 s, each taken only while the sled is
            // faster than 6 m/s.
            if (got < 3 && Time.time - t0 > 2.5f + got * 2f && s.Speed > 6f)
            {
                var v = s.GetComponent<Rigidbody>().linearVelocity;
                // Aims a quarter second ahead of the sled's position along its velocity.
                yield return StartCoroutine(MainShot("docs_run_" + got,
                    GLook(pos + v * 0.25f + Vector3.up * 0.5f, Yaw(v) - 70f, 6f, 1.4f)));
                got++;
            }
            yield return null;
        }
        Sled.TestMove = null;
        yield return StartCoroutine(StandUp(p));
        Kill(s);
    }

    static Transform FindBone(Transform root, string name)
    {
        // Includes inactive children and returns the first match by name, or null.
        foreach (var t in root.GetComponentsInChildren<Transform>(true))
            if (t.name == name) return t;
        return null;
    }

    /// <summary>
    /// Prints a bone's position in the seat's local space, or "?" when the bone was not found.
    /// </summary>
    static string Fmt(Transform t, Transform space) =>
        t == null ? "?" : $"({space.InverseTransformPoint(t.position).x:0.00},{space.InverseTransformPoint(t.position).y:0.00},{space.InverseTransformPoint(t.position).z:0.00})";

    // The attach poses, measured relative to the seat.
    IEnumerator Poses(Player p)
    {
        var c = FlatSpot(new Vector3(-100f, 0f, -40f), 4f, 0.4f);
        yield return StartCoroutine(Travel(p, c + new Vector3(3, 0, 0)));
        ClearArea(c, 20);
        c.y = ZoneSystem.instance.GetGroundHeight(c) + 0.15f;
        var s = Spawn("wood", c, 0);
        yield return new WaitForSeconds(2f);
        // Each attach animation gets its own sit, a 2 s settle, bone measurements, a shot, then
        // detach.
        foreach (var anim in new[] { "attach_sitship", "attach_chair", "attach_throne", "attach_lox", "attach_asksvin", "attach_divan" })
        {
            Stand(p, c + Vector3.right * 1.2f);
            yield return new WaitForSeconds(0.3f);
            // Every pose attaches to seat 0 with the same offset, so the poses differ only by
            // animation.
            p.AttachStart(s.m_seats[0], s.gameObject, false, false, false, anim,
                new Vector3(-0.85f, 0.25f, 0f), null);
            yield return new WaitForSeconds(2f);
            var hips = FindBone(p.transform, "Hips");
            var foot = FindBone(p.transform, "LeftFoot");
            var head = FindBone(p.transform, "Head");
            var seat = s.m_seats[0];
            _report.Add($"pose {anim}: hips {Fmt(hips, seat)} foot {Fmt(foot, seat)} head {Fmt(head, seat)} " +
                        $"(seat space; seat at deck {s.m_seats[0].localPosition.y:0.00})");
            yield return StartCoroutine(MainShot("pose_" + anim, Look(c + Vector3.up * 0.55f, 90f, 3.4f, 0.7f)));
            p.AttachStop();
            yield return new WaitForSeconds(0.5f);
        }
        Kill(s);
    }

    // ---- The sledding skill ---------------------------------------------------------------------

    // The player's sledding skill.
    static Skills.Skill SkillData(Player p) => p.GetSkills().GetSkill(SleddingSkill.Type);

    static void SetSkill(Player p, float level)
    {
        // Resetting the accumulator drops any progress toward the next level.
        var s = SkillData(p); s.m_level = level; s.m_accumulator = 0f;
    }

    // Level plus the part of the next one that has come in; unlike PointsTo this moves during a run.
    static float SkillPoints(Player p)
    {
        var s = SkillData(p);
        // Level is truncated before PointsTo and the partial progress is added; for example level
        // 3.7 with 0.5 accumulated gives PointsTo(3) + 0.5.
        return SledSkill.PointsTo((int)s.m_level) + s.m_accumulator;
    }

    IEnumerator SkillScene(Player p)
    {
        var type = SleddingSkill.Type;
        // The registered type must not be None and must be above 999.
        Check(type != Skills.SkillType.None && (int)type > 999,
              $"skill: registered as type {(int)type}");
        var def = p.GetSkills().m_skills.FirstOrDefault(d => d.m_skill == type);
        Check(def != null && def.m_icon != null, "skill: in the player's skill list with its icon (" +
              (def?.m_icon != null ? def.m_icon.texture.width + " px" : "none") + ")");
        // The key is "$skill_" plus the lowercased type name.
        var name = Localization.instance.Localize("$skill_" + type.ToString().ToLower());
        var desc = def != null ? Localization.instance.Localize(def.m_description) : "";
        // Accepts the English or the German name.
        Check(name == "Sledding" || name == "Schlittenfahren", $"skill: name '{name}'");
        // Longer than 20 characters and free of "$", so no unresolved token is left.
        Check(desc.Length > 20 && !desc.Contains("$"), $"skill: description '{desc}'");
        SaveSkillIcons(p);

        // Each sub-scene is wrapped in Safe, and they run in this order.
        yield return StartCoroutine(Safe(SkillDrops(p)));
        yield return StartCoroutine(Safe(SkillPilot(p)));
        yield return StartCoroutine(Safe(SkillCarried(p)));
        yield return StartCoroutine(Safe(SkillRides(p)));
        yield return StartCoroutine(Safe(SkillPull(p)));
        yield return StartCoroutine(Safe(SkillDialog(p)));
    }
}
