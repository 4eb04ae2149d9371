/*
 * Runs the in-game Brand Studio menu. It keeps a working copy of the brand design, lets the player
 * edit it with on-screen buttons and typed text, sells branded packaging for pocket cash, and
 * shows how far the brand has grown. Update handles keyboard input and closing. Draw lays out the
 * whole window each frame in a 1500×860 design space, scaled to the screen, and sends the player
 * to one of three tabs. Edits change the draft and then pass through Changed, which tidies the
 * text, hands it to Brand.SetDesign and rebuilds the lettering previews. Typed text is applied
 * after a short delay, and Close applies anything still waiting before it saves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using S1API.Money;
using UnityEngine;
using ZenroLix;
using ZenroLix.Placement;
using ElleFen;

namespace BrandItMod
{
    /// <summary>
    /// The Brand Studio: design your label, put it on your packaging, and see
    /// the brand grow. Three tabs: the design, the packaging, and the brand.
    /// Every change goes through the one <see cref="Brand.SetDesign"/> door.
    /// </summary>
    internal static class Studio
    {
        /// <summary>
        /// The same menu name goes to OpenMenu in Show and to CloseMenu in Close, so both calls
        /// refer to one menu.
        /// </summary>
        private const string MenuName = "bi_studio";

        /// <summary>
        /// Update and Draw return at once while this is false. Show and Close both check it, so a
        /// second call to either does nothing.
        /// </summary>
        public static bool Open;
        /// <summary>
        /// Index into Tabs. Draw's switch sends 0 to the design tab, 1 to packaging, and any other
        /// value to the brand tab.
        /// </summary>
        private static int _tab;
        private static int _editing;                       // 1 name, 2 tagline, 0 none
        /// <summary>
        /// _openedFrame lets Update skip the first two frames after opening. _closeAt is -1 when no
        /// close is pending; otherwise it is the frame on which Update calls Close.
        /// </summary>
        private static int _openedFrame, _closeAt = -1;
        /// <summary>
        /// Unscaled time of opening, so a use-key press in the first 0.3 s does not close the
        /// studio again.
        /// </summary>
        private static float _openedAt;
        private static float _toastUntil;
        private static string _toast;

        /// <summary>
        /// Scale and screen offsets worked out at the start of each Draw and read by R and F. Every
        /// layout number in this class is in the 1500×860 design space.
        /// </summary>
        private static float _s, _ox, _oy;

        private static Design _draft;        // the open time copy, so Undo is cheap
        /// <summary>
        /// Snapshot taken at Show. Undo copies it back into the draft, and comparing its Key with
        /// the draft's decides whether Undo is enabled.
        /// </summary>
        private static Design _atOpen;
        /// <summary>
        /// Built once by BuildKeys and only read when Input.inputString can't be used.
        /// </summary>
        private static readonly ValueTuple<KeyCode, char, char>[] Keys = BuildKeys();
        private static readonly System.Random Rng = new System.Random();
        /// <summary>
        /// Becomes true the first time reading Input.inputString throws. From then on
        /// TypedThisFrame uses the Keys table for the rest of the session.
        /// </summary>
        private static bool _legacyBroken;

        /// <summary>
        /// Only the first failure of the pack preview is logged. Later failures just hide the
        /// preview quietly.
        /// </summary>
        private static bool _previewWarned;
        /// <summary>
        /// Zero means no typed change is waiting. Otherwise it is the unscaled time at which Update
        /// calls Changed.
        /// </summary>
        private static float _redrawAt;

        // Names and slogans the shuffle draws from.
        private static readonly string[] Words1 =
        {
            "Kush", "Night", "Blue", "Lucky", "Royal", "Golden", "Ghost", "Rocket",
            "Velvet", "Wild", "Neon", "Silver", "Cosmic", "Crown", "Midnight", "Sunset"
        };
        /// <summary>
        /// Second half of a shuffled name. Shuffle joins one word from each list with a space, e.g.
        /// "Neon" and "Labs" give "Neon Labs".
        /// </summary>
        private static readonly string[] Words2 =
        {
            "Kingdom", "Shift", "Magic", "Club", "Leaf", "Supply", "Co.", "Labs",
            "Garden", "Farms", "Reserve", "Select", "Dreams", "Cartel", "Works"
        };
        /// <summary>
        /// Taglines that Shuffle chooses from when it names a brand that has no name yet.
        /// </summary>
        private static readonly string[] Lines =
        {
            "PREMIUM QUALITY", "EST. 2025", "GROWN WITH LOVE", "TOP SHELF",
            "SMALL BATCH", "HAND PACKED", "THE REAL DEAL", "NO SUBSTITUTES", ""
        };

        /// <summary>
        /// Any exception from the money call counts as zero cash, so the price checks refuse the
        /// purchase instead of throwing inside the draw loop.
        /// </summary>
        private static float Cash { get { try { return S1API.Money.Money.GetCashBalance(); } catch { return 0f; } } }
        /// <summary>
        /// Price multiplier held at zero or above. At zero every cost is zero and Pay returns true
        /// without touching the balance.
        /// </summary>
        private static float Mult => Mathf.Max(0f, BrandCore.PriceMult);

        // --- interact on the block --------------------------------------------

        public static bool TryUse(Placed p, RaycastHit hit, out string hint)
        {
            // The hint is set on every call and the method always returns true, so the block
            // always answers the interaction. Only a use-key press this frame opens the studio.
            hint = $"[{FortifyApi.UseKey}] Brand Studio    [Hold Right Click] Pick up";
            if (FortifyApi.KeyDown(FortifyApi.UseKey)) Show();
            return true;
        }

        public static void Show()
        {
            if (Open) return;
            Open = true;
            _tab = 0; _editing = 0; _toast = null; _closeAt = -1;
            // Two separate copies: editing the draft must not change the snapshot that Undo goes
            // back to.
            _draft = Brand.Current.Copy();
            _atOpen = Brand.Current.Copy();
            _openedFrame = Time.frameCount;
            _openedAt = Time.unscaledTime;
            FortifyApi.OpenMenu(MenuName);
            // Blocks normal game input for as long as the studio is open; Close turns this off
            // again.
            Typing(true);
        }

        public static void Close()
        {
            if (!Open) return;
            if (_redrawAt > 0f) { _redrawAt = 0f; Changed(); }   // flush the pending redraw so nothing's lost
            Open = false; _closeAt = -1; _editing = 0;
            Typing(false);
            FortifyApi.CloseMenu(MenuName);
            Preview.Hide();
            // Runs after the pending change is flushed, so the saved design includes the last
            // typed characters.
            Brand.Save();
        }

        private static void Typing(bool on)
        {
            // Each of the three switches is set on its own. The last two are wrapped so that if
            // one throws, the others still take effect.
            InputUtil.Suppressed = on;
            try { FortifyApi.Typing(on); } catch { }
            try { Il2CppScheduleOne.GameInput.IsTyping = on; } catch { }
        }

        private static void Toast(string s)
        {
            // A toast shows for five seconds of unscaled time, so it still times out while the
            // game is paused.
            _toast = s; _toastUntil = Time.unscaledTime + 5f;
        }

        /// <summary>Apply the draft: tidy the words, store it, and remake the
        /// lettering previews if the name changed.</summary>
        private static void Changed()
        {
            // These limits of 18 and 26 match the maximum lengths Update enforces while typing and
            // the limits shown in the text-box titles.
            _draft.Name = Design.Clean(_draft.Name, 18);
            _draft.Tagline = Design.Clean(_draft.Tagline, 26);
            Brand.SetDesign(_draft);
            // Cheap when only colours or shapes changed: MakeFontTex returns early unless the
            // first nine characters of the name changed.
            MakeFontTex();
        }

        /// <summary>The keys that type into the two boxes, with what shift
        /// makes of them. Input.inputString is what Unity itself decides a
        /// keypress types, so the punctuation comes out right; this list is
        /// only the fallback if it's unavailable.</summary>
        private static ValueTuple<KeyCode, char, char>[] BuildKeys()
        {
            // Each entry is a key, the character it types unshifted, and the character it types
            // with shift held.
            var o = new List<ValueTuple<KeyCode, char, char>>();
            for (char c = 'a'; c <= 'z'; c++)
                o.Add(((KeyCode)((int)KeyCode.A + (c - 'a')), c, char.ToUpperInvariant(c)));
            // Shifted digits as on a US keyboard, indexed by digit. Digit 2 gives index 2, '@',
            // and digit 0 gives ')'.
            const string digitsShifted = ")!@#$%^&*(";
            for (int d = 0; d <= 9; d++)
                o.Add(((KeyCode)((int)KeyCode.Alpha0 + d), (char)('0' + d), digitsShifted[d]));
            o.Add((KeyCode.Space, ' ', ' '));
            o.Add((KeyCode.Minus, '-', '_'));
            o.Add((KeyCode.Equals, '=', '+'));
            o.Add((KeyCode.Period, '.', '>'));
            o.Add((KeyCode.Comma, ',', '<'));
            o.Add((KeyCode.Quote, '\'', '"'));
            o.Add((KeyCode.Slash, '/', '?'));
            o.Add((KeyCode.Semicolon, ';', ':'));
            // Control characters that Update reads as delete-one, finish editing, and switch to
            // the other box.
            o.Add((KeyCode.Backspace, '\b', '\b'));
            o.Add((KeyCode.Return, '\n', '\n'));
            o.Add((KeyCode.KeypadEnter, '\n', '\n'));
            o.Add((KeyCode.Tab, '\t', '\t'));
            return o.ToArray();
        }

        /// <summary>What's typed this frame, in order. Tab is read from the
        /// key itself.</summary>
        private static string TypedThisFrame(bool shift)
        {
            // Unity's input string gives the typed characters in the order they were pressed and
            // follows the player's keyboard layout.
            var sb = new System.Text.StringBuilder();
            if (!_legacyBroken)
            {
                try
                {
                    sb.Append(Input.inputString ?? "");
                    // Tab is added after the text, so a Tab pressed in the same frame as letters
                    // is handled after those letters.
                    if (InputUtil.RawDown(KeyCode.Tab)) sb.Append('\t');
                    return sb.ToString();
                }
                catch { _legacyBroken = true; }
            }
            // Fallback: characters come out in the order of the Keys table, not the order they
            // were pressed, and shift picks the second character for every key.
            foreach (var (key, def, up) in Keys)
                if (InputUtil.RawDown(key)) sb.Append(shift ? up : def);
            return sb.ToString();
        }

        // --- drawing ------------------------------------------------------------

        private static Rect R(float x, float y, float w, float h)
            => new Rect(_ox + x * _s, _oy + y * _s, w * _s, h * _s);
        /// <summary>
        /// Font sizes never go below 9. A size of 10 at a scale of 0.5 works out to 5 and is raised
        /// to 9.
        /// </summary>
        private static int F(int size) => Mathf.Max(9, Mathf.RoundToInt(size * _s));

        private static void Label(float x, float y, float w, float h, string text,
            int size, Color c, TextAnchor a = TextAnchor.MiddleLeft, bool bold = true)
            => Ui.Text(R(x, y, w, h), text, F(size), c, a, bold, true);

        /// <summary>
        /// Draws a filled button that lightens while hovered. A selected button gets a gold frame
        /// three units wide. It reports a click only when enabled.
        /// </summary>
        private static bool Button(float x, float y, float w, float h, string label,
            Color col, bool enabled = true, int size = 16, bool selected = false)
        {
            var r = R(x, y, w, h);
            bool over = enabled && Ui.Hover(r);
            var fill = !enabled ? Dim : (over ? Color.Lerp(col, Color.white, 0.18f) : col);
            Ui.Fill(r, fill);
            if (over || selected) Ui.Frame(r, selected ? Gold : new Color(1, 1, 1, 0.45f),
                Mathf.Max(1f, (selected ? 3f : 2f) * _s));
            if (label != null)
                Ui.Text(r, label, F(size), enabled ? Color.white : new Color(0.5f, 0.5f, 0.52f),
                    TextAnchor.MiddleCenter, true, true);
            return enabled && Ui.Click(r);
        }

        /// <summary>
        /// Rounds to a whole amount and formats with group separators from the current culture,
        /// e.g. 1234.6 becomes "$1,235".
        /// </summary>
        private static string Money(float v) => "$" + Mathf.Round(v).ToString("N0");
        /// <summary>
        /// Always opaque; the Rgb value carries no alpha.
        /// </summary>
        private static Color C(Rgb c) => new Color(c.R, c.G, c.B, 1f);

        private static readonly Color Bg = new Color(0.06f, 0.06f, 0.07f, 0.97f);
        private static readonly Color Row = new Color(0.13f, 0.13f, 0.15f, 1f);
        private static readonly Color Sub = new Color(0.72f, 0.72f, 0.75f);
        private static readonly Color Gold = new Color(0.9f, 0.68f, 0.24f);
        private static readonly Color Dim = new Color(0.2f, 0.2f, 0.22f);
        private static readonly Color Accent = new Color(0.86f, 0.55f, 0.13f);
        private static readonly Color Steel = new Color(0.28f, 0.3f, 0.34f);
        private static readonly Color Green = new Color(0.22f, 0.52f, 0.28f);

        private static readonly string[] Tabs = { "Design", "Packaging", "Your Brand" };
        private static readonly string[] ColourRows = { "Background", "Border", "Stamp", "Lettering" };

        // =================================================================
        // Preview textures. The lettering mask is made when the name changes,
        // the stamp masks once: drawing per pixel every frame would be far too
        // slow, and none of it changes until you do.
        // =================================================================

        private static Texture2D[] _fontTex;
        private static Texture2D[] _stampTex;
        /// <summary>
        /// The word the current font previews were drawn from. MakeFontTex compares against it to
        /// skip rebuilding.
        /// </summary>
        private static string _fontWord;

        /// <summary>
        /// Turns a row-major mask, with row 0 at the top, into a white texture whose alpha comes
        /// from the mask. Values are clamped to 0..1, so 0.5 becomes alpha 127. Rows are flipped
        /// because a Texture2D's first row is its bottom.
        /// </summary>
        private static Texture2D Mask(float[] m, int w, int h)
        {
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    px[(h - 1 - y) * w + x] = new Color32(255, 255, 255,
                        (byte)(Mathf.Clamp01(m[y * w + x]) * 255f));
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp
            };
            t.SetPixels32(px);
            t.Apply(false);
            // Keeps the texture through asset unloads. MakeFontTex destroys the old font textures
            // itself before it builds new ones.
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return t;
        }

        private static void MakeFontTex()
        {
            // A blank or missing name previews as "Brand". Only the first nine characters are
            // drawn, so "Midnight Garden" previews as "Midnight " with its trailing space.
            string w = string.IsNullOrWhiteSpace(_draft?.Name) ? "Brand" : _draft.Name.Trim();
            if (w.Length > 9) w = w.Substring(0, 9);
            // Called every frame from Draw; this check makes the calls that follow the first one
            // nearly free.
            if (_fontTex != null && w == _fontWord) return;
            _fontWord = w;
            int fonts = LabelArt.Fonts.Count;
            if (_fontTex != null)
                foreach (var t in _fontTex) if (t != null) UnityEngine.Object.Destroy(t);
            _fontTex = new Texture2D[fonts];
            // One 200×64 preview per font, all showing the same word.
            for (int f = 0; f < fonts; f++) _fontTex[f] = Mask(LabelArt.Word(f, w, 200, 64), 200, 64);
        }

        private static void MakeStampTex()
        {
            // Built on the first Draw and never rebuilt.
            if (_stampTex != null) return;
            var set = LabelArt.StampSet;
            _stampTex = new Texture2D[set.Masks.Count];
            for (int k = 0; k < set.Masks.Count; k++)
            {
                var m = new float[64 * 64];
                for (int y = 0; y < 64; y++)
                    for (int x = 0; x < 64; x++)
                        m[y * 64 + x] = set.Sample(k, (x + 0.5f) / 64f, (y + 0.5f) / 64f);
                _stampTex[k] = Mask(m, 64, 64);
            }
        }
        public static void Update()
        {
            if (!Open) return;

            // While a close is pending, nothing else is handled; the studio stays open, with game
            // input still blocked, until the chosen frame arrives.
            if (_closeAt >= 0) { if (Time.frameCount >= _closeAt) Close(); return; }
            // The first two frames after Show are ignored, so a key press from the frame that
            // opened the studio is not read as typing or as a close.
            if (Time.frameCount - _openedFrame < 2) return;
            // Applies typed text once its short delay has passed.
            if (_redrawAt > 0f && Time.unscaledTime >= _redrawAt) { _redrawAt = 0f; Changed(); }

            // --- typing into one of the two boxes ---
            if (_editing != 0)
            {
                bool shift = InputUtil.RawHeld(KeyCode.LeftShift) || InputUtil.RawHeld(KeyCode.RightShift);
                bool dirty = false;
                string typed = TypedThisFrame(shift);
                for (int i = 0; i < typed.Length; i++)
                {
                    char ch = typed[i];
                    // Enter and Escape handling can end editing part-way through a frame's
                    // characters. Any characters after that point are dropped.
                    if (_editing == 0) break;
                    // Tab switches boxes: 3 - 1 is 2 and 3 - 2 is 1.
                    if (ch == '\t') { _editing = 3 - _editing; continue; }
                    string cur = _editing == 1 ? _draft.Name : _draft.Tagline;
                    int max = _editing == 1 ? 18 : 26;
                    // Backspace on an empty box changes nothing and does not mark the draft dirty.
                    if (ch == '\b') { if (cur.Length == 0) continue; cur = cur.Substring(0, cur.Length - 1); }
                    else if (ch == '\n' || ch == '\r') { _editing = 0; break; }
                    else if (ch >= 32 && ch < 127 && ch != '|' && cur.Length < max) cur += ch;
                    else continue;
                    if (_editing == 1) _draft.Name = cur; else _draft.Tagline = cur;
                    dirty = true;
                }
                if (dirty)
                {
                    // The text is tidied right away so the box shows the cleaned value. Each dirty
                    // frame pushes the deadline back, so SetDesign runs 0.3 s after the last
                    // keystroke.
                    _draft.Name = Design.Clean(_draft.Name, 18);
                    _draft.Tagline = Design.Clean(_draft.Tagline, 26);
                    _redrawAt = Time.unscaledTime + 0.30f;   // one redraw however fast you type
                }
                // Escape while typing only ends editing; pressing it again, now not typing, closes
                // the studio.
                if (InputUtil.RawDown(KeyCode.Escape)) _editing = 0;
                return;
            }
            // --- not typing: Escape closes, and so does the use key ---
            if (InputUtil.RawDown(KeyCode.Escape)) { _closeAt = Time.frameCount + 3; return; }

            // The 0.3 s guard stops the same use-key press that opened the studio from closing it.
            if (Time.unscaledTime - _openedAt > 0.3f && InputUtil.RawDown(FortifyApi.UseKey))
                Close();
        }

        // =================================================================
        // Drawing
        // =================================================================

        public static void Draw()
        {
            if (!Open) return;
            // Fits the window to the smaller of the two screen ratios, enlarges it by 1.12, and
            // limits the result to 0.5–2.
            _s = Mathf.Clamp(Mathf.Min(Screen.height / 1080f, Screen.width / 1920f) * 1.12f, 0.5f, 2f);
            _ox = (Screen.width - 1500f * _s) * 0.5f;
            _oy = (Screen.height - 860f * _s) * 0.5f;

            // Both calls are cheap after the first frame because of their caches.
            MakeFontTex();
            MakeStampTex();

            Ui.Fill(R(0, 0, 1500, 860), Bg);
            Ui.Frame(R(0, 0, 1500, 860), Accent, Mathf.Max(1f, 2f * _s));
            Ui.Fill(R(0, 0, 1500, 6), Accent);

            // --- header -------------------------------------------------------
            Label(28, 16, 700, 44, "BRAND STUDIO", 32, Color.white);
            Label(28, 58, 980, 22, "Design your label, put it on your packaging, and watch your brand get known.",
                15, Sub, TextAnchor.MiddleLeft, false);
            Label(980, 18, 340, 40, "Cash on you: " + Money(Cash), 18, Gold, TextAnchor.MiddleRight);
            // Returns after closing so nothing else is drawn for a studio that is no longer open.
            if (Button(1340, 18, 132, 40, "Close (Esc)", Steel, size: 15)) { Close(); return; }

            // --- tabs ---------------------------------------------------------
            for (int t = 0; t < Tabs.Length; t++)
                if (Button(28 + t * 190, 92, 180, 40, Tabs[t], _tab == t ? Accent : Row, size: 17))
                { _tab = t; _editing = 0; }

            switch (_tab)
            {
                case 0: DrawDesign(150, 1500, 860); break;
                case 1: DrawPacks(150, 1500, 860); break;
                default: DrawBrand(150, 1500, 860); break;
            }

            // The toast row sits at the bottom of the window and is drawn on every tab.
            if (_toast != null && Time.unscaledTime < _toastUntil)
                Label(28, 822, 1444, 30, _toast, 16, Gold, TextAnchor.MiddleCenter);

            // These extra buttons appear only when the FortifyApi.DevKeys flag is set.
            if (FortifyApi.DevKeys)
            {
                if (Button(1022, 816, 140, 32, "Dev: pack", Dim, size: 12)) { Close(); BrandCore.DevPack(); }
                if (Button(1172, 816, 140, 32, "Dev: popup", Dim, size: 12)) { Close(); Sales.DevPopup(); }
                if (Button(1322, 816, 140, 32, "Dev: sale", Dim, size: 12)) Sales.DevSale(true);
            }
        }

        /// <summary>
        /// which is 1 for the name box and 2 for the tagline box, the same values held in _editing.
        /// A click anywhere in the box starts editing it.
        /// </summary>
        private static void TextBox(float x, float y, float w, string title, string value, int which)
        {
            Label(x, y, w, 20, title, 13, Sub);
            var r = R(x, y + 22, w, 44);
            bool on = _editing == which;
            Ui.Fill(r, on ? new Color(0.16f, 0.15f, 0.12f) : Row);
            Ui.Frame(r, on ? Gold : new Color(1, 1, 1, Ui.Hover(r) ? 0.4f : 0.15f),
                Mathf.Max(1f, 2f * _s));
            // the caret blinks while typing
            string shown = value + (on && (int)(Time.unscaledTime * 2) % 2 == 0 ? "|" : "");
            // An empty box shows "(none)" in the dim colour unless it is being edited.
            Label(x + 12, y + 22, w - 24, 44, shown.Length > 0 ? shown : (on ? "" : "(none)"),
                20, on || value.Length > 0 ? Color.white : Sub);
            if (Ui.Click(r)) _editing = which;
        }

        /// <summary>
        /// Row order matches ColourRows and the field lookup in DrawDesign: background, border,
        /// stamp, lettering.
        /// </summary>
        private static void SetColour(Design d, int row, int k)
        {
            switch (row)
            {
                case 0: d.Bg = k; break;
                case 1: d.Ring = k; break;
                case 2: d.Logo = k; break;
                default: d.Text = k; break;
            }
        }

        private static void DrawDesign(float top, float W, float H)
        {
            // Buttons change the draft in place and then call Changed, so each click is applied at
            // once, without the delay used for typing.
            var d = _draft;
            float x = 28;

            TextBox(x, top, 360, "BRAND NAME  (up to 18)", d.Name, 1);
            TextBox(x + 376, top, 384, "LINE UNDER IT  (up to 26, or none)", d.Tagline, 2);

            // shape
            float yy = top + 80;
            Label(x, yy, 400, 20, "LABEL SHAPE", 13, Sub);
            for (int s = 0; s < LabelArt.Shapes.Length; s++)
                if (Button(x + s * 109, yy + 22, 101, 38, LabelArt.Shapes[s], Row, size: 15,
                        selected: d.Shape == s)) { d.Shape = s; _editing = 0; Changed(); }

            // lettering fonts: the name in each one
            yy = top + 146;
            Label(x, yy, 400, 20, "LETTERING", 13, Sub);
            // One lettering button per font texture. The preview image is drawn after the button
            // so that it appears on top.
            for (int fo = 0; _fontTex != null && fo < _fontTex.Length; fo++)
            {
                float bx = x + fo * 95;
                if (Button(bx, yy + 22, 88, 50, null, Row, selected: d.Font == fo)) { d.Font = fo; _editing = 0; Changed(); }
                Ui.Image(R(bx + 4, yy + 22 + 8, 80, 26), _fontTex[fo]);
                Label(bx, yy + 22 + 34, 88, 14, LabelArt.FontNames[fo], 10, Sub, TextAnchor.MiddleCenter, false);
            }

            // stamp
            yy = top + 230;
            var stamps = LabelArt.StampSet;
            Label(x, yy, 400, 20, "STAMP", 13, Sub);
            for (int sp = 0; _stampTex != null && sp < _stampTex.Length; sp++)
            {
                // Stamps are laid out 13 per row; stamp 14 falls in column 1 of row 1.
                float bx = x + (sp % 13) * 58.5f, by = yy + 22 + (sp / 13) * 58;
                if (Button(bx, by, 52, 52, null, Row, size: 12, selected: d.Stamp == sp)) { d.Stamp = sp; _editing = 0; Changed(); }
                Ui.Image(R(bx + 6, by + 6, 40, 40), _stampTex[sp]);
            }

            // colours
            yy = top + 430;
            for (int cRow = 0; cRow < ColourRows.Length; cRow++)
            {
                float ry = yy + cRow * 38;
                Label(x, ry, 120, 30, ColourRows[cRow], 14, Sub);
                // The palette index this row currently uses; that swatch gets a white frame.
                int field = cRow == 0 ? d.Bg : cRow == 1 ? d.Ring : cRow == 2 ? d.Logo : d.Text;
                for (int k = 0; k < Palette.All.Length; k++)
                {
                    var sw = R(x + 124 + k * 28.4f, ry + 2, 25, 25);
                    Ui.Fill(sw, C(Palette.All[k].c));
                    if (k == field) Ui.Frame(sw, Color.white, Mathf.Max(1f, 3f * _s));
                    else if (Ui.Hover(sw)) Ui.Frame(sw, new Color(1, 1, 1, 0.5f), Mathf.Max(1f, 1.5f * _s));
                    if (Ui.Click(sw)) { SetColour(d, cRow, k); _editing = 0; Changed(); }
                }
            }

            // --- the two live views ---------------------------------------------
            float pcx = 820, pcy = 318f;
            Ui.Fill(R(pcx, top, pcy, pcy), new Color(0.11f, 0.11f, 0.12f));
            if (Brand.Tex != null) Ui.Image(R(pcx + 12, top + 12, pcy - 24, pcy - 24), Brand.Tex);

            Ui.Fill(R(pcx + pcy + 16, top, pcy, pcy), new Color(0.11f, 0.11f, 0.12f));
            // The 3D pack preview appears only once the packs are ready. If anything in it throws,
            // it is hidden for that frame and tried again on the next.
            if (Packs.Ready)
                try
                {
                    Preview.Show();
                    if (Preview.Texture != null)
                        Ui.Picture(R(pcx + pcy + 16, top, pcy, pcy), Preview.Texture);
                    bool held = false;
                    // Reading the mouse is guarded on its own, so a failure there only stops
                    // dragging, not the preview.
                    try { held = InputUtil.MouseHeld(0) && Ui.Hover(R(pcx + pcy + 16, top, pcy, pcy)); } catch { }
                    Preview.Drag(held, Ui.MousePos.x);
                }
                catch (Exception ex) { if (!_previewWarned) { _previewWarned = true; Kit.Log?.Warning($"Brand It: the pack preview ({ex})."); } Preview.Hide(); }

            float btnY = top + pcy + 18;
            Label(pcx, btnY, W - pcx - 28, 70,
                "Every branded baggie, jar and brick carries this label, and changing it here changes all of them. " +
                (Brand.DisplayName != null ? $"Customers will ask for \"{Brand.DisplayName}\" by name." :
                    "Give your brand a name so customers can ask for it."),
                14, Sub, TextAnchor.UpperLeft, false);
            if (Button(pcx, btnY + 82, 200, 44, "Shuffle", Steel, size: 16))
            { Shuffle(); _editing = 0; Changed(); }
            // Undo is available only when the draft's Key differs from the snapshot taken at
            // opening.
            bool changed = _draft.Key != _atOpen.Key;
            if (Button(pcx + 216, btnY + 82, 200, 44, "Undo changes", Steel, changed, 16))
            { _draft = _atOpen.Copy(); _editing = 0; Changed(); }

            Label(pcx, btnY + 140, W - pcx - 28, 40,
                _editing != 0 ? "Typing: Enter to finish, Tab for the other line." : "Click a box to type. Drag the packs to turn them.",
                13, Sub, TextAnchor.UpperLeft, false);
        }

        private static void Shuffle()
        {
            var d = _draft;
            // Shape uses the array length directly. Fonts and stamps use a bound of at least 1, so
            // the call never gets a zero bound.
            d.Shape = Rng.Next(LabelArt.Shapes.Length);
            d.Font = Rng.Next(Math.Max(1, LabelArt.Fonts.Count));
            d.Stamp = Rng.Next(Math.Max(1, LabelArt.StampSet.Masks.Count));

            int n = Palette.All.Length;
            d.Bg = Rng.Next(n);
            // The background's brightness, used by Contrast below.
            float bl = Palette.Of(d.Bg).Luma;

            // A colour that actually shows on that background.
            int Contrast()
            {
                // Up to 40 random picks, looking for a brightness difference above 0.35. Failing
                // that, it returns palette index 0 on a light background and index 2 on a dark
                // one.
                for (int tries = 0; tries < 40; tries++)
                {
                    int c = Rng.Next(n);
                    if (Mathf.Abs(Palette.Of(c).Luma - bl) > 0.35f) return c;
                }
                return bl > 0.5f ? 0 : 2;
            }
            d.Ring = Contrast();
            // Stamp and lettering each have an even chance of reusing the border colour instead of
            // drawing their own contrasting one.
            d.Logo = Rng.NextDouble() < 0.5 ? d.Ring : Contrast();
            d.Text = Rng.NextDouble() < 0.5 ? d.Ring : Contrast();

            // A name for a brand that has never been named. Anything you typed
            // wins over the dice.
            if (Brand.DisplayName == null &&
                d.Name.Trim().Equals("MY BRAND", StringComparison.OrdinalIgnoreCase))
            {
                d.Name = Words1[Rng.Next(Words1.Length)] + " " + Words2[Rng.Next(Words2.Length)];
                d.Tagline = Lines[Rng.Next(Lines.Length)];
            }
        }

        // --- tab 2: packaging ------------------------------------------------------

        /// <summary>What's in the pockets right now, so the card can say it.</summary>
        private static uint InPockets(string id)
        {
            // Reports 0 when the inventory is missing or the lookup throws, which also disables
            // the Label buttons.
            try { return PlayerSingleton<PlayerInventory>.Instance?.GetAmountOfItem(id) ?? 0; }
            catch { return 0; }
        }

        /// <summary>
        /// One 130-unit card per branded pack type, showing what the player holds and prices from
        /// this frame's multiplier.
        /// </summary>
        private static void DrawPacks(float top, float W, float H)
        {
            Label(28, top, W - 56, 50,
                "Put a branded pack in a packaging station instead of a plain one and the product comes out " +
                "under your brand. Your packagers use them too: give them branded packs and they pack with those.",
                15, Sub, TextAnchor.UpperLeft, false);

            if (!Packs.Ready)
            {
                Label(28, top + 70, 900, 30, "The packaging isn't ready yet.", 16, Gold);
                return;
            }

            float y = top + 70;
            foreach (var m in Packs.All)
            {
                float hh = 130;
                Ui.Fill(R(28, y, W - 56, hh - 12), Row);
                var icon = m.Def.Icon;
                if (icon != null && icon.texture != null)
                    Ui.Image(R(44, y + 12, 94, 94), icon.texture);
                Label(156, y + 12, 500, 34, m.Def.Name, 22, Color.white);

                uint plain = InPockets(m.Plain.ID), branded = InPockets(m.Id);
                // Labelling only pays for the label, while buying new pays for pack and label.
                // With a base price of 10, a label cost of 2 and a multiplier of 1.5, that is $3
                // against $18.
                float relabel = Packs.LabelCost(m.Plain.ID) * Mult;
                float freshMade = (m.Plain.BasePurchasePrice + Packs.LabelCost(m.Plain.ID)) * Mult;

                Label(156, y + 48, 560, 26, $"In your pockets: {plain} plain, {branded} branded. " +
                    $"Holds {m.Plain.Quantity} unit{(m.Plain.Quantity == 1 ? "" : "s")}.", 15, Sub, TextAnchor.MiddleLeft, false);
                Label(156, y + 76, 560, 26, $"Labelling your own: {Money(relabel)} each.   " +
                    $"New branded {m.PlainName.ToLowerInvariant()}s: {Money(freshMade)} each.", 15, Sub, TextAnchor.MiddleLeft, false);

                // Buttons: label a few, label everything, or buy ready-made.
                float bx = W - 28 - 16 - 196 * 3;
                // Labels up to 10 packs, or all of them when fewer than 10 are held.
                if (Button(bx, y + 34, 186, 50, "Label 10", Green, plain > 0, 16)) Label(m, (int)Math.Min(10, plain));
                if (Button(bx + 196, y + 34, 186, 50, plain > 0 ? $"Label all ({plain})" : "Label all", Green, plain > 0, 16))
                    Label(m, (int)plain);
                if (Button(bx + 392, y + 34, 186, 50, "Buy 10 branded", Steel, true, 16))
                    Buy(m, 10);

                y += hh;
            }
        }

        /// <summary>Take the cash, say not enough, or say can't.</summary>
        private static bool Pay(float cost, string what)
        {
            if (cost <= 0f) return true;
            if (Cash + 0.01f < cost) { Toast($"{what} costs {Money(cost)}. You've got {Money(Cash)} cash on you."); return false; }
            try { S1API.Money.Money.ChangeCashBalance(-cost, true, true); return true; }
            catch (Exception ex) { Toast("Couldn't take the cash."); Kit.Log?.Warning($"Brand It: paying ({ex.Message})."); return false; }
        }

        /// <summary>Put <paramref name="n"/> of a def in the pockets, as many
        /// stacks as it takes, stopping when something won't fit.</summary>
        private static int Give(ItemDefinition def, int n)
        {
            var inv = PlayerSingleton<PlayerInventory>.Instance;
            if (inv == null || def == null) return 0;
            int stack = Math.Max(1, ((Il2CppScheduleOne.Core.Items.Framework.BaseItemDefinition)def).StackLimit);
            int gave = 0;
            while (gave < n)
            {
                int q = Math.Min(stack, n - gave);
                var it = def.GetDefaultInstance(q);
                if (!inv.CanItemFitInInventory(it, q)) break;
                inv.AddItemToInventory(it);
                gave += q;
            }
            return gave;
        }

        /// <summary>
        /// Swaps plain packs for branded ones. The cash check covers all n, but the charge only
        /// covers the packs actually branded. If only 7 of 10 fit, the other 3 are given back as
        /// plain packs and 7 labels are paid for.
        /// </summary>
        private static void Label(Packs.Made m, int n)
        {
            if (n <= 0) return;
            try
            {
                var inv = PlayerSingleton<PlayerInventory>.Instance;
                if (inv == null) return;
                float total = Packs.LabelCost(m.Plain.ID) * Mult * n;
                if (Cash + 0.01f < total)
                { Toast($"Labels for {n} cost {Money(total)}. You've got {Money(Cash)} cash on you."); return; }
                inv.RemoveAmountOfItem(m.Plain.ID, (uint)n);
                int gave = Give(m.Def, n);
                if (gave < n) Give(m.Plain, n - gave);        // no room for that many, so don't throw them away either
                if (gave <= 0) { Toast("No room in your pockets."); return; }
                Pay(Packs.LabelCost(m.Plain.ID) * Mult * gave, "Labels");
                Toast($"Labelled {gave} {m.PlainName.ToLowerInvariant()}{(gave == 1 ? "" : "s")} for {Money(Packs.LabelCost(m.Plain.ID) * Mult * gave)}.");
                Ping();
            }
            catch (Exception ex) { Kit.Log?.Warning($"Brand It: labelling ({ex.Message})."); }
        }

        /// <summary>Sell them ready-made: the pack plus its label.</summary>
        private static void Buy(Packs.Made m, int n)
        {
            // Adds new branded packs without taking any plain ones, and charges the full price per
            // pack only for those that fit.
            try
            {
                float each = (m.Plain.BasePurchasePrice + Packs.LabelCost(m.Plain.ID)) * Mult;
                if (Cash + 0.01f < each * n)
                { Toast($"{n} branded {m.PlainName.ToLowerInvariant()}s cost {Money(each * n)}. You've got {Money(Cash)} cash on you."); return; }
                int gave = Give(m.Def, n);
                if (gave <= 0) { Toast("No room in your pockets."); return; }
                Pay(each * gave, "Branded packaging");
                Toast($"Bought {gave} branded {m.PlainName.ToLowerInvariant()}{(gave == 1 ? "" : "s")} for {Money(each * gave)}.");
                Ping();
            }
            catch (Exception ex) { Kit.Log?.Warning($"Brand It: buying ({ex.Message})."); }
        }

        /// <summary>
        /// Called after each successful label or purchase.
        /// </summary>
        private static void Ping() { StudioModel.Printed(); }

        /// <summary>
        /// Shows the brand image, its current level and progress, four stats, the full ladder of
        /// levels, and up to 12 customers.
        /// </summary>
        private static void DrawBrand(float top, float W, float H)
        {
            int level = Brand.Level;
            var lv = Brand.Levels[level];

            // The brand image, and how far along it is.
            float x = 28;
            Ui.Fill(R(x, top, 300, 300), new Color(0.11f, 0.11f, 0.12f));
            if (Brand.Tex != null) Ui.Image(R(x + 10, top + 10, 280, 280), Brand.Tex);

            float rx = x + 324;
            Label(rx, top, 560, 44, Brand.DisplayName ?? "Your brand (no name yet)", 30, Color.white);
            Label(rx, top + 44, 560, 30, $"{lv.Name}: +{lv.Bonus * 100f:0}% on branded sales", 19, Gold);

            if (level < Brand.Levels.Length - 1)
            {
                long from = lv.Units, to = Brand.Levels[level + 1].Units;
                // Progress between this level and the next. From 100 to 500 with 300 sold gives
                // 200/400, or 0.5. The Max(1) keeps the division valid when two levels share a
                // threshold.
                float frac = Mathf.Clamp01((float)(Brand.UnitsSold - from) / Math.Max(1, to - from));
                Ui.Fill(R(rx, top + 86, 520, 16), Dim);
                Ui.Fill(R(rx, top + 86, 520 * frac, 16), Accent);
                Label(rx, top + 104, 560, 24,
                    $"{Brand.UnitsSold:N0} of {to:N0} branded units sold to become a {Brand.Levels[level + 1].Name}.", 14, Sub, TextAnchor.MiddleLeft, false);
            }
            else
                Label(rx, top + 86, 560, 24, "As famous as a brand gets.", 15, Sub, TextAnchor.MiddleLeft, false);

            float sy = top + 146;
            // Boxes are placed 136 apart along the row at sy, starting from the name column.
            void Stat(int i, string v, string u)
            {
                float sx = rx + i * 136;
                Ui.Fill(R(sx, sy, 128, 92), Row);
                Label(sx, sy + 10, 128, 40, v, 24, Color.white, TextAnchor.MiddleCenter);
                Label(sx, sy + 52, 128, 30, u, 12, Sub, TextAnchor.MiddleCenter, false);
            }
            Stat(0, Brand.UnitsSold.ToString("N0"), "branded units sold");
            Stat(1, Brand.Deals.ToString("N0"), "branded deals");
            Stat(2, Money(Brand.BonusEarned), "brand bonus earned");
            Stat(3, Brand.FanCount.ToString("N0"), "fans");

            // --- the ladder ---
            float ly = top + 330;
            Label(x, ly, 600, 26, "HOW FAR IT GOES", 13, Sub);
            // The current level's row is highlighted. Levels already reached use full-brightness
            // text and a gold bonus.
            for (int i = 0; i < Brand.Levels.Length; i++)
            {
                float ry = ly + 28 + i * 40;
                Ui.Fill(R(x, ry, 620, 34), i == level ? new Color(0.25f, 0.17f, 0.07f) : Row);
                Label(x + 14, ry, 300, 34, Brand.Levels[i].Name, 16,
                    i <= level ? Color.white : Sub);
                Label(x + 300, ry, 160, 34, i == 0 ? "from the start" : $"{Brand.Levels[i].Units:N0} units", 14, Sub, TextAnchor.MiddleLeft, false);
                Label(x + 480, ry, 120, 34, $"+{Brand.Levels[i].Bonus * 100f:0}%", 16,
                    i <= level ? Gold : Sub, TextAnchor.MiddleRight);
            }

            // --- fans ---
            float fx = 920f;
            Label(fx, top, 552, 26, "FANS", 13, Sub);
            Label(fx, top + 26, 552, 70,
                "A customer who buys your brand 3 times becomes a fan: fans pay another " +
                "+5% for it and ask for it by name. Hand a fan plain product 3 times running and they lose interest.",
                13, Sub, TextAnchor.UpperLeft, false);

            // Only customers who have bought at least once are listed, fans before others and then
            // by number of buys, up to 12.
            var fans = Brand.Fans.Values.Where(f => f.Buys > 0)
                .OrderByDescending(f => f.IsFan).ThenByDescending(f => f.Buys).Take(12).ToList();
            if (fans.Count == 0)
                Label(fx, top + 110, 552, 30, "Nobody yet. Sell some branded product.", 15, Sub, TextAnchor.MiddleLeft, false);
            for (int i = 0; i < fans.Count; i++)
            {
                var f = fans[i];
                float ry = top + 104 + i * 40;
                Ui.Fill(R(fx, ry, 552, 34), Row);
                // Falls back to the id for a customer with no name.
                Label(fx + 14, ry, 300, 34, string.IsNullOrEmpty(f.Name) ? f.Id : f.Name, 16, Color.white);
                Label(fx + 280, ry, 260, 34,
                    f.IsFan ? $"Fan, {f.Buys} buys" : $"{f.Buys} of 3 buys",
                    14, f.IsFan ? Gold : Sub, TextAnchor.MiddleRight, f.IsFan);
            }
        }
    }
}
