/*
 * Forces the storage screen's slot grid to a fixed column count and moves the close button down by
 * the added rows, saving the originals the first time each is changed. Before is a Harmony prefix
 * on StorageMenu's Open, Close and CloseMenu, so each open or close first restores the saved
 * layout. Columns therefore takes effect only when called after the screen has opened.
 */
using HarmonyLib;
using Il2CppScheduleOne.UI;
using UnityEngine;
using UnityEngine.UI;

namespace ZenroLix
{
    /// <summary>
    /// Gives the storage screen a fixed column count and moves its close button down for the extra
    /// rows. Only the layout's constraint, column count and the button position are touched, and
    /// Restore puts them back.
    /// </summary>
    public static class StorageGrid
    {
        public static bool _changed, _btnMoved, _patched;
        public static GridLayoutGroup.Constraint _was;
        public static int _countWas;
        public static Vector2 _btnWas;

        public static void Patch(Harmony h)
        {
            // Patches once: a null Harmony instance leaves it unpatched so a later call can try,
            // but a failure inside still counts as patched.
            if (_patched || h == null) return;
            _patched = true;
            try
            {
                HarmonyMethod pre = new HarmonyMethod(
                    typeof(StorageGrid).GetMethod(nameof(Before),
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static));
                int hooked = 0;
                foreach (System.Reflection.MethodInfo m in AccessTools.GetDeclaredMethods(typeof(StorageMenu)))
                {
                    // Every declared method with one of these names is hooked, overloads included.
                    if (m.Name != "Open" && m.Name != "Close" && m.Name != "CloseMenu") continue;
                    h.Patch(m, prefix: pre);
                    hooked++;
                }
                if (hooked == 0)
                    Kit.Log?.Warning("Storage screen: nothing to hook, so its layout is put back when ours closes only.");
            }
            catch (System.Exception e) { Kit.Log?.Warning("Storage screen: " + e.Message); }
        }

        // Runs before the storage screen opens or closes, so it starts from its own layout.
        public static void Before() => Restore();

        public static void Columns(StorageMenu menu, int cols, int slots)
        {
            GridLayoutGroup g = menu?.SlotGridLayout;
            if (g == null || cols < 1) return;
            // Only the first change saves the originals, so repeated calls don't overwrite them
            // with values that were already changed.
            if (!_changed) { _was = g.constraint; _countWas = g.constraintCount; _changed = true; }
            // For example, 20 slots over 6 columns gives 4 rows.
            int rows = Mathf.CeilToInt(slots / (float)cols);
            g.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            g.constraintCount = cols;
            RectTransform close = menu.CloseButtonContainer;
            if (close == null) return;
            if (!_btnMoved) { _btnWas = close.anchoredPosition; _btnMoved = true; }
            // The button drops one cell height plus spacing for each row beyond the first,
            // measured from its saved position so repeated calls don't add up. With 4 rows,
            // 80-pixel cells and 10 spacing, it moves 270 down.
            close.anchoredPosition = _btnWas - new Vector2(0f, Mathf.Max(0, rows - 1) * (g.cellSize.y + g.spacing.y));
        }

        public static void Restore()
        {
            if (!_changed && !_btnMoved) return;
            try
            {
                StorageMenu m = Il2CppScheduleOne.DevUtilities.Singleton<StorageMenu>.Instance;
                GridLayoutGroup g = m != null ? m.SlotGridLayout : null;
                if (_changed && g != null) { g.constraint = _was; g.constraintCount = _countWas; }
                RectTransform close = m != null ? m.CloseButtonContainer : null;
                if (_btnMoved && close != null) close.anchoredPosition = _btnWas;
            }
            catch { }
            // The flags clear even when the menu is gone or restoring throws, so the next Columns
            // call saves fresh originals.
            _changed = false;
            _btnMoved = false;
        }
    }
}
