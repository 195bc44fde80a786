/*
 * Starts the plugin through Host.Start and checks what loading leaves behind: config values, a
 * localized text, the registered skill, a hammer piece and Harmony patches. Then checks when
 * Dev.SelfTest.TryStart adds its component. Last, runs Example.dll as a separate dotnet process
 * with the self-test environment variables and reads the report it writes and prints.
 */
using System.Linq;
using HarmonyLib;
using Xunit;

namespace Sledding.Tests
{
    public class LoadTests
    {
        [Fact]
        public void AwakeBindsSettingsRegistersTextsSkillPiecesAndPatches()
        {
            Host.Start();
            Assert.Equal(28f, Cfg.MaxSpeed.Value);
            Assert.Equal("Wood:10,LeatherScraps:4", Cfg.Recipe[0].Value);
            Assert.Equal("Wooden sled", Localization.instance.Localize("$sled_wood"));
            Assert.NotEqual(Skills.SkillType.None, Gameplay.SleddingSkill.Type);
            Assert.Contains(GameHost.HammerTable.m_pieces, p => p.name == "sledkit_straight");
            // Each patched method becomes "DeclaringType.Method", so the checks below match by
            // class name and not by namespace.
            var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
            Assert.Contains("Game.Start", patched);
            Assert.Contains("ZNet.Awake", patched);
        }

        [Fact]
        public void SelfTestStartsOnlyWithAFolderAndASaveDir()
        {
            Host.Start();
            var host = new UnityEngine.GameObject("selftest host");
            try
            {
                // With SLED_SELFTEST unset, TryStart must add no SelfTest component.
                System.Environment.SetEnvironmentVariable("SLED_SELFTEST", null);
                Dev.SelfTest.TryStart(host);
                Assert.Null(host.GetComponent<Dev.SelfTest>());

                // The log count is taken first, so the "not starting" check below looks only at
                // lines written by this second TryStart, which has a report folder but no -savedir
                // argument in this test process.
                int logged = BepInEx.Logging.Logger.Lines.Count;
                System.Environment.SetEnvironmentVariable("SLED_SELFTEST", System.IO.Path.GetTempPath());
                Dev.SelfTest.TryStart(host);
                Assert.Null(host.GetComponent<Dev.SelfTest>());
                Assert.Contains(BepInEx.Logging.Logger.Lines.Skip(logged), l => l.Contains("not starting"));
            }
            finally
            {
                // Clears the variable again even when an assert fails, so later tests in the same
                // process do not see it.
                System.Environment.SetEnvironmentVariable("SLED_SELFTEST", null);
                UnityEngine.Object.Destroy(host);
            }
        }

        [Fact]
        public void SelfTestEntersTheWorldFromTheStartPlaysNamedScenesAndWritesItsReport()
        {
            // the start (example/) as the README runs it: SLED_SELFTEST=<report folder> ... -- -savedir <scratch folder>
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "sledding-selftest-" + System.Environment.ProcessId);
            // The child process writes its report into a per-process-id folder under the temp
            // path, with its save data beside it in "save".
            var start = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            foreach (string a in new[] { System.IO.Path.Combine(System.AppContext.BaseDirectory, "Example.dll"), "-savedir", System.IO.Path.Combine(dir, "save") })
                start.ArgumentList.Add(a);
            start.Environment["SLED_SELFTEST"] = System.IO.Path.Combine(dir, "report");
            start.Environment["SLED_SELFTEST_WORLD"] = "1";
            start.Environment["SLED_SELFTEST_ONLY"] = "stackend,ramps,race";
            using var run = System.Diagnostics.Process.Start(start);
            // Standard output is read asynchronously while waiting, so the child cannot block on a
            // full output pipe before it exits.
            var printed = run.StandardOutput.ReadToEndAsync();
            // Waits at most 60 s; on timeout the child and its process tree are killed and the
            // assert below fails.
            bool ended = run.WaitForExit(60000);
            if (!ended) run.Kill(true);
            Assert.True(ended, "the start runs until the self test quits");

            string[] report = System.IO.File.ReadAllLines(System.IO.Path.Combine(dir, "report", "report.txt"));
            // Last throws when no line starts with "RESULT pass ", which fails the test; the same
            // line must also appear in what the process printed.
            string result = report.Last(l => l.StartsWith("RESULT pass "));
            Assert.Contains(result, printed.Result);
            Assert.Contains(report, l => l.StartsWith("world: spawned at"));
            Assert.Contains(report, l => l.StartsWith("PASS stackend:"));
            // the ramps' chutes and kickers ridden down whole, the pads told apart by the speed they leave
            Assert.DoesNotContain(report, l => l.StartsWith("FAIL ramps"));
            Assert.Contains(report, l => l.StartsWith("PASS race pads: boost"));
            Assert.DoesNotContain(report, l => l.StartsWith("[Exception]"));
        }
    }
}
