using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Sledding.Track;

/// <summary>
/// Presses the ground under a freshly placed run down a little, so the
/// run sits in the slope rather than on top of it.
/// </summary>
public static class TrackBed
{
    private const string OpName = "sledrun_bed";
    /// <summary>
    /// This is the depth pressed. Ground already more than this far below the floor is left alone.
    /// </summary>
    public const float Below = 0.25f;
    public const float MaxDepth = 2f;
    private const float Radius = 1.2f;

    private static TerrainOp _op;

    // set while pieces are placed by code that must not touch the ground
    internal static bool Suppress;

    public static void Init()
    {
        GameObject go = new(OpName);
        // The template stays inactive, so it never changes the ground itself.
        go.SetActive(false); // never tick: spawned copies carry the values
        UnityEngine.Object.DontDestroyOnLoad(go);
        _op = go.AddComponent<TerrainOp>();

        _op.m_settings.m_levelOffset = 0f;
        _op.m_settings.m_level = false;
        _op.m_settings.m_square = false;
        _op.m_settings.m_raise = true;
        _op.m_settings.m_raiseRadius = Radius;
        _op.m_settings.m_raisePower = 0f;
        _op.m_settings.m_raiseDelta = -Below;
        _op.m_settings.m_smooth = false;
        _op.m_settings.m_paintCleared = false;
        _op.m_settings.m_paintHeightCheck = false;
    }

    /// <summary>
    /// Collects ground points across the floor of a placed run that lie
    /// just under it, and presses them down a few frames later.
    /// </summary>
    public static void Dig(SledTrack track)
    {
        if (_op == null || Suppress || track == null || ZoneSystem.instance == null ||
            !Cfg.RunDigsBed.Value)
            return;
        // For plain pieces only the larger signed end slope is checked, while kit pieces compare
        // magnitudes.
        if (track.Spec == null || Math.Max(track.Spec.Slope0, track.Spec.Slope1) > 40f)
            return;
        Kit.KitPiece kp = track.m_kit;
        if (kp != null && (!kp.IsFloor ||
                           Math.Max(Math.Abs(track.Spec.Slope0), Math.Abs(track.Spec.Slope1)) > 40f))
            return;
        if (track.Spec.Open)
            return;
        try
        {
            List<Vector3> at = new();
            SledTrack.Sample[] s = track.Samples;
            if (s == null)
                return;
            float run = track.Spec.Run;
            for (int i = 0; i < s.Length; i++)
            {
                // f is metres along the run and t is the fraction. For example, with a 10 m run
                // and 21 samples, i=1 gives f=0.5.
                float f = run * i / (s.Length - 1);
                float t = (float)i / (s.Length - 1);
                // the first metre of a plain piece is left alone
                if (f < 1f && kp == null)
                    continue;
                // The kit width is the full width, so it is halved. A margin of 0.3 m is added
                // beyond the floor edge.
                float reach = (kp != null ? kp.WidthAt(t) * 0.5f : track.Spec.FloorHalfAt(t)) + 0.3f;
                // Points across the floor are at most 1.1 m apart. For example, a reach of 2.5
                // gives n=3, which means 7 points 0.83 m apart.
                int n = Mathf.CeilToInt(reach / 1.1f);
                for (int j = -n; j <= n; j++)
                {
                    float off = j * reach / n;
                    SledTrack.Sample p = s[i];
                    Vector3 wp = track.transform.TransformPoint(p.P + p.R * off);
                    // Only ground from just under the floor up to 2 m above it is pressed.
                    if (!ZoneSystem.instance.GetGroundHeight(wp, out float g) ||
                        g <= wp.y - Below || g > wp.y + MaxDepth)
                        continue;
                    at.Add(wp);
                }
            }

            if (at.Count > 0)
                SleddingPlugin.Instance.StartCoroutine(DigSoon(at));
        }
        catch (Exception e)
        {
            SleddingPlugin.Log.LogWarning("Could not press the run into the slope: " + e.Message);
        }
    }

    /// <summary>
    /// Waits until the terrain compilers under the points have loaded (at
    /// most ten seconds), then spawns one terrain operation at each point.
    /// </summary>
    private static IEnumerator DigSoon(List<Vector3> at)
    {
        List<TerrainComp> comps = new();
        try
        {
            List<Heightmap> maps = new();
            foreach (Vector3 p in at)
                Heightmap.FindHeightmap(p, 2.2f, maps);
            foreach (Heightmap map in maps)
            {
                TerrainComp tc = map != null ? map.GetAndCreateTerrainCompiler() : null;
                if (tc != null && !comps.Contains(tc))
                    comps.Add(tc);
            }
        }
        catch (Exception e)
        {
            SleddingPlugin.Log.LogWarning("Could not prepare the ground: " + e.Message);
            yield break;
        }

        float until = Time.time + 10f;
        // Only terrain compilers this client owns that are still initializing hold the wait, for
        // up to 10 s.
        while (Time.time < until && comps.Exists(c =>
                   c != null && c.m_nview != null && c.m_nview.IsValid() && c.m_nview.IsOwner() &&
                   !c.m_initialized))
            yield return null;
        yield return null;

        foreach (Vector3 p in at)
        {
            GameObject go = UnityEngine.Object.Instantiate(_op.gameObject, p, Quaternion.identity);
            // The name must equal OpName, because copies are looked up by its hash and Instantiate
            // appends a suffix.
            go.name = OpName;
            go.SetActive(true);
        }
    }

    // spawned copies are looked up by name hash, so the template must be known
    [HarmonyPatch(typeof(ObjectDB), "UpdateRegisters")]
    private static class RegisterOp
    {
        private static void Postfix(ObjectDB __instance)
        {
            if (_op != null && __instance != null)
                __instance.m_terrainOpsByHash[OpName.GetStableHashCode()] = _op;
        }
    }
}
