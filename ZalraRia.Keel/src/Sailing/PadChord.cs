using System;
using System.Collections.Generic;

namespace ZalraRia.Keel.Sailing
{
    // A key is one input name, and a '+' holds several at once ("LeftShift+H").
    public static class PadChord
    {
        // Empty segments and repeats drop, so " +X" reads as X.
        public static IReadOnlyList<string> Names(string text)
        {
            var names = new List<string>();
            foreach (var part in (text ?? "").Split('+'))
            {
                var name = part.Trim();
                if (name.Length > 0 && !names.Contains(name)) names.Add(name);
            }
            return names;
        }

        // Parsed names by text, up to 64 entries; the table is cleared whole when it fills.
        static readonly Dictionary<string, IReadOnlyList<string>> parsed
            = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        const int CacheLimit = 64;

        public static IReadOnlyList<string> Cached(string text)
        {
            var key = text ?? "";
            IReadOnlyList<string> found;
            if (parsed.TryGetValue(key, out found)) return found;
            if (parsed.Count >= CacheLimit) parsed.Clear();
            found = Names(key);
            parsed[key] = found;
            return found;
        }

        // Every key must be held, and at least one of them must have gone down this frame.
        public static bool Pressed(IReadOnlyList<bool> held, IReadOnlyList<bool> down)
        {
            if (held == null || down == null || held.Count == 0 || held.Count != down.Count) return false;
            var anyDown = false;
            for (var i = 0; i < held.Count; i++)
            {
                if (!held[i]) return false;
                if (down[i]) anyDown = true;
            }
            return anyDown;
        }
    }
}
