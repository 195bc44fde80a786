// Jobs 2 (sleds in the hammer), 3 (ride), 4 (landings and crashes), 8 (skill) and the rules they rest on
// (SledMath, SledSkill, SledSpec.ParseCargo). Region x 1000..1900: grass, a 20° snowy
// slope (falling towards +z) from x 1400 on.
using System;
using System.Linq;
using Jotunn.Managers;
using Sledding.Core;
using Sledding.Gameplay;
using UnityEngine;
using Xunit;

namespace Sledding.Tests
{
    /// <summary>
    /// Tests sled placement in the hammer, riding, landings and crashes, and skill growth in a
    /// simulated game host. The pure rules behind them (SledMath, SledSkill, SledSpec.ParseCargo)
    /// are checked with direct calls. Each scene test calls Start, which installs the ground and
    /// biome functions, before Place, because Place reads GameHost.Ground. Tests that change Cfg
    /// values or skill levels save them first and put them back in a finally block, together with
    /// Done, so later tests see the defaults and a free, healthy player. Drop, Sit and Hold drive
    /// the simulation through Engine steps and ZInput, the same path a real player's input takes.
    /// </summary>
    public class SledTests
    {
        /// <summary>
        /// FlatX lies on grass, below the slope band that starts at x 1400, while SlopeX lies
        /// inside the band.
        /// </summary>
        const float FlatX = 1100f, SlopeX = 1500f;
        /// <summary>
        /// Gives the slope's fall per metre of +z, about 0.364, so the ground at z 10 on the slope
        /// sits about 3.64 m lower.
        /// </summary>
        static readonly float Tan20 = Mathf.Tan(20f * Mathf.Deg2Rad);

        static Player Start()
        {
            Player p = Host.Start();
            // Height is -Tan20·z inside x 1400..1900 and 0 elsewhere, so the slope falls towards
            // +z and meets the grass at z 0.
            GameHost.Ground = (x, z) => x >= 1400f && x < 1900f ? -Tan20 * z : 0f;
            // Marks the slope band as Mountain and leaves every other spot to the default biome;
            // the ride test expects this band to read as Surface.Snow.
            GameHost.Biome = (x, z) => x >= 1400f && x < 1900f ? Heightmap.Biome.Mountain : GameHost.DefaultBiome(x, z);
            // Leaves any place mode left by an earlier test by unequipping the right-hand item.
            if (p.InPlaceMode()) p.UnequipItem(p.GetRightItem());
            // Detaches the player from any seat a previous test left them in, so Sit starts from a
            // standing player.
            if (p.IsAttached()) { p.StopDoodadControl(); p.AttachStop(); }
            // Starts from full stamina, so the kick-off test can measure exactly what pushing
            // costs.
            p.AddStamina(p.GetMaxStamina());
            return p;
        }

        /// <summary>The player builds a sled facing +z at (x, z) and stands beside it.</summary>
        static Sled Place(Player p, string id, float x, float z)
        {
            // The player stands 1.5 m to +x at that spot's own ground height, so on the slope they
            // stand on the surface and not inside it.
            p.transform.position = new Vector3(x + 1.5f, GameHost.Ground(x + 1.5f, z), z);
            Piece piece = ZNetScene.instance.GetPrefab("sled_" + id).GetComponent<Piece>();
            // Identity rotation makes the sled face +z, down the slope. The 0.1 m lift keeps it
            // clear of the ground, and the assert fails the test at once if placement is refused.
            Assert.True(p.PlacePiece(piece, new Vector3(x, GameHost.Ground(x, z) + 0.1f, z), Quaternion.identity, false));
            // Lets the newly placed sled settle before the caller uses it.
            Engine.Advance(0.3f);
            return p.m_lastPlaced.GetComponent<Sled>();
        }

        /// <summary>The player looks at the sled and presses Use.</summary>
        static void Sit(Player p, Sled s, Action justBefore = null)
        {
            // Aims from the eye at a point 0.2 m above the sled's origin.
            p.SetLookDir(s.transform.position + Vector3.up * 0.2f - p.GetEyePoint());
            // One step lets the game take up the new aim before the hook runs and Use is pressed.
            Engine.Step();
            // Runs after aiming and before Use, so a test can change seat state that the sled
            // reads when it is used.
            justBefore?.Invoke();
            ZInput.Press("Use");
            Engine.Advance(0.1f);
        }

        /// <summary>
        /// Holds the key for the given time, then releases it. To press two keys together, callers
        /// hold the outer key with ZInput.Hold themselves.
        /// </summary>
        static void Hold(string key, float seconds)
        {
            ZInput.Hold(key, true);
            Engine.Advance(seconds);
            ZInput.Hold(key, false);
        }

        /// <summary>
        /// Formats a piece's cost as "name:amount" pairs joined by commas, for example
        /// "Wood:3,Resin:1". The config value uses ';' between pairs, so the two are compared only
        /// after the recipe is applied.
        /// </summary>
        static string Cost(Piece p) => string.Join(",", p.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));

        /// <summary>
        /// Health in points: the health percentage times m_health, so 0.75 with m_health 200 gives
        /// 150.
        /// </summary>
        static float Health(Sled s) => s.GetComponent<WearNTear>().GetHealthPercentage() * s.GetComponent<WearNTear>().m_health;

        /// <summary>Lifts the sled (and its rider) <paramref name="h"/> m over the ground and lets it fall until it lands or breaks; returns where it was and how fast it fell just before.</summary>
        static (Vector3 at, float down) Drop(Sled s, float h)
        {
            // The lift and the zeroed velocity on the next line are set on the Rigidbody directly,
            // so the fall starts from rest at exactly h over the old position.
            Rigidbody rb = s.GetComponent<Rigidbody>();
            (rb.position, rb.linearVelocity) = (rb.position + Vector3.up * h, Vector3.zero);
            (Vector3, float) last = default;
            // Steps until LastLanding.Height differs from its value before the lift (a new landing
            // has been judged), the sled is destroyed (a Unity null), or it falls below -5 m.
            // 'last' is taken before each step, so it holds the position and downward speed one
            // step before the loop ends.
            for (float was = s.LastLanding.Height; s != null && s.LastLanding.Height == was && rb.position.y > -5f; Engine.Step())
                last = (rb.position, -rb.linearVelocity.y);
            // Returns default, a zero position and zero speed, if the loop body never ran.
            return last;
        }

        /// <summary>
        /// Tears a scene down: detaches the rider, removes the given sleds, moves the player to the
        /// origin and refills health and stamina.
        /// </summary>
        static void Done(Player p, params Sled[] sleds)
        {
            if (p.IsAttached()) { p.StopDoodadControl(); p.AttachStop(); }
            // Null entries are skipped, so callers may pass sleds that broke or were never placed.
            foreach (Sled s in sleds) if (s != null) ZNetScene.instance.Destroy(s.gameObject);
            p.transform.position = Vector3.zero;
            p.SetHealth(p.GetMaxHealth());
            p.AddStamina(p.GetMaxStamina());
            // Advances once so the destroys and the reset take effect before the next scene.
            Engine.Advance(0.1f);
        }

        // ---- job 2

        [Fact]
        public void HammerSledTabHasTheFiveSledsWithTheirSettingsAndFollowsChanges()
        {
            // Only prefabs and config are checked here, so the ground and biome set by Start are
            // not needed.
            Host.Start();
            // Asks for the category by name and asserts that the hammer lists the returned value.
            Piece.PieceCategory tab = PieceManager.Instance.AddPieceCategory(Pieces.SledCategory);
            Assert.Contains(tab, GameHost.HammerTable.m_categories);
            // Index i pairs SledSpec.All with Cfg.Recipe and Cfg.Station, so those arrays must
            // stay in the same order.
            for (int i = 0; i < SledSpec.All.Length; i++)
            {
                SledSpec spec = SledSpec.All[i];
                GameObject prefab = GameHost.HammerTable.m_pieces.Single(g => g.name == spec.Prefab);
                Piece piece = prefab.GetComponent<Piece>();
                Assert.Equal(tab, piece.m_category);
                Assert.Equal(spec.Id, prefab.GetComponent<Sled>().m_specId);
                Assert.Equal(spec.Seats, prefab.GetComponent<Sled>().m_seats.Length);
                // Sleds must not carry the Vagon cart component.
                Assert.Null(prefab.GetComponent<Vagon>());
                Assert.NotNull(piece.m_icon);
                // The live cost must equal the configured recipe once it is formatted by Cost.
                Assert.Equal(Cfg.Recipe[i].Value, Cost(piece));
                Assert.Equal(ZNetScene.instance.GetPrefab(Cfg.Station[i].Value).GetComponent<CraftingStation>(), piece.m_craftingStation);
                Container c = prefab.GetComponentInChildren<Container>(true);
                // The cargo container, found even when it is inactive, has the spec's width by
                // height.
                Assert.Equal($"{spec.CargoWidth}x{spec.CargoHeight}", $"{c.m_width}x{c.m_height}");
            }

            // the bronze sled's settings changed while the game runs
            string recipe1 = Cfg.Recipe[1].Value, station1 = Cfg.Station[1].Value, cargo1 = Cfg.Cargo[1].Value;
            GameObject bronze = ZNetScene.instance.GetPrefab("sled_bronze");
            Piece bp = bronze.GetComponent<Piece>();
            // The finally block restores the bronze settings even when an assert fails, so other
            // tests see the defaults.
            try
            {
                // Setting Value alone must update the already registered prefab while the game
                // runs.
                Cfg.Recipe[1].Value = "Wood:3;Resin:1";
                // An empty station must leave the piece with no crafting station.
                Cfg.Station[1].Value = "";
                Cfg.Cargo[1].Value = "5x3";
                Assert.Equal("Wood:3,Resin:1", Cost(bp));
                Assert.Null(bp.m_craftingStation);
                Container c = bronze.GetComponentInChildren<Container>(true);
                Assert.Equal((5, 3), (c.m_width, c.m_height));
            }
            finally
            {
                Cfg.Recipe[1].Value = recipe1;
                Cfg.Station[1].Value = station1;
                Cfg.Cargo[1].Value = cargo1;
            }
            // After the restore the station is forge again, which shows that changes flow back as
            // well as forward.
            Assert.Equal("forge", bp.m_craftingStation.name);
        }

        // ---- job 3

        [Fact]
        public void RiderSitsKicksOffSteersBrakesAndSlidesByTheGround()
        {
            Player p = Start();
            Sled grass = null, snow = null, great = null;
            // Kept so the finally block can undo the MaxSpeed change made for the slope.
            float maxSpeed = Cfg.MaxSpeed.Value;
            try
            {
                // level grass: sit down, kick off (stamina), coast, brake, steer
                grass = Place(p, "wood", FlatX, 0f);
                Sit(p, grass);
                Assert.True(p.IsAttached());
                Assert.Equal(0, grass.SeatOf(p));
                // The sled's Ground must match what BiomeSurface reports at its position.
                Assert.Equal(Sled.BiomeSurface(grass.transform.position), grass.Ground);
                Assert.Equal(Surface.Grass, grass.Ground);
                float stamina = p.GetStamina();
                // Holding Forward for 1.5 s kicks off. The check below needs over 2.5 m/s and more
                // than 1.5 m of travel towards +z.
                Hold("Forward", 1.5f);
                float kicked = grass.Speed;
                Assert.True(kicked > 2.5f && grass.transform.position.z > 1.5f, $"kicked off to {kicked} m/s");
                // Pushing costs about PushStamina per second, so 1.5 s may cost between 80% and
                // 105% of 1.5 × PushStamina.
                Assert.InRange(stamina - p.GetStamina(), Cfg.PushStamina.Value * 1.5f * 0.8f, Cfg.PushStamina.Value * 1.5f * 1.05f);
                Engine.Advance(0.3f);
                // Coasting deceleration over 0.3 s, so slowing from 3.0 to 2.7 m/s gives 1 m/s².
                float coast = (kicked - grass.Speed) / 0.3f, before = grass.Speed;
                Assert.True(coast > 0.5f, "slows down on level grass");
                Hold("Backward", 0.1f);
                float brake = (before - grass.Speed) / 0.1f;
                // Braking must slow the sled at least 1.5 times as fast as coasting.
                Assert.True(brake > coast * 1.5f, $"braking {brake} vs coasting {coast} m/s²");
                Hold("Forward", 1f);
                // Forward stays held across the whole 0.8 s of Right, then both are released.
                ZInput.Hold("Forward", true);
                Hold("Right", 0.8f);
                ZInput.Hold("Forward", false);
                // forward.x above 0.3 means the sled has turned about 17.5° or more towards +x.
                Assert.True(grass.transform.forward.x > 0.3f, "steers right: " + grass.transform.forward);
                Done(p, grass);
                grass = null;

                // a 20° snowy slope: speeds up, held to MaxSpeed
                Cfg.MaxSpeed.Value = 8f;
                // On the slope the sled faces +z, straight downhill.
                snow = Place(p, "wood", SlopeX, 0f);
                Engine.Advance(0.5f);
                // Left alone for 0.5 s, a parked sled on the 20° snow must stay below 0.5 m/s.
                Assert.True(snow.Speed < 0.5f, "a parked sled holds on 20°");
                Sit(p, snow);
                Assert.Equal(Surface.Snow, snow.Ground);
                Engine.Advance(1f);
                float v1 = snow.Speed;
                Engine.Advance(1f);
                Assert.True(snow.Speed > v1 + 1f, $"speeds up downhill: {v1} -> {snow.Speed}");
                Engine.Advance(4f);
                // After 6 s on the slope the speed must sit within 0.5 of the 8 m/s cap set above.
                Assert.InRange(snow.Speed, Cfg.MaxSpeed.Value - 0.5f, Cfg.MaxSpeed.Value + 0.5f);
                Done(p, snow);
                snow = null;

                // too heavy a load refuses the seat
                grass = Place(p, "wood", FlatX, 20f);
                // The starting count lets the test remove only the stones it adds next.
                int stones = p.GetInventory().CountItems("$item_stone");
                while (!p.IsEncumbered()) p.GetInventory().AddItem("Stone", 50, 1, 0, 0L, "");
                Sit(p, grass);
                // The added stones are removed before the asserts so the extra weight does not
                // carry into later scenes.
                p.GetInventory().RemoveItem("$item_stone", p.GetInventory().CountItems("$item_stone") - stones);
                Assert.False(p.IsAttached());
                // SeatOf returns -1 when the player holds no seat.
                Assert.Equal(-1, grass.SeatOf(p));

                // someone sits in front: the wood sled is full, the great sled seats a second rider behind
                int front = "sl_seat0".GetStableHashCode();
                // Writes a non-zero value under that key just before Use, so the front seat reads
                // as taken and the wood sled must refuse the rider.
                Sit(p, grass, () => grass.GetComponent<ZNetView>().GetZDO().Set(front, 4711L));
                Assert.False(p.IsAttached());
                great = Place(p, "great", FlatX, 40f);
                Sit(p, great, () => great.GetComponent<ZNetView>().GetZDO().Set(front, 4711L));
                Assert.True(p.IsAttached());
                // With the front seat taken, the great sled puts the rider on m_seats[1], the seat
                // behind.
                Assert.Equal(great.m_seats[1], p.GetAttachPoint());
            }
            finally
            {
                Cfg.MaxSpeed.Value = maxSpeed;
                // Done skips nulls, so sleds already torn down or never placed are fine here.
                Done(p, grass, snow, great);
            }
        }

        // ---- job 4

        [Fact]
        public void FallsAreJudgedRidersSurviveCrashesThrowRidersAndABrokenSledDropsCargoAndHalfItsCost()
        {
            Player p = Start();
            // These are only read; they feed the expected damage formula below.
            float safe = Cfg.SafeDrop.Value, breaks = Cfg.BreakDrop.Value;
            Sled s = null;
            Skills.Skill skill = p.GetSkills().GetSkill(SleddingSkill.Type);
            float level = skill.m_level;
            // With level 0 the skill does not widen the safe or break heights, so the config
            // values apply as they stand.
            skill.m_level = 0f;
            try
            {
                // dropped with its rider from 4 and 10.5 m: the speed into the ground counts as a drop of v² / 2g
                // (this mod's g): below safe 6 nothing, between safe and break 15 damage; it rests on the ground after
                s = Place(p, "wood", FlatX, -2f);
                // Three dandelions in the cargo, checked later to end up in the crate and not
                // loose on the ground.
                s.GetComponentInChildren<Container>().GetInventory().AddItem("Dandelion", 3, 1, 0, 0L, "");
                Sit(p, s);
                foreach (float h in new[] { 4f, 10.5f })
                {
                    // At 4 m, below the safe height, there is no damage; 10.5 m falls between the
                    // safe and break heights.
                    float down = Drop(s, h).down;
                    Landing l = s.LastLanding;
                    // The judged height must lie within -0.5 to +0.1 m of v²/2g, worked out from
                    // the downward speed one step before the landing.
                    Assert.InRange(l.Height, SledMath.DropHeight(down) - 0.5f, SledMath.DropHeight(down) + 0.1f);
                    Assert.Equal(h > safe, l.SledDamage > 0f);
                    // The damage fraction is 0.8·(height−safe)/(break−safe); with safe 6, break 15
                    // and height 10.5 this gives 0.8·4.5/9 = 0.4.
                    Assert.Equal(0.8f * Mathf.Max(0f, l.Height - safe) / (breaks - safe), l.SledDamage, 3);
                    // The 4 m drop does no damage, so the 10.5 m drop starts from full health and
                    // the remaining health is a single loss.
                    Assert.Equal(s.Spec.Health * (1f - l.SledDamage), Health(s), 1);
                    Engine.Advance(0.5f);
                    // After half a second the sled rests on the flat ground at y 0, within 0.1 m.
                    Assert.InRange(s.transform.position.y, -0.1f, 0.1f);
                    Assert.True(p.IsAttached());
                }

                // from 23 m it breaks; its weak rider is hurt, not killed
                p.SetHealth(20f);
                Vector3 at = Drop(s, 23f).at;
                Assert.True(s == null, "the sled breaks");
                Assert.False(p.IsAttached());
                Assert.False(p.IsDead());
                // The rider is left with exactly one point, the floor that SpareLife keeps.
                Assert.Equal(1f, p.GetHealth(), 2);
                // Only drops within 5 m of the last position before the break count, which keeps
                // out items from elsewhere.
                ItemDrop[] drops = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                    .Where(d => Vector3.Distance(d.transform.position, at) < 5f).ToArray();
                // Adds up stack sizes of drops whose names start with the item name.
                int Count(string item) => drops.Where(d => d.name.StartsWith(item)).Sum(d => d.m_itemData.m_stack);
                // Exactly one crate must exist after the break.
                Container crate = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Single(c => c.name.StartsWith("CargoCrate"));
                // All three dandelions end up in the crate and none lie loose.
                Assert.Equal((3, 0), (crate.GetInventory().CountItems("$item_dandelion"), Count("Dandelion")));
                ZNetScene.instance.Destroy(crate.gameObject);
                // Each cost item drops back at half its amount with integer division, so 5 wood
                // returns 2.
                foreach (Piece.Requirement r in ZNetScene.instance.GetPrefab("sled_wood").GetComponent<Piece>().m_resources)
                    Assert.Equal(r.m_amount / 2, Count(r.m_resItem.name));
                // Removes the drops so they cannot be counted in later scenes.
                foreach (ItemDrop d in drops) ZNetScene.instance.Destroy(d.gameObject);
                Done(p);

                // running into a wall at 15 m/s throws the rider off, hurting both by the speed into it
                s = Place(p, "wood", FlatX, 60f);
                Sit(p, s);
                // The wall is on the static_solid layer so the sled collides with it.
                var wall = new GameObject("wall") { layer = LayerMask.NameToLayer("static_solid") };
                // Stands 4 m ahead of the sled and 1 m up, in the sled's own frame, so it sits in
                // the sled's path.
                wall.transform.position = s.transform.TransformPoint(new Vector3(0f, 1f, 4f));
                wall.AddComponent<BoxCollider>().size = new Vector3(4f, 2f, 1f);
                // Sets the speed directly and skips the kick-off.
                s.GetComponent<Rigidbody>().linearVelocity = s.transform.forward * 15f;
                Engine.Advance(0.5f);
                UnityEngine.Object.Destroy(wall);
                Assert.False(p.IsAttached());
                // Works the impact speed back from the rider's loss: the rider loses 5 health per
                // m/s above 11, so losing 15 points means 14 m/s.
                float into = 11f + (p.GetMaxHealth() - p.GetHealth()) / 5f;
                // Between 13 and 15 m/s, allowing for speed lost before the wall is reached.
                Assert.InRange(into, 13f, 15f);
                // The sled loses (speed − 6)/24 of its health; at 14 m/s that is a third.
                Assert.Equal(s.Spec.Health * (1f - (into - 6f) / 24f), Health(s), 1);
            }
            finally
            {
                skill.m_level = level;
                Done(p, s);
            }
        }

        // ---- job 8

        [Fact]
        public void RidingAndJumpsRaiseTheSkillAndTheSkillWidensTheSafeDrop()
        {
            Player p = Start();
            Skills.Skill skill = p.GetSkills().GetSkill(SleddingSkill.Type);
            (float level, float acc) = (skill.m_level, skill.m_accumulator);
            float rate = Cfg.SkillGain.Value;
            bool bonuses = Cfg.SkillBonuses.Value;
            Sled s = null;
            try
            {
                // a clean jump (thrown up at 8 m/s, ~0.8 s in the air) gains 2 points times SkillGainRate
                skill.m_level = skill.m_accumulator = 0f;
                // With a rate of 0.25, a clean jump's 2 points should add 0.5 to the accumulator.
                Cfg.SkillGain.Value = 0.25f;
                s = Place(p, "wood", FlatX, -2f);
                Sit(p, s);
                // Throwing the sled up at 8 m/s gives roughly 0.8 s in the air.
                s.GetComponent<Rigidbody>().linearVelocity = Vector3.up * 8f;
                Engine.Advance(1.5f);
                // The landing must be between 1 m and the safe height, so it counts as a clean
                // jump and not as damage.
                Assert.InRange(s.LastLanding.Height, 1f, Cfg.SafeDrop.Value);
                Assert.Equal(0f, skill.m_level);
                // The jump adds 2 × 0.25 to the accumulator and leaves the level at 0.
                Assert.Equal(2f * 0.25f, skill.m_accumulator, 1);
                Done(p, s);

                // a run down the snowy slope gains by speed
                Cfg.SkillGain.Value = 1f;
                // Clears the jump's gain so that only the ride's gain is measured.
                skill.m_accumulator = 0f;
                s = Place(p, "wood", SlopeX, 30f);
                Sit(p, s);
                Engine.Advance(6f);
                // Passes if the ride raised the level or left more than 0.2 in the accumulator.
                Assert.True(skill.m_level > 0f || skill.m_accumulator > 0.2f, $"level {skill.m_level} + {skill.m_accumulator}");
                Done(p, s);

                // at level 100 a drop of 8.5 m (over SafeDropHeight 6) is safe with SkillBonuses, damaging without
                skill.m_level = 100f;
                foreach (bool on in new[] { true, false })
                {
                    Cfg.SkillBonuses.Value = on;
                    s = Place(p, "wood", FlatX, -2f);
                    Sit(p, s);
                    Drop(s, 8.5f);
                    // The judged height must exceed the plain safe height by over 1 m and stay
                    // within the widened safe height, 1.5 times safe at factor 1 (6 to 9).
                    Assert.InRange(s.LastLanding.Height, Cfg.SafeDrop.Value + 1f, SledSkill.SafeDrop(Cfg.SafeDrop.Value, 1f));
                    // With bonuses on, an 8.5 m landing does no damage; with them off, the plain
                    // safe height of 6 applies and it does.
                    Assert.Equal(on, s.LastLanding.SledDamage == 0f);
                    Assert.Equal(on, Health(s) == s.Spec.Health);
                    Done(p, s);
                }
                s = null;
            }
            finally
            {
                (skill.m_level, skill.m_accumulator) = (level, acc);
                Cfg.SkillGain.Value = rate;
                Cfg.SkillBonuses.Value = bonuses;
                Done(p, s);
            }
        }

        // ---- rules

        [Fact]
        public void SledMathJudgesLandingsAndShapesTheRide()
        {
            // Judge: the speed into the ground as a fall height (h = v² / 2g), then the three bands
            Assert.Equal(2.5f, SledMath.DropHeight(10f), 4);
            // ImpactSpeed is the inverse of DropHeight: a 7 m height turns into a speed and back
            // into 7 m.
            Assert.Equal(7f, SledMath.DropHeight(SledMath.ImpactSpeed(7f)), 3);
            // A negative speed into the ground gives an empty landing with every field zero.
            Landing none = SledMath.Judge(-5f, 2f, 6f);
            Assert.Equal((0f, 0f, false, 0f), (none.Height, none.SledDamage, none.Breaks, none.RiderDamage));
            // Landing exactly at the safe height does no damage.
            Landing atSafe = SledMath.Judge(SledMath.ImpactSpeed(2f), 2f, 6f);
            Assert.Equal(0f, atSafe.SledDamage);
            // With safe 2 and break 6, a 4 m landing gives 0.8·2/4 = 0.4 and does not hurt the
            // rider.
            Landing mid = SledMath.Judge(SledMath.ImpactSpeed(4f), 2f, 6f);
            Assert.Equal(0.4f, mid.SledDamage, 3);
            Assert.False(mid.Breaks);
            Assert.Equal(0f, mid.RiderDamage);
            // At the break height the sled breaks, takes damage 1 and deals the rider 25.
            Landing atBreak = SledMath.Judge(SledMath.ImpactSpeed(6f), 2f, 6f);
            Assert.True(atBreak.Breaks);
            Assert.Equal(1f, atBreak.SledDamage);
            Assert.Equal(25f, atBreak.RiderDamage, 2);
            // Rider damage caps at 100, reached by 18 m and kept at 60 m.
            Assert.Equal(100f, SledMath.Judge(SledMath.ImpactSpeed(18f), 2f, 6f).RiderDamage, 2);
            Assert.Equal(100f, SledMath.Judge(SledMath.ImpactSpeed(60f), 2f, 6f).RiderDamage, 2);
            // a break height at or below the safe one is taken as half a metre above it
            Assert.Equal(0.8f * 0.2f / 0.5f, SledMath.Judge(SledMath.ImpactSpeed(5.2f), 5f, 3f).SledDamage, 3);
            // With safe and break both 5 the break is taken as 5.5, so a 5.6 m landing breaks the
            // sled.
            Assert.True(SledMath.Judge(SledMath.ImpactSpeed(5.6f), 5f, 5f).Breaks);

            // damage always leaves one point of health
            Assert.Equal(29f, SledMath.SpareLife(50f, 30f));
            // SpareLife caps the damage (first argument) at current health (second argument) minus
            // one, never below zero: damage 50 on health 30 gives 29, damage 10 on health 30 stays
            // 10, and health 0.5 takes nothing.
            Assert.Equal(10f, SledMath.SpareLife(10f, 30f));
            Assert.Equal(0f, SledMath.SpareLife(10f, 0.5f));

            // every ground: a sled rests up to its hold angle; beyond it slides up to where the slope's pull meets drag
            foreach (Surface g in Enum.GetValues<Surface>())
            {
                // Each surface has its own friction coefficient f, and every surface is checked
                // the same way.
                float f = SledMath.Friction(g);
                float hold = SledMath.HoldAngle(f);
                // The hold angle is the one whose tangent is f × StaticFactor.
                Assert.Equal(Math.Tan(hold * Math.PI / 180.0), f * SledMath.StaticFactor, 3);
                // Half a degree below the sliding angle atan(f), a sled has no terminal speed.
                Assert.Equal(0f, SledMath.TerminalSpeed((float)(Math.Atan(f) * 180.0 / Math.PI) - 0.5f, f));
                float slope = hold + 10f, vt = SledMath.TerminalSpeed(slope, f);
                Assert.True(vt > 0f);
                // At terminal speed the slope's pull and the drag balance to zero, and at half
                // that speed the sled still gains speed.
                Assert.Equal(0f, SledMath.SlopeAccel(slope, f, vt), 2);
                Assert.True(SledMath.SlopeAccel(slope, f, vt * 0.5f) > 0f);
                // RunnerFriction with argument 0.6 is expected to be f × 0.6 on snowy ground and f
                // × 0.8 elsewhere.
                Assert.Equal(f * (SledMath.IsSnowy(g) ? 0.6f : 0.8f), SledMath.RunnerFriction(g, 0.6f), 4);
                // Side grip per surface: 0.25 on Ice, 0.55 on Snow and Run, ParkedFriction
                // otherwise, each scaled by the second argument.
                float side = g == Surface.Ice ? 0.25f : g == Surface.Snow || g == Surface.Run ? 0.55f : SledMath.ParkedFriction;
                Assert.Equal(side * 1.2f, SledMath.SideGrip(g, 1.2f), 4);
            }

            // turning: 1.1 at rest, 1.6 at 6-8 m/s, 0.65 from 26 m/s, either way
            Assert.Equal(1.1f * 2f, SledMath.TurnRate(0f, 2f), 4);
            // A negative speed turns at the same rate as a positive one.
            Assert.Equal(1.6f, SledMath.TurnRate(-7f, 1f), 4);
            Assert.Equal(0.65f, SledMath.TurnRate(30f, 1f), 4);
            // kicking: full up to 1.5 below the push speed, none from it on
            Assert.Equal(4f, SledMath.PushAccel(1f));
            // Full 4 up to 1.5 below the push speed, falling to 0 at it; 3.75 is halfway through
            // that range, so it gives 2.
            Assert.Equal(2f, SledMath.PushAccel(3.75f), 4);
            // With push speed 6.5 and speed 9, already past it, the push gives nothing.
            Assert.Equal(0f, SledMath.PushAccel(9f, 4.5f, 6.5f));
        }

        [Fact]
        public void SledSkillScalesByTheLevelFactorClampedAndGainsBySpeed()
        {
            // The factor k is clamped to 0..1, so -1 acts as 0 and 3 acts as 1.
            foreach ((float f, float k) in new[] { (-1f, 0f), (0f, 0f), (0.5f, 0.5f), (1f, 1f), (3f, 1f) })
            {
                Assert.Equal(1f + 0.25f * k, SledSkill.Grip(f), 4);
                Assert.Equal(1f + 0.15f * k, SledSkill.Turn(f), 4);
                Assert.Equal(1f - 0.08f * k, SledSkill.Drag(f), 4);
                Assert.Equal(1f - 0.3f * k, SledSkill.Wear(f), 4);
                Assert.Equal(6f * (1f + 0.5f * k), SledSkill.SafeDrop(6f, f), 4);
                // The break height grows by a third at full factor: 15 becomes 20.
                Assert.Equal(15f * (1f + k / 3f), SledSkill.BreakDrop(15f, 6f, f), 4);
            }
            // the break height stays at least half a metre above the widened safe height
            Assert.Equal(6.5f, SledSkill.BreakDrop(4.5f, 4f, 1f), 4);
            // At factor 0 a break height of 3, below safe 4, is raised to 4.5.
            Assert.Equal(4.5f, SledSkill.BreakDrop(3f, 4f, 0f), 4);

            // Riding gains nothing at 5 m/s, 1 at 11 m/s, and caps at 2.5 from 20 m/s on.
            Assert.Equal(0f, SledSkill.RideGain(5f));
            Assert.Equal(1f, SledSkill.RideGain(11f), 4);
            Assert.Equal(2.5f, SledSkill.RideGain(20f), 4);
            Assert.Equal(2.5f, SledSkill.RideGain(80f), 4);
            Assert.Equal(0f, SledSkill.PullGain(-2f));
            // Pulling gains 0.4 at 10, and a negative input gains nothing.
            Assert.Equal(0.4f, SledSkill.PullGain(10f), 4);

            // The first level needs 1 point and level 3 to 4 needs 4.5.
            Assert.Equal(1f, SledSkill.NextLevel(0), 4);
            Assert.Equal(4.5f, SledSkill.NextLevel(3), 4);
            Assert.Equal(0f, SledSkill.PointsTo(0));
            // PointsTo(n) is the sum of NextLevel for every level below n.
            Assert.Equal(SledSkill.NextLevel(0) + SledSkill.NextLevel(1) + SledSkill.NextLevel(2), SledSkill.PointsTo(3), 3);
            // Points stop growing after level 100.
            Assert.Equal(SledSkill.PointsTo(100), SledSkill.PointsTo(250));
        }

        /// <summary>
        /// Unparsable or null text takes the defaults. Results are held to at most 8x4 and at least
        /// 1x1, so "0x-2" becomes 1x1 rather than the 3x3 defaults.
        /// </summary>
        [Theory]
        [InlineData("4x2", 1, 1, 4, 2)]
        [InlineData(" 3 X 1 ", 1, 1, 3, 1)]
        [InlineData(null, 4, 2, 4, 2)]
        [InlineData("big", 3, 1, 3, 1)]
        [InlineData("9x5", 1, 1, 8, 4)]
        [InlineData("0x-2", 3, 3, 1, 1)]
        public void ParseCargoReadsWidthByHeightElseTheDefaultsHeldTo8By4(string text, int dw, int dh, int w, int h)
        {
            SledSpec.ParseCargo(text, dw, dh, out int pw, out int ph);
            Assert.Equal((w, h), (pw, ph));
        }
    }
}
