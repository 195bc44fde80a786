/*
 * Tests sled use inside the one shared game world that Host.Start boots: tow rope, cargo, bob
 * paint, runner sound and snow effects, seat/rope/skill traffic between peers, and the network
 * clock. Each test places its sled in its own stretch of x, drives the local player through
 * simulated input (Face, Use, ZInput, Engine.Advance), then in finally removes what it made and
 * puts back any setting it changed, because later tests see the same world. Other peers are played
 * from this process: FromPeer delivers their routed RPCs, AskAsPeer also routes the replies back
 * here, and OtherPlayer makes a Player whose ZDO belongs to a borrowed session id.
 */
using System;
using System.Linq;
using HarmonyLib;
using Sledding.Gameplay;
using Sledding.Track;
using UnityEngine;
using Xunit;

namespace Sledding.Tests
{
    /// <summary>Tow rope, cargo, paint, effects and sound, multiplayer (jobs 5, 6, 7, 17, 18) and Net's clock; region x 2000..2900.</summary>
    public class SledUseTests
    {
        /// <summary>
        /// Puts the player 3 m off in both x and z, so they stand beside the spawn point rather
        /// than on it, then spawns the prefab and returns its Sled component.
        /// </summary>
        static Sled Place(string prefab, Vector3 at)
        {
            Player.m_localPlayer.TeleportTo(at + new Vector3(3f, 0f, 3f), Quaternion.identity, false);
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
            // Half a second of simulation lets the new sled drop onto the ground and settle before
            // a test reads its position or uses it.
            Engine.Advance(0.5f);
            return go.GetComponent<Sled>();
        }

        /// <summary>Stands the player at <paramref name="stand"/> looking at <paramref name="at"/> and lets the camera follow.</summary>
        static void Face(Player p, Vector3 stand, Vector3 at)
        {
            p.transform.position = stand;
            // The direction is taken from the head point, not the feet, so the player's look ray
            // passes through the target and it becomes the hover object.
            p.SetLookDir(at - p.GetHeadPoint());
            Engine.Advance(0.1f);
        }

        /// <summary>Presses the use key (with the AltPlace modifier when <paramref name="alt"/>) for one frame.</summary>
        static void Use(bool alt = false)
        {
            // The AltPlace modifier is held only through the single step in which Use is pressed.
            // The tests use this Alt+Use press to take or let go of the tow rope; a plain Use sits
            // down or stands up.
            if (alt) ZInput.Hold("AltPlace", true);
            ZInput.Press("Use");
            Engine.Step();
            if (alt) ZInput.Hold("AltPlace", false);
            // The extra tenth of a second lets the effects of the press (seating, a joint, ZDO
            // writes) show up before the caller asserts.
            Engine.Advance(0.1f);
        }

        /// <summary>
        /// Message assertions compare against localized text, because that is what ends up in the
        /// player's m_messages.
        /// </summary>
        static string Text(string key) => Localization.instance.Localize(key);

        /// <summary>Delivers a sled RPC from another peer (its answers go to that peer, not here).</summary>
        static void FromPeer(long peer, Sled s, string method, params object[] args) =>
            ZRoutedRpc.instance.HandleRoutedRPC(peer, s.GetComponent<ZNetView>().GetZDO().m_uid, method, args);

        /// <summary>As FromPeer, but the answer to that peer arrives here: this process plays that peer, the local player its player.</summary>
        static void AskAsPeer(long peer, Sled s, string method)
        {
            // While m_id is set to the peer, routed replies addressed to that peer count as local.
            // The peer id is also the RPC's only argument, and finally restores the id even if the
            // handler throws.
            long id = ZRoutedRpc.instance.m_id;
            ZRoutedRpc.instance.m_id = peer;
            try { FromPeer(peer, s, method, peer); }
            finally { ZRoutedRpc.instance.m_id = id; }
        }

        /// <summary>Another peer's player (its ZDO made under that peer's session id).</summary>
        static Player OtherPlayer(long peer, Vector3 at)
        {
            // s_sessionID is a private static on ZDOMan, so it is read and written through
            // reflection. Any ZDO created while it holds the peer id is made under that peer, and
            // finally sets it back.
            var session = AccessTools.Field(typeof(ZDOMan), "s_sessionID");
            object mine = session.GetValue(null);
            session.SetValue(null, peer);
            try { return UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), at, Quaternion.identity).GetComponent<Player>(); }
            finally { session.SetValue(null, mine); }
        }

        /// <summary>
        /// The null test uses Unity's equality, so an already destroyed object is skipped as well
        /// as a real null.
        /// </summary>
        static void Remove(Component c) { if (c != null) ZNetScene.instance.Destroy(c.gameObject); }

        [Fact]
        public void TowRopeIsTakenPullsTheSledWithItsRiderSlipsBeyondItsLengthAndIsLetGo()
        {
            Player p = Host.Start();
            Sled s = Place("sled_wood", new Vector3(2100f, 0.3f, 0f));
            Player rider = null;
            try
            {
                // the player sits down, stands up and takes the rope from where they stand
                Face(p, new Vector3(2100f, 0f, 2.2f), s.transform.position);
                // A plain Use while facing the sled seats the player; Jump followed by half a
                // second stands them up again.
                Use();
                Assert.True(p.IsAttached());
                ZInput.Press("Jump");
                Engine.Advance(0.5f);
                Assert.False(p.IsAttached());
                Face(p, p.transform.position, s.transform.position);
                Use(alt: true);
                // The sled records the puller as Sled.Uid of the player, and the same value is
                // compared again after the rope is taken a second time.
                Assert.Equal(Sled.Uid(p), s.Puller);
                // another player sits on it (its seat request reaches the owner, its client attaches it)
                rider = OtherPlayer(2, s.m_seats[0].position);
                // The seat request names seat 0 and peer 2. Only the owner's records change here,
                // so the rider's attachment is then done by hand, as that peer's own client would
                // do it.
                FromPeer(2, s, "SL_Seat", 0, 2L);
                rider.AttachStart(s.m_seats[0], s.gameObject, false, false, false, Sled.SeatAnimation, Vector3.zero);
                Assert.Equal(2L, s.SeatUser(0));
                // Pulling is modelled as a ConfigurableJoint from the sled to the player's body,
                // with its linear limit equal to the sled spec's rope length.
                var joint = s.GetComponent<ConfigurableJoint>();
                Assert.NotNull(joint);
                Assert.Same(p.m_body, joint.connectedBody);
                Assert.Equal(s.Spec.Rope, joint.linearLimit.limit);
                Assert.True(s.GetComponent<LineRenderer>().enabled, "the rope is drawn");

                // walk away for 3 s: the sled and its rider follow, the rope not much longer than its length
                p.SetLookDir(Vector3.forward);
                ZInput.Hold("Forward", true);
                Engine.Advance(3f);
                ZInput.Hold("Forward", false);
                // After the 3 s walk, 1.5 s more with no input lets the sled and rider come to
                // rest before distances are measured.
                Engine.Advance(1.5f);
                // The sled started at z 0, so anything past z 8 means it was dragged, not merely
                // nudged.
                Assert.True(s.transform.position.z > 8f, "pulled to z " + s.transform.position.z);
                // The 1.5 m allowance over the rope length covers the stretch the joint allows
                // while the sled is being towed.
                Assert.True(Vector3.Distance(p.transform.position, s.m_tow.position) < s.Spec.Rope + 1.5f);
                Assert.True(Vector3.Distance(rider.transform.position, s.m_seats[0].position) < 0.1f);
                Assert.Equal(2L, s.SeatUser(0));

                // the rider gets off (else letting go hands the sled to the driver's peer); let go: the rope is dropped
                FromPeer(2, s, "SL_Leave", 0, 2L);
                rider.AttachStop();
                Assert.Equal(0L, s.SeatUser(0));
                // The point is in the sled's own space, a little up and behind its centre. The
                // player stands 1.5 m to the sled's right and looks at that point before letting
                // go.
                Vector3 back = s.transform.TransformPoint(0f, 0.25f, -0.3f);
                Face(p, back + s.transform.right * 1.5f, back);
                Use(alt: true);
                Assert.Equal(0L, s.Puller);
                Assert.Null(s.GetComponent<ConfigurableJoint>());
                Assert.False(s.GetComponent<LineRenderer>().enabled);

                // take it again and jump more than 3 m beyond its length: it slips
                Use(alt: true);
                Assert.Equal(Sled.Uid(p), s.Puller);
                // Old messages are cleared so the Contains check below can only pass on a message
                // raised by the slip.
                p.m_messages.Clear();
                // Teleporting to 4 m past the rope length from the tow point puts the player more
                // than 3 m beyond it. One 0.1 s step is then enough for the rope to be dropped.
                p.TeleportTo(s.m_tow.position + Vector3.forward * (s.Spec.Rope + 4f), Quaternion.identity, false);
                Engine.Advance(0.1f);
                Assert.Equal(0L, s.Puller);
                Assert.Null(s.GetComponent<ConfigurableJoint>());
                Assert.Contains(Text("$sled_msg_rope_slipped"), p.m_messages);
            }
            finally { Remove(rider); Remove(s); }
        }

        [Fact]
        public void CargoHasTheConfiguredSizeAndIsClosedHiddenAndKeptWhileTheSledIsInUse()
        {
            Player p = Host.Start();
            Sled s = null;
            try
            {
                // The cargo size is set before the sled is placed, and the assertion reads it from
                // the new sled's container (3 wide, 2 high).
                Cfg.Cargo[0].Value = "3x2";
                s = Place("sled_wood", new Vector3(2200f, 0.3f, 0f));
                Container cargo = s.GetComponentInChildren<Container>();
                Piece piece = s.GetComponent<Piece>();
                Assert.Equal((3, 2), (cargo.GetInventory().GetWidth(), cargo.GetInventory().GetHeight()));

                // riding: the cargo's hover text is hidden and the sled cannot be removed
                Face(p, new Vector3(2201.5f, 0f, 0f), s.transform.position);
                // With no rider, the cargo shows hover text and the hammer may remove the sled;
                // both flip while the local player rides and flip back after they get up.
                Assert.NotEqual("", cargo.GetHoverText());
                Assert.True(piece.CanBeRemoved());
                Use();
                Assert.True(s.IsLocalRider());
                Assert.Equal("", cargo.GetHoverText());
                Assert.False(piece.CanBeRemoved());
                Use();
                Assert.False(s.IsLocalRider());
                Assert.NotEqual("", cargo.GetHoverText());
                Assert.True(piece.CanBeRemoved());

                // pulled by the local player: another peer can neither open, stack into nor empty it
                Face(p, new Vector3(2200f, 0f, 2.2f), s.transform.position);
                Use(alt: true);
                Assert.True(s.IsPulled);
                Assert.False(piece.CanBeRemoved());
                // The cargo starts with 5 wood and the player with 3. That gives totals that can
                // be checked after a refused or granted take-all.
                cargo.GetInventory().AddItem("Wood", 5, 1, 0, 0L, "", false);
                p.GetInventory().AddItem("Wood", 3, 1, 0, 0L, "", false);
                p.m_messages.Clear();
                // Each request comes as peer 2, and its refusal is routed back to that peer, which
                // is this process. That is why exactly three in-use messages reach the local
                // player, while the cargo stays closed and both stacks stay unchanged.
                AskAsPeer(2, s, "RPC_RequestOpen");
                AskAsPeer(2, s, "RPC_RequestStack");
                AskAsPeer(2, s, "RPC_RequestTakeAll");
                Assert.False(cargo.IsInUse());
                Assert.Equal(5, cargo.GetInventory().CountItems("$item_wood"));
                Assert.Equal(3, p.GetInventory().CountItems("$item_wood"));
                Assert.Equal(3, p.m_messages.Count(m => m == Text("$msg_inuse")));

                // let go: the same requests are granted
                Use(alt: true);
                Assert.False(s.IsPulled);
                // Once the rope is let go, take-all is granted and its items go to the local
                // player, who stands in for peer 2: 3 + 5 = 8 wood.
                AskAsPeer(2, s, "RPC_RequestTakeAll");
                Assert.Equal(0, cargo.GetInventory().CountItems("$item_wood"));
                Assert.Equal(8, p.GetInventory().CountItems("$item_wood"));
                AskAsPeer(2, s, "RPC_RequestOpen");
                // A granted open leaves the container in use; Close releases it before the hammer
                // step.
                Assert.True(cargo.IsInUse());
                cargo.Close();

                // taken apart with the hammer while loaded: its cargo stays in a crate where it stood
                cargo.GetInventory().AddItem("Wood", 4, 1, 0, 0L, "", false);
                Vector3 spot = s.transform.position;
                GameHost.EquipHammer();
                Face(p, spot + new Vector3(2f, 0f, 0f), spot + Vector3.up * 0.3f);
                // Removing with the hammer destroys the loaded sled. Exactly one CargoCrate must
                // then exist within 1 m of where the sled stood, holding the 4 wood.
                ZInput.Press("Remove");
                Engine.Advance(0.2f);
                Assert.True(s == null);
                Container crate = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Single(c => c.name.StartsWith("CargoCrate"));
                Assert.True(Vector3.Distance(crate.transform.position, spot) < 1f && crate.GetInventory().CountItems("$item_wood") == 4);
                Remove(crate);
            }
            finally
            {
                // Removing up to 99 wood empties whatever this test gave the player. The cargo
                // setting goes back to its default, so later placements get the normal size.
                p.GetInventory().RemoveItem("$item_wood", 99);
                if (p.GetRightItem() != null) p.UnequipItem(p.GetRightItem());
                Cfg.Cargo[0].Value = (string)Cfg.Cargo[0].DefaultValue;
                Remove(s);
            }
        }

        [Fact]
        public void LookingAtTheBobAndPressingNCyclesItsColourKeptInItsZdo()
        {
            Player p = Host.Start();
            Sled s = Place("sled_bob", new Vector3(2300f, 0.3f, 0f));
            try
            {
                ZDO zdo = s.GetComponent<ZNetView>().GetZDO();
                Renderer paint = s.GetComponentsInChildren<Renderer>(true).First(r => r.gameObject.name.EndsWith("_BobPaint"));
                Face(p, new Vector3(2301.8f, 0f, 0f), s.transform.position);
                Assert.Same(s.gameObject, p.GetHoverObject());
                // The paint starts at Paints[0]. Each press of N steps the colour index, and the
                // modulo makes the last press wrap back to 0; with four paints the index goes 1,
                // 2, 3, 0.
                Assert.Equal(Sled.Paints[0].Item1, paint.material.color);
                for (int i = 1; i <= Sled.Paints.Length; i++)
                {
                    UnityEngine.Input.Press(KeyCode.N);
                    Engine.Advance(0.1f);
                    int want = i % Sled.Paints.Length;
                    Assert.Equal(want, zdo.GetInt("sl_color"));
                    Assert.Equal(Sled.Paints[want].Item1, paint.material.color);
                }
                // not looked at: N does nothing
                p.SetLookDir(Vector3.right);
                Engine.Advance(0.1f);
                UnityEngine.Input.Press(KeyCode.N);
                Engine.Advance(0.1f);
                // The loop ended at index 0, so a press that was wrongly handled would leave 1
                // here.
                Assert.Equal(0, zdo.GetInt("sl_color"));
            }
            finally { Remove(s); }
        }

        [Fact]
        public void RunnersHissOnSnowAndScrapeElsewhereWithSpeedAtTheVolumeAndEffectsComeFromOtherPlayers()
        {
            Player p = Host.Start();
            // snow for x 2500..2600 up to z 20, grass beyond
            GameHost.Biome = (x, z) => x >= 2500f && x < 2600f && z < 20f ? Heightmap.Biome.Mountain : GameHost.DefaultBiome(x, z);
            Sled s = Place("sled_wood", new Vector3(2550f, 0.3f, 0f));
            AudioSource[] src = s.GetComponents<AudioSource>();
            AudioSource hiss = src.First(a => a.clip.name == "sled_hiss"), scrape = src.First(a => a.clip.name == "sled_scrape");
            ParticleSystem[] spray = s.GetComponentsInChildren<ParticleSystem>().Where(x => x.name == "snow_spray").ToArray();
            ParticleSystem puff = s.GetComponentsInChildren<ParticleSystem>().Single(x => x.name == "snow_puff");
            // These are the expected volumes. At a speed of 4 m/s and volume 1, hiss is (4 − 0.4)
            // / 12 × 0.85 ≈ 0.255. At the same speed and volume 0.5, scrape is (4 − 0.3) / 6 × 0.7
            // × 0.5 ≈ 0.216.
            float Hiss(float v) => Mathf.Clamp01((s.Speed - 0.4f) / 12f) * 0.85f * v;
            float Scrape(float v) => Mathf.Clamp01((s.Speed - 0.3f) / 6f) * 0.7f * v;
            try
            {
                Engine.Advance(0.5f);
                // A sled at rest plays neither loop.
                Assert.False(hiss.isPlaying || scrape.isPlaying);
                // both play through the game's effects mixer group
                var sfx = ZNetScene.instance.GetPrefab("sfx_snow_hit_transient").GetComponent<AudioSource>().outputAudioMixerGroup;
                Assert.True(sfx != null && hiss.outputAudioMixerGroup == sfx && scrape.outputAudioMixerGroup == sfx);

                // a thump sent by another player is heard and puffs snow here
                Vector3 at = s.transform.position + Vector3.right;
                int before = puff.particleCount;
                // The effect RPC is sent as peer 2 at a point 1 m to the sled's side. It must add
                // 36 particles to the puff and spawn the snow-hit sound exactly at that point.
                FromPeer(2, s, "SL_Fx", 0, at, 0.5f);
                Assert.Equal(before + 36, puff.particleCount);
                Assert.Contains(UnityEngine.Object.FindObjectsByType<ZSFX>(FindObjectsSortMode.None), z => z.name.StartsWith("sfx_snow_hit_transient") && z.transform.position == at);

                // pulled over snow at walking pace
                Face(p, new Vector3(2550f, 0f, 2.2f), s.transform.position);
                Use(alt: true);
                p.SetLookDir(Vector3.forward);
                ZInput.Hold("Forward", true);
                Engine.Advance(2f);
                Assert.True(s.Speed > 3f && s.Ground == Core.Surface.Snow);
                Assert.True(hiss.isPlaying);
                Assert.Equal(Hiss(1f), hiss.volume, 0.03f);
                Assert.Equal(0f, scrape.volume, 0.001f);
                // The spray rate follows (speed − 2.5) × 7, so 4 m/s gives 10.5. The 1.5 tolerance
                // absorbs the change in speed between frames.
                Assert.All(spray, x => Assert.Equal((s.Speed - 2.5f) * 7f, x.emission.rateOverTime.constant, 1.5f));

                // Lowering the volume setting is expected to rescale the hiss within 0.6 s,
                // without any change in speed.
                Cfg.Volume.Value = 0.5f;
                Engine.Advance(0.6f);
                Assert.Equal(Hiss(0.5f), hiss.volume, 0.03f);

                // onto grass: scrape instead of hiss, no spray
                Engine.Advance(3f);
                Assert.True(s.Speed > 3f && s.Ground == Core.Surface.Grass);
                Assert.Equal(Scrape(0.5f), scrape.volume, 0.03f);
                Assert.Equal(0f, hiss.volume, 0.001f);
                Assert.False(hiss.isPlaying);
                Assert.All(spray, x => Assert.Equal(0f, x.emission.rateOverTime.constant));

                // stopped: silent
                ZInput.Hold("Forward", false);
                Engine.Advance(1f);
                Face(p, p.transform.position, s.transform.position);
                Use(alt: true);
                Assert.False(s.IsPulled);
                // Two seconds after the rope is let go, the sled has stopped and both loops are
                // silent.
                Engine.Advance(2f);
                Assert.False(hiss.isPlaying || scrape.isPlaying);
            }
            finally
            {
                ZInput.Hold("Forward", false);
                Cfg.Volume.Value = 1f;
                GameHost.Biome = GameHost.DefaultBiome;
                Remove(s);
            }
        }

        [Fact]
        public void SeatsRopeSkillEjectAndUnseatTravelOverRpcsTheSimulatorOwnsTheSledAndTheCameraStaysSteady()
        {
            Player p = Host.Start();
            Sled s = Place("sled_great", new Vector3(2400f, 0.3f, 0f));
            ZNetView nv = s.GetComponent<ZNetView>();
            Player other = null;
            Transform head = p.transform.Find("Head");
            try
            {
                // seated: the camera follows the head for a second, then holds it
                Face(p, new Vector3(2401.5f, 0f, 0f), s.transform.position);
                Use();
                Assert.True(s.IsLocalRider());
                Engine.Advance(1.2f);
                Vector3 cam = Camera.main.transform.position;
                // The camera is expected at the head point lifted 0.3 m, moved back along the look
                // direction by the camera distance.
                Vector3 held = p.GetHeadPoint() + Vector3.up * 0.3f - p.GetLookDir() * GameCamera.instance.m_distance;
                Assert.True(Vector3.Distance(held, cam) < 0.01f, "camera not at the head held");
                // The head is raised 0.2 m for one frame and the camera must not follow.
                // Afterwards the offset is undone so later steps see the normal head.
                head.localPosition += Vector3.up * 0.2f;
                Engine.Advance(0.1f);
                Assert.True(Vector3.Distance(cam, Camera.main.transform.position) < 0.01f, "camera moved with the head");
                head.localPosition -= Vector3.up * 0.2f;

                // routed RPCs registered at ZNet.Awake: unseat and eject reach only the player named
                long me = Sled.Uid(p);
                Vector3 back;
                // The unseat RPC carries the uid of the player it is aimed at. Uid 99 leaves the
                // local rider seated; their own uid detaches them and frees seat 0.
                ZRoutedRpc.instance.HandleRoutedRPC(2, ZDOID.None, Sled.UnseatRpc, 99L);
                Assert.True(p.IsAttached());
                ZRoutedRpc.instance.HandleRoutedRPC(2, ZDOID.None, Sled.UnseatRpc, me);
                Assert.False(p.IsAttached());
                Assert.Equal(0L, s.SeatUser(0));

                Face(p, new Vector3(2401.5f, 0f, 0f), s.transform.position);
                Use();
                Assert.True(s.IsLocalRider());
                float health = p.GetHealth();
                p.m_messages.Clear();
                // The eject RPC carries the target uid, a launch velocity and damage. The player
                // must leave the seat with exactly that velocity, lose 10 health, get the thrown
                // message and be protected for a while; their health is put back afterwards.
                ZRoutedRpc.instance.HandleRoutedRPC(2, ZDOID.None, Sled.EjectRpc, me, new Vector3(0f, 4f, 2f), 10f);
                Assert.False(p.IsAttached());
                Assert.Equal(new Vector3(0f, 4f, 2f), p.m_body.linearVelocity);
                Assert.Equal(health - 10f, p.GetHealth(), 0.01f);
                Assert.Contains(Text("$sled_msg_thrown"), p.m_messages);
                Assert.True(Sled.ProtectedUntil > Time.time);
                p.SetHealth(health);
                Engine.Advance(1f);

                // the local player pulls; another player takes the front seat over RPC: the puller still owns the sled
                Face(p, s.m_tow.position + Vector3.forward * 1.5f, s.transform.position);
                Use(alt: true);
                Assert.Equal(me, s.Puller);
                other = OtherPlayer(2, s.m_seats[0].position);
                FromPeer(2, s, "SL_Seat", 0, 2L);
                Assert.Equal(2L, s.SeatUser(0));
                // Peer 2 in the front seat does not take ownership while the local player holds
                // the rope.
                Assert.True(nv.IsOwner());

                // the driver's skill: stored from the pilot only
                FromPeer(2, s, "SL_Skill", 0.4f);
                FromPeer(3, s, "SL_Skill", 0.9f);
                Assert.Equal(0.4f, nv.GetZDO().GetFloat("sl_skill"));
                Assert.Equal(2L, nv.GetZDO().GetLong("sl_skill_user"));
                Assert.Equal(0.4f, s.CurrentSkill());

                // the rider cannot take a rope that is held; once it is let go, the driver owns (simulates) the sled
                FromPeer(2, s, "SL_Rope", 2L, true);
                Assert.Equal(me, s.Puller);
                back = s.transform.TransformPoint(0f, 0.3f, -1f);
                Face(p, back + s.transform.right * 1.5f, back);
                Use(alt: true);
                Assert.Equal(0L, s.Puller);
                // After the rope is let go, ownership of the sled's ZDO passes to peer 2, the
                // seated driver, and this process is no longer owner.
                Assert.Equal(2L, nv.GetZDO().GetOwner());
                Assert.False(nv.IsOwner());
            }
            finally
            {
                Remove(other);
                Remove(s);
            }
        }

        [Fact]
        public void NetClockFollowsTheServerSlowlyJumpsWhenASecondOffAndReadsOncePerFrame()
        {
            Host.Start();
            // m_start is a private ZNet field, so it is changed through reflection. Server(shift)
            // moves it by shift seconds from its original value. Offset measures how far NetClock
            // is from local time, and the assertions expect it to move by the same shift.
            var start = AccessTools.Field(typeof(ZNet), "m_start");
            DateTime origin = (DateTime)start.GetValue(ZNet.instance);
            void Server(double shift) => start.SetValue(ZNet.instance, origin.AddSeconds(shift));
            double Offset() => NetClock.Seconds - Time.timeAsDouble;
            try
            {
                // Two steps with no change must give the same offset, so any later movement comes
                // from the shifts alone.
                Engine.Step();
                double b = Offset();
                Engine.Step();
                Assert.Equal(b, Offset(), 4);

                // half a second off: moves by the offset times dt / 2 per frame
                Server(0.5);
                Engine.Step();
                // A gap under a second is closed gradually. Each frame closes the gap by a
                // fraction equal to clamp01(dt × 0.5); with dt 0.02 that fraction is 0.01, so a
                // 0.5 s gap moves the offset by 0.005.
                Assert.Equal(b + 0.5 * Mathf.Clamp01(Time.deltaTime * 0.5f), Offset(), 4);
                // more than a second off either way: jumps
                Server(5.0);
                Engine.Step();
                // A 5 s gap is over the one-second limit, so the clock jumps straight to the
                // server's time.
                Assert.Equal(b + 5.0, Offset(), 4);
                // within a frame every read gives the same time
                Server(9.0);
                // Without a step, the changed server time is not yet seen: the value is read once
                // per frame and cached.
                Assert.Equal(b + 5.0, Offset(), 4);
                Server(-2.0);
                Engine.Step();
                Assert.Equal(b - 2.0, Offset(), 4);

                // without a ZNet: local time
                ZNet net = ZNet.instance;
                // With ZNet.instance null, NetClock gives local time. The instance is put back in
                // finally so the other tests keep their network.
                ZNet.instance = null;
                try { Assert.Equal(Time.timeAsDouble, NetClock.Seconds); }
                finally { ZNet.instance = net; }
            }
            finally
            {
                // The server start goes back to its original value, and one step plus one read let
                // the clock take it up before the next test runs.
                Server(0.0);
                Engine.Step();
                _ = NetClock.Seconds;
            }
        }
    }
}
