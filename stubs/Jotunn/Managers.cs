// Stand-in for Jotunn (Jotunn.Managers): prefab, piece, skill, localization, sync, GUI and icon managers over the game's registries.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        /// <summary>Raised once the game's prefabs exist (ZNetScene and ObjectDB), where mods clone and add their prefabs.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        readonly Dictionary<string, GameObject> _prefabs = new();
        readonly List<GameObject> _pending = new();
        GameObject _container;

        /// <summary>Host call: the game's prefabs are there; registers what waited for ZNetScene, then raises the event.</summary>
        public static void RaiseVanillaPrefabsAvailable()
        {
            Instance.Flush();
            OnVanillaPrefabsAvailable?.Invoke();
        }

        /// <summary>The inactive parent of every cloned prefab, so that the clones don't run until instantiated.</summary>
        Transform Container
        {
            get
            {
                if (_container == null) { _container = new GameObject("Jotunn_PrefabContainer"); _container.SetActive(false); }
                return _container.transform;
            }
        }

        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (_prefabs.TryGetValue(name, out var go) && go != null) return go;
            go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (go == null && ObjectDB.instance != null) go = ObjectDB.instance.GetItemPrefab(name);
            return go;
        }

        /// <summary>A copy of the prefab <paramref name="baseName"/> named <paramref name="name"/>, kept inactive like a prefab; null if the base is unknown.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject b = GetPrefab(baseName);
            if (b == null) { PieceManager.Log.LogWarning($"Cannot clone {name}: no prefab {baseName}"); return null; }
            GameObject clone = Object.Instantiate(b, Container, false);
            clone.name = name;
            clone.SetActive(true); // still inactive in the hierarchy; active once instantiated into the world
            return clone;
        }

        /// <summary>Registers the prefab in ZNetScene (now, or when the game's prefabs become available).</summary>
        public void AddPrefab(CustomPrefab customPrefab) => AddPrefab(customPrefab.Prefab);

        public void AddPrefab(GameObject prefab)
        {
            if (prefab == null) return;
            _prefabs[prefab.name] = prefab;
            if (ZNetScene.instance != null) Register(prefab);
            else _pending.Add(prefab);
        }

        void Flush()
        {
            foreach (var p in _pending) if (p != null) Register(p);
            _pending.Clear();
        }

        static void Register(GameObject prefab) => ZNetScene.instance.AddPrefab(prefab);
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        internal static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Jotunn");

        readonly Dictionary<string, Piece.PieceCategory> _categories = new();

        /// <summary>The tab of that name: a vanilla one, or a new value past the vanilla ones.</summary>
        public Piece.PieceCategory AddPieceCategory(string name)
        {
            if (Enum.TryParse(name, out Piece.PieceCategory v) && Enum.IsDefined(typeof(Piece.PieceCategory), v)) return v;
            if (_categories.TryGetValue(name, out v)) return v;
            var vals = Enum.GetValues(typeof(Piece.PieceCategory)).Cast<int>().ToArray();
            int first = vals.Max() + 1;
            return _categories[name] = (Piece.PieceCategory)(first + _categories.Count);
        }

        /// <summary>The piece table by its name ("_HammerPieceTable"), short name ("Hammer") or its tool's item name.</summary>
        public PieceTable GetPieceTable(string name)
        {
            if (ObjectDB.instance == null || string.IsNullOrEmpty(name)) return null;
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                PieceTable t = item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
                if (t != null && (t.name == name || t.name == "_" + name + "PieceTable" || item.name == name)) return t;
            }
            return null;
        }

        /// <summary>Adds the piece to ZNetScene and to its piece table, under its tab.</summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            GameObject prefab = customPiece?.PiecePrefab;
            if (prefab == null) return false;
            PrefabManager.Instance.AddPrefab(prefab);
            PieceTable table = GetPieceTable(customPiece.PieceTable);
            if (table == null) { Log.LogWarning($"{prefab.name}: no piece table '{customPiece.PieceTable}'"); return false; }
            if (!string.IsNullOrEmpty(customPiece.Category))
            {
                Piece.PieceCategory cat = customPiece.Piece.m_category = AddPieceCategory(customPiece.Category);
                if (!table.m_categories.Contains(cat))
                {
                    // tabs in the order their categories were made
                    int at = table.m_categories.FindIndex(c => c > cat);
                    if (at < 0) at = table.m_categories.Count;
                    table.m_categories.Insert(at, cat);
                    table.m_categoryLabels.Insert(Math.Min(at, table.m_categoryLabels.Count), "$jotunn_cat_" + customPiece.Category.ToLowerInvariant());
                }
            }
            if (!table.m_pieces.Contains(prefab)) table.m_pieces.Add(prefab);
            return true;
        }
    }

    public class SkillManager
    {
        public static SkillManager Instance { get; } = new SkillManager();
        // the skill's name, which the game looks up as "$skill_" + the type's lower-cased name
        internal readonly Dictionary<Skills.SkillType, string> Names = new();

        /// <summary>A skill type from the identifier's stable hash, its definition added to the game's skills.</summary>
        public Skills.SkillType AddSkill(SkillConfig skillConfig)
        {
            if (string.IsNullOrEmpty(skillConfig?.Identifier)) throw new ArgumentException("a skill needs an Identifier");
            // Stable per identifier, and past the game's own skill numbers.
            var type = (Skills.SkillType)(1000 + (skillConfig.Identifier.GetStableHashCode() & 0x3fffffff));
            var def = new Skills.SkillDef { m_skill = type, m_description = skillConfig.Description, m_icon = skillConfig.Icon };
            Names[type] = skillConfig.Name;
            LocalizationManager.Instance.Apply();
            Skills.s_addedSkills.RemoveAll(d => d.m_skill == type);
            Skills.s_addedSkills.Add(def);
            return type;
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        readonly CustomLocalization _localization = new();

        /// <summary>The translations of the calling mod.</summary>
        public CustomLocalization GetLocalization() => _localization;

        /// <summary>Gives the game's Localization every language's texts, and the added skills' names.</summary>
        internal void Apply()
        {
            Localization loc = Localization.instance;
            if (loc == null) return;
            foreach (string lang in _localization.GetLanguages())
                foreach (var kv in _localization.GetTranslations(lang)) loc.AddWord(lang, kv.Key, kv.Value);
            // a skill's name is looked up as "$skill_" + its type's lower-cased name; the mod's name may be a $token itself
            foreach (var kv in SkillManager.Instance.Names) loc.AddWord("English", "skill_" + kv.Key.ToString().ToLowerInvariant(), kv.Value);
        }
    }

    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
    }

    public static class SynchronizationManager
    {
        /// <summary>Raised when a server's admin-only settings have been received (not with the one local peer here).</summary>
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;
    }

    public static class GUIManager
    {
        public static bool IsHeadless() => false;
    }

    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();

        public class RenderRequest
        {
            public GameObject Target { get; }
            public Quaternion Rotation = Quaternion.identity;
            public int Width = 128;
            public int Height = 128;
            public float ParticleSimulationTime = 5f;
            public bool UseCache = true;
            public RenderRequest(GameObject target) { Target = target; }
        }

        /// <summary>Nothing is drawn here: a blank sprite of the size asked.</summary>
        public Sprite Render(RenderRequest renderRequest)
        {
            if (renderRequest?.Target == null || renderRequest.Width <= 0 || renderRequest.Height <= 0) return null;
            var tex = new Texture2D(renderRequest.Width, renderRequest.Height) { name = renderRequest.Target.name + "_icon" };
            return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }
    }

    /// <summary>Named by the self test only.</summary>
    public class ItemManager
    {
    }
}
