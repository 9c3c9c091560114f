// Stand-in for BepInEx's KeyboardShortcut (not the real BepInEx): a main key plus modifier keys,
// read from the engine stand-in's Input. Unlisted Ctrl/Shift/Alt keys must be up.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        private static readonly KeyCode[] ModifierKeys =
        {
            KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftShift,
            KeyCode.RightShift, KeyCode.LeftAlt, KeyCode.RightAlt
        };

        private readonly KeyCode[] modifiers;

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? Array.Empty<KeyCode>();

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            // Modifiers keep the order they are given in, so Equals, GetHashCode and Serialize
            // depend on that order. BepInEx sorts modifiers by key code, so their order doesn't
            // matter there.
            this.modifiers = (modifiers ?? Array.Empty<KeyCode>()).Where(k => k != KeyCode.None && k != mainKey).Distinct().ToArray();
        }

        // "Mouse1 + LeftShift": main key first, then the modifiers.
        public string Serialize() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        public override string ToString() => Serialize();

        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && ModifiersMatch();

        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersMatch();

        private bool ModifiersMatch()
        {
            foreach (var key in Modifiers)
                if (!Input.GetKey(key)) return false;
            foreach (var key in ModifierKeys)
                if (key != MainKey && !Modifiers.Contains(key) && Input.GetKey(key)) return false;
            return true;
        }

        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);
        public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (h, k) => h * 31 + (int)k);
    }
}
