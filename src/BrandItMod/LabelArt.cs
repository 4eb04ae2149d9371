/*
 * Draws the brand label. The art is read once, on first use, through Open: the stamp set from
 * "stamps.bis", and the letterings listed in "letterings.txt", one "file|name" line each, every
 * file a stamp set whose mask names are the single characters they draw. A missing file gives a
 * blank stand-in, so drawing never fails for lack of art. Word lays a text out as a row of square
 * glyph cells fitted and centred in a box; Render fills the label shape with the background,
 * rings it, and lays the stamp, the name and the line under it on top.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BrandItMod;

internal static class LabelArt
{
    /// <summary>Opens an art file by name, or gives null when there is none.</summary>
    public static Func<string, Stream> Open;

    /// <summary>Indexed like Design.Shape; Edge draws them in this order.</summary>
    public static readonly string[] Shapes = { "Round", "Square", "Shield", "Oval" };

    private static Stamps _stamps;
    private static List<Stamps> _fonts;
    private static List<string> _fontNames;

    public static Stamps StampSet { get { Load(); return _stamps; } }
    public static List<Stamps> Fonts { get { Load(); return _fonts; } }
    public static List<string> FontNames { get { Load(); return _fontNames; } }

    private static void Load()
    {
        if (_stamps != null) return;
        var fonts = new List<Stamps>(); var names = new List<string>();
        using (var s = Open?.Invoke("letterings.txt"))
            if (s != null)
                using (var r = new StreamReader(s))
                    for (string line; (line = r.ReadLine()) != null;)
                    {
                        // "file|name"; a listed file that can't be opened is left out.
                        string[] p = line.Split('|');
                        if (p.Length < 2 || p[0].Trim().Length == 0) continue;
                        Stamps f = Read(p[0].Trim());
                        if (f != null) { fonts.Add(f); names.Add(p[1].Trim()); }
                    }
        // A lettering with no glyphs lays out nothing, so the word comes out blank.
        if (fonts.Count == 0) { fonts.Add(new Stamps { Size = 1 }); names.Add("Blank"); }
        _fonts = fonts; _fontNames = names;
        Stamps st = Read("stamps.bis");
        if (st == null || st.Masks.Count == 0)
        {
            st = new Stamps { Size = 1 };
            st.Names.Add("Blank"); st.Masks.Add(new byte[1]);
        }
        _stamps = st;
    }

    private static Stamps Read(string name)
    {
        using var s = Open?.Invoke(name);
        return s == null ? null : Stamps.Read(s);
    }

    private static int Wrap(int i, int n) => (i % n + n) % n;

    /// <summary>
    /// The text in lettering font as a w*h mask (0..1, row 0 at the top): one square cell per
    /// character, as large as fits, centred. A character the lettering lacks leaves its cell empty.
    /// </summary>
    public static float[] Word(int font, string text, int w, int h)
    {
        var m = new float[w * h];
        if (string.IsNullOrEmpty(text)) return m;
        Stamps f = Fonts[Wrap(font, Fonts.Count)];
        int n = text.Length;
        var glyph = new int[n];
        for (int i = 0; i < n; i++) glyph[i] = f.Names.IndexOf(text[i].ToString());
        float c = Math.Min(w / (float)n, h), x0 = (w - c * n) * 0.5f, y0 = (h - c) * 0.5f;
        for (int y = 0; y < h; y++)
        {
            float v = (y + 0.5f - y0) / c;
            if (v < 0f || v >= 1f) continue;
            for (int x = 0; x < w; x++)
            {
                float gx = (x + 0.5f - x0) / c;
                if (gx < 0f || gx >= n) continue;
                int k = (int)gx;
                if (glyph[k] >= 0) m[y * w + x] = f.Sample(glyph[k], gx - k, v);
            }
        }
        return m;
    }

    private static float Len(float x, float y) => (float)Math.Sqrt(x * x + y * y);

    /// <summary>
    /// Signed distance to the edge of shape at (x, y), negative inside; the label spans -1..1 both
    /// ways, y down.
    /// </summary>
    private static float Edge(int shape, float x, float y)
    {
        switch (shape)
        {
            case 0: return Len(x, y) - 0.94f;
            case 1:
            {
                // a square with corners rounded by 0.14
                float qx = Math.Abs(x) - 0.78f, qy = Math.Abs(y) - 0.78f;
                return Len(Math.Max(qx, 0f), Math.Max(qy, 0f)) + Math.Min(Math.Max(qx, qy), 0f) - 0.14f;
            }
            case 2:
            {
                // Flat top, straight sides down to y -0.2, then an arc from each side meeting in a
                // point at (0, 0.94); each arc's circle passes through both points.
                float ax = Math.Abs(x);
                return Math.Max(Math.Max(ax - 0.82f, -0.9f - y), Len(ax + 0.3824f, Math.Max(y + 0.2f, 0f)) - 1.2024f);
            }
            default: return (Len(x / 0.94f, y / 0.66f) - 1f) * 0.66f;
        }
    }

    /// <summary>The design as size*size RGBA bytes, top row first; outside the shape alpha is 0.</summary>
    public static byte[] Render(Design d, int size)
    {
        Load();
        int shape = Wrap(d.Shape, Shapes.Length);
        Rgb bg = Palette.Of(d.Bg), ring = Palette.Of(d.Ring);
        var px = new byte[size * size * 4];
        float pix = 2f / size;
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float e = Edge(shape, (x + 0.5f) * pix - 1f, (y + 0.5f) * pix - 1f);
                // Coverage fades over one pixel. The ring is 0.06 wide and also colours the hidden
                // outside, so mipmaps don't bleed a dark fringe.
                float a = Math.Clamp(0.5f - e / pix, 0f, 1f), r = Math.Clamp(0.5f + (e + 0.06f) / pix, 0f, 1f);
                int i = (y * size + x) * 4;
                px[i] = B(bg.R + (ring.R - bg.R) * r);
                px[i + 1] = B(bg.G + (ring.G - bg.G) * r);
                px[i + 2] = B(bg.B + (ring.B - bg.B) * r);
                px[i + 3] = B(a);
            }

        // Laid out for the round label; the flatter oval squeezes it upward by k.
        float k = shape == 3 ? 0.68f : 1f;
        int P(float v) => (int)((v + 1f) * 0.5f * size);
        void Paint(float[] m, int x0, int y0, int w, int h, Rgb c)
        {
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float a = m[y * w + x];
                    if (a <= 0f) continue;
                    int i = ((y0 + y) * size + x0 + x) * 4;
                    px[i] = B(px[i] / 255f + (c.R - px[i] / 255f) * a);
                    px[i + 1] = B(px[i + 1] / 255f + (c.G - px[i + 1] / 255f) * a);
                    px[i + 2] = B(px[i + 2] / 255f + (c.B - px[i + 2] / 255f) * a);
                }
        }

        Stamps st = StampSet;
        int si = Wrap(d.Stamp, st.Masks.Count), sx = P(-0.32f * k), sy = P(-0.7f * k), sn = P(-0.06f * k) - sy;
        var sm = new float[sn * sn];
        for (int y = 0; y < sn; y++)
            for (int x = 0; x < sn; x++)
                sm[y * sn + x] = st.Sample(si, (x + 0.5f) / sn, (y + 0.5f) / sn);
        Paint(sm, sx, sy, sn, sn, Palette.Of(d.Logo));

        Rgb text = Palette.Of(d.Text);
        void Line(string s, float hw, float top, float bottom)
        {
            int x0 = P(-hw), y0 = P(top * k), w = P(hw) - x0, h = P(bottom * k) - y0;
            Paint(Word(d.Font, s, w, h), x0, y0, w, h, text);
        }
        Line(d.Name, 0.66f, 0.02f, 0.3f);
        Line(d.Tagline, 0.5f, 0.36f, 0.5f);
        return px;
    }

    private static byte B(float v) => (byte)(Math.Clamp(v, 0f, 1f) * 255f + 0.5f);
}
