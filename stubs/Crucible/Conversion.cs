// Stand-in for Crucible's config conversions (ZalraRia.Cyribex.Crucible): a registry the host lists, previews and applies, a converter, and a validated .cfg target with backup.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>A product's offer to convert another mod's configuration: available now, preview, apply(preview, resolutions, backup).</summary>
    public sealed class ConversionRegistration
    {
        private readonly Func<bool> available;
        private readonly Func<object> preview;
        private readonly Func<object, IReadOnlyDictionary<string, string>, bool, string> apply;

        public ConversionRegistration(string id, string productId, string sourceGuid, string sourceName, Func<bool> available,
            Func<object> preview, Func<object, IReadOnlyDictionary<string, string>, bool, string> apply)
        {
            Id = id;
            ProductId = productId;
            SourceGuid = sourceGuid;
            SourceName = sourceName;
            this.available = available;
            this.preview = preview;
            this.apply = apply;
        }

        public string Id { get; }
        public string ProductId { get; }
        public string SourceGuid { get; }
        public string SourceName { get; }
        public bool Available => available();
        public object Preview() => preview();
        public string Apply(object document, IReadOnlyDictionary<string, string> resolutions, bool backup) => apply(document, resolutions, backup);
    }

    public static class CyribexConversion
    {
        private static readonly List<ConversionRegistration> registrations = new List<ConversionRegistration>();

        /// <summary>Every registered conversion, for the host to list.</summary>
        public static IReadOnlyList<ConversionRegistration> Registrations => registrations;

        internal static void Clear() => registrations.Clear();

        public static IDisposable Register(ConversionRegistration registration)
        {
            if (registrations.Any(r => r.Id == registration.Id)) throw new InvalidOperationException(registration.Id + " is already registered.");
            registrations.Add(registration);
            return new Release(() => registrations.Remove(registration));
        }

        /// <summary>A product's .cfg as a conversion target.</summary>
        public static IConversionTarget Target(ConfigFile file) => new ConfigTarget(file);
    }

    public interface IConversionTarget
    {
        int SchemaVersion { get; }
        void Backup();
        void WriteAtomic(IReadOnlyDictionary<string, object> values);
    }

    public interface IValidatedConversionTarget
    {
        void Validate(IReadOnlyDictionary<string, object> values);
    }

    /// <summary>Values are "Section.Key" ids of the file's entries; each is typed and checked before anything is written.</summary>
    internal sealed class ConfigTarget : IValidatedConversionTarget, IConversionTarget
    {
        private readonly ConfigFile file;

        internal ConfigTarget(ConfigFile file) => this.file = file;

        public int SchemaVersion => 1;

        private List<KeyValuePair<ConfigEntryBase, object>> Typed(IReadOnlyDictionary<string, object> values)
        {
            var typed = new List<KeyValuePair<ConfigEntryBase, object>>();
            foreach (KeyValuePair<string, object> pair in values)
            {
                ConfigDefinition key = file.Keys.FirstOrDefault(k => k.Section + "." + k.Key == pair.Key)
                    ?? throw new ArgumentException("Unknown target: " + pair.Key);
                ConfigEntryBase entry = file[key];
                object value = entry.SettingType.IsInstanceOfType(pair.Value) ? pair.Value
                    : TomlTypeConverter.ConvertToValue(Convert.ToString(pair.Value, CultureInfo.InvariantCulture), entry.SettingType);
                if (entry.Description.AcceptableValues != null && !entry.Description.AcceptableValues.IsValid(value))
                    throw new ArgumentException("Out of range: " + pair.Key);
                typed.Add(new KeyValuePair<ConfigEntryBase, object>(entry, value));
            }

            return typed;
        }

        public void Validate(IReadOnlyDictionary<string, object> values) => Typed(values);

        /// <summary>Copies the .cfg to "&lt;name&gt;.cfg.&lt;UTC time&gt;.bak" beside it.</summary>
        public void Backup()
        {
            if (!File.Exists(file.ConfigFilePath)) return;
            File.Copy(file.ConfigFilePath, file.ConfigFilePath + "." + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture) + ".bak", true);
        }

        /// <summary>All values or none: every one is typed and checked first, then set, then the file is saved once.</summary>
        public void WriteAtomic(IReadOnlyDictionary<string, object> values)
        {
            List<KeyValuePair<ConfigEntryBase, object>> typed = Typed(values);
            bool save = file.SaveOnConfigSet;
            file.SaveOnConfigSet = false;
            try
            {
                foreach (KeyValuePair<ConfigEntryBase, object> pair in typed)
                {
                    pair.Key.BoxedValue = pair.Value;
                }
            }
            finally
            {
                file.SaveOnConfigSet = save;
            }

            file.Save();
        }
    }

    /// <summary>One source value's way to a target id; a binding rule carries an input binding (shortcut).</summary>
    public sealed class ConversionRule
    {
        public ConversionRule(string id, string targetId, string valueType, string note, bool required, bool binding) { Id = id; TargetId = targetId; Required = required; Binding = binding; }

        public string Id { get; }
        public string TargetId { get; }
        public bool Required { get; }
        public bool Binding { get; }
    }

    public sealed class ConversionMapping
    {
        public ConversionMapping(int schemaVersion, string source, int sourceVersion, IReadOnlyList<ConversionRule> rules) { SchemaVersion = schemaVersion; Rules = rules; }

        public int SchemaVersion { get; }
        public IReadOnlyList<ConversionRule> Rules { get; }
    }

    public sealed class ConversionValue
    {
        internal ConversionValue(string ruleId, string targetId, object value) { RuleId = ruleId; TargetId = targetId; Value = value; }

        public string RuleId { get; }
        public string TargetId { get; }
        public object Value { get; }
    }

    /// <summary>Two or more bindings that would share one key.</summary>
    public sealed class BindingConflict
    {
        internal BindingConflict(string targetId, IReadOnlyList<string> others) { TargetId = targetId; Others = others; }

        public string TargetId { get; }
        public IReadOnlyList<string> Others { get; }
    }

    public sealed class ConversionPreview
    {
        internal ConversionPreview(IReadOnlyList<ConversionValue> values, IReadOnlyList<string> errors, IReadOnlyList<BindingConflict> conflicts) { Values = values; Errors = errors; BindingConflicts = conflicts; }

        public IReadOnlyList<ConversionValue> Values { get; }
        public IReadOnlyList<string> Errors { get; }
        public IReadOnlyList<BindingConflict> BindingConflicts { get; }
    }

    public sealed class ConversionResult
    {
        internal ConversionResult(int written) => Written = written;

        public int Written { get; }
    }

    public sealed class ConfigConverter
    {
        private readonly ConversionMapping mapping;

        public ConfigConverter(ConversionMapping mapping) => this.mapping = mapping;

        /// <summary>Source values (rule id, text) become target values; unknown rules and missing required values are errors.</summary>
        public ConversionPreview Preview(IEnumerable<KeyValuePair<string, string>> bindings)
        {
            var values = new List<ConversionValue>();
            var errors = new List<string>();
            foreach (KeyValuePair<string, string> binding in bindings)
            {
                ConversionRule rule = mapping.Rules.FirstOrDefault(r => r.Id == binding.Key);
                if (rule == null) errors.Add("Unknown rule: " + binding.Key);
                else if (rule.Required && string.IsNullOrEmpty(binding.Value)) errors.Add("Missing value: " + rule.TargetId);
                else values.Add(new ConversionValue(rule.Id, rule.TargetId, binding.Value));
            }

            var conflicts = new List<BindingConflict>();
            foreach (IGrouping<string, ConversionValue> same in values
                .Where(v => mapping.Rules.First(r => r.Id == v.RuleId).Binding && ((string)v.Value).Length > 0)
                .GroupBy(v => (string)v.Value).Where(g => g.Count() > 1))
            {
                foreach (ConversionValue value in same)
                {
                    conflicts.Add(new BindingConflict(value.TargetId, same.Where(o => o != value).Select(o => o.TargetId).ToList()));
                }
            }

            return new ConversionPreview(values, errors, conflicts);
        }

        /// <summary>choices: target id to a replacement value; bindings: target id to the binding a colliding target takes instead.</summary>
        public ConversionResult Apply(ConversionPreview preview, IConversionTarget target, IReadOnlyDictionary<string, string> choices,
            IReadOnlyDictionary<string, string> bindings)
        {
            if (preview.Errors.Count != 0) throw new InvalidOperationException("The preview has errors.");
            if (target.SchemaVersion != mapping.SchemaVersion) throw new InvalidOperationException("Target schema " + target.SchemaVersion + " is not " + mapping.SchemaVersion + ".");
            var values = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (ConversionValue value in preview.Values) values[value.TargetId] = value.Value;
            foreach (KeyValuePair<string, string> choice in choices)
            {
                if (!values.ContainsKey(choice.Key)) throw new ArgumentException("No such target: " + choice.Key);
                values[choice.Key] = choice.Value;
            }

            foreach (BindingConflict conflict in preview.BindingConflicts)
            {
                if (!bindings.TryGetValue(conflict.TargetId, out string replacement)
                    && conflict.Others.All(other => !bindings.ContainsKey(other)))
                    throw new InvalidOperationException("Unresolved binding collision: " + conflict.TargetId);
                if (replacement != null) values[conflict.TargetId] = replacement;
            }

            (target as IValidatedConversionTarget)?.Validate(values);
            target.Backup();
            target.WriteAtomic(values);
            return new ConversionResult(values.Count);
        }
    }
}
