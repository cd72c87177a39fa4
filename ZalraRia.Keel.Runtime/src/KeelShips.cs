/*
 * The Tuning module. Every ship prefab of the scene, the game's and the catalog's, has its vanilla
 * values read once into the registry and gets a "Ships" entry per tunable field. Whenever a setting
 * changes, the file reloads, the server syncs or the session changes, each ship's entries times the
 * Multipliers and the two cheat lists are written to the prefab and to every live ship of it. While
 * the module is off (Keel inactive in this session) the vanilla values are written back instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Keel.Config;
using ZalraRia.Keel.Integration;
using ZalraRia.Keel.Tuning;
using UnityEngine;

namespace ZalraRia.Keel.Runtime;

/// <summary>Per-ship tuning: forces, drag, damage, health and build cost.</summary>
internal static class KeelShips
{
    /// <summary>
    /// The product id under which every ship entry is tracked with the blocked-options service.
    /// </summary>
    const string Product = "com.cyribex.keel";

    /// <summary>
    /// One discovered ship prefab: Source is the prefab object itself, Entries holds one bound
    /// setting per tunable field, and Effective holds the values last computed by Apply, which
    /// Write, RefreshHealth and the damage patch read.
    /// </summary>
    sealed class Tuned
    {
        public string Prefab;
        public GameObject Source;
        public ShipDefaults Defaults;
        public readonly Dictionary<ShipField, ConfigEntryBase> Entries = new();
        public EffectiveShip Effective;
    }

    static ShipRegistry registry = new();
    /// <summary>
    /// Keyed by prefab name with ordinal comparison; a prefab is discovered at most once while it
    /// stays here.
    /// </summary>
    static readonly Dictionary<string, Tuned> ships = new(StringComparer.Ordinal);
    /// <summary>
    /// Catalog amounts reported through SetBuildCosts, kept even for prefabs not yet discovered so
    /// that Add can use them later.
    /// </summary>
    static readonly Dictionary<string, int[]> buildCosts = new(StringComparer.Ordinal);
    static CyribexLog log;
    static KeelImport import;
    static ConfigFile file;
    static ZNetScene scene;
    /// <summary>
    /// -1 never equals a real prefab count, so the first Discover after start or Shutdown always
    /// scans.
    /// </summary>
    static int sceneCount = -1;
    /// <summary>
    /// Set by the config events, Add and SetBuildCosts; Tick clears it and re-applies every ship in
    /// one pass.
    /// </summary>
    static bool dirty;
    /// <summary>
    /// Null until the first Tick, so that Tick always counts as a change; TryEffective also treats
    /// anything but true as module off.
    /// </summary>
    static bool? lastActive;
    static long lastGeneration = -1;

    /// <summary>
    /// The logger and importer are stored in every case, but events are subscribed only when the
    /// module has not stepped aside and settings exist; otherwise file stays null and Tick does
    /// nothing.
    /// </summary>
    public static void Initialize(CyribexLog logger, KeelImport importer)
    {
        log = logger;
        import = importer;
        if (KeelModules.StepAside.SteppedAside(KeelModule.Tuning) || Plugin.Settings is null) return;
        file = Plugin.Settings.File;
        file.SettingChanged += OnChanged;
        file.ConfigReloaded += OnReloaded;
        SynchronizationManager.OnConfigurationSynchronized += OnSynchronized;
    }

    public static void Tick()
    {
        if (file is null) return;
        // Discovery runs before the activity check, so newly found prefabs are tuned in this same
        // Tick.
        Discover();
        var active = KeelModules.Active(KeelModule.Tuning);
        var generation = ZalraRia.Cyribex.Crucible.Plugin.Session.Generation;
        // A flip of module activity or a new session generation forces a full re-apply, even with
        // no setting change.
        if (active != lastActive || generation != lastGeneration)
        {
            lastActive = active;
            lastGeneration = generation;
            dirty = true;
        }
        if (!dirty) return;
        dirty = false;
        // Each ship runs under its own Guard, so one prefab that throws does not stop the others
        // from being tuned.
        foreach (var ship in ships.Values) Guard("tune " + ship.Prefab, () => Apply(ship, active));
    }

    public static void Shutdown()
    {
        if (file is not null)
        {
            file.SettingChanged -= OnChanged;
            file.ConfigReloaded -= OnReloaded;
            SynchronizationManager.OnConfigurationSynchronized -= OnSynchronized;
        }
        // The prefabs and live ships get their vanilla values back.
        foreach (var ship in ships.Values)
        {
            // Apply with false writes the vanilla values to the prefab and to its live ships
            // before the entries are untracked.
            Guard("restore " + ship.Prefab, () => Apply(ship, false));
            foreach (var entry in ship.Entries.Values) CyribexBlockedOptions.Untrack(entry);
        }
        ships.Clear();
        buildCosts.Clear();
        // A fresh registry, together with the reset counters below, lets a later Initialize and
        // Tick rediscover every prefab from scratch.
        registry = new();
        file = null;
        scene = null;
        sceneCount = -1;
        // With lastActive null, TryEffective fails, so the damage patch leaves hits untouched
        // after shutdown.
        lastActive = null;
        lastGeneration = -1;
        import = null;
    }

    public static void Warn(string what, Exception error) =>
        log?.Warning($"Keel {what}: {error.GetType().Name}: {error.Message}");

    /// <summary>The catalog's recipe amounts for a ship, the originals Build Cost scales.</summary>
    public static void SetBuildCosts(string prefab, int[] amounts)
    {
        // Stored even for an unknown prefab; for a known one the defaults take this array and a
        // re-apply is scheduled.
        buildCosts[prefab] = amounts;
        if (ships.TryGetValue(prefab, out var ship))
        {
            ship.Defaults.BuildCosts = amounts;
            dirty = true;
        }
    }

    /// <summary>A live hull's health: the tuned health times its builder's factor.</summary>
    public static void RefreshHealth(WearNTear wearNTear)
    {
        // Returns for a missing component and for prefabs that were never discovered.
        if (wearNTear == null || !ships.TryGetValue(Utils.GetPrefabName(wearNTear.gameObject), out var ship)) return;
        wearNTear.m_health = ship.Effective.Health * SailingPerks.ShipwrightFactor(wearNTear);
    }

    static void Discover()
    {
        var now = ZNetScene.instance;
        // Rescans only when the scene object changes or its prefab count changes; the same scene
        // with the same count is skipped.
        if (now == null || (now == scene && now.m_prefabs.Count == sceneCount)) return;
        scene = now;
        sceneCount = now.m_prefabs.Count;
        // ToList iterates over a copy of the prefab list.
        foreach (var prefab in now.m_prefabs.ToList())
        {
            if (prefab == null || ships.ContainsKey(prefab.name)) continue;
            var vessel = prefab.GetComponent<Ship>();
            var wear = prefab.GetComponent<WearNTear>();
            var piece = prefab.GetComponent<Piece>();
            // A prefab counts as a ship only when it has Ship, WearNTear and Piece components.
            if (vessel == null || wear == null || piece == null) continue;
            Guard("discover " + prefab.name, () => Add(prefab, vessel, wear, piece));
        }
    }

    static void Add(GameObject prefab, Ship vessel, WearNTear wear, Piece piece)
    {
        // These vanilla values are read once; Apply with false writes them back later.
        var defaults = new ShipDefaults
        {
            Health = wear.m_health,
            SailForce = vessel.m_sailForceFactor,
            SailForceOffset = vessel.m_sailForceOffset,
            PaddleForce = vessel.m_backwardForce,
            RudderSpeed = vessel.m_rudderSpeed,
            TurnForceSailing = vessel.m_stearVelForceFactor,
            TurnForcePaddling = vessel.m_stearForce,
            ForwardDrag = vessel.m_dampingForward,
            SidewaysDrag = vessel.m_dampingSideway,
            AngularDamping = vessel.m_angularDamping,
            WaterImpactDamage = vessel.m_waterImpactDamage,
            UpsideDownDamage = vessel.m_upsideDownDmg,
            WeatherWear = wear.m_noRoofWear,
            AshlandsReady = vessel.m_ashlandsReady,
            BuildCosts = buildCosts.TryGetValue(prefab.name, out var reported) ? reported
                : piece.m_resources?.Select(r => r.m_amount).ToArray(),
        };
        registry.Register(prefab.name, defaults);
        var ship = new Tuned { Prefab = prefab.name, Source = prefab, Defaults = defaults };
        foreach (var spec in ShipFields.For(defaults))
        {
            var key = ShipFields.Key(prefab.name, spec.Field);
            // Toggle fields are bound as bool, true when their default exceeds 0.5. Other fields
            // are bound as float, limited to the spec's minimum and maximum for these defaults.
            ConfigEntryBase entry = spec.IsToggle
                ? CyribexConfig.Bind(file, ShipFields.Section, key, spec.DefaultFor(defaults) > 0.5f,
                    new ConfigDescription(spec.Description), ConfigScope.ServerAuthoritative)
                : CyribexConfig.Bind(file, ShipFields.Section, key, spec.DefaultFor(defaults),
                    new ConfigDescription(spec.Description, new AcceptableValueRange<float>(spec.MinimumFor(defaults), spec.MaximumFor(defaults))),
                    ConfigScope.ServerAuthoritative);
            CyribexBlockedOptions.Track(Product, entry, ConfigScope.ServerAuthoritative, receiveRefresh: true);
            ship.Entries[spec.Field] = entry;
        }
        // The ship is listed before pending import values are applied, and a failing import is
        // only logged, so the ship stays registered.
        ships[prefab.name] = ship;
        dirty = true;
        Guard("pending values for " + prefab.name, () => import?.ApplyPending(prefab.name, ship.Entries));
    }

    /// <summary>
    /// Starts from the defaults and overrides each field that has an entry. Float values pass
    /// through Normalize against the defaults, and any entry kind the switch does not name keeps
    /// its default.
    /// </summary>
    static ShipSettings Read(Tuned ship)
    {
        var settings = ShipSettings.FromDefaults(ship.Defaults);
        foreach (var pair in ship.Entries)
        {
            var spec = ShipFields.Get(pair.Key);
            // Every bool entry is written to WeatherWear.
            if (pair.Value is ConfigEntry<bool> toggle)
            {
                settings.WeatherWear = KeelAuthority.Effective(toggle, ConfigScope.ServerAuthoritative, spec.DefaultFor(ship.Defaults) > 0.5f);
                continue;
            }
            var entry = (ConfigEntry<float>)pair.Value;
            var value = spec.Normalize(ship.Defaults, KeelAuthority.Effective(entry, ConfigScope.ServerAuthoritative, spec.DefaultFor(ship.Defaults)));
            switch (pair.Key)
            {
                case ShipField.Health: settings.Health = value; break;
                case ShipField.SailForce: settings.SailForce = value; break;
                case ShipField.SailForceOffset: settings.SailForceOffset = value; break;
                case ShipField.PaddleForce: settings.PaddleForce = value; break;
                case ShipField.RudderSpeed: settings.RudderSpeed = value; break;
                case ShipField.TurnForceSailing: settings.TurnForceSailing = value; break;
                case ShipField.TurnForcePaddling: settings.TurnForcePaddling = value; break;
                case ShipField.ForwardDrag: settings.ForwardDrag = value; break;
                case ShipField.SidewaysDrag: settings.SidewaysDrag = value; break;
                case ShipField.AngularDamping: settings.AngularDamping = value; break;
                case ShipField.WaterImpactDamage: settings.WaterImpactDamage = value; break;
                case ShipField.UpsideDownDamage: settings.UpsideDownDamage = value; break;
                case ShipField.DamageTaken: settings.DamageTaken = value; break;
                case ShipField.BuildCost: settings.BuildCost = value; break;
            }
        }
        return settings;
    }

    static void Apply(Tuned ship, bool active)
    {
        var config = Plugin.Settings;
        // Missing settings fall back to the vanilla branch, as an inactive module does.
        if (active && config is not null)
        {
            var multipliers = GlobalMultipliers.From(config.Get(KeelSettings.Multipliers.Health),
                config.Get(KeelSettings.Multipliers.SailForce), config.Get(KeelSettings.Multipliers.PaddleForce),
                config.Get(KeelSettings.Multipliers.Turning), config.Get(KeelSettings.Multipliers.DamageTaken),
                config.Get(KeelSettings.Multipliers.BuildCost));
            // The Invulnerable and AshlandsImmune lists are matched against the prefab name and
            // passed in as the two flags.
            ship.Effective = ShipTuning.Compute(Read(ship), multipliers,
                config.Invulnerable.Matches(ship.Prefab), config.AshlandsImmune.Matches(ship.Prefab));
        }
        else
        {
            ship.Effective = ShipTuning.Compute(ShipSettings.Vanilla(ship.Defaults), GlobalMultipliers.Vanilla, false, false);
        }
        Write(ship, ship.Source, ship.Effective);
        var piece = ship.Source.GetComponent<Piece>();
        // Amounts are copied by index up to the shorter of the two arrays; extra recipe entries
        // keep their current amounts.
        var amounts = ShipTuning.BuildAmounts(ship.Defaults.BuildCosts, ship.Effective.BuildCost);
        if (piece != null && piece.m_resources != null && amounts != null)
            for (var i = 0; i < piece.m_resources.Length && i < amounts.Length; i++)
                piece.m_resources[i].m_amount = amounts[i];
        // The live != null test also drops destroyed Unity objects still listed in Ship.Instances.
        foreach (var instance in Ship.Instances)
            if (instance is Ship live && live != null && Utils.GetPrefabName(live.gameObject) == ship.Prefab)
                Write(ship, live.gameObject, ship.Effective);
    }

    static void Write(Tuned ship, GameObject target, EffectiveShip effective)
    {
        var vessel = target.GetComponent<Ship>();
        var wear = target.GetComponent<WearNTear>();
        vessel.m_sailForceFactor = effective.SailForce;
        vessel.m_sailForceOffset = effective.SailForceOffset;
        vessel.m_backwardForce = effective.PaddleForce;
        vessel.m_rudderSpeed = effective.RudderSpeed;
        vessel.m_stearVelForceFactor = effective.TurnForceSailing;
        vessel.m_stearForce = effective.TurnForcePaddling;
        vessel.m_dampingForward = effective.ForwardDrag;
        vessel.m_dampingSideway = effective.SidewaysDrag;
        vessel.m_angularDamping = effective.AngularDamping;
        vessel.m_waterImpactDamage = effective.WaterImpactDamage;
        vessel.m_upsideDownDmg = effective.UpsideDownDamage;
        vessel.m_ashlandsReady = effective.AshlandsReady;
        wear.m_noRoofWear = effective.WeatherWear;
        // The prefab gets the plain tuned health, while a live ship gets it scaled by its
        // builder's factor. With health 1000 and a factor of 1.2, the prefab keeps 1000 and the
        // live hull gets 1200.
        wear.m_health = ReferenceEquals(target, ship.Source) ? effective.Health : effective.Health * SailingPerks.ShipwrightFactor(wear);
    }

    /// <summary>The effective values of a live ship's prefab, when the module tunes it.</summary>
    static bool TryEffective(GameObject target, out EffectiveShip effective)
    {
        effective = default;
        // Only ships of a known prefab, while the last Tick saw the module active, report
        // effective values.
        if (lastActive != true || target == null || !ships.TryGetValue(Utils.GetPrefabName(target), out var ship)) return false;
        effective = ship.Effective;
        return true;
    }

    /// <summary>
    /// The event handlers only mark work; Tick does it on the next frame.
    /// </summary>
    static void OnChanged(object sender, SettingChangedEventArgs e) => dirty = true;
    static void OnReloaded(object sender, EventArgs e) => dirty = true;
    static void OnSynchronized(object sender, ConfigurationSynchronizationEventArgs e) => dirty = true;

    static void Guard(string what, Action action)
    {
        try { action(); }
        catch (Exception error) { Warn(what, error); }
    }

    /// <summary>Scales each hit a tuned ship takes by its Damage Taken, and drops it when the ship takes none.</summary>
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_Damage))]
    static class Damage
    {
        [HarmonyPrefix]
        static bool Prefix(WearNTear __instance, HitData hit)
        {
            // Returning true lets the original RPC_Damage run; hits without data, hulls without a
            // Ship component and untuned ships pass through unchanged.
            if (hit == null || __instance.GetComponent<Ship>() == null || !TryEffective(__instance.gameObject, out var effective))
                return true;
            // Returning false skips the original method, so the hit is dropped entirely.
            if (effective.TakesNoDamage)
                return false;
            hit.ApplyModifier(effective.DamageTaken);
            return true;
        }
    }

    /// <summary>A ship that loads gets its builder's health factor on the tuned health.</summary>
    [HarmonyPatch(typeof(Ship), nameof(Ship.Awake))]
    static class Loaded
    {
        [HarmonyPostfix]
        static void Postfix(Ship __instance)
        {
            // The exception is caught and logged, so a failure here never escapes Ship.Awake.
            try { RefreshHealth(__instance.GetComponent<WearNTear>()); }
            catch (Exception error) { Warn("ship health", error); }
        }
    }
}
