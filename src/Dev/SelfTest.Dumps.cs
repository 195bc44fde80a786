/*
 * Collects diagnostic text lines into _report and drives the scripted test scenes. Dump and
 * DumpMats walk object hierarchies and write each component's or material's settings as one line.
 * ScanMountains samples the world generator on coarse grids to list candidate slopes, hills and
 * flat pads. Scenes first fixes the player, light, weather, camera, blur and clutter, then runs
 * the chosen scenes one after another. Each scene starts only after the previous one has finished.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Sledding.Gameplay;
using UnityEngine;

namespace Sledding.Dev;

public partial class SelfTest : MonoBehaviour
{
    /// <summary>
    /// Walks the hierarchy depth first. Each transform gets a header line, then one "  + " line per
    /// component, then its children one level deeper. For example, depth 2 gives a 4-space pad.
    /// </summary>
    private void Dump(Transform t, int depth)
    {
        string pad = new(' ', depth * 2);
        _report.Add($"{pad}{t.name} layer {LayerMask.LayerToName(t.gameObject.layer)} lp {t.localPosition:F2} lr {t.localEulerAngles:F0} ls {t.localScale:F2} active {t.gameObject.activeSelf}");
        foreach (Component c in t.GetComponents<Component>())
        {
            // Null entries are skipped. Transform is skipped because its position, rotation and
            // scale are already on the header line.
            if (c == null || c is Transform) continue;
            string line = c.GetType().Name;
            // The chain takes only the first matching type, so order matters. LineRenderer is
            // tested before Renderer because it derives from Renderer, and would otherwise get
            // only the generic material list.
            if (c is Rigidbody rb) line += $" mass {rb.mass} drag {rb.linearDamping}/{rb.angularDamping} interp {rb.interpolation} cd {rb.collisionDetectionMode} kin {rb.isKinematic} grav {rb.useGravity} com {rb.centerOfMass:F2} constraints {rb.constraints} maxDepen {rb.maxDepenetrationVelocity}";
            else if (c is BoxCollider b) line += $" c {b.center:F2} s {b.size:F2} trig {b.isTrigger} mat {Mat(b)}";
            else if (c is SphereCollider s) line += $" c {s.center:F2} r {s.radius:F2} trig {s.isTrigger} mat {Mat(s)}";
            else if (c is CapsuleCollider cp) line += $" c {cp.center:F2} r {cp.radius:F2} h {cp.height:F2} dir {cp.direction} mat {Mat(cp)}";
            else if (c is MeshCollider mc) line += $" convex {mc.convex} mesh {mc.sharedMesh?.name} mat {Mat(mc)}";
            else if (c is Joint j) line += $" connected {j.connectedBody?.name} anchor {j.anchor:F2} axis {j.axis}";
            else if (c is LineRenderer lr) line += $" width {lr.widthMultiplier} {lr.startWidth}/{lr.endWidth} n {lr.positionCount} mat {lr.sharedMaterial?.name} [{lr.sharedMaterial?.shader.name}] tex {lr.sharedMaterial?.mainTexture?.name} mode {lr.textureMode}";
            else if (c is Renderer r) line += " mats " + string.Join(", ", r.sharedMaterials.Where(m => m != null).Select(m => $"{m.name} [{m.shader.name}]"));
            else if (c is ZNetView nv) line += $" persistent {nv.m_persistent} distant {nv.m_distant} type {nv.m_type} syncInitialScale {nv.m_syncInitialScale}";
            else if (c is ZSyncTransform st) line += $" pos {st.m_syncPosition} rot {st.m_syncRotation} scale {st.m_syncScale} bodyVel {st.m_syncBodyVelocity} characterParent {st.m_characterParentSync}";
            else if (c is Piece pc) line += $" name {pc.m_name} cat {pc.m_category} station {pc.m_craftingStation?.name} res {string.Join(",", pc.m_resources.Select(q => q.m_resItem?.name + ":" + q.m_amount))} ground {pc.m_groundOnly} groundPiece {pc.m_groundPiece} noClip {pc.m_noClipping} water {pc.m_waterPiece} noInWater {pc.m_noInWater} place {string.Join(",", pc.m_placeEffect.m_effectPrefabs.Select(e => e.m_prefab?.name))} canRotate {pc.m_canRotate} randomRot {pc.m_randomInitBuildRotation}";
            else if (c is WearNTear wt) line += $" hp {wt.m_health} mat {wt.m_materialType} supports {wt.m_supports} noSupportWear {wt.m_noSupportWear} noRoofWear {wt.m_noRoofWear} autoCreateFragments {wt.m_autoCreateFragments} triggerPrivate {wt.m_triggerPrivateArea} destroyed {string.Join(",", wt.m_destroyedEffect.m_effectPrefabs.Select(e => e.m_prefab?.name))} hit {string.Join(",", wt.m_hitEffect.m_effectPrefabs.Select(e => e.m_prefab?.name))} switch {string.Join(",", wt.m_switchEffect.m_effectPrefabs.Select(e => e.m_prefab?.name))} dmg blunt {wt.m_damages.m_blunt} slash {wt.m_damages.m_slash} pierce {wt.m_damages.m_pierce} fire {wt.m_damages.m_fire}";
            else if (c is Vagon vg) line += $" attachPoint {vg.m_attachPoint?.name}@{vg.m_attachPoint?.localPosition:F2} detachDist {vg.m_detachDistance} attachOffset {vg.m_attachOffset} breakForce {vg.m_breakForce} spring {vg.m_spring} damping {vg.m_springDamping} baseMass {vg.m_baseMass} itemMass {vg.m_itemWeightMassFactor} extraPull {vg.m_playerExtraPullMass} wheels {vg.m_wheels.Length} line0 {vg.m_lineAttachPoints0?.name} lineOff {vg.m_lineAttachOffset} slippery {vg.m_slipperyCollider?.name} deepSnow {vg.m_deepSnowWalkObj?.name}";
            else if (c is Container cn) line += $" name {cn.m_name} w {cn.m_width} h {cn.m_height} wagon {cn.m_wagon != null} open {string.Join(",", cn.m_openEffects.m_effectPrefabs.Select(e => e.m_prefab?.name))} close {string.Join(",", cn.m_closeEffects.m_effectPrefabs.Select(e => e.m_prefab?.name))} privacy {cn.m_privacy} checkGuard {cn.m_checkGuardStone}";
            else if (c is Chair ch) line += $" name {ch.m_name} attach {ch.m_attachPoint?.name} anim {ch.m_attachAnimation} detach {ch.m_detachOffset} useDist {ch.m_useDistance} inShip {ch.m_inShip}";
            else if (c is ZSFX fx) line += $" clips {string.Join(",", fx.m_audioClips.Select(a => a?.name))} vol {fx.m_minVol}-{fx.m_maxVol} pitch {fx.m_minPitch}-{fx.m_maxPitch} loop?";
            else if (c is AudioSource au) line += $" clip {au.clip?.name} loop {au.loop} vol {au.volume} spatial {au.spatialBlend} min {au.minDistance} max {au.maxDistance} mixer {au.outputAudioMixerGroup?.name}";
            // A component that matches no branch still gets a line with just its type name.
            _report.Add(pad + "  + " + line);
        }
        // Enumerating a Transform yields only its direct children. The recursion handles deeper
        // levels.
        foreach (Transform child in t) Dump(child, depth + 1);
    }

    /// <summary>
    /// Returns "-" when the collider has no shared physics material. Otherwise it gives the
    /// material name, static and dynamic friction, friction combine mode and bounciness.
    /// </summary>
    private static string Mat(Collider c) => c.sharedMaterial == null ? "-" : $"{c.sharedMaterial.name} sf {c.sharedMaterial.staticFriction} df {c.sharedMaterial.dynamicFriction} fc {c.sharedMaterial.frictionCombine} b {c.sharedMaterial.bounciness}";

    /// <summary>
    /// Writes one line per renderer, including inactive children. Particle renderers are skipped.
    /// Null material slots are dropped from the list.
    /// </summary>
    private void DumpMats(string label, GameObject go)
    {
        // A null object produces a "missing" line instead of an exception, so the report still
        // shows which label was asked for.
        if (go == null) { _report.Add($"MAT {label}: missing"); return; }
        foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            if (r is not ParticleSystemRenderer)
                _report.Add($"MAT {label}/{r.gameObject.name} ({r.GetType().Name}): " + string.Join(", ", r.sharedMaterials.Where(m => m != null).Select(m => $"{m.name} [{m.shader.name}] tex {(m.HasProperty("_MainTex") && m.mainTexture != null ? m.mainTexture.name + " " + m.mainTexture.width : "-")}" + (m.HasProperty("_Color") ? $" col {m.color:F2}" : ""))));
    }

    // Scans the world for long mountain descents, grassy hills and flat mountain ground,
    // so the scenes can be placed somewhere real.
    private void ScanMountains(Vector3 from)
    {
        // Each pass of the ±3000 grid at 40 m spacing checks 151 × 151 = 22801 points, so this is
        // slow.
        WorldGenerator wg = WorldGenerator.instance;
        float water = ZoneSystem.instance.m_waterLevel;
        var runs = new List<(float score, string text)>();
        int samples = 0;
        for (float x = -3000f; x <= 3000f; x += 40f)
            for (float z = -3000f; z <= 3000f; z += 40f)
            {
                if (wg.GetBiome(x, z) != Heightmap.Biome.Mountain) continue;
                // Counts every mountain point, before the elevation and slope filters.
                samples++;
                float elevation = wg.GetHeight(x, z);
                if (elevation < water + 40f) continue;
                Vector2 ug = Grad(wg, x, z);
                // Gradient magnitude is rise per metre, and atan turns it into degrees. For
                // example, a magnitude of 0.5 gives about 26.6°.
                float mslope = Mathf.Atan(ug.magnitude) * Mathf.Rad2Deg;
                if (mslope < 16f || mslope > 40f) continue;
                // Walks downhill from each start in 4 m steps, up to 40 steps (160 m). It records
                // length, total drop, and the gentlest and steepest step.
                float mx = x, mz = z, len = 0f, drop = 0f, minS = 90f, maxS = 0f;
                bool onlyMountain = true;
                for (int step = 0; step < 40; step++)
                {
                    Vector2 g = Grad(wg, mx, mz);
                    if (g.magnitude < 0.02f) break;
                    // The negative gradient is the steepest way down. Normalising it makes every
                    // step exactly 4 m long.
                    Vector2 dStep = -g.normalized * 4f;
                    float a = wg.GetHeight(mx, mz);
                    mx += dStep.x; mz += dStep.y;
                    float b = wg.GetHeight(mx, mz);
                    // This slope comes from the real height change over the step, not from the
                    // gradient. An uphill step gives a negative angle and ends the run.
                    float s = Mathf.Atan((a - b) / 4f) * Mathf.Rad2Deg;
                    if (s < 4f) break;
                    maxS = Mathf.Max(maxS, s);
                    minS = Mathf.Min(minS, s);
                    len += 4f; drop += a - b;
                    if (wg.GetBiome(mx, mz) != Heightmap.Biome.Mountain) onlyMountain = false;
                }
                // Runs shorter than 60 m, which is 15 steps, are dropped.
                if (len < 60f) continue;
                Vector2 d = new(x - from.x, z - from.z);
                float dist = d.magnitude;
                // Score adds run length and a 30-point bonus when every step stayed in mountains.
                // It subtracts 0.02 per metre of distance from the start position, and 4 per
                // degree that the steepest step exceeds 42°. For example, len 120, dist 1000, all
                // mountain, max 45° gives 120 − 20 + 30 − 12 = 118.
                float score = len - dist * 0.02f + (onlyMountain ? 30f : 0f) - Mathf.Max(0f, maxS - 42f) * 4f;
                // The end point is wherever the walk stopped.
                runs.Add((score, $"RUN start ({x:0},{elevation:0.0},{z:0}) slope {mslope:0} len {len:0} drop {drop:0} slopes {minS:0}-{maxS:0} allMountain {onlyMountain} end ({mx:0},{wg.GetHeight(mx, mz):0},{mz:0}) dist {dist:0}"));
            }
        _report.Add($"SCAN mountain samples {samples}, runs {runs.Count}");
        // Only the 25 best-scoring runs are written.
        foreach (var r in runs.OrderByDescending(r => r.score).Take(25)) _report.Add(r.text);

        // Grassy hills, nearest first.
        var hills = new List<(float score, string text)>();
        // Uses a smaller ±1200 grid at 24 m spacing, which is 101 × 101 points. Only meadow points
        // at least 3 m above water with slopes of 14–30° are kept.
        for (float x = -1200f; x <= 1200f; x += 24f)
            for (float z = -1200f; z <= 1200f; z += 24f)
            {
                if (wg.GetBiome(x, z) != Heightmap.Biome.Meadows) continue;
                float h = wg.GetHeight(x, z);
                if (h < water + 3f) continue;
                Vector2 g = Grad(wg, x, z);
                float sl = Mathf.Atan(g.magnitude) * Mathf.Rad2Deg;
                if (sl < 14f || sl > 30f) continue;
                Vector2 d = new(x - from.x, z - from.z);
                float dist = d.magnitude;
                // Negative distance is used as the score, so descending order puts the nearest
                // hills first.
                hills.Add((-dist, $"HILL ({x:0},{h:0.0},{z:0}) slope {sl:0} dist {dist:0}"));
            }
        foreach (var r in hills.OrderByDescending(r => r.score).Take(8)) _report.Add(r.text);

        // Pads: flat open mountain ground, nearest first.
        var pads = new List<(float score, string text)>();
        // Uses the same coarse grid as the run scan. A pad must be mountain at least 40 m above
        // water.
        for (float x = -3000f; x <= 3000f; x += 40f)
            for (float z = -3000f; z <= 3000f; z += 40f)
            {
                if (wg.GetBiome(x, z) != Heightmap.Biome.Mountain) continue;
                float h = wg.GetHeight(x, z);
                if (h < water + 40f) continue;
                bool flat = true;
                // Probes 8 directions about 45° apart (0.785 rad) at radii 10, 20 and 30 m. That
                // is up to 24 points, and each must be mountain and within 2 m of the centre
                // height. A failed direction stops the outer loop, but its remaining radii are
                // still tested.
                for (int i = 0; i < 8 && flat; i++)
                    foreach (float r in new[] { 10f, 20f, 30f })
                    {
                        float hh = wg.GetHeight(x + Mathf.Cos(i * 0.785f) * r, z + Mathf.Sin(i * 0.785f) * r);
                        flat &= Mathf.Abs(hh - h) < 2f && wg.GetBiome(x + Mathf.Cos(i * 0.785f) * r, z + Mathf.Sin(i * 0.785f) * r) == Heightmap.Biome.Mountain;
                    }
                if (!flat) continue;
                Vector2 d = new(x - from.x, z - from.z);
                float dist = d.magnitude;
                pads.Add((-dist, $"FLAT ({x:0},{h:0.0},{z:0}) dist {dist:0}"));
            }
        foreach (var r in pads.OrderByDescending(r => r.score).Take(8)) _report.Add(r.text);
    }

    /// <summary>
    /// Central differences 2 m either side give height change per metre along x and z.
    /// </summary>
    private static Vector2 Grad(WorldGenerator wg, float x, float z) =>
        new((wg.GetHeight(x + 2f, z) - wg.GetHeight(x - 2f, z)) / 4f, (wg.GetHeight(x, z + 2f) - wg.GetHeight(x, z - 2f)) / 4f);

    // Turns off motion blur and depth of field so the captures stay sharp.
    private void NoBlur()
    {
        try
        {
            // Reaches the post-processing profile by reflection. The profile is read as a field
            // first, and as a property if no field value is found.
            CameraEffects ce = CameraEffects.instance;
            object pp = ce != null ? typeof(CameraEffects).GetField("m_postProcessing", AnyMember)?.GetValue(ce) : null;
            object profile = pp?.GetType().GetField("profile", AnyMember)?.GetValue(pp);
            profile ??= pp?.GetType().GetProperty("profile", AnyMember)?.GetValue(pp);
            // Without a profile, nothing is changed and one note is added to the report.
            if (profile == null) { _report.Add("noblur: no post-processing profile"); return; }
            foreach (string effect in new[] { "motionBlur", "depthOfField" })
            {
                object e = profile.GetType().GetField(effect, AnyMember)?.GetValue(profile);
                // A missing effect or enabled member is skipped silently through the
                // null-conditional calls.
                e?.GetType().GetProperty("enabled", AnyMember)?.SetValue(e, false);
            }
        }
        catch (Exception ex) { _report.Add("noblur: " + ex.Message); }
    }

    /// <summary>
    /// Adds one to s_fixedCount on each FixedUpdate call.
    /// </summary>
    private void FixedUpdate() => s_fixedCount++;

    // ONLY=name1,name2 runs only those scenes; empty runs them all
    private static bool Wants(string scene)
    {
        // ONLY is split on commas, trimmed, and compared case-insensitively to the whole name. For
        // example, "Build, ride" selects build and ride but not ridelook.
        string only = Var("ONLY");
        return string.IsNullOrEmpty(only) || only.Split(',').Any(s => s.Trim().Equals(scene, StringComparison.OrdinalIgnoreCase));
    }

    private IEnumerator Scenes()
    {
        Player p = Player.m_localPlayer;
        // The frost resistance potion is applied only if that status effect exists and is an
        // SE_Stats.
        p.SetGhostMode(true);
        // steady midday light, clear weather
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = 0.5f;
        EnvMan.instance.m_debugEnv = "Clear";
        if (ObjectDB.instance.GetStatusEffect(StringExtensionMethods.GetStableHashCode("Potion_frostresist")) is SE_Stats potion)
            p.GetSEMan().AddStatusEffect(potion, true);
        if (GameCamera.instance != null) GameCamera.instance.m_distance = 4.5f;
        NoBlur();
        if (ClutterSystem.instance != null) { ClutterSystem.instance.m_quality = ClutterSystem.Quality.Off; ClutterSystem.instance.ClearAll(); }

        // Each scene is awaited through yield return, so scenes run strictly in this order and
        // never overlap.
        if (Wants("build")) yield return StartCoroutine(Safe(BuildChecks()));
        if (Wants("show")) yield return StartCoroutine(Safe(Showcase(p)));
        // The skill is set to zero right before the drops scene, and again before crash.
        if (Wants("drops")) { SetSkill(p, 0f); yield return StartCoroutine(Safe(Drops(p))); }
        if (Wants("hill")) yield return StartCoroutine(Safe(GrassHill(p)));
        if (Wants("pull")) yield return StartCoroutine(Safe(Pull(p)));
        if (Wants("ride")) yield return StartCoroutine(Safe(MountainRun(p)));
        if (Wants("park")) yield return StartCoroutine(Safe(Parking(p)));
        // The trace flag is set only here, after park. Scenes from crash onward see the TRACE
        // setting.
        Sled.TestTrace = Var("TRACE") == "1";
        if (Wants("crash")) { SetSkill(p, 0f); yield return StartCoroutine(Safe(Crash(p))); }
        if (Wants("skill")) yield return StartCoroutine(Safe(SkillScene(p)));
        // From here on, scenes run only when their text appears in ONLY, even when ONLY is empty.
        // Matching is by substring, so for example ONLY=kitturn also starts the kit scene.
        if (Var("ONLY").Contains("skillicon")) yield return StartCoroutine(Safe(SkillIconRenders()));
        if (Wants("poses")) yield return StartCoroutine(Safe(Poses(p)));
        if (Var("ONLY").Contains("ramps")) yield return StartCoroutine(Safe(Ramps(p)));
        if (Var("ONLY").Contains("track")) yield return StartCoroutine(Safe(TrackScene(p)));
        if (Var("ONLY").Contains("mountain")) yield return StartCoroutine(Safe(MountainScene(p, false)));
        if (Var("ONLY").Contains("steep")) yield return StartCoroutine(Safe(MountainScene(p, true)));
        if (Var("ONLY").Contains("remove")) yield return StartCoroutine(Safe(RemoveScene(p)));
        if (Var("ONLY").Contains("jitter")) yield return StartCoroutine(Safe(JitterScene(p)));
        if (Var("ONLY").Contains("ridelook")) yield return StartCoroutine(Safe(RideLook(p)));
        if (Var("ONLY").Contains("barshadow")) yield return StartCoroutine(Safe(BarShadow(p)));
        if (Var("ONLY").Contains("barpress")) yield return StartCoroutine(Safe(BarPress(p)));
        if (Var("ONLY").Contains("kitturn")) yield return StartCoroutine(Safe(KitTurn(p)));
        // The damper cap is lifted only for this second jitter run and restored afterwards. With
        // both jitter and jitab in ONLY, the scene runs once each way.
        if (Var("ONLY").Contains("jitab")) { Sled.TestNoDampCap = true; _report.Add("jitter: again, dampers uncapped"); yield return StartCoroutine(Safe(JitterScene(p))); Sled.TestNoDampCap = false; }
        if (Var("ONLY").Contains("still")) yield return StartCoroutine(Safe(StillScene(p)));
        if (Var("ONLY").Contains("stackend")) yield return StartCoroutine(Safe(StackEnd(p)));
        if (Var("ONLY").Contains("kit")) yield return StartCoroutine(Safe(KitScene(p)));
        if (Var("ONLY").Contains("race")) yield return StartCoroutine(Safe(RaceScene(p)));
        if (Var("ONLY").Contains("shots")) yield return StartCoroutine(Safe(DocShots(p)));
        if (Var("ONLY").Contains("renders")) yield return StartCoroutine(Safe(Renders()));
        // Sled.TestMove is cleared after every selected scene has finished.
        Sled.TestMove = null;
    }
}
