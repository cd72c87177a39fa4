using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Keel.Config
{
    /// <summary>
    /// What one setting comes out as on one player's machine: the host's value in place of
    /// the player's own, or the player's own. Written to be read and tested without a
    /// player in it.
    /// </summary>
    public readonly struct PlayerLock
    {
        public PlayerLock(bool locked, string? serverText)
        {
            Locked = locked;
            ServerText = locked ? serverText : null;
        }

        /// <summary>Whether the host's value is in place of the player's own.</summary>
        public bool Locked { get; }

        /// <summary>
        /// The host's value as text. Null when the setting is not locked.
        /// </summary>
        public string? ServerText { get; }

        public override string ToString() => !Locked ? "Own" : "Locked (" + ServerText + ")";
    }

    public static class PlayerLocks
    {
        /// <summary>
        /// What the server line says about a setting, from one player's machine: locked
        /// only when the server binds, the list locks it and the line carries its value.
        /// </summary>
        public static PlayerLock Evaluate(string id, bool serverBinds, LockList list,
                                          IReadOnlyDictionary<string, string> values)
        {
            if (list == null)
            {
                throw new ArgumentNullException(nameof(list));
            }

            if (values == null)
            {
                throw new ArgumentNullException(nameof(values));
            }

            if (!serverBinds || !list.IsLocked(id) || !values.TryGetValue(id.Trim(), out var text))
            {
                return new PlayerLock(false, null);
            }

            return new PlayerLock(true, text);
        }
    }
}
