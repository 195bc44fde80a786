/*
 * Runs a visual test of the start gate's bar on a short laid track. It moves the player to a flat,
 * cleared spot, fixes the time of day, seats them on a spawned sled and starts the race. It holds
 * a forward push until a kick time, then runs two phases, "kick" and "rest". In each phase it
 * samples the centre of the screen every frame while the gate stays barred, recording pixel change
 * and per-frame movement of camera, sled and bar into _report. It then logs the camera-to-eye
 * distance over time and the camera settings, releases the test input, stands the player up and
 * removes the sled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using Sledding.Core;
using Sledding.Gameplay;
using Sledding.Track;
using Sledding.Track.Kit;
using UnityEngine;

namespace Sledding.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        private IEnumerator BarPress(Player p)
        {
            // Filled by the LayClear callback and read only after that coroutine has been waited
            // on, so pieces[1], the "triple_start" piece, is expected to exist by then.
            List<GameObject> pieces = null;
            yield return StartCoroutine(Travel(p, new Vector3(-170f, 0f, 36f)));
            Vector3 spot = FlatSpot(new Vector3(-170f, 0f, 42f), 14f, 0.8f);
            ClearArea(spot, 80f);
            yield return StartCoroutine(LayClear(
                new[] { "triple_straight_0", "triple_start", "triple_straight_0" },
                spot - Vector3.forward * 10f, 0f,
                delegate (List<Way> l, List<int> a, List<GameObject> g)
                {
                    pieces = g;
                }));
            var gate = pieces[1].GetComponent<SledGate>();
            Name(pieces[1], "Shadow");
            // a FIXED time of day, so the lighting does not drift between the photographs
            EnvMan.instance.m_debugTimeOfDay = true;
            // A BARTIME value overrides the default of 0.5. It is parsed with the invariant
            // culture, so "0.75" reads the same in any locale.
            EnvMan.instance.m_debugTime = Var("BARTIME") == "" ? 0.5f : float.Parse(Var("BARTIME"), CultureInfo.InvariantCulture);
            yield return new WaitForSeconds(1f);
            Transform arch = gate.transform;
            // The position is in the arch's local frame: 4 m to the left, 0.3 m up and 3 m short
            // of the gate's line. The sled is yawed to face along the arch.
            Sled sled = Spawn("silver", arch.TransformPoint(new Vector3(-4f, 0.3f, gate.m_lineZ - 3f)), Yaw(arch.forward));
            yield return StartCoroutine(Board(p, sled));
            GameCamera cam = GameCamera.instance;
            if (cam != null)
            {
                cam.enabled = true;
            }
            gate.StartRace();
            // The push lasts BARKICK seconds, or 4 seconds when that variable is empty.
            float kickAt = Time.time + (Var("BARKICK") == "" ? 4f : float.Parse(Var("BARKICK"), CultureInfo.InvariantCulture));
            while (Time.time < kickAt)
            {
                // TestMove is set again on every physics step until kickAt, and the view is kept
                // facing along the arch.
                Sled.TestMove = new Vector3(0, 0, 1);
                FaceCamera(p, arch.forward);
                yield return new WaitForFixedUpdate();
            }
            foreach (string press in new[] { "kick", "rest" })
            {
                // "kick" keeps pushing for 0.3 s before sampling, while "rest" drops the input and
                // waits 2 s, so the two phases compare the bar with and without a fresh push.
                Sled.TestMove = new Vector3(0, 0, press == "kick" ? 1 : 0);
                yield return new WaitForSeconds(press == "kick" ? 0.3f : 2f);
                Camera blindCam = Utils.GetMainCamera();
                Transform bar = arch.Find("race_bar");
                // The sampled rectangle is the middle quarter of the screen. For a 1920×1080
                // screen it is 960×540, starting at x 480, y 270.
                int width = Screen.width / 2, height = Screen.height / 2, left = Screen.width / 4, bottom = Screen.height / 4;
                var raw = new Texture2D(width, height, TextureFormat.RGB24, false);
                Color32[] last = null;
                double sum = 0;
                long bigPixels = 0, pixels = 0;
                float worstCam = 0, worstSled = 0, worstAngle = 0, worstBar = 0;
                List<string> jumps = new List<string>();
                Vector3 px = p.transform.position, pe = p.m_eye.position, ph = p.m_head.position;
                Vector3 prevCamPos = blindCam.transform.position, prevSledPos = sled.transform.position, prevBarPos = bar.position;
                Quaternion prevCamRot = blindCam.transform.rotation;
                // Sampling takes at most 40 frames and stops as soon as the gate is no longer
                // barred.
                for (int frame = 0; frame < 40 && gate.Barred; frame++)
                {
                    // Waiting for the end of the frame lets ReadPixels copy the image that has
                    // just been rendered.
                    yield return new WaitForEndOfFrame();
                    raw.ReadPixels(new Rect(left, bottom, width, height), 0, 0, false);
                    raw.Apply(false);
                    Color32[] now = raw.GetPixels32();
                    if (frame < 12)
                    {
                        File.WriteAllBytes(Path.Combine(_out, string.Format("press_{0}_{1:00}.png", press, frame)), raw.EncodeToPNG());
                    }
                    double change = 0;
                    if (last != null)
                    {
                        for (int i = 0; i < now.Length; i++)
                        {
                            // The integer average of the three channel differences, from 0 to 255.
                            // For example, differences of 30, 10 and 20 give 60/3 = 20, which
                            // counts as a big change because it is over 16.
                            int d = (Math.Abs(now[i].r - last[i].r) + Math.Abs(now[i].g - last[i].g) + Math.Abs(now[i].b - last[i].b)) / 3;
                            sum += d;
                            change += d;
                            pixels++;
                            if (d > 16)
                            {
                                bigPixels++;
                            }
                        }
                    }
                    last = now;
                    // Each movement is the change since the previous frame, scaled from metres to
                    // millimetres.
                    float camMove = (blindCam.transform.position - prevCamPos).magnitude * 1000f;
                    float sledMove = (sled.transform.position - prevSledPos).magnitude * 1000f;
                    float angle = Quaternion.Angle(blindCam.transform.rotation, prevCamRot);
                    float barMove = (bar.position - prevBarPos).magnitude * 1000f;
                    worstCam = Mathf.Max(worstCam, camMove);
                    worstSled = Mathf.Max(worstSled, sledMove);
                    worstAngle = Mathf.Max(worstAngle, angle);
                    worstBar = Mathf.Max(worstBar, barMove);
                    if (frame < 12)
                    {
                        jumps.Add(string.Format(
                            "{0}: pic {1:0.00} cam {2:0.0} mm {3:0.000}° sled {4:0.0} mm bar {5:0.0} mm asleep {6} player {7:0.0} mm eye {8:0.0} mm head {9:0.0} mm cam-eye {10:0.0000} m",
                            frame, change / now.Length, camMove, angle, sledMove, barMove,
                            sled.GetComponent<Rigidbody>().IsSleeping(),
                            (p.transform.position - px).magnitude * 1000f,
                            (p.m_eye.position - pe).magnitude * 1000f,
                            (p.m_head.position - ph).magnitude * 1000f,
                            Vector3.Distance(blindCam.transform.position, p.m_eye.position)));
                    }
                    // The previous values are refreshed only after the log line is built, so each
                    // line shows the step from the frame before.
                    px = p.transform.position;
                    pe = p.m_eye.position;
                    ph = p.m_head.position;
                    prevCamPos = blindCam.transform.position;
                    prevSledPos = sled.transform.position;
                    prevBarPos = bar.position;
                    prevCamRot = blindCam.transform.rotation;
                }
                // The capture texture is freed here because each phase allocates a new one.
                UnityEngine.Object.Destroy(raw);
                _report.Add(string.Format(
                    "bar press {0}: mean change {1:0.000} a frame, {2:0.000}% > 16; most a frame: camera {3:0.0} mm {4:0.000}°, sled {5:0.0} mm, bar {6:0.0} mm",
                    press,
                    pixels > 0 ? sum / pixels : -1,
                    pixels > 0 ? 100.0 * bigPixels / pixels : -1,
                    worstCam, worstAngle, worstSled, worstBar));
                foreach (string line in jumps)
                {
                    _report.Add("   " + line);
                }
            }
            // the distance from the camera to the avatar's eye, a frame at a time, while the bar is down
            Camera distCam = Utils.GetMainCamera();
            List<string> distances = new List<string>();
            for (int frame = 0; frame < 240 && gate.Barred; frame++)
            {
                yield return new WaitForEndOfFrame();
                // Each entry is the distance in millimetres over 5 m, so a distance of 5.012 m is
                // logged as "12".
                distances.Add(((Vector3.Distance(distCam.transform.position, p.m_eye.position) - 5f) * 1000f).ToString("0"));
            }
            _report.Add("bar press camera distance (mm over 5 m): " + string.Join(" ", distances));
            GameCamera camera = GameCamera.instance;
            _report.Add(string.Format("bar press camera: distance {0:0.00}, min {1:0.00}, max {2:0.00}, smoothness {3:0.00}, raycast width {4:0.00}",
                camera.m_distance, camera.m_minDistance, camera.m_maxDistance, camera.m_smoothness, camera.m_raycastWidth));
            // Clearing TestMove ends the scripted input before the player stands up and the sled
            // is removed.
            Sled.TestMove = null;
            yield return StartCoroutine(StandUp(p));
            Kill(sled);
        }
    }
}
