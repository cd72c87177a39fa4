// Stand-in for Jotunn's managers (Jotunn.Managers): prefab clones, piece tables, icon renders and config sync events.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static PrefabManager instance;
        private readonly Dictionary<string, GameObject> clones = new Dictionary<string, GameObject>();
        private GameObject holder;

        public static PrefabManager Instance => instance ??= new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        internal static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public GameObject GetPrefab(string name)
        {
            if (GameHost.Prefabs.TryGetValue(name, out var prefab) && prefab != null)
            {
                return prefab;
            }
            return clones.TryGetValue(name, out var clone) && clone != null ? clone : null;
        }

        /// <summary>A copy of the prefab kept under an inactive holder, so it never wakes, and known to the game.</summary>
        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (holder == null)
            {
                holder = new GameObject("PrefabContainer");
                holder.SetActive(false);
            }
            var clone = UnityEngine.Object.Instantiate(baseObject, holder.transform);
            clone.name = name;
            clones[name] = clone;
            GameHost.Register(clone);
            return clone;
        }
    }

    public class PieceManager
    {
        private static PieceManager instance;
        private readonly List<CustomPiece> pieces = new List<CustomPiece>();

        public static PieceManager Instance => instance ??= new PieceManager();

        public static event Action OnPiecesRegistered;

        /// <summary>Queues the piece for its table; refuses a prefab without a Piece or a name already added.</summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            pieces.RemoveAll(p => p.PiecePrefab == null);
            if (customPiece.Piece == null || pieces.Any(p => p.PiecePrefab.name == customPiece.PiecePrefab.name))
            {
                return false;
            }
            pieces.Add(customPiece);
            return true;
        }

        /// <summary>The table of a build tool item ("Hammer") or the table of that name.</summary>
        public PieceTable GetPieceTable(string name)
        {
            foreach (var prefab in GameHost.Prefabs.Values)
            {
                var table = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
                if (table != null && (prefab.name == name || table.name == name))
                {
                    return table;
                }
            }
            return null;
        }

        internal void RegisterPieces()
        {
            pieces.RemoveAll(p => p.PiecePrefab == null);
            foreach (var piece in pieces)
            {
                piece.Config.Apply(piece.Piece);
                var table = GetPieceTable(piece.PieceTable);
                if (table != null && !table.m_pieces.Contains(piece.PiecePrefab))
                {
                    table.m_pieces.Add(piece.PiecePrefab);
                }
            }
            OnPiecesRegistered?.Invoke();
        }
    }

    public class RenderManager
    {
        private const int IconSize = 64;
        private static RenderManager instance;

        public static readonly Quaternion IsometricRotation = Quaternion.Euler(23f, 51f, 25.8f);

        public static RenderManager Instance => instance ??= new RenderManager();

        /// <summary>An icon of the target: a blank sprite of a fixed size, as nothing renders here.</summary>
        public Sprite Render(GameObject target, Quaternion rotation)
        {
            var texture = new Texture2D(IconSize, IconSize);
            var sprite = Sprite.Create(texture, new Rect(0, 0, IconSize, IconSize), new Vector2(0.5f, 0.5f));
            sprite.name = target.name;
            return sprite;
        }
    }

    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public bool InitialSynchronization { get; set; }
        public HashSet<string> UpdatedPluginGUIDs { get; set; }
    }

    public class SynchronizationManager
    {
        private static SynchronizationManager instance;

        public static SynchronizationManager Instance => instance ??= new SynchronizationManager();

        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        /// <summary>Host side (the Crucible stand-in's server join): a server's configuration of the plug-in reached this client.</summary>
        public void Synchronized(string pluginGuid, bool initial = false) =>
            OnConfigurationSynchronized?.Invoke(this, new ConfigurationSynchronizationEventArgs
            {
                InitialSynchronization = initial,
                UpdatedPluginGUIDs = new HashSet<string> { pluginGuid },
            });
    }
}
