// Stand-in for the Jotunn library (Jotunn, Jotunn.Utils, Jotunn.Configs, Jotunn.Entities): its id, attributes, piece configs and the host lever.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }

    /// <summary>What the game does to Jotunn: its prefabs load.</summary>
    public static class JotunnHost
    {
        /// <summary>Raises OnVanillaPrefabsAvailable, registers the added pieces into their tables, raises OnPiecesRegistered.</summary>
        public static void VanillaPrefabsAvailable()
        {
            PrefabManager.RaiseVanillaPrefabsAvailable();
            PieceManager.Instance.RegisterPieces();
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        NotEnforced,
        VersionCheckOnly,
        EveryoneMustHaveMod,
        ClientMustHaveMod,
        ServerMustHaveMod,
    }

    public enum VersionStrictness
    {
        None,
        Major,
        Minor,
        Patch,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        // Read by Jotunn's handshake with a server, which the stand-in host does not play.
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
        }
    }
}

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item { get; set; } = "";
        public int Amount { get; set; } = 1;
        public bool Recover { get; set; } = true;
    }

    public class PieceConfig
    {
        private readonly List<RequirementConfig> requirements = new List<RequirementConfig>();

        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string PieceTable { get; set; } = "";
        public string CraftingStation { get; set; } = "";
        public RequirementConfig[] Requirements => requirements.ToArray();

        // A piece always asks for each of its requirements; the flag only matters to recipes.
        public void AddRequirement(string item, int amount, bool requireOnlyOneIngredient = false) =>
            requirements.Add(new RequirementConfig { Item = item, Amount = amount });

        /// <summary>Writes the configured name, description, station and requirements onto the piece.</summary>
        internal void Apply(Piece piece)
        {
            if (Name.Length > 0)
            {
                piece.m_name = Name;
            }
            if (Description.Length > 0)
            {
                piece.m_description = Description;
            }
            if (CraftingStation.Length > 0)
            {
                piece.m_craftingStation = PrefabManager.Instance.GetPrefab(CraftingStation)?.GetComponent<CraftingStation>();
            }
            if (requirements.Count > 0)
            {
                piece.m_resources = requirements.Select(r => new Piece.Requirement
                {
                    m_resItem = PrefabManager.Instance.GetPrefab(r.Item)?.GetComponent<ItemDrop>(),
                    m_amount = r.Amount,
                    m_recover = r.Recover,
                }).ToArray();
            }
        }
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public CustomPiece(GameObject prefab, bool fixReference, Configs.PieceConfig pieceConfig)
        {
            PiecePrefab = prefab;
            Piece = prefab.GetComponent<Piece>();
            PieceTable = pieceConfig.PieceTable;
            Config = pieceConfig;
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }
        internal Configs.PieceConfig Config { get; }
    }
}
