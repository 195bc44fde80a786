using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Sledding.Core;
using Sledding.Gameplay;
using Sledding.Track;
using Sledding.Track.Kit;
using UnityEngine;

namespace Sledding.Dev
{
    // Drives the mod on its own: builds runs, rides sleds down them and reports what it finds.
    public partial class SelfTest : MonoBehaviour
    {
        // One piece of floor beside another, either side.
        private KitPiece Beside(KitPiece t, int side, string prefab)
        {
            if (t == null) return null;
            // The new piece goes 0.60 beyond the chosen edge, measured at mid-length, and 0.05
            // above the surface so it sits just clear of this piece.
            return Kit(prefab, t.World(0.5f, t.EdgeU(side, 0.5f) + side * 0.60f, 0.05f), 0f, false);
        }

        // A structure on one of a piece's edges, at the lateral position and height of that edge's top.
        private KitPiece Part(KitPiece t, int side, string prefab)
        {
            if (t == null) return null;
            var edge = t.EdgeTop(side);
            // edge.x pushes the part outward past the edge and edge.y lifts it to the edge's top,
            // with 0.1 added so it doesn't start inside the surface.
            return Kit(prefab, t.World(0.5f, t.EdgeU(side, 0.5f) + side * edge.x, edge.y + 0.1f), 0f, false);
        }

        // The floor plate already standing where the next one after `prev` would go, at the same lateral offset,
        // if there is one.
        private static KitPiece RowPlate(KitPiece prev)
        {
            prev.EndPose(out var pos, out _, out _);   // where the next plate would land
            // A match means within 0.1 m (0.01 is the squared distance) and a lateral start within
            // 0.02 of prev's.
            return KitPiece.Built.FirstOrDefault(k =>
                k != null && k.IsFloor && (k.transform.position - pos).sqrMagnitude < 0.01f
                && Mathf.Abs(k.U0 - prev.U0) < 0.02f);
        }

        // A gate on a built plate, aligned to it the way placing it would.
        private KitGate KitGateAt(string prefab, KitPiece plate)
        {
            var pf = ZNetScene.instance.GetPrefab(prefab);
            // The flag is set only for the throwaway copy that KitGate.Align moves, and cleared
            // straight after so the real gate placed below initialises normally.
            ZNetView.m_forceDisableInit = true;
            var t = UnityEngine.Object.Instantiate(pf, plate.Middle + Vector3.up * 0.5f, Quaternion.identity);
            ZNetView.m_forceDisableInit = false;
            var g = t.GetComponent<KitGate>();
            KitGate.Align(t.transform, g);
            var pos = t.transform.position; var rot = t.transform.rotation;
            // Only the aligned pose is kept; the gate that stays is a fresh Place at that pose,
            // added to _built.
            UnityEngine.Object.Destroy(t);
            var o = Place(pf, pos, rot);
            _built.Add(o);
            return o.GetComponent<KitGate>();
        }

        // The line a ride follows down a piece: sixteen points at lateral offset u, each facing along the piece.
        private static void AddLine(List<Way> line, KitPiece t, float u, bool straw = false)
        {
            // 16 points per piece, so S = 0.0625 of its length between them.
            const float S = 1.0f / 16f;
            for (int i = 0; i < 16; i++)
            {
                float s = i * S;
                var p = t.World(s, u, 0f);
                // Each point faces the next sample, so the last one (s = 0.9375) looks toward the
                // piece's end at s = 1.
                var f = (t.World(s + S, u, 0f) - p).normalized;
                line.Add(new Way { P = p, F = f, Straw = straw, Half = 4f });
            }
        }

        // Waits for the sled to turn upside down at the top of the loop, reports where the camera looks then and films it.
        private IEnumerator RiderAtTop(Sled s)
        {
            while (s != null && s.transform.up.y > -0.7f) yield return null;
            if (s == null) yield break;
            var cam = Utils.GetMainCamera();
            _report.Add("kit loop: at the top the rider's camera looks "
                + (cam != null ? cam.transform.forward.ToString("0.00") : "-") + ", its up "
                + (cam != null ? cam.transform.up.ToString("0.00") : "-"));
            yield return Shot("kit_loop_rider");
        }

        // Builds a small run of kit pieces — a straight plate, a curve after it, a wedge beside the curve, a
        // bank and a wall on its edge — records what they are, takes the player far away and back, and checks every
        // one is still there, in the same place, the same shape, the same slope.
        private IEnumerator KitPersist(Player p, Vector3 c)
        {
            TrackBed.Suppress = true;
            var start = Kit("sledkit_straight", c + new Vector3(12f, 3f, 12f), 30f, true);
            var plate = Next(start, "left45_down5");
            var wedge = Beside(plate, +1, "sledkit_wedge_in_right");
            var bank = Part(plate, -1, "sledkit_bank");
            var wall = Part(plate, -1, "sledkit_wall_60");
            yield return new WaitForSeconds(1.0f);

            // The ids are taken now because the components themselves go away when the pieces
            // unload.
            var ids = new[] { start, plate, wedge, bank, wall }.Select(k => k.GetComponent<ZNetView>().GetZDO().m_uid).ToList();
            var before = new[] { start, plate, wedge, bank, wall }.Select(Describe).ToList();

            var home = p.transform.position;
            yield return Travel(p, home + new Vector3(600f, 0f, 0f));
            yield return new WaitForSeconds(2.0f);
            // Every piece should be gone from the scene while the player is 600 m off. If any is
            // still there, the stage fails.
            var unloaded = ids.All(id => ZNetScene.instance.FindInstance(id) == null);
            yield return Travel(p, home);
            yield return new WaitForSeconds(2.0f);
            // A piece that doesn't come back is passed as null, so `after` stays the same length
            // and order as `before`.
            var after = ids.Select(id => { var o = ZNetScene.instance.FindInstance(id); return Describe(o != null ? o.GetComponent<KitPiece>() : null); }).ToList();
            _report.Add("kit persist: unloaded while away " + unloaded + "; before " + string.Join(" ", before) + "; after " + string.Join(" ", after));
            Check(unloaded && before.SequenceEqual(after), "kit persist: kit pieces keep their shape, slope, place and stack when unloaded and loaded again");
            // Reloaded instances are new objects, so they're added to _built again for ClearRun.
            foreach (var id in ids) { var o = ZNetScene.instance.FindInstance(id); if (o != null) _built.Add(o); }
            ClearRun();
            TrackBed.Suppress = false;
        }

        // A prop on a piece at (s, u): pads, track and wall props are aligned to the surface first, others are
        // placed as they stand.
        private GameObject PropOn(string prefab, KitPiece k, float s, float u, float yaw = 0f)
        {
            var pf = ZNetScene.instance.GetPrefab(prefab);
            if (pf == null) return null;
            var at = k.World(s, u, 0.02f);
            var along = k.World(s + 0.05f, u, 0f) - k.World(s - 0.05f, u, 0f);
            bool support = pf.GetComponent<SledPad>() != null || pf.GetComponent<SledTrack>() != null
                || pf.GetComponent<SledProp>()?.m_kind == SledProp.Kind.Wall;
            // The forward direction is the run's direction at s turned by yaw, and the up
            // direction runs from the surface point toward a point 1 above it.
            var pos = at; var rot = Quaternion.LookRotation(Quaternion.Euler(0f, yaw, 0f) * along, k.World(s, u, 1f) - at);
            if (support)
            {
                ZNetView.m_forceDisableInit = true;
                // The copy starts 0.2 above the surface along its up, for TrackPlacement.AlignPad
                // to settle.
                var t = UnityEngine.Object.Instantiate(pf, at + rot * Vector3.up * 0.2f, rot);
                ZNetView.m_forceDisableInit = false;
                TrackPlacement.AlignPad(t.transform);
                pos = t.transform.position; rot = t.transform.rotation;
                UnityEngine.Object.Destroy(t);
            }
            var o = Place(pf, pos, rot);
            _built.Add(o);
            return o;
        }

        // Waits the given number of seconds.
        private IEnumerator Pause(float seconds)
        {
            yield return new WaitForSeconds(seconds);
        }

        // The pieces of a run toward `shape`: the next plate along each, same profile — a row that's to be a row again.
        private List<KitPiece> Row(List<KitPiece> row, string shape)
        {
            return row.Select(k => k == null ? null : Next(k, shape)).ToList();
        }

        // Banks on the outer sides of a row: the left edge of its leftmost piece and the right edge of its rightmost.
        private IEnumerator Banks(IEnumerable<KitPiece> row)
        {
            var pieces = row.Where(k => k != null).ToList();
            if (pieces.Count == 0) yield break;
            // The leftmost piece is the one whose left edge is least, and the rightmost is the one
            // whose right edge is greatest. They can be the same piece.
            var left = pieces.OrderBy(k => k.EdgeU(-1, 0.5f)).First();
            var right = pieces.OrderBy(k => k.EdgeU(+1, 0.5f)).Last();
            const string bank = "sledkit_bank";
            Part(left, -1, bank);
            Part(right, +1, bank);
            yield return null;     // one frame per row
        }

        private GameObject Pad(string prefab, KitPiece k, float s)
        {
            var pf = ZNetScene.instance.GetPrefab(prefab);
            ZNetView.m_forceDisableInit = true;
            // u is centred across the piece at s: its left edge plus half its width there.
            var u = k.EdgeU(-1, s) + k.WidthAt(s) * 0.5f;
            var t = UnityEngine.Object.Instantiate(pf, k.World(s, u, 0.2f), Quaternion.LookRotation(k.World(s + 0.05f, u, 0f) - k.World(s - 0.05f, u, 0f)));
            ZNetView.m_forceDisableInit = false;
            TrackPlacement.AlignPad(t.transform);
            var pos = t.transform.position; var rot = t.transform.rotation;
            UnityEngine.Object.Destroy(t);
            var o = Place(pf, pos, rot);
            _built.Add(o);
            return o;
        }

        // ---- the builds we show off --------------------------------------

        // The narrow toboggan run, the wide one and the mixed one, each built and ridden in turn, with no
        // placement cost.
        private IEnumerator KitShow(Player p, Vector3 c)
        {
            TrackBed.Suppress = true;
            p.m_noPlacementCost = true;
            yield return Safe(ShowSmall(p, c));
            yield return Safe(ShowBig(p, c));
            yield return Safe(ShowMixed(p, c));
            TrackBed.Suppress = false;
        }

        // The narrow toboggan run: swings left and right, banks on every plate, a lip round each curve's outside and
        // straw at the foot. Filmed, it's left standing; otherwise a wooden sled rides it down.
        private IEnumerator ShowSmall(Player p, Vector3 c)
        {
            var line = new List<Way>();

            var t = Kit("sledkit_straight", c + new Vector3(-40f, 18f, -50f), 20f, true);
            var all = new List<KitPiece> { t };
            AddLine(line, t, 0f);
            string[] run = { "down5", "down5", "straight", "left22_down5", "left22", "straight", "right22_down5",
                "right22", "right22", "straight", "left22", "up5", "up5" };
            foreach (var sh in run) { t = Next(t, sh); all.Add(t); AddLine(line, t, 0f); }
            for (int i = 0; i < 3; i++) { t = NextPiece(t, "sledkit_straw"); all.Add(t); AddLine(line, t, 0f, true); }
            // Each piece is banked on its own, so both of its edges get a bank.
            foreach (var k in all) yield return Banks(new[] { k });    // banks on the exposed sides, a frame apart

            // A lip on the bank round each curve's outside.
            int lips = 0;
            // The outside of a curve is the side opposite the sign of Turn.
            foreach (var k in all.Where(k => k.Shape.Turn != 0))
                if (Part(k, k.Shape.Turn > 0 ? -1 : +1, "sledkit_lip") != null) lips++;

            yield return new WaitForSeconds(1.0f);
            // When filming, the run is left standing, with no checks and no ride.
            if (_play) yield break;

            Check(all.All(k => k != null), "kit show small: a narrow toboggan run, " + all.Count + " plates with banks");
            var curved = all.First(k => k.Shape.Turn != 0);
            var edge = curved.EdgeTop(curved.Shape.Turn > 0 ? -1 : +1);
            // The lip must curl inward: its top over 0.8 m up and under 1 m out from the edge.
            Check(lips == all.Count(k => k.Shape.Turn != 0) && edge.x < 1f && edge.y > 0.8f,
                "kit show small: a lip on the bank round every curve's outside, curling in ("
                + lips + " lips, top " + edge.y.ToString("0.00") + " m up, " + edge.x.ToString("0.00") + " m out)");
            yield return MainShot("show_small", Look(all[7].transform.position, 200f, 22f, 12f));
            yield return MainShot("show_small_lip", Look(curved.World(0.5f, 0f, 0.5f), curved.transform.eulerAngles.y + 160f, 5f, 2f));

            // A wooden sled rides it down.
            var toboggan = Spawn("wood", line[4].P + Vector3.up * 0.3f, Yaw(line[4].F));
            yield return Board(p, toboggan);
            RideResult small = default;
            yield return RideLine(p, toboggan, line, _ => 0f, 60f, x => small = x, trace: "show small");
            // Each plate gives 16 line points, so index / 4 is 4 per plate. Here 14 plates come
            // before the straw, giving 224 / 4 = 56.
            float straw0 = line.FindIndex(w => w.Straw) * (1f / 4f);
            // Top is multiplied by 3.6 to convert m/s to km/h, e.g. 10 m/s gives 36 km/h.
            _report.Add("kit show small: wooden sled rode " + small.End.ToString("0") + " m (straw from "
                + straw0.ToString("0") + "), top " + (small.Top * 3.6f).ToString("0") + " km/h, seated "
                + small.Seated + ", whole " + small.Whole);
            // The ride may stop up to 6 short of where the straw begins.
            Check(small.Seated && small.Whole && small.End >= straw0 - 6f,
                "kit show small: a wooden sled rides the narrow run down its swings (" + (small.Top * 3.6f).ToString("0") + " km/h)");
            yield return StandUp(p);
            Kill(toboggan);
            ClearRun();
        }

        // The mixed run: a steep drop, a boost pad on a straight, a loop, then a run-out widened by wedges to three
        // plates with straw at the foot. Filmed, it starts one plate further on and is left standing with gates and
        // a bob parked at its start; otherwise a bob rides it down.
        private IEnumerator ShowMixed(Player p, Vector3 c)
        {
            var line = new List<Way>();

            var t = Kit("sledkit_straight", c + new Vector3(45f, 34f, -75f), 0f, true);
            var all = new List<KitPiece> { t };
            AddLine(line, t, 0f);
            KitPiece boosted = null;
            string[] run = { "down22", "down22", "straight", "straight", "straight", "straight", "straight",
                "straight", "straight", "up22", "up22", "straight" };
            // When filming, an extra straight leads in, so every later piece sits one plate
            // further on.
            IEnumerable<string> shapes = _play ? new[] { "straight" }.Concat(run) : run;
            foreach (var sh in shapes)
            {
                t = Next(t, sh); all.Add(t); AddLine(line, t, 0f);
                // The count guard skips the lead-in and the first straights after the drop. Either
                // way the boost lands on all[5].
                if (sh == "straight" && boosted == null && all.Count > 5) boosted = t;   // the boost's straight
            }
            for (int i = 0; i < 8; i++) { t = Next(t, "loop_right"); all.Add(t); AddLine(line, t, 0f); }
            t = Next(t, "straight"); all.Add(t); AddLine(line, t, 0f);
            // Banks go on the drop, straights and loop alike.
            foreach (var k in all) yield return Banks(new[] { k });

            Pad("sledpad_boost", boosted, 0.3f);

            // Out of the loop the run widens: wedges either side, then three plates wide down into the straw.
            var wide = new List<KitPiece> { null, Next(t, "straight"), null };
            wide[0] = Beside(wide[1], -1, "sledkit_wedge_out_left");
            wide[2] = Beside(wide[1], +1, "sledkit_wedge_out_right");
            Part(wide[0], -1, "sledkit_bank");
            Part(wide[2], +1, "sledkit_bank");
            AddLine(line, wide[1], 0f);

            var three = new List<KitPiece> { null, Next(wide[1], "straight"), null };
            three[0] = Beside(three[1], -1, "sledkit_straight");
            three[2] = Beside(three[1], +1, "sledkit_straight");
            yield return Banks(three);
            AddLine(line, three[1], 0f);
            for (int i = 0; i < 3; i++)
            {
                three = three.Select(k => NextPiece(k, "sledkit_straw")).ToList();
                yield return Banks(three);
                AddLine(line, three[1], 0f, true);
            }

            yield return new WaitForSeconds(1.0f);
            if (_play)
            {
                // The start gate goes on all[1], which when filming is the added lead-in straight.
                Name(KitGateAt("sledkit_gate_start", all[1]).gameObject, "Loop");
                Name(KitGateAt("sledkit_gate_finish", t).gameObject, "Loop");
                BoardBeside(three[2], +1, "Loop");
                ParkOn(all[0], new[] { "bob" });
                yield break;
            }

            Check(all.All(k => k != null) && three.All(k => k != null),
                "kit show mixed: a narrow steep run with a boost and a loop, opening into a wide run-out");
            // all[Count - 5] sits among the eight loop pieces.
            yield return MainShot("show_mixed", Look(all[all.Count - 5].transform.position, 120f, 30f, 10f));
            var sled = Spawn("bob", line[4].P + Vector3.up * 0.3f, Yaw(line[4].F));
            yield return Board(p, sled);
            RideResult result = default;
            yield return RideLine(p, sled, line, _ => 0f, 60f, x => result = x, trace: "show mixed");
            float straw = line.FindIndex(w => w.Straw) * (1f / 4f);
            _report.Add("kit show mixed: bob rode " + result.End.ToString("0") + " m (straw from " + straw.ToString("0") + "), top " + (result.Top * 3.6f).ToString("0")
                + " km/h, in the air " + result.Air.ToString("0.0") + " s, seated " + result.Seated + ", whole " + result.Whole);
            Check(result.Seated && result.Whole && result.End >= straw - 6f,
                  "kit show mixed: a bob rides the boost, the loop and out into the wide run-out (" + (result.Top * 3.6f).ToString("0") + " km/h)");

            yield return StandUp(p);
            Kill(sled);
            ClearRun();
        }

        // ---- ground near and on a slope ----------------------------------

        // The steepest sample of mountain ground within `reach` of `c`, sampled every 6 m.
        private static Vector3 SteepestNear(Vector3 c, float reach, out float slope)
        {
            // If no sample is mountain ground, this returns c itself with slope 0.
            slope = 0f;
            var found = c;
            var world = WorldGenerator.instance;
            // The grid steps 6 m, so a reach of 30 gives 11 × 11 = 121 samples.
            for (float dx = -reach; dx <= reach; dx += 6f) for (float dz = -reach; dz <= reach; dz += 6f)
            {
                float x = c.x + dx, z = c.z + dz;
                if (world.GetBiome(x, z, 0.02f, false) != Heightmap.Biome.Mountain) continue;
                // Central differences 4 m wide. For example, hx = 2 and hz = 0 give atan(2 / 4) ≈
                // 26.6°.
                float hx = world.GetHeight(x + 2f, z) - world.GetHeight(x - 2f, z);
                float hz = world.GetHeight(x, z + 2f) - world.GetHeight(x, z - 2f);
                float s = Mathf.Atan(new Vector2(hx, hz).magnitude / 4f) * Mathf.Rad2Deg;
                if (s > slope) { slope = s; found = new Vector3(x, world.GetHeight(x, z), z); }
            }
            return found;
        }

        // True when a piece placed there would stand inside something solid — other than the run itself, players,
        // creatures, sleds, or what can be cleared away (trees, logs, rocks, pickables).
        private static bool Blocked(Vector3 at, float yaw, string id)
        {
            var spec = TrackSpec.Find(id);
            var rot = Quaternion.Euler(0f, yaw, 0f);
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small");
            // There are five probes, at s = 0, 0.25, 0.5, 0.75 and 1. The 1.001 keeps the last one
            // despite float drift.
            for (float s = 0f; s <= 1.001f; s += 0.25f)
            {
                spec.PointAt(s, out float x, out float y, out float z);
                // Each probe is a 0.9 m sphere raised 0.8, so the bottom of the sphere touches
                // about 0.1 below the piece's line.
                var q = at + rot * new Vector3(x, y, z) + Vector3.up * 0.8f;
                foreach (var col in Physics.OverlapSphere(q, 0.9f, mask, QueryTriggerInteraction.Ignore))
                {
                    // The run's own colliders never count as blocking.
                    if (col == null || SledTrack.Of(col) != null) continue;
                    if (col.GetComponentInParent<Player>() != null || col.GetComponentInParent<TreeBase>() != null
                        || col.GetComponentInParent<TreeLog>() != null || col.GetComponentInParent<Destructible>() != null
                        || col.GetComponentInParent<MineRock>() != null || col.GetComponentInParent<MineRock5>() != null
                        || col.GetComponentInParent<Pickable>() != null || col.GetComponentInParent<Character>() != null
                        || col.GetComponentInParent<Sled>() != null) continue;
                    return true;
                }
            }
            return false;
        }

        // How steeply the ground drops over `metres` ahead along `yaw`, in degrees.
        private static float GroundSlopeAhead(Vector3 at, float yaw, float metres)
        {
            var dir = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            float near = ZoneSystem.instance.GetGroundHeight(at);
            float far = ZoneSystem.instance.GetGroundHeight(at + dir * metres);
            // The result is positive when the ground falls away ahead. For example, ground 3 m
            // lower 12 m on gives atan2(3, 12) ≈ 14°.
            return Mathf.Atan2(near - far, metres) * Mathf.Rad2Deg;
        }

        // The profile that fits the ground best at `at`: straight, crest or dip from `slope`, scored by how far the
        // piece and a point past its far end stand above the ground, how its far slope matches the ground ahead, and
        // how close its end sits to the ground.
        private static string BestFit(Vector3 at, float yaw, float slope)
        {
            // For slope 20 the candidates are "straight_20", "crest_20_30" and "dip_20_10". A
            // crest is offered only below 80 and a dip only above 0.
            var names = new List<string> { "straight_" + slope };
            if (slope < 80) names.Add("crest_" + slope + "_" + (slope + 10));
            if (slope > 0) names.Add("dip_" + slope + "_" + (slope - 10));
            float over = at.y - ZoneSystem.instance.GetGroundHeight(at);
            // Standing high steepens the target: 1.15 m over the ground adds the full 12°, and
            // 0.15 m over adds none.
            float dropAhead = GroundSlopeAhead(at, yaw, 12f) + Mathf.Clamp((over - 0.15f) * 12f, -12f, 12f);
            var rot = Quaternion.Euler(0f, yaw, 0f);
            string pick = names[0];
            float best = float.MaxValue;
            foreach (var name in names)
            {
                var spec = TrackSpec.Find(name);
                float worst = float.MaxValue, nose = 0f;
                // The lowest clearance over the ground along the piece, and the clearance at its end.
                for (float s = 0.25f; s <= 1.001f; s += 0.25f)
                {
                    spec.PointAt(s, out float lx, out float ly, out float lz);
                    var p = at + rot * new Vector3(lx, ly, lz);
                    float o = p.y - ZoneSystem.instance.GetGroundHeight(p);
                    worst = Mathf.Min(worst, o);
                    nose = o;
                }
                spec.PointAt(1f, out float fx, out float fy, out float fz);
                float pitch = spec.Slope1 * Mathf.Deg2Rad;   // the far end's slope, carried 4 m on
                // A point 4 m past the end, following Slope1. For Slope1 = 20 it sits about 1.46 m
                // lower than the end.
                var edge = at + rot * (new Vector3(fx, fy, fz) + new Vector3(0f, -Mathf.Tan(pitch) * 4, 4f));
                // The point past the end is given 0.3 of leeway before it counts as the lowest.
                worst = Mathf.Min(worst, (edge.y - ZoneSystem.instance.GetGroundHeight(edge)) + 0.3f);
                // Pieces steeper than 40° may sink only 0.1 below the ground; others may sink 1.5.
                float drop = Mathf.Max(spec.Slope0, spec.Slope1) > 40f ? -0.1f : -1.5f;
                // Sinking too deep costs at least 100, plus 10 per metre below (e.g. -2 gives
                // 120), so it outweighs the other terms. Slope mismatch costs 0.1 per degree, and
                // the end's clearance costs 1 per metre away from 0.1.
                float score = (worst < drop ? 100f - worst * 10f : 0f)      // buried under the ground
                    + Mathf.Abs(spec.Slope1 - dropAhead) * 0.1f + Mathf.Abs(nose - 0.1f);   // the ground ahead
                if (score < best) { best = score; pick = name; }
            }
            return pick;
        }
    }
}
