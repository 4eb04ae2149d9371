/*
 * Holds the fixed list of named brand colours and a small RGB struct; Of maps any integer,
 * negative or past the end, to one of them.
 */
namespace BrandItMod
{
    // the fixed set of brand colours, picked by index (wraps both ways)
    public static class Palette
    {
        /// <summary>
        /// The double modulo wraps both ways: with 22 entries, Of(-1) gives (-1 % 22 + 22) % 22 =
        /// 21, Tan, and Of(23) gives 1, Charcoal.
        /// </summary>
        public static Rgb Of(int i) => All[(i % All.Length + All.Length) % All.Length].Color;

        public static readonly (string Name, Rgb Color)[] All =
        {
            ("Black", new Rgb(0.07f, 0.07f, 0.08f)),
            ("Charcoal", new Rgb(0.22f, 0.22f, 0.24f)),
            ("White", new Rgb(0.97f, 0.97f, 0.95f)),
            ("Cream", new Rgb(0.96f, 0.91f, 0.78f)),
            ("Gold", new Rgb(0.88f, 0.68f, 0.24f)),
            ("Silver", new Rgb(0.74f, 0.76f, 0.8f)),
            ("Red", new Rgb(0.84f, 0.12f, 0.12f)),
            ("Crimson", new Rgb(0.52f, 0.05f, 0.11f)),
            ("Orange", new Rgb(0.97f, 0.5f, 0.1f)),
            ("Yellow", new Rgb(0.99f, 0.85f, 0.2f)),
            ("Lime", new Rgb(0.62f, 0.9f, 0.22f)),
            ("Green", new Rgb(0.13f, 0.6f, 0.27f)),
            ("Forest", new Rgb(0.08f, 0.3f, 0.17f)),
            ("Teal", new Rgb(0.05f, 0.55f, 0.56f)),
            ("Sky", new Rgb(0.38f, 0.72f, 0.96f)),
            ("Blue", new Rgb(0.13f, 0.32f, 0.82f)),
            ("Navy", new Rgb(0.07f, 0.12f, 0.32f)),
            ("Purple", new Rgb(0.46f, 0.21f, 0.72f)),
            ("Pink", new Rgb(0.98f, 0.48f, 0.72f)),
            ("Magenta", new Rgb(0.86f, 0.12f, 0.6f)),
            ("Brown", new Rgb(0.42f, 0.25f, 0.12f)),
            ("Tan", new Rgb(0.8f, 0.64f, 0.43f)),
        };
    }

    public struct Rgb
    {
        public float R;
        public float G;
        public float B;

        /// <summary>
        /// Weighted brightness from 0 to 1 using the common 0.3/0.59/0.11 luma weights; White gives
        /// about 0.97.
        /// </summary>
        public float Luma => R * 0.3f + G * 0.59f + B * 0.11f;

        public Rgb(float r, float g, float b) { R = r; G = g; B = b; }
    }
}
