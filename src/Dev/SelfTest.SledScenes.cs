/*
 * Builds and exercises the sled prefabs in a live world: a static pass checks each SledSpec's
 * registered prefab, then scene coroutines spawn sleds, seat or tow the player, and record results
 * through Check and _report. Shared helpers spawn sleds owned by the current player, seat and
 * unseat the player with fixed waits, destroy sleds through their network view, and sample terrain
 * height to find flat spots and slopes. Each scene travels, clears the area, spawns, acts, then
 * stands the player up and destroys its sleds before finishing. GrassHill and Pull change shared
 * state, Sled.TestMove and the PlayerController's enabled flag, and set it back at the end.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Sledding.Core;
using Sledding.Gameplay;
using UnityEngine;

namespace Sledding.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        // ---- build, icons, layers ----
        private System.Collections.IEnumerator BuildChecks()
        {
            // The null-conditional chain gives null when the Hammer prefab or its ItemDrop is
            // missing, so the table check below then fails for every sled instead of throwing.
            var hammerPieces = ObjectDB.instance.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
            // The same index i reads SledSpec.All, Cfg.Recipe and Cfg.Station, so the two config
            // arrays must follow the spec order and be at least as long.
            for (int i = 0; i < SledSpec.All.Length; ++i)
            {
                SledSpec s = SledSpec.All[i];
                GameObject prefab = ZNetScene.instance.GetPrefab(s.Prefab);
                Check(prefab != null, "build: prefab " + s.Prefab + " registered");
                // A missing prefab records one failed check and skips the rest, so no later check
                // dereferences a null prefab.
                if (prefab == null) continue;

                Piece piece = prefab.GetComponent<Piece>();
                // Passing true also finds a Container on an inactive child object.
                Container cargo = prefab.GetComponentInChildren<Container>(true);
                Sled sled = prefab.GetComponent<Sled>();

                Check(hammerPieces != null && hammerPieces.m_pieces.Contains(prefab), "build: " + s.Prefab + " in the hammer's table");
                // Builds a comparable recipe string: resources Wood x10 then Stone x2 give
                // "Wood:10,Stone:2", compared verbatim with the config value, so names, amounts
                // and order must all match; a prefab without a Piece yields "-".
                string recipe = piece != null ? string.Join(",", piece.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount)) : "-";
                Check(piece != null && piece.m_resources.Length > 0 && recipe == Cfg.Recipe[i].Value, "build: " + s.Prefab + " recipe " + recipe);
                // A piece with no crafting station compares as an empty name.
                string table = piece?.m_craftingStation != null ? piece.m_craftingStation.name : "";
                Check(table == Cfg.Station[i].Value, "build: " + s.Prefab + " station '" + table + "'");
                Check(cargo != null && cargo.m_width == s.CargoWidth && cargo.m_height == s.CargoHeight, "build: " + s.Prefab + " cargo " + cargo?.m_width + "x" + cargo?.m_height);
                Check(sled != null && sled.m_seats.Length == s.Seats && sled.m_tow != null, "build: " + s.Prefab + " seats " + sled?.m_seats.Length + ", tow " + (sled?.m_tow != null));
                Check(piece != null && piece.m_icon != null, "build: " + s.Prefab + " icon " + (piece?.m_icon != null ? piece.m_icon.texture.width.ToString() : "none"));
                // Passes only when the prefab has no Vagon and exactly one Rigidbody anywhere in
                // its hierarchy, inactive children included.
                Check(prefab.GetComponent<Vagon>() == null && prefab.GetComponentsInChildren<Rigidbody>(true).Length == 1,
                    "build: " + s.Prefab + " no cart left (bodies " + prefab.GetComponentsInChildren<Rigidbody>(true).Length + ")");
                // Renderer and collider counts and the WearNTear health are only reported, never
                // checked.
                _report.Add("build: " + s.Prefab + " renderers " + prefab.GetComponentsInChildren<MeshRenderer>(true).Length
                    + " colliders " + prefab.GetComponentsInChildren<Collider>(true).Length
                    + " hp " + prefab.GetComponent<WearNTear>()?.m_health);
            }
            // GetIgnoreLayerCollision is true when the pair is ignored, so the negation reports
            // whether the layers collide; these values are reported, not checked.
            _report.Add("layers: vehicle-character collide " + (!Physics.GetIgnoreLayerCollision(LayerMask.NameToLayer("vehicle"), LayerMask.NameToLayer("character")))
                + ", vehicle-terrain " + (!Physics.GetIgnoreLayerCollision(LayerMask.NameToLayer("vehicle"), LayerMask.NameToLayer("terrain")))
                + ", item-terrain " + (!Physics.GetIgnoreLayerCollision(LayerMask.NameToLayer("item"), LayerMask.NameToLayer("terrain"))));
            // Ends at once, so this stage can be started with StartCoroutine like the other
            // stages.
            yield break;
        }

        private Sled Spawn(string id, Vector3 pos, float yaw = 0f)
        {
            // The id gets the "sled_" prefix, so "wood" spawns the prefab named "sled_wood".
            GameObject go = Instantiate(ZNetScene.instance.GetPrefab("sled_" + id), pos, Quaternion.Euler(0, yaw, 0));
            var creator = Game.instance.GetPlayerProfile().GetPlayerID(); // a test sled has to count as built by the player
            // The creator goes into both the ZDO and the Piece component, so either lookup sees
            // the player as builder.
            go.GetComponent<ZNetView>()?.GetZDO()?.Set(ZDOVars.s_creator, creator);
            Piece piece = go.GetComponent<Piece>();
            if (piece != null) piece.m_creator = creator;
            // Returns null when the spawned object has no Sled component.
            return go.GetComponent<Sled>();
        }
        // Sits the player down on the given seat and waits until the move has happened.
        private System.Collections.IEnumerator Sit(Player p, Sled s, int seat = 0)
        {
            // Waits at most 2 s for the attach and then 0.3 s more; a failed seat is not reported
            // here, so callers check IsAttached themselves.
            s.RequestSeat(p, seat);
            float until = Time.time + 2f;
            while (!p.IsAttached() && Time.time < until) yield return null;
            yield return new WaitForSeconds(0.3f);
        }

        private System.Collections.IEnumerator StandUp(Player p)
        {
            // Doodad control is released before the attach is stopped, and each step runs only
            // when that state is present.
            if (p.GetDoodadController() != null) p.StopDoodadControl();
            if (p.IsAttached()) p.AttachStop();
            yield return new WaitForSeconds(0.3f);
        }

        private static void Kill(Sled s)
        {
            // Unity's overloaded null test also catches a sled already destroyed, such as one
            // broken in a drop.
            if (s == null) return;
            var nview = s.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid()) nview.Destroy();
        }

        // A flat place with room around, found by sampling; the flattest one found is the fallback.
        private static Vector3 FlatSpot(Vector3 around, float sled, float tolerance)
        {
            // If every sample is rejected, bestT stays at MaxValue and the input point comes back
            // unchanged, including its y.
            Vector3 best = around;
            float bestT = float.MaxValue;
            // A 21 by 21 grid at 4 m spacing, 441 candidates within 40 m on each axis of the given
            // point.
            for (int dx = -40; dx <= 40; dx += 4)
                for (int dz = -40; dz <= 40; dz += 4)
                {
                    Vector3 q = new Vector3(around.x + dx, 0, around.z + dz);
                    float h = ZoneSystem.instance.GetGroundHeight(q);
                    float lo = h, hi = h;
                    // Eight ring points at 45-degree steps, radius sled; the spread hi-lo includes
                    // the centre, e.g. centre 10.0 with ring heights 9.8 to 10.3 gives 0.5.
                    for (int k = 0; k < 8; ++k)
                    {
                        Vector3 r = q + Quaternion.Euler(0, k * 45, 0) * Vector3.forward * sled;
                        float rh = ZoneSystem.instance.GetGroundHeight(r);
                        lo = Mathf.Min(lo, rh); hi = Mathf.Max(hi, rh);
                    }
                    // Candidates less than 1 m above the water level are skipped.
                    if (h < ZoneSystem.instance.m_waterLevel + 1) continue;
                    if (Utils.DistanceXZ(q, new Vector3(-130, 0, 2)) < 40) continue;   // keep off the path we arrive on
                    if (hi - lo < bestT) { bestT = hi - lo; best = new Vector3(q.x, h, q.z); }
                }
            // The flattest accepted sample is returned, with y set to its ground height.
            return bestT < tolerance ? best : best;
        }

        // The fall line at a point, and the slope there in degrees.
        private static Vector3 Downhill(Vector3 at, out float slopeDeg)
        {
            // Central differences over 4 m; dividing by 4 below turns them into rise per metre.
            float dx = ZoneSystem.instance.GetGroundHeight(at + Vector3.right * 2) - ZoneSystem.instance.GetGroundHeight(at - Vector3.right * 2);
            float dz = ZoneSystem.instance.GetGroundHeight(at + Vector3.forward * 2) - ZoneSystem.instance.GetGroundHeight(at - Vector3.forward * 2);
            Vector3 grad = new Vector3(dx, 0, dz) / 4;
            // Example: a 2 m height change across the 4 m span gives gradient 0.5 and atan(0.5),
            // about 26.6 degrees.
            slopeDeg = Mathf.Atan(grad.magnitude) * Mathf.Rad2Deg;
            // The negated gradient points downhill; on ground flatter than the 1e-6 threshold it
            // falls back to world forward.
            return grad.sqrMagnitude > 1e-6f ? -grad.normalized : Vector3.forward;
        }
        /// <summary>
        /// Atan2(x, z) matches Quaternion.Euler(0, yaw, 0): forward (0,0,1) gives 0, right (1,0,0)
        /// gives 90.
        /// </summary>
        private static float Yaw(Vector3 dir) { return Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg; }

        // The sled's health as stored in its ZDO, with the prefab's value as the default.
        private static float Health(Sled s)
        {
            var nview = s != null ? s.GetComponent<ZNetView>() : null;
            // Returns 0 for a null sled or an invalid view; a ZDO without a stored health reads as
            // the prefab's m_health.
            return nview != null && nview.IsValid() ? nview.GetZDO().GetFloat(ZDOVars.s_health, s.GetComponent<WearNTear>().m_health) : 0f;
        }

        // Turns the player's look, and with it the rider's head, to a direction.
        private static void FaceCamera(Player p, Vector3 dir)
        {
            p.SetLookDir(dir.normalized);
            p.UpdateEyeRotation();
        }

        // ---- the five sleds side by side, a load, the rider up front wherever there is a plank ----
        private System.Collections.IEnumerator Showcase(Player p)
        {
            // Asks for a spot whose 5 m ring varies by less than 0.4 m.
            Vector3 at = FlatSpot(new Vector3(-100, 0, -40), 5, 0.4f);
            yield return StartCoroutine(Travel(p, at + new Vector3(0, 0, -6)));
            ClearArea(at, 25); yield return new WaitForSeconds(1f);

            var sleds = new List<Sled>();
            for (int i = 0; i < SledSpec.All.Length; ++i)
            {
                // Spaced 2.4 m apart along x: the first sled sits at -3.6, the second at -1.2, and
                // so on.
                Vector3 pos = at + new Vector3(-3.6f + i * 2.4f, 0, 0);
                // Spawned 0.15 m above the ground so the body settles onto the terrain instead of
                // starting inside it.
                pos.y = ZoneSystem.instance.GetGroundHeight(pos) + 0.15f;
                sleds.Add(Spawn(SledSpec.All[i].Id, pos, 20));
            }
            // Four seconds for the bodies to settle before the grounded check.
            yield return new WaitForSeconds(4);

            for (int i = 0; i < sleds.Count; ++i)
            {
                Sled s = sleds[i];
                Vector3 pos = s.transform.position;
                float ground = ZoneSystem.instance.GetGroundHeight(pos);
                _report.Add("show: " + s.Spec.Id + " rays " + s.DebugRays());
                // Passes when the sled reports Grounded or its Rigidbody has gone to sleep; the
                // height above ground and up.y are only reported.
                Check(s.Grounded || s.GetComponent<Rigidbody>().IsSleeping(),
                    "show: " + s.Spec.Id + " rests on the ground (y " + (pos.y - ground).ToString("0.00") + " above, up " + s.transform.up.y.ToString("0.00")
                    + ", asleep " + s.GetComponent<Rigidbody>().IsSleeping() + ")");
            }

            // bronze: a small load; great: a big one.
            Inventory small = sleds[1].GetComponentInChildren<Container>().GetInventory();
            // Twenty Wood is meant to stay under the big-load display on the bronze sled.
            small.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 20);
            Inventory big = sleds[3].GetComponentInChildren<Container>().GetInventory();
            // Six stacks of 20 items fill more slots, which should switch the great sled to the
            // big load.
            foreach (string item in new[] { "Wood", "Stone", "Coal", "FineWood", "Flint", "Resin" })
                big.AddItem(ObjectDB.instance.GetItemPrefab(item), 20);
            // Waits for the load visuals to follow the inventory change.
            yield return new WaitForSeconds(2.5f);
            Check(sleds[1].m_loadSmall.activeSelf && !sleds[1].m_loadBig.activeSelf,
                "show: bronze sled shows a small load (" + small.SlotsUsedPercentage().ToString("0") + "% used)");
            Check(sleds[3].m_loadBig.activeSelf, "show: great sled shows a big load (" + big.SlotsUsedPercentage().ToString("0") + "% used)");

            // the rider out of the picture for the overview
            p.transform.position = at + new Vector3(0, 0, -14);
            yield return StartCoroutine(MainShot("show_all", Look(at + Vector3.up * 0.3f, 205, 9, 3.2f)));
            for (int i = 0; i < sleds.Count; ++i)
            {
                Vector3 c = sleds[i].transform.position + Vector3.up * .35f;
                yield return StartCoroutine(MainShot("show_" + sleds[i].Spec.Id, Look(c, 140, 2.6f + i * .35f, 1.3f)));
            }
            yield return StartCoroutine(MainShot("show_great_back", Look(sleds[3].transform.position + Vector3.up * .4f, -60, 3.4f, 1.8f)));

            // sit on the front seat of the great sled, then stand up and check the seat is free again
            Stand(p, sleds[3].transform.position + sleds[3].transform.right * 1.2f);
            yield return new WaitForSeconds(.5f);
            yield return StartCoroutine(Sit(p, sleds[3], 0));
            // Needs both the attach and the sled mapping the player to seat 0.
            Check(p.IsAttached() && sleds[3].SeatOf(p) == 0, "show: sits in front of the great sled (attached " + p.IsAttached() + ", seat " + sleds[3].SeatOf(p) + ")");
            yield return new WaitForSeconds(1.5f);
            yield return StartCoroutine(MainShot("show_rider_side", Look(sleds[3].transform.position + Vector3.up * 0.6f, 110, 3.2f, 1.1f)));
            // Turns the rider's view along the sled before the rider-camera shot.
            FaceCamera(p, sleds[3].transform.forward);
            yield return new WaitForSeconds(.5f);
            yield return StartCoroutine(Shot("show_rider_cam"));
            yield return StartCoroutine(StandUp(p));
            // SeatUser(0) of 0 means the front seat has no occupant.
            Check(!p.IsAttached() && sleds[3].SeatUser(0) == 0, "show: stands up, the seat is free again (seat user " + sleds[3].SeatUser(0) + ")");

            // and on the wooden one
            Stand(p, sleds[0].transform.position + sleds[0].transform.right * 1.1f);
            yield return new WaitForSeconds(.3f);
            yield return StartCoroutine(Sit(p, sleds[0], 0));
            yield return new WaitForSeconds(1.5f);
            yield return StartCoroutine(MainShot("show_rider_wood", Look(sleds[0].transform.position + Vector3.up * 0.5f, 70, 2.6f, .9f)));
            yield return StartCoroutine(StandUp(p));
            // Every showcase sled is destroyed, so the next stage starts with an empty area.
            foreach (Sled sd in sleds) Kill(sd);
            yield return new WaitForSeconds(.5f);
        }

        // ---- free fall from three heights: height -> speed -> damage to sled, rider, both ----
        private System.Collections.IEnumerator Drops(Player p)
        {
            Vector3 start = FlatSpot(p.transform.position + new Vector3(-20, 0, 20), 5, 0.4f);
            yield return StartCoroutine(Travel(p, start + new Vector3(4, 0, 0)));
            ClearArea(start, 20);

            // Drop heights are judged against these two configured thresholds.
            float safe = Cfg.SafeDrop.Value, breaks = Cfg.BreakDrop.Value;
            // The three heights are meant to land in one band each: if safe were 5 and breaks 15,
            // 4 m causes no harm, 10.5 m damages the sled and 23 m breaks it.
            float[] heights = { 4f, 10.5f, 23f };
            foreach (float h in heights)
            {
                Vector3 at = start;
                at.y = ZoneSystem.instance.GetGroundHeight(at) + .2f;
                // A fresh wooden sled for each height, so damage from one drop does not carry into
                // the next.
                Sled sled = Spawn("wood", at, 0);
                yield return new WaitForSeconds(1f);
                Stand(p, at + Vector3.right * 1.2f);
                yield return StartCoroutine(Sit(p, sled, 0));
                // Full health gives each drop the same known start for the rider.
                p.SetHealth(p.GetMaxHealth());

                float hp0 = p.GetHealth(), sled0 = Health(sled);
                // Lift the sled straight up and let it fall; the recorded speed is the highest reached, not the last.
                Rigidbody rb = sled.GetComponent<Rigidbody>();
                // Setting the body's position teleports the sled; clearing rotation and both
                // velocities makes the fall start upright and from rest.
                rb.position = at + Vector3.up * h;
                rb.rotation = Quaternion.identity;
                rb.linearVelocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;

                yield return new WaitForSeconds(.2f);
                float until = Time.time + 6;
                float maxV = 0;
                // Samples every physics step; the loop stops after 6 s, when the sled is
                // destroyed, or once speed drops under 0.3 m/s after the first 2 s.
                while (Time.time < until && sled != null && (sled.Speed > .3f || Time.time < until - 4)) { maxV = Mathf.Max(maxV, sled.Speed); yield return new WaitForFixedUpdate(); }
                yield return new WaitForSeconds(1);   // the damage lags the contact
                // A sled that broke is destroyed, and Unity's null comparison then reads it as
                // null.
                bool broken = sled == null;
                float sled1 = broken ? 0 : Health(sled), hp1 = p.GetHealth();
                // A destroyed sled has no LastLanding, so the landing is recomputed from the top
                // speed with the same thresholds.
                Landing L = broken ? SledMath.Judge(maxV, safe, breaks) : sled.LastLanding;
                // The free-fall impact speed for h is reported beside the measured top speed for
                // comparison.
                _report.Add("drop " + h.ToString("0.0") + " m: top speed " + maxV.ToString("0.0") + " m/s (free fall " + SledMath.ImpactSpeed(h).ToString("0.0")
                    + "), judged " + L.Height.ToString("0.0") + " m, sled " + sled0.ToString("0") + "->" + sled1.ToString("0") + (broken ? " BROKEN" : "") + ", rider " + hp0.ToString("0.0") + "->" + hp1.ToString("0.0")
                    + ", attached " + p.IsAttached());

                if (h < safe)
                {
                    // The 0.01 margin allows for float noise in the rider's health.
                    Check(!broken && Mathf.Approximately(sled0, sled1) && hp1 >= hp0 - .01f && p.IsAttached(), "drop " + h.ToString("0") + " m: no harm, still seated");
                }
                else if (h < breaks)
                {
                    Check(!broken && sled1 < sled0 && hp1 >= hp0 - .01f, "drop " + h.ToString("0.0") + " m: the sled takes damage (" + (sled0 - sled1).ToString("0") + " hp), the rider none");
                }
                else
                {
                    // The rider must lose health but keep at least 1 hp and no longer be seated.
                    Check(broken && hp1 < hp0 && hp1 >= 1 && !p.IsAttached(), "drop " + h.ToString("0") + " m: the sled breaks, the rider is hurt but alive (" + hp1.ToString("0.0") + " hp)");
                }
                if (broken)
                    yield return StartCoroutine(MainShot("drop_broken", Look(at + Vector3.up * 0.3f, 150, 4f, 2f)));

                yield return StartCoroutine(StandUp(p));
                Kill(sled);
                // Item drops within 6 m of the landing point are reported as what the broken sled
                // left, then destroyed so they do not lie in the next drop's area.
                foreach (var d in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                    if (d != null && Vector3.Distance(d.transform.position, at) < 6)
                    {
                        _report.Add("drop " + h.ToString("0") + " m: left " + d.m_itemData.m_dropPrefab?.name + " x" + d.m_itemData.m_stack);
                        d.GetComponent<ZNetView>()?.Destroy();
                    }
                yield return new WaitForSeconds(.5f);
            }
        }

        // ---- on grass the same slope is far slower: the surface and the speed it allows ----
        private System.Collections.IEnumerator GrassHill(Player p)
        {
            Vector3 hill = new Vector3(-96, 0, 24);
            yield return StartCoroutine(Travel(p, hill + new Vector3(3, 0, 0)));
            ClearArea(hill, 30);
            float slope;
            // down points along the fall line; the sled is spawned facing it.
            Vector3 down = Downhill(hill, out slope);
            hill.y = ZoneSystem.instance.GetGroundHeight(hill) + .2f;
            Sled sled = Spawn("wood", hill, Yaw(down));
            yield return new WaitForSeconds(1f);
            // Cross(up, down) is horizontal and perpendicular to the fall line, so the player
            // starts 1.2 m to the side.
            Stand(p, hill + Vector3.Cross(Vector3.up, down) * 1.2f);
            yield return StartCoroutine(Sit(p, sled, 0));

            // TestMove has three states here: forward input, zero input, and null at the end.
            Sled.TestMove = new Vector3(0, 0, 1);
            yield return new WaitForSeconds(1.2f);   // get it moving from the start
            Sled.TestMove = Vector3.zero;            // then let go of the input and read the run
            Vector3 start = sled.transform.position;
            float top = 0;
            // Runs 8 s of frame time, keeps the highest speed and turns the rider's view along the
            // sled each frame.
            for (float t = 0; t < 8; t += Time.deltaTime) { top = Mathf.Max(top, sled.Speed); FaceCamera(p, sled.transform.forward); yield return null; }
            float run = Vector3.Distance(start, sled.transform.position);
            _report.Add("hill: slope " + slope.ToString("0") + " deg, surface " + sled.Ground + ", top " + top.ToString("0.0")
                + " m/s, " + run.ToString("0.0") + " m in 8 s");
            // Passes only if the sled reads Grass under it and never exceeded 8 m/s.
            Check(sled.Ground == Surface.Grass && top < 8, "hill: on grass a sled is slow (top " + top.ToString("0.0") + " m/s)");

            yield return StartCoroutine(StandUp(p));
            // Setting TestMove back to null leaves later stages without the test input.
            Kill(sled); Sled.TestMove = null;
        }

        // ---- the rope and the drag, then sitting down on the pulled sled ----
        private System.Collections.IEnumerator Pull(Player p)
        {
            Vector3 at = new Vector3(-736, 0, 575);     // a short slope around here
            yield return StartCoroutine(Travel(p, at));
            ClearArea(at, 40);
            float slope;
            // The negated downhill vector points uphill, so the pull starts up the slope.
            Vector3 dir = -Downhill(at, out slope);
            // Cross(up, dir) is horizontal, so above 12 degrees the walk turns 90 degrees across
            // the slope.
            if (slope > 12) dir = Vector3.Cross(Vector3.up, dir).normalized;   // too steep: go across the fall line
            // The sled starts 2.5 m behind the player along the walking direction.
            Vector3 pos = at - dir * 2.5f;
            pos.y = ZoneSystem.instance.GetGroundHeight(pos) + .2f;

            Sled sled = Spawn("bronze", pos, Yaw(dir));
            yield return new WaitForSeconds(1.5f);
            Stand(p, at);
            // The player faces the walking direction before taking the rope.
            p.transform.rotation = Quaternion.LookRotation(dir);
            yield return new WaitForSeconds(.3f);

            sled.ToggleRope(p);                          // the rope is a verb, not a seat: E takes it, E lets it go
            yield return new WaitForSeconds(.5f);
            // Puller holds the Sled.Uid of whoever has the rope, and 0 when nobody has it.
            Check(sled.Puller == Sled.Uid(p), "pull: took the rope (puller " + sled.Puller + ")");
            // Drive the walk the way the game does every frame, with the controller off,
            // and set the look the player is meant to have.
            var pc = p.GetComponent<PlayerController>();
            // With the controller off, its per-frame input cannot overwrite the SetControls calls
            // below.
            if (pc != null) pc.enabled = false;
            Vector3 start = sled.transform.position, pStart = p.transform.position;
            float maxGap = 0;
            float t0 = Time.time;
            bool shot = false;
            while (Time.time - t0 < 9)
            {
                p.SetLookDir(dir);
                // Forward input every frame; the tenth flag turns on after 4 s, so the rest of the
                // walk uses that control state.
                p.SetControls(new Vector3(0, 0, 1), false, false, false, false, false, false, false, false, Time.time - t0 > 4, false, false);
                p.UpdateEyeRotation();
                // The gap runs from a point 0.95 m above the player's feet to the tow point and
                // must stay below the rope length plus 0.6 m.
                float gap = Vector3.Distance(p.transform.position + Vector3.up * 0.95f, sled.m_tow.position);
                maxGap = Mathf.Max(maxGap, gap);
                if (!shot && Time.time - t0 > 3)             // the shot has to wait until the player has walked some way
                {
                    shot = true;
                    // Time keeps running while the shots are taken, so they count toward the 9 s
                    // walk.
                    yield return StartCoroutine(MainShot("pull_side", Look(Vector3.Lerp(p.transform.position, sled.transform.position, 0.5f) + Vector3.up * .6f, Yaw(dir) + 90, 5f, 1.6f)));
                    yield return StartCoroutine(Shot("pull_cam"));
                }
                yield return null;
            }
            // Zero input stops the walk now that the controller is still disabled.
            p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            float pull = Vector3.Distance(start, sled.transform.position);
            float walked = Vector3.Distance(pStart, p.transform.position);
            var lr = sled.GetComponent<LineRenderer>();
            _report.Add("pull: player walked " + walked.ToString("0.0") + " m, sled followed " + pull.ToString("0.0") + " m, max gap " + maxGap.ToString("0.00")
                + " m (rope " + sled.Spec.Rope + "), sled up " + sled.transform.up.y.ToString("0.00") + ", rope drawn " + (lr != null && lr.enabled));
            // The sled must cover more than 15 m and end within 4 m of the distance the player
            // walked.
            Check(pull > walked - 4 && pull > 15 && maxGap < sled.Spec.Rope + .6f, "pull: the sled follows on its rope (" + pull.ToString("0.0") + " of " + walked.ToString("0.0") + " m)");
            Check(lr != null && lr.enabled, "pull: the rope is drawn");

            yield return new WaitForSeconds(1f);            // it comes to rest, so the next stage starts from a standstill
            // E on the pulled sled lets go of the rope and sits down
            Stand(p, sled.transform.position + sled.transform.right * 1.1f);
            yield return new WaitForSeconds(.3f);
            // Interact on a sled being pulled is expected to drop the rope and seat the player on
            // seat 0.
            sled.Interact(p, false, false);
            float until = Time.time + 2;
            while (!p.IsAttached() && Time.time < until) yield return null;
            yield return new WaitForSeconds(.5f);
            Check(p.IsAttached() && sled.Puller == 0 && sled.SeatOf(p) == 0,
                "pull: E on the pulled sled lets go and sits down (puller " + sled.Puller + ", seat " + sled.SeatOf(p) + ")");
            Collider pcol = p.GetCollider();
            // Every collider of the sled must be ignored against the player's collider; with no
            // colliders All returns true.
            bool ignore = System.Linq.Enumerable.All(sled.GetComponentsInChildren<Collider>(), c => Physics.GetIgnoreCollision(pcol, c));
            Check(ignore, "pull: sat down after pulling, the rider does not bump into the sled");
            yield return StartCoroutine(StandUp(p));
            // Gives input back to the PlayerController before the sled is destroyed.
            if (pc != null) pc.enabled = true;
            Kill(sled);
        }
    }
}
