// The host's handle on the engine stand-in: it steps frames (the clock), feeds the one input state
// that UnityEngine.Input and the Input System read, opens and closes GUI passes and reads what the
// last one drew, and lists the sounds played.
//
// A frame, as the host drives it:  Engine.Step(dt); ...OnUpdate...; Engine.BeginGui(); ...OnGUI...;
// Engine.EndGui(); Engine.EndFrame();
// Keys, buttons and text given while a frame is open count for that frame, given between frames
// for the next one: a key pressed in frame N reads as down in frame N only and as held until released.
using System.Collections.Generic;
using UnityEngine;

namespace StandIn
{
    /// <summary>One thing a GUI pass drew: a "label" (GUI.Label: text and/or the style's background) or a "picture" (Graphics.DrawTexture).</summary>
    public sealed class GuiEntry
    {
        internal GuiEntry(string kind, string text, Rect rect, Texture texture, GUIStyle style)
        {
            Kind = kind; Text = text; Rect = rect; Texture = texture;
            if (style == null) return;
            TextColor = style.normal.textColor; FontSize = style.fontSize; Alignment = style.alignment; FontStyle = style.fontStyle;
        }

        public string Kind { get; }
        public string Text { get; }
        /// <summary>GUI coordinates: from the top-left corner of the screen, y down.</summary>
        public Rect Rect { get; }
        public Texture Texture { get; }
        public string TextureName => Texture == null ? null : Texture.name;
        public Color TextColor { get; }
        public int FontSize { get; }
        public TextAnchor Alignment { get; }
        public FontStyle FontStyle { get; }

        /// <summary>The colour of a plain fill: the first pixel of a readable 2D texture, else null.</summary>
        public Color? FillColor => Texture is Texture2D t && t != null && t.isReadable ? t.GetPixel(0, 0) : (Color?)null;

        public override string ToString() =>
            Kind + " \"" + Text + "\" at (" + Rect.x + ", " + Rect.y + ", " + Rect.width + ", " + Rect.height + ")" + (Texture == null ? "" : " texture '" + TextureName + "'");
    }

    /// <summary>A sound started: by AudioSource.Play or AudioSource.PlayClipAtPoint.</summary>
    public sealed class PlayedSound
    {
        internal PlayedSound(string clip, Vector3 position, float volume, int frame) { Clip = clip; Position = position; Volume = volume; Frame = frame; }
        public string Clip { get; }
        public Vector3 Position { get; }
        public float Volume { get; }
        public int Frame { get; }
    }

    public static class Engine
    {
        static List<GuiEntry> s_Pass;
        static IReadOnlyList<GuiEntry> s_LastPass = new GuiEntry[0];
        static readonly List<PlayedSound> s_Sounds = new List<PlayedSound>();

        // ---- frames and clock ----

        /// <summary>True between Step and EndFrame.</summary>
        public static bool InFrame => InputState.s_InFrame;

        /// <summary>Begins the next frame, dt seconds after the last one (ending the open frame first, if any).</summary>
        public static void Step(float dt)
        {
            if (InFrame) EndFrame();
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            Time.deltaTime = dt * Time.timeScale;
            Time.time += Time.deltaTime;
            InputState.BeginFrame();
            InputState.s_InFrame = true;
        }

        /// <summary>Ends the open frame: this frame's key edges and typed text are over.</summary>
        public static void EndFrame()
        {
            InputState.EndFrame();
            InputState.s_InFrame = false;
        }

        public static void SetScreen(int width, int height) { Screen.width = width; Screen.height = height; }

        /// <summary>Makes UnityEngine.Random repeatable.</summary>
        public static void Seed(int seed) => UnityEngine.Random.s_Rng = new System.Random(seed);

        // ---- input ----

        /// <summary>Presses a key; a character key also types its character (Shift applied), Return '\n', Backspace '\b'.</summary>
        public static void KeyDown(KeyCode key) => InputState.Press(key);
        public static void KeyUp(KeyCode key) => InputState.Release(key);
        /// <summary>A press and release in the same frame: down (and held) for that frame only.</summary>
        public static void Tap(KeyCode key) { InputState.Press(key); InputState.Release(key); }
        /// <summary>Text typed without key presses (as pasted or composed): added to Input.inputString for the frame ('\b' is Backspace, '\n' Enter).</summary>
        public static void Type(string text) => InputState.Type(text ?? "");

        /// <summary>Mouse button 0 left, 1 right, 2 middle.</summary>
        public static void MouseDown(int button) => KeyDown(KeyCode.Mouse0 + button);
        public static void MouseUp(int button) => KeyUp(KeyCode.Mouse0 + button);
        public static void Click(int button) => Tap(KeyCode.Mouse0 + button);

        /// <summary>Moves the pointer, in screen pixels from the bottom-left corner (Unity's Input.mousePosition).</summary>
        public static void MouseTo(float x, float y) => InputState.s_Mouse = new Vector2(x, y);
        /// <summary>Moves the pointer, in GUI pixels from the top-left corner.</summary>
        public static void MouseToGui(float x, float y) => MouseTo(x, Screen.height - y);
        public static Vector2 Mouse => InputState.s_Mouse;

        /// <summary>Clicks a uGUI button; false (nothing runs) when it is inactive, disabled or not interactable.</summary>
        public static bool Press(UnityEngine.UI.Button button) => button != null && button.Press();

        /// <summary>When set, every UnityEngine.Input read throws, as with the Input System as the only input handling.</summary>
        public static bool LegacyInputThrows { get => InputState.s_LegacyThrows; set => InputState.s_LegacyThrows = value; }

        // ---- GUI passes ----

        /// <summary>Opens a GUI pass: Event.current is an event of this type until EndGui.</summary>
        public static void BeginGui(EventType type = EventType.Repaint)
        {
            Vector2 m = InputState.s_Mouse;
            Event.s_Current = new Event { type = type, mousePosition = new Vector2(m.x, Screen.height - m.y) };
            s_Pass = new List<GuiEntry>();
        }

        /// <summary>Closes the GUI pass and returns what it drew, in drawing order.</summary>
        public static IReadOnlyList<GuiEntry> EndGui()
        {
            Event.s_Current = null;
            if (s_Pass != null) s_LastPass = s_Pass;
            s_Pass = null;
            return s_LastPass;
        }

        /// <summary>What the last completed GUI pass drew.</summary>
        public static IReadOnlyList<GuiEntry> LastGui => s_LastPass;

        internal static void Draw(GuiEntry e) => s_Pass?.Add(e);

        // ---- sound ----

        /// <summary>Every sound started, oldest first.</summary>
        public static IReadOnlyList<PlayedSound> Sounds => s_Sounds;
        public static void ClearSounds() => s_Sounds.Clear();
        internal static void Played(AudioClip clip, Vector3 at, float volume) => s_Sounds.Add(new PlayedSound(clip.name, at, volume, Time.frameCount));

        // ---- a new run ----

        /// <summary>Puts the engine's state back as at start (the clock, input, screen, cursor, GUI, sounds, random, pipeline, event system).</summary>
        public static void Reset()
        {
            InputState.Reset();
            Time.frameCount = 0; Time.time = Time.deltaTime = Time.unscaledTime = Time.unscaledDeltaTime = 0f; Time.timeScale = 1f;
            SetScreen(1920, 1080);
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
            Event.s_Current = null; s_Pass = null; s_LastPass = new GuiEntry[0];
            GUI.Reset();
            Shader.Reset();
            s_Sounds.Clear();
            UnityEngine.Random.s_Rng = new System.Random();
            UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline = null;
            UnityEngine.EventSystems.EventSystem.current = null;
            RenderTexture.active = null;
            Physics.queriesHitTriggers = true;
        }
    }
}
