using System;
using System.Linq;
using Sledding.Core;
using Sledding.Gameplay;
using Sledding.Track.Kit;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Sledding.Tests
{
    // Jobs 10 and 11, issue 10 (kit station and portal cost settings), rules of KitShape and KitPlacement.
    public class KitTests
    {
        const float X0 = 4000f;
        static int s_wood = -1, s_resin = -1;

        static GameObject Prefab(string name) => ZNetScene.instance.GetPrefab(name);
        static KitPiece Kit(GameObject go) => go != null ? go.GetComponent<KitPiece>() : null;
        static Quaternion Yaw(float d) => Quaternion.Euler(0f, d, 0f);
        static Vector3 V(KitVec v) => new Vector3((float)v.X, (float)v.Y, (float)v.Z);
        static void Near(Vector3 want, Vector3 got, float tol = 0.01f) => Assert.True((want - got).magnitude < tol, $"want {want}, got {got}");
        static void Turned(float yaw, Transform t) => Assert.True(Mathf.Abs(Mathf.DeltaAngle(yaw, t.eulerAngles.y)) < 0.1f, $"yaw {t.eulerAngles.y}");

        // The player selects the piece in the hammer and builds it where he aims, as the build key does.
        static GameObject Build(Player p, string prefab, Vector3 aim)
        {
            Assert.True(p.SetSelectedPiece(Prefab(prefab).GetComponent<Piece>()), prefab);
            return p.PlaceAt(aim, Quaternion.identity);
        }

        // The hammer in hand, a workbench near, wood and resin to build with (Clear sets them back).
        static Player Builder(Vector3 at)
        {
            Player p = Host.Start();
            p.transform.position = at;
            p.m_placeRotation = 0;
            GameHost.EquipHammer();
            Object.Instantiate(Prefab("piece_workbench"), at + new Vector3(3f, 0f, -3f), Quaternion.identity);
            (s_wood, s_resin) = (p.GetInventory().CountItems("$item_wood"), p.GetInventory().CountItems("$item_resin"));
            foreach (string item in new[] { "Wood", "Wood", "Resin" }) p.GetInventory().AddItem(item, 50, 1, 0, 0L, "");
            return p;
        }

        static void Clear(Player p, float x0, float x1)
        {
            foreach (ZNetView nv in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
                if (nv != null && nv.GetZDO() != null && nv.GetComponent<Player>() == null && nv.transform.position.x > x0 && nv.transform.position.x < x1)
                    ZNetScene.instance.Destroy(nv.gameObject);
            if (p.IsAttached()) p.AttachStop();
            ItemDrop.ItemData hammer = p.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_buildPieces != null);
            if (hammer != null) p.UnequipItem(hammer);
            foreach (var (item, n) in new[] { ("Wood", s_wood), ("Resin", s_resin) })
                for (int have = p.GetInventory().CountItems("$item_" + item.ToLowerInvariant()); n >= 0 && have != n; have = n)
                    if (have > n) p.GetInventory().RemoveItem("$item_" + item.ToLowerInvariant(), have - n);
                    else p.GetInventory().AddItem(item, n - have, 1, 0, 0L, "");
            s_wood = s_resin = -1;
            p.m_placeRotation = 0;
            KitPlacement.TurnTo = null;
            Engine.Advance(0.05f);
        }

        [Fact]
        public void KitPiecesSnapBuildThemselvesAndCarryASled()
        {
            float x = X0 + 10f;
            Player p = Builder(new Vector3(x, 0f, -4f));
            try
            {
                // Floors: a new run where aimed, then each plate at the open end of the last, at its pitch.
                KitPiece a = Kit(Build(p, "sledkit_down10", new Vector3(x, 3f, 0f)));
                a.EndPose(out Vector3 ae, out _, out _);
                KitPiece b = Kit(Build(p, "sledkit_straight", ae + new Vector3(0.3f, 0.2f, 0.4f)));
                Near(ae, b.transform.position);
                Assert.Equal(-10f, b.GetComponent<ZNetView>().GetZDO().GetFloat(KitPiece.KeyA0), 3);
                b.EndPose(out Vector3 be, out _, out _);
                KitPiece c = Kit(Build(p, "sledkit_right22", be));
                Near(be, c.transform.position);
                Assert.Equal(("right22", -10f), (c.Shape.Id, c.A0));

                // Sides on a's right edge: a bank on the plate, a wall on the bank.
                KitPiece bank = Kit(Build(p, "sledkit_bank", a.World(0.5f, 1f, 0f)));
                KitPiece wall = Kit(Build(p, "sledkit_wall_90", a.World(0.5f, 1f, 0.6f)));
                Assert.Equal((1, 0, a.EdgeU(1, 0f)), (bank.Side, bank.Level, bank.U0));
                Assert.Equal((1, 1, a.EdgeU(1, 0f)), (wall.Side, wall.Level, wall.U0));

                // A plate beside b takes its shape and spin; a divider goes on the edge between them.
                KitPiece nb = Kit(Build(p, "sledkit_straight", b.World(0.5f, 1f, 0f)));
                Near(b.transform.position, nb.transform.position);
                Assert.Equal((b.A0, b.EdgeU(1, 0f)), (nb.A0, nb.U0));
                Assert.Equal(b.EdgeU(1, 0f), Kit(Build(p, "sledkit_divider", b.World(0.5f, 1f, 0.3f))).U0);

                // A finish gate set on b spans the row of b and nb (edges -1 and 3), a banner over each.
                GameObject gate = Build(p, "sledkit_gate_finish", b.World(0.5f, 0f, 0f));
                ZDO gz = gate.GetComponent<ZNetView>().GetZDO();
                Assert.Equal(("-1,1", (3f - -1f) * 0.5f + 0.65f), (gz.GetString("kg_lanes"), (float)Math.Round(gz.GetFloat("kg_half"), 3)));
                Near(b.World(0.5f, 1f, 0f), gate.transform.position);

                // A one-lane start block at c's end becomes two rows of plate and banks and a start gate.
                c.EndPose(out Vector3 ce, out Quaternion cr, out float ca);
                GameObject block = Build(p, "sledkit_startblock_1", ce);
                Engine.Advance(0.2f);
                Assert.True(block == null);
                foreach (Vector3 row in new[] { ce, ce + cr * V(KitShape.Find("straight").PointAt(ca, 1.0)) })
                {
                    var parts = KitPiece.Built.Where(k => k != null && (k.transform.position - row).sqrMagnitude < 0.01f).ToList();
                    Assert.Single(parts, k => k.IsFloor);
                    Assert.Equal(new[] { -1, 1 }, parts.Where(k => k.m_kind == KitKind.Bank).Select(k => k.Side).OrderBy(s => s));
                }
                Assert.Contains(Object.FindObjectsByType<KitGate>(FindObjectsSortMode.None),
                    g => g.m_kind == KitGate.Kind.Start && (g.transform.position - ce).magnitude < 2f * KitShape.Length);

                // A pad set on the curve is bent onto it (KitConform).
                GameObject pad = Object.Instantiate(Prefab("sledpad_boost"), c.World(0.3f, 0f, 0f), c.transform.rotation);
                Engine.Advance(0.7f);
                Assert.All(pad.GetComponentsInChildren<MeshFilter>(), f => Assert.EndsWith("_bent", f.sharedMesh.name));
                ZNetScene.instance.Destroy(pad);

                // A ridden sled pushed down a rides on along the kit onto b.
                Sled sled = Object.Instantiate(Prefab("sled_wood"), a.World(0.2f, 0f, 0.1f), a.transform.rotation).GetComponent<Sled>();
                p.transform.position = sled.transform.position + Vector3.right;
                Engine.Advance(0.1f);
                sled.Interact(p, false, false);
                Assert.True(sled.HasRider);
                sled.GetComponent<Rigidbody>().linearVelocity = a.transform.forward * 5f;
                Engine.Advance(1f);
                Assert.True(sled.Grounded);
                Assert.Same(b, sled.CurrentRun?.m_kit);

                // Banks on a's and b's left edges meet, so neither ramps down there; loaded again (the player
                // goes away and comes back), they are built as before.
                p.AttachStop();
                KitPiece[] left = { Kit(Build(p, "sledkit_bank", a.World(0.5f, -1f, 0f))), Kit(Build(p, "sledkit_bank", b.World(0.5f, -1f, 0f))) };
                var before = left.Select(k => (k.transform.position, k.GetComponentInChildren<MeshFilter>().sharedMesh.vertices)).ToList();
                foreach (float away in new[] { 1000f, -1000f }) { p.transform.position += Vector3.right * away; Engine.Advance(0.3f); }
                foreach (var (at, shape) in before)
                    Assert.Equal(shape, KitPiece.Built.Single(k => k != null && k.m_kind == KitKind.Bank && k.Side == -1
                        && (k.transform.position - at).sqrMagnitude < 0.01f).GetComponentInChildren<MeshFilter>().sharedMesh.vertices);
            }
            finally { Clear(p, X0, X0 + 100f); }
        }

        [Fact]
        public void KitKeysCycleTheTabAndExtendTheRunPaidForAsByHand()
        {
            float x = X0 + 200f;
            Player p = Builder(new Vector3(x, 0f, -3f));
            try
            {
                // J steps to the next piece of the tab, Shift+J back, wrapping around the 15-wide grid.
                Piece straight = Prefab("sledkit_straight").GetComponent<Piece>();
                p.SetSelectedPiece(straight);
                var tab = p.m_buildPieces.GetPiecesInSelectedCategory();
                Assert.True(tab.Count > 15);
                void Key(KeyCode k, bool shift = false)
                {
                    Input.Hold(KeyCode.LeftShift, shift);
                    Input.Press(k);
                    Engine.Step();
                    Input.Hold(KeyCode.LeftShift, false);
                }
                Key(Cfg.KitCycleKey.Value, true);
                Assert.Same(tab[tab.Count - 1], p.GetSelectedPiece());
                Key(Cfg.KitCycleKey.Value);
                Assert.Same(straight, p.GetSelectedPiece());
                Key(Cfg.KitCycleKey.Value);
                Assert.Same(tab[1], p.GetSelectedPiece());

                // A plate with a bank, built by hand; the player looks past its far end and presses K.
                KitPiece plate = Kit(Build(p, "sledkit_straight", new Vector3(x, 0f, 0f)));
                KitPiece bank = Kit(Build(p, "sledkit_bank", plate.World(0.5f, 1f, 0f)));
                p.SetSelectedPiece(straight);
                p.transform.position = new Vector3(x, 0f, 3f);
                p.SetLookDir(new Vector3(0f, -0.3f, 1f).normalized);
                Engine.Step();
                int wood = p.GetInventory().CountItems("$item_wood"), resin = p.GetInventory().CountItems("$item_resin");
                int count = KitPiece.Built.Count;
                Key(Cfg.KitExtendKey.Value);
                plate.EndPose(out Vector3 end, out _, out _);
                var added = KitPiece.Built.Skip(count).ToList();
                Assert.Equal(2, added.Count);
                Assert.All(added, k => Near(end, k.transform.position));
                Assert.Contains(added, k => k.IsFloor && k.U0 == plate.U0);
                Assert.Contains(added, k => k.m_kind == KitKind.Bank && k.Side == 1 && k.U0 == bank.U0);
                // Each piece was paid as by hand: 2 x (Wood 3, Resin 1).
                Assert.Equal((wood - 6, resin - 2), (p.GetInventory().CountItems("$item_wood"), p.GetInventory().CountItems("$item_resin")));

                // Without the resin for the whole slice nothing is built and nothing taken.
                p.GetInventory().RemoveItem("$item_resin", resin - 2);
                count = KitPiece.Built.Count;
                Key(Cfg.KitExtendKey.Value);
                Assert.Equal((count, wood - 6), (KitPiece.Built.Count, p.GetInventory().CountItems("$item_wood")));
                Assert.StartsWith("Not enough", p.m_messages.Last());
            }
            finally
            {
                Input.Hold(KeyCode.LeftShift, false);
                Clear(p, X0 + 150f, X0 + 300f);
            }
        }

        [Fact]
        public void StationAndPortalRecipeSettingsReachGatesBlocksAndPortals()
        {
            Host.Start();
            string station = Cfg.TrackStation.Value, portal = Cfg.PortalRecipe.Value;
            Piece Of(string name) => Prefab(name).GetComponent<Piece>();
            string Cost(string name) => string.Join(",", Of(name).m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));
            string[] kit = { "sledkit_gate_finish", "sledkit_startblock_1", "sledkit_straight" };
            string gateCost = Cost("sledkit_gate_finish");
            try
            {
                Assert.All(kit, n => Assert.NotNull(Of(n).m_craftingStation));
                Cfg.TrackStation.Value = "";
                Assert.All(kit, n => Assert.Null(Of(n).m_craftingStation));
                Cfg.PortalRecipe.Value = "Stone:7,Coal:3";
                Assert.Equal(("Stone:7,Coal:3", "Stone:7,Coal:3", gateCost), (Cost("sledkit_portal_in"), Cost("sledkit_portal_out"), Cost("sledkit_gate_finish")));
            }
            finally
            {
                Cfg.TrackStation.Value = station;
                Cfg.PortalRecipe.Value = portal;
            }
            Assert.All(kit, n => Assert.Equal("$piece_workbench", Of(n).m_craftingStation.m_name));
            Assert.Equal(portal, Cost("sledkit_portal_in"));
        }

        [Fact]
        public void KitShapeArcsFramesEndsAndWrap()
        {
            // Ids are unique and found; the floored names stand for the fractional angles.
            Assert.All(KitShape.All, s => Assert.Same(s, KitShape.Find(s.Id)));
            Assert.Null(KitShape.Find(null));
            Assert.Null(KitShape.Find("up22.5"));
            Assert.Equal(22.5, KitShape.Find("up22").Bend);
            Assert.Equal((-45.0, -10.0), (KitShape.Find("left45_down10").Turn, KitShape.Find("left45_down10").Bend));
            Assert.Equal(new[] { "straight" }, KitShape.All.Where(s => s.IsStraight).Select(s => s.Id));

            double L = KitShape.Length, rad = Math.PI / 180.0;
            foreach (KitShape s in KitShape.All)
                foreach (double a0 in new[] { 0.0, -30.0 })
                {
                    // A climb alone ends where its arc does, plus the drift along x.
                    double B = s.Bend * rad, a = a0 * rad;
                    Vector3 end = V(s.PointAt(a0, 1.0));
                    if (s.Turn == 0)
                        Near(new Vector3((float)s.Drift, (float)(B == 0 ? L * Math.Sin(a) : L * (Math.Cos(a) - Math.Cos(a + B)) / B),
                            (float)(B == 0 ? L * Math.Cos(a) : L * (Math.Sin(a + B) - Math.Sin(a)) / B)), end, 1e-3f);
                    // The frame is orthonormal, Up = Ahead x Right, and Ahead is the path's tangent.
                    foreach (double t in new[] { 0.0, 0.37, 0.99 })
                    {
                        KitFrame f = s.FrameAt(a0, t + 0.005);
                        Vector3 F = V(f.F), R = V(f.R);
                        Assert.Equal((1f, 0f), ((float)Math.Round(R.magnitude, 4), (float)Math.Round(Vector3.Dot(F, R), 4)));
                        Near(new Vector3(F.y * R.z - F.z * R.y, F.z * R.x - F.x * R.z, F.x * R.y - F.y * R.x), V(f.U), 1e-4f);
                        Vector3 d = V(s.PointAt(a0, t + 0.01)) - V(s.PointAt(a0, t)) - new Vector3((float)(s.Drift * 0.01), 0f, 0f);
                        Near(F, d / (float)(L * 0.01), 1e-3f);
                    }
                    // End hands on the end point, this segment's turn and the full pitch.
                    s.End(a0, out KitVec pos, out double turn, out double a1);
                    Assert.Equal((end, s.Turn, a0 + s.Bend), (V(pos), turn, a1));
                }

            // Eight loop pieces close the loop 8 x 0.5 m beside the way in; eight right45 chained by
            // their end turn close a circle on the flat.
            Vector3 loop = Vector3.zero, circle = Vector3.zero;
            double pitch = 0, yaw = 0;
            for (int i = 0; i < 8; i++)
            {
                KitShape.Find("loop_right").End(pitch, out KitVec p, out _, out pitch);
                loop += V(p);
                KitShape.Find("right45").End(0, out KitVec q, out double turn, out _);
                circle += Yaw((float)yaw) * V(q);
                yaw += turn;
            }
            Near(new Vector3(4f, 0f, 0f), loop, 1e-3f);
            Near(Vector3.zero, circle, 1e-3f);
            Assert.Equal(360.0, pitch);

            foreach (var (a, w) in new[] { (270.0, -90.0), (540.0, 180.0), (-180.0, 180.0), (180.0, 180.0), (-190.0, 170.0), (725.0, 5.0) })
                Assert.Equal(w, KitShape.Wrap(a), 9);
        }

        [Fact]
        public void KitPlacementHeadingFacesAndTurnToTheNearestJoint()
        {
            Host.Start();
            try
            {
                Assert.Equal(90f, KitPlacement.Heading(Yaw(90f), 60f).Value, 3);
                Assert.Equal(-90f, KitPlacement.Heading(Yaw(90f), 120f).Value, 3);  // spun past 90: runs backwards
                Assert.Null(KitPlacement.Heading(Yaw(90f), 90f));                  // square to the line
                Assert.Null(KitPlacement.Heading(Quaternion.Euler(-90f, 0f, 0f), 0f)); // upright: no bearing

                Assert.True(KitPlacement.Faces(Yaw(90f), 0f, null));
                Assert.True(KitPlacement.Faces(Yaw(185f), 0f, 175f));   // -175 and 175 are 10 apart
                Assert.False(KitPlacement.Faces(Yaw(350f), 0f, 5f));
                Assert.True(KitPlacement.Faces(Yaw(90f), 90f, 0f));
                Assert.False(KitPlacement.Faces(Yaw(90f), 180f, 90f));

                // A new nearest joint turns the yaw to the detent nearest its heading, once.
                KitPlacement.TurnTo = null;
                Assert.Null(KitPlacement.Near(-7001, 0, Yaw(90f), 0f, null));
                Assert.Equal((90f, 4), (KitPlacement.Near(-7001, 0, Yaw(90f), 0f, 45f), KitPlacement.TurnTo));
                Assert.Equal(22.5f, KitPlacement.Near(-7001, 0, Yaw(90f), 0f, 22.5f));
                Assert.Equal(90f, KitPlacement.Near(-7001, 1, Yaw(100f), 0f, 45f));
                Assert.Equal(180f, KitPlacement.Near(-7002, 0, Yaw(-170f), 0f, 180f));
                Assert.Equal(0f, Mathf.DeltaAngle(-157.5f, KitPlacement.Near(-7003, 0, Yaw(-160f), 0f, 180f).Value));
                Assert.Equal(45f, KitPlacement.Near(0, -1, default, 0f, 45f));
            }
            finally { KitPlacement.TurnTo = null; }
        }

        static KitPiece Ghost(string prefab)
        {
            ZNetView.m_forceDisableInit = true;
            try { return Kit(Object.Instantiate(Prefab(prefab))); }
            finally { ZNetView.m_forceDisableInit = false; }
        }

        static KitPiece Piece(string prefab, Vector3 at, float yaw, float a0, float u0, int side = 1)
        {
            KitPiece k = Kit(Object.Instantiate(Prefab(prefab), at, Yaw(yaw)));
            k.Set(KitShape.Find(k.m_shape), a0, u0, side, 0, true);
            return k;
        }

        static bool Snap(KitPiece g, Vector3 aim, float? yaw, bool free = false)
        {
            g.transform.SetPositionAndRotation(aim, Quaternion.identity);
            return KitPlacement.Align(g.transform, g, free, aim, yaw);
        }

        [Fact]
        public void KitPlacementSnapsFloorsToFreeJointsAndSidesToOpenEdges()
        {
            Player p = Host.Start();
            float x = X0 + 400f;
            KitPiece g = Ghost("sledkit_straight"), wr = Ghost("sledkit_wedge_out_right"), wl = Ghost("sledkit_wedge_out_left");
            KitPiece bank = Ghost("sledkit_bank"), wall = Ghost("sledkit_wall_90"), div = Ghost("sledkit_divider");
            try
            {
                KitPiece a = Piece("sledkit_up10", new Vector3(x, 5f, 0f), 90f, 5f, -1f);
                a.EndPose(out Vector3 ae, out Quaternion ar, out float aa);
                // End joint: at the far end and its pitch, in the ghost's own shape.
                Assert.True(Snap(g, a.World(1f, 0.4f, 0.2f), 90f));
                Near(ae, g.transform.position);
                Assert.Equal(("straight", 15f, -1f), (g.Shape.Id, g.A0, g.U0));
                // Start joint: built backwards off the start, spin negated.
                Assert.True(Snap(g, a.World(0f, 0f, 0f), -90f));
                Near(a.transform.position, g.transform.position);
                Turned(-90f, g.transform);
                Assert.Equal((-5f, -1f), (g.A0, g.U0));
                // Side joint: beside the plate, in its shape and spin.
                Assert.True(Snap(g, a.World(0.5f, 1f, 0f), 90f));
                Near(a.transform.position, g.transform.position);
                Assert.Equal(("up10", 5f, 1f), (g.Shape.Id, g.A0, g.U0));
                // Freehand: a new run at the yaw, where aimed.
                Vector3 aim = a.World(1f, 0f, 0f);
                Assert.True(Snap(g, aim, 90f, free: true));
                Near(aim, g.transform.position);
                Turned(90f, g.transform);
                Assert.Equal(("straight", 0f, -1f), (g.Shape.Id, g.A0, g.U0));
                // The yaw turns to a new nearest joint once; turned off it by the player, the joint is passed over.
                Assert.True(Snap(g, aim, 0f));
                Near(ae, g.transform.position);
                Assert.True(Snap(g, aim, 180f));
                Near(aim, g.transform.position);
                Turned(180f, g.transform);
                // Taken joints are never offered: with a plate at a's end, the ghost lands on no floor.
                KitPiece b = Piece("sledkit_straight", ae, ar.eulerAngles.y, aa, -1f);
                Assert.True(Snap(g, aim, 90f));
                Assert.All(KitPiece.Built.Where(k => k != null && k.IsFloor), k => Assert.True((k.Middle - g.Middle).magnitude > 0.5f, k.name));
                // Wedges from nothing line up on the edge they open from.
                Assert.True(Snap(wr, b.World(1f, 0f, 0f), 90f) && Snap(wl, b.World(1f, 0f, 0f), 90f));
                Assert.Equal((b.EdgeU(1, 1f), b.EdgeU(-1, 1f)), (wr.U0, wl.U0));
                // A narrowing wedge has no end joint and no side joint on its slant; a side on the slant takes it.
                KitPiece w = Piece("sledkit_wedge_in_right", new Vector3(x, 5f, 30f), 0f, 0f, -1f);
                aim = w.World(1.3f, -1f, 0f);
                Assert.True(Snap(g, aim, 0f));
                Near(aim, g.transform.position);
                Vector3 slant = w.World(0.5f, w.EdgeU(1, 0.5f), 0f);
                Assert.True(Snap(g, slant, 0f));
                Assert.Equal(w.EdgeU(-1, 0f) - g.m_width, g.U0);
                Assert.True(Snap(bank, slant, null));
                Assert.Equal((1, w.EdgeU(1, 0f), w.EdgeDu(1)), (bank.Side, bank.U0, bank.Du));

                // Sides: a bank goes on a bare edge only; with one on the right, the next takes the left.
                KitPiece r = Piece("sledkit_straight", new Vector3(x, 5f, 60f), 0f, 0f, -1f);
                Vector3 right = r.World(0.5f, 1f, 0f), left = r.World(0.5f, -1f, 0.3f);
                Assert.True(Snap(bank, right, null));
                Assert.Equal((1, 0, 1f), (bank.Side, bank.Level, bank.U0));
                Piece("sledkit_bank", r.transform.position, 0f, 0f, 1f);
                Assert.True(Snap(bank, right, null));
                Assert.Equal((-1, 0, -1f), (bank.Side, bank.Level, bank.U0));
                // A divider needs a plate flush beside the edge.
                Assert.False(Snap(div, right, null));
                // A lip closes its edge: a wall aimed there goes onto the right bank instead.
                Piece("sledkit_lip", r.transform.position, 0f, 0f, -1f, -1);
                Assert.True(Snap(wall, left, null));
                Assert.Equal((1, 1), (wall.Side, wall.Level));
                // No edge within reach.
                Assert.False(Snap(wall, r.World(0.5f, 0f, 4f), null));
            }
            finally
            {
                foreach (KitPiece k in new[] { g, wr, wl, bank, wall, div }) Object.Destroy(k.gameObject);
                Clear(p, x - 50f, x + 100f);
            }
        }
    }
}
