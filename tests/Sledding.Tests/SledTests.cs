using System;
using System.Linq;
using Sledding.Core;
using Sledding.Gameplay;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace Sledding.Tests
{
    public class SledTests
    {
        readonly ITestOutputHelper o;
        public SledTests(ITestOutputHelper o) { this.o = o; }

        [Fact]
        public void Explore()
        {
            Player p = Host.Start();
            float x0 = 1100f;
            float tan = Mathf.Tan(20f * Mathf.Deg2Rad);
            GameHost.Ground = (x, z) => x > 1000f && x < 1900f ? -tan * z : 0f;
            GameHost.Biome = (x, z) => x > 1000f && x < 1900f ? Heightmap.Biome.Mountain : Heightmap.Biome.Meadows;
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("sled_wood"), new Vector3(x0, 0.3f, 0f), Quaternion.identity);
            Sled s = go.GetComponent<Sled>();
            p.transform.position = new Vector3(x0 + 1f, 0f, 0f);
            Engine.Advance(0.5f);
            o.WriteLine($"pos {go.transform.position} speed {s.Speed} grounded {s.Grounded} surf {s.Ground}");
            p.Interact(go, false, false);
            Engine.Advance(0.1f);
            o.WriteLine($"attached {p.IsAttached()} seat {s.SeatOf(p)} msgs {string.Join("|", p.m_messages)}");
            for (int i = 0; i < 10; i++) { Engine.Advance(0.5f); o.WriteLine($"pos {go.transform.position} speed {s.Speed} grounded {s.Grounded} surf {s.Ground} up {go.transform.up}"); }
            ZNetScene.instance.Destroy(go);
        }
    }
}
