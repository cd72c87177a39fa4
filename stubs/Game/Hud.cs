// Stand-in for the game's screens and world services (global namespace): Hud, MessageHud, InventoryGui, Minimap, EnemyHud, GameCamera, EnvMan, Localization, menus.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The in-game hud; the ship part (wind indicator) shows while the local player steers.</summary>
public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public GameObject m_shipHudRoot;
    public RectTransform m_shipWindIndicatorRoot;
    public Image m_shipWindIcon;

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    void Update()
    {
        Player player = Player.m_localPlayer;
        bool steering = player != null && player.GetControlledShip() != null;
        if (m_shipHudRoot != null && m_shipHudRoot.activeSelf != steering)
            m_shipHudRoot.SetActive(steering);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public class MsgData
    {
        public MessageType m_type;
        public string m_text;
        public int m_amount;
        public Sprite m_icon;
    }

    public static MessageHud instance;
    /// <summary>Every message shown, oldest first.</summary>
    public readonly List<MsgData> m_messages = new List<MsgData>();

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    /// <summary>
    /// Only records the message, and showNotification is ignored; the game's message hud puts it on
    /// screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showNotification = false, bool localize = true)
    {
        m_messages.Add(new MsgData { m_type = type, m_text = localize ? Localization.instance.Localize(text) : text, m_amount = amount, m_icon = icon });
    }
}

/// <summary>A grid of slots laid out m_elementSpace apart; it is rebuilt when its size differs from the inventory's.</summary>
public class InventoryGrid : MonoBehaviour
{
    public float m_elementSpace = 70f;
    public int m_width = 4;
    public int m_height = 4;
    public RectTransform m_gridRoot;
    readonly List<GameObject> elements = new List<GameObject>();

    public void UpdateInventory(Inventory inventory, Player player)
    {
        int width = inventory.GetWidth(), height = inventory.GetHeight();
        if (width == m_width && height == m_height && elements.Count == width * height)
            return;
        foreach (GameObject element in elements)
            UnityEngine.Object.Destroy(element);
        elements.Clear();
        m_width = width;
        m_height = height;
        m_gridRoot.sizeDelta = new Vector2(width * m_elementSpace, height * m_elementSpace);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                var element = new GameObject("Element " + x + "," + y, typeof(RectTransform));
                var rect = (RectTransform)element.transform;
                rect.SetParent(m_gridRoot, false);
                rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
                rect.sizeDelta = new Vector2(m_elementSpace - 6f, m_elementSpace - 6f);
                rect.anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                elements.Add(element);
            }
    }
}

/// <summary>The inventory screen: the player's panel and, when a container is open, the container panel.</summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_inventoryRoot;
    public RectTransform m_player;
    public RectTransform m_container;
    public InventoryGrid m_containerGrid;
    [NonSerialized] public Container m_currentContainer;

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_inventoryRoot != null && instance.m_inventoryRoot.gameObject.activeSelf;

    public void Show(Container container)
    {
        if (m_currentContainer != null)
            m_currentContainer.SetInUse(false);
        m_currentContainer = container;
        if (container != null)
            container.SetInUse(true);
        m_inventoryRoot.gameObject.SetActive(true);
    }

    public void Hide()
    {
        Show(null);
        m_inventoryRoot.gameObject.SetActive(false);
    }

    void Update()
    {
        if (IsVisible() && Player.m_localPlayer != null)
            UpdateContainer(Player.m_localPlayer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateContainer(Player player)
    {
        if (m_currentContainer == null || m_currentContainer.GetInventory() == null)
        {
            m_currentContainer = null;
            m_container.gameObject.SetActive(false);
            return;
        }
        m_container.gameObject.SetActive(true);
        m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), player);
    }
}

/// <summary>The map: every m_exploreInterval seconds the land within m_exploreRadius of the player is explored.</summary>
public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }

    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;
    public float m_exploreRadius = 100f;
    public float m_exploreInterval = 2f;
    public float m_exploreTimer;
    public float m_pixelSize = 8f;
    readonly HashSet<long> explored = new HashSet<long>();

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    void Update()
    {
        if (Player.m_localPlayer != null)
            UpdateExplore(Time.deltaTime, Player.m_localPlayer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateExplore(float dt, Player player)
    {
        m_exploreTimer += dt;
        if (m_exploreTimer <= m_exploreInterval)
            return;
        m_exploreTimer = 0f;
        Explore(player.transform.position, m_exploreRadius);
    }

    void Explore(Vector3 point, float radius)
    {
        int reach = Mathf.CeilToInt(radius / m_pixelSize);
        int cx = Mathf.FloorToInt(point.x / m_pixelSize), cz = Mathf.FloorToInt(point.z / m_pixelSize);
        for (int x = cx - reach; x <= cx + reach; x++)
            for (int z = cz - reach; z <= cz + reach; z++)
            {
                float dx = (x + 0.5f) * m_pixelSize - point.x, dz = (z + 0.5f) * m_pixelSize - point.z;
                if (dx * dx + dz * dz <= radius * radius)
                    explored.Add(Cell(x, z));
            }
    }

    public bool IsExplored(Vector3 worldPos) => explored.Contains(Cell(Mathf.FloorToInt(worldPos.x / m_pixelSize), Mathf.FloorToInt(worldPos.z / m_pixelSize)));

    static long Cell(int x, int z) => ((long)x << 32) ^ (uint)z;
}

/// <summary>Health bars over characters: shown within m_maxShowDistance of the local player, and for
/// m_hoverShowDuration seconds after a shown character leaves that range.</summary>
public class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public float m_hoverTimer;
    }

    public static EnemyHud instance;
    public RectTransform m_hudRoot;
    public float m_maxShowDistance = 30f;
    public float m_hoverShowDuration = 10f;
    public Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    void LateUpdate() => UpdateHuds(Player.m_localPlayer, Time.deltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHuds(Player player, float dt)
    {
        foreach (Character character in Character.GetAllCharacters().ToArray())
            if (character != null && !m_huds.ContainsKey(character) && TestShow(character, false))
            {
                var gui = new GameObject("EnemyHud " + character.m_name, typeof(RectTransform));
                gui.transform.SetParent(m_hudRoot, false);
                m_huds[character] = new HudData { m_character = character, m_gui = gui };
            }
        var gone = new List<Character>();
        foreach (KeyValuePair<Character, HudData> pair in m_huds)
        {
            bool near = player != null && pair.Key != null && Vector3.Distance(player.transform.position, pair.Key.transform.position) <= m_maxShowDistance;
            pair.Value.m_hoverTimer = near ? 0f : pair.Value.m_hoverTimer + dt;
            if (pair.Key == null || !TestShow(pair.Key, true))
                gone.Add(pair.Key);
        }
        foreach (Character character in gone)
        {
            UnityEngine.Object.Destroy(m_huds[character].m_gui);
            m_huds.Remove(character);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TestShow(Character c, bool isVisible)
    {
        Player player = Player.m_localPlayer;
        if (player == null || c == null || c == player || c.IsDead() || c.m_hideHud)
            return false;
        if (Vector3.Distance(player.transform.position, c.transform.position) <= m_maxShowDistance)
            return true;
        return isVisible && m_huds.TryGetValue(c, out HudData hud) && hud.m_hoverTimer < m_hoverShowDuration;
    }
}

/// <summary>The third-person camera behind the local player, pulled back m_distance within its limits.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public Camera m_camera;
    public float m_distance = 4f;
    public float m_minDistance = 1f;
    public float m_maxDistance = 6f;
    public float m_maxDistanceBoat = 8f;

    void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
    }

    void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
            return;
        m_distance = Mathf.Clamp(m_distance, m_minDistance, Ship.GetLocalShip() != null ? m_maxDistanceBoat : m_maxDistance);
        Vector3 forward = player.transform.forward;
        transform.SetPositionAndRotation(player.transform.position + Vector3.up * 2f - forward * m_distance, player.transform.rotation);
    }
}

/// <summary>The weather's wind: each wind period picks its wind from the world clock, and the wind turns
/// to a new target over m_windTransitionDuration seconds.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public Vector4 m_wind = new Vector4(0f, 0f, 1f, 0.5f);
    public Vector4 m_windDir1;
    public Vector4 m_windDir2;
    public float m_windTransitionTimer = -1f;
    public float m_windTransitionDuration = 5f;
    public float m_windPeriod = 120f;
    public float m_edgeOfWorldWidth = 500f;
    public bool m_debugWind;

    void Awake()
    {
        instance = this;
        m_wind = m_windDir1 = m_windDir2 = PeriodWind(0L);
    }

    void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    void Update()
    {
        double time = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        Vector4 target = PeriodWind((long)(time / m_windPeriod));
        if (!m_debugWind)
            SetTargetWind(new Vector3(target.x, 0f, target.z), target.w);
        if (m_windTransitionTimer < 0f)
            return;
        m_windTransitionTimer += Time.deltaTime;
        float t = Mathf.Clamp01(m_windTransitionTimer / m_windTransitionDuration);
        Vector3 dir = Vector3.Lerp(new Vector3(m_windDir1.x, m_windDir1.y, m_windDir1.z), new Vector3(m_windDir2.x, m_windDir2.y, m_windDir2.z), t);
        if (dir.sqrMagnitude < 1e-6f)
            dir = new Vector3(m_windDir2.x, m_windDir2.y, m_windDir2.z);
        dir = dir.normalized;
        m_wind = new Vector4(dir.x, dir.y, dir.z, Mathf.Lerp(m_windDir1.w, m_windDir2.w, t));
        if (t >= 1f)
            m_windTransitionTimer = -1f;
    }

    /// <summary>Starts turning to a new wind unless a turn is under way or the wind is already that one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTargetWind(Vector3 dir, float intensity)
    {
        if (m_windTransitionTimer >= 0f)
            return;
        if (Mathf.Abs(dir.x - m_windDir2.x) < 0.001f && Mathf.Abs(dir.z - m_windDir2.z) < 0.001f && Mathf.Abs(intensity - m_windDir2.w) < 0.001f)
            return;
        m_windTransitionTimer = 0f;
        m_windDir1 = m_wind;
        m_windDir2 = new Vector4(dir.x, dir.y, dir.z, intensity);
    }

    public Vector3 GetWindDir() => new Vector3(m_wind.x, m_wind.y, m_wind.z);
    public float GetWindIntensity() => m_wind.w;

    static Vector4 PeriodWind(long period)
    {
        var random = new System.Random(unchecked((int)(period * 7919L) + 17));
        float angle = (float)(random.NextDouble() * Math.PI * 2.0);
        return new Vector4(Mathf.Sin(angle), 0f, Mathf.Cos(angle), 0.2f + 0.8f * (float)random.NextDouble());
    }
}

/// <summary>The words of the selected language; Localize replaces every known $token in a text.</summary>
public class Localization
{
    static Localization current;
    readonly Dictionary<string, string> words = new Dictionary<string, string>();

    /// <summary>
    /// The word table starts empty and fills only through AddWord, so a token stays as written
    /// until it is added; the game's localization holds the words of its languages.
    /// </summary>
    public static Localization instance => current ?? (current = new Localization());

    internal static void Reset() => current = null;

    public void AddWord(string key, string value) => words[key] = value;
    /// <summary>
    /// Always English in this stub, whereas the game returns the language the player chose.
    /// </summary>
    public string GetSelectedLanguage() => "English";

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0)
            return text ?? "";
        var result = new StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            int end = i + 1;
            while (text[i] == '$' && end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_'))
                end++;
            if (end > i + 1 && words.TryGetValue(text.Substring(i + 1, end - i - 1), out string word))
            {
                result.Append(word);
                i = end - 1;
            }
            else
                result.Append(text[i]);
        }
        return result.ToString();
    }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public GameObject m_root;

    void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_root != null && instance.m_root.activeSelf;
}

public class Console : MonoBehaviour
{
    public static Console instance;
    public RectTransform m_chatWindow;

    void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_chatWindow != null && instance.m_chatWindow.gameObject.activeSelf;
}

public class Game : MonoBehaviour
{
    /// <summary>The game pauses by stopping time.</summary>
    public static bool IsPaused() => Time.timeScale == 0f;
}
