// Jobs 13 (race timing) and 14 (scoreboard), and the rules they rest on. Region x 5000..5900.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sledding.Gameplay;
using Sledding.Track;
using Sledding.Track.Kit;
using UnityEngine;
using Xunit;

namespace Sledding.Tests
{
    /// <summary>
    /// Each test builds in its own x band past X0 (offsets 10 to 100 m), so pieces left by one test
    /// do not lie in another test's lanes; every test undoes its building with Clear in a finally
    /// block.
    /// </summary>
    public class RaceTests
    {
        const float X0 = 5000f;
        /// <summary>
        /// Every object placed through Build, kept so Clear can destroy them.
        /// </summary>
        readonly List<GameObject> m_made = new List<GameObject>();

        // ---- acting as a player --------------------------------------------------------------

        GameObject Build(Player p, string prefab, Vector3 at)
        {
            GameHost.EquipHammer();
            // Placement cost is switched off only for this one placement and restored in the
            // finally block, even when an assert fails.
            bool free = p.m_noPlacementCost;
            p.m_noPlacementCost = true;
            // The player stands 3 m on the -x side of the spot when placing.
            p.transform.position = at + new Vector3(-3f, 0f, 0f);
            try
            {
                Assert.True(p.SetSelectedPiece(ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>()));
                GameObject go = p.PlaceAt(at, Quaternion.identity);
                Assert.True(go != null, prefab + ": " + p.m_placementStatus);
                m_made.Add(go);
                return go;
            }
            finally { p.m_noPlacementCost = free; }
        }

        // A run of straight kit plates along +z from z0; returns the plates' middles.
        List<Vector3> Plates(Player p, float x, float z0, int n)
        {
            var mids = new List<Vector3>();
            Vector3 aim = new Vector3(x, 0f, z0);
            for (int i = 0; i < n; i++)
            {
                KitPiece k = Build(p, "sledkit_straight", aim).GetComponent<KitPiece>();
                mids.Add(k.Middle);
                k.EndPose(out Vector3 end, out Quaternion rot, out _);
                // The next plate is aimed 1 m past this plate's end, along the end rotation's
                // forward, so the plates join into one run.
                aim = end + rot * Vector3.forward;
            }
            return mids;
        }

        // Looks at the point from the side and presses the use key (with Shift for the alternate use).
        static void Use(Player p, Vector3 at, bool alt = false, KeyCode key = KeyCode.E)
        {
            // The hammer that Build equipped is taken out of the hand before the use key is
            // pressed.
            if (p.GetRightItem() != null) p.UnequipItem(p.GetRightItem());
            p.transform.position = new Vector3(at.x - 2.5f, 0f, at.z);
            // The player stands 2.5 m on the -x side at height 0 and looks from the eye point at
            // the target; one step applies the pose before the key press.
            p.SetLookDir((at - p.GetEyePoint()).normalized);
            Engine.Step();
            // AltPlace is held only over the step that sees the key press, then released.
            if (alt) ZInput.Hold("AltPlace", true);
            Input.Press(key);
            Engine.Step();
            if (alt) ZInput.Hold("AltPlace", false);
        }

        /// <summary>
        /// Finds the direct child named kitgate_post; First throws when the gate has none.
        /// </summary>
        static Vector3 Post(GameObject gate) => gate.transform.Cast<Transform>().First(t => t.name == "kitgate_post").position;

        static void Name(Player p, Vector3 at, string name)
        {
            Use(p, at);
            // Using the post must open the text input; entering the text is what names the gate or
            // board.
            Assert.True(TextInput.IsVisible());
            TextInput.instance.OnEnter(name);
        }

        GameObject Gate(Player p, string kind, Vector3 at, string track)
        {
            GameObject g = Build(p, "sledkit_gate_" + kind, at);
            Name(p, Post(g), track);
            return g;
        }

        // Sits down on a new sled at the spot, ready to be pushed off.
        GameObject Seat(Player p, Vector3 at)
        {
            // Gets off any earlier sled first, then gives the new sled half a second before using
            // a point 0.2 m above it.
            Stand(p);
            GameObject s = Build(p, "sled_wood", at);
            Engine.Advance(0.5f);
            Use(p, s.transform.position + Vector3.up * 0.2f);
            Assert.True(p.IsAttached());
            return s;
        }

        static void Stand(Player p)
        {
            // Jump is pressed only while attached; 0.3 s is then allowed before checking the
            // player is off.
            if (p.IsAttached()) { ZInput.Press("Jump"); Engine.Advance(0.3f); }
            Assert.False(p.IsAttached());
        }

        // Sends the sled along +z and lets the game run. Returns when each line (a gate's z) takes
        // the sled: the fixed step after the one that carried it over, as SledGate sees it; and how
        // long it spent in portals.
        static Dictionary<float, List<float>> Run(GameObject sled, float speed, float seconds, out float transit, int upTo, params float[] lines)
        {
            var body = sled.GetComponent<Rigidbody>();
            Sled sl = sled.GetComponent<Sled>();
            body.WakeUp();
            // The sled's velocity is set once, along its own forward, and the game does the rest.
            body.linearVelocity = sled.transform.forward * speed;
            var seen = lines.ToDictionary(z => z, z => new List<float>());
            float was = sled.transform.position.z, entered = 0f;
            transit = 0f;
            for (float t = 0f; t < seconds; t += Engine.FrameTime)
            {
                // Once the last line has been crossed upTo times, the run is cut to 0.1 s after
                // that frame, so it stops soon after the wanted crossing.
                if (lines.Length > 0 && seen[lines[^1]].Count >= upTo) seconds = Math.Min(seconds, t + 0.1f);
                bool inside = sl.InTransit;
                Engine.Step();
                float now = sled.transform.position.z;
                // A crossing counts only from below a line's z to at or past it. When a portal
                // moves the sled back, "was" drops behind the lines again, so the next lap crosses
                // them anew.
                foreach (float z in lines)
                    if (was < z && now >= z) seen[z].Add(Time.time + Time.fixedDeltaTime);
                // Time in a portal runs from the frame the sled enters transit to the frame it
                // leaves; a transit still open when the run ends adds nothing.
                if (!inside && sl.InTransit) entered = Time.time;
                if (inside && !sl.InTransit) transit += Time.time - entered;
                was = now;
            }
            return seen;
        }

        /// <summary>
        /// Keeps only the first crossing of each line and drops lines never crossed, so Count tells
        /// how many lines the sled reached.
        /// </summary>
        static Dictionary<float, float> Run(GameObject sled, float speed, float seconds, params float[] lines) =>
            Run(sled, speed, seconds, out _, int.MaxValue, lines).Where(kv => kv.Value.Count > 0).ToDictionary(kv => kv.Key, kv => kv.Value[0]);

        void Clear()
        {
            // Destroys in reverse build order, so gates and other pieces go before the plates
            // built under them; one step lets the removals take effect.
            foreach (GameObject go in m_made.AsEnumerable().Reverse())
                if (go != null) ZNetScene.instance.Destroy(go);
            m_made.Clear();
            Engine.Step();
        }

        // ---- job 13 -------------------------------------------------------------------------

        [Fact]
        public void NamedGatesTimeARunWithItsSplitAndAMissedCheckpointVoidsIt()
        {
            Player p = Host.Start();
            try
            {
                const string track = "Ridge t5";
                List<Vector3> a = Plates(p, X0 + 10f, 0f, 6), b = Plates(p, X0 + 20f, 0f, 6);
                // The start gate's name is padded with spaces; the checks below expect the trimmed
                // name on the gate.
                SledGate start = Gate(p, "start", a[1], "  " + track + "  ").GetComponent<SledGate>();
                SledGate cp = Gate(p, "checkpoint", a[3], track).GetComponent<SledGate>();
                SledGate finish = Gate(p, "finish", a[5], track).GetComponent<SledGate>();
                // a second lane of the same track, with no checkpoint on it
                Gate(p, "start", b[1], track);
                SledGate finishB = Gate(p, "finish", b[5], track).GetComponent<SledGate>();
                Assert.Equal(track, start.Track);
                Assert.Equal(track, finish.GetText());
                Engine.Advance(3.5f);   // past RaceDirectory's 3 s scan cache, so the new checkpoint is known

                // Lane b has a start and a finish of the same track but no checkpoint, so its run
                // must record nothing and show the missed-gate message with the arguments 0 and 1.
                GameObject sledB = Seat(p, b[0]);
                Run(sledB, 12f, 4f);
                Assert.Equal(0f, finishB.Best);
                Assert.Empty(finishB.Top);
                Assert.Contains(Lang.T("sled_msg_gate_missed", 0, 1), MessageHud.instance.m_centerText);

                GameObject sledA = Seat(p, a[0]);
                // The gates stand at plate middles, so a[1].z, a[3].z and a[5].z below are the
                // same keys as the gate positions.
                var at = Run(sledA, 12f, 4f, start.transform.position.z, cp.transform.position.z, finish.transform.position.z);
                Assert.Equal(3, at.Count);
                // Times are taken from the start crossing: start 10.0 s, checkpoint 11.2 s and
                // finish 12.5 s give a split of 1.2 and a total of 2.5.
                float t0 = at[a[1].z], split = at[a[3].z] - t0, total = at[a[5].z] - t0;
                Assert.Equal(total, finish.Best, 0.002f);
                Assert.Equal(split, Assert.Single(finish.BestSplits), 0.006f);
                Assert.Equal(p.GetPlayerName(), finish.BestName);
                var top = Assert.Single(finish.Top);
                Assert.Equal(total, top.Seconds, 0.006f);
                Assert.Equal((p.GetPlayerName(), "sled_wood"), (top.Pilot, top.Sled));
                Assert.Contains(Sled.Clock(finish.Best), MessageHud.instance.m_centerText);
                // Lane b's finish still holds no time; each finish gate keeps its own record.
                Assert.Equal(0f, finishB.Best);
            }
            finally { Clear(); }
        }

        [Fact]
        public void AltUseStartsARaceWhoseBarHoldsBackAndPutsBackAFalseStartAndClocksFromTheGo()
        {
            Player p = Host.Start();
            try
            {
                const string track = "Derby t5";
                List<Vector3> m = Plates(p, X0 + 40f, 0f, 6);
                GameObject startGo = Gate(p, "start", m[1], track);
                SledGate start = startGo.GetComponent<SledGate>(), finish = Gate(p, "finish", m[4], track).GetComponent<SledGate>();
                float line = start.transform.position.z;
                Engine.Advance(3.5f);
                // Before the alternate use, the bar is not down and stands higher than 2.
                Assert.False(start.Barred);
                Assert.True(start.BarHeight > 2f);

                string goText = Localization.instance.Localize("$sledrace_go");
                int gos = MessageHud.instance.m_messages.Count(x => x == goText);
                Use(p, Post(startGo), alt: true);
                Assert.True(start.Barred);
                // Right after the alternate use, the time to the go is LineUp plus Countdown; "go"
                // below is that moment as an absolute time.
                Assert.Equal(SledGate.LineUp + SledGate.Countdown, start.UntilGo, 0.05f);
                float go = Time.time + start.UntilGo;

                // a sled standing past the line during the countdown is put back behind it
                GameObject early = Build(p, "sled_wood", m[1] + new Vector3(1.2f, 0f, 0.5f));
                Engine.Advance(0.5f);
                // Expected centre z: 1.2 m behind the line minus half the sled's length, which
                // puts its nose 1.2 m short of the line; with a 2 m sled and the line at 10, z is
                // 7.8.
                float back = line - 1.2f - early.GetComponent<Sled>().Spec.Length * 0.5f;
                Assert.Equal(back, early.transform.position.z, 0.05f);

                // one riding up to the bar is held back with its nose short of it
                GameObject sled = Seat(p, m[0]);
                Run(sled, 8f, 2f);
                // The nose must stop between 0.8 and 0.5 m short of the line, with almost no
                // forward speed, while the bar is down below 1 and no time has been recorded.
                Assert.InRange(sled.transform.position.z + sled.GetComponent<Sled>().Spec.Length * 0.5f, line - 0.8f, line - 0.5f);
                Assert.True(sled.GetComponent<Rigidbody>().linearVelocity.z < 0.1f);
                Assert.True(start.BarHeight < 1f);
                Assert.Equal(0f, finish.Best);

                // Runs to 0.2 s past the go, when the bar must be up again.
                Engine.Advance(go - Time.time + 0.2f);
                Assert.False(start.Barred);
                var at = Run(sled, 10f, 3f, line, finish.transform.position.z);
                Assert.Equal(2, at.Count);
                // the clock ran from the go, not from crossing the line
                Assert.Equal(at[finish.transform.position.z] - go, finish.Best, 0.002f);
                // Exactly one more go message than before the race was started.
                Assert.Equal(gos + 1, MessageHud.instance.m_messages.Count(x => x == goText));
                Assert.Contains(Lang.T("sledrace_placed", 1, p.GetPlayerName(), Sled.Clock(finish.Best)), p.m_messages);
                // The sled put back during the countdown is still where it was put.
                Assert.Equal(back, early.transform.position.z, 0.05f);
            }
            finally { Clear(); }
        }

        [Fact]
        public void LapsSetWithNAreCountedAtTheFinishOfAPortalLoop()
        {
            Player p = Host.Start();
            try
            {
                const string track = "Loop t5";
                // Exit portal at m[1], start m[2], checkpoint m[4], finish m[6], entry portal
                // m[8], all named for the track; a sled that enters at m[8] comes out at m[1] and
                // goes round again.
                List<Vector3> m = Plates(p, X0 + 60f, 0f, 9);
                GameObject exit = Build(p, "sledkit_portal_out", m[1]);
                Name(p, Post(exit), track);
                GameObject startGo = Gate(p, "start", m[2], track);
                SledGate start = startGo.GetComponent<SledGate>();
                Gate(p, "checkpoint", m[4], track);
                SledGate finish = Gate(p, "finish", m[6], track).GetComponent<SledGate>();
                Name(p, Post(Build(p, "sledkit_portal_in", m[8])), track);
                // Two presses of N on the start post must leave Laps at 3.
                Use(p, Post(startGo), key: KeyCode.N);
                Use(p, Post(startGo), key: KeyCode.N);
                Assert.Equal(3, start.Laps);
                Engine.Advance(3.5f);

                GameObject sled = Seat(p, m[0]);
                float s0 = start.transform.position.z, cp = m[4].z, fin = finish.transform.position.z;
                // upTo 2 stops the run 0.1 s after the second finish crossing, or after 9 s.
                var at = Run(sled, 12f, 9f, out float transit, 2, s0, cp, fin);
                Assert.True(transit > 0f);
                Assert.Equal(2, at[cp].Count);
                Assert.Equal(2, at[fin].Count);
                // lap2 subtracts the portal time: finish crossings at 5.0 and 9.5 s with 0.5 s in
                // transit give a lap2 of 4.0.
                float lap1 = at[fin][0] - at[s0][0], lap2 = at[fin][1] - at[fin][0] - transit;
                Assert.Contains(Lang.T("sled_msg_lap", 1, 3, Sled.Clock(lap1), Sled.Clock(lap1)), MessageHud.instance.m_messages);
                // the second lap leaves out its time in the portal, so the laps add up to the total
                Assert.Contains(Lang.T("sled_msg_lap", 2, 3, Sled.Clock(lap1 + lap2), Sled.Clock(lap2)), MessageHud.instance.m_messages);
                // A second run, until one more finish crossing; Run sets the speed to 12 again
                // along the sled's forward.
                var last = Run(sled, 12f, 9f, out float transit2, 1, fin);
                // one result, for all laps, without the time in the portal
                Assert.Equal(last[fin][0] - at[s0][0] - transit - transit2, Assert.Single(finish.Top).Seconds, 0.006f);
                Assert.Equal(2, sled.GetComponent<Sled>().LapsDone);
            }
            finally { Clear(); }
        }

        // ---- job 14 -------------------------------------------------------------------------

        [Fact]
        public void BoardNamedForATrackShowsThatTracksBestTimes()
        {
            Player p = Host.Start();
            try
            {
                List<Vector3> m = Plates(p, X0 + 80f, 0f, 6);
                Gate(p, "start", m[1], "Alpha t5");
                SledGate alpha = Gate(p, "finish", m[2], "Alpha t5").GetComponent<SledGate>();
                Gate(p, "start", m[3], "Beta t5");
                SledGate beta = Gate(p, "finish", m[5], "Beta t5").GetComponent<SledGate>();
                // The board stands at x+86, z 30, beside the lane.
                GameObject boardGo = Build(p, RaceProps.BoardPrefab, new Vector3(X0 + 86f, 0f, 30f));
                SledBoard board = boardGo.GetComponent<SledBoard>();
                Engine.Advance(3.5f);
                // One run passes Alpha's start and finish and then Beta's, so each track gets one
                // time, and the times must differ.
                Run(Seat(p, m[0]), 12f, 4f);
                Stand(p);
                string a = Sled.Clock(Assert.Single(alpha.Top).Seconds), b = Sled.Clock(Assert.Single(beta.Top).Seconds);
                Assert.NotEqual(a, b);

                // unnamed, it shows every track's record
                p.transform.position = boardGo.transform.position + new Vector3(-3f, 0f, 0f);
                // The player waits 6.5 s, 3 m from the board, before its shown text is read.
                Engine.Advance(6.5f);
                Assert.Contains("Alpha t5  <color=#FFD25A>" + a, board.Shown);
                Assert.Contains("Beta t5  <color=#FFD25A>" + b, board.Shown);

                foreach (var (name, shown, hidden) in new[] { ("Alpha t5", a, b), ("Beta t5", b, a) })
                {
                    // Naming the board, by using a point 1.5 m above its base, turns its text into
                    // a bold heading for that track and only that track's times, ranked from "1.".
                    Name(p, boardGo.transform.position + Vector3.up * 1.5f, name);
                    Engine.Advance(0.5f);
                    Assert.StartsWith("<b>" + Lang.T("sledrace_board_track", name) + "</b>\n", board.Shown);
                    Assert.Contains("1.  " + shown + "  " + p.GetPlayerName(), board.Shown);
                    Assert.DoesNotContain(hidden, board.Shown);
                }
            }
            finally { Clear(); }
        }

        // ---- rules --------------------------------------------------------------------------

        [Fact]
        public void CleanTrimsAndCutsNamesAndParseExitReadsOnlyAWholeAnswer()
        {
            Assert.Equal("", RaceDirectory.Clean(null));
            // Names are trimmed at both ends; an inner double space is kept.
            Assert.Equal("Ridge  run", RaceDirectory.Clean("  Ridge  run \t"));
            // The cut comes after trimming: one space and 40 x's give 32 x's.
            Assert.Equal(new string('x', 32), RaceDirectory.Clean(" " + new string('x', 40)));

            var culture = CultureInfo.CurrentCulture;
            try
            {
                // de-DE writes the decimal comma, so the passing parse shows that ParseExit reads
                // dots whatever the current culture, and "12,5" is refused.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                // The text is x;y;z;yaw;id.
                Assert.True(RaceDirectory.ParseExit("12.5;30;-4.25;90;123:45", out Vector3 pos, out float yaw, out string id));
                Assert.Equal((new Vector3(12.5f, 30f, -4.25f), 90f, "123:45"), (pos, yaw, id));
                foreach (string bad in new[] { null, "", "1;2;3;4", "1;2;x;4;5:6", "12,5;30;1;90;1:2" })
                {
                    Assert.False(RaceDirectory.ParseExit(bad, out pos, out yaw, out id), bad);
                    // Outputs are checked as zero, 0 and empty only for null and for texts with
                    // fewer than five parts.
                    if (bad == null || bad.Split(';').Length < 5) Assert.Equal((Vector3.zero, 0f, ""), (pos, yaw, id));
                }
            }
            finally { CultureInfo.CurrentCulture = culture; }
        }

        [Fact]
        public void FinishKeepsTheBestOrdersAndCutsItsTopAndReadsStoredDataLeniently()
        {
            Player p = Host.Start();
            try
            {
                GameObject go = Gate(p, "finish", Plates(p, X0 + 100f, 0f, 1)[0], "Rules t5");
                SledGate f = go.GetComponent<SledGate>();
                ZDO z = go.GetComponent<ZNetView>().GetZDO();
                // a record kept before finishes kept a top list joins the list on the next finish
                z.Set("sg_best", 40f);
                z.Set("sg_best_name", "Old");
                // A's 45 s joins the list after the old 40 s. The best stays Old's, and the best
                // splits are empty because the old record kept none.
                f.Submit(45f, "A", "sled_wood", new[] { 20f });
                Assert.Equal(new[] { 40f, 45f }, f.Top.Select(r => r.Seconds));
                Assert.Equal(("Old", 40f), (f.BestName, f.Best));
                Assert.Empty(f.BestSplits);

                // On a tie at 30 s the first submitted, B, keeps the best; the 0 s run is not
                // listed. The best name keeps "|" and ";", but the top list shows them as spaces.
                f.Submit(30f, "B|;x", "sled_bob", new[] { 12.5f, 20f });
                f.Submit(30f, "C", "sled_wood", new[] { 1f });
                f.Submit(0f, "D", "sled_wood", null);
                Assert.Equal((30f, "B|;x"), (f.Best, f.BestName));
                Assert.Equal(new[] { 12.5f, 20f }, f.BestSplits);
                Assert.Equal(new[] { 30f, 30f, 40f, 45f }, f.Top.Select(r => r.Seconds));
                Assert.Equal("B  x", f.Top[0].Pilot);

                // With 30, 30, 40, 45 and then 50 to 57 submitted, only 55 and below remain, so
                // TopCount is 10.
                for (int i = 0; i < 8; i++) f.Submit(50f + i, "E", "sled_wood", null);
                Assert.Equal(SledGate.TopCount, f.Top.Count);
                Assert.Equal(55f, f.Top.Last().Seconds);

                // Entries are split by ";" and their fields by "|". A non-number, -1, an entry
                // with two fields and an empty entry are dropped, an extra field is ignored, and
                // the order stays as stored: 12.5 before 8.25.
                z.Set("sg_top", "x|y|z;12.5|A|B;-1|C|D;7|E;;8.25|F|G|extra");
                Assert.Equal(new[] { (12.5f, "A"), (8.25f, "F") }, f.Top.Select(r => (r.Seconds, r.Pilot)));
                // Splits keep only positive numbers, skipping "x", the empty part and -2.
                Assert.Equal(new[] { 1.5f, 3f }, SledGate.ParseSplits("1.5,x,,-2,3"));
                Assert.Empty(SledGate.ParseSplits(null));

                // the alternate use clears the record, for its builder only
                go.GetComponent<Piece>().SetCreator(p.GetPlayerID() + 1);
                // The builder's id is changed first, so this alternate use must leave the record
                // at 30.
                Use(p, Post(go), alt: true);
                Assert.Equal(30f, f.Best);
                go.GetComponent<Piece>().SetCreator(p.GetPlayerID());
                // With the player as builder again, the alternate use clears the best and the top
                // list.
                Use(p, Post(go), alt: true);
                Assert.Equal(0f, f.Best);
                Assert.Empty(f.Top);
            }
            finally { Clear(); }
        }
    }
}
