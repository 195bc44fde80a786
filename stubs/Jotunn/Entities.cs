// Stand-in for Jotunn (Jotunn.Entities): custom prefabs, pieces and translations that a mod hands to Jotunn's managers.
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        public GameObject Prefab { get; }
        public CustomPrefab(GameObject prefab, bool fixReference) { Prefab = prefab; }
    }

    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; set; }
        public string Category { get; set; }

        /// <summary>A clone of the game's prefab <paramref name="baseName"/>, named <paramref name="name"/>, with the config applied
        /// to its Piece. PiecePrefab stays null when the base prefab is unknown or has no Piece.</summary>
        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
        {
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            if (clone == null) return;
            if (clone.GetComponent<Piece>() == null)
            {
                PieceManager.Log.LogError($"{baseName} has no Piece, so {name} is no piece");
                Object.DestroyImmediate(clone);
                return;
            }
            PiecePrefab = clone;
            Piece = clone.GetComponent<Piece>();
            PieceTable = pieceConfig.PieceTable;
            Category = pieceConfig.Category;
            pieceConfig.Apply(clone);
        }
    }

    public class CustomLocalization
    {
        readonly Dictionary<string, Dictionary<string, string>> _map = new();
        public IEnumerable<string> GetLanguages() => _map.Keys;

        public IReadOnlyDictionary<string, string> GetTranslations(string language) =>
            _map.TryGetValue(language, out var d) ? d : new Dictionary<string, string>();

        /// <summary>Keeps the texts of <paramref name="language"/> and hands them to the game's Localization at once.</summary>
        public void AddTranslation(string language, Dictionary<string, string> tokenValue)
        {
            if (!_map.TryGetValue(language, out var d)) _map[language] = d = new Dictionary<string, string>();
            foreach (var kv in tokenValue) d[kv.Key.TrimStart('$')] = kv.Value;
            LocalizationManager.Instance.Apply();
        }
    }
}
