/*
 * Runs in-game self-test scenes as coroutines and writes findings to the shared _report list,
 * counting failures in _fail. RaceScene moves the player near a given point, picks and clears a
 * flat spot, then runs each selected sub-scene in turn at that spot. Each sub-scene is wrapped in
 * Safe, so an exception ends only that sub-scene. RideLook lays a course and rides a sled once per
 * material mode, capturing screen frames around the sled to measure how much its pixels change
 * from frame to frame.
 */
using HarmonyLib;
using Jotunn.Managers;
using Sledding.Gameplay;
using Sledding.Track;
using Sledding.Visual;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Sledding.Dev;

public partial class SelfTest : MonoBehaviour
{
    private IEnumerator RaceScene(Player p, Vector3 near)
    {
        // Moves the player to a point 6 units toward negative z of near before the flat spot is
        // searched for, then travels again to the same offset from the chosen spot.
        yield return StartCoroutine(Travel(p, near + new Vector3(0, 0, -6)));
        var cx = FlatSpot(near, 14, 0.8f);
        yield return StartCoroutine(Travel(p, cx + new Vector3(0, 0, -6)));
        ClearArea(cx, 90);
        // The same variable is passed by ref to every IsSelected call, so each check can see what
        // earlier checks left in it.
        var only = Var("RACE");
        if (IsSelected("join", ref only))
            yield return StartCoroutine(Safe(JoinChecks(cx + new Vector3(30, 2, 30))));
        if (IsSelected("lanes", ref only))
            yield return StartCoroutine(Safe(LaneRides(p, cx)));
        if (IsSelected("wide", ref only))
            yield return StartCoroutine(Safe(WideRide(p, cx)));
        if (IsSelected("pads", ref only))
            yield return StartCoroutine(Safe(PadRides(p, cx)));
        if (IsSelected("field", ref only))
            yield return StartCoroutine(Safe(FieldRide(p, cx)));
        if (IsSelected("curves", ref only))
            yield return StartCoroutine(Safe(CurveRides(p, cx)));
        // The walls scene is chosen by a plain substring test on the RACE value rather than
        // through IsSelected.
        if (Var("RACE").Contains("walls"))
            yield return StartCoroutine(Safe(WallRow(p, cx)));
        if (IsSelected("air", ref only))
            yield return StartCoroutine(Safe(AirScene(p, cx)));
        if (IsSelected("obstacles", ref only))
            yield return StartCoroutine(Safe(ObstacleScene(p, cx)));
        if (IsSelected("timing", ref only))
            yield return StartCoroutine(Safe(TimedTrack(p, cx)));
        if (IsSelected("together", ref only))
            yield return StartCoroutine(Safe(RaceTogether(p, cx)));
        if (IsSelected("bob", ref only))
            yield return StartCoroutine(Safe(BobShow(p, cx)));
        if (IsSelected("laps", ref only))
            yield return StartCoroutine(Safe(LapRace(p, cx)));
        if (IsSelected("portal", ref only))
            yield return StartCoroutine(Safe(PortalRide(p, cx)));
    }

    /// <summary>
    /// Reports the anti-aliasing and motion blur settings and the float shader properties of sled
    /// and game materials. It then rides the chosen sled once per mode from LOOKVAR and records
    /// speed, frame rate and frame-to-frame pixel change for each ride.
    /// </summary>
    private IEnumerator RideLook(Player p)
    {
        yield return StartCoroutine(Travel(p, new Vector3(-170, 0, 36)));
        var cx = FlatSpot(new Vector3(-170, 0, 42), 14, 0.8f);
        ClearArea(cx, 80);
        var gc = GameCamera.instance;
        if (gc != null) gc.enabled = true;
        PostModel("antialiasing", out var aa);
        _report.Add($"ride look: anti-aliasing {Desc(aa)}, motion blur {Desc(PostModelOnly("motionBlur"))}, dynamic batching? draw calls unknown");
        var which = Var("LOOKSLED");
        if (which == "") which = "silver";
        var mats = new List<Material> { Mats.Wood, Mats.DarkWood, Mats.Silver };
        // Each named prefab adds the shared material of its first MeshRenderer, and prefabs that
        // are not found are skipped.
        foreach (var n in new[] { "Cart", "Karve", "wood_beam" })
        {
            var prefab = ZNetScene.instance.GetPrefab(n);
            var r = prefab != null ? prefab.GetComponentsInChildren<Renderer>(true).FirstOrDefault(x => x is MeshRenderer) : null;
            if (r != null) mats.Add(r.sharedMaterial);
        }
        foreach (var m in mats.Where(m => m != null))
        {
            var props = new List<string>();
            for (int i = 0; i < m.shader.GetPropertyCount(); i++)
            {
                var pn = m.shader.GetPropertyName(i);
                var t = m.shader.GetPropertyType(i);
                if (t == ShaderPropertyType.Float || t == ShaderPropertyType.Range) props.Add($"{pn}={m.GetFloat(pn):0.##}");
            }
            _report.Add($"ride look material {m.name} shader {m.shader.name} keywords [{string.Join(" ", m.shaderKeywords)}] {string.Join(" ", props)}");
        }
        // The default modes are piece, asis and noaa; unique is handled below but runs only when
        // listed in LOOKVAR.
        var modes = (Var("LOOKVAR") == "" ? "piece,asis,noaa" : Var("LOOKVAR")).Split(',');
        TrackBed.Suppress = true;
        var p0 = cx - Vector3.forward * 30;
        var ways = new List<Way>();
        Lay(JitterCourse, p0, 0, ways);
        // A first layout measures the lowest waypoint height above the ground. After clearing, p0
        // is raised so the relaid lowest waypoint sits 1.5 above the ground: if low is -0.7, p0.y
        // rises by 2.2.
        var low = ways.Min(w => w.P.y - ZoneSystem.instance.GetGroundHeight(w.P));
        ClearRun();
        yield return null;
        p0.y += 1.5f - low;
        ways = new List<Way>();
        Lay(JitterCourse, p0, 0, ways);
        TrackBed.Suppress = false;
        yield return new WaitForSeconds(2);
        foreach (var mode in modes)
        {
            // The sled starts at the third waypoint, so the course must lay at least three.
            var w = ways[2];
            var sled = Spawn(which, w.P + Vector3.up * 0.3f, Yaw(w.F));
            yield return new WaitForSeconds(0.5f);
            var rs = sled.GetComponentsInChildren<Renderer>();
            foreach (var r in rs)
            {
                if (mode == "unique")
                    r.sharedMaterials = r.sharedMaterials.Select(m => m != null ? new Material(m) : null).ToArray();
                if (mode == "piece")
                    r.sharedMaterials = r.sharedMaterials.Select(Mats.Standing).ToArray();
            }
            // The material list is logged for the first mode only.
            if (mode == modes[0])
                _report.Add($"ride look {which} materials: {string.Join(", ", rs.SelectMany(r => r.sharedMaterials).Where(m => m != null).Select(m => m.name).Distinct())}");
            // Anti-aliasing is off only for noaa and is turned back on after the loop.
            SetEnabled(aa, mode != "noaa");
            Stand(p, w.P + Vector3.right * 1.2f + Vector3.up * 0.3f);
            yield return StartCoroutine(Sit(p, sled, 0));
            // Pitches the view 18 degrees downward so the sled ahead stays in frame.
            p.SetLookDir(Quaternion.Euler(18, 0, 0) * Vector3.forward);
            p.UpdateEyeRotation();
            // Drives forward for 3 seconds, then sets zero input so the 20 captured frames show
            // the sled coasting.
            Sled.TestMove = new Vector3(0, 0, 1);
            yield return new WaitForSeconds(3);
            Sled.TestMove = Vector3.zero;
            yield return new WaitForSeconds(0.5f);
            var cam = Utils.GetMainCamera();
            var all = rs.Where(r => r.enabled && r is not ParticleSystemRenderer).Select(r => r.bounds).Aggregate((x, y) => { x.Encapsulate(y); return x; });
            var px = new List<Vector3>();
            // The bits of i choose min or max per axis (bit 0 for x, bit 1 for y, bit 2 for z),
            // giving the 8 box corners; i=5 is max x, min y, max z.
            for (int i = 0; i < 8; i++)
                px.Add(cam.WorldToScreenPoint(new Vector3((i & 1) == 0 ? all.min.x : all.max.x, (i & 2) == 0 ? all.min.y : all.max.y, (i & 4) == 0 ? all.min.z : all.max.z)));
            // Pads the projected box by 10 px, clamps it to the screen and keeps it at least 1 px
            // wide and high.
            int x0 = Mathf.Clamp((int)px.Min(p => p.x) - 10, 0, Screen.width - 2), y0 = Mathf.Clamp((int)px.Min(p => p.y) - 10, 0, Screen.height - 2);
            int x1 = Mathf.Clamp((int)px.Max(p => p.x) + 10, x0 + 1, Screen.width), y1 = Mathf.Clamp((int)px.Max(p => p.y) + 10, y0 + 1, Screen.height);
            int w0 = x1 - x0, h0 = y1 - y0;
            var frames = new List<Color32[]>();
            var tex = new Texture2D(w0, h0, TextureFormat.RGB24, false);
            float speed = 0;
            for (int f = 0; f < 20; f++)
            {
                // Pixels are read after the frame has finished rendering, in screen coordinates
                // with the origin at the bottom left, the same as WorldToScreenPoint.
                yield return new WaitForEndOfFrame();
                tex.ReadPixels(new Rect(x0, y0, w0, h0), 0, 0, false);
                tex.Apply(false);
                frames.Add(tex.GetPixels32());
                if (f < 8) File.WriteAllBytes(Path.Combine(_out, $"ride_{mode}_{f:00}.png"), tex.EncodeToPNG());
                // Dividing each sample by 20 makes the sum the average speed over the captured
                // frames.
                speed += sled.GetComponent<Rigidbody>().linearVelocity.magnitude / 20;
            }
            double sum = 0; long over = 0, n = 0;
            for (int f = 1; f < frames.Count; f++)
                for (int i = 0; i < frames[f].Length; i++)
                {
                    var a = frames[f][i]; var b = frames[f - 1][i];
                    int d = (Math.Abs(a.r - b.r) + Math.Abs(a.g - b.g) + Math.Abs(a.b - b.b)) / 3;
                    sum += d; n++;
                    if (d > 24) over++;
                }
            _report.Add($"ride look {mode}: {which} at {speed:0.0} m/s, box {w0}x{h0} px, mean change {sum / n:0.00} a frame, {100.0 * over / n:0.0}% of pixels change > 24, {1f / Time.smoothDeltaTime:0} fps");
            Object.Destroy(tex);
            // Setting null rather than zero ends the test input before the player stands up.
            Sled.TestMove = null;
            yield return StartCoroutine(StandUp(p));
            Kill(sled);
            yield return new WaitForSeconds(0.5f);
        }
        SetEnabled(aa, true);
        ClearRun();
    }

    /// <summary>
    /// Steps the inner coroutine by hand because C# forbids yield return inside a try that has a
    /// catch. Only MoveNext and Current are guarded; each yielded value is passed on unchanged so
    /// Unity still waits on it.
    /// </summary>
    private IEnumerator Safe(IEnumerator inner)
    {
        while (true)
        {
            object cur;
            try { if (!inner.MoveNext()) yield break; cur = inner.Current; }
            catch (Exception e) { _report.Add("step failed: " + e); _fail++; yield break; }
            yield return cur;
        }
    }
}
