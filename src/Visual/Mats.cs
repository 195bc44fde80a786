/*
 * Supplies a shared set of static materials for the sled's visuals, borrowed from named game
 * prefabs where possible and built on the Standard shader otherwise. Init fills the public fields
 * and must run before they are read. It can be called again and again, and once all ten borrow
 * sources have been found it does nothing more. Moving and Standing convert between a Custom/Piece
 * material and a cached copy set up for moving objects, keyed by the source material in one shared
 * dictionary.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace Sledding.Visual
{
    /// Material palette. Borrow game materials from prefabs in the library;
    /// cached so later calls keep the links. Procedural fallbacks keep the mod
    /// working when a borrow source is unavailable.
    internal static class Mats
    {
        /// <summary>
        /// Null until Init runs; afterwards each holds a borrowed material, an earlier call's
        /// value, or a procedural fallback.
        /// </summary>
        public static Material Wood, DarkWood;
        public static Material Bronze, Silver, Iron, BlackMetal;
        public static Material Leather, DeerHide, WolfPelt, LoxPelt;
        public static Material Rope, Sack;
        /// <summary>
        /// True only after a call in which every borrow source resolved; it stops further lookups,
        /// while a partial result leaves it false so the next call retries.
        /// </summary>
        private static bool _vanilla;

        private static readonly int Metallic = Shader.PropertyToID("_Metallic");
        private static readonly int Glossiness = Shader.PropertyToID("_Glossiness");

        public static void Init()
        {
            if (_vanilla) return;

            var wood = FindMat("wood_beam", "woodwall");
            var dwood = FindMat("darkwood_beam", "DarkWood_mat");
            var bronze = FindMat("Bronze", "bronze");
            var silver = FindMat("Silver", "silverbar");
            var iron = FindMat("iron_grate", "metalwall");
            var leatherTex = FindMat("LeatherScraps", "leatherscraps");
            var deer = FindMat("DeerHide", "deerhide");
            var wolf = FindMat("WolfPelt", "wolfhide");
            var lox = FindMat("LoxPelt", "loxpelt");
            var rope = FindMat("Cart", "cart_rope");

            // Each slot prefers a freshly found material, then whatever an earlier call stored,
            // and only then creates a fallback, so repeated calls neither swap a borrowed material
            // for a fallback nor create a new fallback every time.
            Wood = wood ?? Wood ?? Std("Wood", new Color(0.55f, 0.40f, 0.26f), 0f, 0.1f);
            DarkWood = dwood ?? DarkWood ?? Std("DarkWood", new Color(0.30f, 0.22f, 0.16f), 0f, 0.1f);
            Bronze = bronze ?? Bronze ?? Std("Bronze", new Color(0.78f, 0.52f, 0.28f), 0.85f, 0.55f);
            Silver = silver ?? Silver ?? Std("Silver", new Color(0.82f, 0.84f, 0.88f), 0.9f, 0.6f);
            Iron = iron ?? Iron ?? Std("Iron", new Color(0.32f, 0.32f, 0.33f), 0.8f, 0.4f);

            // The leather material is not used directly: its texture is remade on the Standard
            // shader through Opaque, with a white tint keeping the source colour.
            Leather = leatherTex != null ? Opaque(leatherTex, "Leather", Color.white, Leather)
                : (Leather ?? Std("Leather", new Color(0.36f, 0.22f, 0.12f), 0f, 0.2f));
            DeerHide = deer ?? DeerHide ?? Std("DeerHide", new Color(0.55f, 0.40f, 0.28f), 0f, 0.1f);
            WolfPelt = wolf ?? WolfPelt ?? Std("WolfPelt", new Color(0.75f, 0.75f, 0.78f), 0f, 0.05f);
            LoxPelt = lox ?? LoxPelt ?? Std("LoxPelt", new Color(0.42f, 0.32f, 0.22f), 0f, 0.05f);
            Rope = rope ?? Rope ?? Std("Rope", new Color(0.62f, 0.52f, 0.36f), 0f, 0.05f);

            // Black metal is a darkened copy of the iron material. Cache by name:
            // a repeated call reuses the same copy, never leaks one.
            if (iron != null)
            {
                // A procedural fallback named Sled_BlackMetal fails this name test, so it is
                // replaced by the iron copy once iron becomes available.
                if (BlackMetal == null || BlackMetal.name != "Sled_BlackMetal_v")
                    BlackMetal = new Material(iron)
                        { name = "Sled_BlackMetal_v", hideFlags = HideFlags.DontUnloadUnusedAsset };
                BlackMetal.color = new Color(0.22f, 0.23f, 0.25f, 1f);
            }
            else if (BlackMetal == null)
                BlackMetal = Std("BlackMetal", new Color(0.16f, 0.17f, 0.18f), 0.7f, 0.35f);

            // Sacks: the leather texture, tinted lighter.
            if (leatherTex != null)
                Sack = Opaque(leatherTex, "Sack", new Color(1.3f, 1.18f, 1f, 1f), Sack);
            else if (Sack == null)
                Sack = Std("Sack", new Color(0.52f, 0.40f, 0.26f), 0f, 0.1f);

            _vanilla = wood != null && dwood != null && bronze != null && silver != null
                       && iron != null && leatherTex != null && deer != null && wolf != null
                       && lox != null && rope != null;
        }

        // --- Moving variants.
        // Duplicate the mat, clear noise floats + keywords,
        // then turn the moveable-object toggle ON.
        private static readonly Dictionary<Material, Material> s_moving =
            new Dictionary<Material, Material>();

        /// <summary>
        /// Returns the input unchanged when it is null or not on Custom/Piece. The copy is cached
        /// per source, and a cached entry that Unity reports as destroyed is rebuilt and
        /// overwritten.
        /// </summary>
        public static Material Moving(Material m)
        {
            if (m == null || m.shader == null || m.shader.name != "Custom/Piece") return m;
            Material r;
            if (s_moving.TryGetValue(m, out r) && r != null) return r;
            r = new Material(m) { name = m.name + "_moving", hideFlags = HideFlags.DontUnloadUnusedAsset };
            // Each float is zeroed only where the shader exposes the property, while the keyword
            // calls below run regardless.
            foreach (var vn in new[] { "_ValueNoise", "_ValueNoiseVertex", "_RippleDistance" })
                if (r.HasProperty(vn)) r.SetFloat(vn, 0f);
            r.DisableKeyword("_VALUENOISE_ON");
            r.DisableKeyword("_VALUENOISEVERTEX_ON");
            if (r.HasProperty("_MoveableObject")) r.SetFloat("_MoveableObject", 1f);
            r.EnableKeyword("_MOVEABLEOBJECT_ON");
            s_moving[m] = r;
            return r;
        }

        // Inverse: map a moving variant back to its source material.
        internal static Material Standing(Material m)
        {
            // Linear scan of the cache values; a material that is not a cached variant comes back
            // unchanged.
            foreach (var kv in s_moving)
                if (kv.Value == m) return kv.Key;
            return m;
        }

        /// <summary>
        /// Returns the first matching material in child-renderer order, inactive children included.
        /// Any exception from the prefab lookup counts as not found, and particle renderers are
        /// skipped.
        /// </summary>
        private static Material FindMat(string prefabName, string matName)
        {
            GameObject p = null;
            try
            {
                p = PrefabManager.Instance.GetPrefab(prefabName);
            }
            catch (System.Exception)
            {
            }
            if (p == null) return null;
            // Exact name or "name (instance)" - never prefix-match ("wood_beamX").
            foreach (var r in p.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer) continue;
                foreach (var m in r.sharedMaterials)
                    if (m != null && (m.name == matName
                                      || m.name.StartsWith(matName + " ", System.StringComparison.Ordinal)))
                        return m;
            }
            return null;
        }

        // Remake a borrowed material on the Standard shader with its texture
        // and a tint; an earlier copy is reused by name.
        private static Material Opaque(Material src, string name, Color tint, Material made)
        {
            // Std prefixes Sled_ to the name it is given, so passing name + _v yields exactly the
            // Sled_<name>_v checked here.
            if (made != null && made.name == "Sled_" + name + "_v") return made;
            var m = Std(name + "_v", Color.white, 0f, 0.12f);
            m.mainTexture = src.mainTexture;
            m.mainTextureScale = new Vector2(2f, 2f);
            // The source colour is multiplied channel by channel by the tint, and alpha is forced
            // to 1.
            m.color = new Color(tint.r * src.color.r, tint.g * src.color.g, tint.b * src.color.b, 1f);
            return m;
        }

        private static Material Std(string name, Color c, float metallic, float gloss)
        {
            // If Standard is unavailable, Legacy Diffuse is used instead; the metallic and
            // glossiness values are then set only if that shader has those properties.
            var shader = Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse");
            var m = new Material(shader)
            {
                name = "Sled_" + name,
                hideFlags = HideFlags.DontUnloadUnusedAsset,
                color = c
            };
            if (m.HasProperty(Metallic)) m.SetFloat(Metallic, metallic);
            if (m.HasProperty(Glossiness)) m.SetFloat(Glossiness, gloss);
            return m;
        }
    }
}
