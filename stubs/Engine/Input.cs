// Stand-in for the engine (Unity): Input (keys, mouse buttons, pointer position and scroll, set by EngineHost for
// one frame at a time) and KeyCode (the engine's values).
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Press and Release change only the next-frame sets. BeginFrame copies those sets into the
    /// current ones, then clears the next down and up sets and the scroll, while held keys carry
    /// over, so GetKeyDown and GetMouseButtonUp report a key for one frame. Only part of the
    /// engine's KeyCode list is present.
    /// </summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Quote = 39, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public static class Input
    {
        // This frame's state; EngineHost fills the "next" sets between frames.
        internal static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>(), s_held = new HashSet<KeyCode>(), s_up = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> s_nextDown = new HashSet<KeyCode>(), s_nextHeld = new HashSet<KeyCode>(), s_nextUp = new HashSet<KeyCode>();
        internal static Vector2 s_nextScroll;

        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetMouseButtonDown(int button) => s_down.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButton(int button) => s_held.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => s_up.Contains(KeyCode.Mouse0 + button);
        public static Vector3 mousePosition { get; internal set; }
        public static Vector2 mouseScrollDelta { get; private set; }

        /// <summary>The frame starts: the input set for it applies.</summary>
        internal static void BeginFrame()
        {
            s_down.Clear(); s_down.UnionWith(s_nextDown);
            s_up.Clear(); s_up.UnionWith(s_nextUp);
            s_held.Clear(); s_held.UnionWith(s_nextHeld);
            mouseScrollDelta = s_nextScroll;
            s_nextDown.Clear(); s_nextUp.Clear(); s_nextScroll = Vector2.zero;
        }

        internal static void Reset()
        {
            foreach (var s in new[] { s_down, s_held, s_up, s_nextDown, s_nextHeld, s_nextUp }) s.Clear();
            s_nextScroll = mouseScrollDelta = Vector2.zero;
            mousePosition = Vector3.zero;
        }

        /// <summary>A key or button goes down next frame; held until Release.</summary>
        internal static void Press(KeyCode key) { s_nextDown.Add(key); s_nextHeld.Add(key); }
        internal static void Release(KeyCode key) { s_nextUp.Add(key); s_nextHeld.Remove(key); }
    }
}
