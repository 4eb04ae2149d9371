using System;
using System.Collections.Generic;
using UnityEngine;

namespace ElleFen;

/// <summary>
/// The small IMGUI toolkit shared by the menus: solid fills, outlines, text and buttons.
/// Clicks are taken by hand from the mouse state rather than through GUI.Button.
/// </summary>
internal static class Ui
{
    private static Vector2 _mouse;
    private static bool _click;
    private static int _clickFrame;

    /// <summary>
    /// Reads the pointer and the click state. Click and Hover use what this stored.
    /// </summary>
    public static void Capture()
    {
        Vector2 m = default;
        bool got = false;
        try
        {
            // Pointer position from the legacy Input manager first; the new Input System's
            // mouse is the fallback below.
            m = Input.mousePosition;
            got = true;
        }
        catch { }
        // If both sources fail, the pointer stays at the origin.
        if (!got)
        {
            try
            {
                var mouse = UnityEngine.InputSystem.Mouse.current;
                if (mouse != null)
                    m = mouse.position.ReadValue();
            }
            catch { }
        }
        // Into the top-left space IMGUI draws in, because IMGUI measures from the top and the
        // mouse position does not.
        _mouse = new Vector2(m.x, Screen.height - m.y);

        if (Keys.MouseDown(0))
        {
            _click = true;
            _clickFrame = Time.frameCount;
        }
        else if (_click && Time.frameCount - _clickFrame > 1)
            _click = false;
    }

    public static bool Hover(Rect r) => r.Contains(_mouse);

    public static bool Click(Rect r)
    {
        if (!_click || !r.Contains(_mouse)) return false;
        _click = false;   // eat it, so a click on one panel can't land on the one behind
        return true;
    }

    private static readonly Dictionary<int, GUIStyle> Styles = new();

    // Colours packed to an int for a key, and one tiny 2x2 background per distinct colour,
    // kept until the cache grows too large.
    private static readonly Dictionary<int, GUIStyle> Solid = new();

    private static GUIStyle SolidStyle(Color c)
    {
        // Each channel is rounded to 0..255 and packed into 8 bits of the key. For example, 0.5
        // becomes 128 and 1 becomes 255.
        int r = (int)(Math.Clamp(c.r, 0f, 1f) * 255f + 0.5f),
            g = (int)(Math.Clamp(c.g, 0f, 1f) * 255f + 0.5f),
            b = (int)(Math.Clamp(c.b, 0f, 1f) * 255f + 0.5f),
            a = (int)(Math.Clamp(c.a, 0f, 1f) * 255f + 0.5f),
            key = (r << 24) | (g << 16) | (b << 8) | a;
        // Also rebuilt when the cached background texture has been destroyed.
        if (Solid.TryGetValue(key, out var kept) && kept != null && kept.normal.background != null) return kept;
        // Past 600 colours, the textures are destroyed as well as dropped, so the cache can't grow
        // without bound.
        if (Solid.Count > 600)
        {
            // A long session with gradient panels creeps the colour count up; rather than leak
            // a style per colour forever, start over (these get cached again on the next frame).
            foreach (var s in Solid.Values)
                if (s != null && s.normal.background != null)
                    UnityEngine.Object.Destroy(s.normal.background);
            Solid.Clear();
        }
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        var col = new Color32((byte)r, (byte)g, (byte)b, (byte)a);
        tex.SetPixels32(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32>(
            new[] { col, col, col, col }));
        tex.Apply();
        // Kept through Resources.UnloadUnusedAssets, which would otherwise take an unreferenced
        // texture.
        tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
        var res = new GUIStyle();
        res.normal.background = tex;
        res.border = new RectOffset(0, 0, 0, 0);
        res.padding = new RectOffset(0, 0, 0, 0);
        res.margin = new RectOffset(0, 0, 0, 0);
        Solid[key] = res;
        return res;
    }

    public static void Fill(Rect r, Color c)
    {
        // Fills too faint to see, such as alpha 0.003, are skipped rather than given a style of
        // their own.
        if (c.a <= 0.003f) return;
        GUI.Label(r, "", SolidStyle(c));
    }

    /// <summary>
    /// The outline is drawn inside r, t pixels thick. The corners are painted twice.
    /// </summary>
    public static void Frame(Rect r, Color c, float t = 2f)
    {
        Fill(new Rect(r.x, r.y, r.width, t), c);
        Fill(new Rect(r.x, r.yMax - t, r.width, t), c);
        Fill(new Rect(r.x, r.y, t, r.height), c);
        Fill(new Rect(r.xMax - t, r.y, t, r.height), c);
    }

    public static void Text(Rect r, string s, int size, Color c, TextAnchor a = TextAnchor.MiddleCenter, bool bold = true, bool wrap = true)
    {
        // Alignment values stay below 9, so anchor*4 plus the two flags stays under 64 and every
        // combination gets its own key. For example, size 17, MiddleCenter, bold and wrapped gives
        // 17*64+16+2+1 = 1107.
        int key = size * 64 + (int)a * 4 + (bold ? 2 : 0) + (wrap ? 1 : 0);
        if (!Styles.TryGetValue(key, out var st) || st == null)
        {
            // GUI.skin is only available inside OnGUI, so Text must be called from there.
            st = new GUIStyle(GUI.skin.label)
            {
                fontSize = size, alignment = a, fontStyle = bold ? FontStyle.Bold : FontStyle.Normal, wordWrap = wrap
            };
            Styles[key] = st;
        }
        // Set on every call because one cached style serves every colour.
        st.normal.textColor = c;
        GUI.Label(r, s ?? "", st);
    }

    /// <summary>A single clearly-labelled button; returns true on the frame it's clicked.</summary>
    public static bool Button(Rect r, string label, bool enabled = true, bool selected = false, int size = 17)
    {
        bool hover = enabled && Hover(r);
        var col = !enabled ? new Color(0.18f, 0.18f, 0.2f, 0.9f)
            : selected ? new Color(0.85f, 0.65f, 0.2f, 0.97f)
            : hover ? new Color(0.36f, 0.32f, 0.46f, 0.97f)
            : new Color(0.24f, 0.22f, 0.3f, 0.95f);
        Fill(r, col);
        Frame(r, enabled ? new Color(1, 1, 1, hover ? 0.55f : 0.25f) : new Color(1, 1, 1, 0.08f));
        Text(r, label, size, !enabled ? new Color(0.5f, 0.5f, 0.55f)
            : selected ? Color.black : Color.white);
        // A disabled button never consumes the click, so it passes on to whatever lies behind.
        return enabled && Click(r);
    }
}
