// Stand-in for BepInEx 5 (BepInEx.Configuration): a main key plus modifier keys, read through UnityEngine.Input.
// Written to the config file as the main key first, then the modifiers: "R" or "R + LeftControl".
// Deserialize reads the same form (the first key is the main key); text it cannot read gives Empty.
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
            _modifiers = (modifiers ?? Array.Empty<KeyCode>()).Where(key => key != KeyCode.None && key != mainKey).Distinct().ToArray();
        }

        public KeyCode MainKey { get; }

        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Array.Empty<KeyCode>();

        // Held: the main key and every modifier are down.
        public bool IsPressed()
        {
            return MainKey != KeyCode.None && Input.GetKey(MainKey) && Modifiers.All(Input.GetKey);
        }

        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = (text ?? string.Empty).Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => part.Trim())
                .Where(part => part.Length > 0)
                .ToArray();
            if (keys.Length == 0)
            {
                return Empty;
            }

            var codes = new KeyCode[keys.Length];
            for (var i = 0; i < keys.Length; i++)
            {
                if (!Enum.TryParse(keys[i], true, out codes[i]) || !Enum.IsDefined(typeof(KeyCode), codes[i]))
                {
                    return Empty;
                }
            }

            return new KeyboardShortcut(codes[0], codes.Skip(1).ToArray());
        }

        public string Serialize() => MainKey == KeyCode.None ? string.Empty : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        public override string ToString() => Serialize();

        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.OrderBy(key => key).SequenceEqual(other.Modifiers.OrderBy(key => key));

        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);

        public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (hash, key) => hash ^ ((int)key * 397));
    }
}
