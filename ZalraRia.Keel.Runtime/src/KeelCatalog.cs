/*
 * Clones each hull named in the ship catalog once the game's prefabs exist, then retunes the
 * copy's health, sail force, rudder speed, scale, offsets, recipe and hold size from per-ship
 * settings and registers it on the hammer at the workbench. Setting changes, config reloads,
 * server synchronization and changes in module activation or session generation only mark ships
 * dirty. Tick, called repeatedly, then reapplies those ships to the prefab and to live instances
 * and rebuilds the hammer table. Harmony patches size and name ship holds as containers wake,
 * reapply everything when ZNetScene awakes, and rename the rudder's hover text after the ship. All
 * of this state is static and shared, keyed by catalog ship and by prefab name.
 */
namespace ZalraRia.Keel.Runtime;

using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ZalraRia.Keel.Catalog;
using ZalraRia.Keel.Config;
using ZalraRia.Keel.Integration;
using ZalraRia.Cyribex.Crucible;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

/// <summary>
/// Clones the game's own hull -- mesh, collider, parts, rig, sail and all --
/// and tunes the copy. Missing parts are left missing, never borrowed.
/// </summary>
public static class KeelCatalog
{
    /// <summary>
    /// Piece table and crafting station names passed to Jotunn when the piece is registered and
    /// when the hammer is rebuilt.
    /// </summary>
    private const string Hammer = "Hammer";
    private const string Workbench = "piece_workbench";

    /// <summary>
    /// Vanilla prefabs whose sail force and rudder speed are recorded, even when the catalog has
    /// stepped aside.
    /// </summary>
    private static readonly string[] VanillaShips =
        ["Raft", "Karve", "VikingShip", "VikingShip_Ashlands"];

    /// <summary>Keyed by ship: two builds of one hull must not share a slot.</summary>
    private static readonly Dictionary<KeelShip, Built> built = new();
    /// <summary>Keyed by prefab name.</summary>
    private static readonly Dictionary<string, Built> byPrefab = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by vanilla prefab name and filled once in OnVanillaPrefabs; keel prefab names reach it
    /// through their base hull in TryVanillaSailForce.
    /// </summary>
    private static readonly Dictionary<string, float> vanillaSailForce = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, float> vanillaRudderSpeed = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps every config entry of a catalog ship to that ship, so a changed setting marks only its
    /// own ship dirty.
    /// </summary>
    private static readonly Dictionary<ConfigEntryBase, KeelShip> watched = new();
    /// <summary>
    /// Ships waiting for Apply on the next Tick; as a set, several changes in one frame cause a
    /// single apply.
    /// </summary>
    private static readonly HashSet<KeelShip> dirty = new();
    private static CyribexLog? log;
    private static ConfigFile? file;
    /// <summary>
    /// True only when at least one clone succeeded; Tick and OnSceneReady do nothing until then.
    /// </summary>
    private static bool created;
    private static bool hammerDirty;
    /// <summary>
    /// Null never equals a bool, so the first Tick after creation always requests a full reapply.
    /// </summary>
    private static bool? lastActive;
    private static long lastGeneration = -1;

    /// <summary>
    /// One cloned ship. The offsets are captured from the fresh clone before any scaling, and Shape
    /// always derives from these stored values, so repeated applies never compound.
    /// </summary>
    internal sealed class Built(ShipType type, GameObject prefab, float steerForceOffset, float waterLevelOffset)
    {
        public ShipType Type { get; } = type;
        public GameObject Prefab { get; } = prefab;
        public float SteerForceOffset { get; } = steerForceOffset;
        public float WaterLevelOffset { get; } = waterLevelOffset;
        /// <summary>
        /// Looked up on every access rather than cached.
        /// </summary>
        public CatalogSettings Settings => KeelSettings.Catalog(Type.Ship);
        /// <summary>
        /// Set from KeelPen.Build; a ship with a pen stays off the hammer while this is false.
        /// </summary>
        public bool PenReady { get; set; }

        /// <summary>The recipe last written to the piece, as text.</summary>
        public string AppliedRecipe { get; set; } = "";
        /// <summary>
        /// The fallback reason last warned about, so the same refusal is logged once instead of on
        /// every apply.
        /// </summary>
        public string RefusedReason { get; set; } = "";
    }

    /// <summary>True when exactly three built ships with a pen have it ready.</summary>
    public static bool PensReady => built.Values.Count(b => b.Type.HasPen && b.PenReady) == 3;

    /// <summary>Number of ships built.</summary>
    public static int Count => built.Count;

    public static bool Active => KeelModules.Active(KeelModule.Catalog);
    /// <summary>
    /// When true, the catalog only records vanilla values and builds nothing.
    /// </summary>
    private static bool SteppedAside => KeelModules.StepAside.SteppedAside(KeelModule.Catalog);

    /// <summary>
    /// Must run before the vanilla-prefab event fires, since cloning happens only in that handler.
    /// The vanilla hook is added even when stepped aside; the other hooks need a settings object.
    /// </summary>
    public static void Initialize(CyribexLog logger)
    {
        log = logger;
        PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabs;
        if (SteppedAside) return;

        PieceManager.OnPiecesRegistered += OnPiecesRegistered;
        var settings = Plugin.Settings;
        if (settings is null) return;
        file = settings.File;
        file.SettingChanged += OnSettingChanged;
        file.ConfigReloaded += OnReloaded;
        SynchronizationManager.OnConfigurationSynchronized += OnSynchronized;
        // Every entry of every catalog ship is watched, keyed by the entry object that
        // SettingChanged reports.
        foreach (var type in ShipCatalog.All)
            foreach (var setting in KeelSettings.Catalog(type.Ship).Entries())
                watched[settings.Entry(setting)] = type.Ship;
    }

    /// <summary>
    /// Unhooks events and clears pending work. Built ships, the prefab map, the vanilla tables and
    /// the created flag are kept; resetting lastActive and lastGeneration makes the next Tick
    /// request everything again.
    /// </summary>
    public static void Shutdown()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabs;
        PieceManager.OnPiecesRegistered -= OnPiecesRegistered;
        if (file is not null)
        {
            file.SettingChanged -= OnSettingChanged;
            file.ConfigReloaded -= OnReloaded;
            SynchronizationManager.OnConfigurationSynchronized -= OnSynchronized;
            file = null;
        }
        watched.Clear();
        dirty.Clear();
        KeelPaint.Dispose();
        lastActive = null;
        lastGeneration = -1;
        log = null;
    }

    /// <summary>
    /// A null prefab name is looked up as the empty string.
    /// </summary>
    internal static bool TryGet(string prefab, out Built? ship) => byPrefab.TryGetValue(prefab ?? "", out ship);

    public static bool TryVanillaSailForce(string prefab, out float sailForce)
    {
        // A keel prefab resolves to its base hull, so a clone of Karve reports the value recorded
        // for Karve itself.
        if (byPrefab.TryGetValue(prefab ?? "", out var ship)) prefab = ship.Type.BaseHull;
        return vanillaSailForce.TryGetValue(prefab ?? "", out sailForce);
    }

    /// <summary>
    /// Unlike sail force, there is no base-hull mapping here, so only the vanilla names recorded at
    /// prefab time are found.
    /// </summary>
    internal static bool TryVanillaRudderSpeed(string prefab, out float speed) =>
        vanillaRudderSpeed.TryGetValue(prefab, out speed);

    /// <summary>Everything is edge-triggered.</summary>
    public static void Tick()
    {
        // Order matters: an activation or generation change fills dirty first so it is applied in
        // the same tick, and the hammer is refreshed last because Apply sets hammerDirty.
        if (!created || SteppedAside) return;

        var active = Active;
        var generation = ZalraRia.Cyribex.Crucible.Plugin.Session.Generation;
        if (lastActive != active || generation != lastGeneration)
        {
            lastActive = active;
            lastGeneration = generation;
            RequestAll();
        }
        if (dirty.Count > 0)
        {
            // Iterates a copy, and each ship is guarded so one failure does not stop the rest.
            // Dirty is cleared even when an apply threw, so a failing ship is not retried every
            // frame.
            foreach (var type in dirty.ToList())
                if (built.TryGetValue(type, out var ship))
                    Guard($"apply {ship.Type.Prefab}", () => Apply(ship, false));
            dirty.Clear();
        }
        if (hammerDirty)
        {
            // Cleared before the refresh, so a throwing refresh is not repeated on every tick.
            hammerDirty = false;
            Guard("hammer", RefreshHammer);
        }
    }

    private static void RequestAll()
    {
        foreach (var type in built.Keys) dirty.Add(type);
        hammerDirty = true;
    }

    /// <summary>
    /// Unsubscribes itself, so the clones are built once per session.
    /// </summary>
    private static void OnVanillaPrefabs()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabs;
        foreach (var name in VanillaShips)
        {
            var ship = PrefabManager.Instance.GetPrefab(name)?.GetComponent<Ship>();
            if (ship is not null)
            {
                vanillaSailForce[name] = ship.m_sailForceFactor;
                vanillaRudderSpeed[name] = ship.m_rudderSpeed;
            }
        }
        // Vanilla values are recorded above before this check, so the lookups work even when
        // nothing is cloned.
        if (SteppedAside || Plugin.Settings is null) return;

        foreach (var type in ShipCatalog.All)
            Guard($"clone {type.Prefab}", () => Create(type));
        created = built.Count > 0;
        log?.Info($"Keel ships built from the game's hulls: {built.Count} of {ShipCatalog.All.Count}.");
    }

    /// <summary>
    /// Builds one ship: clone the hull, capture its offsets, scale it, set stats and recipe, size
    /// the hold, build the pen, paint and render the icon, then register with the hammer. Only a
    /// registered ship enters built and byPrefab.
    /// </summary>
    private static void Create(ShipType type)
    {
        var vanilla = PrefabManager.Instance.GetPrefab(type.BaseHull);
        var original = vanilla?.GetComponent<Ship>();
        // Ship, WearNTear and Piece are all written below, so a hull lacking any of them is
        // skipped with a warning.
        if (original is null || vanilla.GetComponent<WearNTear>() is null || vanilla.GetComponent<Piece>() is null)
        {
            log?.Warning($"Keel {type.Name}: the game's {type.BaseHull} is missing; the ship is not built.");
            return;
        }

        var prefab = PrefabManager.Instance.CreateClonedPrefab(type.Prefab, vanilla);
        var ship = prefab.GetComponent<Ship>();
        var catalogShip = new Built(type, prefab, ship.m_stearForceOffset, ship.m_waterLevelOffset);
        // Shape also writes the prefab's scale and offsets; only the sail scale is needed here.
        // Example: sail scale 1.2 on a vanilla sail offset of 2 gives 2.4.
        var (_, sailScale, _) = Shape(catalogShip);
        prefab.GetComponent<WearNTear>().m_health = type.Health;
        ship.m_sailForceFactor = type.DefaultSailForce(original.m_sailForceFactor);
        ship.m_rudderSpeed = type.DefaultRudderSpeed(original.m_rudderSpeed);
        ship.m_sailForceOffset = original.m_sailForceOffset * sailScale;

        var piece = prefab.GetComponent<Piece>();
        piece.m_name = KeelText.Token(type.TextKey);
        piece.m_description = KeelText.Token(type.DescriptionKey);
        // At build time items are checked against Jotunn's prefab registry only; ApplyRecipe later
        // prefers ZNetScene.
        var resolved = Resolve(catalogShip, PrefabManager.Instance.GetPrefab);
        SetResources(piece, resolved, PrefabManager.Instance.GetPrefab);
        // The clone is the prefab, so the hold takes the configured size with no load to keep.
        Hold(catalogShip.Prefab, catalogShip, scene: true);

        catalogShip.PenReady = KeelPen.Build(prefab, type);
        if (type.HasPen && !catalogShip.PenReady)
            log?.Warning($"Keel {type.Name}: native wood meshes missing; ship stays hidden.");

        // The wood is painted before anything renders or spawns it, so every instance
        // and every icon sees the finished ship.
        if (Plugin.AllowsUi)
        {
            KeelPaint.Apply(catalogShip);
            // This is after the wood texture above: the hammer icon is the painted ship,
            // not bare boards.
            piece.m_icon = Icon(prefab) ?? piece.m_icon;
        }

        // The recipe also goes into the Jotunn config so the registered piece carries the same
        // requirements set on m_resources.
        var pieceConfig = new PieceConfig
        {
            PieceTable = Hammer,
            CraftingStation = Workbench,
            Name = piece.m_name,
            Description = piece.m_description,
        };
        foreach (var item in resolved.Recipe.Items) pieceConfig.AddRequirement(item.Prefab, item.Amount, requireOnlyOneIngredient: true);

        // The clone holds real game components, so no Jotunn mock references are resolved. A
        // refusal throws, leaving the ship unregistered in the guarded caller.
        if (!PieceManager.Instance.AddPiece(new CustomPiece(prefab, fixReference: false, pieceConfig)))
            throw new InvalidOperationException("the hammer refused the piece");

        built[type.Ship] = catalogShip;
        byPrefab[type.Prefab] = catalogShip;
    }

    /// <summary>One render per ship, at build.</summary>
    private static Sprite? Icon(GameObject prefab)
    {
        // A failed render returns null, so Create keeps the hull's own icon.
        try { return RenderManager.Instance.Render(prefab, RenderManager.IsometricRotation); }
        catch (Exception ex) { log?.Verbose($"Keel icon for {prefab.name} not rendered: {ex.GetType().Name}"); return null; }
    }

    /// <summary>Gameplay asked for a ship, so whatever edit is due may run.</summary>
    internal static void OnSceneReady()
    {
        // Scene is true so the recipe is rewritten even when its text is unchanged, now that
        // ZNetScene can resolve items.
        if (!created || SteppedAside) return;
        foreach (var ship in built.Values) Guard($"scene {ship.Type.Prefab}", () => Apply(ship, true));
        hammerDirty = true;
    }

    /// <summary>
    /// Recipe first, then Shape rewrites the prefab's scale and offsets, then every live instance
    /// of this prefab copies them and has its hold resized, then the prefab's hold and paint.
    /// </summary>
    private static void Apply(Built ship, bool scene)
    {
        ApplyRecipe(ship, scene);
        var (hullScale, sailScale, rudderScale) = Shape(ship);
        foreach (var monobehaviour in Ship.Instances)
        {
            // Destroyed objects and other prefabs are skipped; GetPrefabName matches instances to
            // their prefab name.
            if (monobehaviour is not Ship instance || instance == null || Utils.GetPrefabName(instance.gameObject) != ship.Type.Prefab)
                continue;
            // The axes follow ShipShape.LocalScale: x from hull, y from sail, z from rudder.
            instance.transform.localScale = new Vector3(hullScale, sailScale, rudderScale);
            // Taken from the prefab because Shape has just written the scaled offsets there.
            instance.m_stearForceOffset = ship.Prefab.GetComponent<Ship>().m_stearForceOffset;
            instance.m_waterLevelOffset = ship.Prefab.GetComponent<Ship>().m_waterLevelOffset;
            // A live ship goes through Hold's load-aware branch, so its current cargo still fits.
            Hold(instance.gameObject, ship, false);
        }
        // So the next ship to be built by hand spawns at the same size.
        Hold(ship.Prefab, ship, scene: true);
        if (Plugin.AllowsUi) KeelPaint.Apply(ship);
        hammerDirty = true; // cost/name/limit changes
    }

    /// <summary>Validated against the world, so nothing unbuildable reaches the hammer.</summary>
    private static ResolvedRecipe Resolve(Built ship, Func<string, GameObject?> find)
    {
        // The configured recipe is validated item by item, requiring a prefab with an ItemDrop;
        // Recipe.Resolve falls back to the type's recipe when it fails.
        var configured = Plugin.Settings!.Get(ship.Settings.Recipe);
        return Recipe.Resolve(configured, ship.Type.Recipe,
            item => find(item)?.GetComponent<ItemDrop>() != null);
    }

    /// <summary>Applied only when the value changes, so the hammer is not poked every frame.</summary>
    private static void ApplyRecipe(Built ship, bool scene)
    {
        // Prefers the running scene's prefabs and falls back to Jotunn's registry when there is no
        // scene or no match.
        GameObject? Find(string name) => (ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null)
            ?? PrefabManager.Instance.GetPrefab(name);
        var resolved = Resolve(ship, Find);
        // Warns only when the reason changes: the same invalid recipe on every tick logs once, and
        // a valid recipe clears the reason so a later refusal warns again.
        if (resolved.UsedFallback && resolved.Reason != ship.RefusedReason)
            log?.Warning(KeelText.Format("recipe_invalid", ship.Type.Name, resolved.Reason));
        ship.RefusedReason = resolved.UsedFallback ? resolved.Reason : "";
        var text = resolved.Recipe.ToString();
        if (!scene && text == ship.AppliedRecipe) return;
        // When nothing is written, AppliedRecipe keeps its old text, so the next apply tries
        // again.
        if (!SetResources(ship.Prefab.GetComponent<Piece>(), resolved, Find)) return;
        ship.AppliedRecipe = text;
        // Build costs are passed as the item amounts in recipe order.
        KeelShips.SetBuildCosts(ship.Type.Prefab, resolved.Recipe.Items.Select(i => i.Amount).ToArray());
    }

    /// <summary>The shared write path.</summary>
    private static bool SetResources(Piece? piece, ResolvedRecipe recipe, Func<string, GameObject?> find)
    {
        // An empty recipe or missing piece leaves the existing resources untouched and reports
        // false.
        if (piece == null || recipe.Recipe.Items.Count == 0) return false;
        piece.m_resources = recipe.Recipe.Items.Select(item => new Piece.Requirement
        {
            m_resItem = find(item.Prefab)!.GetComponent<ItemDrop>(),
            m_amount = item.Amount,
            m_recover = true,
        }).ToArray();
        return true;
    }

    /// <summary>
    /// Writes the prefab's scale and its steer and water-level offsets from width, length and scale
    /// settings. The sail offset slot is passed zero and its result discarded.
    /// </summary>
    private static (float Hull, float Sail, float Rudder) Shape(Built ship)
    {
        var settings = Plugin.Settings!;
        var scales = ship.Settings;
        var (hull, sail, rudder) = ShipShape.LocalScale(
            settings.Get(scales.Width), settings.Get(scales.Length), settings.Get(scales.Scale));
        ship.Prefab.transform.localScale = new Vector3(hull, sail, rudder);
        var (steer, _, water) = ShipShape.Offsets(ship.SteerForceOffset, 0f, ship.WaterLevelOffset,
            settings.Get(scales.Width), settings.Get(scales.Length), settings.Get(scales.Scale));
        var vessel = ship.Prefab.GetComponent<Ship>();
        vessel.m_stearForceOffset = steer;
        vessel.m_waterLevelOffset = water;
        return (hull, sail, rudder);
    }

    /// <summary>Sizes the hold: the prefab to the configured size, a live ship so that
    /// its current load still fits.</summary>
    internal static void Hold(GameObject? root, Built ship, bool scene)
    {
        // Inactive children are searched too, so a disabled hold is still sized.
        var container = root != null ? root.GetComponentInChildren<Container>(includeInactive: true) : null;
        if (container == null) return;
        var settings = Plugin.Settings!;
        var columns = settings.Get(ship.Settings.CargoColumns);
        var rows = settings.Get(ship.Settings.CargoRows);
        // The prefab branch passes zero load, so the configured columns and rows decide the size
        // alone.
        if (ReferenceEquals(root, ship.Prefab))
        {
            var size = HoldSize.Resolve(columns, rows, 0, 0);
            container.m_width = size.Columns;
            container.m_height = size.Rows;
            return;
        }
        var inventory = container.GetInventory();
        // A container in use is not resized while its inventory is open.
        if (inventory is null || container.IsInUse()) return;
        // The load is taken from the grid positions of the items currently in the hold.
        var load = HoldSize.Needed(inventory.GetAllItems().Select(i => (i.m_gridPos.x, i.m_gridPos.y)));
        Resize(container, inventory, HoldSize.Resolve(columns, rows, load.Columns, load.Rows));
    }

    /// <summary>
    /// Sizes a keel ship's hold when its container wakes, from the size recorded on the ZDO
    /// and whether it holds saved items.
    /// </summary>
    internal static void OnContainerAwake(Container container, Ship ship)
    {
        // Every ship's hold is named, vanilla ones included; only keel prefabs are resized.
        var root = ship.gameObject;
        Name(container, ship);
        if (!byPrefab.TryGetValue(Utils.GetPrefabName(root), out var catalogShip)) return;
        var zdo = container.m_nview != null ? container.m_nview.GetZDO() : null;
        var inventory = container.GetInventory();
        if (zdo is null || inventory is null) return;

        // A missing byte array is passed as length -1. NeededAtLoad combines whether items were
        // saved with the size recorded on the ZDO and the type's default columns and rows.
        var savedBytes = zdo.GetByteArray(ZDOVars.s_items);
        var load = HoldSize.NeededAtLoad(HoldSize.HasItems(savedBytes?.Length ?? -1),
            zdo.GetInt(HoldSize.ColumnsKey), zdo.GetInt(HoldSize.RowsKey),
            catalogShip.Type.CargoColumns, catalogShip.Type.CargoRows);
        var settings = Plugin.Settings!;
        Resize(container, inventory, HoldSize.Resolve(
            settings.Get(catalogShip.Settings.CargoColumns), settings.Get(catalogShip.Settings.CargoRows),
            load.Columns, load.Rows));
    }

    /// <summary>
    /// Container and inventory dimensions are both set so they agree.
    /// </summary>
    private static void Resize(Container container, Inventory inventory, (int Columns, int Rows) size)
    {
        container.m_width = size.Columns;
        container.m_height = size.Rows;
        inventory.m_width = size.Columns;
        inventory.m_height = size.Rows;
        // Only the valid owner's ZDO is written, and only when the value differs, so unchanged
        // sizes do not dirty the ZDO.
        var zdo = container.m_nview is { } nview && nview != null && nview.IsValid() && nview.IsOwner()
            ? nview.GetZDO() : null;
        if (zdo is not null && zdo.GetInt(HoldSize.ColumnsKey) != size.Columns) zdo.Set(HoldSize.ColumnsKey, size.Columns);
        if (zdo is not null && zdo.GetInt(HoldSize.RowsKey) != size.Rows) zdo.Set(HoldSize.RowsKey, size.Rows);
    }

    // -- naming -------------------------------------------------------------------

    /// <summary>The ship's localized piece name, or "" when it is not to be named.</summary>
    internal static string ShipName(Ship? ship)
    {
        // Empty when the catalog is inactive; a vanilla ship is named only when NameVanillaShips
        // is on.
        if (ship == null || ship.gameObject == null || !Active || Plugin.Settings is null) return "";
        if (!byPrefab.ContainsKey(Utils.GetPrefabName(ship.gameObject)) &&
            !Plugin.Settings.Get(KeelSettings.Display.NameVanillaShips)) return "";
        var piece = ship.GetComponent<Piece>();
        return piece == null || global::Localization.instance is null
            ? "" : global::Localization.instance.Localize(piece.m_name);
    }

    /// <summary>Names the hold after its ship, or gives it back the prefab's own name.</summary>
    private static void Name(Container container, Ship ship)
    {
        if (container == null || ship == null || ship.gameObject == null) return;
        var name = ShipName(ship);
        // An empty name restores the container name from the ship prefab registered in ZNetScene;
        // otherwise the formatted storage name is used.
        var text = name.Length == 0
            ? ZNetScene.instance?.GetPrefab(Utils.GetPrefabName(ship.gameObject))
                ?.GetComponentInChildren<Container>(true)?.m_name
            : KeelText.Format("storage_name", name);
        // Nothing is written when no text was found or the name already matches.
        if (string.IsNullOrEmpty(text) || container.m_name == text) return;
        container.m_name = text;
        var inventory = container.GetInventory();
        if (inventory is not null) inventory.m_name = text;
    }

    /// <summary>Renames the holds of every ship already loaded.</summary>
    private static void RenameLoadedHolds()
    {
        // Scans every loaded Ship; used when NameVanillaShips toggles so existing holds update at
        // once.
        foreach (var ship in UnityEngine.Object.FindObjectsByType<Ship>(FindObjectsSortMode.None))
        {
            if (ship == null || ship.gameObject == null) continue;
            if (ship.GetComponentInChildren<Container>() is { } container && container != null) Name(container, ship);
        }
    }

    /// <summary>The hammer is rebuilt on the next tick.</summary>
    private static void OnPiecesRegistered() => hammerDirty = true;

    /// <summary>Rebuilds the hammer table: other pieces keep their order, keel ships are
    /// added only when visible and placed by the catalog's order.</summary>
    private static void RefreshHammer()
    {
        // Rebuilds the hammer list from the current table plus every built ship, then rewrites it
        // in place.
        var table = PieceManager.Instance.GetPieceTable(Hammer);
        if (table == null || Plugin.Settings is null) return;

        // Everything as the game left it: a mod's duplicate entry must neither win nor
        // lose its place, and only what a keel registered is ours to handle.
        var othersByName = table.m_pieces.Where(p => p != null)
            .GroupBy(p => p.name).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        // Keel prefabs are excluded here and added back below only when visible, so hidden ships
        // drop off the hammer.
        var otherOrder = table.m_pieces.Where(p => p != null && !byPrefab.ContainsKey(p.name))
            .Select(p => p.name).ToList();
        foreach (var ship in built.Values)
        {
            // Every keel prefab is mapped, but only names present in the arranged order are added
            // to the table.
            othersByName[ship.Type.Prefab] = ship.Prefab;
            if (Visible(ship)) otherOrder.Add(ship.Type.Prefab);
        }

        // HammerOrder.Arrange positions the keel ships by catalog order among the other pieces.
        var arranged = HammerOrder.Arrange(otherOrder, ShipCatalog.All);
        table.m_pieces.Clear();
        // Names without a mapped prefab are skipped.
        foreach (var name in arranged) if (othersByName.TryGetValue(name, out var prefab)) table.m_pieces.Add(prefab);
    }

    /// <summary>
    /// A ship shows only while the catalog is active, its Enabled setting is on, and its pen is
    /// ready or it has none.
    /// </summary>
    private static bool Visible(Built ship) => Active && Plugin.Settings!.Get(ship.Settings.Enabled) && (ship.PenReady || !ship.Type.HasPen);

    private static void OnSettingChanged(object sender, SettingChangedEventArgs e)
    {
        // A watched entry marks its ship for the next Tick; the vanilla-naming switch renames
        // loaded holds immediately.
        if (e?.ChangedSetting is not null && watched.TryGetValue(e.ChangedSetting, out var type)) dirty.Add(type);
        if (e?.ChangedSetting is not null && Plugin.Settings is not null &&
            ReferenceEquals(e.ChangedSetting, Plugin.Settings.Entry(KeelSettings.Display.NameVanillaShips)))
            Guard("ship hold names", RenameLoadedHolds);
    }
    /// <summary>
    /// A reload or a server sync can change any setting, so every ship and the hammer are
    /// requested.
    /// </summary>
    private static void OnReloaded(object sender, EventArgs e) => RequestAll();
    private static void OnSynchronized(object? sender, ConfigurationSynchronizationEventArgs e) => RequestAll();

    /// <summary>
    /// Swallows any exception and logs its type and message, so a failure in one step does not stop
    /// Tick or a Jotunn event.
    /// </summary>
    private static void Guard(string what, Action action)
    {
        try { action(); }
        catch (Exception ex) { log?.Warning($"Keel catalog {what}: {ex.GetType().Name}: {ex.Message}"); }
    }

    /// <summary>
    /// Logs an exception caught outside the catalog, such as in the Harmony patches below.
    /// </summary>
    internal static void Warn(string where, Exception error) => log?.Warning($"Keel {where}: {error.GetType().Name}: {error.Message}");
}

/// <summary>Holds are sized when the container wakes. Only the owner of the ZDO writes
/// the recorded size, so a client never overwrites the host's size.</summary>
[HarmonyPatch(typeof(Container), "Awake")]
internal static class KeelContainerAwakePatch
{
    /// <summary>
    /// Returns early for containers with neither a root override nor a Ship on their own object,
    /// then finds the Ship among the parents.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix(Container __instance)
    {
        if (__instance.m_rootObjectOverride == null && __instance.GetComponent<Ship>() == null) return;
        var ship = __instance.GetComponentInParent<Ship>();
        if (ship == null) return;
        try { KeelCatalog.OnContainerAwake(__instance, ship); }
        catch (Exception error) { KeelCatalog.Warn("ship hold", error); }
    }
}

/// <summary>Gameplay's scene is up: the catalog applies what waited for it.</summary>
[HarmonyPatch(typeof(ZNetScene), "Awake")]
internal static class KeelSceneAwakePatch
{
    /// <summary>
    /// Runs after ZNetScene.Awake, when scene prefabs can be looked up.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix() => KeelCatalog.OnSceneReady();
}

/// <summary>
/// Hover text and hover name are patched alike, so both show the ship's name.
/// </summary>
[HarmonyPatch(typeof(ShipControlls), "GetHoverText")]
internal static class KeelRudderHoverTextPatch
{
    [HarmonyPostfix]
    private static void Postfix(ShipControlls __instance, ref string __result) => RudderText.Rename(__instance, ref __result);
}

[HarmonyPatch(typeof(ShipControlls), "GetHoverName")]
internal static class KeelRudderHoverNamePatch
{
    [HarmonyPostfix]
    private static void Postfix(ShipControlls __instance, ref string __result) => RudderText.Rename(__instance, ref __result);
}

/// <summary>
/// Replaces the rudder's localized hover name inside the game's hint with the formatted rudder_use
/// text for the ship.
/// </summary>
internal static class RudderText
{
    /// <summary>The hint contains the rudder's own name: that text becomes the ship's.</summary>
    public static void Rename(ShipControlls controls, ref string text)
    {
        try
        {
            if (controls == null || string.IsNullOrEmpty(text) || global::Localization.instance is null) return;
            var name = KeelCatalog.ShipName(controls.m_ship);
            if (name.Length == 0) return;
            // The rudder's own localized hover text is what gets replaced; when it is not in the
            // hint, the hint stays as the game built it.
            var rudder = global::Localization.instance.Localize(controls.m_hoverText);
            if (string.IsNullOrEmpty(rudder) || !text.Contains(rudder)) return;
            text = text.Replace(rudder, KeelText.Format("rudder_use", name));
        }
        catch (Exception ex) { KeelCatalog.Warn("rudder text", ex); }
    }
}
