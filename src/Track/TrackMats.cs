/*
 * Builds and caches the run's materials, drawing every texture in code from tileable Perlin noise,
 * sine patterns and a seeded random generator. Each public property or Pad call creates its
 * material on first use and returns the cached one afterwards. Make clones Visual.Mats.Wood when
 * that material exists and its name lacks the Sled_ prefix; otherwise it falls back to the
 * Standard shader. The veil alone bypasses Make and uses a sprite or unlit transparent shader.
 */
using System;
using UnityEngine;

namespace Sledding.Track
{
    // Procedural materials for the run: snow (with ruts), straw, snowbanks, the
    // start/finish/checkpoint banners, pads and the veil. All are textures, no model art.
    internal static class TrackMats
    {
        /// <summary>
        /// Lazily filled caches. Unity's overloaded null check also treats a destroyed material as
        /// missing, so the getter rebuilds it.
        /// </summary>
        private static Material _snow, _straw, _wallSnow, _start, _finish;
        /// <summary>
        /// Edge length of the tiled textures and the period of Noise; the 256x96 banners still
        /// sample Noise through x % Size.
        /// </summary>
        private const int Size = 128;

        /// <summary>
        /// The gloss argument only takes effect in Make's Standard fallback; the wood-clone path
        /// ignores it.
        /// </summary>
        public static Material Snow => _snow != null ? _snow : _snow = Make("Sled_RunSnow", SnowTexture(), 0.28f);
        public static Material Straw => _straw != null ? _straw : _straw = Make("Sled_RunStraw", StrawTexture(), 0.05f);
        // Side snowbanks: a matte finish so they read as plain white snow.
        public static Material WallSnow
        {
            get
            {
                if (_wallSnow != null) return _wallSnow;
                _wallSnow = Make("Sled_WallSnow", SnowTexture(), 0.02f);
                // HasProperty guards each call, so the same loop works whichever shader Make
                // picked.
                foreach (var p in new[] { "_Glossiness", "_Metallic", "_SpecularStrength", "_Smoothness" })
                    if (_wallSnow.HasProperty(p)) _wallSnow.SetFloat(p, 0f);     // fully diffuse, dead flat
                // Set after Make, so it replaces the white or 0.6 grey tint that Make applied.
                _wallSnow.color = new Color(0.92f, 0.93f, 0.95f);                // light, near-neutral
                return _wallSnow;
            }
        }
        public static Material StartBanner => _start != null ? _start : _start = Make("Sled_StartBanner", BannerTexture(true), 0.05f);
        public static Material FinishBanner => _finish != null ? _finish : _finish = Make("Sled_FinishBanner", BannerTexture(false), 0.05f);

        private static Material Make(string name, Texture2D tex, float gloss)
        {
            // Init runs before Wood is read, so the branch below sees whatever wood material it
            // supplies.
            Visual.Mats.Init();
            Material m;
            // A wood material whose name already starts with Sled_ is not cloned; the Standard
            // branch is used instead.
            if (Visual.Mats.Wood != null && !Visual.Mats.Wood.name.StartsWith("Sled_"))
            {
                // Clone the game's own wood material so the run and banners share its shader.
                m = new Material(Visual.Mats.Wood) { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
                // Dropping the wood's normal map keeps its relief from showing through the
                // procedural texture.
                if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", null);
                m.mainTexture = tex;
                // Resets any tiling inherited from the wood so the texture maps once per UV unit.
                m.mainTextureScale = Vector2.one;
                m.color = Color.white;
            }
            else
            {
                // The 0.6 grey tint darkens the texture by 40% in this branch.
                m = new Material(Shader.Find("Standard")) { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset, mainTexture = tex, color = new Color(0.6f, 0.6f, 0.6f) };
                if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", gloss);
            }
            return m;
        }

        /// <summary>
        /// Maps x and y each onto a circle one tile around, so x=0 and x=128 give the same angle
        /// and the noise repeats every Size pixels. The radius scale/2π makes the circle's length
        /// in noise space equal scale, e.g. x=32 gives a=π/2. Averaging two Perlin samples keeps
        /// the result near 0..1.
        /// </summary>
        private static float Noise(int x, int y, float scale, float seed)
        {
            // tileable: sample loops with the texture so the mipped colours never seam
            float a = x * Mathf.PI * 2f / Size, b = y * Mathf.PI * 2f / Size, s = scale / (Mathf.PI * 2f);
            float nx = Mathf.Cos(a) * s + seed, ny = Mathf.Sin(a) * s + seed * 0.7f;
            float nz = Mathf.Cos(b) * s + seed * 1.3f, nw = Mathf.Sin(b) * s;
            return (Mathf.PerlinNoise(nx + nw, ny + nz) + Mathf.PerlinNoise(nx - nz, ny + nw * 0.5f)) * 0.5f;
        }

        private static Texture2D SnowTexture()
        {
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, true) { name = "Sled_RunSnow" };
            tex.wrapMode = TextureWrapMode.Repeat;
            var px = new Color[Size * Size];
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    // mostly omni-directional speckle; only a feeble directional component,
                    // so it no longer reads as parallel ruts running down the slope
                    float speck = Noise(x, y, 6f, 3.1f) * 0.6f + Noise(x, y, 24f, 7.7f) * 0.4f;
                    // Nine whole sine periods across the width keep the pattern tiling
                    // horizontally, and low-frequency noise times 4 radians wobbles the phase.
                    float ruts = 0.5f + 0.5f * Mathf.Sin(x * Mathf.PI * 2f * 9f / Size + Noise(x, y, 3, 1.9f) * 4f);
                    // speck adds at most 0.08 and ruts² subtracts at most 0.035, so v stays within
                    // about 0.565 to 0.68.
                    float v = 0.6f + 0.08f * speck - 0.035f * ruts * ruts;
                    // Blue is scaled by 1.02 and red by 0.93, giving a cool tint.
                    px[y * Size + x] = new Color(v * 0.93f, v * 0.96f, v * 1.02f, 1f);
                }
            // Apply(true) rebuilds the mip chain from these level-0 pixels.
            tex.SetPixels(px); tex.Apply(true); return tex;
        }

        private static Texture2D BannerTexture(bool start)
        {
            var w = 256; var h = 96;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = start ? "Sled_StartBanner" : "Sled_FinishBanner" };
            // Clamp stops the banner's edges from bleeding into each other when sampled at the
            // border.
            tex.wrapMode = TextureWrapMode.Clamp;
            var px = new Color[w * h];
            var red = new Color(0.45f, 0.08f, 0.06f); var gold = new Color(0.78f, 0.6f, 0.18f);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    Color c;
                    if (start)
                    {
                        // a red field with slanted gold stripes
                        float nx = (x % 85) / 85f, ny = Mathf.Abs(y / (float)h - 0.5f);
                        // The stripe repeats every 85 px, three times across 256. Its centre
                        // shifts by ny*0.6 away from the middle row, so the stripes bend into
                        // chevrons. On the centre row it covers nx 0.26 to 0.44, about x 22 to 37
                        // within each block.
                        bool wing = Mathf.Abs(nx - 0.35f - ny * 0.6f) < 0.09f;
                        c = wing ? gold : red;
                        // Rows 0 to 4 and 91 to 95 are gold.
                        if (y < 5 || y > h - 6) c = gold;      // gold rod at top & bottom
                    }
                    else
                    {
                        // finish: a dark and light checker
                        bool dark = ((x / 24) + (y / 24)) % 2 == 0;
                        c = dark ? new Color(0.07f, 0.07f, 0.07f) : new Color(0.62f, 0.6f, 0.56f);
                    }
                    // Because Noise repeats every Size pixels, wrapping x at 128 leaves no seam
                    // across the 256-wide banner; grain spans 0.94 to 1.06.
                    float grain = Noise(x % Size, y % Size, 40f, 2.2f) * 0.12f + 0.94f;
                    px[y * w + x] = new Color(c.r * grain, c.g * grain, c.b * grain, 1f);
                }
            tex.SetPixels(px); tex.Apply(true); return tex;
        }

        private static Texture2D StrawTexture()
        {
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, true) { name = "Sled_RunStraw" };
            tex.wrapMode = TextureWrapMode.Repeat;
            var px = new Color[Size * Size];
            for (int i = 0; i < px.Length; i++) px[i] = new Color(0.42f, 0.33f, 0.16f, 1f);
            // The fixed seed 11 gives the same straw layout on every run.
            var rng = new System.Random(11);
            for (int s = 0; s < 900; s++)
            {
                // 900 strokes, each 8 to 25 pixels long.
                int cx = rng.Next(Size), cy = rng.Next(Size), length = 8 + rng.Next(18);
                // The angle is π/2 ± 0.55 rad, so strokes run mostly along y.
                float dir = (float)(rng.NextDouble() - 0.5) * 1.1f + Mathf.PI / 2f;
                float bright = 0.75f + (float)rng.NextDouble() * 0.35f;
                Color col = new Color(0.86f * bright, 0.72f * bright, 0.38f * bright, 1f);
                for (int k = 0; k < length; k++)
                {
                    // The double modulo wraps negative coordinates: -3 % 128 is -3, plus 128 gives
                    // 125, and % 128 leaves 125. Strokes therefore wrap like the Repeat texture.
                    int x = ((int)(cx + Mathf.Cos(dir) * k) % Size + Size) % Size;
                    int y = ((int)(cy + Mathf.Sin(dir) * k) % Size + Size) % Size;
                    px[y * Size + x] = col;
                }
            }
            tex.SetPixels(px); tex.Apply(true); return tex;
        }

        // Checkpoint mid-banner: blue with a white ring.
        public static Material CheckpointBanner => _checkpoint != null ? _checkpoint : _checkpoint = Make("Sled_CheckpointBanner", CheckpointTexture(), 0.05f);

        // The veil: a translucent ghostly curtain.
        private static Material _checkpoint, _veil;
        public static Material Veil
        {
            get
            {
                if (_veil != null) return _veil;
                _veil = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Transparent")) { name = "Sled_PortalVeil", hideFlags = HideFlags.DontUnloadUnusedAsset, mainTexture = VeilTexture() };
                // Green and blue above 1 tint brighter than the texture, and alpha 0.85 scales the
                // texture's own alpha.
                _veil.color = new Color(0.55f, 1.3f, 1.6f, 0.85f);
                return _veil;
            }
        }

        /// <summary>
        /// Each kind gets its own cached material. Any int is accepted: kinds outside 2 to 7 use
        /// the chevron branch, and their colour index is clamped, e.g. kind 9 gets PadColors[7].
        /// </summary>
        public static Material Pad(int kind)
        {
            Material m;
            if (s_pads.TryGetValue(kind, out m) && m != null) return m;
            return s_pads[kind] = Make("Sled_Pad" + kind, PadTexture(kind), 0.2f);
        }
        private static readonly System.Collections.Generic.Dictionary<int, Material> s_pads = new System.Collections.Generic.Dictionary<int, Material>();

        /// <summary>
        /// Indexed by pad kind; PadTexture clamps into this range.
        /// </summary>
        public static readonly Color[] PadColors = new[]
        {
            new Color(0.12f, 0.55f, 0.16f),   // 0 green (base)
            new Color(0.80f, 0.55f, 0.08f),   // 1 amber chevrons
            new Color(0.60f, 0.08f, 0.06f),   // 2 red (burst)
            new Color(0.10f, 0.30f, 0.70f),   // 3 blue (coast)
            new Color(0.42f, 0.16f, 0.62f),   // 4 violet chevrons (tighter)
            new Color(0.72f, 0.12f, 0.50f),   // 5 crimson chevrons (tightest)
            new Color(0.62f, 0.60f, 0.52f),   // 6 grey diagonal
            new Color(0.36f, 0.33f, 0.28f),   // 7 braced
        };

        private static Texture2D CheckpointTexture()
        {
            int w = 256, h = 96;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = "Sled_CheckpointBanner" };
            tex.wrapMode = TextureWrapMode.Clamp;
            var px = new Color[w * h];
            var blue = new Color(0.08f, 0.16f, 0.40f); var white = new Color(0.66f, 0.66f, 0.62f);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // A ring centre repeats every 85 px across the banner, at mid-height y=48.
                    float cx = (x % 85) - 42.666668f, cy = y - 48f;
                    float r = Mathf.Sqrt(cx * cx + cy * cy);
                    // Pixels 21 to 31 px from a centre form the ring.
                    bool ring = Mathf.Abs(r - 26f) < 5f;
                    Color c = ring ? white : blue;
                    if (y < 5 || y > h - 6) c = white;
                    float grain = Noise(x % Size, y % Size, 40f, 2.2f) * 0.12f + 0.94f;
                    px[y * w + x] = new Color(c.r * grain, c.g * grain, c.b * grain, 1f);
                }
            tex.SetPixels(px); tex.Apply(true); return tex;
        }

        private static Texture2D VeilTexture()
        {
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, true) { name = "Sled_PortalVeil" };
            tex.wrapMode = TextureWrapMode.Repeat;
            var px = new Color[Size * Size];
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    // flowing vertical folds of pale teal-white light; loops vertically
                    float n = Noise(x, y, 5f, 4.2f) * 0.6f + Noise(x, y, 14f, 9.1f) * 0.4f;
                    // Three fold periods across the width, each pushed sideways by up to 60 px of
                    // noise.
                    float fold = 0.5f + 0.5f * Mathf.Sin((x + n * 60f) * Mathf.PI * 2f * 3f / Size);
                    // For example, n=0.5 and fold=1 give 0.35+0.225+0.15=0.725; the clamp keeps
                    // alpha within 0..1.
                    float a = Mathf.Clamp01(0.35f + 0.45f * fold * n + 0.3f * n);
                    px[y * Size + x] = new Color(0.6f + 0.4f * fold, 0.85f + 0.15f * n, 1f, a);
                }
            tex.SetPixels(px); tex.Apply(true); return tex;
        }

        // A plank deck with an accent sign. kind 0 green (base), 1 amber chevrons, 2 red (burst), 3 blue (coast).
        private static Texture2D PadTexture(int kind)
        {
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, true) { name = "Sled_Pad" + kind };
            tex.wrapMode = TextureWrapMode.Clamp;
            var px = new Color[Size * Size];
            // The clamp keeps any kind, including negatives, inside PadColors.
            var c0 = PadColors[Mathf.Clamp(kind, 0, PadColors.Length - 1)];
            var dark = new Color(0.08f, 0.07f, 0.06f);
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    // u and v run over [0,1), and across runs from -0.5 to 0.5 around the centre
                    // line.
                    float u = x / (float)Size, v = y / (float)Size, across = u - 0.5f;
                    bool accent;
                    if (kind == 2) // burst: four bars
                    {
                        // Four bars along v, each filling 42% of its period, within a half-width
                        // of 0.36.
                        float t = Mathf.Repeat(v * 4f, 1f);
                        accent = t < 0.42f && Mathf.Abs(across) < 0.36f;
                    }
                    else if (kind == 4 || kind == 5) // tighter U: more chevron beats (violet / crimson)
                    {
                        // Kind 5 gets three beats and kind 4 two; each beat is a stem plus a head
                        // narrowing to a point at t=0.9.
                        float t = Mathf.Repeat(v * (kind == 5 ? 3f : 2f), 1f);
                        accent = (Mathf.Abs(across) < 0.07f && t > 0.12f && t < 0.6f) || (t >= 0.55f && t < 0.9f && Mathf.Abs(across) < (0.9f - t) * 1.1f);
                    }
                    else if (kind == 7) accent = Noise(x, y, 8f, 6.6f) > 0.5f; // braced: dark bracing over the metal grey
                    else if (kind == 6) // hairpin: a crossing diagonal X
                        accent = Mathf.Abs(Mathf.Repeat((across + v) * 5f, 1f) - 0.5f) < 0.06f
                              || Mathf.Abs(Mathf.Repeat((across - v) * 5f, 1f) - 0.5f) < 0.06f;
                    else if (kind == 3) // coast: a loose chevron for a gentler bend
                    {
                        // A single chevron: a stem from v 0.18 to 0.62 and a head whose half-width
                        // falls from 0.341 at v=0.55 to zero at 0.86.
                        bool arm1 = Mathf.Abs(across) < 0.08f && v > 0.18f && v < 0.62f;
                        bool arm2 = v >= 0.55f && v < 0.86f && Mathf.Abs(across) < (0.86f - v) * 1.1f;
                        accent = arm1 || arm2;
                    }
                    else // repeated chevrons; amber gets more beats
                    {
                        // Subtracting |across|*1.6 bends the bands into Vs. For kind 1 at v=0.1,
                        // the centre gives 0.4 (dark), while across=0.1 gives 0.24 (accent).
                        float ch = Mathf.Repeat(v * (kind == 1 ? 4f : 3f) - Mathf.Abs(across) * 1.6f, 1f);
                        accent = ch < 0.38f && Mathf.Abs(across) < 0.4f;
                    }
                    Color c = accent ? c0 : dark;
                    // For kind 7 the roles swap: the base becomes grey and the noise accent keeps
                    // the pad colour.
                    if (kind == 7 && !accent) c = new Color(0.55f, 0.56f, 0.55f); // braced: metal grey, dark bracing
                    // The edging overrides every pattern: a strip about 5 px wide on each side,
                    // plus rows 0 to 5 and 123 to 127.
                    if (Mathf.Abs(across) > 0.46f || v < 0.04f || v > 0.96f) c = new Color(0.55f, 0.52f, 0.45f); // iron edging
                    // Grain scales each pixel by roughly 0.95 to 1.05.
                    float grain = Noise(x, y, 30f, 5.5f) * 0.1f + 0.95f;
                    px[y * Size + x] = new Color(c.r * grain, c.g * grain, c.b * grain, 1f);
                }
            tex.SetPixels(px); tex.Apply(true); return tex;
        }
    }
}
