using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Keel.Config
{
    /// <summary>
    /// A name as the list wrote it, and whether Keel has a lock listed under it.
    /// </summary>
    public readonly struct LockTarget
    {
        /// <summary>The setting's own Id.</summary>
        public string Id { get; }

        /// <summary>Whether the setting may be locked.</summary>
        public bool Lockable { get; }

        public LockTarget(string id, bool lockable)
        {
            Id = id;
            Lockable = lockable;
        }
    }

    /// <summary>
    /// The list the host writes: which settings a player's own value may not change.
    /// Names that match nothing, or a setting that cannot be locked, are kept apart so the
    /// settings page can report them.
    /// </summary>
    public sealed class LockList
    {
        LockList(IReadOnlyList<string> lockedIds, IReadOnlyList<string> unknown, IReadOnlyList<string> notLockable)
        {
            Locked = lockedIds;
            Unknown = unknown;
            NotLockable = notLockable;
            locked = new HashSet<string>(lockedIds, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>What the host locked, canonical.</summary>
        public IReadOnlyList<string> Locked { get; }

        /// <summary>Names that matched nothing.</summary>
        public IReadOnlyList<string> Unknown { get; }

        /// <summary>Names Keel knows, whose setting cannot be locked.</summary>
        public IReadOnlyList<string> NotLockable { get; }

        /// <summary>Nothing locked.</summary>
        public static LockList Empty { get; } = new LockList(new string[0], new string[0], new string[0]);

        /// <summary>
        /// Reads the comma separated list.
        ///
        /// <paramref name="find"/> returns the setting's <see cref="LockTarget"/>, or null
        /// for anything unrecognized. A name naming a setting comes back as the setting's
        /// own id, even if it was written differently. Duplicates are dropped, ignoring case.
        /// </summary>
        public static LockList Parse(string text, Func<string, LockTarget?> find)
        {
            var locked = new List<string>();
            var unknown = new List<string>();
            var notLockable = new List<string>();

            foreach (var raw in (text ?? "").Split(','))
            {
                var name = raw.Trim();
                if (name.Length == 0)
                {
                    continue;
                }

                var target = find(name);
                var bucket = target == null ? unknown : target.Value.Lockable ? locked : notLockable;
                var canonical = target?.Id ?? name;
                if (!bucket.Contains(canonical, StringComparer.OrdinalIgnoreCase))
                {
                    bucket.Add(canonical);
                }
            }

            return locked.Count + unknown.Count + notLockable.Count == 0
                ? Empty
                : new LockList(locked, unknown, notLockable);
        }

        /// <summary>
        /// Whether a setting is locked, by its id, ignoring case and surrounding blanks.
        /// </summary>
        public bool IsLocked(string id)
        {
            return id != null && locked.Contains(id.Trim());
        }

        readonly HashSet<string> locked;

        /// <summary>One line for the settings page: how many are locked, and what did not match.</summary>
        public string Describe()
        {
            var s = Locked.Count + " locked";
            if (Unknown.Count > 0)
            {
                s += "; unknown: " + string.Join(", ", Unknown);
            }
            if (NotLockable.Count > 0)
            {
                s += "; not lockable: " + string.Join(", ", NotLockable);
            }

            return s;
        }
    }
}
