// Stand-in for the mod loader's keyboard shortcut setting type: a main key plus modifier keys held with it.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = (modifiers ?? Array.Empty<KeyCode>()).Where(k => k != mainKey).Distinct().OrderBy(k => k).ToArray();
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Array.Empty<KeyCode>();

        /// <summary>"F11", or "F11 + LeftControl" with modifiers.</summary>
        public string Serialize() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        /// <summary>Reads what Serialize writes; Empty when the text names no key or an unknown one.</summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = new List<KeyCode>();
            foreach (string part in (text ?? "").Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!Enum.TryParse(part, true, out KeyCode key)) return Empty;
                keys.Add(key);
            }
            return keys.Count == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);
        public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (h, k) => h * 31 + (int)k);
        public override string ToString() => Serialize();
    }
}
