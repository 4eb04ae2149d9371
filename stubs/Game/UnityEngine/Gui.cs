// Stand-in for Unity's immediate-mode GUI (IMGUI): GUI, GUISkin, GUIStyle, GUIStyleState, RectOffset,
// Event and Graphics.DrawTexture. Nothing is drawn: each call inside a GUI pass (which the host opens
// and closes through StandIn.Engine) appends an entry to that pass's draw list. GUI coordinates have
// their origin at the top-left corner of the screen, y down.
using System;
using StandIn;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
        Repaint = 7, Layout = 8, DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12,
    }

    public sealed class Event
    {
        internal static Event s_Current;
        /// <summary>The event being handled by the GUI pass under way; null outside one.</summary>
        public static Event current => s_Current;
        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
    }

    public class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            name = other.name;
            normal = other.normal.Copy();
            border = other.border.Copy();
            padding = other.padding.Copy();
            margin = other.margin.Copy();
            fontSize = other.fontSize;
            alignment = other.alignment;
            fontStyle = other.fontStyle;
            wordWrap = other.wordWrap;
            richText = other.richText;
        }

        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; }
        public GUIStyle button { get; set; }
        public GUIStyle box { get; set; }

        /// <summary>Unity's built-in skin: light text, labels wrapped top-left, buttons and boxes centred.</summary>
        internal static GUISkin Builtin()
        {
            var light = new Color(0.9f, 0.9f, 0.9f, 1f);
            var skin = new GUISkin { name = "GameSkin", hideFlags = HideFlags.HideAndDontSave };
            skin.label = new GUIStyle { name = "label", wordWrap = true, padding = new RectOffset(2, 2, 1, 2), margin = new RectOffset(4, 4, 2, 2) };
            skin.button = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3), margin = new RectOffset(4, 4, 2, 2), border = new RectOffset(6, 6, 4, 4) };
            skin.box = new GUIStyle { name = "box", alignment = TextAnchor.UpperCenter, wordWrap = true, padding = new RectOffset(4, 4, 4, 4), margin = new RectOffset(4, 4, 4, 4), border = new RectOffset(6, 6, 6, 6) };
            foreach (GUIStyle s in new[] { skin.label, skin.button, skin.box }) s.normal.textColor = light;
            return skin;
        }
    }

    public static class GUI
    {
        static GUISkin s_Skin;

        internal static void Reset() => s_Skin = null;

        internal static void CheckOnGUI()
        {
            if (Event.s_Current == null) throw new ArgumentException("You can only call GUI functions from inside OnGUI.");
        }

        public static GUISkin skin
        {
            get { CheckOnGUI(); return s_Skin == null ? s_Skin = GUISkin.Builtin() : s_Skin; }
            set { CheckOnGUI(); s_Skin = value; }
        }

        public static void Label(Rect position, string text) => Label(position, text, skin.label);

        public static void Label(Rect position, string text, GUIStyle style)
        {
            CheckOnGUI();
            // The entry is added whatever the current event's type, so a Layout pass and a Repaint
            // pass each record the label, whereas Unity paints a label only during Repaint.
            Engine.Draw(new GuiEntry("label", text ?? "", position, style?.normal.background, style));
        }
    }

    public static class Graphics
    {
        /// <summary>Draws the texture in GUI coordinates; recorded as a picture when a GUI pass is under way.</summary>
        public static void DrawTexture(Rect screenRect, Texture texture)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            // Outside a GUI pass the call is dropped and nothing is recorded, whereas Unity still
            // issues the draw outside OnGUI.
            if (Event.s_Current != null) Engine.Draw(new GuiEntry("picture", "", screenRect, texture, null));
        }
    }
}
