/*
 * Reads keys and mouse buttons through the legacy UnityEngine.Input getters until one of them
 * throws. From then on it uses the Input System devices for the rest of the run. Down and Held put
 * two gates on top of the raw readers: the static Suppressed flag, and a frame number another mod
 * stores in the AppDomain while a text box has focus. Control maps a legacy KeyCode name onto the
 * Input System's Key enum, so the same key settings work on both paths.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace ZenroLix
{
    /// <summary>Mouse/keyboard input. The legacy UnityEngine.Input getters are tried first; once they
    /// throw, the Input System package is used instead. Suppressed blocks key input.</summary>
    public static class InputUtil
    {
        /// <summary>
        /// Set once and never cleared, so one failing legacy call switches every reader to the
        /// Input System.
        /// </summary>
        public static bool _legacyBroken;
        public static bool Suppressed;

        public static KeyCode Parse(string name, KeyCode fallback)
        {
            // The match ignores case after trimming; for example, " f1 " gives KeyCode.F1, and
            // blank, unknown or bare numbers ("1" is no key name; Alpha1 is) give the fallback.
            if (!string.IsNullOrWhiteSpace(name) && !int.TryParse(name, out _) && Enum.TryParse(name.Trim(), true, out KeyCode k)) return k;
            return fallback;
        }

        public static bool Down(KeyCode key) => !Suppressed && !TextBoxElsewhere() && RawDown(key);
        public static bool Held(KeyCode key) => !Suppressed && !TextBoxElsewhere() && RawHeld(key);

        /// <summary>True within two frames of the frame another mod recorded in the AppDomain for a
        /// text box that has the keyboard.</summary>
        public static bool TextBoxElsewhere()
        {
            try
            {
                object o = AppDomain.CurrentDomain.GetData("EldeLio.TextBoxFrame");
                // Anything but a boxed int means no text box; a stored frame 100 blocks keys on
                // frames 100 to 102.
                return o is int f && Time.frameCount - f <= 2;
            }
            catch { return false; }
        }

        /// <summary>A key press, from the legacy getters or else straight off the Input System package.</summary>
        public static bool RawDown(KeyCode key)
        {
            // When the legacy call fails, the same call falls through to the Input System, so the
            // press still counts on the frame of the switch.
            if (!_legacyBroken) try { return Input.GetKeyDown(key); } catch { _legacyBroken = true; }
            var c = Control(key);
            return c != null && c.wasPressedThisFrame;
        }

        public static bool RawHeld(KeyCode key)
        {
            if (!_legacyBroken) try { return Input.GetKey(key); } catch { _legacyBroken = true; }
            var c = Control(key);
            return c != null && c.isPressed;
        }

        public static bool MouseDown(int button)
        {
            if (!_legacyBroken) try { return Input.GetMouseButtonDown(button); } catch { _legacyBroken = true; }
            try
            {
                var m = Mouse.current;
                if (m == null) return false;
                // Any button other than 0 reads the right button.
                return button == 0 ? m.leftButton.wasPressedThisFrame : m.rightButton.wasPressedThisFrame;
            }
            catch { return false; }
        }

        public static bool MouseHeld(int button)
        {
            if (!_legacyBroken) try { return Input.GetMouseButton(button); } catch { _legacyBroken = true; }
            try
            {
                var m = Mouse.current;
                if (m == null) return false;
                return button == 0 ? m.leftButton.isPressed : m.rightButton.isPressed;
            }
            catch { return false; }
        }

        public static KeyControl Control(KeyCode key)
        {
            try
            {
                var kb = Keyboard.current;
                if (kb == null) return null;
                string n = key.ToString();
                // Legacy and Input System names differ: Alpha5 becomes Digit5, Keypad7 becomes
                // Numpad7, LeftControl becomes LeftCtrl and Return becomes Enter; KeypadEnter is
                // tested before the Keypad prefix so it maps to NumpadEnter.
                if (n.StartsWith("Alpha")) n = "Digit" + n.Substring(5);
                else if (n.EndsWith("Control")) n = n.Replace("Control", "Ctrl");
                else if (n == "Return") n = "Enter";
                else if (n == "KeypadEnter") n = "NumpadEnter";
                else if (n.StartsWith("Keypad")) n = "Numpad" + n.Substring(6);
                // No keyboard or no matching Key gives null, which the readers treat as not
                // pressed.
                return Enum.TryParse(n, true, out Key k) ? kb[k] : null;
            }
            catch { return null; }
        }
    }
}
