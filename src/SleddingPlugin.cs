/*
 * Entry point for the mod. Awake records the instance, logger and plugin folder, binds the config,
 * then registers strings, the skill and each group of pieces before applying Harmony patches.
 * OnDestroy removes those patches again.
 */
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using Sledding.Gameplay;

namespace Sledding
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class SleddingPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "zap.sledding";
        public const string PluginName = "Sledding";
        public const string PluginVersion = "1.4.0";

        public static SleddingPlugin Instance { get; private set; }
        public static string PluginDir { get; private set; }
        public static ManualLogSource Log { get; private set; }

        private Harmony _harmony;

        /// <summary>
        /// Before Awake sets PluginDir, the empty fallback makes this a relative "Assets/fileName"
        /// path instead of throwing on null.
        /// </summary>
        public static string AssetPath(string fileName) => Path.Combine(PluginDir ?? "", "Assets", fileName);

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            PluginDir = Path.GetDirectoryName(Info.Location);

            Cfg.Bind(Config);
            Lang.Register();          // $sled_* strings, before the prefabs below read them
            SleddingSkill.Register();
            Pieces.Init();
            Track.TrackPieces.Init();
            Track.Kit.KitPieces.Init();
            Track.TrackBed.Init();
            Track.RaceProps.Init();

            _harmony = new Harmony(PluginGuid);
            // Scans the whole assembly, so nested patch classes such as the world-start hook in
            // Pieces are applied here as well.
            _harmony.PatchAll(typeof(SleddingPlugin).Assembly);

            Dev.SelfTest.TryStart(gameObject);
        }

        /// <summary>
        /// Removes only the patches registered under this plugin's id, leaving other mods' patches
        /// in place.
        /// </summary>
        private void OnDestroy() => _harmony?.UnpatchAll(PluginGuid);
    }
}
