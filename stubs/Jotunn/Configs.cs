// Stand-in for Jotunn (Jotunn, Jotunn.Configs, Jotunn.Utils and the global ConfigurationManagerAttributes): the configs and attributes mods hand to Jotunn.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>Tag object of a BepInEx setting; admin-only settings are the server's to change.</summary>
public class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item;
        public int Amount = 1;
        public int AmountPerLevel;
        public bool Recover = true;
        public RequirementConfig(string item, int amount = 1, int amountPerLevel = 0, bool recover = false)
        {
            Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover;
        }

        /// <summary>The game's requirement, its item found among the game's prefabs (null if unknown).</summary>
        public Piece.Requirement GetRequirement()
        {
            ItemDrop item = (ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Item) : null)?.GetComponent<ItemDrop>()
                ?? Managers.PrefabManager.Instance.GetPrefab(Item)?.GetComponent<ItemDrop>();
            if (item == null) return null;
            return new Piece.Requirement { m_resItem = item, m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover };
        }
    }

    public class PieceConfig
    {
        public string Name;
        public string Description;
        public string PieceTable = "";
        public string Category = "";
        public string CraftingStation;
        public Sprite Icon;
        public RequirementConfig[] Requirements = Array.Empty<RequirementConfig>();

        public void AddRequirement(RequirementConfig requirementConfig)
        {
            if (requirementConfig == null) return;
            var l = new List<RequirementConfig>(Requirements) { requirementConfig };
            Requirements = l.ToArray();
        }

        /// <summary>Writes this config onto the piece; unknown items are left out and logged.</summary>
        public void Apply(GameObject prefab)
        {
            Piece piece = prefab.GetComponent<Piece>();
            if (piece == null) throw new InvalidOperationException(prefab.name + " has no Piece");
            if (Name != null) piece.m_name = Name;
            if (Description != null) piece.m_description = Description;
            if (Icon != null) piece.m_icon = Icon;
            var reqs = new List<Piece.Requirement>();
            foreach (var rc in Requirements)
            {
                var r = rc.GetRequirement();
                if (r != null) reqs.Add(r);
                else Managers.PieceManager.Log.LogWarning($"{prefab.name}: requirement item '{rc.Item}' not found");
            }
            piece.m_resources = reqs.ToArray();
            if (CraftingStation != null)
            {
                string st = CraftingStation.Trim();
                piece.m_craftingStation = st.Length == 0 ? null : Managers.PrefabManager.Instance.GetPrefab(st)?.GetComponent<global::CraftingStation>();
                if (st.Length > 0 && piece.m_craftingStation == null)
                    Managers.PieceManager.Log.LogWarning($"{prefab.name}: crafting station '{st}' not found");
            }
            if (!string.IsNullOrEmpty(Category)) piece.m_category = Managers.PieceManager.Instance.AddPieceCategory(Category);
        }
    }

    public class SkillConfig
    {
        public string Identifier;
        public string Name;
        public string Description;
        public Sprite Icon;
        public float IncreaseStep = 1f;
    }

    /// <summary>Named by the self test only.</summary>
    public class ItemConfig
    {
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { Minor }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are dropped in this stub, unlike Jotunn, which keeps them and checks
        /// connecting clients' mod versions against them.
        /// </summary>
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
        }
    }

    public static class AssetUtils
    {
        /// <summary>A sprite of the PNG image's size from the file, or null when there is no such file.</summary>
        public static Sprite LoadSprite(string spritePath)
        {
            if (!File.Exists(spritePath)) return null;
            byte[] b = File.ReadAllBytes(spritePath);
            // PNG: 8-byte signature, then the IHDR chunk with big-endian width and height.
            if (b.Length < 24 || b[0] != 0x89 || b[1] != (byte)'P' || b[2] != (byte)'N' || b[3] != (byte)'G')
                throw new InvalidDataException(spritePath + " is not a PNG image");
            int w = b[16] << 24 | b[17] << 16 | b[18] << 8 | b[19], h = b[20] << 24 | b[21] << 16 | b[22] << 8 | b[23];
            // Only the width and height are read from the file, so the texture stays blank in this
            // stub, unlike Jotunn, which loads the image's pixels into the texture.
            var tex = new Texture2D(w, h) { name = Path.GetFileNameWithoutExtension(spritePath) };
            return Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f));
        }
    }
}
