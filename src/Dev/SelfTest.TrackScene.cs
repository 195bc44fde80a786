/*
 * Runs in-game self-tests for sled runs and records each result as a line in _report or through
 * Check. TrackScene drives them in order: build checks on the registered pieces, snap checks using
 * the game's own snapping, then rides of each requested course with each requested sled. Every
 * object placed for a test goes into _built, and ClearRun or the snap check destroys it over the
 * network. RideCourse keeps the laid course and its waypoints in _line, _lineMain and _lineCourse,
 * so several sleds ride one build of a course. ClearRun resets that cache and _bestSeen. StackEnd
 * is a separate check of how a kit lip ends together with its wall.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Jotunn.Managers;
using Sledding.Core;
using Sledding.Gameplay;
using Sledding.Track;
using Sledding.Track.Kit;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Sledding.Dev;

public partial class SelfTest : MonoBehaviour
{
    private readonly List<string> _report = new List<string>();
    private readonly Dictionary<string, (float camera, float sled, float tilt, float cameraTurn)> _jitter = new Dictionary<string, (float, float, float, float)>();
    /// <summary>
    /// Objects placed by Lay and TrackSnapChecks; each is later destroyed through its ZNetView so
    /// the removal reaches every peer.
    /// </summary>
    private readonly List<GameObject> _built = new List<GameObject>();

    /// <summary>
    /// Builds a five-piece kit run: a straight, two right22 turns and two straights. It banks every
    /// piece, then puts a 60 wall and a lip on side -1 of the two turned pieces only, and checks
    /// that the lip drops with the wall where the wall stops.
    /// </summary>
    private IEnumerator StackEnd(Player p)
    {
        Vector3 near = new Vector3(-170, 0, 42);
        yield return StartCoroutine(Travel(p, near + new Vector3(0, 0, -6)));
        // The course starts from a flat spot near a fixed meadow point, and an area of 50 is
        // cleared around it first.
        Vector3 root = FlatSpot(near, 14, 0.8f);
        ClearArea(root, 50);
        // Placement costs are waived and the track bed is off while the test course is built;
        // both are restored at the end.
        TrackBed.Suppress = true;
        p.m_noPlacementCost = true;
        // Each further piece is chained onto the end of the previous one by Next, so 'first' ends
        // up as the last piece laid.
        KitPiece first = Kit("sledkit_straight", root + new Vector3(-6, 1.2f, -6), 0, true);
        List<KitPiece> all = new List<KitPiece> { first };
        foreach (string turn in new[] { "right22", "right22", "straight", "straight" })
        {
            first = Next(first, turn);
            all.Add(first);
        }
        // Banks are added one piece at a time, each call waiting for its own coroutine to finish.
        foreach (KitPiece k in all)
            yield return StartCoroutine(Banks(new[] { k }));
        foreach (KitPiece k in all.Where(k => k.Shape.Turn != 0))
        {
            Part(k, -1, "sledkit_wall_60");
            Part(k, -1, "sledkit_lip");
        }
        // One second passes before the lip is looked up, so the kit pieces placed above are in
        // place first.
        yield return new WaitForSeconds(1);
        // all[2] is the second right22, the last turned piece, so the wall ends at its far end.
        KitPiece last = all[2];
        // The lip is found among all built kit pieces as the side piece of kind Lip that shares
        // this piece's path.
        KitPiece lip = KitPiece.Built
            .Where(k => k != null && k.IsSide && k.m_kind == KitKind.Lip && k.SamePath(last))
            .FirstOrDefault();
        // rim starts at float.MinValue and rises to the highest lip vertex near the end; it stays
        // there if no such vertex is found.
        float rim = float.MinValue;
        if (lip != null)
        {
            Mesh mesh = lip.GetComponentsInChildren<MeshFilter>().Select(f => f.sharedMesh).FirstOrDefault(x => x != null);
            // far is the point on edge -1 at the very end (u = 1) of the last turned piece, at
            // height 0.
            Vector3 far = last.World(1f, last.EdgeU(-1, 1f), 0f);
            foreach (Vector3 v in mesh != null ? mesh.vertices : new Vector3[0])
            {
                Vector3 w = lip.transform.TransformPoint(v);
                // Only vertices within 1.3 m of far, measured flat in x and z, count; their height
                // over far is what is kept.
                if (new Vector2(w.x - far.x, w.z - far.z).magnitude < 1.3f)
                    rim = Mathf.Max(rim, w.y - far.y);
            }
        }
        // where the wall ends, the lip on it has to come down with it: to the bank, not to the wall
        Vector2 capTop = KitModel.Top(KitKind.Bank, 90, Vector2.zero);
        _report.Add(string.Format("stackend: lip found {0}, its top near the end {1:0.00} m over the plate (bank top {2:0.00})",
            lip != null, rim, capTop.y));
        // The lip top may reach at most 0.35 m over a 90 bank's top. For example, with a bank top
        // of 0.50 m, a rim of 0.80 m passes and 0.90 m fails.
        Check(lip != null && rim < capTop.y + 0.35f,
            $"stackend: where the wall ends the lip on it comes down with it (top {rim:0.00} m near the end, bank {capTop.y:0.00} m)");
        // The close shot looks at a point 0.6 m up at the end of the wall, turned 120 degrees from
        // the piece's heading.
        Vector3 station = last.World(1f, last.EdgeU(-1, 1f), 0.6f);
        yield return StartCoroutine(MainShot("stackend", Look(station, last.transform.eulerAngles.y + 120f, 6f, 1.5f)));
        yield return StartCoroutine(MainShot("stackend_far", Look(all[1].World(1f, 0, 0), last.transform.eulerAngles.y + 150f, 12f, 4f)));
        ClearRun();
        TrackBed.Suppress = false;
        p.m_noPlacementCost = false;
    }

    /// <summary>
    /// Also forgets the cached course and the best time seen, so the next RideCourse lays its
    /// course again.
    /// </summary>
    private void ClearRun()
    {
        foreach (GameObject g in _built)
        {
            if (g != null)
                g.GetComponent<ZNetView>()?.Destroy();
        }
        _built.Clear();
        _lineCourse = null;
        _bestSeen = 0;
    }

    // ---------- sledding ----------

    private IEnumerator TrackScene(Player p)
    {
        // Entry point for the run tests: piece checks, then snap checks, then rides.
        TrackBuildChecks();
        yield return null;
        // Uses the same meadow point as StackEnd; an area of 70 is cleared for the longer courses.
        Vector3 spot = FlatSpot(new Vector3(-170, 0, 42), 14, 0.8f);
        yield return StartCoroutine(Travel(p, spot + new Vector3(0, 0, -6)));
        ClearArea(spot, 70);
        // The snap checks run 10 m east and north of the spot and 3 m up.
        yield return StartCoroutine(Safe(TrackSnapChecks(p, spot + new Vector3(10, 3, 10))));
        // RUNSLEDS and COURSE are comma lists, defaulting to the wood and great sleds on courses A
        // and B.
        string sleds = Var("RUNSLEDS");
        if (string.IsNullOrEmpty(sleds))
            sleds = "wood,great";
        string courses = Var("COURSE");
        if (string.IsNullOrEmpty(courses))
            courses = "A,B";
        foreach (string course in courses.Split(','))
        {
            string name = course.Trim();
            // Names other than A to D are skipped without a report line.
            if (name != "A" && name != "B" && name != "C" && name != "D")
                continue;
            foreach (string sled in sleds.Split(','))
                yield return StartCoroutine(Safe(RideCourse(p, spot, name, sled.Trim())));
            // Clearing after each course empties _lineCourse, so the next course is laid fresh.
            ClearRun();
            yield return new WaitForSeconds(0.5f);
        }
    }

    /// <summary>
    /// A spec counts as good only if every condition below holds: prefab registered, hammer
    /// membership matching shouldBeIn, an icon, at least 8 snap points, a MeshCollider, a SledTrack
    /// carrying this same spec, clip-everything set and a non-empty cost.
    /// </summary>
    private void TrackBuildChecks()
    {
        var tools = ObjectDB.instance.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
        int good = 0;
        foreach (TrackSpec t in TrackSpec.All)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(t.Prefab);
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            var snaps = new List<Transform>();
            piece?.GetSnapPoints(snaps);
            // ramps and humps are always in the build menu; the other run pieces only while the config asks for them
            bool shouldBeIn = t.Kind == TrackKind.Ramp || t.Kind == TrackKind.Mogul || Cfg.ClassicRunPieces.Value;
            // The hammer test compares with shouldBeIn, so a piece that is in the hammer when it
            // should not be fails as well.
            if (prefab != null && tools != null && tools.m_pieces.Contains(prefab) == shouldBeIn &&
                piece.m_icon != null && snaps.Count >= 8 && prefab.GetComponent<MeshCollider>() != null &&
                prefab.GetComponent<SledTrack>()?.Spec == t && piece.m_clipEverything && piece.m_resources.Length > 0)
                good++;
            // Pieces with an icon have it saved as a PNG; pieces without one get a diagnostic line
            // instead.
            if (piece?.m_icon != null)
                SavePng(piece.m_icon.texture, Path.Combine(_out, "icons", t.Prefab + ".png"));
            else
                _report.Add($"track: {t.Prefab} registered {prefab != null}, in hammer {tools?.m_pieces.Contains(prefab)}, icon {piece?.m_icon != null}, snaps {snaps.Count}, collider {prefab?.GetComponent<MeshCollider>() != null}");
            // curve_right_10 serves as a sample, with its name, category, cost, station and
            // collider vertex count written out.
            if (prefab != null && t.Id == "curve_right_10")
            {
                _report.Add($"track: {t.Prefab} '{Localization.instance.Localize(piece.m_name)}' category {piece.m_category} cost {string.Join(",", piece.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount))} station {piece.m_craftingStation?.name}, verts {prefab.GetComponent<MeshCollider>().sharedMesh.vertexCount}");
            }
        }
        Check(good == TrackSpec.All.Length,
            $"track: all {TrackSpec.All.Length} run pieces registered with icon, snap points and a mesh collider, in the hammer only the ramps and the hump ({good})");
        // every piece of the run kit is in the hammer too, each with an icon and a cost
        List<string> kitIds = KitPieces.Entries.Select(e => e.Prefab).Concat(KitGate.Prefabs).Concat(KitBlock.Prefabs).ToList();
        // Besides counting good pieces, the predicate saves every icon it finds.
        int kg = kitIds.Count(id =>
        {
            GameObject pr = ZNetScene.instance.GetPrefab(id);
            Piece pp = pr != null ? pr.GetComponent<Piece>() : null;
            if (pp?.m_icon != null) SavePng(pp.m_icon.texture, Path.Combine(_out, "icons", id + ".png"));
            return pp != null && tools != null && tools.m_pieces.Contains(pr) && pp.m_icon != null && pp.m_resources.Length > 0;
        });
        Check(kg == kitIds.Count,
            $"track: all {kitIds.Count} pieces of the run kit in the hammer, with icon and cost ({kg})");
        // render a few run pieces from several angles to compare icon views
        if (Var("ICONTEST") == "1")
        {
            // Six pieces at four angles each give 24 images, named id_pitch_yaw. The yaw is
            // applied first and the pitch after it.
            foreach (string id in new[] { "straight_20", "crest_0_10", "dip_20_10", "kicker", "curve_left_10", "brake" })
            {
                TrackModel m = TrackModel.Create(TrackSpec.Find(id));
                foreach ((float pitch, float yaw) in new[] { (12f, 250f), (20f, 235f), (25f, 220f), (18f, 290f) })
                {
                    var icon = Pieces.RenderIcon(m.Root, Quaternion.Euler(pitch, 0, 0) * Quaternion.Euler(0, yaw, 0));
                    if (icon != null)
                        SavePng(icon.texture, Path.Combine(_out, "iconviews", $"{id}_{pitch:0}_{yaw:0}.png"));
                }
                // Each preview model is destroyed once its four views are rendered.
                UnityEngine.Object.Destroy(m.Root);
            }
        }
    }

    /// <summary>
    /// Calls Player's non-public FindClosestSnapPoints by reflection. Each piece that is not an
    /// Entry and has a default In is tested as a ghost held just off the end of a straight_10 and
    /// of a curve_left_10.
    /// </summary>
    private IEnumerator TrackSnapChecks(Player p, Vector3 at)
    {
        MethodInfo find = typeof(Player).GetMethod("FindClosestSnapPoints", BindingFlags.Instance | BindingFlags.NonPublic);
        int ghostLayer = LayerMask.NameToLayer("ghost");
        int good = 0;
        int total = 0;
        float worst = 0;
        foreach (string baseId in new[] { "straight_10", "curve_left_10" })
        {
            TrackSpec spec = TrackSpec.Find(baseId);
            // The base piece is turned 30 degrees so the check does not depend on axis-aligned
            // placement.
            GameObject placed = Place(ZNetScene.instance.GetPrefab(spec.Prefab), at, Quaternion.Euler(0, 30, 0));
            _built.Add(placed);
            SledTrack track = placed.GetComponent<SledTrack>();
            // end and rot are where the next piece should start, in world space.
            Vector3 end = placed.transform.TransformPoint(track.m_endPos);
            Quaternion rot = placed.transform.rotation * Quaternion.Euler(0, track.m_endYaw, 0);
            yield return new WaitForFixedUpdate();
            foreach (TrackSpec next in TrackSpec.All)
            {
                if (next.Kind == TrackKind.Entry || next.In != default)
                    continue;
                GameObject prefab = ZNetScene.instance.GetPrefab(next.Prefab);
                // The ghost is created with ZNetView init disabled and stays local; the flag is
                // set back at once.
                ZNetView.m_forceDisableInit = true;
                // The ghost sits 0.2 m to the left of the end, 0.1 m above it and 0.3 m behind it,
                // inside the 0.5 m search radius.
                GameObject ghost = UnityEngine.Object.Instantiate(prefab, end - rot * new Vector3(0.2f, -0.1f, 0.3f), rot);
                ZNetView.m_forceDisableInit = false;
                foreach (Transform child in ghost.GetComponentsInChildren<Transform>(true))
                    child.gameObject.layer = ghostLayer;
                // Slots 2 and 3 receive the ghost's own snap point and the target snap point when
                // the call returns.
                object[] args = { ghost.transform, 0.5f, null, null, new List<Piece>() };
                bool snapped = find != null && (bool)find.Invoke(p, args);
                float off = float.MaxValue;
                if (snapped)
                {
                    Transform own = (Transform)args[2];
                    // The ghost origin after alignment is the target point minus the own point's
                    // offset from the origin; off is its distance from the true end.
                    off = Vector3.Distance(((Transform)args[3]).position - (own.position - ghost.transform.position), end);
                }
                total++;
                // Within 1 cm counts as a snap. A missed snap keeps off at float.MaxValue, which
                // then shows up as the worst.
                if (off < 0.01f)
                    good++;
                else
                    _report.Add("track snap: " + next.Id + " after " + baseId + ": " + (snapped ? $"{off:0.00} m off" : "no snap"));
                worst = Mathf.Max(worst, off);
                UnityEngine.Object.Destroy(ghost);
            }
        }
        Check(good == total,
            $"track snap: every piece snaps onto the end of a straight and of a curve with the game's own snapping ({good}/{total}, worst {worst:0.000} m)");
        // Clears the placed bases the same way ClearRun does, but leaves the course cache alone.
        foreach (GameObject g in _built)
        {
            if (g != null)
                g.GetComponent<ZNetView>()?.Destroy();
        }
        _built.Clear();
    }

    /// <summary>
    /// Places pieces end to end and appends a waypoint every 0.25 m along each one. A piece with
    /// Run 10 gives 40 waypoints. After each piece, 'at' and 'rot' move to its end position and end
    /// yaw.
    /// </summary>
    private List<Way> Lay(IEnumerable<string> ids, Vector3 at, float yaw, List<Way> line)
    {
        Quaternion rot = Quaternion.Euler(0, yaw, 0);
        foreach (string id in ids)
        {
            TrackSpec spec = TrackSpec.Find(id);
            GameObject prefab = spec != null ? ZNetScene.instance.GetPrefab(spec.Prefab) : null;
            // An unknown id is reported and skipped; the next piece then goes where this one would
            // have started.
            if (prefab == null)
            {
                _report.Add("track: no piece " + id);
                continue;
            }
            GameObject placed = Place(prefab, at, rot);
            _built.Add(placed);
            for (float u = 0; u < 1; u += 0.25f / spec.Run)
            {
                spec.PointAt(u, out float x, out float y, out float z);
                float heading = spec.HeadingAt(u);
                spec.BanksAt(u, out float left1, out float right1, out float left2, out float right2);
                // The allowed half-width is the floor half plus the wider of the two banks, plus a
                // 0.25 m margin.
                float half = spec.FloorHalfAt(u) + Mathf.Max(TrackSpec.BankWidth(left1, left2), TrackSpec.BankWidth(right1, right2)) + 0.25f;
                line.Add(new Way
                {
                    P = placed.transform.TransformPoint(new Vector3(x, y, z)),
                    F = rot * Quaternion.Euler(0, heading, 0) * Vector3.forward,
                    Straw = spec.Kind == TrackKind.Brake,
                    Half = half
                });
            }
            SledTrack track = placed.GetComponent<SledTrack>();
            at = placed.transform.TransformPoint(track.m_endPos);
            rot *= Quaternion.Euler(0, track.m_endYaw, 0);
        }
        return line;
    }

    /// <summary>
    /// Returns the waypoint count of the main course; B's landing waypoints follow after it. An
    /// unknown name lays course A.
    /// </summary>
    private int LayCourse(string course, Vector3 start, float yaw, List<Way> line)
    {
        Lay(course == "B" ? CourseB : course == "C" ? CourseC : course == "D" ? CourseD : CourseA, start, yaw, line);
        int main = line.Count;
        if (course == "B")
        {
            Way end = line[line.Count - 1];
            // B's landing starts 3 m past the last waypoint along its heading and 0.5 m lower,
            // turned to the start yaw and not to the run's final heading.
            Lay(CourseBLanding, end.P + end.F * 3f - Vector3.up * 0.5f, yaw, line);
        }
        return main;
    }

    /// <summary>
    /// Rides one sled down a course with scripted steering, logs progress, landings and drift, and
    /// checks the finish, damage and gate timing.
    /// </summary>
    private IEnumerator RideCourse(Player p, Vector3 spot, string course, string id)
    {
        if (_lineCourse != course)
        {
            ClearRun();
            float yaw = 0;
            Vector3 start = spot - Vector3.forward * 20f;
            List<Way> trial = new List<Way>();
            TrackBed.Suppress = true;
            // A trial layout, with the track bed off, measures how far the lowest waypoint sits
            // above the ground.
            LayCourse(course, start, yaw, trial);
            float lowest = trial.Min(w => w.P.y - ZoneSystem.instance.GetGroundHeight(w.P));
            ClearRun();
            // Two frames pass so the trial pieces are gone before the real ones are placed.
            yield return null;
            yield return null;
            TrackBed.Suppress = false;
            // The real course is raised so its lowest waypoint is 1.5 m above ground. A lowest
            // value of -2.0 m lifts the start by 3.5 m.
            start.y += 1.5f - lowest;
            _line = new List<Way>();
            _lineMain = LayCourse(course, start, yaw, _line);
            _lineCourse = course;
            float clearance = _line.Min(w => w.P.y - ZoneSystem.instance.GetGroundHeight(w.P));
            _report.Add(string.Format("track {0}: {1} pieces, {2:0} m of run, {3:0.0} m down, lowest {4:0.0} m above the meadow",
                course, _built.Count, _line.Count * 0.25f, _line[0].P.y - _line[_line.Count - 1].P.y, clearance));
            yield return new WaitForSeconds(2);
        }
        List<Way> line = _line;
        int mainCount = _lineMain;
        // Only the wood sled takes the overview and close shots, so each course is shot once.
        if (id == "wood")
        {
            Vector3 middle = line[line.Count / 2].P;
            yield return StartCoroutine(MainShot("track_" + course + "_overview", Look(middle, 200f, 34f, 22f)));
            yield return StartCoroutine(MainShot("track_" + course + "_close", Look(line[Mathf.Min(line.Count - 1, 70)].P, 120f, 7f, 3f)));
        }
        // The ride starts at waypoint 2, with the sled 0.3 m up and facing along the line.
        Way w0 = line[2];
        Sled s = Spawn(id, w0.P + Vector3.up * 0.3f, Yaw(w0.F));
        Sled.TestTrace = Var("TRACE") == "1";
        yield return new WaitForSeconds(0.5f);
        // The player stands 1.2 m to the right of the start before sitting down.
        Vector3 beside = w0.P + Vector3.Cross(Vector3.up, w0.F) * 1.2f + Vector3.up * 0.3f;
        p.transform.position = beside;
        p.m_body.position = beside;
        p.m_body.linearVelocity = Vector3.zero;
        yield return StartCoroutine(Sit(p, s, 0));
        // Health is topped up before the baselines are taken, so damage is measured from full.
        p.SetHealth(p.GetMaxHealth());
        float sled0 = Health(s);
        float hp0 = p.GetHealth();
        Check(p.IsAttached(), "track " + course + " " + id + ": seated at the start");
        Rigidbody body = s.GetComponent<Rigidbody>();
        float t0 = Time.time;
        float top = 0;
        float air = 0;
        float maxOff = 0;
        float maxBank = 0;
        float nextLog = 0;
        float still = 0;
        int idx = 2;
        int landings = 0;
        int offRun = 0;
        Landing lastL = s.LastLanding;
        bool shot = false;
        // The ride stops after 80 s, when the sled is gone, when it stays still or when the rider
        // leaves it.
        while (Time.time - t0 < 80f && s != null)
        {
            float t = Time.time - t0;
            Vector3 pos = s.transform.position;
            // idx only moves forward, to the nearest of the next 40 waypoints (10 m), so a loop in
            // the course cannot pull it back.
            for (int i = idx; i < Mathf.Min(line.Count, idx + 40); i++)
            {
                if (Vector3.Distance(line[i].P, pos) < Vector3.Distance(line[idx].P, pos))
                    idx = i;
            }
            Way here = line[idx];
            // The aim point is 16 waypoints (4 m) ahead, flat. A 15 degree error steers at 0.5; 30
            // degrees or more steers fully. Forward push is given only for the first 2 s.
            Vector3 ahead = Vector3.ProjectOnPlane(line[Mathf.Min(line.Count - 1, idx + 16)].P - pos, Vector3.up);
            float steer = Vector3.SignedAngle(Vector3.ProjectOnPlane(s.transform.forward, Vector3.up).normalized, ahead, Vector3.up);
            Sled.TestMove = new Vector3(Mathf.Clamp(steer / 30f, -1f, 1f), 0, t < 2f ? 1f : 0f);
            FaceCamera(p, body.linearVelocity.sqrMagnitude > 1f ? body.linearVelocity : s.transform.forward);
            yield return new WaitForFixedUpdate();
            if (s == null)
                break;
            top = Mathf.Max(top, s.Speed);
            if (!s.Grounded)
                air += Time.fixedDeltaTime;
            Vector3 rel = pos - here.P;
            float side = Vector3.Dot(rel, Vector3.Cross(Vector3.up, here.F));
            // On course B, the stretch from 1 m before the main run's end to 4 m into the landing
            // is the jump, where sideways and height drift are not counted.
            bool overJump = course == "B" && idx >= mainCount - 4 && idx <= mainCount + 16;
            if (!overJump)
            {
                maxOff = Mathf.Max(maxOff, Mathf.Abs(side));
                maxBank = Mathf.Max(maxBank, rel.y);
                // A step counts as off the run when the sled is wider than the allowed half-width
                // or more than 0.6 m below the line.
                if (Mathf.Abs(side) > here.Half || rel.y < -0.6f)
                    offRun++;
            }
            // A landing is counted when the height of the last landing changes.
            if (s.LastLanding.Height != lastL.Height)
            {
                lastL = s.LastLanding;
                landings++;
                _report.Add(string.Format("track {0} {1}: landing at {2:0.0} s (piece {3:0} m), judged {4:0.0} m, damage {5:P0}",
                    course, id, t, idx * 0.25f, lastL.Height, lastL.SledDamage));
            }
            // nextLog rises by one each time, so progress is logged about once a second.
            if (t >= nextLog)
            {
                nextLog++;
                _report.Add(string.Format("track {0} {1} t {2:0}: at {3:0} m of {4:0}, speed {5:0.0}, off {6:0.00} up {7:0.00}, ground {8} {9}, hp {10:0}, seated {11}",
                    course, id, t, idx * 0.25f, line.Count * 0.25f, s.Speed, side, rel.y, s.Grounded, s.Ground, Health(s), p.IsAttached()));
            }
            // The ride shot is taken once, when the wood sled passes 40% of the waypoints.
            if (!shot && id == "wood" && idx > line.Count * 0.4f)
            {
                shot = true;
                yield return StartCoroutine(Shot("track_" + course + "_ride"));
            }
            // After 4 s, speeds under 0.3 m/s lasting 1.5 s count as stopped.
            if (t > 4f && s.Speed < 0.3f)
                still += Time.fixedDeltaTime;
            else
                still = 0;
            if (still > 1.5f || !p.IsAttached())
                break;
        }
        float rode = idx * 0.25f;
        float length = line.Count * 0.25f;
        float sledEnd = s != null ? Health(s) : 0f;
        _report.Add(string.Format("track {0}: {1} rode {2:0} of {3:0} m, top {4:0.0} m/s ({5:0} km/h), air {6:0.0} s, landings {7}, widest {8:0.00} m off the middle, {9:0.00} m up a bank, off the run {10} steps, sled {11:0}->{12:0}, rider {13:0}->{14:0} seated {15}",
            course, id, rode, length, top, top * 3.6f, air, landings, maxOff, maxBank, offRun, sled0, sledEnd, hp0, p.GetHealth(), p.IsAttached()));
        Check(s != null && p.IsAttached(), "track " + course + " " + id + ": still on the sled at the end");
        float straw = line.FindIndex(w => w.Straw) * 0.25f;
        // The sled must stop no more than 4 m before the straw starts and before the last 0.5 m.
        // With straw at 120 m and a 130 m run, any stop from 116 m to 129.5 m passes.
        Check(rode >= straw - 4f && rode < length - 0.5f,
            $"track {course} {id}: rode the whole run and stopped in the straw (at {rode:0} m, straw from {straw:0} to {length:0} m)");
        Check(offRun <= 10, $"track {course} {id}: never left the run ({offRun} steps beyond its walls)");
        Check(sledEnd >= sled0 - 0.5f, $"track {course} {id}: no damage ({sled0:0}->{sledEnd:0})");
        // The finish is the first built gate that is not a start gate.
        SledGate finish = _built.Where(g => g != null).Select(g => g.GetComponent<SledGate>()).FirstOrDefault(g => g != null && !g.IsStart);
        if (finish != null && s != null)
        {
            float time = s.LastRunSeconds;
            // _bestSeen takes the first time, then only shorter positive ones; the gate's record
            // must match it within 0.01 s.
            _bestSeen = _bestSeen <= 0f || (time > 0f && time < _bestSeen) ? time : _bestSeen;
            yield return new WaitForSeconds(0.5f);
            _report.Add(string.Format("track {0}: {1} timed {2:0.00} s; finish gate record {3:0.00} s by '{4}': '{5}'",
                course, id, time, finish.Best, finish.BestName, Flat(finish.GetHoverText())));
            Check(time > 3f && time < 80f, $"track {course} {id}: the gates timed the run ({time:0.00} s)");
            Check(Mathf.Abs(finish.Best - _bestSeen) < 0.01f && finish.BestName == p.GetPlayerName(),
                $"track {course} {id}: the finish keeps the best time ({finish.Best:0.00} s, best seen {_bestSeen:0.00} s) and who rode it");
        }
        // Scripted input is switched off before the rider stands up and the sled is removed.
        Sled.TestMove = null;
        yield return StartCoroutine(StandUp(p));
        Kill(s);
    }
}
