/*
 * Turns a right-click hold on one object into a single pick-up signal after a fixed time and draws
 * a progress bar while the timer runs. Held must be called every frame with the hovered object. It
 * updates the shared target, start time, progress and last-call frame that Showing and Draw read,
 * so the bar disappears about two frames after Held stops being called.
 */
using UnityEngine;

namespace ZenroLix;

/// <summary>Right-click hold-to-pick-up timer with an on-screen progress bar.</summary>
public static class PickupHold
{
    public const float Seconds = 0.6f;

    public static int _target;
    /// <summary>
    /// A negative _start means no hold is being timed.
    /// </summary>
    public static float _start = -1f, _progress;
    public static int _lastFrame = -10;

    public static float Progress { get => _progress; set => _progress = value; }
    public static bool Showing => Progress > 0f && Time.frameCount - _lastFrame <= 2;

    public static bool Held(GameObject target)
    {
        var id = target != null ? target.GetInstanceID() : 0;
        // A gap of more than two frames since the last call counts as a new hold, so the timer
        // restarts.
        var fresh = Time.frameCount - _lastFrame > 2;
        _lastFrame = Time.frameCount;
        // A null target, a released button or a wielded weapon cancels the hold and clears the
        // progress.
        if (id == 0 || !MouseHeld() || HoldingWeapon())
        {
            _start = -1f;
            Progress = 0f;
            _target = id;
            return false;
        }
        if (_start < 0f || id != _target || fresh)
        {
            _target = id;
            Progress = 0f;
            // Only START the clock on a press that began while hovering. This
            // way a menu click (which happens before the cursor returns to the
            // world) can never carry into an instant pick-up.
            if (!ElleFen.Keys.MouseDown(1)) { _start = -1f; return false; }
            _start = Time.unscaledTime;
        }
        // Unscaled time keeps the hold length independent of time scale. For example, 0.3 s of
        // holding gives a progress of 0.5.
        Progress = Mathf.Clamp01((Time.unscaledTime - _start) / Seconds);
        if (Progress < 1f) return false;
        // Resetting after success means keeping the button down does not fire again; a fresh press
        // is needed.
        _start = -1f;
        Progress = 0f;
        return true;
    }

    public static bool MouseHeld()
    {
        try { return Input.GetMouseButton(1); }
        catch
        {
            // If the legacy Input call throws, the Input System mouse is used instead, and false
            // is returned if that fails too.
            try { return UnityEngine.InputSystem.Mouse.current?.rightButton.isPressed ?? false; }
            catch { return false; }
        }
    }

    // True while the player is wielding a ranged or melee weapon.
    public static bool HoldingWeapon()
    {
        try
        {
            var eq = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerInventory>
                .Instance?.Equippable;
            if (eq == null) return false;
            return eq.TryCast<Il2CppScheduleOne.Equipping.Equippable_RangedWeapon>() != null
                || eq.TryCast<Il2CppScheduleOne.Equipping.Equippable_MeleeWeapon>() != null;
        }
        catch { return false; }
    }

    public static void Draw()
    {
        if (!Showing) return;
        const float width = 220f;
        var x = Screen.width * 0.5f - width * 0.5f;
        var y = Screen.height * 0.68f + 40f;
        ElleFen.FortifyApi.UiFill(new Rect(x, y, width, 8f), new Color(0f, 0f, 0f, 0.6f));
        // The fill width follows progress, so 0.5 fills 110 of the 220 px.
        ElleFen.FortifyApi.UiFill(new Rect(x, y, width * Progress, 8f), new Color(1f, 1f, 1f, 0.9f));
    }
}
