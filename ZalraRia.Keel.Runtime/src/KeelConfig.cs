/*
 * Binds every Keel setting to a BepInEx config file and answers reads of their effective values.
 * The private constructor binds each setting in KeelSettings.All with auto-save suspended, then
 * saves once. Bind then registers the visible non-local entries with CyribexBlockedOptions and
 * creates the player lock tracker, so callers must go through Bind rather than the constructor.
 * Get routes by scope: server-authoritative values go through KeelAuthority, cheats through
 * KeelCheats and local values through player locks, while keyboard shortcuts take the separate
 * Shortcut path. Shutdown disposes the locks, untracks every entry and empties the map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ZalraRia.Keel.Config;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Keel.Runtime;

public sealed class KeelConfig
{
    /// <summary>
    /// Product identifier passed to CyribexBlockedOptions both when tracking entries and when
    /// checking whether a cheat may be used.
    /// </summary>
    private const string Product = "com.cyribex.keel";
    /// <summary>
    /// Any scope value outside the three known ones throws rather than falling back to a default
    /// scope.
    /// </summary>
    public static ConfigScope Map(SettingScope scope) => scope switch
    {
        SettingScope.Local => ConfigScope.Local,
        SettingScope.ServerAuthoritative => ConfigScope.ServerAuthoritative,
        SettingScope.Cheat => ConfigScope.Cheat,
        _ => throw new ArgumentException("Unknown scope.", nameof(scope)),
    };

    /// <summary>
    /// Each cheat maps to one mischief category used when binding it. A setting that is not one of
    /// the four listed cheats throws, and the null-conditional lets a null argument still reach the
    /// ArgumentException.
    /// </summary>
    public static MischiefCategory CategoryOf(KeelSetting cheat)
    {
        if (cheat == KeelSettings.Cheats.AshlandsImmuneShips) return MischiefCategory.Survivability;
        if (cheat == KeelSettings.Cheats.InvulnerableShips) return MischiefCategory.Damage;
        if (cheat == KeelSettings.Cheats.Tailwind || cheat == KeelSettings.Cheats.FastSailing) return MischiefCategory.Movement;
        throw new ArgumentException(cheat?.Id + " is not a Keel cheat.", nameof(cheat));
    }

    /// <summary>
    /// Settings whose string default is bound as a KeyboardShortcut instead of a string; Get,
    /// Shortcut and BindSetting all consult this set to keep the two paths apart.
    /// </summary>
    private static readonly HashSet<KeelSetting> Shortcuts = new HashSet<KeelSetting>(KeelSettings.KeyboardShortcuts);
    /// <summary>
    /// One config entry per setting, filled by BindSetting; Add throws if KeelSettings.All yields
    /// the same setting twice.
    /// </summary>
    private readonly Dictionary<KeelSetting, ConfigEntryBase> entries = new Dictionary<KeelSetting, ConfigEntryBase>();

    private KeelConfig(ConfigFile file)
    {
        File = file;
        // Auto-save is turned off so binding each setting doesn't rewrite the file once per entry.
        // The finally restores the caller's flag even when a bind throws, and the single Save
        // afterwards writes everything.
        var previous = file.SaveOnConfigSet;
        file.SaveOnConfigSet = false;

        try
        {
            foreach (var setting in KeelSettings.All) BindSetting(setting);
        }
        finally
        {
            file.SaveOnConfigSet = previous;
        }

        file.Save();
    }

    public ConfigFile File { get; }

    /// <summary>
    /// Null until Bind finishes and again after Shutdown, which is why readers use null-conditional
    /// access.
    /// </summary>
    public PlayerSettingsLocks PlayerLocks { get; private set; }

    public void Tick() => PlayerLocks?.Tick();

    public static KeelConfig Bind(ConfigFile file, CyribexLog log)
    {
        if (file == null) throw new ArgumentNullException(nameof(file));
        if (log == null) throw new ArgumentNullException(nameof(log));

        var config = new KeelConfig(file);
        // Local and hidden entries are not tracked, so blocking applies only to visible
        // server-authoritative and cheat settings.
        foreach (var pair in config.entries.Where(p => p.Key.Scope != SettingScope.Local && !p.Key.Hidden))
            CyribexBlockedOptions.Track(Product, pair.Value, Map(pair.Key.Scope), receiveRefresh: true);

        // While this is null, Get on a local setting falls back to the stored value.
        config.PlayerLocks = new PlayerSettingsLocks(file, log);
        // Count reads the static setting list, not the bound entries, so these totals exclude
        // hidden settings.
        log.Verbose($"Configuration bound: {Count(SettingScope.Local)} Local, "
            + $"{Count(SettingScope.ServerAuthoritative)} ServerAuthoritative, {Count(SettingScope.Cheat)} Cheat.");
        return config;
    }

    public ConfigEntryBase Entry(KeelSetting setting)
    {
        // A null setting throws ArgumentNullException; a setting not bound here, including every
        // setting after Shutdown clears the map, throws ArgumentException.
        if (!entries.TryGetValue(setting ?? throw new ArgumentNullException(nameof(setting)), out var value)) throw new ArgumentException("Not a Keel setting.", nameof(setting));
        return value;
    }

    public T Get<T>(KeelSetting<T> setting)
    {
        // Shortcut settings are typed as string but bound as KeyboardShortcut, so the cast below
        // would fail; they are rejected up front.
        if (Shortcuts.Contains(setting)) throw new ArgumentException(setting.Id + " is a keyboard shortcut; use Shortcut.", nameof(setting));
        var entry = (ConfigEntry<T>)Entry(setting);
        switch (setting.Scope)
        {
            case SettingScope.ServerAuthoritative:
                // KeelAuthority picks the effective value from the entry, the server-authoritative
                // scope and the setting's default, and the result is then normalized.
                return setting.Normalize(KeelAuthority.Effective(entry, ConfigScope.ServerAuthoritative, setting.Default));
            case SettingScope.Cheat:
                // Passes whether cheats are currently blocked along with the local value; unlike
                // the other branches, no Normalize is applied here.
                return KeelCheats.Effective(setting, CheatLocked(), entry.Value);
            default:
                // A player lock can override the user's value; the result is normalized either
                // way.
                return setting.Normalize(PlayerLocks != null ? PlayerLocks.Effective(entry, entry.Value) : entry.Value);
        }
    }

    // Keyboard entries bind as KeyboardShortcut.
    public KeyboardShortcut Shortcut(KeelSetting<string> setting)
    {
        if (!Shortcuts.Contains(setting)) throw new ArgumentException(setting.Id + " is not a keyboard shortcut.", nameof(setting));
        var shortcut = ShortcutEntry(setting);
        // Falls back to the entry's own value when no lock tracker exists.
        return PlayerLocks?.Effective(shortcut, shortcut.Value) ?? shortcut.Value;
    }

    public ConfigEntry<KeyboardShortcut> ShortcutEntry(KeelSetting<string> setting)
    {
        if (!Shortcuts.Contains(setting)) throw new ArgumentException(setting.Id + " is not a keyboard shortcut.", nameof(setting));
        return (ConfigEntry<KeyboardShortcut>)Entry(setting);
    }

    /// <summary>
    /// False when no lock tracker exists; a non-shortcut setting throws through ShortcutEntry.
    /// </summary>
    public bool ShortcutLocked(KeelSetting<string> setting) => PlayerLocks?.Holds(ShortcutEntry(setting)) ?? false;

    /// <summary>
    /// Combines the toggle's stored value, the cheat lock state and the normalized ship list into
    /// the list currently in effect.
    /// </summary>
    public ShipList AshlandsImmune => KeelCheats.ShipsInEffect(KeelSettings.Cheats.AshlandsImmuneShips,
        CheatLocked(), Raw(KeelSettings.Cheats.AshlandsImmuneShips), KeelSettings.Cheats.AshlandsImmuneList,
        Get(KeelSettings.Cheats.AshlandsImmuneList));

    public ShipList Invulnerable => KeelCheats.ShipsInEffect(KeelSettings.Cheats.InvulnerableShips,
        CheatLocked(), Raw(KeelSettings.Cheats.InvulnerableShips), KeelSettings.Cheats.InvulnerableList,
        Get(KeelSettings.Cheats.InvulnerableList));

    /// <summary>
    /// Throws for null or non-cheat settings; otherwise asks CyribexBlockedOptions whether this
    /// cheat id may be used under the Keel product.
    /// </summary>
    public bool TryUseCheat(KeelSetting cheat, string label = null)
    {
        if (cheat == null || cheat.Scope != SettingScope.Cheat) throw new ArgumentException("Expected a Keel cheat.", nameof(cheat));
        return CyribexBlockedOptions.TryUse(Product, cheat.Id, ConfigScope.Cheat, label, receiveRefresh: true);
    }

    public void Shutdown()
    {
        // Locks are disposed before entries are untracked, and after this Entry throws for every
        // setting.
        PlayerLocks?.Dispose(); PlayerLocks = null;
        foreach (var entry in entries.Values) CyribexBlockedOptions.Untrack(entry);
        entries.Clear();
    }

    /// <summary>
    /// Reads the stored toggle directly, bypassing KeelCheats, so ShipsInEffect receives the user's
    /// value and applies the lock itself.
    /// </summary>
    private bool Raw(KeelSetting<bool> cheat) => ((ConfigEntry<bool>)Entry(cheat)).Value;

    /// <summary>
    /// Cheats count as locked when the authority's decision for the cheat scope comes from the
    /// Blocked source.
    /// </summary>
    private static bool CheatLocked() => KeelAuthority.Decide(ConfigScope.Cheat).Source == ConfigValueSource.Blocked;

    private void BindSetting(KeelSetting setting)
    {
        ConfigEntryBase entry;
        if (Shortcuts.Contains(setting))
        {
            // Empty default text yields KeyboardShortcut.Empty instead of being deserialized.
            var text = (string)setting.DefaultValue;
            entry = CyribexConfig.Bind(File, setting.Section, setting.Key,
                text.Length == 0 ? KeyboardShortcut.Empty : KeyboardShortcut.Deserialize(text),
                setting.Description, Map(setting.Scope));
        }
        else switch (setting)
            {
                case KeelSetting<bool> typed: entry = Bind(typed, null); break;
                // Int and float settings get a BepInEx range from their Minimum and Maximum; bool,
                // string and SpeedUnit bind without one.
                case KeelSetting<int> typed: entry = Bind(typed, new AcceptableValueRange<int>((int)typed.Minimum, (int)typed.Maximum)); break;
                case KeelSetting<float> typed: entry = Bind(typed, new AcceptableValueRange<float>((float)typed.Minimum, (float)typed.Maximum)); break;
                case KeelSetting<string> typed: entry = Bind(typed, null); break;
                case KeelSetting<SpeedUnit> typed: entry = Bind(typed, null); break;
                // Any other value type throws, aborting the constructor's binding loop; the
                // finally there still restores auto-save.
                default: throw new NotSupportedException(setting.Id + ": unsupported value type " + setting.ValueType.Name + ".");
            }
        entries.Add(setting, entry);
    }

    private ConfigDescription Describe(KeelSetting setting, AcceptableValueBase acceptable)
    {
        ConfigDependency dependency = null;

        // These five sailing settings depend on Sailing.Enabled. The lambdas read it lazily
        // through Get, so they reflect its effective value at the time they are evaluated.
        if (setting == KeelSettings.Sailing.ShipHealthAt100
            || setting == KeelSettings.Sailing.ShipSpeedAt100
            || setting == KeelSettings.Sailing.ExplorationRadiusAt100
            || setting == KeelSettings.Sailing.HelmExperiencePerKilometre
            || setting == KeelSettings.Sailing.CrewExperienceShare)
            dependency = new ConfigDependency(
                () => Get(KeelSettings.Sailing.Enabled),
                () => "Requires " + KeelSettings.Sailing.Enabled.Section + ": " + KeelSettings.Sailing.Enabled.Key + ".");

        // Descriptions without a dependency get an empty tags array.
        return new ConfigDescription(setting.Description, acceptable, dependency == null ? Array.Empty<object>() : new object[] { dependency });
    }

    private ConfigEntry<T> Bind<T>(KeelSetting<T> setting, AcceptableValueBase acceptable)
    {
        // Cheats bind with the setting's Safe value and category instead of Default. Hidden
        // settings skip Describe, so only visible non-cheat settings can carry a dependency.
        if (setting.Scope == SettingScope.Cheat)
            return CyribexConfig.BindCheat(File, setting.Section, setting.Key, setting.Safe,
                setting.Description, CategoryOf(setting), acceptable);
        if (setting.Hidden)
            return CyribexConfig.BindHidden(File, setting.Section, setting.Key, setting.Default,
                setting.Description, Map(setting.Scope), acceptable);
        return CyribexConfig.Bind(File, setting.Section, setting.Key, setting.Default, Describe(setting, acceptable), Map(setting.Scope));
    }

    private static int Count(SettingScope scope) => KeelSettings.All.Count(s => s.Scope == scope && !s.Hidden);
}
