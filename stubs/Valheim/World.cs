// Stand-in for the game Valheim: the world's ground (Heightmap, its collider on the terrain layer, TerrainComp, TerrainOp), ZoneSystem, WorldGenerator, EnvMan.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum GlobalKeys { NoPortals }

/// <summary>The ground: GameHost.Ground plus what the terrain operations pressed into it. One heightmap covers the world.</summary>
public class Heightmap : MonoBehaviour
{
    public enum Biome { Meadows, Swamp, Mountain, BlackForest, AshLands, DeepNorth, Ocean, Mistlands }

    public static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    internal TerrainComp m_comp;

    private void Awake() => s_heightmaps.Add(this);
    private void OnDestroy() => s_heightmaps.Remove(this);

    public static void ForceGenerateAll() { }

    /// <summary>
    /// Ignores the point and the radius in this stub and adds every live heightmap not already in
    /// the list, while Valheim adds only the heightmaps whose area lies within the radius of the
    /// point.
    /// </summary>
    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (Heightmap h in s_heightmaps) if (h != null && !heightmaps.Contains(h)) heightmaps.Add(h);
    }


    /// <summary>The terrain compiler that keeps this heightmap's modifications; made on first use.</summary>
    public TerrainComp GetAndCreateTerrainCompiler()
    {
        if (m_comp != null) return m_comp;
        var go = new GameObject("_TerrainCompiler");
        go.transform.SetParent(transform, false);
        m_comp = go.AddComponent<TerrainComp>();
        return m_comp;
    }

    public static float GetGroundHeight(float x, float z)
    {
        float h = GameHost.Ground != null ? GameHost.Ground(x, z) : 0f;
        foreach (Heightmap m in s_heightmaps) if (m != null && m.m_comp != null) h += m.m_comp.DeltaAt(x, z);
        return h;
    }


    internal static Vector3 Normal(float x, float z)
    {
        const float e = 0.25f;
        float dx = GetGroundHeight(x + e, z) - GetGroundHeight(x - e, z), dz = GetGroundHeight(x, z + e) - GetGroundHeight(x, z - e);
        return new Vector3(-dx, 2f * e, -dz).normalized;
    }
}

/// <summary>The ground's collider (on the terrain layer): rays and closest points against the height field.</summary>
public class HeightmapCollider : Collider
{
    private const float Lipschitz = 4f;

    protected override Bounds ComputeBounds() => new Bounds(Vector3.zero, new Vector3(2e5f, 2e4f, 2e5f));

    public override bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
    {
        hitInfo = default;
        Vector3 o = ray.origin, d = ray.direction;
        float f = o.y - Heightmap.GetGroundHeight(o.x, o.z);
        if (f < 0f) return false;
        float rate = -d.y + Lipschitz * new Vector2(d.x, d.z).magnitude;
        if (rate <= 1e-5f) return false;
        float t = 0f, limit = Mathf.Min(maxDistance, 5000f);
        for (int i = 0; i < 4000 && t <= limit; i++)
        {
            Vector3 p = o + d * t;
            f = p.y - Heightmap.GetGroundHeight(p.x, p.z);
            if (f <= 1e-4f)
            {
                hitInfo.point = new Vector3(p.x, Heightmap.GetGroundHeight(p.x, p.z), p.z);
                hitInfo.normal = Heightmap.Normal(p.x, p.z);
                hitInfo.distance = t;
                return t <= maxDistance;
            }
            t += Mathf.Max(f / rate, 1e-3f);
        }
        return false;
    }

    public override Vector3 ClosestPoint(Vector3 position)
    {
        float g = Heightmap.GetGroundHeight(position.x, position.z);
        if (position.y <= g) return position;
        Vector3 q = new Vector3(position.x, g, position.z);
        for (int i = 0; i < 3; i++)
        {
            Vector3 n = Heightmap.Normal(q.x, q.z);
            Vector3 p = position - n * Vector3.Dot(position - q, n);
            q = new Vector3(p.x, Heightmap.GetGroundHeight(p.x, p.z), p.z);
        }
        return q;
    }

    /// <summary>Contact: how deep a sphere reaches under the ground, along the ground's normal.</summary>
    protected override bool Penetration(Vector3 c, float r, Vector3 from, out Vector3 normal, out float depth)
    {
        float above = c.y - Heightmap.GetGroundHeight(c.x, c.z);
        normal = Vector3.up;
        depth = 0f;
        if (above > r * 5f) return false;
        normal = Heightmap.Normal(c.x, c.z);
        depth = r - above * normal.y;
        return depth > 0f;
    }
}

/// <summary>Keeps the ground changes of a heightmap: a height delta per 1 m vertex.</summary>
public class TerrainComp : MonoBehaviour
{
    public static readonly List<TerrainComp> s_instances = new List<TerrainComp>();
    public ZNetView m_nview;
    public bool m_initialized = true;
    private readonly Dictionary<(int, int), float> m_delta = new Dictionary<(int, int), float>();

    private void Awake() { s_instances.Add(this); m_nview = GetComponent<ZNetView>(); }
    private void OnDestroy() => s_instances.Remove(this);


    private float Delta(int x, int z) => m_delta.TryGetValue((x, z), out float d) ? d : 0f;

    /// <summary>The change at a point, bilinear between the four vertices around it.</summary>
    internal float DeltaAt(float x, float z)
    {
        if (m_delta.Count == 0) return 0f;
        int x0 = Mathf.FloorToInt(x), z0 = Mathf.FloorToInt(z);
        float fx = x - x0, fz = z - z0;
        return Mathf.Lerp(Mathf.Lerp(Delta(x0, z0), Delta(x0 + 1, z0), fx), Mathf.Lerp(Delta(x0, z0 + 1), Delta(x0 + 1, z0 + 1), fx), fz);
    }

    /// <summary>Applies a terrain operation: the ground within the raise radius goes towards the op's height plus the delta (only down for a negative delta, only up for a positive one); levelling sets it to the op's height.</summary>
    public void ApplyOperation(TerrainOp op)
    {
        TerrainOp.Settings s = op.m_settings;
        Vector3 c = op.transform.position;
        if (s.m_level) Modify(c, s.m_levelRadius, s.m_square, 0f, (h, w) => Mathf.Lerp(h, c.y + s.m_levelOffset, w));
        if (s.m_raise) Modify(c, s.m_raiseRadius, s.m_square, s.m_raisePower, (h, w) =>
        {
            float target = Mathf.Lerp(h, c.y + s.m_raiseDelta, w);
            return s.m_raiseDelta >= 0f ? Mathf.Max(h, target) : Mathf.Min(h, target);
        });
        if (s.m_smooth) Modify(c, s.m_smoothRadius, s.m_square, s.m_smoothPower, (h, w) => Mathf.Lerp(h, c.y, w * 0.5f));
    }

    private void Modify(Vector3 c, float radius, bool square, float power, Func<float, float, float> to)
    {
        int r = Mathf.CeilToInt(radius);
        var changes = new List<((int, int), float)>();
        for (int x = Mathf.FloorToInt(c.x) - r; x <= Mathf.CeilToInt(c.x) + r; x++)
            for (int z = Mathf.FloorToInt(c.z) - r; z <= Mathf.CeilToInt(c.z) + r; z++)
            {
                float dist = square ? Mathf.Max(Mathf.Abs(x - c.x), Mathf.Abs(z - c.z)) : new Vector2(x - c.x, z - c.z).magnitude;
                if (dist > radius) continue;
                float w = power > 0f ? Mathf.Pow(1f - dist / radius, power) : 1f;
                float baseH = GameHost.Ground != null ? GameHost.Ground(x, z) : 0f;
                float h = baseH + Delta(x, z);
                changes.Add(((x, z), Mathf.Clamp(to(h, w) - baseH, -8f, 8f)));
            }
        foreach (var ch in changes) m_delta[ch.Item1] = ch.Item2;
    }
}

/// <summary>A ground change: applied to the terrain where it wakes up, then gone.</summary>
public class TerrainOp : MonoBehaviour
{
    [Serializable]
    public class Settings
    {
        public float m_levelOffset, m_levelRadius = 2f, m_raiseRadius = 2f, m_raisePower, m_raiseDelta, m_smoothRadius = 2f, m_smoothPower = 3f, m_paintRadius = 2f;
        public bool m_level, m_square, m_raise, m_smooth, m_paintCleared, m_paintHeightCheck;
        public float GetRadius() => Mathf.Max(m_level ? m_levelRadius : 0f, m_raise ? m_raiseRadius : 0f, m_smooth ? m_smoothRadius : 0f, m_paintCleared ? m_paintRadius : 0f);
    }
    public static bool m_forceDisableTerrainOps;
    public Settings m_settings = new Settings();
    public EffectList m_onPlacedEffect = new EffectList();

    private void Awake()
    {
        if (m_forceDisableTerrainOps) return;
        var maps = new List<Heightmap>();
        Heightmap.FindHeightmap(transform.position, m_settings.GetRadius(), maps);
        foreach (Heightmap m in maps) m.GetAndCreateTerrainCompiler().ApplyOperation(this);
        m_onPlacedEffect.Create(transform.position, Quaternion.identity);
        Destroy(gameObject);
    }

}

/// <summary>The zones: every zone is loaded; heights come from the heightmap.</summary>
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = -100f;
    public readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// Every point counts as loaded in this stub, while Valheim answers true only for zones it has
    /// loaded.
    /// </summary>
    public bool IsZoneLoaded(Vector3 point) => true;

    public float GetGroundHeight(Vector3 p) => Heightmap.GetGroundHeight(p.x, p.z);
    public bool GetGroundHeight(Vector3 p, out float height) { height = Heightmap.GetGroundHeight(p.x, p.z); return Heightmap.s_heightmaps.Count > 0; }

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key.ToString().ToLowerInvariant());
}

public class WorldGenerator
{
    public static WorldGenerator instance;
    public WorldGenerator() { instance = this; }
    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) => GameHost.Biome != null ? GameHost.Biome(wx, wy) : Heightmap.Biome.Meadows;
    public float GetHeight(float wx, float wy) => Heightmap.GetGroundHeight(wx, wy);
}

[Serializable]
public class EnvSetup
{
    public string m_name = "Clear";
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public List<EnvSetup> m_environments = new List<EnvSetup> { new EnvSetup(), new EnvSetup { m_name = "Snow" } };
    public string m_debugEnv = "";
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public EnvSetup GetCurrentEnvironment() => m_environments.Find(e => e.m_name == m_debugEnv) ?? m_environments[0];
}
