/*
 * Capture records the mouse in GUI coordinates and latches a left-button press, and the drawing
 * helpers read that state while laying out a window. Click consumes the latched press, so one
 * press fires only the first control that checks it. Button puts fill, frame, text and Click
 * together, with colours picked by enabled, selected and hover.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ZenroLix
{
    /// <summary>
    /// Immediate-mode drawing and input for our IMGUI windows. Text styles, solid-colour styles and
    /// image styles are cached and reused across repaints, so a fill doesn't create a new texture each
    /// frame; the solid-colour cache is dropped, textures and all, once it grows past 600 entries.
    /// </summary>
    public static class Ui
    {
        public static Vector2 _mouse;             // GUI space, top-left origin: y = height - mouse.y
        public static bool _click;                 // the left button went down and hasn't been used yet
        public static int _clickFrame;             // Time.frameCount of the latest click

        // one style per size, alignment, bold and wrap
        public static readonly Dictionary<int, GUIStyle> Styles = new Dictionary<int, GUIStyle>();
        // one style per RGBA colour, dropped once there are more than 600
        public static readonly Dictionary<int, GUIStyle> Solid = new Dictionary<int, GUIStyle>();
        // one style per image texture
        public static readonly Dictionary<nint, GUIStyle> Pictures = new Dictionary<nint, GUIStyle>();

        public static Vector2 MousePos => _mouse;

        public static void Capture()
        {
            _mouse = MouseGui();
            // A press stays available on its own frame and the next. If it is pressed at frame 100
            // and nothing consumes it, a Capture at frame 102 drops it.
            if (InputUtil.MouseDown(0)) { _click = true; _clickFrame = Time.frameCount; }
            else if (_click && Time.frameCount - _clickFrame > 1) _click = false;
        }

        // Reads the legacy mouse position, falling back to the Input System's mouse if that throws,
        // and returns it in GUI space.
        public static Vector2 MouseGui()
        {
            Vector2 p = default;
            bool got = false;
            try { p = Input.mousePosition; got = true; } catch { }
            if (!got)
            {
                // If neither source gives a position, the point stays at zero, so the result's y
                // equals the screen height.
                try { Mouse m = Mouse.current; if (m is not null) p = m.position.ReadValue(); } catch { }
            }
            // For example, on a 1080-pixel-high screen, a mouse at y 100 becomes 980.
            return new Vector2(p.x, Screen.height - p.y);
        }

        public static bool Hover(Rect r) => r.Contains(_mouse);
        public static bool Click(Rect r)
        {
            if (!_click || !r.Contains(_mouse)) return false;
            // Clearing the latch makes one press count for one control only, even where rects
            // overlap.
            _click = false;
            return true;
        }

        public static GUIStyle SolidStyle(Color c)
        {
            // key on the displayed byte values, so near-identical colours share one style
            int r = (int)(Math.Clamp(c.r, 0f, 1f) * 255f + 0.5f);
            int g = (int)(Math.Clamp(c.g, 0f, 1f) * 255f + 0.5f);
            int b = (int)(Math.Clamp(c.b, 0f, 1f) * 255f + 0.5f);
            int a = (int)(Math.Clamp(c.a, 0f, 1f) * 255f + 0.5f);
            // Packs the four bytes into one int; for example, opaque pure red is 255,0,0,255. Any
            // red above 127 sets the sign bit, and the key is still unique.
            int key = (r << 24) | (g << 16) | (b << 8) | a;
            // A cached style whose texture has been destroyed is rebuilt rather than returned.
            if (Solid.TryGetValue(key, out GUIStyle hit) && hit != null && hit.normal.background != null) return hit;
            // Past the cap, every cached texture is destroyed and the cache emptied. Fill fetches
            // a style on each call, so later fills simply rebuild what they need.
            if (Solid.Count > 600)   // cap the count
            {
                foreach (GUIStyle old in Solid.Values)
                    if (old?.normal.background != null) UnityEngine.Object.Destroy(old.normal.background);
                Solid.Clear();
            }
            // A 2x2 texture of one colour, which the style stretches to any rect.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            Color32 px = new Color32((byte)r, (byte)g, (byte)b, (byte)a);
            tex.SetPixels32(new Il2CppStructArray<Color32>(new[] { px, px, px, px }));
            tex.Apply();
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            GUIStyle s = new GUIStyle();
            s.normal.background = tex;
            s.border = new RectOffset(0, 0, 0, 0);
            s.padding = new RectOffset(0, 0, 0, 0);
            s.margin = new RectOffset(0, 0, 0, 0);
            Solid[key] = s;
            return s;
        }

        public static void Fill(Rect r, Color c)
        {
            // Fills with alpha at or below 0.003 are skipped, which also keeps them out of the
            // cache.
            if (c.a <= 0.003f) return;
            GUI.Label(r, "", SolidStyle(c));
        }

        public static void Image(Rect r, Texture2D tex)
        {
            if (tex == null) return;
            // Keyed by the texture's native pointer, so every draw of the same texture object
            // reuses one style.
            if (!Pictures.TryGetValue(tex.Pointer, out GUIStyle s) || s == null)
            {
                s = new GUIStyle();
                s.normal.background = tex;
                s.border = new RectOffset(0, 0, 0, 0);
                s.padding = new RectOffset(0, 0, 0, 0);
                Pictures[tex.Pointer] = s;
            }
            GUI.Label(r, "", s);
        }

        // draws the texture directly on repaint, without a GUIStyle
        public static void Picture(Rect r, Texture tex)
        {
            if (tex == null) return;
            if (Event.current is Event e && e.type == EventType.Repaint)
                Graphics.DrawTexture(r, tex);
        }

        public static void Frame(Rect r, Color c, float t = 2f)
        {
            // Four strips of thickness t along the edges. The corners are drawn twice, which shows
            // only with translucent colours.
            Fill(new Rect(r.x, r.y, r.width, t), c);
            Fill(new Rect(r.x, r.yMax - t, r.width, t), c);
            Fill(new Rect(r.x, r.y, t, r.height), c);
            Fill(new Rect(r.xMax - t, r.y, t, r.height), c);
        }

        public static void Text(Rect r, string s, int size, Color c, TextAnchor a = TextAnchor.MiddleCenter, bool bold = true, bool wrap = true)
        {
            // Packs size, anchor, bold and wrap into one key. The anchor takes 0 to 8 times 4, at
            // most 35 with the flags, so it stays below one size step of 64. Size 17, MiddleCenter
            // (4), bold and wrap give 17*64+16+2+1 = 1107.
            int key = size * 64 + (int)a * 4 + (bold ? 2 : 0) + (wrap ? 1 : 0);
            if (!Styles.TryGetValue(key, out GUIStyle st) || st == null)
                Styles[key] = st = new GUIStyle(GUI.skin.label) { fontSize = size, alignment = a, fontStyle = bold ? FontStyle.Bold : FontStyle.Normal, wordWrap = wrap };
            // Colour isn't part of the key, so it is set on the shared style before every draw.
            st.normal.textColor = c;
            GUI.Label(r, s ?? "", st);
        }

        public static bool Button(Rect r, string label, bool enabled = true, bool selected = false, int size = 17)
        {
            bool hover = enabled && Hover(r);
            Color bg = !enabled ? new Color(0.18f, 0.18f, 0.20f, 0.90f)
                     : selected ? new Color(0.85f, 0.65f, 0.20f, 0.97f)
                     : hover ? new Color(0.36f, 0.32f, 0.46f, 0.97f) : new Color(0.24f, 0.22f, 0.30f, 0.95f);
            Fill(r, bg);
            Frame(r, enabled ? new Color(1f, 1f, 1f, hover ? 0.55f : 0.25f) : new Color(1f, 1f, 1f, 0.08f), 2f);
            Text(r, label, size, !enabled ? new Color(0.5f, 0.5f, 0.55f) : selected ? Color.black : Color.white);
            // Click is checked only when enabled, so a disabled button leaves the press for other
            // controls.
            return enabled && Click(r);
        }
    }
}
