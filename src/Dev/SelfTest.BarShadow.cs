using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sledding.Core;
using Sledding.Gameplay;
using Sledding.Track;
using Sledding.Track.Kit;
using Sledding.Visual;
using UnityEngine;

namespace Sledding.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        /// Lays a start gate, starts a race and films the gate while its
        /// barrier is down, measuring how much the picture changes frame to
        /// frame. BARVAR lists the variants to run: "asis", "pan" (the
        /// camera drifts sideways as a control) and "piece" (the
        /// standing-piece material on the bar's stripes).
        private IEnumerator BarShadow(Player p)
        {
            yield return StartCoroutine(this.Travel(p, new Vector3(-170f, 0f, 36f)));
            Vector3 c = FlatSpot(new Vector3(-170f, 0f, 42f), 14f, 0.8f);
            this.ClearArea(c, 80f);
            GameObject[] pieces = null;
            yield return StartCoroutine(this.LayClear(new string[] { "triple_straight_0", "triple_start", "triple_straight_0" }, c - Vector3.forward * 10f, 0f,
                (l, s, g) => pieces = g.ToArray()));
            // The middle piece is the start arch.
            SledGate start = pieces[1].GetComponent<SledGate>();
            this.Name(pieces[1], "Shadow");
            yield return new WaitForSeconds(1f);
            start.StartRace();
            yield return new WaitForSeconds(3f);
            Transform barTf = start.transform.Find("race_bar");
            Renderer stripes = barTf != null ? barTf.Find("stripes")?.GetComponent<Renderer>() : null;
            Material lit = stripes != null ? stripes.sharedMaterial : null;
            _report.Add(string.Format("bar shadow: barred {0}, bar at {1:0.00} m, stripes {2}, bar {3}",
                start.Barred, start.BarHeight, lit != null ? lit.name : "none", barTf?.Find("bar")?.GetComponent<Renderer>()?.sharedMaterial?.name));
            Transform t = start.transform;
            Pose p0 = Look(t.TransformPoint(new Vector3(0f, 0.3f, start.m_lineZ - 0.6f)), Yaw(-t.forward) + 35f, 6f, 3f);
            Camera cam = Utils.GetMainCamera();
            GameCamera game = GameCamera.instance;
            // The game camera is switched off so it cannot override the pose set by hand here and
            // for each variant.
            if (game != null) game.enabled = false;
            if (Hud.instance != null) Hud.instance.m_userHidden = true;
            cam.transform.SetPositionAndRotation(p0.position, p0.rotation);
            // The hour is held at noon.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;
            string[] variants = (Var("BARVAR") == "" ? "asis,pan" : Var("BARVAR")).Split(',');
            foreach (string variant in variants)
            {
                bool panning = variant == "pan";
                // "piece" swaps the standing-piece material onto the stripes.
                if (stripes != null) stripes.sharedMaterial = variant == "piece" ? Mats.Standing(lit) : lit;
                // The pose is reset each time because the panning run moves the camera.
                cam.transform.SetPositionAndRotation(p0.position, p0.rotation);
                // With more than four seconds still to go, wait a little first.
                yield return new WaitForSeconds(start.UntilGo > 4f ? 1.5f : 0f);
                // This grabs the middle half of the screen in each direction. At 1920x1080 that is
                // a 960x540 block starting at (480, 270).
                int width = Screen.width / 2, height = Screen.height / 2;
                int left = Screen.width / 4, top = Screen.height / 4;
                Texture2D grab = new Texture2D(width, height, TextureFormat.RGB24, false);
                Color32[] last = null;
                double change = 0;
                long cells = 0, moved = 0;
                // Up to 30 frames of the middle of the screen while the bar
                // is down; the panning run moves the camera a centimetre a
                // frame.
                for (int i = 0; i < 30 && start.Barred; i++)
                {
                    if (panning) cam.transform.position += cam.transform.right * 0.01f;
                    // ReadPixels has to run after the frame has finished rendering, or it reads a
                    // half-drawn buffer.
                    yield return new WaitForEndOfFrame();
                    grab.ReadPixels(new Rect(left, top, width, height), 0, 0, false);
                    grab.Apply(false);
                    var now = grab.GetPixels32();
                    // Six frames are saved as PNGs for the still runs and all 30 for the panning
                    // run.
                    if (i < (panning ? 30 : 6))
                    {
                        File.WriteAllBytes(Path.Combine(_out, string.Format("bar_{0}_{1:00}.png", variant, i)), grab.EncodeToPNG());
                    }
                    // The first frame only sets the baseline, so at most 29 frame pairs are
                    // compared. If the bar lifts before a second grab, cells stays 0 and the
                    // report shows -1.
                    if (last != null)
                    {
                        for (int j = 0; j < now.Length; j++)
                        {
                            // The per-pixel change is the mean of the three channel differences,
                            // truncated, from 0 to 255. For example, r off by 30, g by 0 and b by
                            // 9 gives 39 / 3 = 13, which is below 16 and so is not counted as
                            // moved.
                            int d = (Math.Abs(now[j].r - last[j].r) + Math.Abs(now[j].g - last[j].g) + Math.Abs(now[j].b - last[j].b)) / 3;
                            change += d;
                            cells++;
                            if (d > 16) moved++;
                        }
                    }
                    last = now;
                }
                // Each variant makes its own texture, so each one is destroyed here.
                UnityEngine.Object.Destroy(grab);
                _report.Add(string.Format("bar shadow {0}: mean change {1:0.000} a frame, {2:0.000}% of pixels change > 16 (still camera, barrier down {3})",
                    variant, cells > 0 ? change / cells : -1, cells > 0 ? 100.0 * moved / cells : -1, start.Barred));
            }
            // This puts back the original stripe material, the game camera and the HUD after every
            // variant has run.
            if (stripes != null) stripes.sharedMaterial = lit;
            if (game != null) game.enabled = true;
            if (Hud.instance != null) Hud.instance.m_userHidden = false;
        }

        /// Builds a kit run by extending plates from a start piece (a drop,
        /// a climb and a long level stretch, closed with straw pieces), seats
        /// a bob on it and records how steady it is on the level plates.
        private IEnumerator KitJitter(Player p, Vector3 c)
        {
            TrackBed.Suppress = true;
            List<Way> passed = new List<Way>();
            Vector3 corner = c + new Vector3(-10f, 16f, 20f);
            KitPiece row = Kit("sledkit_straight", corner, 0f, true);
            // Two straights wide, with banks on both outer sides.
            KitPiece beside = Beside(row, 1, "sledkit_straight");
            Part(row, -1, "sledkit_bank");
            Part(beside, 1, "sledkit_bank");
            AddLine(passed, row, row.EdgeU(1, 0f), false);
            p.m_noPlacementCost = true;
            List<Track.Kit.KitPiece> flat = new List<Track.Kit.KitPiece>();
            // Two drops, two straights, two climbs, then ten straights.
            string[] shapes = new string[] { "down22", "down22", "straight", "straight",
                "up22", "up22", "straight", "straight", "straight", "straight",
                "straight", "straight", "straight", "straight", "straight", "straight" };
            foreach (string shape in shapes)
            {
                KitTools.Extend(p, row.World(1f, row.EdgeU(1, 1f), 0f), KitShape.Find(shape));
                // The new plate is read on the next frame.
                yield return null;
                row = RowPlate(row);
                // If no new plate is found, extending stops, and the straw loop is skipped because
                // of its null guard.
                if (row == null) break;
                AddLine(passed, row, row.EdgeU(1, 0f), false);
                // Only straights lying within half a unit of level count. The check below needs at
                // least eight of them.
                if (shape == "straight" && Mathf.Abs(row.A0) < 0.5f) flat.Add(row);
            }
            // Four straw pieces, two wide and banked, end the row.
            for (int i = 0; i < 4 && row != null; i++)
            {
                row = NextPiece(row, "sledkit_straw");
                Beside(row, 1, "sledkit_straw");
                Part(row, -1, "sledkit_bank");
                if (row != null) AddLine(passed, row, row.EdgeU(1, 0f), true);
            }
            yield return new WaitForSeconds(1f);
            Check(flat.Count >= 8, string.Format("kit jitter: a steep drop and {0} level plates, two wide, built by extending",
                flat.Count));
            Sled bob = Spawn("bob", passed[4].P + Vector3.up * 0.3f, Yaw(passed[4].F));
            yield return StartCoroutine(this.Board(p, bob));
            GameCamera gc = GameCamera.instance;
            if (gc != null) gc.enabled = true;
            // Facing the way of travel.
            p.SetLookDir(passed[8].F, 0f);
            p.UpdateEyeRotation();
            // Two seconds on the throttle, then hands off.
            Sled.TestMove = new Vector3(0f, 0f, 1f);
            yield return new WaitForSeconds(2f);
            Sled.TestMove = Vector3.zero;
            // Up to 20 seconds for the bob to reach a level plate.
            float finish = Time.time + 20f;
            while (bob != null && Time.time < finish && !(bob.CurrentRun != null && System.Linq.Enumerable.Any(flat, q => bob.CurrentRun.m_kit == q))) yield return null;
            List<Frame> frames = new List<Frame>();
            // Speed is read once, on arrival, so the line after recording reports the arrival
            // speed, not the speed during recording.
            float speed = bob != null ? bob.Speed : 0f;
            // The elapsed time is 20 minus the time left. Arriving with 7.5 s to spare reads 12.5
            // s. Speed times 3.6 turns m/s into km/h, so 10 m/s shows as 36 km/h.
            _report.Add(string.Format("kit jitter: waited {0:0.0} s; seated {1}, {2:0} km/h, on {3}, {4:0} m from the start",
                20f - (finish - Time.time), p.IsAttached(), speed * 3.6f, bob?.CurrentRun?.Spec?.Id ?? bob?.Ground.ToString(),
                bob != null ? Vector3.Distance(bob.transform.position, passed[4].P) : -1f));
            yield return StartCoroutine(this.Record(frames, bob, 1.6f, () => { return bob != null && bob.CurrentRun != null && bob.CurrentRun.Spec.Id == "15"; }));
            _report.Add(string.Format("kit jitter: on the level plates at {0:0} km/h", speed * 3.6f));
            JitterReport("kit plates at speed", frames);
            // TestMove is cleared to null here, unlike the zero used while coasting.
            Sled.TestMove = null;
            yield return StartCoroutine(this.StandUp(p));
            Kill(bob);
            this.ClearRun();
            Track.TrackBed.Suppress = false;
        }
    }
}
