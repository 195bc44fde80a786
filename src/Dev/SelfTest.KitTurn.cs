/*
 * Runs the sled kit in play as a self-test: coroutines move the player, build pieces, steer the
 * hammer's placement ghost and record results through Check and _report. KitScene clears a flat
 * spot and runs the chosen kit sub-tests one after another. KitTurn places a straight plate and
 * calls Ghost repeatedly to hold the hammer's ghost near the plate's ends at given wheel steps and
 * snap points, checking where the ghost lands, how it is turned and whether it stays still. It
 * then checks the hammer's tab labels and adds a side wall and lip for screenshots. Ghost writes
 * the player's m_placeRotation and m_manualSnapPoint, so later steps depend on what each call
 * leaves there.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Sledding.Core;
using Sledding.Track.Kit;
using UnityEngine;

namespace Sledding.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        IEnumerator KitScene(Player p, Vector3 near)
        {
            // The player arrives 6 m toward -z of the spot first, so the spot and its surroundings
            // are loaded before the flat spot is searched for.
            yield return StartCoroutine(Travel(p, near + new Vector3(0f, 0f, -6f)));
            var spot = FlatSpot(near, 14f, 0.8f);
            ClearArea(spot, 90f);
            ClearStatic(spot, 140f);
            only = Var("KIT");
            // GetIgnoreLayerCollision is true when the physics engine skips contacts between the
            // two layers, and the check below requires that.
            var clip = Physics.GetIgnoreLayerCollision(LayerMask.NameToLayer("vehicle"), LayerMask.NameToLayer("piece_nonsolid"));
            Check(clip, $"kit: sleds pass through the layer of the side parts' backs (vehicle/piece_nonsolid ignored: {clip})");
            // Each sub-test is started only after the previous one has finished. The "grand" run
            // below uses only its own test and is not chosen through IsKitPartSelected.
            if (IsKitPartSelected("run")) yield return StartCoroutine(Safe(KitRun(p, spot)));
            if (IsKitPartSelected("loop")) yield return StartCoroutine(Safe(KitLoop(p, spot)));
            if (IsKitPartSelected("jitter")) yield return StartCoroutine(Safe(KitJitter(p, spot)));
            if (IsKitPartSelected("persist")) yield return StartCoroutine(Safe(KitPersist(p, spot)));
            if (IsKitPartSelected("show")) yield return StartCoroutine(Safe(KitShow(p, spot)));
            if (only.Contains("grand")) yield return StartCoroutine(Safe(KitGrand(p, spot)));
        }

        // With the hammer: a plate held beyond a run's end, turned along it, across it and back,
        // then each snap point chosen in turn; then the build tabs and the lip on a side wall.
        IEnumerator KitTurn(Player p)
        {
            var at = new Vector3(-170f, 0f, 42f);
            yield return StartCoroutine(Travel(p, at));
            var spot = FlatSpot(at, 14f, 0.8f);
            // The player stands 3 m along +x from the spot, so the plate is not built where the
            // player stands.
            yield return StartCoroutine(Travel(p, spot + new Vector3(3f, 0f, 0f)));
            ClearArea(spot, 40f);
            KitPiece plate = Kit("sledkit_straight", spot + new Vector3(0f, 0.6f, 0f), 0f, true);
            yield return new WaitForSeconds(0.5f);

            plate.EndPose(out Vector3 end, out Quaternion endRotation, out float endYaw);
            var start = plate.transform.position;
            // If AddItem returns null, nothing is equipped and the place-mode check below reports
            // it.
            var hammer = p.GetInventory().AddItem("Hammer", 1, 1, 0, 0L, "", false, false);
            if (hammer != null) p.EquipItem(hammer, true);
            p.m_noPlacementCost = true;
            p.UpdateAvailablePiecesList();
            yield return new WaitForSeconds(0.5f);

            var piece = ZNetScene.instance.GetPrefab("sledkit_straight").GetComponent<Piece>();
            bool selected = p.SetSelectedPiece(piece);
            var gameCam = GameCamera.instance;
            // The game camera is switched off so the camera pose Ghost sets each frame is not
            // overwritten. It is switched back on once the ghost steps are done.
            if (gameCam != null) gameCam.enabled = false;
            if (Hud.instance != null) Hud.instance.m_userHidden = true;
            yield return new WaitForSeconds(0.5f);

            Check(selected && p.InPlaceMode(), $"kit turn: the hammer holds a plate (selected {selected}, place mode {p.InPlaceMode()})");
            // The aim point is 1.2 m past the run's end along the plate, dropped to the ground.
            // The ghost only reaches the end if it snaps there.
            var beyond = end + plate.transform.forward * 1.2f;
            beyond.y = ZoneSystem.instance.GetGroundHeight(beyond);
            Vector3 gp = default(Vector3);
            float gy = 0f, gj = 0f;
            yield return StartCoroutine(Ghost(beyond, 0, -1, 20, (x, y, j) => { gp = x; gy = y; gj = j; }));

            float along = Vector3.Distance(gp, end);
            _report.Add($"kit turn along: ghost {along:0.000} m from the end, yaw {gy:0}, most a frame {gj * 1000f:0.0} mm");
            Check(along < 0.02f && Mathf.Abs(Mathf.DeltaAngle(gy, 0f)) < 1f, $"kit turn: turned along the run, the plate joins its end ({along:0.000} m)");
            // The wheel has 16 steps, as the modulo below shows, so each step is 22.5°. Step 4 is
            // 90° across the run, and step 8 further on is 180°.
            yield return StartCoroutine(Ghost(beyond, 4, -1, 20, (x, y, j) => { gp = x; gy = y; gj = j; }));

            _report.Add($"kit turn quarter: ghost {Vector3.Distance(gp, end):0.00} m from the end, yaw {gy:0}");
            Check(Vector3.Distance(gp, end) > 0.3f && Mathf.Abs(Mathf.DeltaAngle(gy, 90f)) < 1f, $"kit turn: turned a quarter, the plate stands free beside the run, turned so (yaw {gy:0})");
            yield return StartCoroutine(Ghost(beyond, 8, -1, 20, (x, y, j) => { gp = x; gy = y; gj = j; }));

            // This is only recorded here. It is checked below, together with the rejoin at the
            // start.
            bool freeAtEnd = Vector3.Distance(gp, end) > 0.3f && Mathf.Abs(Mathf.DeltaAngle(gy, 180f)) < 1f;
            // The mirror of the aim point beyond the end: 1.2 m before the plate's start. Turned
            // 180°, the plate should join there.
            var before = start - plate.transform.forward * 1.2f;
            before.y = ZoneSystem.instance.GetGroundHeight(before);
            yield return StartCoroutine(Ghost(before, 8, -1, 20, (x, y, j) => { gp = x; gy = y; gj = j; }));

            float back = Vector3.Distance(gp, start);
            _report.Add($"kit turn reversed: free at the end {freeAtEnd}; at the start ghost {back:0.000} m from it, yaw {gy:0}");
            Check(freeAtEnd && back < 0.02f && Mathf.Abs(Mathf.DeltaAngle(gy, 180f)) < 1f, $"kit turn: reversed, the plate stands free at the end and joins the start back the other way ({back:0.000} m)");
            var aside = spot + new Vector3(8f, 0f, -7f);
            aside.y = ZoneSystem.instance.GetGroundHeight(aside);
            // The ghost first stands off the run, turned 5 steps. The next call then comes to the
            // end already turned off it, and the check below expects the hammer to have turned
            // back to step 0.
            yield return StartCoroutine(Ghost(aside, 5, -1, 10, (x, y, j) => { }));
            yield return StartCoroutine(Ghost(beyond, 5, -1, 20, (x, y, j) => { gp = x; gy = y; gj = j; }));

            // Folds any value, negative ones too, into 0..15. For example, -3 % 16 is -3, plus 16
            // is 13, and 13 % 16 stays 13.
            int step = (p.m_placeRotation % 16 + 16) % 16;
            float come = Vector3.Distance(gp, end);
            _report.Add($"kit turn come: hammer step 5 -> {step}, ghost {come:0.000} m from the end, yaw {gy:0}");
            Check(step == 0 && come < 0.02f, $"kit turn: coming to the end turned off it, the hammer turns along the run and the plate joins (step {step}, {come:0.000} m)");
            // One step on from wherever the hammer settled. If it settled at 0, that gives 22.5°.
            yield return StartCoroutine(Ghost(beyond, p.m_placeRotation + 1, -1, 20, (x, y, j) => { gp = x; gy = y; gj = j; }));

            _report.Add($"kit turn one step: ghost {Vector3.Distance(gp, end):0.00} m from the end, yaw {gy:0.0}");
            Check(Vector3.Distance(gp, end) > 0.3f && Mathf.Abs(Mathf.DeltaAngle(gy, 22.5f)) < 1f, $"kit turn: one step of the wheel at the end sets the plate free, turned that step (yaw {gy:0.0})");
            // This counts only the ghost's children tagged "snappoint". With no ghost it is 0, and
            // the check below then fails, since it needs at least one point.
            int points = p.m_placementGhost != null ? p.m_placementGhost.GetComponentsInChildren<Transform>().Count(t => t.CompareTag("snappoint")) : 0;
            float worstJitter = 0f, worstGap = 0f;
            var lines = new List<string>();
            for (int i = 0; i < points; i++)
            {
                // Wheel step 0 with snap point i, held for 30 frames. The gaps are in metres, and
                // the jitter is multiplied by 1000 for millimetres in the report, so the 0.005
                // limit below is 5 mm a frame.
                yield return StartCoroutine(Ghost(beyond, 0, i, 30, (x, y, j) => { gp = x; gy = y; gj = j; }));
                float gap = Vector3.Distance(gp, end);
                worstJitter = Mathf.Max(worstJitter, gj);
                worstGap = Mathf.Max(worstGap, gap);
                lines.Add($"{i}: {gap:0.000} m, {gj * 1000f:0.0} mm");
            }
            _report.Add($"kit turn snap points ({points}): " + string.Join("; ", lines));
            Check(points > 0 && worstJitter < 0.005f && worstGap < 0.02f, $"kit turn: with each of {points} snap points chosen the plate joins and holds still (most a frame {worstJitter * 1000f:0.0} mm)");
            // A quarter turn stands the plate free, as checked above. This checks that a chosen
            // snap point alone does not make the ghost shake.
            yield return StartCoroutine(Ghost(beyond, 4, 1, 30, (x, y, j) => { gp = x; gy = y; gj = j; }));

            Check(gj < 0.005f, $"kit turn: standing free with a snap point chosen, the plate holds still ({gj * 1000f:0.0} mm a frame)");
            yield return StartCoroutine(MainShot("kitturn_free", Look(beyond, 200f, 7f, 4f)));

            // Snap point choice goes back to none, so later placement by the player is not pinned
            // to point 1.
            p.m_manualSnapPoint = -1;
            if (gameCam != null) gameCam.enabled = true;
            if (Hud.instance != null) Hud.instance.m_userHidden = false;
            // Opens the build menu so the tabs appear in the screenshot. The second toggle below
            // closes it again.
            Hud.instance.TogglePieceSelection();
            yield return new WaitForSeconds(0.8f);

            var tabs = p.m_buildPieces.m_categoryLabels.Select(l => Localization.instance.Localize(l)).ToList();
            _report.Add("kit turn hammer tabs: " + string.Join(" | ", tabs));
            yield return StartCoroutine(Shot("kitturn_tabs"));

            Hud.instance.TogglePieceSelection();
            // A prefab or Piece that is not found gives a null category, which counts as one more
            // distinct entry and fails the check.
            var categories = SledSpec.All.Select(s => ZNetScene.instance.GetPrefab(s.Prefab)?.GetComponent<Piece>()?.m_category).Distinct().ToList();
            // Both the English and the German name of the sled tab are accepted.
            Check(categories.Count == 1 && categories[0] != Piece.PieceCategory.Misc && (tabs.Contains("Sleds") || tabs.Contains("Schlitten")),
                $"kit turn: all {SledSpec.All.Length} sleds on one tab of their own ({string.Join(",", categories)})");
            Check(!tabs.Any(t => t == "Racing" || t == "Rennen" || t.StartsWith("Fields") || t.StartsWith("Felder")), "kit turn: the run's tabs are all named alike");
            // Only "Sleds" and tabs starting with "Run:" are kept, in menu order. The exact
            // comparison fails on a missing, extra or reordered tab, and it only matches English
            // labels.
            var order = string.Join(" | ", tabs.Where(t => t == "Sleds" || t.StartsWith("Run:")));
            Check(order == "Sleds | Run: floor | Run: curves | Run: sides | Run: race | Run: fields", "kit turn: the tabs in the order they are used (" + order + ")");
            if (hammer != null) p.UnequipItem(hammer, true);
            hammer = null;
            yield return new WaitForSeconds(0.3f);

            Part(plate, 1, "sledkit_wall_75");
            Part(plate, 1, "sledkit_lip");
            yield return new WaitForSeconds(0.5f);

            var lip = plate.World(0.5f, plate.EdgeU(1, 0.5f) + 0.3f, 0.9f);
            // Camera poses for the lip: one 2.6 m to the side, 1.6 m up and 2.6 m back along the
            // plate; the next 1.2 m to the side, 0.2 m up and 3.4 m ahead. Both look at the lip
            // point.
            var behind = lip + plate.transform.right * 2.6f + Vector3.up * 1.6f - plate.transform.forward * 2.6f;
            yield return StartCoroutine(MainShot("kitturn_lip_back", new Pose(behind, Quaternion.LookRotation(lip - behind))));

            var ahead = lip + plate.transform.right * 1.2f + Vector3.up * 0.2f + plate.transform.forward * 3.4f;
            yield return StartCoroutine(MainShot("kitturn_lip_end", new Pose(ahead, Quaternion.LookRotation(lip - ahead))));
        }

        // The hammer's ghost held at a point for some frames, the way a player holds it there: standing 2 m off, the
        // camera looking down at the point, the wheel turned to a step and a snap point chosen (-1: none). Reports where the
        // ghost stood, its yaw and the most it moved in a frame over the last half of the frames.
        IEnumerator Ghost(Vector3 aim, int rotation, int snapPoint, int frames, Action<Vector3, float, float> report)
        {
            var p = Player.m_localPlayer;
            // The horizontal direction from the aim to the player. Within 0.1 m of the aim
            // (squared length 0.01), it falls back to Vector3.back, because that short a vector
            // has no useful direction to normalize.
            var back = Vector3.ProjectOnPlane(p.transform.position - aim, Vector3.up);
            back = back.sqrMagnitude > 0.01f ? back.normalized : Vector3.back;
            Stand(p, aim + back * 2f);
            // Set once: the hammer may turn the wheel itself while the ghost is held.
            p.m_placeRotation = rotation;
            p.m_manualSnapPoint = snapPoint;
            var cam = GameCamera.instance != null ? GameCamera.instance.transform : Utils.GetMainCamera()?.transform;
            Vector3 last = Vector3.zero;
            float most = 0f;
            for (int i = 0; i < frames; i++)
            {
                // The eye is 1.5 m toward the player's side and 3 m up, looking down at the aim.
                // It is set again each frame so the look direction stays fixed.
                var eye = aim + back * 1.5f + Vector3.up * 3f;
                if (cam != null) cam.SetPositionAndRotation(eye, Quaternion.LookRotation(aim - eye));
                p.SetLookDir(aim - eye);
                // One frame passes, so the hammer can update its ghost for this aim before it is
                // read.
                yield return null;
                var g = p.m_placementGhost;
                // No ghost counts as a metre's jump, so it never passes for still.
                if (g == null) { most = 1f; continue; }
                // With 20 frames, i runs from 10 to 19, giving ten frame-to-frame distances. The
                // first of them compares against the position read at frame 9, so settling in the
                // first half is ignored.
                if (i >= frames / 2) most = Mathf.Max(most, Vector3.Distance(g.transform.position, last));
                last = g.transform.position;
            }
            var ghost = p.m_placementGhost;
            // Without a ghost at the end, the last position seen and a yaw of 0 are reported, and
            // the jitter already carries the 1 m mark.
            report(ghost != null ? ghost.transform.position : last, ghost != null ? ghost.transform.eulerAngles.y : 0f, most);
        }
    }
}
