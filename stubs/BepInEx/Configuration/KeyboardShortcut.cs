// Stand-in for BepInEx's KeyboardShortcut: a key with modifier keys, read through UnityEngine.Input.
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        private readonly KeyCode _mainKey;
        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            _mainKey = mainKey;
            _modifiers = modifiers;
        }

        // Pressed in this frame, with every modifier held.
        public bool IsDown() => Input.GetKeyDown(_mainKey) && _modifiers.All(Input.GetKey);
    }
}
