// Stand-in for BepInEx's KeyboardShortcut (BepInEx.Configuration): a main key with modifiers, read from UnityEngine.Input.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        private static readonly KeyCode[] ModifierKeys =
        {
            KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt,
        };

        // The main key first, then the modifiers in order.
        private readonly KeyCode[] keys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            keys = mainKey == KeyCode.None
                ? Array.Empty<KeyCode>()
                : new[] { mainKey }.Concat(modifiers.Where(m => m != mainKey && m != KeyCode.None).Distinct().OrderBy(m => m)).ToArray();
        }

        public KeyCode MainKey => keys != null && keys.Length > 0 ? keys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => (keys ?? Array.Empty<KeyCode>()).Skip(1);

        /// <summary>True in the frame the main key goes down while exactly its modifiers are held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();
        /// <summary>
        /// BepInEx's KeyboardShortcut also has IsUp, true in the frame the main key is released
        /// while its modifiers are held; this stub has only IsDown and IsPressed.
        /// </summary>
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && ModifiersHeld();

        private bool ModifiersHeld()
        {
            var own = Modifiers.Append(MainKey).ToList();
            return own.All(Input.GetKey) && ModifierKeys.Except(own).All(k => !Input.GetKey(k));
        }

        public string Serialize() => MainKey == KeyCode.None ? "None" : string.Join(" + ", keys);

        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                var parts = str.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(p => (KeyCode)Enum.Parse(typeof(KeyCode), p, true)).ToArray();
                return parts.Length == 0 ? Empty : new KeyboardShortcut(parts[0], parts.Skip(1).ToArray());
            }
            catch (Exception error)
            {
                Logging.Logger.Internal.LogError("Failed to read keybind from settings: " + error.Message);
                return Empty;
            }
        }

        public override bool Equals(object obj) =>
            obj is KeyboardShortcut other && MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (hash, key) => hash * 31 + (int)key);
    }
}
