using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalraRia.Keel.Tuning;

namespace ZalraRia.Keel.Conversion
{
    /// <summary>One non-fatal observation from an import.</summary>
    public sealed class ImportNote
    {
        internal ImportNote(ImportNoteKind kind, string source, string text)
        {
            Kind = kind;
            Source = source;
            Text = text;
        }

        public ImportNoteKind Kind { get; }
        public string Source { get; }
        public string Text { get; }

        public override string ToString() => $"{Kind} {Source}: {Text}";
    }

    /// <summary>One parsed setting awaiting its application.</summary>
    public sealed class ImportValue
    {
        internal ImportValue(string settingId, object value, string source)
        {
            SettingId = settingId;
            Value = value;
            Source = source;
        }

        /// <summary>A Keel setting id.</summary>
        public string SettingId { get; }

        /// <summary>The parsed value.</summary>
        public object Value { get; }

        public string Source { get; }
    }

    /// <summary>
    /// One parsed ship value, as a field and a number, resolved either as an absolute value or
    /// as a ratio of the native ship's base value.
    /// </summary>
    public sealed class ShipImportValue
    {
        internal ShipImportValue(string prefab, ShipField field, float value, string source,
            ShipImportUnit unit = ShipImportUnit.Absolute)
        {
            Prefab = prefab;
            Field = field;
            Value = value;
            Source = source;
            Unit = unit;
        }

        public string Prefab { get; }

        /// <summary>The Keel ship field.</summary>
        public ShipField Field { get; }

        /// <summary>
        /// An absolute value, or a ratio of the native base value.
        /// </summary>
        public float Value { get; }

        public string Source { get; }
        public ShipImportUnit Unit { get; }

        /// <summary>
        /// The value against the native base value. Absolute values pass through; a ratio
        /// needs a usable base value and a finite result.
        /// </summary>
        public float Resolve(float baseHullValue)
        {
            if (Unit == ShipImportUnit.Absolute)
            {
                return Value;
            }

            if (baseHullValue <= 0f || float.IsNaN(baseHullValue) || float.IsInfinity(baseHullValue))
            {
                throw new InvalidOperationException(
                    "Native base hull facts are not available; preview after vanilla prefabs load.");
            }

            float resolved = baseHullValue * Value
                * (Unit == ShipImportUnit.BaseHullSpeedRatio ? Value : 1f);
            if (float.IsNaN(resolved) || float.IsInfinity(resolved))
            {
                throw new InvalidOperationException("Source ship ratio exceeds native range.");
            }

            return resolved;
        }

        /// <summary>
        /// A toggle field reads as false/true; any other field as its number.
        /// </summary>
        public string Text => ShipFields.Get(Field).IsToggle
            ? (Value == 0f ? "false" : "true")
            : ImportPlan.Format(Value);
    }

    public sealed class ImportPlan
    {
        internal ImportPlan(
            ImportSource source,
            IReadOnlyList<ImportValue> values,
            IReadOnlyList<ShipImportValue> shipValues,
            IReadOnlyList<ImportNote> notes)
        {
            Source = source;
            Values = values;
            ShipValues = shipValues;
            Notes = notes;
        }

        public ImportSource Source { get; }
        public IReadOnlyList<ImportValue> Values { get; }
        public IReadOnlyList<ShipImportValue> ShipValues { get; }
        public IReadOnlyList<ImportNote> Notes { get; }

        public string Report()
            => string.Join("\n",
                new[] { "Source: " + Source }
                    .Concat(Values.Select(v =>
                        $"Set {v.SettingId} = {Format(v.Value)} (from {v.Source})"))
                    .Concat(ShipValues.Select(v =>
                        $"Set Ships.{ShipFields.Key(v.Prefab, v.Field)} = {v.Text}" +
                        (v.Unit == ShipImportUnit.Absolute
                            ? ""
                            : $" {v.Unit} (resolved against native hull during preview)") +
                        $" (from {v.Source})"))
                    .Concat(Notes.Select(n => n.ToString())));

        internal static string Format(object value) => value switch
        {
            float floatValue => floatValue.ToString("R", CultureInfo.InvariantCulture),
            bool boolValue => boolValue ? "true" : "false",
            _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "",
        };
    }

    /// <summary>One setting row of a source config.</summary>
    public readonly struct SourceEntry
    {
        public SourceEntry(string section, string key, string value)
        {
            Section = section;
            Key = key;
            Value = value;
        }

        public string Section { get; }
        public string Key { get; }
        public string Value { get; }
    }

    /// <summary>
    /// A source module's config file reader: `key = value` lines, `#` comments and bracketed
    /// `[Section]` headers.
    /// </summary>
    public static class SourceConfig
    {
        /// <summary>
        /// Ordered key/value pairs: whitespace trimmed, blank and comment lines skipped, the
        /// last `[Section]` header naming the section (entries before any header have none).
        /// </summary>
        public static IReadOnlyList<SourceEntry> Parse(string text)
        {
            var result = new List<SourceEntry>();
            string section = "";
            foreach (string raw in (text ?? "").Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }

                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                int equal = line.IndexOf('=');
                if (equal <= 0)
                {
                    continue;
                }

                string key = line.Substring(0, equal).Trim();
                if (key.Length > 0)
                {
                    result.Add(new SourceEntry(section, key, line.Substring(equal + 1).Trim()));
                }
            }

            return result;
        }
    }
}
