using System;
using System.Linq;
using Sledding.Core;
using Sledding.Gameplay;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace Sledding.Tests
{
    public class SledUseTests
    {
        readonly ITestOutputHelper o;
        public SledUseTests(ITestOutputHelper o) { this.o = o; }

        [Fact]
        public void Explore()
        {
            Player p = Host.Start();
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("sled_wood"), new Vector3(2100f, 0.3f, 0f), Quaternion.identity);
            Sled s = go.GetComponent<Sled>();
            p.transform.position = new Vector3(2100f, 0f, 3f);
            p.SetLookDir(new Vector3(0, -0.3f, -1f));
            Engine.Advance(0.5f);
            o.WriteLine($"pos {go.transform.position} tow {s.m_tow.position} seats {string.Join(",", s.m_seats.Select(t => t.position))} rope {s.Spec.Rope}");
            foreach (var c in go.GetComponentsInChildren<Collider>()) o.WriteLine($"col {c.name} {c.GetType().Name} {c.bounds.center} {c.bounds.size} layer {c.gameObject.layer}");
            var ct = go.GetComponentInChildren<Container>();
            o.WriteLine($"cont {ct.m_width}x{ct.m_height} inv {ct.GetInventory().GetWidth()}x{ct.GetInventory().GetHeight()} hover {p.GetHoverObject()} cam {Camera.main.transform.position}");
            o.WriteLine($"srcs {string.Join(",", go.GetComponents<AudioSource>().Select(a => a.clip?.name + ":" + a.volume + ":" + a.isPlaying))} ps {go.GetComponentsInChildren<ParticleSystem>().Length}");
            ZNetScene.instance.Destroy(go);
        }
    }
}
