using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Keel.Config
{
    /// <summary>
    /// Which ships a setting applies to: prefab names separated by commas, or <c>*</c> for
    /// every ship.
    /// </summary>
    public sealed class ShipList
    {
        readonly HashSet<string> names;

        ShipList(bool all, IReadOnlyList<string> ordered)
        {
            All = all;
            Names = ordered;
            names = new HashSet<string>(ordered, StringComparer.Ordinal);
        }

        /// <summary>Whether the list is <c>*</c>: every ship.</summary>
        public bool All { get; }

        /// <summary>
        /// The ships by name, duplicates removed, in the order the setting has them.
        /// </summary>
        public IReadOnlyList<string> Names { get; }

        /// <summary>Naming no ship at all: neither <c>*</c> nor any name.</summary>
        public bool IsEmpty { get { return !All && Names.Count == 0; } }

        public static ShipList Empty { get; } = new ShipList(false, Array.Empty<string>());

        public static ShipList Every { get; } = new ShipList(true, Array.Empty<string>());

        /// <summary>
        /// Reads the comma separated names.
        ///
        /// A single <c>*</c> anywhere in the list yields the same list as <c>*</c> alone.
        /// </summary>
        public static ShipList Parse(string? text)
        {
            var names = new List<string>();
            foreach (var raw in (text ?? "").Split(','))
            {
                var name = raw.Trim();
                if (name.Length == 0)
                {
                    continue;
                }

                if (name == "*")
                {
                    return Every;
                }

                if (!names.Contains(name, StringComparer.Ordinal))
                {
                    names.Add(name);
                }
            }

            return names.Count == 0 ? Empty : new ShipList(false, names);
        }

        /// <summary>Whether the list covers a ship, from its prefab name.</summary>
        public bool Matches(string? prefab)
        {
            return !string.IsNullOrEmpty(prefab) && (All || names.Contains(prefab!));
        }

        /// <summary><c>*</c> for every ship, otherwise the names joined by commas.</summary>
        public override string ToString() { return All ? "*" : string.Join(", ", Names); }

        /// <summary>One notation to edit, compare and reset: normalised, so a value never varies with the author's spacing.</summary>
        public static string Normalize(string? text) { return Parse(text).ToString(); }
    }
}
