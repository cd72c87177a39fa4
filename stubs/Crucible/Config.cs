// Stand-in for Crucible's config services (ZalraRia.Cyribex.Crucible): binding with metadata, amendments under the authority, blocked options and server values synchronised to clients.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;

namespace ZalraRia.Cyribex.Crucible
{
    public enum MischiefCategory
    {
        Damage,
        Survivability,
        Movement
    }

    /// <summary>What Crucible knows of a bound entry; Decision is the authority's answer right now.</summary>
    public sealed class ConfigEntryMetadata
    {
        internal ConfigEntryMetadata(string productId, ConfigScope scope, bool hidden, MischiefCategory? category, ConfigFile file) { ProductId = productId; Scope = scope; Hidden = hidden; Category = category; File = file; }

        public string ProductId { get; }
        public ConfigScope Scope { get; }
        public bool Hidden { get; }
        public MischiefCategory? Category { get; }
        internal ConfigFile File { get; }
        public AuthorityDecision Decision => CyribexAuthority.Decide(ProductId, Scope, true);
    }

    /// <summary>A condition an option needs, with its reason while unmet; carried in the description's tags.</summary>
    public sealed class ConfigDependency
    {
        public ConfigDependency(Func<bool> met, Func<string> reason) { Met = met; Reason = reason; }

        public Func<bool> Met { get; }
        public Func<string> Reason { get; }
    }

    public readonly struct AmendResult
    {
        public AmendResult(bool applied) => Applied = applied;

        public bool Applied { get; }
    }

    public static class CyribexConfig
    {
        private static readonly Dictionary<ConfigEntryBase, ConfigEntryMetadata> metadata = new Dictionary<ConfigEntryBase, ConfigEntryMetadata>();

        internal static void Clear() => metadata.Clear();

        private static string Id(ConfigEntryBase entry) => entry.Definition.Section + "." + entry.Definition.Key;

        // A product's .cfg is named after its GUID, so the file tells whose entry it is.
        private static ConfigEntry<T> Add<T>(ConfigFile file, string section, string key, T value, ConfigDescription description, ConfigScope scope, bool hidden, MischiefCategory? category)
        {
            ConfigEntry<T> entry = file.Bind(section, key, value, description);
            metadata[entry] = new ConfigEntryMetadata(Path.GetFileNameWithoutExtension(file.ConfigFilePath), scope, hidden, category, file);
            return entry;
        }

        public static ConfigEntry<T> Bind<T>(ConfigFile file, string section, string key, T value, ConfigDescription description, ConfigScope scope) =>
            Add(file, section, key, value, description, scope, false, null);

        public static ConfigEntry<T> Bind<T>(ConfigFile file, string section, string key, T value, string description, ConfigScope scope) =>
            Add(file, section, key, value, new ConfigDescription(description), scope, false, null);

        /// <summary>A cheat defaults to its safe value and is owned like a server value.</summary>
        public static ConfigEntry<T> BindCheat<T>(ConfigFile file, string section, string key, T safe, string description, MischiefCategory category, AcceptableValueBase acceptable) =>
            Add(file, section, key, safe, new ConfigDescription(description, acceptable), ConfigScope.Cheat, false, category);

        public static ConfigEntry<T> BindHidden<T>(ConfigFile file, string section, string key, T value, string description, ConfigScope scope, AcceptableValueBase acceptable = null) =>
            Add(file, section, key, value, new ConfigDescription(description, acceptable), scope, true, null);

        public static bool TryGetMetadata(ConfigEntryBase entry, out ConfigEntryMetadata value) => metadata.TryGetValue(entry, out value);

        public static bool CanEdit(ConfigScope scope) => CyribexAuthority.Decide(null, scope, false).Allowed;

        /// <summary>The value in force here: the entry's (synchronised from the server on a client), the safe one while blocked.</summary>
        public static T Effective<T>(ConfigEntry<T> entry, string product, ConfigScope scope, T safe) =>
            ConfigValues.Resolve(CyribexAuthority.Decide(product, scope, true), entry.Value, safe);

        /// <summary>Changes a value if this machine may; an admin client's change reaches the server's values too.</summary>
        public static AmendResult Amend<T>(ConfigEntry<T> entry, string product, ConfigScope scope, T value, bool requestSync)
        {
            AuthorityDecision decision = CyribexAuthority.Decide(product, scope, true);
            if (!decision.Allowed) return new AmendResult(false);
            entry.Value = value;
            if (decision.RequiresServerAmendment && requestSync) CrucibleHost.ServerValues(product)[Id(entry)] = entry.GetSerializedValue();
            return new AmendResult(true);
        }

        /// <summary>Runs a change of several entries only when every one of them may be changed here.</summary>
        public static AmendResult AmendBatch(string product, IReadOnlyList<ConfigEntryBase> entries, Action apply)
        {
            AuthorityDecision Decide(ConfigEntryBase entry) =>
                CyribexAuthority.Decide(product, metadata.TryGetValue(entry, out ConfigEntryMetadata meta) ? meta.Scope : ConfigScope.Local, true);
            if (entries.Any(e => !Decide(e).Allowed)) return new AmendResult(false);
            apply();
            foreach (ConfigEntryBase entry in entries.Where(e => Decide(e).RequiresServerAmendment))
            {
                CrucibleHost.ServerValues(product)[Id(entry)] = entry.GetSerializedValue();
            }

            return new AmendResult(true);
        }

        /// <summary>What the server holds for an entry: the value it set, else the default.</summary>
        internal static object ServerValue(string product, ConfigEntryBase entry) =>
            CrucibleHost.ServerValues(product).TryGetValue(Id(entry), out string text) ? TomlTypeConverter.ConvertToValue(text, entry.SettingType) : entry.DefaultValue;

        /// <summary>A client receives the server's values of a product's server and cheat entries: what the server set, else its default.</summary>
        internal static void Synchronize(string product)
        {
            foreach (var file in metadata.Where(p => p.Value.ProductId == product && p.Value.Scope != ConfigScope.Local).GroupBy(p => p.Value.File))
            {
                bool save = file.Key.SaveOnConfigSet;
                file.Key.SaveOnConfigSet = false;
                try
                {
                    foreach (ConfigEntryBase entry in file.Select(p => p.Key))
                    {
                        entry.BoxedValue = ServerValue(product, entry);
                    }
                }
                finally
                {
                    file.Key.SaveOnConfigSet = save;
                }
            }

            Jotunn.Managers.SynchronizationManager.Instance.Synchronized(product);
        }
    }

    /// <summary>Options a product shows but the authority may block; a tracked option takes effect only while not blocked.</summary>
    public static class CyribexBlockedOptions
    {
        private static readonly Dictionary<ConfigEntryBase, KeyValuePair<string, ConfigScope>> tracked = new Dictionary<ConfigEntryBase, KeyValuePair<string, ConfigScope>>();

        private static readonly HashSet<ConfigFile> files = new HashSet<ConfigFile>();

        internal static void Clear()
        {
            tracked.Clear();
            foreach (ConfigFile file in files) file.SettingChanged -= Refresh;
            files.Clear();
        }

        public static void Track(string product, ConfigEntryBase entry, ConfigScope scope, bool receiveRefresh)
        {
            tracked[entry] = new KeyValuePair<string, ConfigScope>(product, scope);
            if (files.Add(entry.ConfigFile)) entry.ConfigFile.SettingChanged += Refresh;
        }

        /// <summary>A client that may not change a tracked server or cheat entry gets the server's value back in place of its own edit.</summary>
        private static void Refresh(object sender, SettingChangedEventArgs e)
        {
            if (tracked.TryGetValue(e.ChangedSetting, out KeyValuePair<string, ConfigScope> owner) && CyribexConfig.TryGetMetadata(e.ChangedSetting, out ConfigEntryMetadata meta)
                && CyribexAuthority.Decide(owner.Key, meta.Scope, true) is { Allowed: false, Source: ConfigValueSource.Server })
            {
                e.ChangedSetting.BoxedValue = CyribexConfig.ServerValue(owner.Key, e.ChangedSetting);
            }
        }

        public static void Untrack(ConfigEntryBase entry) => tracked.Remove(entry);

        /// <summary>Whether a tracked option (by "Section.Key") may take effect now.</summary>
        public static bool TryUse(string product, string id, ConfigScope scope, string label, bool receiveRefresh) =>
            tracked.Any(p => p.Value.Key == product && p.Value.Value == scope && p.Key.Definition.Section + "." + p.Key.Definition.Key == id)
            && CyribexAuthority.Decide(product, scope, true).Source != ConfigValueSource.Blocked;
    }
}
