// Stand-in for Jotunn, the modding library the mod registers its content through: the vanilla
// prefabs event, prefab lookup and cloning, hammer pieces with their requirements resolved through
// ObjectDB, and translations fed to the game's Localization.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }

    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are dropped in this stub, so nothing is enforced between client and
        /// server; Jotunn keeps them for its version check when a client connects.
        /// </summary>
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
    }
}

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    public class RequirementConfig
    {
        public RequirementConfig(string item, int amount)
        {
            Item = item;
            Amount = amount;
        }

        public string Item { get; }
        public int Amount { get; }
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        /// <summary>
        /// fixReference is ignored here; in Jotunn it asks for the prefab's mock references to be
        /// resolved to the real vanilla objects.
        /// </summary>
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Piece = piecePrefab.GetComponent<Piece>();
            Config = pieceConfig;
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public PieceConfig Config { get; }
    }

    public class CustomLocalization
    {
        public void AddTranslation(ref string language, Dictionary<string, string> tokenValue)
        {
            foreach (KeyValuePair<string, string> pair in tokenValue)
                Localization.instance.AddWord(language, pair.Key, pair.Value);
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();
        private GameObject m_container;

        /// <summary>Raised by the game's host once ZNetScene and ObjectDB hold the vanilla prefabs.</summary>
        public static void RaiseVanillaPrefabsAvailable() { OnVanillaPrefabsAvailable?.Invoke(); }

        public GameObject GetPrefab(string name)
        {
            if (m_prefabs.TryGetValue(name, out GameObject prefab)) return prefab;
            GameObject vanilla = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
            return vanilla ? vanilla : ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        }

        /// <summary>A copy of a prefab, kept inactive so that its scripts don't run.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (!source) return null;
            if (!m_container)
            {
                m_container = new GameObject("PrefabContainer");
                m_container.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(m_container);
            }
            GameObject clone = UnityEngine.Object.Instantiate(source, m_container.transform, false);
            clone.name = name;
            return m_prefabs[name] = clone;
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        private readonly Dictionary<string, CustomPiece> m_pieces = new Dictionary<string, CustomPiece>();

        /// <summary>Puts the config's name, description and requirements on the piece and keeps it on its table.</summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            // This stub never puts the piece on a piece table and never applies PieceTable,
            // Category or CraftingStation, unlike Jotunn, which adds the piece to the table named
            // in its config.
            Piece piece = customPiece.Piece;
            if (!piece) return false;
            PieceConfig config = customPiece.Config;
            piece.m_name = config.Name;
            piece.m_description = config.Description;
            piece.m_resources = config.Requirements
                .Select(r => new Piece.Requirement { m_resItem = PrefabManager.Instance.GetPrefab(r.Item)?.GetComponent<ItemDrop>(), m_amount = r.Amount })
                .Where(r => r.m_resItem).ToArray();
            m_pieces[customPiece.PiecePrefab.name] = customPiece;
            return true;
        }

        public CustomPiece GetPiece(string name) { return m_pieces.TryGetValue(name, out CustomPiece piece) ? piece : null; }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        private readonly CustomLocalization m_localization = new CustomLocalization();

        public CustomLocalization GetLocalization() { return m_localization; }
    }
}
