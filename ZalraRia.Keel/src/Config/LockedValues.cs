using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ZalraRia.Keel.Config
{
    /// <summary>
    /// The settings a host chose, on the wire and back.
    ///
    /// Name and value pairs carried in one line. The separators are <c>;</c> between pairs
    /// and <c>=</c> inside one, and both, like the backslash, are escaped with a backslash.
    /// </summary>
    public static class LockedValues
    {
        /// <summary>
        /// One line of <c>name=value</c> pairs, in whatever order the caller gave.
        /// </summary>
        public static string Encode(IEnumerable<KeyValuePair<string, string>> values)
        {
            if (values == null)
            {
                throw new ArgumentNullException(nameof(values));
            }

            return string.Join(";", values.Select(v => Escape(v.Key) + "=" + Escape(v.Value ?? "")));
        }

        /// <summary>
        /// Reads a line back. Never throws: a pair that does not decode, or has a blank
        /// name, is passed over rather than giving up on the rest.
        /// </summary>
        /// <remarks>
        /// Names are stored trimmed and compared ignoring case; the first pair under a
        /// name is the one taken.
        /// </remarks>
        public static IReadOnlyDictionary<string, string> Decode(string? text)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(text))
            {
                return values;
            }

            foreach (var pair in Split(text!, ';'))
            {
                var parts = Split(pair, '=').ToList();
                if (parts.Count != 2)
                {
                    continue;
                }

                var name = Unescape(parts[0]);
                var value = Unescape(parts[1]);
                if (!string.IsNullOrWhiteSpace(name) && value != null && !values.ContainsKey(name!.Trim()))
                {
                    values.Add(name!.Trim(), value!);
                }
            }

            return values;
        }

        /// <summary>
        /// The lock, as a server's line: the host's own text for each locked setting.
        ///
        /// Empty when the host locked nothing. A locked setting whose text is null is left
        /// out rather than pinned.
        /// </summary>
        public static string Compose(LockList list, Func<string, string?> ownText)
        {
            if (list == null)
            {
                throw new ArgumentNullException(nameof(list));
            }

            if (ownText == null)
            {
                throw new ArgumentNullException(nameof(ownText));
            }

            return Encode(from id in list.Locked
                          select new KeyValuePair<string, string?>(id, ownText(id)) into p
                          where p.Value != null
                          select new KeyValuePair<string, string>(p.Key, p.Value!));
        }

        static string Escape(string text)
        {
            var escaped = new StringBuilder(text.Length);
            foreach (var c in text)
            {
                if (c == '\\' || c == ';' || c == '=')
                {
                    escaped.Append('\\');
                }

                escaped.Append(c);
            }

            return escaped.ToString();
        }

        /// <summary>
        /// <paramref name="separator"/> between pieces; a piece may carry it escaped with a backslash.
        /// </summary>
        static IEnumerable<string> Split(string text, char separator)
        {
            var start = 0;
            for (var i = 0; i < text.Length; i++)
            {
                if (text[i] == '\\')
                {
                    i++;
                }
                else if (text[i] == separator)
                {
                    yield return text.Substring(start, i - start);
                    start = i + 1;
                }
            }

            yield return text.Substring(start);
        }

        /// <summary>
        /// Null when a backslash ends the piece, so a damaged pair is dropped rather than
        /// read as something else.
        /// </summary>
        static string Unescape(string text)
        {
            var unescaped = new StringBuilder(text.Length);
            for (var i = 0; i < text.Length; i++)
            {
                if (text[i] == '\\')
                {
                    if (++i >= text.Length)
                    {
                        return null;
                    }
                }

                unescaped.Append(text[i]);
            }

            return unescaped.ToString();
        }
    }
}
