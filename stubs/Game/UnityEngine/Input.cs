// Stand-in for Unity's input: the legacy UnityEngine.Input class with KeyCode, and the Input System
// package (Keyboard, Mouse, their controls, the Key enum and PlayerInput). Both read one input
// state that the host sets through StandIn.Engine: a key or button pressed during frame N reads as
// "down" during frame N only and as held until it is released; a key press also types its character
// into Input.inputString for that frame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270,
        KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279,
        PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305,
        LeftControl = 306, RightAlt = 307, LeftAlt = 308, RightCommand = 309, LeftCommand = 310,
        LeftWindows = 311, RightWindows = 312, AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    /// <summary>The one input state both input APIs read; StandIn.Engine writes it.</summary>
    internal static class InputState
    {
        static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        static readonly Dictionary<KeyCode, int> s_DownAt = new Dictionary<KeyCode, int>();
        static readonly Dictionary<KeyCode, int> s_UpAt = new Dictionary<KeyCode, int>();
        internal static string s_Typed = "", s_TypedNext = "";
        internal static Vector2 s_Mouse;
        internal static bool s_InFrame;
        internal static bool s_LegacyThrows;

        /// <summary>The frame a change made now belongs to: this one while a frame is open, else the next.</summary>
        static int Target => s_InFrame ? Time.frameCount : Time.frameCount + 1;

        /// <summary>A key press also types its character (US layout, Shift applied), as a keyboard does; Tab types nothing.</summary>
        internal static void Press(KeyCode k)
        {
            // Pressing a key that is already held changes nothing and types nothing, so holding a
            // key never repeats its character in inputString, whereas Unity's inputString receives
            // the system's key repeat.
            if (!s_Held.Add(k)) return;
            s_DownAt[k] = Target;
            // Only Shift decides the character. CapsLock and NumLock are not consulted, whereas
            // Unity takes typed characters from the system, where the layout and lock keys apply.
            bool shift = s_Held.Contains(KeyCode.LeftShift) || s_Held.Contains(KeyCode.RightShift);
            if (k >= KeyCode.A && k <= KeyCode.Z) Type(((char)(shift ? 'A' + (k - KeyCode.A) : 'a' + (k - KeyCode.A))).ToString());
            else if (k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9) Type((shift ? ")!@#$%^&*("[k - KeyCode.Alpha0] : (char)('0' + (k - KeyCode.Alpha0))).ToString());
            else if (k >= KeyCode.Keypad0 && k <= KeyCode.Keypad9) Type(((char)('0' + (k - KeyCode.Keypad0))).ToString());
            else if (s_Chars.TryGetValue(k, out string c)) Type(c.Substring(shift && c.Length > 1 ? 1 : 0, 1));
        }

        static readonly Dictionary<KeyCode, string> s_Chars = new Dictionary<KeyCode, string>
        {
            [KeyCode.Space] = " ", [KeyCode.Minus] = "-_", [KeyCode.Equals] = "=+", [KeyCode.LeftBracket] = "[{", [KeyCode.RightBracket] = "]}",
            [KeyCode.Backslash] = "\\|", [KeyCode.Semicolon] = ";:", [KeyCode.Quote] = "'\"", [KeyCode.BackQuote] = "`~", [KeyCode.Comma] = ",<",
            [KeyCode.Period] = ".>", [KeyCode.Slash] = "/?", [KeyCode.Return] = "\n", [KeyCode.KeypadEnter] = "\n", [KeyCode.Backspace] = "\b",
            [KeyCode.KeypadPeriod] = ".", [KeyCode.KeypadDivide] = "/", [KeyCode.KeypadMultiply] = "*", [KeyCode.KeypadMinus] = "-", [KeyCode.KeypadPlus] = "+",
        };

        internal static void Release(KeyCode k) { if (s_Held.Remove(k)) s_UpAt[k] = Target; }
        internal static void Type(string text) { if (s_InFrame) s_Typed += text; else s_TypedNext += text; }
        internal static void BeginFrame() { s_Typed = s_TypedNext; s_TypedNext = ""; }
        internal static void EndFrame() => s_Typed = "";

        internal static bool Held(KeyCode k) => s_Held.Contains(k) || Up(k) && s_DownAt.TryGetValue(k, out int d) && d == Time.frameCount;
        internal static bool Down(KeyCode k) => s_DownAt.TryGetValue(k, out int f) && f == Time.frameCount;
        internal static bool Up(KeyCode k) => s_UpAt.TryGetValue(k, out int f) && f == Time.frameCount;

        internal static void Reset()
        {
            s_Held.Clear(); s_DownAt.Clear(); s_UpAt.Clear();
            s_Typed = s_TypedNext = "";
            s_Mouse = default;
            s_InFrame = false;
            s_LegacyThrows = false;
        }

        internal static void Legacy()
        {
            if (s_LegacyThrows)
                throw new InvalidOperationException("You are trying to read Input using the UnityEngine.Input class, but you have switched active Input handling to Input System package in Player Settings.");
        }
    }

    public static class Input
    {
        public static bool GetKey(KeyCode key) { InputState.Legacy(); return InputState.Held(key); }
        public static bool GetKeyDown(KeyCode key) { InputState.Legacy(); return InputState.Down(key); }
        public static bool GetKeyUp(KeyCode key) { InputState.Legacy(); return InputState.Up(key); }
        public static bool GetMouseButton(int button) { InputState.Legacy(); return InputState.Held(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonDown(int button) { InputState.Legacy(); return InputState.Down(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonUp(int button) { InputState.Legacy(); return InputState.Up(KeyCode.Mouse0 + button); }
        /// <summary>Pixels from the bottom-left corner of the screen.</summary>
        public static Vector3 mousePosition { get { InputState.Legacy(); return new Vector3(InputState.s_Mouse.x, InputState.s_Mouse.y, 0f); } }
        /// <summary>The characters typed this frame.</summary>
        public static string inputString { get { InputState.Legacy(); return InputState.s_Typed; } }
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    public enum Key
    {
        None = 0, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock,
        NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus,
        NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, OEM1, OEM2, OEM3, OEM4, OEM5,
    }

    public class InputDevice { }

    public class Keyboard : InputDevice
    {
        static readonly Keyboard s_Current = new Keyboard();
        readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();

        /// <summary>
        /// This is always the same keyboard here, whereas in the Input System package
        /// Keyboard.current is null while no keyboard device exists.
        /// </summary>
        public static Keyboard current => s_Current;

        public KeyControl this[Key key]
        {
            get
            {
                if (key == Key.None) throw new ArgumentOutOfRangeException(nameof(key));
                if (!_keys.TryGetValue(key, out KeyControl c)) _keys[key] = c = new KeyControl(key, ToKeyCode(key));
                return c;
            }
        }

        static readonly Dictionary<string, string> s_Renamed = new Dictionary<string, string>
        {
            ["Enter"] = "Return", ["Backquote"] = "BackQuote", ["LeftCtrl"] = "LeftControl", ["RightCtrl"] = "RightControl",
            ["LeftMeta"] = "LeftWindows", ["RightMeta"] = "RightWindows", ["ContextMenu"] = "Menu", ["NumLock"] = "Numlock",
            ["PrintScreen"] = "Print", ["NumpadEnter"] = "KeypadEnter",
        };

        /// <summary>The legacy key of the same physical key, or None when there is none.</summary>
        internal static KeyCode ToKeyCode(Key key)
        {
            string n = key.ToString();
            if (s_Renamed.TryGetValue(n, out string r)) n = r;
            else if (n.StartsWith("Digit")) n = "Alpha" + n.Substring(5);
            else if (n.StartsWith("Numpad")) n = "Keypad" + n.Substring(6);
            // Key values with no same-named KeyCode, such as OEM1 to OEM5, become None, and a
            // control built on None never reads as pressed, whereas the Input System reports those
            // keys.
            return Enum.TryParse(n, false, out KeyCode k) ? k : KeyCode.None;
        }
    }

    public class Mouse : InputDevice
    {
        static readonly Mouse s_Current = new Mouse();
        /// <summary>
        /// This is never null here, whereas the Input System gives null while no mouse device
        /// exists.
        /// </summary>
        public static Mouse current => s_Current;
        public ButtonControl leftButton { get; } = new ButtonControl(KeyCode.Mouse0);
        public ButtonControl rightButton { get; } = new ButtonControl(KeyCode.Mouse1);
        public ButtonControl middleButton { get; } = new ButtonControl(KeyCode.Mouse2);
        public Vector2Control position { get; } = new Vector2Control();
    }

    public class PlayerInput : MonoBehaviour
    {
        public bool inputIsActive { get; private set; } = true;
        public void ActivateInput() => inputIsActive = true;
        /// <summary>
        /// Only the flag changes here, whereas the Input System's PlayerInput also disables its
        /// actions.
        /// </summary>
        public void DeactivateInput() => inputIsActive = false;
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        internal readonly KeyCode m_Code;
        internal ButtonControl(KeyCode code) { m_Code = code; }
        public bool isPressed => m_Code != KeyCode.None && InputState.Held(m_Code);
        public bool wasPressedThisFrame => m_Code != KeyCode.None && InputState.Down(m_Code);
        public bool wasReleasedThisFrame => m_Code != KeyCode.None && InputState.Up(m_Code);
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(Key key, KeyCode code) : base(code) { keyCode = key; }
        public Key keyCode { get; }
    }

    public class Vector2Control
    {
        internal Vector2Control() { }
        /// <summary>Pixels from the bottom-left corner of the screen.</summary>
        public Vector2 ReadValue() => InputState.s_Mouse;
    }
}
