/*
 * Reads keys, mouse buttons and typed text for the mods, and lets mods silence each other's key
 * reads. Down and Held add two gates on top of RawDown and RawHeld: this copy's Suppressed flag,
 * and a frame number that any mod can leave in an AppDomain slot while its text box has focus.
 * Control translates a KeyCode into an InputSystem Key for the fallback reads.
 */
using System;
using System.Text;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

// Key and mouse reads shared by every mod. The legacy UnityEngine.Input API is
// tried first; once it throws, every later read goes through the InputSystem's
// Keyboard.current and Mouse.current instead.
namespace ElleFen
{
    public static class Keys
    {
        /// <summary>
        /// One-way latch: it is set by the first exception from any legacy call and never cleared,
        /// so every later read skips the legacy API.
        /// </summary>
        public static bool _legacyBroken;

        // AppDomain slot holding the frame on which some mod's text box last
        // had focus, shared by every mod loaded in the game.
        public const string TextBoxKey = "EldeLio.TextBoxFrame";

        // While set, every mod's key reads go dead.
        public static bool Suppressed;

        /// <summary>
        /// Null, blank and numeric names return fallback; otherwise the trimmed name matches
        /// case-insensitively, so " f5 " gives KeyCode.F5 ("1" is no key name; Alpha1 is).
        /// </summary>
        public static KeyCode Parse(string name, KeyCode fallback)
        {
            return !string.IsNullOrWhiteSpace(name) && !int.TryParse(name, out _) && Enum.TryParse(name.Trim(), true, out KeyCode k) ? k : fallback;
        }

        // Suppression and an open text box in another mod both silence these reads.
        public static bool Down(KeyCode key)
        {
            return !Suppressed && !TextBoxElsewhere() && RawDown(key);
        }
        public static bool Held(KeyCode key)
        {
            return !Suppressed && !TextBoxElsewhere() && RawHeld(key);
        }

        // A mod announces that one of its own text boxes is open this frame, so
        // the other mods do not read the typed characters as their own keys.
        public static void MarkTextBox()
        {
            try { AppDomain.CurrentDomain.SetData(TextBoxKey, Time.frameCount); } catch { }
        }

        public static bool TextBoxElsewhere()
        {
            try
            {
                object o = AppDomain.CurrentDomain.GetData(TextBoxKey);
                // A mark left at frame 100 silences reads on frames 100 to 102 and expires at 103.
                // The slot holds only a frame number, so it silences every reader in the domain,
                // the marking mod included; a missing or non-int slot means no text box.
                return o is int at && Time.frameCount - at <= 2;
            }
            catch { return false; }
        }

        public static bool RawDown(KeyCode key)
        {
            if (!_legacyBroken)
            {
                // On the first throw, this same call falls through to the InputSystem read, so the
                // current frame still gets an answer.
                try { return Input.GetKeyDown(key); }
                catch { _legacyBroken = true; }
            }
            KeyControl c = Control(key);
            return c != null && c.wasPressedThisFrame;
        }

        public static bool RawHeld(KeyCode key)
        {
            if (!_legacyBroken)
            {
                try { return Input.GetKey(key); }
                catch { _legacyBroken = true; }
            }
            KeyControl c = Control(key);
            return c != null && c.isPressed;
        }

        public static bool MouseDown(int button)
        {
            if (!_legacyBroken)
            {
                try { return Input.GetMouseButtonDown(button); }
                catch { _legacyBroken = true; }
            }
            try
            {
                Mouse m = Mouse.current;
                // Button 0 is the left button and any other number reads the right button; with no
                // mouse the answer is false.
                return m != null && (button == 0 ? m.leftButton.wasPressedThisFrame : m.rightButton.wasPressedThisFrame);
            }
            catch { return false; }
        }

        // The characters typed this frame, for text boxes. Without the legacy
        // inputString this is rebuilt from the key state, shifted digits included.
        public static string Typed(bool shift)
        {
            if (!_legacyBroken)
            {
                try { return Input.inputString ?? ""; }
                catch { _legacyBroken = true; }
            }
            StringBuilder sb = new StringBuilder();
            for (char ch = 'a'; ch <= 'z'; ch++)
            {
                // The cast yields the letter's own code: 'a' is 97, the value of KeyCode.A.
                if (RawDown((KeyCode)ch)) sb.Append(shift ? char.ToUpperInvariant(ch) : ch);
            }
            for (int d = 0; d <= 9; d++)
            {
                // Alpha0 to Alpha9 are 48 to 57. With shift, the digit indexes the US-layout
                // symbols, so d = 2 appends '@' and d = 0 appends ')'.
                if (RawDown(KeyCode.Alpha0 + d)) sb.Append(shift ? ")!@#$%^&*("[d] : (char)('0' + d));
            }
            if (RawDown(KeyCode.Space)) sb.Append(' ');
            if (RawDown(KeyCode.Minus)) sb.Append('-');
            if (RawDown(KeyCode.Quote)) sb.Append('\'');
            if (RawDown(KeyCode.Period)) sb.Append('.');
            // Shift does not change the punctuation keys, and keys not listed here are never
            // typed.
            if (RawDown(KeyCode.Backspace)) sb.Append('\b');
            return sb.ToString();
        }

        public static KeyControl Control(KeyCode key)
        {
            try
            {
                Keyboard kb = Keyboard.current;
                if (kb == null) return null;
                string n = key.ToString();
                // Digit, Enter, keypad and Ctrl names differ between the two enums: Alpha3 becomes
                // Digit3, Return becomes Enter, Keypad7 becomes Numpad7 and LeftControl LeftCtrl.
                // Names such as Space pass through, and a name with no Key match, such as a mouse
                // KeyCode, gives null.
                if (n.StartsWith("Alpha")) n = "Digit" + n.Substring(5);
                else if (n.EndsWith("Control")) n = n.Replace("Control", "Ctrl");
                else if (n == "Return") n = "Enter";
                else if (n == "KeypadEnter") n = "NumpadEnter";
                else if (n.StartsWith("Keypad")) n = "Numpad" + n.Substring(6);
                return Enum.TryParse(n, true, out Key k) ? kb[k] : null;
            }
            catch { return null; }
        }
    }
}
