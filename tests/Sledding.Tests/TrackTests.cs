using System;
using System.Linq;
using Sledding.Core;
using Sledding.Gameplay;
using Sledding.Track;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using Object = UnityEngine.Object;

namespace Sledding.Tests
{
    public class TrackTests
    {
        const float X0 = 3000f;
        readonly ITestOutputHelper o;
        public TrackTests(ITestOutputHelper o) { this.o = o; }

        static GameObject Spawn(string prefab, Vector3 at, Quaternion rot) => Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, rot);

        static Sled Ride(Player p, Vector3 at, Quaternion rot)
        {
            Sled s = Spawn("sled_wood", at, rot).GetComponent<Sled>();
            p.transform.position = at + Vector3.right;
            Engine.Advance(0.1f);
            s.Interact(p, false, false);
            Engine.Advance(0.1f);
            return s;
        }

        [Fact]
        public void Explore()
        {
            Player p = Host.Start();
            var runs = Enumerable.Range(0, 4).Select(i => Spawn("sledrun_straight_0", new Vector3(X0 + 100, 1, 4 * i), Quaternion.identity)).ToList();
            Sled s = Ride(p, new Vector3(X0 + 100, 1.1f, 1), Quaternion.identity);
            o.WriteLine($"rider {s.HasRider} attached {p.IsAttached()}");
            var rb = s.GetComponent<Rigidbody>();
            rb.linearVelocity = new Vector3(12f, 0, 6f);
            for (int i = 0; i < 20; i++) { Engine.Advance(0.1f); o.WriteLine($"{s.transform.position} v {rb.linearVelocity} run {s.CurrentRun?.Spec?.Id}"); }
        }
    }
}
