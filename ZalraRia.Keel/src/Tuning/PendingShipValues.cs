using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Keel.Tuning
{
    // Ship edits travel in one line: "Prefab.Field=value" pairs joined by ";".
    // A value must therefore not contain ";".
    public static class PendingShipValues
    {
        public static string Encode(IEnumerable<(string prefab, ShipField field, string value)> values)
        {
            if (values == null) throw new ArgumentNullException(nameof(values));
            return string.Join(";", values.Select(v => ShipFields.Key(v.prefab, v.field) + "=" + (v.value ?? "").Trim()));
        }

        // Well-formed pairs, unknown prefabs included; returns how many were stashed.
        public static int Load(string text, ShipRegistry registry)
        {
            if (registry == null) throw new ArgumentNullException(nameof(registry));
            var added = 0;
            foreach (var pair in (text ?? "").Split(';'))
            {
                var assign = pair.IndexOf('=');
                if (assign <= 0) continue;
                var key = pair.Substring(0, assign).Trim();
                var dot = key.LastIndexOf('.');
                if (dot <= 0) continue;
                var prefab = key.Substring(0, dot);
                var name = key.Substring(dot + 1);
                // Only the field's exact name counts; numbers and other spellings are skipped.
                if (!Enum.TryParse(name, false, out ShipField field) || field.ToString() != name) continue;
                registry.AddPending(prefab, field, pair.Substring(assign + 1).Trim());
                added++;
            }
            return added;
        }
    }
}
