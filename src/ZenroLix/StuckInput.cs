/*
 * Meant to be polled often, but it checks at most twice a second. A stuck typing state has to
 * persist across checks for two seconds before both flags are cleared. PrivonorLink's suppression is
 * lifted too when PrivonorLink is present.
 */
using System.Collections.Generic;
using ElleFen;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZenroLix
{
    /// <summary>
    /// Clears a typing state that outlived what set it: when the game (or HoldTheFort's key guard)
    /// still thinks the player is typing for two seconds while no menu is open, the cursor is locked
    /// and no text box has focus, both flags are cleared.
    /// </summary>
    public static class StuckInput
    {
        /// <summary>
        /// _since is the unscaled time the stuck state was first seen, or -1 while nothing is being
        /// tracked.
        /// </summary>
        public static float _next, _since = -1f;
        public static int _fixed;

        public static void Update()
        {
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.5f;
            try
            {
                PlayerCamera cam = PlayerSingleton<PlayerCamera>.Instance;
                bool typing = GameInput.IsTyping || Keys.Suppressed;

                // Only a real stuck state: typing/suppressed while nothing holds input, for a few seconds.
                if (!typing || cam == null || cam.ActiveUIElementCount != 0
                    || Cursor.lockState != CursorLockMode.Locked || Cursor.visible
                    || TextBoxInUse()) { _since = -1f; return; }

                // The first sighting only starts the timer. With half-second checks, the clear
                // lands on the first check two or more seconds later; for example, seen at 10.0,
                // cleared at 12.0.
                if (_since < 0f) { _since = Time.unscaledTime; return; }
                if (Time.unscaledTime - _since < 2f) return;

                _since = -1f;
                List<string> freed = new List<string>();
                if (typing) { GameInput.IsTyping = false; Keys.Suppressed = false;
                    try { if (PrivonorLink.Present) PrivonorLink.Suppress(false); } catch { } freed.Add("typing"); }
                // The message is logged for the first five clears only; clearing goes on after
                // that without a log.
                if (freed.Count > 0 && ++_fixed <= 5)
                    Kit.Log?.Msg("Input: something left the game thinking you were still typing ("
                        + string.Join(", ", freed) + "); cleared so you can use things again.");
            }
            catch { }
        }

        /// <summary>
        /// True only when the selected UI object has a focused TextMeshPro or legacy input field;
        /// any error reads as false.
        /// </summary>
        public static bool TextBoxInUse()
        {
            try
            {
                EventSystem es = EventSystem.current;
                GameObject cur = es != null ? es.currentSelectedGameObject : null;
                if (cur == null) return false;
                TMP_InputField tmp = cur.GetComponent<TMP_InputField>();
                if (tmp != null && tmp.isFocused) return true;
                InputField ip = cur.GetComponent<InputField>();
                if (ip != null && ip.isFocused) return true;
            }
            catch { }
            return false;
        }

    }
}
