/*
 * Holds a fixed list of named stock colours, each an Rgb with channels between zero and one, and a
 * lookup that maps any integer onto that list by wrapping around.
 */
namespace BrandItMod;

internal static class Palette
{
    /// <summary>
    /// Twenty-two entries, and their order matters, since Of picks by position.
    /// </summary>
    public static readonly (string Name, Rgb Color)[] All =
    {
        ("Black", new Rgb(0.070f, 0.070f, 0.080f)),
        ("Charcoal", new Rgb(0.220f, 0.220f, 0.240f)),
        ("White", new Rgb(0.970f, 0.970f, 0.950f)),
        ("Cream", new Rgb(0.960f, 0.910f, 0.780f)),
        ("Gold", new Rgb(0.880f, 0.680f, 0.240f)),
        ("Silver", new Rgb(0.740f, 0.760f, 0.800f)),
        ("Red", new Rgb(0.840f, 0.120f, 0.120f)),
        ("Crimson", new Rgb(0.520f, 0.050f, 0.110f)),
        ("Orange", new Rgb(0.970f, 0.500f, 0.100f)),
        ("Yellow", new Rgb(0.990f, 0.850f, 0.200f)),
        ("Lime", new Rgb(0.620f, 0.900f, 0.220f)),
        ("Green", new Rgb(0.130f, 0.600f, 0.270f)),
        ("Forest", new Rgb(0.080f, 0.300f, 0.170f)),
        ("Teal", new Rgb(0.050f, 0.550f, 0.560f)),
        ("Sky", new Rgb(0.380f, 0.720f, 0.960f)),
        ("Blue", new Rgb(0.130f, 0.320f, 0.820f)),
        ("Navy", new Rgb(0.070f, 0.120f, 0.320f)),
        ("Purple", new Rgb(0.460f, 0.210f, 0.720f)),
        ("Pink", new Rgb(0.980f, 0.480f, 0.720f)),
        ("Magenta", new Rgb(0.860f, 0.120f, 0.600f)),
        ("Brown", new Rgb(0.420f, 0.250f, 0.120f)),
        ("Tan", new Rgb(0.800f, 0.640f, 0.430f)),
    };

    /// <summary>
    /// The double modulo keeps negative indexes in range: with 22 colours, -1 gives ((-1 % 22) +
    /// 22) % 22 = 21, Tan, and 23 gives 1, Charcoal.
    /// </summary>
    public static Rgb Of(int i) => All[((i % All.Length) + All.Length) % All.Length].Color;
}
