// Jobs 9 (classic run pieces), 12 (curve walls), 15 (sled portals), 16 (pads and props), and the
// rules of TrackSpec (joints, centre line, end profiles) and of Lang's run names.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Sledding.Core;
using Sledding.Gameplay;
using Sledding.Track;
using UnityEngine;
using Xunit;
using Kind = Sledding.Track.SledPad.Kind;
using Object = UnityEngine.Object;

namespace Sledding.Tests
{
    /// <summary>
    /// Tests the sled-run pieces inside a running game host. Each test starts the host, spawns or
    /// builds run pieces, pads and props, and puts the local player on a sled. It then steps the
    /// physics and checks where the sled ends up and how fast it moves. Spawn and Build record
    /// every object in _made, and Clean, called from each test's finally block, detaches the
    /// player, destroys those objects and advances the engine. Ride must come before Launch,
    /// because Launch only moves the sled's rigidbody and the tests assert the player is already
    /// its rider.
    /// </summary>
    public class TrackTests
    {
        /// <summary>
        /// Base x coordinate. The tests place their pieces at X0 plus their own offset (100 to
        /// 800), so the sites of different tests lie apart along x.
        /// </summary>
        const float X0 = 3000f;
        /// <summary>
        /// Objects spawned or built during the current test. Clean destroys and empties it, and the
        /// pads test searches it for the moving wall it spawned.
        /// </summary>
        readonly List<GameObject> _made = new();

        /// <summary>
        /// Instantiates the named network prefab at a position, turned only about the vertical axis
        /// by yaw degrees, and records it for Clean.
        /// </summary>
        GameObject Spawn(string prefab, Vector3 at, float yaw = 0f)
        {
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.Euler(0f, yaw, 0f));
            _made.Add(go);
            return go;
        }

        /// <summary>
        /// Spawns a wood sled and puts the player one metre to its +x side before interacting with
        /// it. The test fails unless the local player is the rider afterwards.
        /// </summary>
        Sled Ride(Player p, Vector3 at, float yaw = 0f)
        {
            Sled s = Spawn("sled_wood", at, yaw).GetComponent<Sled>();
            p.transform.position = at + Vector3.right;
            // Time is advanced after moving the player and again after Interact, so each check
            // runs after the engine has processed the change before it.
            Engine.Advance(0.1f);
            s.Interact(p, false, false);
            Engine.Advance(0.1f);
            Assert.True(s.IsLocalRider());
            return s;
        }

        /// <summary>Sets the ridden sled moving at a place, as if it came there.</summary>
        static Rigidbody Launch(Sled s, Vector3 at, Quaternion rot, Vector3 v)
        {
            // Position, rotation and velocity are set together and angular velocity is cleared, so
            // spin left over from an earlier launch does not carry into this one. WakeUp makes a
            // resting body move on the next step.
            var rb = s.GetComponent<Rigidbody>();
            (rb.position, rb.rotation, rb.linearVelocity, rb.angularVelocity) = (at, rot, v, Vector3.zero);
            rb.WakeUp();
            return rb;
        }

        void Clean(Player p)
        {
            // The player is detached before the sled is destroyed. The null check skips objects
            // already destroyed during the test, such as the piece the joint test destroys while
            // it is still listed in _made.
            if (p.IsAttached()) p.AttachStop();
            foreach (GameObject go in _made) if (go != null) ZNetScene.instance.Destroy(go);
            _made.Clear();
            Engine.Advance(0.1f);
        }

        /// <summary>Puts the piece into the hammer (as ClassicRunPiecesInHammer does), selects it and builds it where aimed.</summary>
        GameObject Build(Player p, string prefab, Vector3 aim, float yaw)
        {
            GameObject pf = ZNetScene.instance.GetPrefab(prefab);
            bool had = GameHost.HammerTable.m_pieces.Contains(pf);
            if (!had) GameHost.HammerTable.m_pieces.Add(pf);
            // Takes the first inventory item that has build pieces as the hammer to unequip later.
            // First throws if the player carries no such item.
            ItemDrop.ItemData hammer = p.GetInventory().GetAllItems().First(i => i.m_shared.m_buildPieces != null);
            try
            {
                // Building costs no materials here. The finally block resets this flag and
                // unequips the hammer even when an assert fails.
                p.m_noPlacementCost = true;
                GameHost.EquipHammer();
                Assert.True(p.SetSelectedPiece(pf.GetComponent<Piece>()));
                // The piece may not end up exactly at aim: it snaps onto a nearby open run end, as
                // the next test checks.
                GameObject built = p.PlaceAt(aim, Quaternion.Euler(0f, yaw, 0f));
                Assert.NotNull(built);
                _made.Add(built);
                return built;
            }
            finally
            {
                p.UnequipItem(hammer);
                p.m_noPlacementCost = false;
                if (!had) GameHost.HammerTable.m_pieces.Remove(pf);
            }
        }

        [Fact]
        public void EveryRunSpecIsAWoodBeamCloneAndOnlyRampsAndMogulsAreInTheHammerByDefault()
        {
            Host.Start();
            GameObject beam = ZNetScene.instance.GetPrefab("wood_beam");
            foreach (TrackSpec spec in TrackSpec.All)
            {
                GameObject pf = ZNetScene.instance.GetPrefab(spec.Prefab);
                Assert.True(pf != null, spec.Id);
                Assert.Same(spec, pf.GetComponent<SledTrack>().Spec);
                // the beam's piece, net view and wear, its box replaced by the run's own mesh
                Assert.True(pf.layer == beam.layer && pf.GetComponent<Piece>() != null && pf.GetComponent<ZNetView>() != null
                    && pf.GetComponent<WearNTear>().m_materialType == beam.GetComponent<WearNTear>().m_materialType
                    && pf.GetComponent<BoxCollider>() == null && pf.GetComponent<MeshCollider>().sharedMesh != null, spec.Id);
                // The expected hammer membership is every spec when ClassicRunPieces is on, and
                // otherwise only ramps and moguls. The comparison runs both ways, so a piece
                // wrongly present in the hammer also fails.
                bool inHammer = Cfg.ClassicRunPieces.Value || spec.Kind == TrackKind.Ramp || spec.Kind == TrackKind.Mogul;
                Assert.True(inHammer == GameHost.HammerTable.m_pieces.Contains(pf), spec.Id);
            }
        }

        [Fact]
        public void BuiltRunSnapsToTheOpenEndAndGuidesTheSledBetweenItsBanks()
        {
            Player p = Host.Start();
            try
            {
                // The first piece is turned 30° so that its end pose is not aligned with the world
                // axes.
                SledTrack a = Spawn("sledrun_straight_0", new Vector3(X0 + 100f, 1f, 0f), 30f).GetComponent<SledTrack>();
                Pose end = a.End;
                // aimed off the end and turned the wrong way: the ghost is set onto the end
                SledTrack b = Build(p, "sledrun_straight_0", end.position + new Vector3(0.6f, 0.2f, 0.9f), 75f).GetComponent<SledTrack>();
                // Joint 0 of b must sit within 1 cm and 0.5° of a's end. This holds although the
                // aim was off by (0.6, 0.2, 0.9) m and the yaw was 75° instead of 30°.
                Assert.True(Vector3.Distance(b.Joint(0).position, end.position) < 0.01f && Quaternion.Angle(b.transform.rotation, end.rotation) < 0.5f);

                // a sled on the first piece thrown sideways at twice its speed along
                Sled s = Ride(p, a.transform.TransformPoint(0f, 0.05f, 0.5f), 30f);
                // The local velocity (12, 0, 6) is 12 m/s sideways against 6 m/s along the run.
                Rigidbody rb = Launch(s, a.transform.TransformPoint(0f, 0.05f, 0.5f), a.transform.rotation, a.transform.TransformDirection(new Vector3(12f, 0f, 6f)));
                // The first sample's HalfRight serves as the lateral bound on both sides of the
                // centre line.
                float edge = a.Samples[0].HalfRight;
                // For 65 steps the sled must stay within that bound in a's local x and below 1.2 m
                // in a's local y. a's frame still applies on b, because b continues straight along
                // a's heading.
                for (int i = 0; i < 65; i++)
                {
                    Engine.Step();
                    Vector3 local = a.transform.InverseTransformPoint(rb.position);
                    Assert.True(Mathf.Abs(local.x) < edge && local.y < 1.2f, $"off the run at {local}");
                }
                // After those steps the sled must be registered on b, the second piece.
                Assert.Same(b, s.CurrentRun);

                // aimed 3 m past b's open end, beyond the join reach: the run stays where aimed
                Vector3 aim = b.End.position + b.End.rotation * Vector3.forward * 3f;
                Assert.True(Vector3.Distance(Build(p, "sledrun_straight_0", aim, 30f).transform.position, aim) < 0.01f);
            }
            finally { Clean(p); }
        }

        [Fact]
        public void BrakePieceSlowsTheSledAndKickerThrowsIt()
        {
            Player p = Host.Start();
            try
            {
                // a straight, the brake and a straight in one lane; a straight and the kicker in the next
                float x = X0 + 200f;
                // Three pieces lie along +z at z = 0, 4 and 8, all at x. The kicker lane is 10 m
                // further along x.
                foreach (var (id, z) in new[] { ("straight_0", 0f), ("brake", 4f), ("straight_0", 8f) }) Spawn("sledrun_" + id, new Vector3(x, 1f, z));
                Spawn("sledrun_straight_0", new Vector3(x + 10f, 1f, 0f));
                TrackSpec kicker = TrackSpec.Find("kicker");
                Spawn(kicker.Prefab, new Vector3(x + 10f, 1f, 4f));

                Sled s = Ride(p, new Vector3(x, 1.05f, 0.3f));
                Rigidbody rb = Launch(s, new Vector3(x, 1.05f, 0.3f), Quaternion.identity, new Vector3(0f, 0f, 8f));
                // Steps until the sled's z reaches the given value, giving up after 200 steps,
                // then returns its speed. Successive calls continue from where the previous one
                // stopped.
                float At(float z) { for (int i = 0; i < 200 && rb.position.z < z; i++) Engine.Step(); return rb.linearVelocity.magnitude; }
                float v0 = At(0.5f), v1 = At(4.5f), v2 = At(8.5f);
                // The sled must still exceed 3 m/s at the brake, and the speed lost over the first
                // straight must be under half the speed lost over the brake. For example, v0 = 8
                // and v1 = 7.8 require v2 < 7.4.
                Assert.True(v1 > 3f && v0 - v1 < 0.5f * (v1 - v2), $"{v0} -> {v1} on the straight, -> {v2} over the brake");

                // The same sled is relaunched in the kicker lane at 12 m/s.
                rb = Launch(s, new Vector3(x + 10f, 1.05f, 0.3f), Quaternion.identity, new Vector3(0f, 0f, 12f));
                // The lip height is taken as the start height 1 less the kicker's Drop. top tracks
                // the highest point reached, and beyond tracks the furthest z reached while above
                // the lip.
                float lip = 1f - kicker.Drop, top = 0f, beyond = 0f;
                for (int i = 0; i < 75; i++)
                {
                    Engine.Step();
                    top = Mathf.Max(top, rb.position.y);
                    if (rb.position.y > lip) beyond = Mathf.Max(beyond, rb.position.z);
                }
                // it rose above the lip and flew on past its end
                Assert.True(top > lip + 0.2f && beyond > 4f + kicker.Run + 1f, $"top {top}, lip {lip}, above it to z {beyond}");
            }
            finally { Clean(p); }
        }

        [Fact]
        public void RunOnASlopePressesTheGroundUnderItUnlessSwitchedOff()
        {
            Player p = Host.Start();
            float tan = Mathf.Tan(20f * Mathf.Deg2Rad);
            // Inside the strip from 600 to 700 m past X0, the ground falls at 20° toward +z from a
            // height of 50 at z = 0. Everywhere else it is flat at height 0.
            GameHost.Ground = (x, z) => x > X0 + 600f && x < X0 + 700f ? 50f - z * tan : 0f;
            try
            {
                TrackSpec spec = TrackSpec.Find("straight_20");
                // Reads the middle of the centre line in the piece's local coordinates, used to
                // find the ground point under the run.
                spec.PointAt(0.5f, out float mx, out float my, out float mz);
                foreach (bool dig in new[] { true, false })
                {
                    Cfg.RunDigsBed.Value = dig;
                    // Two runs are placed 40 m apart in the same sloped strip, one with digging on
                    // and one with it off.
                    float x = dig ? X0 + 620f : X0 + 660f;
                    // The piece is spawned at yaw 0, so the local midpoint only needs shifting.
                    // The aside point lies 5 m to +x, off the run.
                    Vector3 mid = new Vector3(x + mx, 0f, 10f + mz), aside = mid + Vector3.right * 5f;
                    float before = GameHost.Ground(mid.x, mid.z), beside = GameHost.Ground(aside.x, aside.z);
                    // floor on the ground, down the fall line
                    Spawn(spec.Prefab, new Vector3(x, 50f - 10f * tan, 10f));
                    Engine.Advance(0.5f);
                    float now = ZoneSystem.instance.GetGroundHeight(mid);
                    // With digging on, the ground under the middle must drop by more than 0.2 m;
                    // with it off, it must stay equal to three decimals. In both cases the ground
                    // 5 m aside must stay unchanged.
                    if (dig) Assert.True(now < before - 0.2f, $"ground under the run {before} -> {now}");
                    else Assert.Equal(before, now, 3);
                    Assert.Equal(beside, ZoneSystem.instance.GetGroundHeight(aside), 3);
                }
            }
            finally
            {
                // Restores the default setting and flat ground even when an assert failed.
                Cfg.RunDigsBed.Value = true;
                GameHost.Ground = (x, z) => 0f;
                Clean(p);
            }
        }

        [Fact]
        public void CurveWallIsFittedToTheRunsOuterSideAndKeepsAFlyingSledIn()
        {
            Player p = Host.Start();
            try
            {
                SledTrack run = Spawn("sledrun_curve_right_10", new Vector3(X0 + 300f, 1f, 0f)).GetComponent<SledTrack>();
                // Uses the middle sample of the curve; its fields supply the positions and
                // directions for the throw.
                SledTrack.Sample mid = run.Samples[run.Samples.Length / 2];
                // The outward direction is the negative of the sample's R, in world space. This is
                // the side the wall is later expected to take (side −1).
                Vector3 outward = run.transform.TransformDirection(-mid.R);
                Sled s = Ride(p, run.transform.TransformPoint(0f, 0.05f, 0.5f));
                // grounded on the run, then thrown high over its outer (left) edge, outward
                float Fly()
                {
                    // Each throw first lets the sled ride the run at 4 m/s for 0.2 s from the
                    // start.
                    Rigidbody rb = Launch(s, run.transform.TransformPoint(0f, 0.05f, 0.5f), Quaternion.identity, new Vector3(0f, 0f, 4f));
                    Engine.Advance(0.2f);
                    // The launch point lies 0.2 m inside the left half-width and 3.2 m along N
                    // from the middle sample.
                    Vector3 at = run.transform.TransformPoint(mid.P - mid.R * (mid.HalfLeft - 0.2f) + mid.N * 3.2f);
                    // The sled is thrown at 8 m/s outward plus 3 m/s along F.
                    Launch(s, at, run.transform.rotation * Quaternion.LookRotation(mid.F), outward * 8f + run.transform.TransformDirection(mid.F) * 3f);
                    Engine.Advance(1f);
                    // Returns how far outward of the middle sample the sled is after one second.
                    return Vector3.Dot(rb.position - run.transform.TransformPoint(mid.P), outward);
                }
                float bare = Fly();
                // Without a wall, the sled must land more than 1.2 m beyond the left half-width,
                // which proves the throw can escape.
                Assert.True(bare > mid.HalfLeft + 1.2f, $"a run without a wall let it out to {bare}");

                // The wall is aimed 1.5 m to the outer side of the middle. It must fit itself to
                // this run on side −1, at the run's own origin.
                CurveWall wall = Build(p, "sledrun_curve_wall", run.transform.TransformPoint(mid.P - mid.R * 1.5f), 0f).GetComponent<CurveWall>();
                Engine.Advance(0.1f);
                Assert.True(wall.Run == run && wall.Side == -1 && Vector3.Distance(wall.transform.position, run.transform.position) < 0.01f);
                // WallAt must be positive on side −1 at the middle and zero on side 1.
                Assert.True(run.WallAt(-1, 0.5f) > 0f && run.WallAt(1, 0.5f) == 0f);
                float walled = Fly();
                Assert.True(walled < mid.HalfLeft + 0.3f, $"the wall let it out to {walled}");
            }
            finally { Clean(p); }
        }

        [Fact]
        public void SledThroughAPortalComesOutOfTheWayOutWithRiderHeadingAndSpeed()
        {
            Player p = Host.Start();
            try
            {
                // The entrance and the exit share the text "t3 way". A third exit with other text
                // stands 30 m further on, and the sled must not come out there.
                SledPortal way = Spawn("sledrun_portal_in", new Vector3(X0 + 400f, 1f, 0f)).GetComponent<SledPortal>();
                SledPortal exit = Spawn("sledrun_portal_out", new Vector3(X0 + 450f, 1f, 100f), 90f).GetComponent<SledPortal>();
                Spawn("sledrun_portal_out", new Vector3(X0 + 480f, 1f, 100f)).GetComponent<SledPortal>().SetText("t3 elsewhere");
                way.SetText("t3 way");
                exit.SetText("t3 way");
                Sled s = Ride(p, new Vector3(X0 + 400f, 1.05f, 0.3f));
                // with a metal bar aboard it is refused
                Inventory cargo = s.GetComponentInChildren<Container>().GetInventory();
                // With one bronze bar in the sled's container, the portal must refuse the trip:
                // transit never starts and the noteleport message appears.
                cargo.AddItem("Bronze", 1, 1, 0, 0L, "");
                Launch(s, new Vector3(X0 + 400f, 1.05f, 0.3f), Quaternion.identity, new Vector3(0f, 0f, 7f));
                Engine.Advance(1f);
                Assert.False(s.InTransit);
                Assert.Contains(Localization.instance.Localize("$msg_noteleport"), p.m_messages);
                cargo.RemoveAll();
                Rigidbody rb = Launch(s, new Vector3(X0 + 400f, 1.05f, 0.3f), Quaternion.identity, new Vector3(0f, 0f, 7f));
                float speed = 0f;
                // The speed is read before each step, so when transit begins it holds the last
                // speed before entry.
                for (int i = 0; i < 150 && !s.InTransit; i++) { speed = rb.linearVelocity.magnitude; Engine.Step(); }
                Assert.True(s.InTransit);
                // Transit gets at most 300 steps to finish.
                for (int i = 0; i < 300 && s.InTransit; i++) Engine.Step();
                Assert.False(s.InTransit);
                Assert.True(Vector3.Distance(rb.position, exit.transform.position) < 2f, $"came out at {rb.position}");
                Assert.True(Vector3.Angle(rb.linearVelocity, exit.transform.forward) < 1f, $"heading {rb.linearVelocity}");
                // Precision 0 compares the speeds rounded to whole numbers.
                Assert.Equal(speed, rb.linearVelocity.magnitude, 0);
                Engine.Advance(0.2f);
                // The player must still ride the sled and be near it after the exit.
                Assert.True(s.IsLocalRider() && Vector3.Distance(p.transform.position, rb.position) < 2f);
            }
            finally { Clean(p); }
        }

        [Fact]
        public void PadsAndPropsActOnASledInTheirDirection()
        {
            Player p = Host.Start();
            // The biome over the test's x range is Mountain; it is restored in the finally block.
            GameHost.Biome = (x, z) => x > X0 && x < X0 + 900f ? Heightmap.Biome.Mountain : GameHost.DefaultBiome(x, z);
            try
            {
                Sled s = Ride(p, new Vector3(X0 + 500f, 0.05f, 0f));
                Rigidbody rb = null;
                // Starts 6 m short, so the first Lane call lands at 500, where the sled was
                // spawned.
                float lane = X0 + 494f;
                // one lane per piece, 6 m apart; it lies at z = 5 (or further), the sled comes along +z at 8 m/s, still for
                // a while before so that the last pad's push has run out; a solid prop is met: the velocity just after
                (float speed, float up, Vector3 v) Lane(string prefab, bool solid = false, float yaw = 0f, float z = 5f)
                {
                    // Each call takes the next lane, 6 m further along x.
                    float x = lane += 6f;
                    if (prefab != null) Spawn(prefab, new Vector3(x, 0f, z), yaw);
                    // The sled is held still at z = −3 for 1.5 s before each run.
                    Launch(s, new Vector3(x, 0.05f, -3f), Quaternion.identity, Vector3.zero);
                    Engine.Advance(1.5f);
                    // The run starts at z = 0, moving at 8 m/s toward the piece at z = 5.
                    rb = Launch(s, new Vector3(x, 0.05f, 0f), Quaternion.identity, new Vector3(0f, 0f, 8f));
                    float up = 0f;
                    // a solid prop is waited for up to a whole swing of the moving wall
                    for (int i = 0; i < (solid ? 300 : 60); i++)
                    {
                        Engine.Step();
                        up = Mathf.Max(up, rb.linearVelocity.y);
                        if (solid && Vector3.Angle(rb.linearVelocity, Vector3.forward) > 45f) break;
                    }
                    // Returns the final speed, the largest upward velocity seen, and the final
                    // velocity.
                    return (rb.linearVelocity.magnitude, up, rb.linearVelocity);
                }
                // A lane with no piece gives the baseline speed and upward velocity.
                var plain = Lane(null);
                // Pad prefabs are looked up by the Kind value as an index.
                var pad = new[] { Kind.Boost, Kind.StrongBoost, Kind.Slow, Kind.Slush, Kind.Jump, Kind.Bounce, Kind.BigBounce }
                    .ToDictionary(k => k, k => Lane(RaceProps.PadPrefabs[(int)k]));
                // faster (+1) or slower (-1) than without a pad or than the weaker one, or thrown up (+2) ...
                foreach (var (kind, effect, than) in new (Kind, int, float)[]
                {
                    (Kind.Boost, +1, plain.speed), (Kind.StrongBoost, +1, pad[Kind.Boost].speed), (Kind.Slow, -1, plain.speed), (Kind.Slush, -1, plain.speed),
                    (Kind.Jump, +2, plain.up), (Kind.Bounce, +2, pad[Kind.Jump].up), (Kind.BigBounce, +2, pad[Kind.Bounce].up),
                })
                {
                    float got = effect == 2 ? pad[kind].up : pad[kind].speed;
                    // Each pad must beat its reference by more than 1 m/s in its direction. For
                    // example, StrongBoost is compared with Boost rather than with the plain lane.
                    Assert.True(effect < 0 ? got < than - 1f : got > than + 1f, $"{kind}: {got} against {than}");
                }
                // ... a fall (as from 20 m) onto a landing pad is caught, the same fall beside it is not
                foreach (bool onPad in new[] { true, false })
                {
                    float x = lane += 6f;
                    if (onPad) Spawn(RaceProps.PadPrefabs[(int)Kind.Landing], new Vector3(x, 0f, 0f));
                    // The sled starts 2 m up, falling at 18 m/s.
                    Launch(s, new Vector3(x, 2f, 3f), Quaternion.identity, new Vector3(0f, -18f, 0f));
                    Engine.Advance(0.5f);
                    // The landing damage must be exactly zero when the sled falls on the pad, and
                    // nonzero beside it.
                    Assert.True(onPad == (s.LastLanding.SledDamage == 0f), $"landing on the pad {onPad}: damage {s.LastLanding.SledDamage}");
                }
                // ... a pole is brushed and costs speed; bumpers and the moving wall (travelling along the lane, clear of the start)
                // throw the sled back, the spinner back or aside as its arm meets it
                Assert.True(Lane(RaceProps.PolePrefab).speed < plain.speed - 0.5f);
                // The wall is turned 90° and placed at z = 10. All three are solid, so each run
                // stops once it is deflected.
                Vector3 bumper = Lane(RaceProps.BumperPrefab, true).v, wall = Lane(RaceProps.WallPrefab, true, 90f, 10f).v, spinner = Lane(RaceProps.SpinnerPrefab, true).v;
                // The bumper must throw the sled back faster than 4 m/s, and further back than the
                // wall does.
                Assert.True(bumper.z < -4f && wall.z < 0f && Vector3.Angle(spinner, Vector3.forward) > 45f && bumper.z < wall.z, $"{bumper} {wall} {spinner}");
                // Finds the last wall spawned by its name prefix.
                SledProp mover = _made.Last(g => g != null && g.name.StartsWith(RaceProps.WallPrefab)).GetComponent<SledProp>();
                // over a quarter of its swing it moves, whatever its phase
                float low = mover.MoverLocal.x, high = low;
                // The range of the mover's local x is tracked over 75 steps and must span more
                // than 0.5 m.
                for (int i = 0; i < 75; i++) { Engine.Step(); (low, high) = (Mathf.Min(low, mover.MoverLocal.x), Mathf.Max(high, mover.MoverLocal.x)); }
                Assert.True(high - low > 0.5f);
            }
            finally
            {
                GameHost.Biome = GameHost.DefaultBiome;
                Clean(p);
            }
        }

        // ---- the rules: TrackSpec's joints, centre line and end profiles; Lang's run names

        [Fact]
        public void EveryPieceThatTakesASingleRunJoinsTheEndOfAStraightAndOfACurveWithinACentimetre()
        {
            Player p = Host.Start();
            try
            {
                foreach (string baseId in new[] { "straight_10", "curve_left_10" })
                {
                    GameObject built = Spawn("sledrun_" + baseId, new Vector3(X0 + 800f, 20f, 0f), 30f);
                    Pose end = built.GetComponent<SledTrack>().End;
                    // Covers every piece that takes a single run, except entries.
                    foreach (TrackSpec next in TrackSpec.All.Where(t => t.In == Gauge.Single && t.Kind != TrackKind.Entry))
                    {
                        // a ghost a little off the end, turned away
                        ZNetView.m_forceDisableInit = true;
                        GameObject ghost = Object.Instantiate(ZNetScene.instance.GetPrefab(next.Prefab),
                            end.position + end.rotation * new Vector3(0.2f, 0.1f, 0.3f), end.rotation * Quaternion.Euler(0f, 40f, 0f));
                        ZNetView.m_forceDisableInit = false;
                        // Align must report a join and move the ghost's joint 0 onto the end,
                        // despite the offset of (0.2, 0.1, 0.3) m and the 40° turn.
                        bool joined = TrackPlacement.Align(ghost.transform);
                        Pose joint = ghost.GetComponent<SledTrack>().Joint(0);
                        // The ghost is destroyed at once and never recorded in _made.
                        Object.Destroy(ghost);
                        Assert.True(joined && Vector3.Distance(joint.position, end.position) < 0.01f && Quaternion.Angle(joint.rotation, end.rotation) < 0.5f,
                            $"{next.Id} after {baseId}: {joint.position - end.position}");
                    }
                    // The base piece is destroyed before the next base is spawned. It stays in
                    // _made, where Clean skips it.
                    ZNetScene.instance.Destroy(built);
                }
            }
            finally
            {
                ZNetView.m_forceDisableInit = false;
                Clean(p);
            }
        }

        [Fact]
        public void CentreLineFollowsHeadingAndSlopeAndEveryEndHasItsGaugesStandardProfile()
        {
            // Turns PointAt's three outputs into a vector.
            static Vector3 At(TrackSpec t, float u) { t.PointAt(u, out float x, out float y, out float z); return new Vector3(x, y, z); }
            // a gauge's standard section is its level straight's; a single floor is as wide as one of three
            // lanes 4 m apart, less half a divider's top (0.13) and a bank 0.75 high folded over 72°
            var standard = new Dictionary<Gauge, TrackProfile>
            {
                [Gauge.Single] = TrackSpec.Find("straight_0").ProfileAt(0.5f),
                [Gauge.Wide] = TrackSpec.Find("wide_straight_0").ProfileAt(0.5f),
                [Gauge.Triple] = TrackSpec.Find("triple_straight_0").ProfileAt(0.5f),
            };
            // Worked example: half of the 4 m lane spacing is 2, less 0.13 for the divider, less
            // the bank's width from BankWidth(0.75, 72).
            Assert.Equal(2f - 0.13f - TrackSpec.BankWidth(0.75f, 72f), standard[Gauge.Single].FloorHalf, 4);
            // A wide floor's half-width is 4 m more than a single one's.
            Assert.Equal(standard[Gauge.Single].FloorHalf + 4f, standard[Gauge.Wide].FloorHalf, 4);
            // (an apron's width shows only as far as the bank has given way to it)
            static float[] F(TrackProfile p) => new[] { p.FloorHalf, p.Left, p.Right, p.TopLeft, p.TopRight, p.ApronLeft, p.ApronRight, p.ApronWidth * p.ApronLeft, p.ApronWidth * p.ApronRight, p.Divider, p.Lift };
            foreach (TrackSpec t in TrackSpec.All)
            {
                // Every centre line starts at the piece's origin.
                Assert.True(At(t, 0f).magnitude < 1e-5f, t.Id);
                foreach (float u in new[] { 0.1f, 0.5f, 0.9f })
                {
                    // the line's direction is the heading and slope there, and it is Run long
                    Vector3 d = (At(t, u + 0.01f) - At(t, u - 0.01f)) / 0.02f;
                    float h = t.HeadingAt(u) * Mathf.Deg2Rad, a = t.SlopeAt(u) * Mathf.Deg2Rad;
                    // The unit direction comes from heading h (0 points along +z) and slope a
                    // (positive points down), scaled by Run. For example, h = 0 and a = 0 give (0,
                    // 0, Run).
                    Vector3 want = new Vector3(Mathf.Sin(h) * Mathf.Cos(a), -Mathf.Sin(a), Mathf.Cos(h) * Mathf.Cos(a)) * t.Run;
                    // The tolerance is 1% of Run.
                    Assert.True((d - want).magnitude < 0.01f * t.Run, $"{t.Id} at {u}: {d} against {want}");
                }
                // The profile at each end must match its gauge's standard in all eleven values of
                // F, within 1e-4. Ends of gauge None are skipped.
                if (t.In != Gauge.None) Assert.True(F(standard[t.In]).Zip(F(t.ProfileAt(0f))).All(v => Mathf.Abs(v.First - v.Second) < 1e-4f), t.Id + " start");
                if (t.Out != Gauge.None) Assert.True(F(standard[t.Out]).Zip(F(t.ProfileAt(1f))).All(v => Mathf.Abs(v.First - v.Second) < 1e-4f), t.Id + " end");
            }
        }

        [Fact]
        public void EveryRunSpecIsNamedInEnglishAndGermanByItsShape()
        {
            Host.Start();
            // Reads the German translations from Jotunn's localization manager.
            var de = LocalizationManager.Instance.GetLocalization().GetTranslations("German");
            // Localizes a prefab name's token in the current language, which the asserts expect to
            // be English.
            string En(string prefab) => Localization.instance.Localize("$" + prefab);
            foreach (TrackSpec t in TrackSpec.All)
            {
                Assert.StartsWith("Sled run: ", En(t.Prefab));
                Assert.StartsWith("Schlittenbahn: ", de[t.Prefab]);
            }
            // No two specs may share a name, in either language.
            Assert.Equal(TrackSpec.All.Length, TrackSpec.All.Select(t => En(t.Prefab)).Distinct().Count());
            Assert.Equal(TrackSpec.All.Length, TrackSpec.All.Select(t => de[t.Prefab]).Distinct().Count());
            // crest_a_b steeper, dip_a_b flatter, up_* uphill, curve_<side>_<turn>_<slope|upN>; broad ones say their gauge first
            foreach (var (id, en, ge) in new[]
            {
                ("crest_10_20", "steeper, 10° to 20°", "steiler werdend, 10° auf 20°"),
                ("dip_30_20", "flatter, 30° to 20°", "flacher werdend, 30° auf 20°"),
                ("up_10_20", "uphill, steeper, 10° to 20°", "bergauf, steiler werdend, 10° auf 20°"),
                ("up_20_10", "uphill, flattening, 20° to 10°", "bergauf, flacher werdend, 20° auf 10°"),
                ("curve_left", "left curve 45°, level", "Linkskurve 45°, eben"),
                ("curve_right_22_20", "right curve 22.5°, 20° down", "Rechtskurve 22,5°, 20° Gefälle"),
                ("curve_left_67_up10", "left curve 67.5°, 10° up", "Linkskurve 67,5°, 10° Steigung"),
                ("wide_crest_0_10", "wide, steeper, 0° to 10°", "breit, steiler werdend, 0° auf 10°"),
                ("triple_curve_right_22_10", "three lanes, right curve 22.5°, 10° down", "Dreifachbahn, Rechtskurve 22,5°, 10° Gefälle"),
            })
            {
                // Each sample id must produce exactly the expected English and German names.
                Assert.Equal("Sled run: " + en, En("sledrun_" + id));
                Assert.Equal("Schlittenbahn: " + ge, de["sledrun_" + id]);
            }
        }
    }
}
