/*
 * Runs in-game checks that the hammer can take apart every sled-run piece, racing prop, kit piece,
 * gate and sled, and writes the results to _report through Check. It also renders sled models and
 * skill icons to PNG files under _out, and logs physics, prefab and item data. RemoveScene sets up
 * the player, hammer and camera, places each piece, and hands it to TakeApart. TakeApart moves the
 * player next to the piece, calls the player's private RemovePiece method through reflection, then
 * returns a pass or fail through a callback. RemoveScene turns off GameCamera and placement cost
 * at the start and turns them back on only after its last step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Jotunn.Managers;
using Sledding.Core;
using Sledding.Gameplay;
using Sledding.Track;
using Sledding.Track.Kit;
using UnityEngine;

namespace Sledding.Dev;

public partial class SelfTest : MonoBehaviour
{
    /// <summary>
    /// Tests hammer removal in five passes: the run specs, the racing props, the kit, the sleds,
    /// and loaded sleds that are taken apart or broken, then one sled with a rider. Each pass
    /// counts passes against the total and reports the ids that failed.
    /// </summary>
    IEnumerator RemoveScene(Player p)
    {
        // The player's health is set to its maximum before the player is moved to the test spot.
        p.SetHealth(p.GetMaxHealth());
        Vector3 rough = new(-170f, 0f, 42f);
        yield return StartCoroutine(Travel(p, rough));
        // The test spot is picked by FlatSpot near the rough point, and ClearArea empties the
        // ground around it.
        Vector3 c = FlatSpot(rough, 14f, 0.8f);
        yield return StartCoroutine(Travel(p, c));
        ClearArea(c, 40f);

        // Looked up once and shared by every TakeApart call. If the lookup finds nothing,
        // TakeApart treats every removal as not done.
        MethodInfo remove = typeof(Player).GetMethod("RemovePiece",
            BindingFlags.NonPublic | BindingFlags.Instance);
        // The player is given a hammer and equips it. If AddItem returns null, the equip step is
        // skipped.
        var item = p.GetInventory().AddItem("Hammer", 1, 1, 0, 0L, "", false);
        if (item != null)
        {
            p.EquipItem(item);
        }
        yield return new WaitForSeconds(0.5f);
        // Reset to false at the end of the method.
        p.m_noPlacementCost = true;
        GameCamera gc = GameCamera.instance;
        if (gc != null)
        {
            // The camera component is turned off so the camera pose that TakeApart sets by hand
            // stays as set while the removal is tried. It is turned back on at the end.
            gc.enabled = false;
        }

        int gone = 0, total = 0;
        var failed = new List<string>();
        foreach (TrackSpec s in TrackSpec.All)
        {
            total++;
            // The piece is raised 0.5 m, plus its Drop when Drop is positive. A Drop of 2 places
            // it 2.5 m above the spot, and a Drop of -1 places it 0.5 m above.
            Vector3 at = c + Vector3.up * (0.5f + Mathf.Max(0f, s.Drop));
            GameObject go = Place(ZNetScene.instance.GetPrefab(s.Prefab), at, Quaternion.identity);
            // Waits one frame before the piece's SledTrack samples are read.
            yield return null;
            SledTrack trk = go.GetComponent<SledTrack>();
            // Uses the middle sample. With 7 samples this is index 3, and with 1 sample it is
            // index 0.
            SledTrack.Sample mid = trk.Samples[trk.Samples.Length / 2];
            // The aim point sits 0.05 m off the middle sample along its normal, then is converted
            // to world space.
            Vector3 target = go.transform.TransformPoint(mid.P + mid.N * 0.05f);
            bool ok = false;
            // The lambda sets ok while TakeApart runs, and this loop waits for TakeApart to
            // finish, so ok holds the result on the next line.
            yield return StartCoroutine(TakeApart(p, remove, go, target, r => ok = r));
            if (ok)
            {
                gone++;
            }
            else
            {
                failed.Add(s.Id);
            }
        }
        // The message looks like "(5/6, not: some_id)". The "not" part is added only when
        // something failed.
        Check(gone == total, $"remove: every run piece comes down with the hammer and leaves its materials " +
            $"({gone}/{total}{(failed.Count > 0 ? ", not: " + string.Join(" ", failed) : "")})");

        // The racing pieces come down the same way.
        gone = 0;
        failed.Clear();
        // The list is the pad prefabs from RaceProps followed by seven fixed prop ids.
        string[] props = RaceProps.PadPrefabs.Concat(new[]
        {
            "sledprop_bale", "sledprop_pole", "sledrace_board", "sledrun_curve_wall", "sledprop_bumper",
            "sledprop_wall", "sledprop_spinner",
        }).ToArray();
        foreach (string id in props)
        {
            GameObject go = Place(ZNetScene.instance.GetPrefab(id), c + Vector3.up * 0.05f, Quaternion.identity);
            yield return null;
            // Each prop gets its own aim point. Some are fixed heights above the spot, the curve
            // wall uses the centre of its collider, and the rest aim 0.5 m ahead and 0.05 m up in
            // the piece's own space.
            Vector3 target = id == "sledrace_board" ? c + Vector3.up * 2f
                : id == "sledprop_pole" ? c + Vector3.up * 1.2f
                : id == "sledrun_curve_wall" ? go.GetComponent<MeshCollider>().bounds.center
                : id == "sledprop_bumper" || id == "sledprop_spinner" ? c + Vector3.up * 0.8f
                : id == "sledprop_wall" ? c + Vector3.up * 0.12f
                : go.transform.TransformPoint(new Vector3(0f, 0.05f, 0.5f));
            bool ok = false;
            yield return StartCoroutine(TakeApart(p, remove, go, target, r => ok = r));
            if (ok)
            {
                gone++;
            }
            else
            {
                failed.Add(id);
            }
        }
        Check(gone == props.Length, $"remove: every racing piece comes down with the hammer and leaves its materials " +
            $"({gone}/{props.Length}{(failed.Count > 0 ? ", not: " + string.Join(" ", failed) : "")})");

        // And the rest of the kit.
        gone = 0;
        failed.Clear();
        var kitIds = new List<string>();
        // Set for the whole kit pass and cleared once the gates are done.
        TrackBed.Suppress = true;
        foreach (KitPieces.Entry e in KitPieces.Entries)
        {
            kitIds.Add(e.Prefab);
            // Floor and straw entries are placed on their own. Every other kind is fitted as a
            // part onto a straight.
            bool floor = e.Kind == KitKind.Floor || e.Kind == KitKind.Straw;
            KitPiece host = null, host2 = null;
            GameObject go;
            if (floor)
            {
                go = Kit(e.Prefab, c + Vector3.up * 1.5f, 0f).gameObject;
            }
            else
            {
                // A part goes up on a straight, and a partition also needs a neighbour beside it.
                host = Kit("sledkit_straight", c + Vector3.up * 1.5f, 0f);
                if (e.Kind == KitKind.Divider)
                {
                    // A divider also gets a second straight next to the first, on side 1.
                    host2 = Beside(host, 1, "sledkit_straight");
                }
                yield return null;
                // When Part returns null, go is null and the entry is counted as failed without a
                // removal attempt.
                go = Part(host, 1, e.Prefab)?.gameObject;
            }
            yield return null;
            KitPiece piece = go != null ? go.GetComponent<KitPiece>() : null;

            bool ok = false;
            // Removal is tried only when the placed object has a KitPiece.
            if (piece != null)
            {
                // A floor has no collider, so it is taken apart at its side like the gate.
                Vector3 target = floor
                    ? piece.World(0.5f, piece.EdgeU(-1, 0.5f) + Mathf.Max(0.3f, piece.WidthAt(0.5f) * 0.5f), 0.02f)
                    : go.GetComponent<MeshCollider>().bounds.center;
                // For a floor, the aim point is half the width past the edge returned by EdgeU(-1,
                // 0.5), but never less than 0.3 m, at height 0.02. A width of 4 gives 2 m and a
                // width of 0.4 gives 0.3 m.
                yield return StartCoroutine(TakeApart(p, remove, go, target, r => ok = r));
            }
            if (ok)
            {
                gone++;
            }
            else
            {
                failed.Add(e.Prefab);
            }
            // The straight a part went up on and a partition's neighbour are cleared away too.
            foreach (KitPiece leftover in new[] { host, host2 })
            {
                if (leftover != null)
                {
                    // Hosts are destroyed through their ZNetView, whether or not the part came
                    // down.
                    leftover.GetComponent<ZNetView>().Destroy();
                }
            }
            yield return null;
            host = null;
            host2 = null;
        }
        // Each gate prefab is placed on a fresh straight by KitGateAt and counted in kitIds next
        // to the kit entries.
        foreach (string id in KitGate.Prefabs)
        {
            kitIds.Add(id);
            KitPiece host = Kit("sledkit_straight", c + Vector3.up * 1.5f, 0f);
            yield return null;
            KitGate g = KitGateAt(id, host);
            _built.Remove(g.gameObject);
            yield return null;
            bool ok = false;
            // The aim point is just past the gate's side: 0.3 m beyond its half width and 1.5 m
            // up, in the gate's own space. The half width comes from SledGate when present,
            // otherwise from SledPortal.
            yield return StartCoroutine(TakeApart(p, remove, g.gameObject,
                g.transform.TransformPoint(new Vector3(
                    g.GetComponent<SledGate>() != null ? g.GetComponent<SledGate>().m_half + 0.3f
                        : g.GetComponent<SledPortal>().m_half + 0.3f, 1.5f, 0f)), r => ok = r));
            if (ok)
            {
                gone++;
            }
            else
            {
                failed.Add(id);
            }
            // The straight under the gate is destroyed after each gate.
            host.GetComponent<ZNetView>().Destroy();
            yield return null;
        }
        TrackBed.Suppress = false;
        // The total is kitIds, which holds both the kit entries and the gate prefabs.
        Check(gone == kitIds.Count,
            $"remove: every piece of the run kit comes down with the hammer and leaves its materials ({gone}/{kitIds.Count}" +
            $"{(failed.Count > 0 ? ", not: " + string.Join(" ", failed) : "")})");

        // Sleds.
        gone = 0;
        failed.Clear();
        foreach (SledSpec spec in SledSpec.All)
        {
            Sled s = Spawn(spec.Id, c + Vector3.up * 0.3f);
            // Waits half a second after each sled spawns before aiming at it.
            yield return new WaitForSeconds(0.5f);
            bool ok = false;
            // Aims 0.2 m above the sled's position.
            yield return StartCoroutine(TakeApart(p, remove, s.gameObject, s.transform.position + Vector3.up * 0.2f, r => ok = r));
            if (ok)
            {
                gone++;
            }
            else
            {
                failed.Add(spec.Id);
            }
        }
        Check(gone == SledSpec.All.Length, $"remove: every sled comes down with the hammer and leaves its materials " +
            $"({gone}/{SledSpec.All.Length}{(failed.Count > 0 ? ", not: " + string.Join(" ", failed) : "")})");

        // A sled with cargo in it, taken apart four times and broken four times: each time its cargo
        // should be left in a crate and its materials where it stood.
        int keptApart = 0, keptBroken = 0;
        // Eight rounds alternate: odd rounds break the sled and even rounds take it apart, so each
        // way gets four. The coin count 11 + round (11 to 18) differs per round, so the exact-count
        // match below finds this round's crate and not an older one.
        for (int round = 0; round < 8; round++)
        {
            bool broken = round % 2 == 1;
            int coins = 11 + round;
            // Clear loose crates near the spot before the round.
            foreach (Container leftover in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
            {
                // Only containers within 40 m of the spot that are not part of a Sled are
                // destroyed.
                if (leftover != null && leftover.GetComponentInParent<Sled>() == null && Vector3.Distance(leftover.transform.position, c) < 40f)
                {
                    leftover.GetComponent<ZNetView>()?.Destroy();
                }
            }
            yield return null;
            // Each round spawns a "great" sled, puts this round's coins in its container, then
            // waits before acting on it.
            Sled s = Spawn("great", c + Vector3.up * 0.3f);
            yield return new WaitForSeconds(0.5f);
            s.GetComponentInChildren<Container>().GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coins"), coins);
            yield return new WaitForSeconds(1.5f);
            // The position is saved before the sled is broken or removed, because the sled is gone
            // afterwards.
            Vector3 spot = s.transform.position;
            if (broken)
            {
                // Clear loose drops first, then break it with one heavy hit.
                foreach (ItemDrop leftover in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                {
                    if (leftover != null)
                    {
                        leftover.GetComponent<ZNetView>()?.Destroy();
                    }
                }
                yield return null;
                // One downward blunt hit of 100000 at the sled's spot, passed to its WearNTear.
                HitData hit = new() { m_point = spot, m_dir = Vector3.down };
                hit.m_damage.m_blunt = 100000f;
                s.GetComponent<WearNTear>().Damage(hit);
            }
            else
            {
                // The other half is taken apart with the hammer.
                yield return StartCoroutine(TakeApart(p, remove, s.gameObject, spot + Vector3.up * 0.2f, _ => { }));
            }
            yield return new WaitForSeconds(1.5f);
            // Both values stay at float.MaxValue when nothing is found, so the 4 m check below
            // fails.
            float crateAt = float.MaxValue, materials = float.MaxValue;
            foreach (Container cont in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
            {
                // Only a container whose coin count equals this round's count is taken as the
                // crate. The nearest such container to the spot is kept.
                if (cont != null && cont.GetInventory().CountItems("$item_coins") == coins)
                {
                    crateAt = Mathf.Min(crateAt, Vector3.Distance(cont.transform.position, spot));
                }
            }
            // Any remaining item drop counts as materials. Both branches cleared the old drops
            // before the sled came down.
            foreach (ItemDrop leftover in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                if (leftover != null)
                {
                    materials = Mathf.Min(materials, Vector3.Distance(leftover.transform.position, spot));
                }
            }
            // A round passes only when the sled is destroyed and both the crate and the nearest
            // drop are within 4 m of where the sled stood.
            bool kept = s == null && crateAt < 4f && materials < 4f;
            _report.Add($"remove: loaded sled {(broken ? "broken" : "taken apart")}: gone {s == null}, its cargo crate {crateAt:0.0} m off, " +
                $"materials {materials:0.0} m off");
            keptBroken += kept && broken ? 1 : 0;
            keptApart += kept && !broken ? 1 : 0;
            // A sled that survived is removed with Kill, so the next round starts clean.
            if (s != null)
            {
                Kill(s);
            }
        }
        Check(keptApart == 4, $"remove: a loaded sled taken apart leaves its cargo in a crate and its materials where it stood ({keptApart}/4)");
        Check(keptBroken == 4, $"remove: a loaded sled that breaks leaves its cargo in a crate and its materials where it stood ({keptBroken}/4)");

        // The sled a driver sits on cannot come down with the hammer.
        Sled ridden = Spawn("wood", c + Vector3.up * 0.3f);
        yield return new WaitForSeconds(0.5f);
        bool refused = true;
        // The before step writes a nonzero seat value into the sled's ZDO just before each removal
        // attempt. refused is true whenever TakeApart reports no success, for whatever reason.
        yield return StartCoroutine(TakeApart(p, remove, ridden.gameObject, ridden.transform.position + Vector3.up * 0.2f,
            r => refused = !r,
            () => ridden.GetComponent<ZNetView>().GetZDO().Set("sl_seat0", 12345L)));
        Check(refused, "remove: a sled someone sits on cannot be taken apart");
        if (ridden != null)
        {
            // The seat value is set back to 0 before Kill removes the sled.
            ridden.GetComponent<ZNetView>().GetZDO().Set("sl_seat0", 0L);
            Kill(ridden);
        }

        if (gc != null)
        {
            gc.enabled = true;
        }
        p.m_noPlacementCost = false;
    }

    /// <summary>
    /// Tries up to two standing spots. For each, the player's feet go 1.6 m below the spot, the
    /// camera is aimed from the eye to the target, the optional before step runs, and RemovePiece
    /// is invoked. After 0.6 s, success means the method returned true, the object is destroyed,
    /// and at least one item drop lies within 10 m of the target. On failure, player state and the
    /// aim ray are logged, and an object that stayed is destroyed.
    /// </summary>
    IEnumerator TakeApart(Player p, MethodInfo remove, GameObject go, Vector3 target, Action<bool> done,
        Action before = null)
    {
        // Clear loose drops, so the count afterwards sees only what this piece left.
        foreach (ItemDrop leftover in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
        {
            if (leftover != null)
            {
                leftover.GetComponent<ZNetView>()?.Destroy();
            }
        }
        yield return null;
        bool removed = false;
        Camera cam = Utils.GetMainCamera();
        Vector3 from = target;
        // Two places to stand; the second is tried only when the first did not take the piece down.
        foreach (Vector3 stands in new[] { new Vector3(2.2f, 1.4f, -1.6f), new Vector3(-2.2f, 1.6f, -1.8f) })
        {
            if (removed || go == null)
            {
                break;
            }
            from = target + stands;
            p.transform.position = from - Vector3.up * 1.6f;
            // The rigidbody position and velocity are set as well, so physics does not carry the
            // player away from the stand.
            p.m_body.position = p.transform.position;
            p.m_body.linearVelocity = Vector3.zero;
            // Waits a frame so the eye position used for aiming reflects the move.
            yield return null;
            Vector3 eye = p.m_eye.position;
            cam.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(target - eye));
            yield return null;
            // Runs on every attempt, right before the removal call.
            before?.Invoke();
            try
            {
                // A null method counts as not removed. Reflection wraps exceptions thrown by the
                // method, so the report below uses the inner exception when there is one.
                removed = remove != null && (bool)remove.Invoke(p, null);
            }
            catch (Exception e)
            {
                _report.Add("remove: the hammer failed: " + (e.InnerException ?? e).Message);
            }
        }
        yield return new WaitForSeconds(0.6f);
        bool gone = go == null;
        // Only drops within 10 m of the target are counted.
        int drops = FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Count(d => d != null && Vector3.Distance(d.transform.position, target) < 10f);
        if (!removed || !gone || drops == 0)
        {
            _report.Add($"remove: {go?.name ?? "(gone)"}: hammer said {removed}, gone {gone}, {drops} drops; " +
                $"the player {Vector3.Distance(p.transform.position, from - Vector3.up * 1.6f):0.0} m off its spot, " +
                $"dead {p.IsDead()}, attached {p.IsAttached()}, teleporting {p.IsTeleporting()}, ragdoll {p.IsStaggering()}");
            _report.Add($"   player at {p.transform.position} (body {p.m_body.position}, kinematic {p.m_body.isKinematic}), " +
                $"parent {p.transform.parent?.name}, doodad {p.GetDoodadController()}, ridden {Sled.LocalRidden()?.name}, placing {p.InPlaceMode()}, debug fly {p.m_debugFly}");
            // What the hammer's ray met, if anything.
            if (Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit hit, 50f, p.m_removeRayMask))
            {
                Piece hitPiece = hit.collider.GetComponentInParent<Piece>();
                _report.Add($"   ray met {hit.collider.name} ({LayerMask.LayerToName(hit.collider.gameObject.layer)}) at {hit.distance:0.0} m, " +
                    $"piece {hitPiece?.name}, removable {hitPiece?.m_canBeRemoved}, can now {hitPiece?.CanBeRemoved()}, " +
                    $"eye {Vector3.Distance(hit.point, p.m_eye.position):0.0} m of {p.m_maxPlaceDistance}");
            }
            else
            {
                _report.Add("   ray met nothing");
            }
        }
        // The callback fires before the leftover object is cleaned up.
        done(removed && gone && drops > 0);
        if (!gone && go != null)
        {
            // It stayed, so it is cleared away before the next piece.
            go.GetComponent<ZNetView>()?.Destroy();
        }
        yield return null;
    }

    /// <summary>
    /// For each sled spec, finds the child named "sled_model_" plus the id in its prefab. It
    /// renders an active copy from two angles at 1024 by 1024 through RenderManager with the cache
    /// off, and saves each image as a PNG under _out.
    /// </summary>
    IEnumerator Renders()
    {
        foreach (SledSpec spec in SledSpec.All)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(spec.Prefab);
            Transform model = prefab != null ? prefab.transform.Find("sled_model_" + spec.Id) : null;
            if (model == null)
            {
                _report.Add("render: no model for " + spec.Id);
                continue;
            }
            // The cached model has the cargo markers parked; switch one on per sled on a copy.
            GameObject tmp = Instantiate(model.gameObject);
            tmp.SetActive(true);
            foreach (Transform m in tmp.transform)
            {
                // load_small is switched on for every sled, and load_big only for tier 4.
                if (m.name == "load_small" || (m.name == "load_big" && spec.Tier == 4))
                {
                    m.gameObject.SetActive(true);
                }
            }
            foreach ((string name, Quaternion rot) in new[]
            {
                ("side", Quaternion.Euler(-18f, 118f, 0f)), // gameplay-style, a touch nose down
                ("front", Quaternion.Euler(-22f, 150f, 0f)),
            })
            {
                try
                {
                    Sprite sprite = RenderManager.Instance.Render(new RenderManager.RenderRequest(tmp)
                    {
                        Rotation = rot,
                        Width = 1024,
                        Height = 1024,
                        ParticleSimulationTime = -1f,
                        UseCache = false,
                    });
                    if (sprite != null)
                    {
                        SavePng(sprite.texture, Path.Combine(_out, "render_" + spec.Id + "_" + name + ".png"));
                    }
                    _report.Add("render: " + spec.Id + " " + name + " " + (sprite != null ? "ok" : "failed"));
                }
                catch (Exception e)
                {
                    _report.Add("render: " + spec.Id + " " + name + " failed: " + e.Message);
                }
                // Waits a frame after each render attempt, whether it succeeded or failed.
                yield return null;
            }
            // Only the copy is destroyed. The prefab's model stays untouched.
            Destroy(tmp);
        }
    }

    /// <summary>
    /// Copies the texture through a temporary render texture on the GPU and reads it back into a
    /// new Texture2D. This works even when the source's pixels are not readable from the CPU. The
    /// active render texture is restored before the temporary one is released.
    /// </summary>
    static void SavePng(Texture tex, string path)
    {
        RenderTexture rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32);
        Graphics.Blit(tex, rt);
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;
        Texture2D copy = new(tex.width, tex.height, TextureFormat.RGBA32, false);
        copy.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
        copy.Apply();
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);
        // The target folder is created first, so a new icons subfolder works too.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, EncodePng(copy));
        // The readable copy is destroyed after encoding.
        Destroy(copy);
    }

    // The icons of the player's skills, the sledding skill's among them, saved to look at side by side.
    void SaveSkillIcons(Player p)
    {
        // Skills without an icon are skipped. File names follow the skill's m_skill value.
        foreach (var d in p.GetSkills().m_skills.Where(d => d.m_icon != null))
            SavePng(d.m_icon.texture, Path.Combine(_out, "icons", "skill_" + d.m_skill + ".png"));
    }

    /// <summary>
    /// Reaches Unity's ImageConversion.EncodeToPNG through reflection by its assembly-qualified
    /// type name. If the type or method is not found, it returns an empty array, so SavePng writes
    /// an empty file.
    /// </summary>
    static byte[] EncodePng(Texture2D tex)
    {
        var t = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
        MethodInfo m = t?.GetMethod("EncodeToPNG", new[] { typeof(Texture2D) });
        return m != null ? (byte[])m.Invoke(null, new object[] { tex }) : Array.Empty<byte>();
    }

    /// <summary>
    /// Writes one-time reference data to the report and flushes it before and after ScanMountains.
    /// It never waits a frame, so it finishes in a single step.
    /// </summary>
    IEnumerator Research()
    {
        Player p = Player.m_localPlayer;
        // God mode is switched on and left on.
        p.SetGodMode(true);
        _report.Add(string.Format("PHYS gravity {0} fixedDt {1} contactOffset {2} bounce {3} sleep {4} solver {5}/{6} maxAngVel {7}",
            Physics.gravity, Time.fixedDeltaTime, Physics.defaultContactOffset, Physics.bounceThreshold,
            Physics.sleepThreshold, Physics.defaultSolverIterations, Physics.defaultSolverVelocityIterations,
            Physics.defaultMaxAngularSpeed));
        var lsb = new StringBuilder("LAYERS");
        // Layer indices run from 0 to 31, and only layers with a name are listed.
        for (int i = 0; i < 32; i++)
        {
            string nm = LayerMask.LayerToName(i);
            if (!string.IsNullOrEmpty(nm))
            {
                lsb.Append($" {i}:{nm}");
            }
        }
        _report.Add(lsb.ToString());
        foreach (string n in new[] { "Cart" })
        {
            GameObject pr = ZNetScene.instance.GetPrefab(n);
            if (pr == null)
            {
                _report.Add("PREFAB " + n + " missing");
                continue;
            }
            Dump(pr.transform, 0);
        }
        GameObject player = ZNetScene.instance.GetPrefab("Player");
        Rigidbody body = player.GetComponent<Rigidbody>();
        CapsuleCollider cap = player.GetComponent<CapsuleCollider>();
        // Reads the Player prefab's rigidbody and capsule settings next to the live player's
        // interact distance and interpolation.
        _report.Add(string.Format("PLAYER rb mass {0} interp {1} cd {2} drag {3}/{4} layer {5} cap r {6} h {7} c {8} interact {9} live interp {10}",
            body.mass, body.interpolation, body.collisionDetectionMode, body.linearDamping, body.angularDamping, LayerMask.LayerToName(player.layer), cap.radius, cap.height, cap.center, p.m_maxInteractDistance, p.m_body.interpolation));
        Animator anim = p.GetComponentInChildren<Animator>();
        if (anim != null)
        {
            _report.Add("PLAYER anim params: " + string.Join(" ", anim.parameters.Select(x => x.name + ":" + x.type)));
        }
        foreach (string n in new[] { "wood_beam", "darkwood_beam", "piece_chest_wood", "piece_chest", "piece_chest_blackmetal", "piece_bed02", "rug_wolf", "rug_deer", "rug_fur", "rug_hare", "rug_asksvin", "piece_banner01", "iron_grate", "Karve", "VikingShip", "piece_artisanstation", "piece_cauldron", "piece_chair", "piece_chair02", "piece_bench01", "piece_logbench01", "bed", "wood_wall_log", "wood_pole_log" })
        {
            DumpMats(n, ZNetScene.instance.GetPrefab(n));
        }
        foreach (string n in new[] { "Wood", "FineWood", "RoundLog", "ElderBark", "YggdrasilWood", "Bronze", "Iron", "Silver", "BlackMetal", "Copper", "DeerHide", "LeatherScraps", "TrollHide", "WolfPelt", "LoxPelt", "LinenThread", "CapeWolf", "CapeLox", "CapeDeerHide", "ArmorLeatherChest", "SaddleLox", "Chain", "Resin" })
        {
            GameObject item = ObjectDB.instance.GetItemPrefab(n);
            if (item == null)
            {
                _report.Add("ITEM " + n + " missing");
                continue;
            }
            ItemDrop.ItemData.SharedData shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
            _report.Add(string.Format("ITEM {0} '{1}' weight {2} stack {3}", n, shared.m_name, shared.m_weight, shared.m_maxStackSize));
            DumpMats(n, item);
        }
        // Prefab names are de-duplicated and sorted, so the FX line comes out in a stable order.
        List<string> vnames = ZNetScene.instance.m_prefabs.Where(x => x != null).Select(x => x.name).Distinct().OrderBy(n => n).ToList();
        string[] words = new[] { "snow", "slide", "cart", "sled", "skid", "swoosh", "land", "crash", "break", "wood_hit", "rope", "creak", "wind", "frost", "ice" };
        // A name is kept when it starts with sfx_, vfx_ or fx_ and contains any of the words,
        // ignoring case. For example, sfx_ice_land matches on ice and land.
        _report.Add("FX " + string.Join(" ", vnames.Where(n => (n.StartsWith("sfx_") || n.StartsWith("vfx_") || n.StartsWith("fx_")) && words.Any(f => n.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0))));
        // The crafting stations and their build range.
        foreach (string pref in new[] { "piece_workbench", "forge", "piece_artisanstation", "blackforge", "piece_magetable", "piece_stonecutter" })
        {
            GameObject pr = ZNetScene.instance.GetPrefab(pref);
            CraftingStation st = pr != null ? pr.GetComponent<CraftingStation>() : null;
            // Stations that are missing print "missing". The others print their name and build
            // range.
            _report.Add("STATION " + pref + ": " + (st == null ? "missing" : st.m_name + " range " + st.m_rangeBuild));
        }
        Flush();
        ScanMountains(p.transform.position);
        Flush();
        yield break;
    }
}
