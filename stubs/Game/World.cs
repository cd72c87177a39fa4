// Stand-in for the game's world start-up (global namespace): GameHost builds the vanilla prefabs, starts a single-player world and plays the player's part.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>The levers a host (the example, the tests) drives the stand-in game with.</summary>
public static class GameHost
{
    /// <summary>Every prefab by name: the vanilla ones, plus what is registered.</summary>
    public static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
    static GameObject holder;
    static Material wood, linen;

    static readonly string[][] Words =
    {
        new[] { "ship_raft", "Raft" }, new[] { "ship_karve", "Karve" }, new[] { "ship_longship", "Longship" }, new[] { "ship_ashlands", "Drakkar" },
        new[] { "ship_raft_description", "A few logs lashed together." }, new[] { "ship_karve_description", "A small boat with a sail." },
        new[] { "ship_longship_description", "A long ship for the open sea." }, new[] { "ship_ashlands_description", "A warship for the burning sea." },
        new[] { "piece_rudder", "Rudder" }, new[] { "piece_toofar", "Too far" }, new[] { "KEY_Use", "E" }, new[] { "msg_inuse", "In use" },
        new[] { "ship_storage", "Storage" }, new[] { "piece_workbench", "Workbench" }, new[] { "piece_woodpole", "Wood pole" },
        new[] { "piece_woodbeam", "Wood beam" }, new[] { "enemy_greydwarf", "Greydwarf" }, new[] { "item_wood", "Wood" },
        new[] { "item_finewood", "Fine wood" }, new[] { "item_roundlog", "Core wood" }, new[] { "item_elderbark", "Ancient bark" },
        new[] { "item_resin", "Resin" }, new[] { "item_deerhide", "Deer hide" }, new[] { "item_trollhide", "Troll hide" },
        new[] { "item_bronzenails", "Bronze nails" }, new[] { "item_ironnails", "Iron nails" }, new[] { "item_hammer", "Hammer" },
        new[] { "item_wishbone", "Wishbone" }
    };

    /// <summary>Builds the vanilla prefabs under an inactive holder (and forgets any earlier world's state).</summary>
    public static void LoadPrefabs()
    {
        Prefabs.Clear();
        Ship.Instances.Clear();
        Character.GetAllCharacters().Clear();
        PrivateArea.m_allAreas.Clear();
        Player.m_localPlayer = null;
        ZNetView.m_forceDisableInit = false;
        ZNetView.initZDO = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
        ZInput.Reset();
        Localization.Reset();
        foreach (string[] word in Words)
            Localization.instance.AddWord(word[0], word[1]);

        holder = new GameObject("GameHost prefabs");
        holder.SetActive(false);
        wood = Paint("wood", (x, y) => new Color32((byte)(110 + (y % 4) * 12), (byte)(72 + (y % 4) * 6), 40, 255));
        linen = Paint("sail", (x, y) => new Color32(236, (byte)(228 - (x + y) % 3 * 4), 210, 255));

        Item("Wood", 50); Item("FineWood", 50); Item("RoundLog", 50); Item("ElderBark", 50); Item("Resin", 50);
        Item("DeerHide", 50); Item("TrollHide", 50); Item("BronzeNails", 100); Item("IronNails", 100);
        var table = Make("_HammerPieceTable", holder.transform).AddComponent<PieceTable>();
        Register(table.gameObject);
        Item("Hammer", 1).m_itemData.m_shared.m_buildPieces = table;

        GameObject ping = Make("sfx_WishbonePing_near", holder.transform);
        ping.AddComponent<ZNetView>();
        ping.AddComponent<AudioSource>().playOnAwake = false;
        ping.AddComponent<ZSFX>().m_audioClips = new[] { AudioClip.Create("wishbone_ping", 22050, 1, 44100, false) };
        Register(ping);
        var finder = new SE_Finder { name = "Wishbone" };
        finder.m_pingEffectNear.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = ping } };
        Item("Wishbone", 1).m_itemData.m_shared.m_equipStatusEffect = finder;

        Piece workbench = Building("piece_workbench", "$piece_workbench", Box(new Vector3(2f, 1f, 1f)), ("Wood", 10));
        workbench.gameObject.AddComponent<CraftingStation>().m_name = "$piece_workbench";
        table.m_pieces.Add(workbench.gameObject);
        table.m_pieces.Add(Building("wood_pole", "$piece_woodpole", Box(new Vector3(0.2f, 2f, 0.2f)), ("Wood", 1)).gameObject);
        table.m_pieces.Add(Building("wood_beam", "$piece_woodbeam", Box(new Vector3(2f, 0.2f, 0.2f)), ("Wood", 1)).gameObject);

        table.m_pieces.Add(Hull("Raft", "ship_raft", 300f, 1.5f, 0.3f, 4f, 0.2f, 0.1f, 2, 1, 0.02f, 0.3f, 0.006f, 0.008f, 0.0008f, 0.12f, 0.1f,
            ("Wood", 20), ("Resin", 6), ("DeerHide", 4)));
        table.m_pieces.Add(Hull("Karve", "ship_karve", 500f, 1.2f, 0.6f, 8f, 0.4f, 0.2f, 2, 2, 0.03f, 0.5f, 0.01f, 0.012f, 0.0006f, 0.15f, 0.08f,
            ("FineWood", 30), ("DeerHide", 10), ("Resin", 20), ("BronzeNails", 80)));
        table.m_pieces.Add(Hull("VikingShip", "ship_longship", 1000f, 1.6f, 0.9f, 14f, 0.6f, 0.25f, 6, 3, 0.05f, 0.4f, 0.012f, 0.01f, 0.0006f, 0.2f, 0.1f,
            ("FineWood", 40), ("ElderBark", 40), ("IronNails", 100), ("DeerHide", 10)));
        table.m_pieces.Add(Hull("VikingShip_Ashlands", "ship_ashlands", 2000f, 1.8f, 1f, 16f, 0.7f, 0.25f, 8, 4, 0.06f, 0.35f, 0.014f, 0.011f, 0.0006f, 0.22f, 0.11f,
            ("FineWood", 60), ("ElderBark", 40), ("IronNails", 160), ("TrollHide", 20)));
        Prefabs["VikingShip_Ashlands"].GetComponent<Ship>().m_ashlandsReady = true;

        GameObject player = Make("Player", holder.transform);
        player.AddComponent<ZNetView>();
        player.AddComponent<Player>().m_name = "Human";
        Register(player);
        GameObject greydwarf = Make("Greydwarf", holder.transform);
        greydwarf.AddComponent<ZNetView>();
        greydwarf.AddComponent<Character>().m_name = "$enemy_greydwarf";
        Register(greydwarf);
    }

    /// <summary>Adds a prefab (Jotunn's PrefabManager calls this for its clones).</summary>
    public static void Register(GameObject prefab)
    {
        Prefabs[prefab.name] = prefab;
        if (ZNetScene.instance != null)
            ZNetScene.instance.AddPrefab(prefab);
        if (ObjectDB.instance != null)
            ObjectDB.instance.Add(prefab);
    }

    /// <summary>ZNet as server, the scene, the object database, the weather, the local player, the camera and the screens.</summary>
    public static void StartWorld()
    {
        var main = new GameObject("_GameMain");
        main.AddComponent<ZNet>();
        main.AddComponent<ZNetScene>();
        main.AddComponent<ObjectDB>();
        main.AddComponent<EnvMan>();

        Player player = Spawn("Player", new Vector3(0f, 1f, -20f)).GetComponent<Player>();
        ZDO zdo = player.m_nview.GetZDO();
        // The player id is derived from the session id rather than taken from a player profile as
        // in the game, so each new world gives the local player a different id.
        zdo.Set(ZDOVars.s_playerID, ZNet.GetUID() * 7L + 1L);
        zdo.Set(ZDOVars.s_playerName, "Stand-in Viking");
        Player.m_localPlayer = player;

        var camera = new GameObject("_GameCamera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        camera.AddComponent<GameCamera>();

        var hudCanvas = new GameObject("_GameHud", typeof(RectTransform), typeof(Canvas));
        var hud = hudCanvas.AddComponent<Hud>();
        RectTransform root = Ui("hudroot", hudCanvas.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        hud.m_rootObject = root.gameObject;
        RectTransform shipHud = Ui("ShipHud", root, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        shipHud.gameObject.SetActive(false);
        hud.m_shipHudRoot = shipHud.gameObject;
        hud.m_shipWindIndicatorRoot = Ui("WindIndicator", shipHud, Vector2.one, Vector2.one, new Vector2(90f, 90f), new Vector2(-160f, -420f));
        hud.m_shipWindIcon = Ui("WindIcon", hud.m_shipWindIndicatorRoot, Half, Half, new Vector2(64f, 64f), Vector2.zero).gameObject.AddComponent<Image>();
        Texture2D arrow = Texture("wind_arrow", 32, (x, y) => Mathf.Abs(x - 15.5f) < (y < 20 ? 3f : 32f - y) ? new Color32(255, 220, 120, 255) : new Color32(0, 0, 0, 0));
        hud.m_shipWindIcon.sprite = Sprite.Create(arrow, new Rect(0f, 0f, 32f, 32f), Half);
        hudCanvas.AddComponent<MessageHud>();
        hudCanvas.AddComponent<Minimap>();
        hudCanvas.AddComponent<EnemyHud>().m_hudRoot = Ui("EnemyHuds", hudCanvas.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        hudCanvas.AddComponent<Menu>().m_root = Ui("Menu", hudCanvas.transform, Half, Half, new Vector2(400f, 500f), Vector2.zero).gameObject;
        Menu.instance.m_root.SetActive(false);
        hudCanvas.AddComponent<Console>().m_chatWindow = Ui("Chat", hudCanvas.transform, Vector2.zero, Vector2.zero, new Vector2(600f, 300f), new Vector2(320f, 200f));
        Console.instance.m_chatWindow.gameObject.SetActive(false);

        var guiCanvas = new GameObject("_InventoryGui", typeof(RectTransform), typeof(Canvas));
        var gui = guiCanvas.AddComponent<InventoryGui>();
        gui.m_inventoryRoot = Ui("root", guiCanvas.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        gui.m_player = Ui("Player", gui.m_inventoryRoot, Half, Half, new Vector2(650f, 400f), new Vector2(-420f, 150f));
        gui.m_container = Ui("Container", gui.m_inventoryRoot, Half, Half, new Vector2(570f, 330f), new Vector2(140f, -250f));
        RectTransform scroll = Ui("ContainerScroll", gui.m_container, Half, Half, new Vector2(560f, 280f), new Vector2(0f, -15f));
        RectTransform grid = Ui("ContainerGrid", scroll, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(560f, 280f), Vector2.zero);
        gui.m_containerGrid = grid.gameObject.AddComponent<InventoryGrid>();
        gui.m_containerGrid.m_gridRoot = grid;
        gui.m_container.gameObject.SetActive(false);
        gui.m_inventoryRoot.gameObject.SetActive(false);
    }

    /// <summary>A networked instance (ZNetView + ZDO) of a prefab.</summary>
    public static GameObject Spawn(string prefab, Vector3 position)
    {
        if (!Prefabs.TryGetValue(prefab, out GameObject original))
            throw new ArgumentException("No prefab named " + prefab);
        return Object.Instantiate(original, position, Quaternion.identity);
    }

    /// <summary>As the local player builds it.</summary>
    public static GameObject Place(string prefab, Vector3 position)
    {
        GameObject placed = Spawn(prefab, position);
        Piece piece = placed.GetComponent<Piece>();
        if (piece != null && Player.m_localPlayer != null)
            piece.SetCreator(Player.m_localPlayer.GetPlayerID());
        return placed;
    }

    /// <summary>The local player steps onto the ship's deck.</summary>
    public static void Board(Ship ship)
    {
        Player player = Player.m_localPlayer;
        if (player == null || ship == null)
            return;
        if (player.standingOn != null && player.standingOn != ship)
            LeaveShip();
        if (!ship.m_players.Contains(player))
            ship.m_players.Add(player);
        float deck = 0f;
        foreach (BoxCollider box in ship.GetComponentsInChildren<BoxCollider>(true))
            if (box.name == "deck")
                deck = box.transform.localPosition.y + box.size.y / 2f;
        player.StandOn(ship, new Vector3(0f, deck, 1f));
    }

    /// <summary>Boards the ship and takes its rudder.</summary>
    public static void TakeHelm(Ship ship)
    {
        Board(ship);
        Player player = Player.m_localPlayer;
        ShipControlls controls = ship != null ? ship.m_shipControlls : null;
        if (player == null || controls == null)
            return;
        player.StandOn(ship, ship.transform.InverseTransformPoint(controls.transform.position));
        controls.Interact(player, false, false);
    }

    /// <summary>Lets go of the rudder and steps off the ship, where the player stands.</summary>
    public static void LeaveShip()
    {
        Player player = Player.m_localPlayer;
        Ship ship = player != null ? player.standingOn : null;
        if (ship == null)
            return;
        if (ship.m_shipControlls != null)
            ship.m_shipControlls.Release(player);
        ship.m_players.Remove(player);
        player.standingOn = null;
    }

    public static Character SpawnEnemy(Vector3 position) => Spawn("Greydwarf", position).GetComponent<Character>();

    /// <summary>ZNet becomes a client connected to a server peer.</summary>
    public static void JoinAsClient(bool admin)
    {
        ZNet net = ZNet.instance;
        net.isServer = false;
        net.admin = admin;
        net.peers.Clear();
        // The server peer is only a record with an id 1000 above the local one and an
        // always-connected ZRpc. RPCs addressed to it go nowhere, because ZNetView.InvokeRPC
        // delivers only to the local id.
        net.peers.Add(new ZNetPeer { m_uid = ZNet.GetUID() + 1000L, m_rpc = new ZRpc(), m_server = true });
    }

    /// <summary>A named button (key or pad button) read by ZInput.GetButton/GetButtonDown.</summary>
    public static void HoldButton(string zinputName, bool held) => ZInput.Hold(zinputName, held);

    // -- prefab building -----------------------------------------------------------

    static readonly Vector2 Half = new Vector2(0.5f, 0.5f);

    static GameObject Make(string name, Transform parent, Vector3 position = default)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = position;
        return go;
    }

    static RectTransform Ui(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 size, Vector2 position)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.sizeDelta = size;
        rect.anchoredPosition = position;
        return rect;
    }

    static Texture2D Texture(string name, int size, Func<int, int, Color32> pixel)
    {
        var texture = new Texture2D(size, size) { name = name };
        var pixels = new Color32[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                pixels[y * size + x] = pixel(x, y);
        texture.SetPixels32(pixels);
        texture.Apply();
        return texture;
    }

    static Material Paint(string name, Func<int, int, Color32> pixel) =>
        new Material(Shader.Find("Standard")) { name = name, mainTexture = Texture(name, 16, pixel), color = Color.white };

    static Mesh Box(Vector3 size)
    {
        var mesh = new Mesh { name = "box" };
        var corners = new Vector3[8];
        for (int i = 0; i < 8; i++)
            corners[i] = Vector3.Scale(size / 2f, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
        mesh.vertices = corners;
        mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        return mesh;
    }

    static GameObject Part(string name, Transform parent, Vector3 position, Mesh mesh, Material material)
    {
        GameObject part = Make(name, parent, position);
        part.AddComponent<MeshFilter>().sharedMesh = mesh;
        part.AddComponent<MeshRenderer>().sharedMaterial = material;
        return part;
    }

    static BoxCollider Solid(string name, Transform parent, Vector3 center, Vector3 size)
    {
        BoxCollider box = Make(name, parent, center).AddComponent<BoxCollider>();
        box.size = size;
        return box;
    }

    static ItemDrop Item(string name, int stack)
    {
        GameObject prefab = Make(name, holder.transform);
        prefab.AddComponent<ZNetView>();
        ItemDrop item = prefab.AddComponent<ItemDrop>();
        item.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        item.m_itemData.m_shared.m_maxStackSize = stack;
        Register(prefab);
        return item;
    }

    static Piece.Requirement[] Cost((string item, int amount)[] recipe) =>
        Array.ConvertAll(recipe, r => new Piece.Requirement { m_resItem = Prefabs[r.item].GetComponent<ItemDrop>(), m_amount = r.amount });

    static Piece Structure(GameObject prefab, string token, float health, params (string, int)[] recipe)
    {
        prefab.AddComponent<ZNetView>();
        prefab.AddComponent<WearNTear>().m_health = health;
        Piece piece = prefab.AddComponent<Piece>();
        piece.m_name = token;
        piece.m_resources = Cost(recipe);
        return piece;
    }

    /// <summary>A building piece whose look is one wooden member.</summary>
    static Piece Building(string name, string token, Mesh mesh, params (string, int)[] recipe)
    {
        GameObject prefab = Make(name, holder.transform);
        Piece piece = Structure(prefab, token, 100f, recipe);
        WearNTear wear = prefab.GetComponent<WearNTear>();
        wear.m_new = Part("new", prefab.transform, Vector3.zero, mesh, wood);
        Solid("collider", prefab.transform, Vector3.zero, mesh.bounds.size);
        if (name != "piece_workbench")
            piece.m_craftingStation = Prefabs["piece_workbench"].GetComponent<CraftingStation>();
        Register(prefab);
        return piece;
    }

    /// <summary>A ship: a deck of half width <paramref name="half"/> whose top is at <paramref name="deck"/>, gunwales
    /// rising in four strakes of <paramref name="strake"/> width by <paramref name="rise"/> on both sides, mast, sail,
    /// rudder with its controls, and a hold.</summary>
    static GameObject Hull(string name, string token, float health, float half, float deck, float length, float rise, float strake,
        int holdWidth, int holdHeight, float sail, float rudder, float stear, float paddle, float dragForward, float dragSide, float angular,
        params (string, int)[] recipe)
    {
        GameObject root = Make(name, holder.transform);
        Piece piece = Structure(root, "$" + token, health, recipe);
        piece.m_description = "$" + token + "_description";
        piece.m_craftingStation = Prefabs["piece_workbench"].GetComponent<CraftingStation>();
        piece.m_icon = Sprite.Create(Texture(name + "_icon", 8, (x, y) => y < 3 ? new Color32(110, 72, 40, 255) : new Color32(236, 228, 210, 255)), new Rect(0f, 0f, 8f, 8f), Half);
        Rigidbody body = root.AddComponent<Rigidbody>();
        // Without gravity the ship neither sinks nor floats, and only Ship.CustomFixedUpdate moves
        // it.
        body.useGravity = false;
        body.angularDrag = 0f;
        Ship ship = root.AddComponent<Ship>();
        ship.m_sailForceFactor = sail;
        ship.m_sailForceOffset = deck + 2f;
        ship.m_rudderSpeed = rudder;
        ship.m_stearForce = stear;
        ship.m_stearForceOffset = -length / 2f;
        ship.m_backwardForce = paddle;
        ship.m_dampingForward = dragForward;
        ship.m_dampingSideway = dragSide;
        ship.m_angularDamping = angular;
        ship.m_waterLevelOffset = deck - 0.2f;

        WearNTear wear = root.GetComponent<WearNTear>();
        Transform look = Make("ship", root.transform).transform;
        Mesh hullMesh = Box(new Vector3(2f * (half + 4f * strake), rise + 1f, length));
        Vector3 hullAt = new Vector3(0f, deck + rise / 2f - 0.5f, 0f);
        wear.m_new = Part("hull", Make("new", look).transform, hullAt, hullMesh, wood).transform.parent.gameObject;
        wear.m_worn = Part("hull", Make("worn", look).transform, hullAt, hullMesh, wood).transform.parent.gameObject;
        wear.m_broken = Part("hull", Make("broken", look).transform, hullAt, hullMesh, wood).transform.parent.gameObject;
        wear.m_worn.SetActive(false);
        wear.m_broken.SetActive(false);

        Solid("deck", root.transform, new Vector3(0f, deck - 0.15f, 0f), new Vector3(2f * half, 0.3f, length));
        foreach (float side in new[] { -1f, 1f })
            for (int i = 0; i < 4; i++)
            {
                float top = deck + rise * (i + 1) / 4f, bottom = deck - 0.3f;
                Solid("gunwale", root.transform, new Vector3(side * (half + (i + 0.5f) * strake), (top + bottom) / 2f, 0f), new Vector3(strake, top - bottom, length));
            }

        ship.m_mastObject = Part("mast", root.transform, new Vector3(0f, deck + 3f, 0.5f), Box(new Vector3(0.25f, 6f, 0.25f)), wood);
        ship.m_sailObject = Part("sail", root.transform, new Vector3(0f, deck + 3.5f, 0.7f), Box(new Vector3(2f * half + 1f, 3.5f, 0.05f)), linen);
        ship.m_rudderObject = Part("rudder", root.transform, new Vector3(0f, deck - 0.2f, -length / 2f - 0.2f), Box(new Vector3(0.1f, 1.5f, 0.8f)), wood);
        BoxCollider helm = Solid("rudder_controls", root.transform, new Vector3(0f, deck + 0.8f, -length / 2f + 1f), new Vector3(0.6f, 1f, 0.6f));
        helm.isTrigger = true;
        ship.m_shipControlls = helm.gameObject.AddComponent<ShipControlls>();
        ship.m_shipControlls.m_ship = ship;

        Container hold = Make("hold", root.transform, new Vector3(0f, deck + 0.3f, -length / 4f)).AddComponent<Container>();
        hold.m_name = "$ship_storage";
        hold.m_width = holdWidth;
        hold.m_height = holdHeight;
        hold.m_rootObjectOverride = root.GetComponent<ZNetView>();
        Register(root);
        return root;
    }
}
