using System;
using System.Linq;
using Sledding.Gameplay;
using Sledding.Track;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace Sledding.Tests
{
    public class RaceTests
    {
        readonly ITestOutputHelper o;
        public RaceTests(ITestOutputHelper o) { this.o = o; }
        const float X0 = 5000f;

        static GameObject Build(Player p, string prefab, Vector3 pos, Quaternion rot)
        {
            GameHost.EquipHammer();
            bool free = p.m_noPlacementCost;
            p.m_noPlacementCost = true;
            try
            {
                Assert.True(p.SetSelectedPiece(ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>()));
                var go = p.PlaceAt(pos, rot);
                Assert.True(go != null, prefab + " " + p.m_placementStatus + " " + string.Join("/", p.m_messages.TakeLast(3)));
                return go;
            }
            finally { p.m_noPlacementCost = free; }
        }

        [Fact]
        public void Probe()
        {
            var p = Host.Start();
            p.transform.position = new Vector3(X0 + 5, 0, -10);
            var s = Build(p, "sled_wood", new Vector3(X0 + 10, 0, 0), Quaternion.identity);
            var g = Build(p, "sledkit_gate_start", new Vector3(X0 + 10, 0, 20), Quaternion.identity);
            o.WriteLine("half " + g.GetComponent<SledGate>().m_half);
            Engine.Advance(1f);
            var b = s.GetComponent<Rigidbody>();
            o.WriteLine("rest " + s.transform.position + " sleeping " + b.IsSleeping());
            b.WakeUp();
            b.linearVelocity = new Vector3(0, 0, 12);
            for (int i = 0; i < 20; i++) { Engine.Advance(0.5f); o.WriteLine($"{Time.time:0.00} {s.transform.position} v {b.linearVelocity}"); }
            UnityEngine.Object.Destroy(s); UnityEngine.Object.Destroy(g);
        }
    }
}
