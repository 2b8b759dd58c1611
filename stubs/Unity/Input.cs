// Stand-in for UnityEngine.Input (legacy KeyCode input) and UnityEngine.InputSystem (Keyboard.current,
// Mouse.current). Both read one keyboard: a key set through either (stand-in extras Input.SetKey and
// Keyboard.SetKey) is down in both. "Pressed/released this frame" holds from the change until the end of the
// next FrameDriver.Step. Mouse.current.SetDelta (extra) sets the delta that delta.ReadValue() returns until changed.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    // Unity's names and values.
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Quote = 39,
        Comma = 44,
        Minus = 45,
        Period = 46,
        Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59,
        Equals = 61,
        LeftBracket = 91,
        Backslash = 92,
        RightBracket = 93,
        BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        KeypadEnter = 271,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Insert = 277,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325
    }

    internal sealed class KeyState
    {
        internal bool Down, Pressed;

        internal void Set(bool down)
        {
            if (Down == down) return;
            Down = down;
            if (down) Pressed = true;
        }
    }

    public static class Input
    {
        private static readonly Dictionary<KeyCode, KeyState> Keys = new Dictionary<KeyCode, KeyState>();
        public static bool GetKey(KeyCode key) => State(key).Down;

        // Stand-in extra: presses or releases a key (also on Keyboard.current).
        public static void SetKey(KeyCode key, bool down)
        {
            State(key).Set(down);
            if (Enum.TryParse(ToKeyName(key.ToString()), true, out InputSystem.Key mirrored) && Enum.IsDefined(typeof(InputSystem.Key), mirrored))
                InputSystem.Keyboard.current[mirrored].state.Set(down);
        }

        internal static KeyState State(KeyCode key)
        {
            if (!Keys.TryGetValue(key, out var state)) Keys[key] = state = new KeyState();
            return state;
        }

        internal static void EndFrame()
        {
            foreach (var state in Keys.Values) state.Pressed = false;
        }

        internal static void ReleaseAll()
        {
            foreach (var state in Keys.Values) state.Down = state.Pressed = false;
        }

        // KeyCode names to InputSystem Key names and back.
        internal static string ToKeyName(string keyCode) =>
            keyCode.StartsWith("Alpha", StringComparison.Ordinal) ? "Digit" + keyCode.Substring(5)
            : keyCode == "Return" ? "Enter" : keyCode.Replace("Control", "Ctrl");

        internal static string ToKeyCodeName(string key) =>
            key.StartsWith("Digit", StringComparison.Ordinal) ? "Alpha" + key.Substring(5)
            : key == "Enter" ? "Return" : key.Replace("Ctrl", "Control");
    }
}

namespace UnityEngine.InputSystem
{
    // The Input System's names and values.
    public enum Key
    {
        None = 0,
        Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        NumpadEnter = 77,
        F1 = 94, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();
        /// <summary>
        /// In this stub current is always this one keyboard, while in the Input System it is null
        /// when no keyboard device is connected.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        public KeyControl this[Key key]
        {
            get
            {
                if (!_keys.TryGetValue(key, out var control)) _keys[key] = control = new KeyControl();
                return control;
            }
        }

        public KeyControl spaceKey => this[Key.Space];
        public KeyControl aKey => this[Key.A];
        public KeyControl cKey => this[Key.C];
        public KeyControl dKey => this[Key.D];
        public KeyControl sKey => this[Key.S];
        public KeyControl wKey => this[Key.W];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];

        // Stand-in extra: presses or releases a key (also for UnityEngine.Input).
        public static void SetKey(Key key, bool down)
        {
            current[key].state.Set(down);
            if (Enum.TryParse(Input.ToKeyCodeName(key.ToString()), true, out KeyCode mirrored) && Enum.IsDefined(typeof(KeyCode), mirrored))
                Input.State(mirrored).Set(down);
        }

        internal static void EndFrame()
        {
            foreach (var control in current._keys.Values) control.state.Pressed = false;
        }

        internal static void ReleaseAll()
        {
            foreach (var control in current._keys.Values) control.state.Down = control.state.Pressed = false;
        }
    }

    public class Mouse
    {
        /// <summary>
        /// This is also never null here, while Mouse.current in the Input System is null when there
        /// is no mouse device.
        /// </summary>
        public static Mouse current { get; } = new Mouse();
        public Vector2Control delta { get; } = new Vector2Control();

        // Stand-in extra.
        public void SetDelta(Vector2 value) => delta.value = value;
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl
    {
        internal readonly KeyState state = new KeyState();

        internal KeyControl()
        {
        }

        public bool isPressed => state.Down;
        public bool wasPressedThisFrame => state.Pressed;
    }

    public class Vector2Control
    {
        /// <summary>
        /// This keeps its value until SetDelta changes it, whereas the Input System's mouse delta
        /// goes back to zero in a frame with no movement.
        /// </summary>
        internal Vector2 value;

        internal Vector2Control()
        {
        }

        public Vector2 ReadValue() => value;
    }
}
