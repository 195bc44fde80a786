/*
 * Plays Valheim effect prefabs by name, finds a snow particle material lazily, and builds two snow
 * particle systems from shared setup. Spray makes a looping system that is already playing but
 * emits nothing until the caller raises its rate. Puff makes a one-shot system that stays stopped
 * until the caller fires it. Both take their material from the caller and get the same fade,
 * growth, drag and billboard renderer settings.
 */
using UnityEngine;

namespace Sledding.Visual
{
    /// <summary>
    /// Valheim effects and a snow spray for the sleds. The prefab names are
    /// Valheim's; each play checks the ZNet registry first, so a missing prefab
    /// fails quietly rather than instantiating null.
    /// <para>
    /// The spray borrows the billboard particle material of one of Valheim's snow
    /// tree-cut effects. The lookup is lazy because the registry is populated some
    /// time after boot; it returns null if no suitable material is found.
    /// </para>
    /// </summary>
    internal static class Effects
    {
        public const string SoftLand = "sfx_snow_hit_transient";
        public const string HardHit = "sfx_cart_hit";
        public const string Splinters = "vfx_SawDust";
        public const string BreakSound = "sfx_wood_destroyed";

        private static Material _snow;
        private static bool _searched;

        /// <summary>Valheim's snow particle material, or null if not found.</summary>
        public static Material SnowMaterial
        {
            get
            {
                // A finished search is never repeated, even when it found nothing. Only a missing
                // ZNetScene leaves the search open for a later call.
                if (_snow != null || _searched) return _snow;
                if (ZNetScene.instance == null) return null;    // not registered yet: retry next time
                // Set before the loop, so a search that finds nothing still counts as done and is
                // not rerun on every access.
                _searched = true;
                // Tried in this order; the first billboard renderer with a material wins, and the
                // remaining prefabs are not looked at.
                string[] sources = { "vfx_firetreecut_snow_small", "vfx_firetreecut_snow", "vfx_pinetreecut_snow" };
                foreach (string name in sources)
                {
                    GameObject p = ZNetScene.instance.GetPrefab(name);
                    if (p == null) continue;
                    foreach (ParticleSystemRenderer r in p.GetComponentsInChildren<ParticleSystemRenderer>(true))
                    {
                        if (r.sharedMaterial != null && r.renderMode == ParticleSystemRenderMode.Billboard)
                        {
                            _snow = r.sharedMaterial;
                            SleddingPlugin.Log.LogInfo($"Snow spray uses {_snow.name} ({_snow.shader?.name}) from {name}.");
                            return _snow;
                        }
                    }
                }
                return null;
            }
        }

        public static void Play(string prefab, Vector3 at)
        {
            try
            {
                GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                // Spawned at the point with no rotation and no parent. Nothing here destroys the
                // instance, so its lifetime is up to the spawned prefab.
                if (p != null) Object.Instantiate(p, at, Quaternion.identity);
            }
            catch (System.Exception e) { SleddingPlugin.Log.LogDebug($"effect {prefab}: {e.Message}"); }
        }

        /// <summary>The runner streamer: a soft fan running back from the sled.</summary>
        public static ParticleSystem Spray(Transform parent, Vector3 local, Material mat)
        {
            var go = new GameObject("snow_spray");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            // Points backwards and tilted upwards.
            go.transform.localRotation = Quaternion.Euler(-28f, 180f, 0f);

            var ps = go.AddComponent<ParticleSystem>();
            // A new ParticleSystem can start playing at once, and Unity refuses to change the main
            // module's duration while it plays. Stopping and clearing first lets the settings
            // below take effect.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            main.duration = 1f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 0.9f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.8f, 2f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.32f);
            // Rotation is in radians, so each particle starts at a random angle between 0 and 2π.
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 360f * Mathf.Deg2Rad);
            main.startColor = new Color(0.96f, 0.97f, 1f, 0.55f);
            main.gravityModifier = 0.35f;
            // World space leaves emitted particles where they were spawned, so a moving sled draws
            // a trail behind it instead of dragging the cloud along.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 120;

            var emission = ps.emission;
            emission.rateOverTime = 0f;     // nothing until the emission rate is raised

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 22f;
            shape.radius = 0.04f;

            Fade(ps);
            Renderer(ps, mat);
            // Playing at zero rate keeps the system ready. Snow only appears once a caller raises
            // emission.rateOverTime.
            ps.Play();
            return ps;
        }

        /// <summary>The break puff: a one-shot burst of snow.</summary>
        public static ParticleSystem Puff(Transform parent, Material mat)
        {
            var go = new GameObject("snow_puff");
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            // No loop, no play on awake, zero rate and no bursts set here. Particles come only
            // when the caller emits them, for example with Emit(count).
            main.loop = false;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.4f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.8f, 3.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.2f, 0.55f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 360f * Mathf.Deg2Rad);
            main.startColor = new Color(0.96f, 0.97f, 1f, 0.6f);
            main.gravityModifier = 0.25f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 200;

            var emission = ps.emission;
            emission.rateOverTime = 0f;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Hemisphere;
            shape.radius = 0.6f;

            Fade(ps);
            Renderer(ps, mat);
            return ps;
        }

        private static void Fade(ParticleSystem ps)
        {
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var g = new Gradient();
            // Alpha rises from 0 to full by 12% of a particle's life, drops to 0.6 at half-life,
            // and reaches 0 at the end. Multiplied by the spray's start alpha of 0.55, it peaks at
            // 0.55 and sits near 0.33 at half-life.
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.12f), new GradientAlphaKey(0.6f, 0.5f), new GradientAlphaKey(0f, 1f) });
            col.color = g;

            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // Size grows linearly from 0.6 to 1.6 times the start size. For example, a 0.2 spray
            // flake grows from 0.12 to 0.32 over its life.
            size.size = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.Linear(0f, 0.6f, 1f, 1.6f));

            var vel = ps.limitVelocityOverLifetime;
            vel.enabled = true;
            // Drag slows particles down quickly. The limit of 100 is far above the start speeds of
            // 0.8 to 3.2, so drag does the slowing, not the cap.
            vel.drag = 1.8f;
            vel.limit = 100f;
        }

        private static void Renderer(ParticleSystem ps, Material mat)
        {
            var r = ps.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            // Distance sorting keeps overlapping translucent billboards in a steady order. Shadows
            // are off in both directions for these soft puffs.
            r.sortMode = ParticleSystemSortMode.Distance;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
        }
    }
}
