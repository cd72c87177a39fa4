// Stand-in for the game's items (global namespace): ItemDrop, Inventory, ObjectDB, status and sound effects, skills.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class SharedData
    {
        public string m_name = "";
        public int m_maxStackSize = 1;
        public StatusEffect m_equipStatusEffect;
        public PieceTable m_buildPieces;
    }

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    public ItemData m_itemData = new ItemData();
}

/// <summary>A grid of item stacks; every change is reported through m_onChanged.</summary>
public class Inventory
{
    public string m_name;
    public int m_width;
    public int m_height;
    public Action m_onChanged;
    readonly List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();

    public Inventory(string name, int width, int height)
    {
        m_name = name;
        m_width = width;
        m_height = height;
    }

    public List<ItemDrop.ItemData> GetAllItems() => items;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;

    /// <summary>Fills the first free slots, row by row, with as many stacks as the amount needs.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        // Only empty slots are filled; the game's inventory first tops up stacks of the same item
        // already held.
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
            return false;
        for (int y = 0; y < m_height && amount > 0; y++)
            for (int x = 0; x < m_width && amount > 0; x++)
            {
                if (items.Exists(i => i.m_gridPos.x == x && i.m_gridPos.y == y))
                    continue;
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                item.m_dropPrefab = prefab;
                item.m_stack = Mathf.Min(amount, Mathf.Max(1, item.m_shared.m_maxStackSize));
                item.m_gridPos = new Vector2i(x, y);
                amount -= item.m_stack;
                items.Add(item);
            }
        m_onChanged?.Invoke();
        return amount == 0;
    }

    internal byte[] Save()
    {
        using (var stream = new MemoryStream())
        using (var writer = new BinaryWriter(stream))
        {
            writer.Write(items.Count);
            foreach (ItemDrop.ItemData item in items)
            {
                writer.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
                writer.Write(item.m_stack);
                writer.Write(item.m_gridPos.x);
                writer.Write(item.m_gridPos.y);
            }
            return stream.ToArray();
        }
    }

    internal void Load(byte[] data)
    {
        items.Clear();
        using (var reader = new BinaryReader(new MemoryStream(data)))
            for (int count = reader.ReadInt32(); count > 0; count--)
            {
                string name = reader.ReadString();
                int stack = reader.ReadInt32(), x = reader.ReadInt32(), y = reader.ReadInt32();
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null)
                    continue;
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                item.m_dropPrefab = prefab;
                item.m_stack = stack;
                item.m_gridPos = new Vector2i(x, y);
                items.Add(item);
            }
        m_onChanged?.Invoke();
    }
}

/// <summary>Every item prefab by name.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    readonly Dictionary<int, GameObject> itemByHash = new Dictionary<int, GameObject>();

    void Awake()
    {
        instance = this;
        foreach (GameObject prefab in GameHost.Prefabs.Values)
            Add(prefab);
    }

    void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    internal void Add(GameObject prefab)
    {
        if (prefab.GetComponent<ItemDrop>() == null || itemByHash.ContainsKey(prefab.name.GetStableHashCode()))
            return;
        m_items.Add(prefab);
        itemByHash[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => itemByHash.TryGetValue(hash, out GameObject prefab) ? prefab : null;
}

public class StatusEffect : UnityEngine.Object
{
}

/// <summary>The Wishbone's effect: it pings when something buried is near.</summary>
public class SE_Finder : StatusEffect
{
    public EffectList m_pingEffectNear = new EffectList();
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];
}

/// <summary>A sound effect object: it plays its clip as it wakes.</summary>
public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];

    void Awake()
    {
        AudioSource source = GetComponent<AudioSource>();
        if (source == null || m_audioClips.Length == 0)
            return;
        source.clip = m_audioClips[UnityEngine.Random.Range(0, m_audioClips.Length)];
        source.Play();
    }
}

public class Skills : MonoBehaviour
{
    /// <summary>
    /// Only some skill types are listed, with the game's values; the game also has types such as
    /// Knives, Bows and Run.
    /// </summary>
    public enum SkillType { None = 0, Swords = 1, Axes = 7, WoodCutting = 13, Swim = 103, Crafting = 107, All = 999 }
}
