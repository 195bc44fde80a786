// Starts the mod once per test run the way the host does (as example/ does); the tests share its world.
using System;
using System.IO;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Sledding.Tests
{
    public static class Host
    {
        static Player s_player;
        public static BepInEx.BaseUnityPlugin Plugin { get; private set; }

        /// <summary>The local player, in a world with the plug-in loaded; the ground is reset to flat.</summary>
        public static Player Start()
        {
            if (s_player == null)
            {
                string dir = Path.Combine(Path.GetTempPath(), "sledding-tests-" + Environment.ProcessId);
                Directory.CreateDirectory(dir);
                GameHost.Boot();
                Plugin = Chainloader.LoadPlugin(typeof(SleddingPlugin), dir);
                PrefabManager.RaiseVanillaPrefabsAvailable();
                s_player = GameHost.EnterGame(Vector3.zero);
                Engine.Advance(1f);
            }
            GameHost.Ground = (x, z) => 0f;
            GameHost.Biome = GameHost.DefaultBiome;
            return s_player;
        }
    }
}
