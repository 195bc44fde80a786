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
                System.Environment.SetEnvironmentVariable("SLED_SELFTEST", null);
                Dev.SelfTest.TryStart(host);
                Assert.Null(host.GetComponent<Dev.SelfTest>());

                int logged = BepInEx.Logging.Logger.Lines.Count;
                System.Environment.SetEnvironmentVariable("SLED_SELFTEST", System.IO.Path.GetTempPath());
                Dev.SelfTest.TryStart(host);
                Assert.Null(host.GetComponent<Dev.SelfTest>());
                Assert.Contains(BepInEx.Logging.Logger.Lines.Skip(logged), l => l.Contains("not starting"));
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("SLED_SELFTEST", null);
                UnityEngine.Object.Destroy(host);
            }
        }
    }
}
