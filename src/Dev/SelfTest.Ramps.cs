/*
 * Two self-test coroutines ride sleds over tracks they build and log what happens. One lays an
 * entry track ending in a portal and an exit track with a finish gate far away, then checks that
 * the sled, its rider and its cargo come out moving and that the run is timed without the transit.
 * The other logs the slope of each sloped building piece from its snap points, then builds ramp
 * courses from those pieces and rides a sled over each one. Edges finds a piece's high and low
 * edges, Chain lays pieces edge to edge from them, and Place instantiates them into the shared
 * _built list, which Ramps empties after each run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Sledding.Core;
using Sledding.Gameplay;
using Sledding.Track;
using UnityEngine;

namespace Sledding.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        /// <summary>
        /// Lays both tracks before the sled is spawned, because the ride needs the exit portal to
        /// exist. It then rides the entry line into the portal, waits out the transit, and rides on
        /// to the far finish.
        /// </summary>
        IEnumerator PortalRide(Player p, Vector3 c)
        {
            List<Way> line = null; List<GameObject> pieces = null;
            // The entry track starts 30 m back and 44 m left of c with yaw 0. The callback hands
            // back the way points and the placed objects, whose indices follow the names: 0 is the
            // start and 4 is the entry portal.
            yield return StartCoroutine(LayClear(new[] { "start", "crest_0_10", "straight_10", "straight_10",
                "portal_in", "straight_0" }, c - Vector3.forward * 30f - Vector3.right * 44f, 0f,
                (l, _, g) => { line = l; pieces = g; }));
            // The names pair the pieces across the two tracks. The start shares a name with the
            // far finish, and the entry portal shares one with the exit portal.
            Name(pieces[0], "Two parts");
            Name(pieces[4], "Far away");

            // Somewhere not on the meadow and not under water.
            Vector3 far = c + new Vector3(-420f, 0f, 260f);
            // The candidates are tried in order, and the first one whose terrain stands more than
            // 4 m above water level wins. If none qualifies, far stays at the first offset, (-420,
            // 0, 260) from c.
            foreach (Vector3 off in new[] { new Vector3(-420f, 0, 260), new Vector3(420f, 0, 260),
                    new Vector3(-420f, 0, -260), new Vector3(420f, 0, -260),
                    new Vector3(0, 0, 480), new Vector3(0, 0, -480) })
            {
                Vector3 ca = c + off;
                if (WorldGenerator.instance.GetHeight(ca.x, ca.z)
                        > ZoneSystem.instance.m_waterLevel + 4f) { far = ca; break; }
            }
            // The height comes from the terrain at the far spot, 3 m above it, and not from c.y.
            far.y = WorldGenerator.instance.GetHeight(far.x, far.z) + 3f;
            List<GameObject> farPieces = null; List<Way> farLine = null;
            // The exit track has yaw 90. Its index 0 is the exit portal, index 5 is the finish,
            // and three brakes follow.
            yield return StartCoroutine(LayClear(new[] { "portal_out", "crest_0_10", "straight_10", "straight_10",
                "dip_10_0", "finish", "brake", "brake", "brake" }, far, 90f,
                (l, _, g) => { farLine = l; farPieces = g; }));
            Name(farPieces[0], "Far away");
            Name(farPieces[5], "Two parts");
            SledGate gate = farPieces[5].GetComponent<SledGate>();
            // The finish gate's ZDO id is kept so the gate can be looked up again through
            // ZNetScene once the ride is over.
            ZDOID finishId = gate.GetComponent<ZNetView>().GetZDO().m_uid;

            yield return new WaitForSeconds(3f);

            // The sled starts 0.3 m above the second way point, on the crest rather than on the
            // start piece, and faces along that point's forward direction.
            Sled s = Spawn("great", line[1].P + Vector3.up * 0.3f, Yaw(line[1].F));
            yield return StartCoroutine(Board(p, s));
            // The 20 Wood are counted again at the exit as $item_wood, so the report shows whether
            // the cargo came through.
            s.GetComponentInChildren<Container>().GetInventory()
                .AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 20);
            // t0 is the reference for both the trip time and the check that the timed run is
            // shorter than the wall clock.
            float t0 = Time.time, inSpeed = 0f;

            RideResult r = default;
            // The entry line is ridden with zero steering. The result lands in r, which the far
            // ride overwrites later.
            yield return StartCoroutine(RideLine(p, s, line, _ => 0f, 30f, x => r = x, null));
            // The speed at the end of the entry ride serves as the entry speed, or 0 if the sled
            // is gone.
            inSpeed = s != null ? s.Speed : 0f;

            // Wait out the trip through the portal, logging where the sled is once a second.
            float until = Time.time + 40f, nextLog = 0f;
            // The sled's ZDO id is saved before transit, so the sled can be found again if its
            // object is replaced on the way.
            ZDOID sid = s != null ? s.GetComponent<ZNetView>().GetZDO().m_uid : ZDOID.None;
            // The loop ends when the transit flag clears, when the sled reference goes null, or
            // after 40 s. It logs the sled's position once a second.
            while (s != null && s.InTransit && Time.time < until)
            {
                if (Time.time >= nextLog) { nextLog = Time.time + 1f; PortalWatch(p, sid, far); }
                yield return null;
            }
            // One more position log after the loop captures the state on arrival.
            PortalWatch(p, sid, far);
            yield return new WaitForSeconds(0.3f);
            // If the reference is null, the sled is looked up by its saved id. When s was already
            // null before transit, sid is ZDOID.None.
            if (s == null)
            {
                ZDO z = ZDOMan.instance.GetZDO(sid);
                ZNetView v = z != null ? ZNetScene.instance.FindInstance(z) : null;
                s = v != null ? v.GetComponent<Sled>() : null;
                _report.Add($"race portal: the sled's object was destroyed in transit; anew: {s != null}");
            }
            // Arrival counts only within 30 m of far, which is the origin of the exit track.
            bool there = s != null && Vector3.Distance(s.transform.position, far) < 30f;
            float d = s != null ? s.Speed : 0f;
            _report.Add($"race portal: in at {inSpeed:0.0} m/s, out {(there ? "at the exit" : "NOT at the exit")} ({(s != null ? Vector3.Distance(s.transform.position, far) : -1f):0} m from it) at {d:0.0} m/s after {Time.time - t0:0.0} s, seated {p.IsAttached()}, cargo {(s != null ? s.GetComponentInChildren<Container>().GetInventory().CountItems("$item_wood") : -1)}");
            // The check needs three things: the sled at the exit, the rider still seated, and more
            // than 60% of the entry speed. For example, 15 m/s in requires more than 9 m/s out.
            Check(there && p.IsAttached() && d > inSpeed * 0.6f,
                $"race portal: the sled and its rider come out of the exit 480 m away and ride on ({d:0.0} of {inSpeed:0.0} m/s)");
            yield return StartCoroutine(MainShot("race_portal_out", Look(far + Vector3.up, 120f, 9f, 4f)));

            // Ride on to the finish: a run in two parts is timed from the start to the
            // finish, the time between not counted.
            if (there)
            {
                // The far line is ridden the same way, and r now holds this ride's result.
                yield return StartCoroutine(RideLine(p, s, farLine, _ => 0f, 30f, x => r = x, null));
                yield return new WaitForSeconds(0.5f);
                // The gate is fetched again by its saved ZDO id rather than through the earlier
                // gate reference.
                GameObject fo = ZNetScene.instance.FindInstance(finishId);
                SledGate g2 = fo != null ? fo.GetComponent<SledGate>() : null;
                float lr = s != null ? s.LastRunSeconds : 0f;
                ZDO z2 = s != null ? s.GetComponent<ZNetView>().GetZDO() : null;
                _report.Add($"race portal: timed {lr:0.00} s for {Time.time - t0:0.0} s on the clock, finish keeps {g2?.Best:0.00}; rode {r.End:0} of {farLine.Count * 0.25f:0} m, "
                    + $"finish '{g2?.Track}' owner {(g2 != null ? g2.GetComponent<ZNetView>().GetZDO().GetOwner() : -1L)}, sled run: start {z2?.GetLong("sl_run_t0")}, track '{z2?.GetString("sl_run_track")}', need '{z2?.GetString("sl_run_need")}', pause {z2?.GetLong("sl_run_pause")}");
                // The timed run must exceed 2 s and be at least 0.5 s shorter than the wall clock
                // since t0, so the time in transit is left out. For example, 50 s on the clock and
                // 30 s timed passes. The gate's best time must also match the run within 0.01 s.
                Check(lr > 2f && lr < Time.time - t0 - 0.5f && g2 != null
                      && Mathf.Abs(g2.Best - lr) < 0.01f,
                    $"race portal: a run in two parts is timed at its finish beyond the portal, the time between not counted ({lr:0.00} s)");
            }
            // The cleanup runs whether or not the sled arrived. The rider stands up, the sled and
            // the run are cleared, and the player returns to c.
            yield return StartCoroutine(StandUp(p));
            Kill(s);
            ClearRun();

            yield return StartCoroutine(Travel(p, c));
        }

        /// <summary>
        /// Logs the slopes of the pieces first, then picks a flat course, and rides each named run
        /// in turn on the same spot.
        /// </summary>
        IEnumerator Ramps(Player p)
        {
            // Printed first: the slope of each roof, stair, ramp, slope and ladder piece by
            // its snap points, so the log says what the pieces are made of.
            foreach (GameObject g in ZNetScene.instance.m_prefabs.Where(g => g != null
                         && g.GetComponent<Piece>() != null).OrderBy(g => g.name))
            {
                // Pieces are picked by a lowercase substring of their prefab name.
                string n = g.name.ToLowerInvariant();
                if (!n.Contains("roof") && !n.Contains("stair") && !n.Contains("ramp")
                    && !n.Contains("slope") && !n.Contains("ladder")) continue;
                // A piece with fewer than two snap points, a nearly level spread, or edges stacked
                // straight above each other is logged with its snap count and skipped.
                if (!Edges(g, out Vector3 hi, out Vector3 lo, out int count))
                {
                    _report.Add($"ramps: piece {g.name}: {count} snap points, no slope");
                    continue;
                }
                // d runs from the high edge to the low one. run is its horizontal length, and the
                // angle is atan2 of the drop over that run.
                Vector3 d = lo - hi;
                float run = new Vector2(d.x, d.z).magnitude;
                // A drop of 2 m over 2 m gives 45°.
                _report.Add($"ramps: piece {g.name}: drop {-d.y:0.00} m over {run:0.00} m = {Mathf.Atan2(-d.y, run) * Mathf.Rad2Deg:0}°, {count} snaps, material {g.GetComponent<WearNTear>()?.m_materialType}");
            }

            // The course on a flat spot near x -170, z 42, cleared 50 m around.
            Vector3 c = FlatSpot(new Vector3(-170f, 0f, 42f), 14f, 0.8f);
            // The player travels to 6 m north of c before the 50 m clearing.
            yield return StartCoroutine(Travel(p, c + new Vector3(0f, 0f, 6f)));
            ClearArea(c, 50f);
            _report.Add($"ramps: course at ({c.x:0},{c.y:0.0},{c.z:0})");
            // The sled id comes from SLED and defaults to wood. The runs come from RAMPS as a
            // comma-separated list, otherwise from the default list of eight.
            string id = Var("SLED");
            if (string.IsNullOrEmpty(id)) id = "wood";
            string[] runs = (Var("RAMPS") == "" ? "chute45,chute26,kicker26,kicker45,steps,floorgap,platform,jump"
                : Var("RAMPS"))
                .Split(',');

            // Tracing is switched on for every run and is not switched off after the loop.
            Sled.TestTrace = true;
            foreach (string run in runs)
            {
                SleddingPlugin.Log.LogInfo($"=== ramp run {run}");
                yield return StartCoroutine(Safe(RampRun(p, c, run.Trim(), id)));
                // RampRun never empties _built, so this step destroys each run's pieces through
                // their ZNetView and clears the list. The next run then starts on an empty
                // clearing.
                foreach (GameObject g in _built) if (g != null) g.GetComponent<ZNetView>()?.Destroy();
                _built.Clear();
                yield return new WaitForSeconds(0.5f);
            }
        }

        /// <summary>The two edges of a piece, in its own frame: the mean of its highest
        /// snap points and the mean of its lowest. False when it has fewer than two, when
        /// they lie nearly level, or when the edges stand straight above each other.</summary>
        static bool Edges(GameObject prefab, out Vector3 hi, out Vector3 lo, out int count)
        {
            // Snap points are taken from all children, inactive ones included, and converted into
            // the prefab's own frame. For example, a roof with snaps at y 0 and y 2, 2 m apart in
            // x, gives a high edge at y 2, a low edge at y 0 and a horizontal gap of 2 m, so the
            // result is true.
            List<Vector3> snaps = new List<Vector3>();
            foreach (Transform t in prefab.GetComponentsInChildren<Transform>(true))
                if (t.CompareTag("snappoint")) snaps.Add(prefab.transform.InverseTransformPoint(t.position));
            count = snaps.Count;
            // The out values are set before any early return, and they stay zero when the result
            // is false.
            hi = lo = default;
            if (snaps.Count < 2) return false;
            float top = snaps.Max(v => v.y), bottom = snaps.Min(v => v.y);
            if (top - bottom < 0.3f) return false;  // flat enough to be ground or floor
            // Points within 5 cm of the top or the bottom join that edge, so the edges are the
            // means of whole rows of snaps.
            var high = snaps.Where(v => v.y > top - 0.05f).ToList();
            var low = snaps.Where(v => v.y < bottom + 0.05f).ToList();
            hi = high.Aggregate(Vector3.zero, (a, v) => a + v) / high.Count;
            lo = low.Aggregate(Vector3.zero, (a, v) => a + v) / low.Count;
            // Only the horizontal gap counts. An edge straight above the other, as on a ladder,
            // gives false.
            var d = lo - hi; d.y = 0f;
            return d.magnitude > 0.3f;
        }

        /// <summary>A run of pieces up or down: the first one's snap point goes on the
        /// given point, and the next one's low (or high) end on this one's.</summary>
        Vector3 Chain(string prefabName, Vector3 start, Vector3 dir, int n, bool goingUp)
        {
            // A missing prefab or one without a slope places nothing and returns start unchanged.
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null || !Edges(prefab, out Vector3 hi, out Vector3 lo, out _))
            {
                _report.Add("ramps: no piece " + prefabName);
                return start;
            }
            // The piece's downhill direction, flattened, is turned onto dir when going down and
            // onto -dir when going up. Climbing along dir therefore puts the low edge behind and
            // the high edge ahead. Only the yaw is kept, so the pieces stay upright.
            Vector3 slope = lo - hi; slope.y = 0f;
            Quaternion rot = Quaternion.FromToRotation(slope.normalized, goingUp ? -dir : dir);
            rot = Quaternion.Euler(0f, rot.eulerAngles.y, 0f);
            Vector3 next = start;
            for (int i = 0; i < n; i++)
            {
                // The edge chosen by goingUp (lo going up, hi going down) lands on the current
                // point, and the opposite edge becomes the point for the next piece, so the pieces
                // meet edge to edge.
                Vector3 pos = next - rot * (goingUp ? lo : hi);
                _built.Add(Place(prefab, pos, rot));
                next = pos + rot * (goingUp ? hi : lo);
            }
            return next;
        }

        /// <summary>
        /// Instantiates the prefab directly at the given pose. The returned object is added to
        /// _built by the callers.
        /// </summary>
        GameObject Place(GameObject prefab, Vector3 pos, Quaternion rot)
        {
            GameObject g = UnityEngine.Object.Instantiate(prefab, pos, rot);
            WearNTear w = g.GetComponent<WearNTear>();
            if (w != null) w.m_noSupportWear = false;  // these stand for the test without support
            return g;
        }

        /// <summary>
        /// Builds one course along +x at c, spawns the sled at startAt, and rides it for up to 14
        /// s. The run passes if the rider stays seated and the sled takes no damage.
        /// </summary>
        IEnumerator RampRun(Player p, Vector3 c, string run, string id)
        {
            Vector3 dir = Vector3.right;
            // g is the ground height at c. Every height in this run's log is measured from it.
            float g = ZoneSystem.instance.GetGroundHeight(c);
            Vector3 ground = new Vector3(c.x, g, c.z);
            // A push above zero marks runs that start on flat ground and need a shove along dir.
            float push = 0f;
            Vector3 startAt;

            switch (run)
            {
                case "chute45":
                    // Four 45° roof pieces lead down toward c, starting 8 m back and 8 m up.
                    startAt = ground - dir * 8f + Vector3.up * 8f;
                    Vector3 last = Chain("wood_roof_45", startAt, dir, 4, false);
                    _report.Add($"ramps: {run} ends {last.y - ZoneSystem.instance.GetGroundHeight(last):0.00} m above the ground");
                    break;
                case "chute26":
                    startAt = ground - dir * 12f + Vector3.up * 6f;
                    last = Chain("wood_roof", startAt, dir, 6, false);
                    _report.Add($"ramps: {run} ends {last.y - ZoneSystem.instance.GetGroundHeight(last):0.00} m above the ground");
                    break;
                case "kicker26":
                case "kicker45":
                    // One piece is laid going up, so its low edge rests on the ground at foot and
                    // its high edge forms the lip.
                    Vector3 foot = ground;
                    foot.y = ZoneSystem.instance.GetGroundHeight(foot);
                    Vector3 lip = Chain(run == "kicker26" ? "wood_roof" : "wood_roof_45", foot, dir, 1, true);
                    _report.Add($"ramps: {run} lip {lip.y - foot.y:0.00} m high");
                    yield return new WaitForSeconds(0.5f);
                    // What a ray along the run hits at the foot of the lip, at each height.
                    float[] ups = { 0.02f, 0.05f, 0.1f, 0.2f, 0.3f, 0.5f };
                    // The rays start 1.5 m before the foot and reach 3 m along dir, at six heights
                    // from 2 cm to 50 cm. The hit is reported by its distance along the run and
                    // its normal.
                    for (int i = 0; i < ups.Length; i++)
                    {
                        float up = ups[i];
                        Vector3 a = foot - dir * 1.5f;
                        a.y = foot.y + up;
                        string what = Physics.Raycast(a, dir, out RaycastHit h, 3f,
                                LayerMask.GetMask("piece", "terrain", "Default", "static_solid"))
                            ? $"{h.collider.name}/{LayerMask.LayerToName(h.collider.gameObject.layer)} at x {Vector3.Dot(h.point - foot, dir):0.00} normal y {h.normal.y:0.00}"
                            : "nothing";
                        _report.Add($"ramps: {run} foot, {up:0.00} m up: {what}");
                    }
                    // Terrain is sampled from -1 m to +1 m in 0.25 m steps. The bound of 1.01 lets
                    // the float steps reach 1.0.
                    for (float x = -1f; x <= 1.01f; x += 0.25f)
                        _report.Add($"ramps: {run} terrain at x {x:0.00}: {ZoneSystem.instance.GetGroundHeight(foot + dir * x) - foot.y:0.00}");
                    // The sled starts on the ground 14 m back and is pushed at 14 m/s.
                    startAt = foot - dir * 14f;
                    startAt.y = ZoneSystem.instance.GetGroundHeight(startAt);
                    push = 14f;
                    break;
                case "steps":
                    startAt = ground - dir * 6f + Vector3.up * 6f;
                    last = Chain("wood_stair", startAt, dir, 3, false);
                    _report.Add($"ramps: {run} ends {last.y - ZoneSystem.instance.GetGroundHeight(last):0.00} m above the ground");
                    break;
                case "floorgap":
                    startAt = ground - dir * 8f + Vector3.up * 4.5f;
                    last = Chain("wood_roof", startAt, dir, 4, false);
                    _report.Add($"ramps: {run} ends {last.y - ZoneSystem.instance.GetGroundHeight(last):0.00} m above the ground");
                    break;
                case "platform":
                    GameObject floor = ZNetScene.instance.GetPrefab("wood_floor");
                    float level = ZoneSystem.instance.GetGroundHeight(ground) + 0.3f;
                    // Eight floor pieces form two lanes, 1 m either side of the run, in four rows
                    // centred at 1, 3, 5 and 7 m along dir, all at ground level plus 0.3 m.
                    Vector3 across = Vector3.Cross(Vector3.up, dir);
                    for (int i = 0; i < 4; i++)
                        for (int side = -1; side <= 1; side += 2)
                        {
                            Vector3 pos = ground + dir * (1f + 2f * i) + across * side;
                            pos.y = level;
                            _built.Add(Place(floor, pos, Quaternion.identity));
                        }
                    // The sled starts on the ground 12 m back and is pushed at 11 m/s.
                    startAt = ground - dir * 12f;
                    startAt.y = ZoneSystem.instance.GetGroundHeight(startAt);
                    push = 11f;
                    yield return new WaitForSeconds(0.5f);
                    // How high the floor stands above the meadow.
                    if (Physics.Raycast(ground + dir * 1f + Vector3.up * 2f, Vector3.down, out RaycastHit floorHit, 4f,
                            LayerMask.GetMask("piece")))
                        _report.Add($"ramps: platform top {floorHit.point.y - ZoneSystem.instance.GetGroundHeight(floorHit.point):0.00} m above the meadow");
                    break;
                case "jump":
                    // A 45° chute down, then a kicker from the ground.
                    startAt = ground - dir * 6f + Vector3.up * 6f;
                    // Three 45° pieces lead down from 6 m back and 6 m up. A single kicker then
                    // rises from 1 m past c, and push stays 0.
                    Chain("wood_roof_45", startAt, dir, 3, false);
                    Vector3 f = ground + dir * 1f;
                    f.y = ZoneSystem.instance.GetGroundHeight(f);
                    Vector3 top2 = Chain("wood_roof", f, dir, 1, true);
                    _report.Add($"ramps: {run} lip {top2.y - f.y:0.00} m high");
                    break;
                // An unknown name builds nothing, and the coroutine ends so that Ramps goes on to
                // the next run.
                default:
                    _report.Add("ramps: unknown run " + run);
                    yield break;
            }

            yield return new WaitForSeconds(1.5f);
            yield return StartCoroutine(MainShot("ramp_" + run, Look(ground + Vector3.up * 2f, 160f, 16f, 5f)));

            // Onto whatever lies under the start, aimed along the run.
            Vector3 fx = startAt + dir * (push > 0f ? 0f : 1.2f) + Vector3.up * 3f;
            Vector3 normal = Vector3.up;
            Vector3 at = startAt;
            if (Physics.Raycast(fx, Vector3.down, out RaycastHit hit, 10f,
                    LayerMask.GetMask("piece", "terrain", "Default", "static_solid")))
            { at = hit.point; normal = hit.normal; }
            // The sled sits 0.25 m out along the surface normal. Both the transform and the
            // rigidbody are turned so its forward is dir laid onto the slope.
            Sled s = Spawn(id, at + normal * 0.25f, Yaw(dir));
            s.transform.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(dir, normal), normal);
            s.GetComponent<Rigidbody>().rotation = s.transform.rotation;
            yield return new WaitForSeconds(0.3f);
            // The player is placed 1.2 m north of the sled with zero velocity before sitting down.
            Vector3 player = at + Vector3.forward * 1.2f + Vector3.up * 0.3f;
            p.transform.position = player; p.m_body.position = player;
            p.m_body.linearVelocity = Vector3.zero;
            yield return StartCoroutine(Sit(p, s, 0));
            p.SetHealth(p.GetMaxHealth());
            // Healths are read after a full heal and serve as the baselines for the damage check.
            float sled0 = Health(s), hp0 = p.GetHealth();
            Check(p.IsAttached(), $"ramps {run}: seated at the start");

            Rigidbody body = s.GetComponent<Rigidbody>();
            float t0 = Time.time, top = 0f, air = 0f, maxDrift = 0f, nextLog = 0f;
            float still = 0f, maxH = float.MinValue;
            Landing lastL = s.LastLanding;
            int landings = 0, shots = 0;
            while (Time.time - t0 < 14f && s != null)
            {
                float t = Time.time - t0;
                // For the first 4 s, while the sled is more than 2 m before c along dir, its
                // horizontal velocity is set to push along dir and its vertical velocity is kept.
                if (push > 0f && t < 4f
                    && Vector3.Dot(s.transform.position - c, dir) < -2f)
                {
                    Vector3 v = body.linearVelocity;
                    body.linearVelocity =
                        new Vector3(dir.x * push, v.y, dir.z * push);
                }

                // Steer the bow back onto the run: the angle off it over 45°, held to a
                // full key either way.
                Vector3 cz = Vector3.ProjectOnPlane(s.transform.forward, Vector3.up).normalized;
                // For example, a bow 22.5° off the run gives half a key, and 45° or more gives a
                // full key.
                Sled.TestMove = new Vector3(Mathf.Clamp(Vector3.SignedAngle(cz, dir, Vector3.up) / 45f,
                    -1f, 1f), 0, 0);
                // Velocity is read before the physics step, so vy and drift describe the motion
                // going into that step.
                Vector3 move = body.linearVelocity;
                FaceCamera(p, move.sqrMagnitude > 1f ? move : s.transform.forward);
                yield return new WaitForFixedUpdate();
                if (s == null) break;
                top = Mathf.Max(top, s.Speed);
                maxH = Mathf.Max(maxH, s.transform.position.y - g);
                if (!s.Grounded) air += Time.fixedDeltaTime;
                // Drift is measured only above 3 m/s, as the angle between the velocity in the
                // sled's plane and its forward.
                if (move.magnitude > 3f)
                    maxDrift = Mathf.Max(maxDrift,
                        Vector3.Angle(Vector3.ProjectOnPlane(move, s.transform.up), s.transform.forward));
                if (s.LastLanding.Height != lastL.Height)
                {
                    lastL = s.LastLanding; landings++;
                    _report.Add($"ramps {run}: landing at {t:0.00} s, judged {lastL.Height:0.0} m, damage {lastL.SledDamage:P0}");
                }
                if (t >= nextLog)
                {
                    // nextLog advances in fixed 0.25 s steps rather than from the current time, so
                    // the log times stay on a quarter-second grid.
                    nextLog += 0.25f;
                    Vector3 pos = s.transform.position;
                    _report.Add($"ramps {run} t {t:0.00}: x {Vector3.Dot(pos - c, dir):0.0} h {pos.y - g:0.00} speed {s.Speed:0.0} vy {move.y:0.0} ground {s.Grounded} {s.Ground} pitch {-Vector3.SignedAngle(Vector3.ProjectOnPlane(s.transform.forward, Vector3.Cross(Vector3.up, dir)), dir, Vector3.Cross(Vector3.up, dir)):0} hp {Health(s):0} rider {p.IsAttached()}");
                }
                // At most two shots are taken, at 0.8 s and at 2.0 s.
                if (shots < 2 && t > 0.8f + shots * 1.2f)
                    yield return StartCoroutine(Shot($"ramp_{run}_ride{++shots}"));
                // The ride stops early once the sled has stayed under 0.4 m/s for 1.5 s after the
                // first 2 s.
                if (t > 2f && s.Speed < 0.4f) still += Time.fixedDeltaTime; else still = 0f;
                if (still > 1.5f) break;
            }
            // A destroyed sled gives NaN for its end position and 0 for its health.
            float end = s != null ? Vector3.Dot(s.transform.position - c, dir) : float.NaN;
            float hp = s != null ? Health(s) : 0f;
            _report.Add($"ramps {run}: {id} ends at x {end:0.0}, top {top:0.0} m/s ({top * 3.6f:0} km/h), air {air:0.00} s, max height {maxH:0.0} m, landings {landings}, max drift {maxDrift:0}°, sled hp {sled0:0}->{hp:0}{(s == null ? " BROKEN" : "")}, rider {hp0:0}->{p.GetHealth():0} seated {p.IsAttached()}");
            Check(s != null && p.IsAttached(), $"ramps {run}: still on the sled at the end (sled {(s != null ? "whole" : "broken")}, seated {p.IsAttached()})");
            // Up to 0.5 of lost health is allowed. A broken sled reads 0 and fails.
            Check(hp >= sled0 - 0.5f, $"ramps {run}: no damage ({sled0:0}->{hp:0})");
            // The steering override is cleared so it does not carry into the next run.
            Sled.TestMove = null;
            yield return StartCoroutine(StandUp(p));
            Kill(s);
        }
    }
}
