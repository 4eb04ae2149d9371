/*
 * Holds a brand design as plain fields and converts it to and from a pipe-separated string. Load
 * clamps every index into range and trims both text fields, so a malformed save yields a usable
 * design. Key joins all fields into one string, so two designs match exactly when every field
 * matches.
 */
using System;
using System.Text;

namespace BrandItMod
{
    // A brand's look: name, tagline, shape, stamp, lettering and the palette's colours.
    internal sealed class Design
    {
        public const int MaxName = 18;
        public const int MaxTagline = 26;

        public string Name = "MY BRAND";
        public string Tagline = "PREMIUM QUALITY";
        public int Shape;
        public int Stamp;
        public int Font;
        public int Bg;
        public int Ring = 4;
        public int Logo = 4;
        public int Text = 3;

        public string Key => $"{Name}\u0001{Tagline}\u0001{Shape},{Stamp},{Font},{Bg},{Ring},{Logo},{Text}";

        /// <summary>
        /// A shallow copy is enough here, because every field is an int or an immutable string.
        /// </summary>
        public Design Copy() => (Design)MemberwiseClone();

        /// <summary>
        /// The leading "1" is a format marker that Load skips. Cleaning removes any "|", so the ten
        /// fields always split back apart.
        /// </summary>
        public string Save()
            => string.Join("|", new object[] { "1", Clean(Name, MaxName), Clean(Tagline, MaxTagline), Shape, Stamp, Font, Bg, Ring, Logo, Text });

        public static Design Load(string s)
        {
            int Wrap(string x, int n)
            {
                if (!int.TryParse(x, out var v)) return 0;
                // Wraps into 0..n-1, including negatives. For example, "-1" with n=4 gives
                // (-1+4)%4 = 3. Text that does not parse gives 0.
                return (v % n + n) % n;
            }
            var d = new Design();
            // A null, empty or shorter-than-ten-field string returns the default design instead of
            // a partial one.
            if (string.IsNullOrEmpty(s)) return d;
            var parts = s.Split('|');
            if (parts.Length < 10) return d;
            d.Name = Clean(parts[1], MaxName);
            d.Tagline = Clean(parts[2], MaxTagline);
            d.Shape = Wrap(parts[3], LabelArt.Shapes.Length);
            d.Stamp = Wrap(parts[4], 999);
            d.Font = Wrap(parts[5], 999);
            d.Bg = Wrap(parts[6], Palette.All.Length);
            d.Ring = Wrap(parts[7], Palette.All.Length);
            d.Logo = Wrap(parts[8], Palette.All.Length);
            d.Text = Wrap(parts[9], Palette.All.Length);
            return d;
        }

        // Printable ASCII only, no separator, cut to the limit.
        public static string Clean(string s, int max)
        {
            // Keeps characters from space through '~' except "|". For example, "A|B" becomes "AB"
            // before being cut to max.
            if (s == null) return "";
            var sb = new StringBuilder();
            foreach (var ch in s)
                if (ch >= ' ' && ch < 127 && ch != '|') sb.Append(ch);
            var r = sb.ToString();
            return r.Length <= max ? r : r.Substring(0, max);
        }
    }
}
