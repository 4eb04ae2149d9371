/*
 * Holds a brand's look and converts it to and from a pipe-separated string. Save writes a version
 * field, then the cleaned name and tagline and the eight indices. Load needs all ten fields,
 * otherwise it returns the defaults, and it wraps each index into its range. Key joins every field
 * into one string for telling designs apart.
 */
using System;
using System.Text;

// A brand's look: name, tagline, label shape, stamp, lettering and four palette colours.
namespace BrandItMod
{
    public sealed class Design
    {
        public const int MaxName = 18;
        public const int MaxTagline = 26;

        public int Shape;
        public int Stamp;
        public int Font;
        public int Bg;

        public string Key { get { return Name + "\u0001" + Tagline + "\u0001" + Shape + "," + Stamp + "," + Font + "," + Bg + "," + Ring + "," + Logo + "," + Text; } }

        /// <summary>
        /// Every field is an int or an immutable string, so the shallow clone shares nothing
        /// mutable.
        /// </summary>
        public Design Copy() { return (Design)MemberwiseClone(); }

        public string Save()
        {
            // The leading "1" is written but Load never reads it.
            return string.Join("|", new object[] { "1", Clean(Name, MaxName), Clean(Tagline, MaxTagline), Shape, Stamp, Font, Bg, Ring, Logo, Text });
        }

        public static Design Load(string s)
        {
            Design d = new Design();
            if (string.IsNullOrEmpty(s)) return d;
            string[] p = s.Split('|');
            // Fewer than ten fields returns an all-default design.
            if (p.Length < 10) return d;
            d.Name = Clean(p[1], MaxName);
            d.Tagline = Clean(p[2], MaxTagline);
            d.Shape = Wrap(p[3], LabelArt.Shapes.Length);
            // Stamp and Font are wrapped to 0..998 here, not to any real count.
            d.Stamp = Wrap(p[4], 999);
            d.Font = Wrap(p[5], 999);
            d.Bg = Wrap(p[6], Palette.All.Length);
            d.Ring = Wrap(p[7], Palette.All.Length);
            d.Logo = Wrap(p[8], Palette.All.Length);
            d.Text = Wrap(p[9], Palette.All.Length);
            return d;
        }

        // printable ASCII only, no field separator, cut to length
        public static string Clean(string s, int max)
        {
            if (s == null) return "";
            StringBuilder sb = new StringBuilder();
            foreach (char c in s)
                if (c >= ' ' && c < 127 && c != '|') sb.Append(c);
            string r = sb.ToString();
            // A 20-character name is cut to its first 18.
            return r.Length <= max ? r : r.Substring(0, max);
        }

        public string Name = "MY BRAND";
        public string Tagline = "PREMIUM QUALITY";
        public int Ring = 4;
        public int Logo = 4;
        public int Text = 3;

        // a saved index wrapped into 0..n-1; anything unreadable is 0
        public static int Wrap(string x, int n)
        {
            int v;
            if (!int.TryParse(x, out v)) return 0;
            // Wraps negatives too: "-1" with n 8 gives 7, and "abc" gives 0; n must be positive,
            // since 0 throws DivideByZeroException.
            return (v % n + n) % n;
        }
    }
}
