// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering): renderers, mesh filters, particles, cameras, lights. Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Imitates Unity's rendering types without drawing or simulating anything. Renderers keep a
    /// material array, and each renderer type supplies local bounds that the base class carries
    /// into world space. Particle systems store their module settings and a particle count. The
    /// camera projects points for a perspective view.
    /// </summary>
    public enum ShadowCastingMode { Off, On }
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShaderPropertyType { Color, Float, Range, Texture }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public enum MotionVectorGenerationMode { Camera, Object }
    public enum LineTextureMode { Tile }
    public enum LightType { Point }
    public enum LightShadows { None }

    /// <summary>Level-of-detail switch; the cart carries one, the sled removes it.</summary>
    public class LODGroup : Component { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        bool instanced;
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }
        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set { var m = mats.Length > 0 ? (Material[])mats.Clone() : new Material[1]; m[0] = value; mats = m; instanced = false; }
        }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set { mats = (Material[])value.Clone(); instanced = false; } }
        // First access gives the renderer its own copies, as Unity does.
        public Material[] materials
        {
            get
            {
                if (!instanced) { mats = Array.ConvertAll(mats, m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }); instanced = true; }
                return (Material[])mats.Clone();
            }
            set { mats = (Material[])value.Clone(); instanced = true; }
        }
        public Material material { get { var m = materials; return m.Length > 0 ? m[0] : null; } set { sharedMaterial = value; instanced = true; } }
        internal virtual Bounds LocalBounds(out bool world) { world = false; return default; }
        // World bounds: the local bounds' corners carried through the transform.
        public Bounds bounds
        {
            get
            {
                Bounds lb = LocalBounds(out bool world);
                if (world) return lb;
                Matrix4x4 m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds(out bool world)
        {
            world = false;
            var f = GetComponent<MeshFilter>();
            return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : default;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        internal override Bounds LocalBounds(out bool world) { world = false; return sharedMesh != null ? sharedMesh.bounds : default; }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] pts = new Vector3[0];
        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public LineTextureMode textureMode { get; set; }
        public int positionCount
        {
            get => pts.Length;
            set { var p = new Vector3[Math.Max(0, value)]; Array.Copy(pts, p, Math.Min(pts.Length, p.Length)); pts = p; }
        }
        public void SetPositions(Vector3[] p) { var a = (Vector3[])pts.Clone(); Array.Copy(p, a, Math.Min(p.Length, a.Length)); pts = a; }
        internal override Bounds LocalBounds(out bool world)
        {
            world = useWorldSpace;
            if (pts.Length == 0) return default;
            var b = new Bounds(pts[0], Vector3.zero);
            foreach (var p in pts) b.Encapsulate(p);
            return b;
        }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { World }
    public enum ParticleSystemShapeType { Hemisphere, Cone }
    public enum ParticleSystemRenderMode { Billboard }
    public enum ParticleSystemSortMode { Distance }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoConstants }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        /// <summary>
        /// Always returns empty bounds here, so a particle renderer's bounds sit at its transform's
        /// position. Unity computes them from the live particles.
        /// </summary>
        internal override Bounds LocalBounds(out bool world) { world = false; return default; }
    }

    // Holds what is set on it; Play/Stop/Emit keep a count of live particles (no simulation of their motion).
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public float constant { get => constantMax; set => constantMin = constantMax = value; }
            public static implicit operator MinMaxCurve(float f) => new MinMaxCurve(f);
        }
        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;
            public MinMaxGradient(Color c) { color = c; gradient = null; }
            public MinMaxGradient(Gradient g) { color = Color.white; gradient = g; }
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c);
            public static implicit operator MinMaxGradient(Gradient g) => new MinMaxGradient(g);
        }
        public struct EmitParams
        {
            public Vector3 position;
            public bool applyShapeToPosition;
        }
        // Module values live on the system itself, so a cloned system has its own copy.
        internal struct Data
        {
            public bool loop, playOnAwake, colorOn, sizeOn, limitOn;
            public float duration, angle, radius, drag, limit;
            public MinMaxCurve startLifetime, startSpeed, startSize, startRotation, gravityModifier, rateOverTime, size;
            public MinMaxGradient startColor, colorOverLifetime;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemShapeType shapeType;
            public int maxParticles;
        }
        internal Data d = new Data
        {
            loop = true, playOnAwake = true, duration = 5f, startLifetime = 5f, startSpeed = 5f, startSize = 1f,
            startColor = Color.white, maxParticles = 1000, rateOverTime = 10f, shapeType = ParticleSystemShapeType.Cone, angle = 25f, radius = 1f, limit = 1f
        };
        // Unity adds a ParticleSystemRenderer with every ParticleSystem.
        void Ensure() { if (m_go != null && GetComponent<ParticleSystemRenderer>() == null) m_go.AddComponent<ParticleSystemRenderer>(); }
        public int particleCount { get; private set; }
        /// <summary>
        /// Play only makes sure a renderer exists and passes the call to child systems. No
        /// particles are emitted over time, unlike Unity, where a playing system emits at its
        /// rateOverTime.
        /// </summary>
        public void Play(bool withChildren = true) { Ensure(); ForChildren(withChildren, p => p.Play(false)); }
        /// <summary>
        /// With StopEmitting the particle count stays as it was, whereas in Unity the existing
        /// particles die out over their lifetime.
        /// </summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior how = ParticleSystemStopBehavior.StopEmitting)
        {
            Ensure();
            if (how == ParticleSystemStopBehavior.StopEmittingAndClear) particleCount = 0;
            ForChildren(withChildren, p => p.Stop(false, how));
        }
        public void Emit(int count) => particleCount = Math.Min(d.maxParticles, particleCount + Math.Max(0, count));
        /// <summary>
        /// The EmitParams argument is ignored in this stub. Unity applies its overrides, such as
        /// position, to the emitted particles.
        /// </summary>
        public void Emit(EmitParams p, int count) => Emit(count);
        void ForChildren(bool on, Action<ParticleSystem> a)
        {
            if (!on) return;
            foreach (var p in GetComponentsInChildren<ParticleSystem>(true)) if (p != this) a(p);
        }

        public MainModule main { get { Ensure(); return new MainModule { s = this }; } }
        public EmissionModule emission { get { Ensure(); return new EmissionModule { s = this }; } }
        public ShapeModule shape { get { Ensure(); return new ShapeModule { s = this }; } }
        public ColorOverLifetimeModule colorOverLifetime { get { Ensure(); return new ColorOverLifetimeModule { s = this }; } }
        public SizeOverLifetimeModule sizeOverLifetime { get { Ensure(); return new SizeOverLifetimeModule { s = this }; } }
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime { get { Ensure(); return new LimitVelocityOverLifetimeModule { s = this }; } }

        public struct MainModule
        {
            internal ParticleSystem s;
            public bool loop { get => s.d.loop; set => s.d.loop = value; }
            public bool playOnAwake { get => s.d.playOnAwake; set => s.d.playOnAwake = value; }
            public float duration { get => s.d.duration; set => s.d.duration = value; }
            public MinMaxCurve startLifetime { get => s.d.startLifetime; set => s.d.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.d.startSpeed; set => s.d.startSpeed = value; }
            public MinMaxCurve startSize { get => s.d.startSize; set => s.d.startSize = value; }
            public MinMaxCurve startRotation { get => s.d.startRotation; set => s.d.startRotation = value; }
            public MinMaxGradient startColor { get => s.d.startColor; set => s.d.startColor = value; }
            public MinMaxCurve gravityModifier { get => s.d.gravityModifier; set => s.d.gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.d.simulationSpace; set => s.d.simulationSpace = value; }
            public int maxParticles { get => s.d.maxParticles; set => s.d.maxParticles = value; }
        }
        public struct EmissionModule
        {
            internal ParticleSystem s;
            public MinMaxCurve rateOverTime { get => s.d.rateOverTime; set => s.d.rateOverTime = value; }
        }
        public struct ShapeModule
        {
            internal ParticleSystem s;
            public ParticleSystemShapeType shapeType { get => s.d.shapeType; set => s.d.shapeType = value; }
            public float angle { get => s.d.angle; set => s.d.angle = value; }
            public float radius { get => s.d.radius; set => s.d.radius = value; }
        }
        public struct ColorOverLifetimeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.d.colorOn; set => s.d.colorOn = value; }
            public MinMaxGradient color { get => s.d.colorOverLifetime; set => s.d.colorOverLifetime = value; }
        }
        public struct SizeOverLifetimeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.d.sizeOn; set => s.d.sizeOn = value; }
            public MinMaxCurve size { get => s.d.size; set => s.d.size = value; }
        }
        public struct LimitVelocityOverLifetimeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.d.limitOn; set => s.d.limitOn = value; }
            public float drag { get => s.d.drag; set => s.d.drag = value; }
            public float limit { get => s.d.limit; set => s.d.limit = value; }
        }
    }

    public class Camera : Behaviour
    {
        public static Camera main { get { foreach (var c in FindObjectsByType<Camera>(FindObjectsSortMode.None)) if (c.CompareTag("MainCamera")) return c; return null; } }
        public float fieldOfView { get; set; } = 60f;
        public float aspect => (float)pixelWidth / pixelHeight;
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        // Perspective projection: pixels from the bottom left, z the distance along the view.
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 v = transform.InverseTransformPoint(p);
            float f = 1f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), z = v.z == 0f ? 1e-6f : v.z;
            return new Vector3((v.x * f / aspect / z + 1f) * 0.5f * pixelWidth, (v.y * f / z + 1f) * 0.5f * pixelHeight, v.z);
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }
}
