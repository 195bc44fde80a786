using System;
using System.Linq;
using Sledding.Core;
using Sledding.Gameplay;
using Sledding.Track;
using Sledding.Track.Kit;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using Object = UnityEngine.Object;

namespace Sledding.Tests
{
    public class KitTests
    {
        const float X0 = 4000f;
        readonly ITestOutputHelper o;
        public KitTests(ITestOutputHelper o) { this.o = o; }

        static GameObject Prefab(string name) => ZNetScene.instance.GetPrefab(name);

        static GameObject Build(Player p, string prefab, Vector3 aim)
        {
            Assert.True(p.SetSelectedPiece(Prefab(prefab).GetComponent<Piece>()), prefab);
            return p.PlaceAt(aim, Quaternion.identity);
        }

        [Fact]
        public void Explore()
        {
            Player p = Host.Start();
            GameHost.EquipHammer();
            p.m_placeRotation = 0;
            p.transform.position = new Vector3(X0 + 10, 0, -4);
            var bench = Object.Instantiate(Prefab("piece_workbench"), new Vector3(X0 + 14, 0, -6), Quaternion.identity);
            p.GetInventory().AddItem("Wood", 50, 1, 0, 0L, "");
            p.GetInventory().AddItem("Resin", 50, 1, 0, 0L, "");
            var a = Build(p, "sledkit_down10", new Vector3(X0 + 10, 3, 0));
            o.WriteLine($"a {a?.transform.position} {a?.GetComponent<KitPiece>()?.A0}");
            a.GetComponent<KitPiece>().EndPose(out var e, out var r, out var a1);
            var b = Build(p, "sledkit_straight", e + Vector3.up * 0.2f);
            o.WriteLine($"b {b?.transform.position} vs {e} {b?.GetComponent<KitPiece>()?.A0} {a1}");
            b.GetComponent<KitPiece>().EndPose(out e, out r, out a1);
            var c = Build(p, "sledkit_right22", e);
            o.WriteLine($"c {c?.transform.position} vs {e} {c?.GetComponent<KitPiece>()?.A0} {a1}");
            var bank = Build(p, "sledkit_bank", a.GetComponent<KitPiece>().World(0.5f, 1f, 0f));
            var k = bank?.GetComponent<KitPiece>();
            o.WriteLine($"bank {k?.Side} {k?.Level} {k?.U0}");
            var wall = Build(p, "sledkit_wall_90", a.GetComponent<KitPiece>().World(0.5f, 1f, 0.5f));
            k = wall?.GetComponent<KitPiece>();
            o.WriteLine($"wall {k?.Side} {k?.Level} {k?.U0}");
            var lip = Build(p, "sledkit_lip", a.GetComponent<KitPiece>().World(0.5f, 1f, 1.2f));
            k = lip?.GetComponent<KitPiece>();
            o.WriteLine($"lip {k?.Side} {k?.Level} {k?.U0}");
            var side = Build(p, "sledkit_straight", b.GetComponent<KitPiece>().World(0.5f, 1f, 0f));
            k = side?.GetComponent<KitPiece>();
            o.WriteLine($"side {side?.transform.position} {k?.U0} {k?.A0}");
            var div = Build(p, "sledkit_divider", b.GetComponent<KitPiece>().World(0.5f, 1f, 0.2f));
            k = div?.GetComponent<KitPiece>();
            o.WriteLine($"div {k?.Side} {k?.Level} {k?.U0}");
            c.GetComponent<KitPiece>().EndPose(out e, out r, out a1);
            int before = KitPiece.Built.Count;
            var blk = Build(p, "sledkit_startblock_1", e);
            Engine.Advance(0.2f);
            o.WriteLine($"block {blk != null} now {blk == null} built {KitPiece.Built.Count - before} gates {Object.FindObjectsByType<KitGate>(FindObjectsSortMode.None).Length}");
            var gate = Build(p, "sledkit_gate_finish", b.GetComponent<KitPiece>().World(0.5f, 0, 0));
            o.WriteLine(string.Join("|", p.m_messages.TakeLast(3)) + " " + p.m_placementStatus);
            o.WriteLine($"gate {gate?.transform.position} {gate?.GetComponent<ZNetView>().GetZDO().GetFloat("kg_half")} {gate?.GetComponent<ZNetView>().GetZDO().GetString("kg_lanes")}");
            var pad = Object.Instantiate(Prefab("sledpad_boost"), c.GetComponent<KitPiece>().World(0.3f, 0, 0), c.transform.rotation);
            Engine.Advance(0.8f);
            o.WriteLine($"pad {string.Join(",", pad.GetComponentsInChildren<MeshFilter>().Select(m => m.sharedMesh?.name))}");
            var sled = Object.Instantiate(Prefab("sled_wood"), a.GetComponent<KitPiece>().World(0.2f, 0, 0.1f), a.transform.rotation).GetComponent<Sled>();
            sled.GetComponent<Rigidbody>().linearVelocity = a.transform.forward * 5f;
            for (int i = 0; i < 20; i++) { Engine.Advance(0.2f); o.WriteLine($"{sled.transform.position} v {sled.Speed} run {sled.CurrentRun?.m_kit?.name}"); }
        }
    }
}
