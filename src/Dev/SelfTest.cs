using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Profiling;
using Sledding.Gameplay;
using Sledding.Track;
using Sledding.Track.Kit;

namespace Sledding.Dev;

/// <summary>
/// In-game self test, started when SLED_SELFTEST names a report folder and the game runs with -savedir: it enters a world or
/// joins a server, runs the test scenes through the same entry points a person would, and writes each check as a PASS or
/// FAIL line to a report in that folder, with screen shots next to it.
/// </summary>
public partial class SelfTest : MonoBehaviour
{
    const System.Reflection.BindingFlags AnyMember = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                                                   | System.Reflection.BindingFlags.NonPublic;

    string _out;
    int _pass, _fail;
    bool _godSet, _deathNoted;
    float _memAt;

    static SelfTest s_running;
    bool _mountainShot;
    float _fineLog;
    bool _play;
    static int s_fixedCount;

    /// <summary>
    /// True only for exactly "1"; an unset variable reads as empty.
    /// </summary>
    static bool Flag(string name) => (Environment.GetEnvironmentVariable("SLED_SELFTEST_" + name) ?? "") == "1";
    static string Var(string name) => Environment.GetEnvironmentVariable("SLED_SELFTEST_" + name) ?? "";

    /// <summary>Adds the self test to the host when SLED_SELFTEST names a report folder and the game was started with
    /// -savedir, so the test's saves stay out of the real ones.</summary>
    public static void TryStart(GameObject host)
    {
        string dir = Environment.GetEnvironmentVariable("SLED_SELFTEST");
        if (String.IsNullOrEmpty(dir)) { return; }
        Application.runInBackground = true;
        string[] args = Environment.GetCommandLineArgs();
        bool saveDir = false;
        // Stops one short of the end so args[i + 1] always exists; a trailing -savedir with no
        // folder after it is ignored. If -savedir is given more than once, the last one is the
        // save path in use.
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == "-savedir" && !String.IsNullOrEmpty(args[i + 1]))
            {
                Directory.CreateDirectory(args[i + 1]);
                Utils.SetSaveDataPath(args[i + 1]);
                saveDir = true;
            }
        }
        if (!saveDir)
        {
            SleddingPlugin.Log.LogError("Self test needs -savedir <scratch folder>; not starting it.");
            return;
        }
        // _out is set before Start runs, since Unity calls Start on a later frame than
        // AddComponent. Start relies on this when it creates the folder.
        host.AddComponent<SelfTest>()._out = dir;
    }

    void Start()
    {
        Directory.CreateDirectory(_out);
        // Errors and exceptions from anywhere in the game land in the report. The handler is
        // removed only when a normal run ends.
        Application.logMessageReceived += OnLog;
        _play = Flag("PLAY");
        StartCoroutine(Run());
        // Play mode is meant to run until closed, so it gets no watchdog.
        if (!_play) { StartCoroutine(Watchdog()); }
        s_running = this;
    }

    void OnLog(string condition, string stackTrace, LogType type)
    {
        if (type == LogType.Exception || type == LogType.Error)
        {
            _report.Add($"[{type}] {condition}\n{stackTrace}");
        }
    }

    IEnumerator Run()
    {
        // Yield rather than block: the game loads the menu scene on its own first.
        float timeout = Time.realtimeSinceStartup + 600f;
        // After 600 s the test goes on even if the menu never came up.
        while ((FejdStartup.instance == null || ObjectDB.instance == null) && Time.realtimeSinceStartup < timeout)
        {
            yield return null;
        }

        yield return new WaitForSecondsRealtime(4f);
        string join = Var("JOIN");
        if (_play)                             // play in the built world
        {
            yield return StartCoroutine(Safe(EnterWorld()));
            if (Player.m_localPlayer) { yield return StartCoroutine(Safe(PlayScene(Player.m_localPlayer))); }
            Flush();
            yield break;                       // left to run until closed
        }

        if (!String.IsNullOrEmpty(join))       // server mode
        {
            yield return StartCoroutine(Safe(EnterServer(join)));
            if (Player.m_localPlayer) { yield return StartCoroutine(Safe(Multiplayer())); }
        }
        else if (Flag("WORLD"))                // a local world and the things worth checking on it
        {
            yield return StartCoroutine(Safe(EnterWorld()));
            if (Player.m_localPlayer) { yield return StartCoroutine(Safe(WorldTest())); }
        }
        _report.Add($"RESULT pass {_pass} fail {_fail}");
        Flush();
        Application.logMessageReceived -= OnLog;
        yield return new WaitForSecondsRealtime(0.5f);
        Application.Quit();
    }

    /// <summary>Stops the test when its player dies or no step goes on for 8 minutes; a joined player is kept alive and in
    /// god mode meanwhile, and memory use is logged now and then.</summary>
    IEnumerator Watchdog()
    {
        Player first = null;
        bool godNoted = false, had = false;
        var mp = !String.IsNullOrEmpty(Var("JOIN"));
        int lines = -1;
        float still = Time.realtimeSinceStartup;
        while (true)
        {
            yield return new WaitForSecondsRealtime(0.25f);
            var p = Player.m_localPlayer;
            if (!had && p != null) { first = p; had = true; }
            // Only for a joined player, and only once the test has turned god mode on itself.
            if (mp && p != null && !p.IsDead() && !p.InGodMode() && Player.m_localPlayer != null && _godSet)
            {
                if (!godNoted) { _report.Add("   watchdog: god mode was off again (set anew)"); }
                godNoted = true;
                p.SetGodMode(true);
            }
            // Refills health once it drops below 70% of the maximum.
            if (mp && p != null && !p.IsDead() && p.GetHealth() < p.GetMaxHealth() * 0.7f) { p.SetHealth(p.GetMaxHealth()); }
            // Progress is measured by the report growing. Any added line, even a log error caught
            // by OnLog, restarts the 8-minute clock. It starts at -1 so the first pass always
            // counts as a change.
            if (_report.Count != lines) { lines = _report.Count; still = Time.realtimeSinceStartup; }
            // _memAt starts at 0, so the first memory line comes on the first pass. After that,
            // one line every 15 s.
            if (Time.realtimeSinceStartup - _memAt > 15f)
            {
                _memAt = Time.realtimeSinceStartup;
                // Integer division, so 1,572,864,000 bytes reads as 1500 MB.
                long u = Profiler.GetTotalAllocatedMemoryLong() / (1024 * 1024), mo = GC.GetTotalMemory(false) / (1024 * 1024);
                int meshes = Resources.FindObjectsOfTypeAll<Mesh>().Length, objs = Resources.FindObjectsOfTypeAll<GameObject>().Length;
                Debug.Log("[selftest mem] t " + Time.realtimeSinceStartup.ToString("0") + " s: unity " + u + " MB, mono " + mo + " MB, meshes " + meshes + ", objects " + objs
                          + ", kit pieces " + KitPiece.Built.Count);
            }
            string why = null;
            // A different Player object from the first one counts as a death too. A destroyed
            // first player compares equal to null.
            if (had && (first == null || p != first || p.IsDead())) { why = "the test's player died"; }
            else if (had && Time.realtimeSinceStartup - still > 480f) { why = "no step went on for 8 minutes"; }
            if (why == null) { continue; }
            _fail++;
            // The last report line before the stop shows which step hung.
            _report.Add("FAIL test stopped: " + why + " (after: " + (_report.Count > 0 ? _report[_report.Count - 1] : "") + ")");
            _report.Add($"RESULT pass {_pass} fail {_fail}");
            Flush();
            yield return new WaitForSecondsRealtime(0.5f);
            Application.Quit();
        }
    }

    void Flush()
    {
        Directory.CreateDirectory(_out);
        // The whole report is rewritten each time, so every flush holds all lines so far.
        File.WriteAllLines(Path.Combine(_out, "report.txt"), _report);
    }

    void Check(bool ok, string what)
    {
        if (ok) { _pass++; } else { _fail++; }
        _report.Add((ok ? "PASS " : "FAIL ") + what);
    }

    /// <summary>
    /// Keeps a multi-line value on a single report line.
    /// </summary>
    static string Flat(string s) => s == null ? "null" : s.Replace('\n', '|');

    IEnumerator EnterWorld()
    {
        var fs = FejdStartup.instance;
        if (fs == null) { _report.Add("world: no FejdStartup"); yield break; }
        var p = new PlayerProfile("sledtester", FileHelpers.FileSource.Legacy);
        p.SetName("Sledder");
        p.m_firstSpawn = false;
        p.Save();
        Game.SetProfile("sledtester", FileHelpers.FileSource.Legacy);
        // A fixed seed name gives the same terrain every run. The scene positions used below
        // depend on that.
        var world = new World("SledTest", "HQ7GnTiegh") { m_fileSource = FileHelpers.FileSource.Legacy };
        world.SaveWorldFWLData(System.DateTime.Now);
        fs.m_world = world;
        fs.m_startingWorld = true;
        // Done the way the game's own routine starts a world.
        ZNet.SetServer(true, false, false, world.m_name, "", world);
        ZNet.ResetServerHost();
        fs.TransitionToMainScene();
        _report.Add("world: loading " + world.m_name + " seed " + world.m_seedName);
        float timeout = Time.realtimeSinceStartup + 300f;
        // Waits up to 300 s for a spawned player that is no longer teleporting. After that, a
        // missing player is reported rather than waited on.
        while ((Player.m_localPlayer == null || ZNetScene.instance == null || Player.m_localPlayer.IsTeleporting()) && Time.realtimeSinceStartup < timeout)
        {
            yield return null;
        }

        if (Player.m_localPlayer == null) { _report.Add("world: player never spawned"); yield break; }
        yield return new WaitForSecondsRealtime(6f);
        _report.Add("world: spawned at " + Player.m_localPlayer.transform.position);
    }

    IEnumerator EnterServer(string address)
    {
        var fs = FejdStartup.instance;
        if (fs == null) { _report.Add("join: no FejdStartup"); yield break; }
        var p = new PlayerProfile("sledmp", FileHelpers.FileSource.Legacy);
        p.SetName("SledderMP");
        p.m_firstSpawn = false;
        p.Save();
        Game.SetProfile("sledmp", FileHelpers.FileSource.Legacy);
        fs.SetServerToJoin(new ServerJoinData(new ServerJoinDataDedicated(address)));
        fs.JoinServer();
        _report.Add("join: connecting to " + address);
        float timeout = Time.realtimeSinceStartup + 240f;
        while ((Player.m_localPlayer == null || ZNetScene.instance == null || Player.m_localPlayer.IsTeleporting())
               && Time.realtimeSinceStartup < timeout)
        {
            yield return null;
        }

        if (Player.m_localPlayer == null) { _report.Add("join: player never spawned"); yield break; }
        yield return new WaitForSecondsRealtime(8f);
        _report.Add("join: spawned at " + Player.m_localPlayer.transform.position
                    + ", server " + ZNet.instance.IsServer() + ", peers " + ZNet.instance.GetPeers().Count);
    }

    /// <summary>The multiplayer pass.</summary>
    IEnumerator Multiplayer()
    {
        yield return StartCoroutine(Safe(MpScenes()));
    }

    /// <summary>The single-player checks.</summary>
    IEnumerator WorldTest()
    {
        if (Flag("RESEARCH")) { yield return StartCoroutine(Safe(Research())); yield break; }
        yield return StartCoroutine(Safe(Scenes()));
    }

    /// <summary>Puts a player down on the ground at a point, at rest.</summary>
    static void Stand(Player p, Vector3 at)
    {
        // Both the transform and the rigidbody are set, with velocity zeroed, so physics does not
        // carry the player away from the new spot.
        at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.1f;
        p.transform.position = at;
        p.m_body.position = at;
        p.m_body.linearVelocity = Vector3.zero;
    }

    IEnumerator Travel(Player p, Vector3 at)
    {
        // Arrives 2 m up and waits at most 90 s for the zone, then carries on either way.
        p.TeleportTo(at + Vector3.up * 2f, p.transform.rotation, true);
        float t0 = Time.realtimeSinceStartup;
        while ((p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(at)) && Time.realtimeSinceStartup - t0 < 90f)
        {
            yield return null;
        }

        // The world takes a few seconds to place the ground once a zone is in; standing before that leaves the player above it.
        yield return new WaitForSecondsRealtime(3f);
        Stand(p, at);
        yield return new WaitForSecondsRealtime(1f);
    }

    /// <summary>Turns off the fixed solid colliders around a point (rocks, stones), leaving terrain, networked objects,
    /// characters and triggers alone.</summary>
    void ClearStatic(Vector3 c, float r)
    {
        int count = 0, terrain = LayerMask.NameToLayer("terrain");
        foreach (var col in UnityEngine.Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
        {
            // Networked objects, characters, triggers and terrain are skipped. The rest are only
            // disabled, not destroyed.
            if (col == null || !col.enabled || col.gameObject.layer == terrain || col.GetComponentInParent<ZNetView>() != null
                || col.GetComponentInParent<Character>() != null || col.isTrigger || Utils.DistanceXZ(col.transform.position, c) > r
                || col.GetComponentInParent<Heightmap>() != null) { continue; }
            col.enabled = false;
            count++;
        }
        _report.Add("scene: put away " + count + " fixed colliders (rocks, stones)");
    }

    /// <summary>Removes the test world's trees, rocks, pickables and untamed creatures from around a point, but not the
    /// placed pieces.</summary>
    void ClearArea(Vector3 c, float r)
    {
        int count = 0;
        foreach (var z in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
        {
            if (z == null || !z.IsValid() || z.GetComponent<Player>() != null || Utils.DistanceXZ(z.transform.position, c) > r) { continue; }
            // Tamed creatures and the player stay. Placed pieces match none of these types and are
            // kept.
            if (z.GetComponent<TreeBase>() || z.GetComponent<TreeLog>() || z.GetComponent<Destructible>()
                || z.GetComponent<MineRock>() || z.GetComponent<MineRock5>() || z.GetComponent<Pickable>()
                || (z.GetComponent<Character>() is { } c2 && !c2.IsTamed())) { z.Destroy(); count++; }
        }
        _report.Add("scene: cleared " + count + " objects");
    }

    string _lineCourse;
    float _bestSeen;
    List<Way> _line;
    int _lineMain;

    // ---------------------------------------------------------------- play test
    /// <summary>Stands beside something, aimed straight at it.</summary>
    static Pose Look(Vector3 target, float bearing, float dist, float height)
    {
        // The bearing is in degrees around the vertical. A bearing of 0, dist 5 and height 2 puts
        // the eye at target + (0, 2, 5).
        var eye = target + Quaternion.Euler(0, bearing, 0) * Vector3.forward * dist + Vector3.up * height;
        return new Pose(eye, Quaternion.LookRotation(target - eye));
    }

    /// <summary>A screen shot from the game's main camera at a pose, with the HUD hidden.</summary>
    IEnumerator MainShot(string name, Pose pose)
    {
        var cam = Utils.GetMainCamera();
        var gc = GameCamera.instance;
        if (cam == null) { _report.Add("mainshot: no camera"); yield break; }
        // The game camera is off while the shot is taken, so it does not move the main camera away
        // from the pose. The field of view is restored afterward.
        if (gc) { gc.enabled = false; }
        if (Hud.instance != null) { Hud.instance.m_userHidden = true; }
        cam.transform.SetPositionAndRotation(pose.position, pose.rotation);
        float fov = cam.fieldOfView;
        cam.fieldOfView = 50;
        yield return null;
        yield return null;
        yield return new WaitForEndOfFrame();
        Directory.CreateDirectory(_out);
        ScreenCapture.CaptureScreenshot(Path.Combine(_out, name + ".png"));
        yield return null;                  // the screen shot still wants a frame's end after it
        yield return null;
        cam.fieldOfView = fov;
        if (gc) { gc.enabled = true; }
        if (Hud.instance != null) { Hud.instance.m_userHidden = false; }
    }

    IEnumerator Shot(string name)
    {
        yield return new WaitForEndOfFrame();
        Directory.CreateDirectory(_out);
        ScreenCapture.CaptureScreenshot(Path.Combine(_out, name + ".png"));
        yield return null;                  // the screen shot still wants a frame's end after it
        yield return null;
    }

    static Bounds RendererBounds(GameObject go)
    {
        // With no visible renderer this returns a zero-size box at the origin. Particle renderers
        // never count.
        Bounds b = default;
        bool any = false;
        foreach (var r in go.GetComponentsInChildren<Renderer>())
        {
            if (r is ParticleSystemRenderer || !r.enabled) { continue; }
            if (!any) { b = r.bounds; any = true; }
            else { b.Encapsulate(r.bounds); }
        }
        return b;
    }

    // ---------------------------------------------------------------- coasters

    /// <summary>Reads the camera, the sled and the player at each frame's end for a while, or until the sled is gone or
    /// 'stop' says so.</summary>
    IEnumerator Record(List<Frame> frames, Sled s, float seconds, Func<bool> stop = null)
    {
        var cam = Utils.GetMainCamera();
        float t0 = Time.time;
        // Uses scaled game time, unlike the watchdog's real time. It also reads
        // Player.m_localPlayer every frame, so a player must exist.
        while (Time.time - t0 < seconds && s != null && (stop == null || !stop()))
        {
            yield return new WaitForEndOfFrame();
            if (s == null || cam == null) { break; }
            frames.Add(new Frame
            {
                T = Time.time - t0, Dt = Time.deltaTime,
                Cam = cam.transform.position, CamRot = cam.transform.rotation,
                Sled = s.transform.position, Up = s.transform.up, Fwd = s.transform.forward,
                Player = Player.m_localPlayer.transform.position
            });
        }
    }

    void JitterReport(string what, List<Frame> f)
    {
        static float Rms(List<float> p) => p.Count == 0 ? 0 : Mathf.Sqrt(p.Average(x => x * x));
        // The index is always below Count, because 0.95 × Count < Count. With 100 values it takes
        // the 96th smallest (index 95); with 10 values, index 9.
        static float P95(List<float> q) => q.Count == 0 ? 0 : q.OrderBy(x => x).ElementAt((int)(q.Count * 0.95f));
        if (f.Count < 10) { _report.Add($"jitter {what}: only {f.Count} frames"); return; }
        var dPos = new List<float>(); var dRot = new List<float>(); var dGround = new List<float>();
        var dCam = new List<float>(); var dCamRot = new List<float>(); var dRopeSeen = new List<float>();
        // Only frames with a neighbour on both sides are measured, so 10 frames give 8 samples.
        for (int i = 1; i + 1 < f.Count; i++)
        {
            float a = f[i].Dt, b = f[i + 1].Dt;
            if (a <= 0 || b <= 0) { continue; }
            // Where a smooth path would be at frame i, weighted by the two frame times. With a =
            // 0.01 s and b = 0.03 s the point lies a quarter of the way from frame i-1 to frame
            // i+1. Skipping zero times avoids dividing by zero here.
            Vector3 Mid(Vector3 p0, Vector3 p2) => p0 + (p2 - p0) * (a / (a + b));
            // The difference is in metres, so ×1000 gives mm.
            dPos.Add((f[i].Cam - Mid(f[i - 1].Cam, f[i + 1].Cam)).magnitude * 1000);
            dGround.Add((f[i].Sled - Mid(f[i - 1].Sled, f[i + 1].Sled)).magnitude * 1000);
            var rel0 = Quaternion.Inverse(Quaternion.LookRotation(f[i].Fwd, f[i].Up));
            var rel1 = Quaternion.Inverse(Quaternion.LookRotation(f[i - 1].Fwd, f[i - 1].Up));
            // The camera offset is taken in the sled's own frame, so turning and moving with the
            // sled cancel out. Only the camera's motion relative to the sled is left.
            dCam.Add(((rel0 * (f[i].Cam - f[i].Sled) - rel1 * (f[i - 1].Cam - f[i - 1].Sled)).magnitude) * 1000);
            dRot.Add(Vector3.Angle(f[i].Up, Vector3.Slerp(f[i - 1].Up, f[i + 1].Up, a / (a + b))));
            dCamRot.Add(Quaternion.Angle(f[i].CamRot, Quaternion.Slerp(f[i - 1].CamRot, f[i + 1].CamRot, a / (a + b))));
            dRopeSeen.Add((f[i].Player - f[i].Sled).magnitude);
        }
        // For example, 300 frames over 5 s gives 60 fps. The 0.01 s floor guards against a zero
        // time span.
        float fps = f.Count / Mathf.Max(0.01f, f[f.Count - 1].T - f[0].T);
        float spd = (f[f.Count - 1].Sled - f[0].Sled).magnitude / Mathf.Max(0.01f, f[f.Count - 1].T - f[0].T);
        _report.Add($"jitter {what}: {f.Count} frames at {fps:0} fps, {spd:0.0} m/s; camera jolt rms {Rms(dPos):0.0} mm (95% {P95(dPos):0.0}), " +
                    $"camera seen from the sled moves {Rms(dCam):0.0} mm a frame, camera turn jolt {Rms(dCamRot):0.00}°; " +
                    $"sled jolt rms {Rms(dGround):0.0} mm (95% {P95(dGround):0.0}), tilt jolt {Rms(dRot):0.00}°");
        _jitter[what] = (Rms(dPos), Rms(dGround), Rms(dRot), Rms(dCamRot));
        // To pass, both rms values must stay under their limits: camera jolt below 3 mm and camera
        // turn below 0.1°.
        Check(Rms(dPos) < 3 && Rms(dCamRot) < 0.1f, $"jitter {what}: the picture stays still (camera jolt {Rms(dPos):0.0} mm, turn {Rms(dCamRot):0.00}°)");
    }

    IEnumerator JitterScene(Player p) => JitterScene(p, new Vector3(-170f, 0, 42));

    /// <summary>How still the picture stays: seated on a sled standing still, riding a laid run, and pulling the sled on its
    /// rope.</summary>
    IEnumerator JitterScene(Player p, Vector3 near)
    {
        yield return StartCoroutine(Travel(p, near + new Vector3(0, 0, -6f)));
        var c = FlatSpot(near, 14f, 0.8f);
        ClearArea(c, 80);
        // The game camera is enabled explicitly, the way the game has it while riding.
        var cam = GameCamera.instance;
        if (cam != null) { cam.enabled = true; }

        string id = Var("JITTERSLED");
        // With no JITTERSLED set, the silver sled is used.
        if (String.IsNullOrEmpty(id)) { id = "silver"; }

        var at = c + new Vector3(6, 0, 0);
        at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.2f;
        var sled = Spawn(id, at, 0);
        yield return new WaitForSeconds(1f);
        Stand(p, at + Vector3.right * 1.2f);
        yield return StartCoroutine(Sit(p, sled, 0));
        var frames = new List<Frame>();
        p.SetLookDir(Vector3.forward);
        p.UpdateEyeRotation();
        yield return new WaitForSeconds(1.5f);
        yield return StartCoroutine(Record(frames, sled, 4f, null));
        JitterReport("seated, standing still", frames);

        yield return StartCoroutine(StandUp(p));
        Kill(sled);

        // A laid run: laid once to find how deep it would sit in the ground, then laid again with its lowest point 1.5 m up.
        TrackBed.Suppress = true;
        var start = c - (Vector3.forward * 30f);
        var line = new List<Way>();
        Lay(JitterCourse, start, 0f, line);                                   // where it would lay, measured against the ground
        // Negative where the run would sit below the ground. At -0.4 the start is raised by 1.9 m,
        // leaving the lowest point 1.5 m up.
        float lowest = line.Min(w => w.P.y - ZoneSystem.instance.GetGroundHeight(w.P));
        ClearRun();
        yield return null;
        start.y += (1.5f - lowest);                                            // dips 1.5 m above the ground, not buried in it
        line = new List<Way>();
        Lay(JitterCourse, start, 0f, line);
        TrackBed.Suppress = false;
        yield return new WaitForSeconds(2f);

        // Needs at least three ways in the laid line. The sled starts a little way in rather than
        // at the very first point.
        var w0 = line[2];
        sled = Spawn(id, w0.P + Vector3.up * 0.3f, Yaw(w0.F));
        yield return new WaitForSeconds(0.5f);
        Stand(p, w0.P + Vector3.right * 1.2f + Vector3.up * 0.3f);
        yield return StartCoroutine(Sit(p, sled, 0));
        p.SetLookDir(Vector3.forward);
        p.UpdateEyeRotation();
        Sled.TestMove = new Vector3(0, 0, 1f);
        frames.Clear();
        yield return new WaitForSeconds(3f);                  // up to speed before the recorded frames start
        Sled.TestMove = Vector3.zero;                         // and hold rather than push on
        // Recording ends as soon as the sled leaves the straight_10 run or has no run at all.
        yield return StartCoroutine(Record(frames, sled, 6f, () => sled.CurrentRun == null || sled.CurrentRun.Spec.Id != "straight_10"));
        JitterReport("riding the run", frames);
        Sled.TestMove = null;

        yield return StartCoroutine(StandUp(p));
        Kill(sled);
        ClearRun();

        // Pulling on the rope: the sled a little behind the player, both settled still first.
        at = c + new Vector3(-10, 0, -20);
        at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.2f;
        // The sled starts 2.5 m behind the player, on the -z side, so walking toward +z pulls the
        // rope taut.
        var haulAt = at - Vector3.forward * 2.5f;
        sled = Spawn(id, haulAt, 0);
        yield return new WaitForSeconds(1.5f);
        Stand(p, at);
        p.transform.rotation = Quaternion.identity;            // facing +z, the direction the walk after carries
        yield return new WaitForSeconds(0.3f);
        sled.ToggleRope(p);
        yield return new WaitForSeconds(0.5f);
        var pc = p.GetComponent<PlayerController>();
        // With the controller off, real input cannot overwrite the controls Walk sets each frame.
        // It is turned back on after the walk ends.
        if (pc != null) { pc.enabled = false; }
        frames.Clear();
        var dir = Vector3.forward;
        // Runs alongside Record. Its 8 s covers the 2 s lead-in plus the 5 s recording.
        var walk = StartCoroutine(Walk(p, dir, 8f));
        yield return new WaitForSeconds(2f);                  // under way before the recorded frames start
        yield return StartCoroutine(Record(frames, sled, 5f));
        yield return walk;
        if (pc != null) { pc.enabled = true; }
        JitterReport("pulling on the rope", frames);
        sled.ToggleRope(p);
        Kill(sled);
    }

    /// <summary>Walks the player along a direction for a while, then stops.</summary>
    IEnumerator Walk(Player p, Vector3 dir, float seconds)
    {
        float t0 = Time.time;
        while (Time.time - t0 < seconds)
        {
            p.SetLookDir(dir);
            p.SetControls(dir == Vector3.zero ? Vector3.zero : new Vector3(0, 0, 1f),
                false, false, false, false, false, false, false, false, false, false, false);
            yield return null;
        }
        p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
    }

    IEnumerator KitScene(Player p) => KitScene(p, new Vector3(-170f, 0, 42));

    /// <summary>Places a kit piece where a player aiming at 'aim' would and keeps it for clearing; null when it finds no
    /// place.</summary>
    KitPiece Kit(string prefab, Vector3 aim, float yaw = 0, bool free = false)
    {
        var source = ZNetScene.instance.GetPrefab(prefab);
        if (source == null) { _report.Add("kit: no prefab " + prefab); return null; }
        // The ghost is built with network setup turned off and only used to find the aligned pose.
        // The flag goes back to false before Place builds the real piece.
        ZNetView.m_forceDisableInit = true;
        var ghost = UnityEngine.Object.Instantiate(source, aim, Quaternion.Euler(0, yaw, 0));
        ZNetView.m_forceDisableInit = false;
        bool fits = KitPlacement.Align(ghost.transform, ghost.GetComponent<KitPiece>(), free, null, null);
        var pos = ghost.transform.position;
        var rot = ghost.transform.rotation;
        UnityEngine.Object.Destroy(ghost);
        if (!fits) { _report.Add($"kit: {prefab} found no place at {aim}"); return null; }
        var go = Place(source, pos, rot);
        var piece = go.GetComponent<KitPiece>();
        piece.OnPlaced();
        _built.Add(go);
        return piece;
    }

    KitPiece Next(KitPiece t, string shape) => NextPiece(t, "sledkit_" + shape);

    /// <summary>Places a piece aimed just past the far end of another, in the middle of its width.</summary>
    KitPiece NextPiece(KitPiece t, string prefab)
    {
        if (t == null) { return null; }
        // The far end of the piece (1 along its length), halfway across its width from the -1
        // edge.
        var end = t.World(1f, t.EdgeU(-1, 1f) + t.WidthAt(1f) * 0.5f, 0f);
        // The direction along the last 5% of the piece. The next piece is aimed 0.4 m past the end
        // in that direction.
        var onward = t.transform.TransformDirection(t.Local(1f, 0f, 0f) - t.Local(0.95f, 0f, 0f)).normalized;
        return Kit(prefab, end + onward * 0.4f);
    }
}
