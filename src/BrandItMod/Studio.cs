/*
 * Runs an immediate-mode, three-tab menu that opens from a placed table. Show copies the current
 * brand design into an editable draft and a snapshot, then stops the game from reacting to keys.
 * After that, Update runs once per frame to handle typing, delayed redraws and closing, and Draw
 * runs on each GUI pass to lay out a 1500x860 virtual panel scaled to the screen. Draw then hands
 * off to the Design, Packaging or Brand tab. Design edits change _draft and are pushed to Brand
 * through Changed, packaging buttons charge cash and move inventory items, and the brand tab only
 * reads Brand statistics. Draw sets _s, _ox and _oy first, and R, F and every click test read
 * them, so the helpers are only valid after Draw has run that frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;
using ZenroLix;
using ElleFen;
using Ui = ZenroLix.Ui;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;

namespace BrandItMod
{
    /// <summary>
    /// The Brand Studio - the menu that opens when a player uses the Brand Studio table.
    ///
    /// Three tabs: design the label, put it on packaging (labelling your own packs or buying branded ones),
    /// and see how well-known the brand is and who its fans are.
    ///
    /// Drawn with ZenroLix's immediate mode.
    /// </summary>
    public static class Studio
    {
        /// <summary>
        /// Name handed to FortifyApi when the menu opens and closes; both calls must use the same
        /// string.
        /// </summary>
        public const string MenuName = "bi_studio";

        /// <summary>
        /// Update and Draw do nothing while this is false. Show and Close return early if the menu
        /// is already in that state, so calling either twice is harmless.
        /// </summary>
        public static bool Open;
        public static int _tab;                  // 0 Design, 1 Packaging, 2 Your brand
        public static int _editing;              // 0 none, 1 brand name, 2 line under it
        /// <summary>
        /// The frame and the unscaled time of opening. Update uses them to ignore all input for two
        /// frames and to ignore the use key for 0.3 s.
        /// </summary>
        public static int _openedFrame;
        public static float _openedAt;
        /// <summary>
        /// The toast is drawn while unscaled time is below _toastUntil; a null _toast means there
        /// is nothing to show.
        /// </summary>
        public static float _toastUntil;
        public static string _toast;

        // The drawing scale and origin, so the drawing and the input always agree about where things are.
        public static float _s;
        public static float _ox, _oy;

        // What you are building, and what it was when the studio opened.
        public static Design _draft;
        /// <summary>
        /// Snapshot taken at open. Undo copies from it, and the Undo button is enabled only while
        /// the draft's Key differs from this snapshot's.
        /// </summary>
        public static Design _atOpen;
        public static bool _legacyBroken;        // Input.inputString has thrown once; keys are read one by one instead
        /// <summary>
        /// Makes sure a pack-preview failure is logged only once per session.
        /// </summary>
        public static bool _previewWarned;

        /// <summary>
        /// Unscaled time at which a delayed Changed call is due, or 0 when none is pending. Update
        /// fires it when due, and Close fires it early so text typed just before closing is still
        /// applied.
        /// </summary>
        public static float _redrawAt;
        public static float Cash
        {
            // Any exception while reading the balance reports 0, so the menu shows "not enough
            // cash" instead of failing.
            get { try { return S1API.Money.Money.GetCashBalance(); } catch { return 0f; } }
        }
        /// <summary>
        /// A negative multiplier is clamped to zero, so a bad setting makes prices free rather than
        /// paying the player.
        /// </summary>
        public static float Mult { get { return Mathf.Max(0f, BrandCore.PriceMult); } }

        /// <summary>
        /// Panel colours: Bg for the backdrop, Row for rows and idle buttons, Sub for secondary
        /// text, and Gold and Accent for highlights and selection.
        /// </summary>
        public static readonly Color Bg = new Color(0.06f, 0.06f, 0.07f, 0.97f);
        public static readonly Color Row = new Color(0.13f, 0.13f, 0.15f, 1f);
        public static readonly Color Sub = new Color(0.72f, 0.72f, 0.75f);
        public static readonly Color Gold = new Color(0.9f, 0.68f, 0.24f);
        public static readonly Color Dim = new Color(0.2f, 0.2f, 0.22f);
        public static readonly Color Accent = new Color(0.86f, 0.55f, 0.13f);
        public static readonly Color Steel = new Color(0.28f, 0.3f, 0.34f);
        public static readonly Color Green = new Color(0.22f, 0.52f, 0.28f);

        /// <summary>
        /// The order must match the _tab values 0, 1 and 2 that Draw uses to choose which tab to
        /// draw.
        /// </summary>
        public static readonly string[] Tabs = new string[] { "Design", "Packaging", "Your Brand" };
        /// <summary>
        /// The order must match the index mapping in DrawDesign: 0 is Bg, 1 is Ring, 2 is Logo and
        /// 3 is Text.
        /// </summary>
        public static readonly string[] ColourRows = new string[] { "Background", "Border", "Stamp", "Lettering" };

        // -------------------------------------------------------------------------------------------
        //  the table
        // -------------------------------------------------------------------------------------------

        /// <summary>
        /// Using the Brand Studio table opens the studio.
        /// </summary>
        public static bool TryUse(Placement.Placed p, RaycastHit hit, out string hint)
        {
            // The hint is set on every call, and the method always returns true, so the table
            // always claims the interaction.
            hint = $"[{FortifyApi.UseKey}] Brand Studio    [Hold Right Click] Pick up";
            // KeyDown fires only on the frame the key goes down, so holding the key opens the
            // studio once.
            if (FortifyApi.KeyDown(FortifyApi.UseKey)) Show();
            return true;
        }

        // -------------------------------------------------------------------------------------------
        //  state and plumbing
        // -------------------------------------------------------------------------------------------

        public static void Show()
        {
            if (Open) return;
            Open = true;
            _tab = 0;
            _editing = 0;
            _toast = null;
            // Clears any delayed close left over from a previous Escape.
            _closeAt = -1;
            // Two separate copies are taken, so editing the draft changes neither Brand.Current
            // nor the Undo snapshot.
            _draft = Brand.Current.Copy();
            _atOpen = Brand.Current.Copy();

            // Remember when we opened, so the key press that opened the studio doesn't close it again.
            _openedFrame = Time.frameCount;
            _openedAt = Time.unscaledTime;
            FortifyApi.OpenMenu(MenuName);
            // Game input stays suppressed for as long as the menu is open; Close turns it back on.
            Typing(true);
        }

        public static void Close()
        {
            if (!Open) return;

            // Applies any redraw still waiting from recent typing before the brand is saved.
            if (_redrawAt > 0f) { _redrawAt = 0f; Changed(); }
            Open = false;
            _closeAt = -1;
            _editing = 0;
            // Input is given back before the menu is closed. The preview is hidden, and the brand
            // is saved last, so it includes the flushed change.
            Typing(false);
            FortifyApi.CloseMenu(MenuName);
            Preview.Hide();
            Brand.Save();
        }

        /// <summary>
        /// Stop the game and other mods reacting to keystrokes typed here.
        /// </summary>
        public static void Typing(bool on)
        {
            // InputUtil.Suppressed is set outside any try. The other two calls each get their own
            // try, so if one fails the other still runs.
            InputUtil.Suppressed = on;
            try { FortifyApi.Typing(on); } catch { }
            try { GameInput.IsTyping = on; } catch { }
        }

        public static void Toast(string s)
        {
            _toast = s;
            // Uses unscaled time, so a paused or slowed game doesn't stretch the 5-second display.
            _toastUntil = Time.unscaledTime + 5f;
        }

        public static void Changed()
        {
            // Trims the name to 18 and the tagline to 26 before publishing the draft. MakeFontTex
            // then rebuilds the lettering samples only if the first nine characters of the name
            // changed.
            _draft.Name = Design.Clean(_draft.Name, Design.MaxName);
            _draft.Tagline = Design.Clean(_draft.Tagline, Design.MaxTagline);
            Brand.SetDesign(_draft);
            MakeFontTex();
        }

        // -------------------------------------------------------------------------------------------
        //  input
        // -------------------------------------------------------------------------------------------

        // Which key means which, on a US layout: unshifted, shifted.
        public static readonly (KeyCode, char, char)[] Keys = BuildKeys();

        /// <summary>
        /// Frame on which a pending close happens, or -1 when no close is pending. Escape schedules
        /// the close three frames ahead instead of closing during the same frame.
        /// </summary>
        public static int _closeAt = -1;

        public static void Update()
        {
            if (!Open) return;

            // While a close is pending, all other input is ignored until that frame arrives.
            if (_closeAt >= 0)
            {
                if (Time.frameCount >= _closeAt) Close();
                return;
            }
            // Skips the opening frame and the one after it, so the key press that opened the
            // studio isn't also read as a close or as typed text.
            if (Time.frameCount - _openedFrame < 2) return;

            // Fires the delayed redraw once its time has passed.
            if (_redrawAt > 0f && Time.unscaledTime >= _redrawAt) { _redrawAt = 0f; Changed(); }

            if (_editing != 0)
            {
                // Shift only matters on the fallback path, where keys are read one by one.
                bool shift = InputUtil.RawHeld(KeyCode.LeftShift) || InputUtil.RawHeld(KeyCode.RightShift);
                bool typed = false;
                foreach (char ch in TypedThisFrame(shift))
                {
                    // If Enter has ended editing earlier in the loop, any later characters typed
                    // in the same frame are dropped.
                    if (_editing == 0) break;
                    if (ch == '\n' || ch == '\r') { _editing = 0; break; }
                    // 3 - _editing swaps the fields: 1 becomes 2 and 2 becomes 1.
                    if (ch == '\t') { _editing = 3 - _editing; continue; }

                    string text = _editing == 1 ? _draft.Name : _draft.Tagline;
                    // These limits match the lengths Changed passes to Design.Clean.
                    int max = _editing == 1 ? Design.MaxName : Design.MaxTagline;
                    if (ch == '\b')
                    {
                        // Backspace on empty text is ignored rather than throwing.
                        if (text.Length == 0) continue;
                        text = text.Substring(0, text.Length - 1);
                    }
                    else
                    {
                        // Drops control characters, anything outside ASCII, '|' (the character
                        // TextBox draws as its cursor) and any character once the field is full.
                        if (ch < ' ' || ch >= 127 || ch == '|' || text.Length >= max) continue;
                        text += ch;
                    }
                    if (_editing == 1) _draft.Name = text; else _draft.Tagline = text;
                    typed = true;
                }

                // The label itself is redrawn a moment after the typing stops.
                if (typed)
                {
                    // Cleans the text right away, so the text box shows what Changed will later
                    // store.
                    _draft.Name = Design.Clean(_draft.Name, Design.MaxName);
                    _draft.Tagline = Design.Clean(_draft.Tagline, Design.MaxTagline);
                    // Each keystroke pushes the deadline back, so the label redraws once, 0.3 s
                    // after the last key. For example, keys at 1.0 s and 1.2 s give a single
                    // redraw at 1.5 s.
                    _redrawAt = Time.unscaledTime + 0.3f;
                }
                // Escape while typing only stops editing and leaves the menu open. It is checked
                // after the loop, so characters typed in the same frame are kept.
                if (InputUtil.RawDown(KeyCode.Escape)) { _editing = 0; return; }
            }
            else
            {
                if (InputUtil.RawDown(KeyCode.Escape)) { _closeAt = Time.frameCount + 3; return; }
                // The use key closes the menu only after 0.3 s, which keeps the press that opened
                // it from closing it.
                if (Time.unscaledTime - _openedAt > 0.3f && InputUtil.RawDown(FortifyApi.UseKey)) Close();
            }
        }

        /// <summary>
        /// Builds the fallback table. It relies on Unity's letter and digit KeyCodes being
        /// consecutive: for 'c', KeyCode.A + 2 is KeyCode.C, which maps to 'c' and 'C'.
        /// </summary>
        public static (KeyCode, char, char)[] BuildKeys()
        {
            var keys = new List<(KeyCode, char, char)>();
            for (char c = 'a'; c <= 'z'; c++)
                keys.Add((KeyCode.A + (c - 'a'), c, char.ToUpperInvariant(c)));
            // Indexed by digit, so Alpha0 gets ')' and Alpha1 gets '!'.
            string shifted = ")!@#$%^&*(";
            for (int i = 0; i <= 9; i++)
                keys.Add((KeyCode.Alpha0 + i, (char)('0' + i), shifted[i]));
            keys.Add((KeyCode.Space, ' ', ' '));
            keys.Add((KeyCode.Minus, '-', '_'));
            keys.Add((KeyCode.Equals, '=', '+'));
            keys.Add((KeyCode.Period, '.', '>'));
            keys.Add((KeyCode.Comma, ',', '<'));
            keys.Add((KeyCode.Quote, '\'', '"'));
            keys.Add((KeyCode.Slash, '/', '?'));
            keys.Add((KeyCode.Semicolon, ';', ':'));
            // Editing keys give the same character with or without Shift. These are the '\b', '\n'
            // and '\t' values that Update checks for.
            keys.Add((KeyCode.Backspace, '\b', '\b'));
            keys.Add((KeyCode.Return, '\n', '\n'));
            keys.Add((KeyCode.KeypadEnter, '\n', '\n'));
            keys.Add((KeyCode.Tab, '\t', '\t'));
            return keys.ToArray();
        }

        /// <summary>
        /// Prefers Unity's Input.inputString, which already applies the keyboard layout and Shift.
        /// Tab is appended separately from a raw key check, because Update needs '\t' to switch
        /// fields.
        /// </summary>
        public static string TypedThisFrame(bool shift)
        {
            var sb = new StringBuilder();
            if (!_legacyBroken)
            {
                try
                {
                    sb.Append(UnityEngine.Input.inputString ?? "");
                    if (InputUtil.RawDown(KeyCode.Tab)) sb.Append('\t');
                    return sb.ToString();
                }
                catch { _legacyBroken = true; }
            }

            // Fallback path: each key pressed this frame adds one character, in the order of the
            // Keys table rather than the order the keys were typed.
            foreach (var (key, plain, upper) in Keys)
                if (InputUtil.RawDown(key)) sb.Append(shift ? upper : plain);
            return sb.ToString();
        }

        // -------------------------------------------------------------------------------------------
        //  numbers
        // -------------------------------------------------------------------------------------------

        public static Rect R(float x, float y, float w, float h)
        {
            // Maps virtual panel units to screen pixels using the scale and origin that Draw set
            // for this frame.
            return new Rect(_ox + x * _s, _oy + y * _s, w * _s, h * _s);
        }
        public static int F(int size)
        {
            // Scales a font size and never goes below 9 pixels. For example, size 10 at scale 0.5
            // gives 5, which becomes 9.
            return Mathf.Max(9, Mathf.RoundToInt(size * _s));
        }

        // -------------------------------------------------------------------------------------------
        //  drawing
        //
        //  All of it is immediate mode, re-drawn every frame one rectangle at a time.
        // -------------------------------------------------------------------------------------------

        public static void Label(float x, float y, float w, float h, string text, int size, Color c, TextAnchor a = TextAnchor.MiddleLeft, bool bold = true)
        {
            Ui.Text(R(x, y, w, h), text, F(size), c, a, bold, true);
        }

        /// <summary>
        /// Returns true only on the frame an enabled button is clicked. Disabled buttons are drawn
        /// in Dim and never report a click. Hovering lightens the colour 18% toward white; a
        /// selected button gets a gold frame 3 units thick, and a hovered one gets a white frame 2
        /// units thick.
        /// </summary>
        public static bool Button(float x, float y, float w, float h, string label, Color col, bool enabled = true, int size = 16, bool selected = false)
        {
            Rect r = R(x, y, w, h);
            bool hot = enabled && Ui.Hover(r);
            Color c = !enabled ? Dim : (hot ? Color.Lerp(col, Color.white, 0.18f) : col);
            Ui.Fill(r, c);
            if (hot || selected)
                Ui.Frame(r, selected ? Gold : new Color(1f, 1f, 1f, 0.45f), Mathf.Max(1f, (selected ? 3f : 2f) * _s));
            if (label != null)
                Ui.Text(r, label, F(size), enabled ? Color.white : new Color(0.5f, 0.5f, 0.52f), TextAnchor.MiddleCenter, true, true);
            return enabled && Ui.Click(r);
        }

        /// <summary>
        /// Rounds to whole dollars with group separators in the current culture; for example,
        /// 1234.6 becomes "$1,235" in US English.
        /// </summary>
        public static string Money(float v)
        {
            return "$" + Mathf.Round(v).ToString("N0");
        }

        /// <summary>
        /// Always opaque, because the alpha is fixed at 1.
        /// </summary>
        public static Color C(Rgb c)
        {
            return new Color(c.R, c.G, c.B, 1f);
        }

        /// <summary>
        /// Builds a white texture whose alpha is each mask value clamped to 0..1. The mask m must
        /// hold w*h values, row by row starting from the top.
        /// </summary>
        public static Texture2D Mask(float[] m, int w, int h)
        {
            // Rows are flipped: a mask's rows count down from the top, a texture's count up from the bottom.
            var pix = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    pix[(h - 1 - y) * w + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(m[y * w + x]) * 255f));
            // Clamp wrapping keeps the edge pixels from bleeding across to the opposite side when
            // the texture is scaled.
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp
            };
            t.SetPixels32(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32>(pix));
            t.Apply(false);
            // Keeps Unity's unused-asset sweep from freeing textures that are held only by these
            // static arrays. The lettering textures are destroyed explicitly in MakeFontTex when
            // they are rebuilt.
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return t;
        }

        /// <summary>
        /// One lettering sample per font and one icon per stamp, indexed like Design.Font and
        /// Design.Stamp. _fontWord is the word the lettering samples were last drawn with.
        /// </summary>
        public static Texture2D[] _fontTex;
        public static Texture2D[] _stampTex;
        public static string _fontWord;

        public static void MakeFontTex()
        {
            // A blank or missing name is drawn as "Brand", so the samples always show something.
            string word = string.IsNullOrWhiteSpace(_draft?.Name) ? "Brand" : _draft.Name.Trim();

            // The lettering samples only have room for a short word, so a long brand name is cut here.
            if (word.Length > 9) word = word.Substring(0, 9);
            // Draw calls this every frame, so this check makes the call cost nothing until the
            // sample word changes.
            if (_fontTex != null && word == _fontWord) return;
            _fontWord = word;
            int n = LabelArt.Fonts.Count;
            // Destroys the old textures before making new ones, so renaming the brand doesn't pile
            // up textures.
            if (_fontTex != null)
                foreach (var t in _fontTex) if (t != null) UnityEngine.Object.Destroy(t);
            _fontTex = new Texture2D[n];
            for (int i = 0; i < n; i++)
                _fontTex[i] = Mask(LabelArt.Word(i, word, 200, 64), 200, 64);
        }

        public static void MakeStampTex()
        {
            // Stamp icons are built once, on first use, and never rebuilt afterward.
            if (_stampTex != null) return;
            Stamps st = LabelArt.StampSet;
            _stampTex = new Texture2D[st.Masks.Count];
            for (int i = 0; i < st.Masks.Count; i++)
            {
                float[] m = new float[64 * 64];
                for (int y = 0; y < 64; y++)
                    for (int x = 0; x < 64; x++)
                        m[y * 64 + x] = st.Sample(i, (x + 0.5f) / 64f, (y + 0.5f) / 64f);
                _stampTex[i] = Mask(m, 64, 64);
            }
        }

        public static void Draw()
        {
            if (!Open) return;

            const float W = 1500f, H = 860f;
            // For a 1920x1080 screen: min(1, 1) × 1.12 = 1.12. That puts the origin at ((1920 −
            // 1680) / 2, (1080 − 963.2) / 2) = (120, 58.4). The scale is kept between 0.5 and 2.
            _s = Mathf.Clamp(Mathf.Min(Screen.height / 1080f, Screen.width / 1920f) * 1.12f, 0.5f, 2f);
            _ox = (Screen.width - W * _s) * 0.5f;
            _oy = (Screen.height - H * _s) * 0.5f;
            // Called every frame, but both calls return at once when nothing has changed.
            MakeFontTex();
            MakeStampTex();

            Ui.Fill(R(0, 0, W, H), Bg);
            Ui.Frame(R(0, 0, W, H), Accent, Mathf.Max(1f, 2f * _s));
            Ui.Fill(R(0, 0, W, 6), Accent);

            Label(28, 16, 700, 44, "BRAND STUDIO", 32, Color.white);
            Label(28, 58, 980, 22, "Design your label, put it on your packaging, and watch your brand get known.", 15, Sub, bold: false);
            Label(980, 18, 340, 40, "Cash on you: " + Money(Cash), 18, Gold, TextAnchor.MiddleRight);
            // Returns right after closing, so nothing else is drawn or clicked in that frame.
            if (Button(1340, 18, 132, 40, "Close (Esc)", Steel, true, 15)) { Close(); return; }

            // Switching tabs also ends any text editing, so keys typed afterward can't change a
            // field that is no longer shown.
            for (int i = 0; i < Tabs.Length; i++)
                if (Button(28 + i * 190, 92, 180, 40, Tabs[i], _tab == i ? Accent : Row, true, 17))
                {
                    _tab = i;
                    _editing = 0;
                }

            // Every tab starts 150 units down, below the header and the tab buttons.
            if (_tab == 0) DrawDesign(150, W, H);
            else if (_tab == 1) DrawPacks(150, W, H);
            else DrawBrand(150, W, H);

            // The toast sits on the bottom strip of the panel until it times out.
            if (_toast != null && Time.unscaledTime < _toastUntil)
                Label(28, 822, W - 56, 30, _toast, 16, Gold, TextAnchor.MiddleCenter);

            // Only when Fortify's dev keys are on.
            if (FortifyApi.DevKeys)
            {
                // Developer shortcuts. The pack and popup buttons close the studio before they
                // act; the sale button leaves it open.
                if (Button(W - 28 - 150 - 300, H - 44, 140, 32, "Dev: pack", Dim, true, 12)) { Close(); BrandCore.DevPack(); }
                if (Button(W - 28 - 150 - 150, H - 44, 140, 32, "Dev: popup", Dim, true, 12)) { Close(); Sales.DevPopup(); }
                if (Button(W - 28 - 150, H - 44, 140, 32, "Dev: sale", Dim, true, 12)) Sales.DevSale(true);
            }
        }

        /// <summary>
        /// which is the _editing value this box owns (1 or 2). Clicking the box makes it active; it
        /// stops being active through Enter, Escape, Tab or clicking another control.
        /// </summary>
        public static void TextBox(float x, float y, float w, string title, string value, int which)
        {
            Label(x, y, w, 20, title, 13, Sub);
            Rect r = R(x, y + 22, w, 44);
            bool on = _editing == which;
            Ui.Fill(r, on ? new Color(0.16f, 0.15f, 0.12f) : Row);
            Ui.Frame(r, on ? Gold : new Color(1f, 1f, 1f, Ui.Hover(r) ? 0.4f : 0.15f), Mathf.Max(1f, 2f * _s));
            // The cursor blinks every half second: at 3.2 s, (int)6.4 is 6, which is even, so it
            // shows; at 3.7 s, (int)7.4 is 7, so it hides.
            string show = value + (on && (int)(Time.unscaledTime * 2f) % 2 == 0 ? "|" : "");

            // An empty box that is not being edited shows "(none)" in Sub; an empty box being
            // edited shows only the blinking cursor.
            Label(x + 12, y + 22, w - 24, 44, show.Length == 0 ? (on ? "" : "(none)") : show, 20, on || value.Length > 0 ? Color.white : Sub);
            if (Ui.Click(r)) _editing = which;
        }

        public static void DrawDesign(float top, float W, float H)
        {
            // Every control on this tab writes into this draft and then calls Changed, which
            // publishes it and redraws the label at once.
            Design d = _draft;
            float x = 28, y = top;

            // ----- the words

            TextBox(x, top, 360, "BRAND NAME  (up to 18)", d.Name, 1);
            TextBox(x + 376, top, 384, "LINE UNDER IT  (up to 26, or none)", d.Tagline, 2);

            // ----- shape

            y = top + 80;
            Label(x, y, 400, 20, "LABEL SHAPE", 13, Sub);
            for (int i = 0; i < LabelArt.Shapes.Length; i++)
            {
                // Shape buttons sit 109 units apart; the current shape is drawn as selected.
                if (Button(x + i * 109, y + 22, 101, 38, LabelArt.Shapes[i], Row, true, 15, d.Shape == i))
                {
                    d.Shape = i;
                    _editing = 0;
                    Changed();
                }
            }

            // ----- lettering

            y = top + 146;
            Label(x, y, 400, 20, "LETTERING", 13, Sub);
            // Draws nothing until MakeFontTex has built the samples.
            for (int i = 0; _fontTex != null && i < _fontTex.Length; i++)
            {
                float cx = x + i * 95;
                if (Button(cx, y + 22, 88, 50, null, Row, true, 14, d.Font == i))
                {
                    d.Font = i;
                    _editing = 0;
                    Changed();
                }
                // The sample image is drawn after its button, so it sits on top of the button's
                // fill.
                Ui.Image(R(cx + 4, y + 22 + 8, 80, 26), _fontTex[i]);
                Label(cx, y + 22 + 34, 88, 14, LabelArt.FontNames[i], 10, Sub, TextAnchor.MiddleCenter, false);
            }

            // ----- stamp

            y = top + 230;
            Label(x, y, 400, 20, "STAMP", 13, Sub);
            for (int i = 0; _stampTex != null && i < _stampTex.Length; i++)
            {
                // Thirteen stamps per row: stamp 14 is in column 1 of row 1, 58.5 units right of
                // the first column and 58 units down.
                float sx = x + i % 13 * 58.5f;
                float sy = y + 22 + i / 13 * 58;
                if (Button(sx, sy, 52, 52, null, Row, true, 12, d.Stamp == i))
                {
                    d.Stamp = i;
                    _editing = 0;
                    Changed();
                }
                Ui.Image(R(sx + 6, sy + 6, 40, 40), _stampTex[i]);
            }

            y = top + 430;
            for (int i = 0; i < ColourRows.Length; i++)
            {
                float cy = y + i * 38;
                Label(x, cy, 120, 30, ColourRows[i], 14, Sub);
                // The palette index this colour row currently uses, picked by row using the
                // mapping in ColourRows.
                int idx = i == 0 ? d.Bg : i == 1 ? d.Ring : i == 2 ? d.Logo : d.Text;

                for (int j = 0; j < Palette.All.Length; j++)
                {
                    // Swatches are 25 units wide and 28.4 units apart, so they fit in one line
                    // beside the row label.
                    Rect r = R(x + 124 + j * 28.4f, cy + 2, 25, 25);
                    Ui.Fill(r, C(Palette.All[j].Color));
                    if (j == idx) Ui.Frame(r, Color.white, Mathf.Max(1f, 3f * _s));
                    else if (Ui.Hover(r)) Ui.Frame(r, new Color(1, 1, 1, 0.5f), Mathf.Max(1f, 1.5f * _s));
                    if (Ui.Click(r))
                    {
                        // Writes the clicked swatch into the field for this row, following the
                        // same mapping as idx above.
                        if (i == 0) d.Bg = j; else if (i == 1) d.Ring = j; else if (i == 2) d.Logo = j; else d.Text = j;
                        _editing = 0;
                        Changed();
                    }
                }
            }

            // ----- the label itself, and the pack it is going on

            float px = 820, sz = 318;

            Ui.Fill(R(px, top, sz, sz), new Color(0.11f, 0.11f, 0.12f));
            // Brand.Tex is the rendered label that SetDesign produced from the last Changed call.
            if (Brand.Tex != null) Ui.Image(R(px + 12, top + 12, sz - 24, sz - 24), Brand.Tex);

            Ui.Fill(R(px + sz + 16, top, sz, sz), new Color(0.11f, 0.11f, 0.12f));
            if (Packs.Ready)
            {
                try
                {
                    // Show is called every frame while this tab is drawn; Close hides the preview.
                    Preview.Show();
                    if (Preview.Texture != null)
                        Ui.Picture(R(px + sz + 16, top, sz, sz), Preview.Texture);
                    bool dragging = false;
                    // The packs turn only while the left button is held with the mouse over the
                    // preview square. An error while reading input counts as not dragging.
                    try { dragging = InputUtil.MouseHeld(0) && Ui.Hover(R(px + sz + 16, top, sz, sz)); } catch { }
                    Preview.Drag(dragging, Ui.MousePos.x);
                }
                catch (Exception e)
                {
                    // On any preview error, the error is logged once per session and the preview
                    // is hidden. Drawing the preview is tried again on the next frame.
                    if (!_previewWarned) { _previewWarned = true; Kit.Log?.Warning($"Brand It: the pack preview ({e})."); }
                    Preview.Hide();
                }
            }

            float hy = top + sz + 18;
            string named = Brand.DisplayName;
            // The text changes depending on whether the brand has a display name yet.
            Label(px, hy, 652, 70, $"Every branded baggie, jar and brick carries this label, and changing it here changes all of them. {(named != null ? $"Customers will ask for \"{named}\" by name." : "Give your brand a name so customers can ask for it.")}", 14, Sub, TextAnchor.UpperLeft, false);

            if (Button(px, hy + 82, 200, 44, "Shuffle", Steel, true, 16)) { Shuffle(); _editing = 0; Changed(); }
            // Compares the Key of the draft with the Key of the snapshot to decide whether there
            // is anything to undo.
            bool undoOn = _draft.Key != _atOpen.Key;
            // Copies the snapshot again, so later edits to the draft can't change it.
            if (Button(px + 216, hy + 82, 200, 44, "Undo changes", Steel, undoOn, 16)) { _draft = _atOpen.Copy(); _editing = 0; Changed(); }

            Label(px, hy + 140, 652, 40, _editing != 0 ? "Typing: Enter to finish, Tab for the other line." : "Click a box to type. Drag the packs to turn them.", 13, Sub, TextAnchor.UpperLeft, false);
        }
        // ---------------------------------------------------------------------------------------------
        //  shuffling
        // ---------------------------------------------------------------------------------------------

        public static readonly System.Random Rng = new System.Random();

        // A brand only gets a generated name and slogan if the player never chose one, so a hand-typed name survives a shuffle.
        public static readonly string[] Words1 = { "Kush", "Night", "Blue", "Lucky", "Royal", "Golden", "Ghost", "Rocket", "Velvet", "Wild", "Neon", "Silver", "Cosmic", "Crown", "Midnight", "Sunset" };
        public static readonly string[] Words2 = { "Kingdom", "Shift", "Magic", "Club", "Leaf", "Supply", "Co.", "Labs", "Garden", "Farms", "Reserve", "Select", "Dreams", "Cartel", "Works" };
        /// <summary>
        /// The empty last entry lets a shuffle leave the line under the name blank, with a
        /// one-in-nine chance.
        /// </summary>
        public static readonly string[] Lines = { "PREMIUM QUALITY", "EST. 2025", "GROWN WITH LOVE", "TOP SHELF", "SMALL BATCH", "HAND PACKED", "THE REAL DEAL", "NO SUBSTITUTES", "" };

        /// <summary>
        /// Picks a colour whose brightness is well away from the background's, so the label stays readable.
        /// </summary>
        public static int Contrasting(ref ContrastPick pick)
        {
            // Makes up to 40 random picks and returns the first colour whose brightness differs
            // from the background's by more than 0.35. For example, with a background luma of 0.8,
            // a colour must have a luma below 0.45.
            for (int i = 0; i < 40; i++)
            {
                int c = Rng.Next(pick.count);
                if (Mathf.Abs(Palette.Of(c).Luma - pick.baseLuma) > 0.35f) return c;
            }
            return pick.baseLuma > 0.5f ? 0 : 2; // never found one: a fixed fallback by how bright the background is
        }
        [StructLayout(LayoutKind.Auto)]
        public struct ContrastPick
        {
            /// <summary>
            /// count is the number of palette entries to choose from; baseLuma is the brightness of
            /// the chosen background.
            /// </summary>
            public int count;
            public float baseLuma;
        }

        public static void Shuffle()
        {
            Design d = _draft;
            // Shape, lettering and stamp are picked at random. Math.Max(1, …) keeps Next's
            // argument positive when a list is empty, which then gives index 0.
            d.Shape = Rng.Next(LabelArt.Shapes.Length);
            d.Font = Rng.Next(Math.Max(1, LabelArt.Fonts.Count));
            d.Stamp = Rng.Next(Math.Max(1, LabelArt.StampSet.Masks.Count));
            // The background is picked first, and its brightness becomes the reference for the
            // border, stamp and lettering colours.
            ContrastPick t = new ContrastPick { count = Palette.All.Length };
            d.Bg = Rng.Next(t.count);
            t.baseLuma = Palette.Of(d.Bg).Luma;
            d.Ring = Contrasting(ref t);
            // The stamp and the lettering each have an even chance of reusing the border colour;
            // otherwise each gets its own contrasting pick.
            d.Logo = Rng.NextDouble() < 0.5 ? d.Ring : Contrasting(ref t);
            d.Text = Rng.NextDouble() < 0.5 ? d.Ring : Contrasting(ref t);

            // Only a brand still on the default name gets a made-up one.
            if (Brand.DisplayName == null && d.Name.Trim().Equals("MY BRAND", StringComparison.OrdinalIgnoreCase))
            {
                // The longest pair that can come out, "Midnight Reserve", has 16 characters,
                // within the 18-character limit.
                d.Name = Words1[Rng.Next(Words1.Length)] + " " + Words2[Rng.Next(Words2.Length)];
                d.Tagline = Lines[Rng.Next(Lines.Length)];
            }
        }

        // ---------------------------------------------------------------------------------------------
        //  Packaging tab
        // ---------------------------------------------------------------------------------------------

        public static uint InPockets(string id)
        {
            // The total number of this item the player holds. A missing inventory or an exception
            // counts as 0.
            try { return PlayerSingleton<PlayerInventory>.Instance?.GetAmountOfItem(id) ?? 0; }
            catch { return 0; }
        }

        public static void DrawPacks(float top, float W, float H)
        {
            Label(28, top, W - 56, 50, "Put a branded pack in a packaging station instead of a plain one and the product comes out under your brand. Your packagers use them too: give them branded packs and they pack with those.", 15, Sub, TextAnchor.UpperLeft, false);

            if (!Packs.Ready)
            {
                Label(28, top + 70, 900, 30, "The packaging isn't ready yet.", 16, Gold);
                return;
            }

            float y = top + 70;
            foreach (var m in Packs.All)
            {
                // Each row takes 130 units: 118 for the filled box and a 12-unit gap.
                float h = 130;
                Ui.Fill(R(28, y, W - 56, h - 12), Row);
                var icon = m.Def.Icon;
                if (icon != null && icon.texture != null) Ui.Image(R(44, y + 12, 94, 94), icon.texture);

                Label(156, y + 12, 500, 34, m.Def.Name, 22, Color.white);
                uint plainHere = InPockets(m.Plain.ID);
                uint brandedHere = InPockets(m.Id);
                // Labelling only costs the label; a new branded pack costs the plain pack plus the
                // label. For example, with a base price of 3, a label cost of 1 and a multiplier
                // of 2, that is $2 each to label and $8 each new.
                float cost = Packs.LabelCost(m.Plain.ID) * Mult;
                float fresh = (m.Plain.BasePurchasePrice + Packs.LabelCost(m.Plain.ID)) * Mult;
                Label(156, y + 48, 560, 26, $"In your pockets: {plainHere} plain, {brandedHere} branded. Holds {m.Plain.Quantity} unit{(m.Plain.Quantity == 1 ? "" : "s")}.", 15, Sub, TextAnchor.MiddleLeft, false);
                Label(156, y + 76, 560, 26, $"Labelling your own: {Money(cost)} each.   New branded {m.PlainName.ToLowerInvariant()}s: {Money(fresh)} each.", 15, Sub, TextAnchor.MiddleLeft, false);

                // The three buttons are 186 units wide and 10 apart, aligned to the right edge of
                // the row.
                float bx = W - 28 - 16 - (186 * 3 + 30);
                // The labelling buttons are disabled when the player holds no plain packs. "Label
                // 10" labels at most what the player holds.
                if (Button(bx, y + 34, 186, 50, "Label 10", Green, plainHere > 0)) Label(m, (int)Math.Min(10, plainHere));
                if (Button(bx + 196, y + 34, 186, 50, plainHere == 0 ? "Label all" : $"Label all ({plainHere})", Green, plainHere > 0)) Label(m, (int)plainHere);
                if (Button(bx + 392, y + 34, 186, 50, "Buy 10 branded", Steel, true)) Buy(m, 10);

                y += h;
            }
        }

        /// <summary>
        /// A zero or negative cost succeeds without touching cash. The 0.01 margin absorbs float
        /// rounding, and a failed cash change shows a toast and returns false.
        /// </summary>
        public static bool Pay(float cost, string what)
        {
            if (cost <= 0f) return true;
            if (Cash + 0.01f < cost) { Toast($"{what} costs {Money(cost)}. You've got {Money(Cash)} cash on you."); return false; }
            try { S1API.Money.Money.ChangeCashBalance(-cost, true, true); return true; }
            catch (Exception e) { Toast("Couldn't take the cash."); Kit.Log?.Warning("Brand It: paying (" + e.Message + ")."); return false; }
        }

        /// <summary>
        /// Gives the player `n` of an item, in stacks, and returns how many actually fitted.
        /// </summary>
        public static int Give(ItemDefinition def, int n)
        {
            var inv = PlayerSingleton<PlayerInventory>.Instance;
            if (inv == null || def == null) return 0;
            int stack = Math.Max(1, def.StackLimit);
            int given = 0;
            while (given < n)
            {
                int k = Math.Min(stack, n - given);
                var inst = def.GetDefaultInstance(k);
                if (!inv.CanItemFitInInventory(inst, k)) break;
                inv.AddItemToInventory(inst);
                given += k;
            }
            return given;
        }

        internal static void Label(Packs.Made m, int n)
        {
            // A request for zero or fewer packs does nothing.
            if (n <= 0) return;
            try
            {
                var inv = PlayerSingleton<PlayerInventory>.Instance;
                if (inv == null) return;
                // Checks the player has cash for all n labels before changing anything in the
                // inventory.
                float cost = Packs.LabelCost(m.Plain.ID) * Mult * n;
                if (Cash + 0.01f < cost) { Toast($"Labels for {n} cost {Money(cost)}. You've got {Money(Cash)} cash on you."); return; }

                // Removes the plain packs first, then gives branded ones; any that don't fit are
                // handed back as plain. For example, with n = 10 and room for 6, the player gets 6
                // branded, 4 plain back, and is charged for 6.
                inv.RemoveAmountOfItem(m.Plain.ID, (uint)n);
                int given = Give(m.Def, n);
                if (given < n) Give(m.Plain, n - given);
                if (given <= 0) { Toast("No room in your pockets."); return; }

                // Charges only for the packs that actually became branded.
                Pay(Packs.LabelCost(m.Plain.ID) * Mult * given, "Labels");
                Toast($"Labelled {given} {m.PlainName.ToLowerInvariant()}{(given == 1 ? "" : "s")} for {Money(Packs.LabelCost(m.Plain.ID) * Mult * given)}.");
                Ping();
            }
            catch (Exception e) { Kit.Log?.Warning("Brand It: labelling (" + e.Message + ")."); }
        }

        internal static void Buy(Packs.Made m, int n)
        {
            try
            {
                // Buying needs no plain packs. Cash is checked for all n, but only the packs that
                // fit are charged.
                float each = (m.Plain.BasePurchasePrice + Packs.LabelCost(m.Plain.ID)) * Mult;
                if (Cash + 0.01f < each * n) { Toast($"{n} branded {m.PlainName.ToLowerInvariant()}s cost {Money(each * n)}. You've got {Money(Cash)} cash on you."); return; }
                int given = Give(m.Def, n);
                if (given <= 0) { Toast("No room in your pockets."); return; }
                Pay(each * given, "Branded packaging");
                Toast($"Bought {given} branded {m.PlainName.ToLowerInvariant()}{(given == 1 ? "" : "s")} for {Money(each * given)}.");
                Ping();
            }
            catch (Exception e) { Kit.Log?.Warning("Brand It: buying (" + e.Message + ")."); }
        }

        public static void Ping()
        {
            // Runs after every successful labelling or purchase.
            StudioModel.Printed();
        }

        // ---------------------------------------------------------------------------------------------
        //  Your brand tab
        // ---------------------------------------------------------------------------------------------

        public static void DrawBrand(float top, float W, float H)
        {
            int lvl = Brand.Level;
            var levels = Brand.Levels;

            float x = 28, y = top;
            Ui.Fill(R(x, y, 300, 300), new Color(0.11f, 0.11f, 0.12f));
            if (Brand.Tex != null) Ui.Image(R(x + 10, y + 10, 280, 280), Brand.Tex);

            float sx = x + 324;
            Label(sx, y, 560, 44, Brand.DisplayName ?? "Your brand (no name yet)", 30, Color.white);
            // The bonus is stored as a fraction and shown as a percentage, so 0.1 shows as "+10%".
            Label(sx, y + 44, 560, 30, $"{levels[lvl].Name}: +{levels[lvl].Rate * 100f:0}% on branded sales", 19, Gold);

            // The progress bar is drawn only below the top level; the top level gets a closing
            // line instead.
            if (lvl < levels.Length - 1)
            {
                long need = levels[lvl].Need, next = levels[lvl + 1].Need;
                // Measures progress from the current level's threshold to the next one's. For
                // example, with thresholds of 100 and 500 and 300 sold, the bar is half full.
                // Math.Max(1, …) avoids dividing by zero when two thresholds are equal.
                float frac = Mathf.Clamp01((float)(Brand.UnitsSold - need) / Math.Max(1, next - need));
                Ui.Fill(R(sx, y + 86, 520, 16), Dim);
                Ui.Fill(R(sx, y + 86, 520 * frac, 16), Accent);
                Label(sx, y + 104, 560, 24, $"{Brand.UnitsSold:N0} of {next:N0} branded units sold to become a {levels[lvl + 1].Name}.", 14, Sub, TextAnchor.MiddleLeft, false);
            }
            else Label(sx, y + 86, 560, 24, "As famous as a brand gets.", 15, Sub, TextAnchor.MiddleLeft, false);

            // ----- the numbers

            StatRow row = new StatRow { x = sx, y = y + 146 };
            // The four stat boxes are placed 136 units apart by their index.
            Stat(0, Brand.UnitsSold.ToString("N0"), "branded units sold", ref row);
            Stat(1, Brand.Deals.ToString("N0"), "branded deals", ref row);
            Stat(2, Money(Brand.BonusEarned), "brand bonus earned", ref row);
            Stat(3, Brand.FanCount.ToString("N0"), "fans", ref row);

            // ----- how far it goes

            y = top + 330;
            Label(x, y, 600, 26, "HOW FAR IT GOES", 13, Sub);
            for (int i = 0; i < levels.Length; i++)
            {
                float cy = y + 28 + i * 40;
                // The current level is highlighted, and all levels up to and including it are
                // drawn brighter.
                Ui.Fill(R(x, cy, 620, 34), i == lvl ? new Color(0.25f, 0.17f, 0.07f) : Row);
                Label(x + 14, cy, 300, 34, levels[i].Name, 16, i <= lvl ? Color.white : Sub);
                Label(x + 300, cy, 160, 34, i == 0 ? "from the start" : $"{levels[i].Need:N0} units", 14, Sub, TextAnchor.MiddleLeft, false);
                Label(x + 480, cy, 120, 34, $"+{levels[i].Rate * 100f:0}%", 16, i <= lvl ? Gold : Sub, TextAnchor.MiddleRight);
            }

            // ----- fans

            float fx = 920;
            Label(fx, top, W - fx - 28, 26, "FANS", 13, Sub);
            Label(fx, top + 26, W - fx - 28, 70, "A customer who buys your brand 3 times becomes a fan: fans pay another +5% for it and ask for it by name. Hand a fan plain product 3 times running and they lose interest.", 13, Sub, TextAnchor.UpperLeft, false);
            // Lists only customers with at least one branded buy, fans first and then by number of
            // buys, and shows at most 12.
            var best = Brand.Fans.Values.Where(f => f.Buys > 0).OrderByDescending(f => f.IsFan).ThenByDescending(f => f.Buys).Take(12).ToList();
            if (best.Count == 0) Label(fx, top + 110, W - fx - 28, 30, "Nobody yet. Sell some branded product.", 15, Sub, TextAnchor.MiddleLeft, false);
            for (int i = 0; i < best.Count; i++)
            {
                var f = best[i];
                float cy = top + 104 + i * 40;
                Ui.Fill(R(fx, cy, W - fx - 28, 34), Row);
                // Falls back to the customer's Id when there is no name.
                Label(fx + 14, cy, 300, 34, string.IsNullOrEmpty(f.Name) ? f.Id : f.Name, 16, Color.white);
                Label(fx + 280, cy, 260, 34, f.IsFan ? $"Fan, {f.Buys} buys" : $"{f.Buys} of 3 buys", 14, f.IsFan ? Gold : Sub, TextAnchor.MiddleRight, bold: f.IsFan);
            }
        }
        public static void Stat(int index, string value, string caption, ref StatRow row)
        {
            // Only reads row; each box's x position comes from its index.
            float bx = row.x + (index * 136);
            Ui.Fill(R(bx, row.y, 128, 92), Row);
            Label(bx, row.y + 10, 128, 40, value, 24, Color.white, TextAnchor.MiddleCenter);
            Label(bx, row.y + 52, 128, 30, caption, 12, Sub, TextAnchor.MiddleCenter, false);
        }

        [StructLayout(LayoutKind.Auto)]
        public struct StatRow
        {
            /// <summary>
            /// Top-left corner of the stat row, in virtual panel units.
            /// </summary>
            public float x;
            public float y;
        }
    }
}
