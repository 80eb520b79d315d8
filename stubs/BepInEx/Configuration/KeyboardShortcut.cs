// Stand-in for BepInEx's BepInEx.Configuration.KeyboardShortcut: a main key with modifier keys, read
// from the engine's Input; written in a .cfg as "F11 + LeftAlt".
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        // Every key, for "no other key held": the mouse buttons don't count as keys of a shortcut.
        static readonly KeyCode[] AllKeys = ((KeyCode[])Enum.GetValues(typeof(KeyCode)))
            .Where(k => k != KeyCode.None && (k < KeyCode.Mouse0 || k > KeyCode.Mouse6)).Distinct().ToArray();

        readonly KeyCode[] _keys;   // the main key first, then the modifiers (sorted, no repeats)

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            if (mainKey == KeyCode.None && modifiers != null && modifiers.Any(k => k != KeyCode.None))
                throw new ArgumentException("Can't set mainKey to KeyCode.None if there are any modifiers");
            _keys = new[] { mainKey }.Concat((modifiers ?? new KeyCode[0]).Where(k => k != KeyCode.None && k != mainKey).Distinct().OrderBy(k => k)).ToArray();
        }

        public KeyCode MainKey => _keys != null && _keys.Length > 0 ? _keys[0] : KeyCode.None;

        public IEnumerable<KeyCode> Modifiers => (_keys ?? new KeyCode[0]).Skip(1);

        /// <summary>The main key went down this frame, with exactly the modifiers held (no other key).</summary>
        public bool IsDown()
        {
            KeyCode main = MainKey;
            if (main == KeyCode.None || !Input.GetKeyDown(main)) return false;
            return ModifiersHeld();
        }

        bool ModifiersHeld()
        {
            var keys = _keys;
            foreach (KeyCode k in AllKeys)
            {
                bool wanted = Array.IndexOf(keys, k) > 0;
                if (k == keys[0]) continue;
                if (Input.GetKey(k) != wanted) return false;
            }
            return true;
        }

        // "F11 + LeftAlt"; "None" when empty.
        internal string Serialize()
        {
            if (MainKey == KeyCode.None) return "None";
            return string.Join(" + ", _keys.Select(k => k.ToString()));
        }

        internal static KeyboardShortcut Deserialize(string text)
        {
            var parts = (text ?? "").Split(new[] { '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
            if (parts.Length == 0) return Empty;
            var keys = parts.Select(p => (KeyCode)Enum.Parse(typeof(KeyCode), p, true)).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override string ToString() => Serialize();

        public bool Equals(KeyboardShortcut other)
        {
            var a = _keys ?? new[] { KeyCode.None };
            var b = other._keys ?? new[] { KeyCode.None };
            return a.SequenceEqual(b);
        }

        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);

        public override int GetHashCode()
        {
            int h = 17;
            foreach (var k in _keys ?? new[] { KeyCode.None }) h = unchecked(h * 31 + (int)k);
            return h;
        }
    }
}
