/*
 * Coroutines that test the sledding skill inside a live session, plus reflection helpers for the
 * camera's post-processing. Most scenarios follow the same path: place the player, spawn a sled,
 * set the player's skill level, seat the player or attach the rope, drive the sled through physics
 * or scripted input, then log a line to _report, call Check on the expected outcome, stand up and
 * kill the sled. They share the static Sled.TestMove, the global Cfg.SkillBonuses switch and the
 * player's skill data, so most scenarios put these back when they finish. The helpers at the end
 * walk from CameraEffects to a named post-process model and read or toggle it by reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using Sledding.Core;
using Sledding.Gameplay;
using UnityEngine;

namespace Sledding.Dev;

/// <summary>
/// Runs scenarios inside a real session and writes a report.
/// </summary>
public partial class SelfTest : MonoBehaviour
{
    // Skill at the drop. A wood sled is dropped from two heights, with the rider
    // at level zero and at level 100, and the sled's and the rider's health are
    // compared before and after the landing.
    private IEnumerator SkillDrops(Player p)
    {
        var spot = FlatSpot(new Vector3(-100f, 0, -20f), 5f, 0.4f);
        // The player is moved 4 m east of the drop spot so that the falling sled does not land on
        // them.
        yield return StartCoroutine(Travel(p, spot + new Vector3(4f, 0f, 0f)));
        ClearArea(spot, 20f);
        // Only the slope is used here, and only for the report.
        Downhill(spot, out var slope);
        _report.Add($"skill drop: spot {spot}, slope {slope:0.0}°");

        // One height below 10 m and one above it, each ridden by a beginner
        // and by a master.
        foreach (var dh in new[] { 8.5f, 21f })
        foreach (var level in new[] { 0f, 100f })
        {
            // The level is set before the player sits so that the sled reads it from its rider.
            // Check below expects CurrentSkill to be level/100: 0 at level 0 and 1 at level 100.
            SetSkill(p, level);
            var at = spot;
            at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.2f;
            var s = Spawn("wood", at);
            yield return new WaitForSeconds(1f);
            Stand(p, at + Vector3.right * 1.2f);
            yield return StartCoroutine(Sit(p, s));
            // The player is healed to full first, so any later drop in health comes from this
            // landing alone.
            p.SetHealth(p.GetMaxHealth());
            var hp0 = p.GetHealth();
            var sled0 = Health(s);
            // The skill is read while the sled is still seated on the ground, before the drop.
            var skill = s.CurrentSkill();

            // Lifted to the drop height, level and with no velocity.
            var body = s.GetComponent<Rigidbody>();
            // Setting the body's position moves it straight to dh metres above the spawn point.
            // The velocities are zeroed so that the fall starts from rest and with no spin.
            body.position = at + Vector3.up * dh;
            body.rotation = Quaternion.identity;
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
            yield return new WaitForSeconds(0.2f);

            // The loop waits at least 2 s, because until - 4 is the start plus 2, and at most 6 s.
            // After the first 2 s it stops once speed falls to 0.3 or less. Example: a sled that
            // lands at 1 s and stops at 1.5 s is still watched until 2 s.
            var until = Time.time + 6f;
            while (Time.time < until && s != null && (s.Speed > 0.3f || Time.time < until - 4f))
                yield return new WaitForFixedUpdate();
            // One more second so that landing damage and any break have time to take effect before
            // the values are read.
            yield return new WaitForSeconds(1f);

            // A destroyed Unity object compares equal to null, so s == null marks a sled that
            // broke. In that case its health is logged as 0 and LastLanding is never read.
            var destroyed = s == null;
            var sled = destroyed ? 0f : Health(s);
            var rider = p.GetHealth();
            _report.Add($"skill drop {dh:0.0} m at level {level:0} (pilot skill {skill:0.00}): " +
                $"sled {sled0:0}->{sled:0}{(destroyed ? " BROKEN" : "")}, rider {hp0:0}->{rider:0}, " +
                $"judged {(destroyed ? "-" : s.LastLanding.Height.ToString("0.0"))} m");

            Check(Mathf.Approximately(skill, level / 100f),
                $"skill drop: the sled uses its rider's skill ({skill:0.00} at level {level:0})");
            // These are the four expected cases. At 8.5 m a beginner's sled loses some health
            // without breaking, and a master's loses none while the rider stays seated. At 21 m a
            // beginner's sled breaks but the rider keeps at least 1 hp, and a master's sled is
            // damaged but survives while the rider loses no more than 0.01.
            if (dh < 10f && level < 1f)
                Check(!destroyed && sled < sled0, $"skill drop {dh:0.0} m: a beginner's sled cracks ({sled0 - sled:0} hp)");
            if (dh < 10f && level > 99f)
                Check(!destroyed && Mathf.Approximately(sled0, sled) && p.IsAttached(),
                    $"skill drop {dh:0.0} m: a master lands it unharmed, still seated");
            if (dh > 10f && level < 1f)
                Check(destroyed && rider >= 1f, $"skill drop {dh:0} m: a beginner's sled breaks, the rider lives ({rider:0} hp)");
            if (dh > 10f && level > 99f)
                Check(!destroyed && sled < sled0 && rider >= hp0 - 0.01f,
                    $"skill drop {dh:0} m: a master's sled holds ({sled0 - sled:0} hp lost), the rider unhurt");

            yield return StartCoroutine(StandUp(p));
            Kill(s);
            // Every ItemDrop within 6 m of the spot is removed, so leftovers from one of the four
            // runs do not carry into the next.
            foreach (var it in FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                if (it != null && Vector3.Distance(it.transform.position, at) < 6f)
                    it.GetComponent<ZNetView>()?.Destroy();
            yield return new WaitForSeconds(0.5f);
        }
        // The player's skill is reset to zero at the end.
        SetSkill(p, 0f);
    }

    // The skill in use is the driver's, and only the driver's own message sets
    // it. With nobody in front it falls back to whoever is on the rope, and it
    // is zero with the bonuses switched off or with nobody at all.
    private IEnumerator SkillPilot(Player p)
    {
        var at = p.transform.position + new Vector3(3f, 0f, 3f);
        at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.2f;
        var s = Spawn("great", at);
        yield return new WaitForSeconds(1.5f);

        // Seats and the puller are ZDO entries keyed by the stable hash of their names, and each
        // holds a session ID. The IDs 777, 555 and 888 stand for peers who are not connected.
        var zdo = s.GetComponent<ZNetView>().GetZDO();
        var seat0 = "sl_seat0".GetStableHashCode();
        var seat1 = "sl_seat1".GetStableHashCode();
        // RPC_Skill and m_skillAt are private, so they are reached by reflection. The RPC is
        // invoked directly with (sender, skill) instead of going through the network.
        var rpc = typeof(Sled).GetMethod("RPC_Skill", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        var skillAt = typeof(Sled).GetField("m_skillAt", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        // The local player is at level 100, so if the local skill leaked into any result it would
        // show up as 1.0.
        SetSkill(p, 100f);

        // Somebody else steers, the local player sits behind: the message
        // comes from the driver.
        zdo.Set(seat0, 777L);
        zdo.Set(seat1, ZDOMan.GetSessionID());
        // The driver in seat 0 sends 0.6 while the local player sits in seat 1. The expected
        // result is 0.6, not the local player's 1.0.
        rpc.Invoke(s, new object[] { 777L, 0.6f });
        var driven = s.CurrentSkill();

        // A third party making the same call is ignored.
        rpc.Invoke(s, new object[] { 555L, 0.9f });
        // Before each later read, -10 is written to the private m_skillAt. The checks expect each
        // read to reflect the seat changes made just before it.
        skillAt.SetValue(s, -10f);
        var stranger = s.CurrentSkill();

        // A new driver, and the old message does not apply to him.
        zdo.Set(seat0, 888L);
        skillAt.SetValue(s, -10f);
        var newDriver = s.CurrentSkill();

        // Nobody at the front, somebody on the pull: the rope counts.
        zdo.Set(seat0, 0L);
        zdo.Set(seat1, 0L);
        zdo.Set("sl_puller".GetStableHashCode(), ZDOMan.GetSessionID());
        skillAt.SetValue(s, -10f);
        var puller = s.CurrentSkill();

        // The switch voids it, and nobody at all is level zero.
        Cfg.SkillBonuses.Value = false;
        skillAt.SetValue(s, -10f);
        var off = s.CurrentSkill();
        Cfg.SkillBonuses.Value = true;
        zdo.Set("sl_puller".GetStableHashCode(), 0L);
        skillAt.SetValue(s, -10f);
        var nobody = s.CurrentSkill();

        _report.Add($"skill pilot: remote driver {driven:0.00}, after a stranger's message {stranger:0.00}, " +
            $"new driver {newDriver:0.00}, local puller {puller:0.00}, bonuses off {off:0.00}, nobody {nobody:0.00}");
        Check(Mathf.Approximately(driven, 0.6f), "skill pilot: the owner uses the remote driver's skill (the one behind does not count)");
        Check(Mathf.Approximately(stranger, 0.6f), "skill pilot: someone who does not steer cannot set it");
        Check(newDriver == 0f, "skill pilot: a new driver does not ride on the last one's skill");
        Check(Mathf.Approximately(puller, 1f), "skill pilot: with nobody in front, the one on the rope counts");
        Check(off == 0f && nobody == 0f, "skill pilot: nothing with the bonuses switched off or nobody in charge");

        SetSkill(p, 0f);
        Kill(s);
    }

    // Riding downhill, steered through the test move, for 12 seconds at both
    // ends of the skill, watched while it goes.
    private IEnumerator SkillRides(Player p)
    {
        // A fixed world position is used for this ride; the area around it is cleared out to 120
        // m.
        var at = new Vector3(-680f, 0f, 640f);
        yield return StartCoroutine(Travel(p, at));
        ClearArea(at, 120f);
        yield return new WaitForSeconds(1f);

        foreach (var level in new[] { 0f, 100f })
        {
            // Back to the start before the second run.
            if (level > 0f)
                yield return StartCoroutine(Travel(p, at));
            SetSkill(p, level);
            var down = Downhill(at, out var slope);
            var start = at;
            start.y = ZoneSystem.instance.GetGroundHeight(start) + 0.2f;
            // The sled faces downhill, and the player stands 1.2 m to its side. Cross(up, down)
            // gives a level direction at right angles to the fall line.
            var s = Spawn("silver", start, Yaw(down));
            yield return new WaitForSeconds(1.5f);
            Stand(p, start + Vector3.Cross(Vector3.up, down) * 1.2f);
            yield return StartCoroutine(Sit(p, s));
            var points0 = SkillPoints(p);

            // expect adds up the points RideGain predicts on grounded frames. It is compared below
            // with the points the player actually gained.
            var expect = 0f;
            var top = 0f;
            var dist = 0f;
            var maxDrift = 0f;
            var t0 = Time.time;
            var skill = 0f;
            var last = s.transform.position;
            var shot = false;
            // The ride ends after 12 s, or earlier if the sled is destroyed or the rider comes
            // off.
            while (Time.time - t0 < 12f && s != null && p.IsAttached())
            {
                var t = Time.time - t0;
                // Line it up with the fall line (the test move is defined in
                // the rider's own frame), and hold it there.
                var want = Downhill(s.transform.position, out slope);
                // yaw is the signed angle from the sled's level heading to the fall line. Divided
                // by 45 and clamped, it gives full steering at 45° or more; for example, 9° gives
                // 0.2. Forward input is 1 for the first 1.5 s to get the sled moving, then 0.
                var yaw = Vector3.SignedAngle(Vector3.ProjectOnPlane(s.transform.forward, Vector3.up).normalized, want, Vector3.up);
                Sled.TestMove = new Vector3(Mathf.Clamp(yaw / 45f, -1f, 1f), 0f, t < 1.5f ? 1f : 0f);
                FaceCamera(p, s.transform.forward);
                yield return null;
                if (s == null) break;
                var v = s.GetComponent<Rigidbody>().linearVelocity;
                var d = Vector3.Distance(s.transform.position, last);
                last = s.transform.position;
                dist += d;
                // Speed comes from the distance moved this frame over deltaTime, so 0.2 m in 0.02
                // s gives 10 m/s. RideGain times deltaTime adds up the expected points. A zero
                // deltaTime gives speed 0 instead of dividing by zero.
                if (s.Grounded) expect += SledSkill.RideGain(Time.deltaTime > 0 ? d / Time.deltaTime : 0f) * Time.deltaTime;
                top = Mathf.Max(top, s.Speed);
                skill = s.CurrentSkill();
                // Drift is the angle between the forward axis and the velocity flattened onto the
                // sled's plane. It is only measured above 4 m/s.
                if (v.magnitude > 4f) maxDrift = Mathf.Max(maxDrift,
                    Vector3.Angle(Vector3.ProjectOnPlane(v, s.transform.up), s.transform.forward));

                // On the beginner run, one screenshot is taken after 6 s. last is then reset, so
                // movement during the capture adds to neither dist nor expect.
                if (level < 1f && t > 6f && !shot)
                {
                    shot = true; // one frame of a beginner going
                    yield return StartCoroutine(Shot("skill_ride"));
                    last = s != null ? s.transform.position : last;
                }
            }
            // TestMove is zeroed between runs and set to null only after both runs.
            Sled.TestMove = Vector3.zero;
            var gained = SkillPoints(p) - points0;
            _report.Add($"skill ride at level {level:0}: {dist:0} m in 12 s, top {top:0.0} m/s, max drift {maxDrift:0}°, " +
                $"pilot skill {skill:0.00}; points gained {gained:0.0} (expected about {expect:0.0}), " +
                $"now level {SkillData(p).m_level:0}");
            if (level < 1f)
            {
                // The points gained must be above 3 and between 60% and 140% + 1 of the
                // prediction. For example, with expect = 10 the accepted range is 6 to 15.
                Check(gained > 3f && gained > expect * 0.6f && gained < expect * 1.4f + 1f,
                    $"skill ride: riding fast teaches ({gained:0.0} points, expected about {expect:0.0})");
                Check(SkillData(p).m_level >= 2, $"skill ride: a beginner gains levels on one run (level {SkillData(p).m_level:0})");
            }
            else
                Check(Mathf.Approximately(skill, 1f), "skill ride: the master's skill is in the physics");

            yield return StartCoroutine(StandUp(p));
            Kill(s);
            yield return new WaitForSeconds(0.5f);
        }
        Sled.TestMove = null;
        SetSkill(p, 0f);
    }

    // A sled carried through the air with its passenger is not on the ground
    // doing the work: a carry teaches nothing.
    private IEnumerator SkillCarried(Player p)
    {
        var at = p.transform.position + new Vector3(4f, 0f, 0f);
        at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.2f;
        // Ground is cleared along the carry path, which runs east of the spawn point.
        ClearArea(at + Vector3.right * 20f, 30f);
        var s = Spawn("wood", at, 90f);
        yield return new WaitForSeconds(1f);
        Stand(p, at + Vector3.forward * 1.2f);
        yield return StartCoroutine(Sit(p, s));
        SetSkill(p, 0f);
        var body = s.GetComponent<Rigidbody>();
        // Kinematic means gravity and collisions no longer move the body; only MovePosition moves
        // it from here on.
        body.isKinematic = true;

        // Lifted 30 m clear of the ground along its path.
        var lift = at;
        // Ground height is sampled every 2 m over the 40 m path, and the lift height is the
        // highest sample plus 30. Example: ground at 50 at the start and 62 at 20 m gives a lift
        // height of 92.
        for (var x = 0f; x <= 40f; x += 2f)
            lift.y = Mathf.Max(lift.y, ZoneSystem.instance.GetGroundHeight(at + Vector3.right * x) + 30f);
        body.MovePosition(lift);
        yield return new WaitForSeconds(1.5f);

        var points0 = SkillPoints(p);
        var t0 = Time.time;
        while (Time.time - t0 < 4f && s != null)
        {
            // The sled moves at 9 m/s for 4 s, which is 36 m, inside the 40 m that was sampled.
            body.MovePosition(lift + Vector3.right * ((Time.time - t0) * 9f));
            yield return new WaitForFixedUpdate();
        }
        var gained = SkillPoints(p) - points0;
        Check(gained < 0.01f,
            $"skill carried: moved 36 m in the air without touching the ground teaches nothing ({gained:0.00} points)");
        // Physics is given back to the body only if the sled still exists.
        if (s != null) body.isKinematic = false;
        yield return StartCoroutine(StandUp(p));
        Kill(s);
    }

    // Pulling the sled uphill on the rope (across the slope where it is
    // steep): the rope's work teaches the puller a little.
    private IEnumerator SkillPull(Player p)
    {
        var at = new Vector3(-736f, 0f, 575f);
        yield return StartCoroutine(Travel(p, at));
        // dir points uphill. On slopes steeper than 12° it is turned 90° so the pull runs across
        // the slope. The sled starts 2.5 m behind the player along dir.
        var dir = -Downhill(at, out var slope);
        if (slope > 12f) dir = Vector3.Cross(Vector3.up, dir).normalized;
        var start = at - dir * 2.5f;
        start.y = ZoneSystem.instance.GetGroundHeight(start) + 0.2f;
        var s = Spawn("bronze", start, Yaw(dir));
        yield return new WaitForSeconds(1.5f);
        Stand(p, at);
        p.transform.rotation = Quaternion.LookRotation(dir);
        // ToggleRope attaches the player here; the second call below detaches them.
        s.ToggleRope(p);
        yield return new WaitForSeconds(0.5f);
        var pc = p.GetComponent<PlayerController>();
        // The PlayerController is switched off so that only the scripted SetControls input moves
        // the player; it is turned back on after the rope is released.
        if (pc != null) pc.enabled = false;
        var points0 = SkillPoints(p);
        var t0 = Time.time;
        var start0 = s.transform.position;
        while (Time.time - t0 < 8f)
        {
            // Every frame for 8 s, the look direction and full forward input are set again.
            p.SetLookDir(dir);
            p.SetControls(new Vector3(0f, 0f, 1f), false, false, false, false, false, false, false, false, false, false, false);
            yield return null;
        }
        p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
        // moved is the straight-line distance between start and end, not the length of the path
        // taken.
        var moved = Vector3.Distance(start0, s.transform.position);
        var gained = SkillPoints(p) - points0;
        _report.Add($"skill pull: the sled moved {moved:0.0} m, points gained {gained:0.00} (expected about {SledSkill.PullGain(moved):0.00})");
        // The points gained must be above 0.2 and below 1.5 × PullGain(moved) + 0.1.
        Check(gained > 0.2f && gained < SledSkill.PullGain(moved) * 1.5f + 0.1f,
            $"skill pull: pulling teaches a little ({gained:0.00} points for {moved:0} m)");
        s.ToggleRope(p);
        yield return new WaitForSeconds(0.5f);
        if (pc != null) pc.enabled = true;
        Kill(s);
    }

    // At level 37 and part of the way to the next level, the skills page is
    // opened and captured.
    private IEnumerator SkillDialog(Player p)
    {
        SetSkill(p, 37f);
        // The accumulator is set to 40% of the points needed for level 38, so the progress bar
        // shows as partly filled.
        SkillData(p).m_accumulator = SledSkill.NextLevel(37) * 0.4f;
        var gui = InventoryGui.instance;
        if (gui == null)
        {
            _report.Add("skill dialog: no InventoryGui");
            yield break;
        }
        // The inventory is opened first, and the skills page only after a short wait; the capture
        // waits a further second.
        gui.Show(null, 1);
        yield return new WaitForSeconds(0.6f);
        gui.OnOpenSkills();
        yield return new WaitForSeconds(1f);
        yield return StartCoroutine(Shot("skill_dialog"));
        Check(gui.IsSkillsPanelOpen, "skill dialog: the skills page opens");
        gui.m_skillsDialog.OnClose();
        gui.Hide();
        yield return new WaitForSeconds(0.5f);
        SetSkill(p, 0f);
    }

    // Each sled model, with its small load shown, rendered as a 128px icon
    // from four angles.
    private IEnumerator SkillIconRenders()
    {
        foreach (var id in new[] { "wood", "silver", "great" })
        {
            // The model is the child named sled_model_<id> inside the sled_<id> prefab. If either
            // is missing, this is logged and the model is skipped.
            var proto = ZNetScene.instance.GetPrefab("sled_" + id);
            var model = proto != null ? proto.transform.Find("sled_model_" + id) : null;
            if (model == null) { _report.Add("skill icon render: no model for " + id); continue; }
            // A copy of the model is made and activated, and its load_small child is shown. The
            // prefab itself is left unchanged.
            var tmp = Instantiate(model.gameObject);
            tmp.SetActive(true);
            foreach (Transform c in tmp.transform)
                if (c.name == "load_small") c.gameObject.SetActive(true);
            // Three-quarter views from above.
            var poses = new[]
            {
                ("a", Quaternion.Euler(-30f, 150f, 0f)),
                ("b", Quaternion.Euler(-38f, 160f, 0f)),
                ("c", Quaternion.Euler(-28f, 210f, 0f)),
                ("d", Quaternion.Euler(-45f, 145f, 0f)),
            };
            foreach (var (tag, rot) in poses)
            {
                // Each angle is rendered with the cache turned off and saved to
                // _out/icons/render_<id>_<tag>.png. One pose is rendered per frame.
                var sprite = RenderManager.Instance.Render(new RenderManager.RenderRequest(tmp)
                {
                    Rotation = rot, Width = 128, Height = 128, ParticleSimulationTime = -1f, UseCache = false,
                });
                if (sprite != null) SavePng(sprite.texture, Path.Combine(_out, "icons", $"render_{id}_{tag}.png"));
                _report.Add("skill icon render: " + id + " " + tag + " " + (sprite != null ? "ok" : "failed"));
                yield return null;
            }
            // The copy is destroyed once all four angles are rendered.
            Destroy(tmp);
        }
    }

    // A seated sled at rest, captured as it is, without anti-aliasing, with
    // motion vectors from the camera only, and with its body frozen.
    private IEnumerator StillLook(Player p, Vector3 c)
    {
        // The anti-aliasing model is kept so it can be toggled below. Motion blur is only
        // described in the report.
        PostModel("antialiasing", out var aa);
        _report.Add("still look: anti-aliasing " + Desc(aa) + ", motion blur " + Desc(PostModelOnly("motionBlur")));
        var at = c + new Vector3(0f, 0f, 4f);
        at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.3f;
        // The LOOKSLED variable chooses the sled model; silver is used when it is not set.
        var s = Spawn(Var("LOOKSLED") == "" ? "silver" : Var("LOOKSLED"), at);
        yield return new WaitForSeconds(1f);
        Stand(p, at + Vector3.right * 1.2f);
        yield return StartCoroutine(Sit(p, s));
        // The look direction is tilted 40° and the eye rotation updated; the camera is then given
        // 3 s to settle before any capture.
        p.SetLookDir(Quaternion.Euler(40f, 0f, 0f) * Vector3.forward);
        p.UpdateEyeRotation();
        if (GameCamera.instance != null) GameCamera.instance.enabled = true;
        yield return new WaitForSeconds(3f);

        // Each variant changes one thing: noaa turns anti-aliasing off, nomv sets the renderers'
        // motion vectors to Camera instead of Object, and frozen makes the body kinematic.
        foreach (var variant in new[] { "asis", "noaa", "nomv", "frozen" })
        {
            SetEnabled(aa, variant != "noaa");
            foreach (var r in s.GetComponentsInChildren<Renderer>())
                r.motionVectorGenerationMode = variant == "nomv"
                    ? MotionVectorGenerationMode.Camera : MotionVectorGenerationMode.Object;
            var body = s.GetComponent<Rigidbody>();
            body.isKinematic = variant == "frozen";
            yield return new WaitForSeconds(1.5f);
            // 24 frames in a row are captured after end of frame, as look_<variant>_<00..23>.png.
            for (var i = 0; i < 24; i++)
            {
                yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(Path.Combine(_out, $"look_{variant}_{i:00}.png"));
            }
            yield return null;
            // The position is logged to four decimals along with the sleep state, so any drift
            // between variants shows in the report.
            _report.Add($"still look {variant}: sled at {s.transform.position.ToString("0.0000")}, " +
                        $"asleep {body.IsSleeping()}");
        }
        // Anti-aliasing and physics are restored after the last variant.
        SetEnabled(aa, true);
        s.GetComponent<Rigidbody>().isKinematic = false;
        yield return StartCoroutine(StandUp(p));
        Kill(s);
    }

    // Where the feet actually are, relative to the sled.
    private static string Feet(Player p, Sled s)
    {
        // Each foot and lower-leg bone is given in the sled's local frame. Bones that are missing,
        // or an animator that is not humanoid, are skipped, and "no bones" is returned when none
        // are found.
        var list = new List<string>();
        var anim = p.GetComponentInChildren<Animator>();
        foreach (var bone in new[]
        {
            HumanBodyBones.LeftFoot, HumanBodyBones.RightFoot,
            HumanBodyBones.LeftToes, HumanBodyBones.RightToes,
            HumanBodyBones.LeftLowerLeg, HumanBodyBones.RightLowerLeg,
        })
        {
            var b = anim != null && anim.isHuman ? anim.GetBoneTransform(bone) : null;
            if (b == null) continue;
            var local = s.transform.InverseTransformPoint(b.position);
            list.Add($"{bone} ({local.x:0.00},{local.y:0.00},{local.z:0.00})");
        }
        return list.Count > 0 ? string.Join(", ", list) : "no bones";
    }

    // The post-process model the game uses, by name.
    private static object PostModelOnly(string name)
    {
        PostModel(name, out var m);
        return m;
    }

    /// <summary>
    /// The reflection chain is CameraEffects.m_postProcessing, then its profile as a field or else
    /// a property, then the named field. A missing link at any step leaves model null. The
    /// post-processing object itself is returned.
    /// </summary>
    private static object PostModel(string name, out object model)
    {
        model = null;
        var effects = CameraEffects.instance;
        var pp = effects != null
            ? typeof(CameraEffects).GetField("m_postProcessing", AnyMember)?.GetValue(effects) : null;
        var prof = pp?.GetType().GetField("profile", AnyMember)?.GetValue(pp);
        if (prof == null)
            prof = pp?.GetType().GetProperty("profile", AnyMember)?.GetValue(pp);
        model = prof?.GetType().GetField(name, AnyMember)?.GetValue(prof);
        return pp;
    }

    /// <summary>
    /// Does nothing if the model is null or has no enabled property.
    /// </summary>
    private static void SetEnabled(object model, bool on)
    {
        model?.GetType().GetProperty("enabled", AnyMember)?.SetValue(model, on);
    }

    /// <summary>
    /// Returns "none" for a null model, otherwise its enabled flag followed by its settings' method
    /// value.
    /// </summary>
    private static string Desc(object model)
    {
        if (model == null) return "none";
        var en = model.GetType().GetProperty("enabled", AnyMember)?.GetValue(model);
        var settings = model.GetType().GetProperty("settings", AnyMember)?.GetValue(model);
        var method = settings?.GetType().GetField("method", AnyMember)?.GetValue(settings);
        return $"{en} {method}";
    }
}
