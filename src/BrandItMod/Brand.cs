using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using MelonLoader;
using MelonLoader.Utils;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using ElleFen;

namespace BrandItMod;

/// <summary>
/// The brand's spine: the design you've made, the label texture and materials that show it,
/// the career that grows it, and your regulars who become fans of it.
/// </summary>
internal static class Brand
{
    // ---------------------------------------------------- design and its one live identity

    /// <summary>The one design in the world. Every shelf, every crate, every van shows this.</summary>
    public static Design Current = new Design();

    /// <summary>
    /// One bitmap is 512*512*4 = 1,048,576 bytes of RGBA.
    /// </summary>
    public const int TexSize = 512;
    public static int Version;                      // bumped on each redraw, to re-poke caches
    /// <summary>
    /// Stored top row first, the reverse of Texture2D's row order; Upload flips it.
    /// </summary>
    public static byte[] Pixels;
    public static Texture2D Tex;
    private static Material _label;
    private static Material _screen;

    private static Material MakeMat(Color c, bool emissive)
    {
        // Cutout, never transparent: alpha clip keeps the whole label in the solid pass.
        var m = new Material(ZenroLix.Models.Mat("bi_base", Color.white, 0f, 0.3f).shader) { name = emissive ? "bi_ScreenMat" : "bi_LabelMat" };
        Cutout(m);
        return m;
    }
    private static void Cutout(Material m)
    {
        // The lit shader multiplies the texture with _BaseColor, so the base must be plain white.
        m.color = UnityEngine.Color.white;
        if (m.HasProperty("_BaseColor"))
            m.SetColor("_BaseColor", UnityEngine.Color.white);
        // Pixels whose alpha is below half are cut out and the rest drawn opaque.
        m.SetFloat("_AlphaClip", 1f);
        m.SetFloat("_Cutoff", 0.5f);
        m.EnableKeyword("_ALPHATEST_ON");
        m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.AlphaTest;
        m.SetFloat("_Metallic", 0f);
    }

    public static Material LabelMat
    {
        get
        {
            // Each material is made once and shared by everything that uses it.
            if (_label != null) return _label;
            _label = MakeMat(Color.white, false);
            _label.SetFloat("_Smoothness", 0.35f);
            _label.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Apply(); // in case the image came first
            return _label;
        }
    }
    public static Material ScreenMat
    {
        get
        {
            if (_screen != null) return _screen;
            _screen = MakeMat(Color.white, true);
            _screen.SetFloat("_Smoothness", 0.7f);
            _screen.EnableKeyword("_EMISSION");
            // The screen glows with the label at 75% brightness.
            _screen.SetColor("_EmissionColor", new Color(0.75f, 0.75f, 0.75f));
            _screen.globalIlluminationFlags = UnityEngine.MaterialGlobalIlluminationFlags.RealtimeEmissive;
            _screen.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Apply();
            return _screen;
        }
    }

    /// <summary>
    /// Draw the label from the design into the CPU bitmap and upload it to the one texture
    /// every material shares.
    /// </summary>
    public static void Redraw()
    {
        try
        {
            // If drawing fails, the previous bitmap, texture and Version stay as they were.
            Pixels = LabelArt.Render(Current, TexSize);
        }
        catch (Exception ex)
        {
            ZenroLix.Kit.Log?.Warning("Brand It: couldn't draw the label (" + ex.Message + ").");
            return;
        }
        if (Tex == null)
        {
            // Made with mipmaps, which the Apply(true) in Upload builds.
            Tex = new Texture2D(TexSize, TexSize, TextureFormat.RGBA32, true);
            Tex.name = "bi_Label";
            Tex.wrapMode = TextureWrapMode.Clamp;
            Tex.filterMode = FilterMode.Trilinear;
            Tex.anisoLevel = 4;
            Tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
        }
        Upload(Tex, Pixels, TexSize);
        Version++;
        Apply();
        // Refresh the icons and the packs so they show the new design.
        Icons.Invalidate(); Packs.Rename();
    }

    /// <summary>
    /// px is n*n RGBA bytes, top row first. For n = 512, texture row 0 comes from byte offset
    /// 511*512*4 = 1,046,528.
    /// </summary>
    public static void Upload(Texture2D t, byte[] px, int n)
    {
        var cols = new UnityEngine.Color32[n * n];
        for (int y = 0; y < n; y++)
        {
            int s = (n - 1 - y) * n * 4, row = y * n;
            for (int x = 0; x < n; x++, s += 4)
                cols[row + x] = new UnityEngine.Color32(px[s], px[s + 1], px[s + 2], px[s + 3]);
        }
        t.SetPixels32(new Il2CppStructArray<UnityEngine.Color32>(cols));
        t.Apply(true); // with mipmaps, for the trilinear filter
    }

    /// <summary>
    /// Both getters call this too, so the texture reaches a material whether it is made before or
    /// after the first Redraw.
    /// </summary>
    private static void Apply()
    {
        if (Tex == null) return;
        foreach (var m in new[] { _label, _screen })
        {
            if (m == null) continue;
            m.mainTexture = Tex;
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", Tex);
            if (m == _screen && m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", Tex);
        }
    }

    /// <summary>
    /// Take a new design as the brand. A co-op guest also keeps it in their own file, and the
    /// change is shared with the other players.
    /// </summary>
    public static void SetDesign(Design d)
    {
        // Copied so that later edits to d don't change the brand behind its back.
        Current = d.Copy();
        Redraw();
        if (FortifyApi.IsGuest) SaveGuest();
        Share.Changed();
    }

    /// <summary>A co-op guest learned the design from the host.</summary>
    public static void FromHost(string saved)
    {
        var d = Design.Load(saved);
        // An identical design does nothing: no redraw and no notice.
        if (d.Key == Current.Key) return;
        Current = d;
        Redraw();
        // Told once, until Reset clears the flag.
        if (!_toldHost)
        {
            _toldHost = true;
            FortifyApi.Notify("Brand It", "Co-op: you're selling under the host's brand" + (DisplayName != null ? ", " + DisplayName : "") + ". Change it at a Brand Studio and it changes for everyone.");
        }
    }
    private static bool _toldHost;

    /// <summary>
    /// And back round: a co-op partner changed the brand, and it lands on this label too.
    /// </summary>
    public static void FromPartner(string saved)
    {
        var d = Design.Load(saved);
        if (d.Key == Current.Key) return;
        Current = d;
        Redraw();
        // Example: a change at 10s is announced, one at 25s is silent, and one at 41s is
        // announced. The starting value of -100 lets the first change through.
        if (UnityEngine.Time.unscaledTime - _toldPartnerAt >= 30f)
        {
            _toldPartnerAt = UnityEngine.Time.unscaledTime;
            FortifyApi.Notify("Brand It", "Your partner changed the brand" + (DisplayName != null ? " to " + DisplayName : "") + ".");
        }
    }

    /// <summary>The partner's change is announced at most once every 30 seconds.</summary>
    private static float _toldPartnerAt = -100f;

    // ------------------------------------------------------------- the career and the fans

    // The tiers, cheapest-worst first. A change announces its own arrival, so the ladder is
    // explained as it is climbed rather than in a manual.
    public static readonly (string Name, int Need, float Rate)[] Levels =
    {
        ("New Label",     0,     0.05f),
        ("Local Name",    100,   0.08f),
        ("Street Favourite", 300, 0.11f),
        ("Known Brand",   800,   0.14f),
        ("Top Shelf",     2000,  0.17f),
        ("Household Name", 5000, 0.20f),
    };

    public static long UnitsSold;
    public static int Deals;
    public static float BonusEarned;   // money the brand has earned over the plain price, for the record

    /// <summary>
    /// Needs must rise down the table. The last tier reached wins; for example, 850 units gives
    /// index 3, Known Brand, at a rate of 0.14.
    /// </summary>
    public static int Level
    {
        get
        {
            int l = 0;
            for (int i = 0; i < Levels.Length; i++)
                if (UnitsSold >= Levels[i].Need) l = i;
            return l;
        }
    }
    public static float Rate => Levels[Level].Rate;

    // A regular who buys the own brand this many times becomes a fan.
    public const int FanAfter = 3;
    // And buying plain this many times in a row as a fan is a lapse.
    public const int FanLostAfter = 3;

    /// <summary>
    /// A regular, and whether they're a <i>fan of the brand</i>. Fan status isn't a deliberate
    /// allegiance: it falls out of having bought the same label a few times.
    /// </summary>
    internal sealed class Fan
    {
        public string Id;
        public string Name;
        public int Buys;     // times bought the own brand
        public int Misses;   // times bought plain since, streak not yet broken
        public bool IsFan => Buys >= FanAfter;
    }
    public static readonly Dictionary<string, Fan> Fans = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A null id is never a fan. Ids match without regard to case.
    /// </summary>
    public static bool IsFan(string npcId) => npcId != null && Fans.TryGetValue(npcId, out var f) && f.IsFan;
    public static int FanCount { get { int n = 0; foreach (var f in Fans.Values) if (f.IsFan) n++; return n; } }

    /// <summary>The extra rate a fan brings.</summary>
    public const float FanBonus = 0.05f;

    /// <summary>
    /// A committed sale: who bought (id and shown name) and whether it was the brand.
    /// Returns 1 when the buyer just became a fan, -1 when a fan is slipping, -2 when a fan
    /// has gone off the brand, and 0 otherwise.
    /// </summary>
    public static int CountBuy(string id, string name, bool branded)
    {
        if (string.IsNullOrEmpty(id)) return 0;
        if (!Fans.TryGetValue(id, out var f))
        {
            // A plain buy by someone unknown is not recorded, so Fans only holds people who have
            // bought the brand at least once.
            if (!branded) return 0;
            f = new Fan { Id = id, Name = name };
            Fans[id] = f;
        }
        if (!string.IsNullOrEmpty(name)) f.Name = name;
        if (branded)
        {
            bool wasFan = f.IsFan;
            f.Buys++;
            f.Misses = 0;
            // Example: the third branded buy takes Buys from 2 to 3 and returns 1. Later branded
            // buys return 0.
            if (!wasFan && f.IsFan) return 1;   // became a fan just now
            return 0;
        }
        if (!f.IsFan) return 0;                 // a stranger going plain is nobody's business
        f.Misses++;
        // Example: a fan's third plain buy in a row sets Buys to 1 and returns -2. Two more
        // branded buys bring them back to 3.
        if (f.Misses >= FanLostAfter)
        {
            // Not forever: a single buy is kept, so the fan can be won back.
            f.Buys = 1;
            f.Misses = 0;
            return -2;                          // gone off the brand
        }
        return -1;                              // slipping, not gone yet
    }

    public static void Sold(int brandedUnits, float bonus)
    {
        // Sales with no branded units count for nothing, not even as a deal or their bonus.
        if (brandedUnits <= 0) return;
        int was = Level;
        UnitsSold += brandedUnits;
        Deals++;
        BonusEarned += bonus;
        // A jump over several tiers gives a single notice naming the tier reached. A rate of 0.14
        // shows as "14%".
        if (Level > was)
            FortifyApi.Notify("Brand It",
                $"{DisplayName ?? "Your brand"} is now a {Levels[Level].Name}: +{Levels[Level].Rate * 100f:0}% on branded sales.");
    }

    /// <summary>The brand's name, and nothing when there isn't one yet.</summary>
    public static string DisplayName
    {
        get
        {
            var n = (Current.Name ?? "").Trim();
            // A blank name, or "MY BRAND" in any case, counts as no name.
            return n.Length == 0 || n.Equals("MY BRAND", StringComparison.OrdinalIgnoreCase) ? null : n;
        }
    }

    // ----------------------------------------------------------------- save and the co-op wire

    private static string GuestFile => Path.Combine(MelonEnvironment.UserDataDirectory, "BrandIt", "GuestBrand.txt");

    /// <summary>Load the design and the career from whichever storage this device uses.</summary>
    public static void Load()
    {
        // Cleared first, so any value missing from the stored text stays at zero rather than
        // keeping the previous save's value.
        Reset();
        string raw = FortifyApi.IsGuest ? ReadGuest() : FortifyApi.GetData("Brand");
        if (!string.IsNullOrEmpty(raw))
        {
            foreach (var ln in raw.Split('\n'))
            {
                // Lines without a key are skipped. The split is at the first '=', so a value may
                // contain '='.
                int eq = ln.IndexOf('=');
                if (eq <= 0) continue;
                var k = ln.Substring(0, eq);
                // Tolerates files saved with CRLF line endings.
                var v = ln.Substring(eq + 1).TrimEnd('\r');
                // A value that fails to parse loses only its own line. Unknown keys are ignored.
                try
                {
                    switch (k)
                    {
                        case "design": Current = Design.Load(v); break;
                        case "sold": UnitsSold = long.Parse(v, CultureInfo.InvariantCulture); break;
                        case "deals": Deals = int.Parse(v, CultureInfo.InvariantCulture); break;
                        case "bonus": BonusEarned = float.Parse(v, CultureInfo.InvariantCulture); break;
                        case "fan":
                            var ff = v.Split('|');
                            // A fan line is id|name|buys|misses. Shorter lines are skipped, and a
                            // repeated id replaces the earlier one.
                            if (ff.Length >= 4)
                                Fans[ff[0]] = new Fan { Id = ff[0], Name = ff[1],
                                    Buys = int.Parse(ff[2], CultureInfo.InvariantCulture),
                                    Misses = int.Parse(ff[3], CultureInfo.InvariantCulture) };
                            break;
                    }
                }
                catch { }
            }
        }
        // Redrawn even when nothing was stored, so the texture always exists after a load.
        Redraw();
    }

    public static void Save()
    {
        // A guest never writes the host's data.
        if (FortifyApi.IsGuest) { SaveGuest(); return; }
        FortifyApi.SetData("Brand", Serialize());
    }

    private static string Serialize()
    {
        var sb = new StringBuilder();
        sb.Append("design=").Append(Current.Save()).Append('\n');
        sb.Append("sold=").Append(UnitsSold.ToString(CultureInfo.InvariantCulture)).Append('\n');
        sb.Append("deals=").Append(Deals.ToString(CultureInfo.InvariantCulture)).Append('\n');
        // Rounded to two decimals; for example, 3.14159 is stored as "3.14".
        sb.Append("bonus=").Append(BonusEarned.ToString("0.##", CultureInfo.InvariantCulture)).Append('\n');
        foreach (var f in Fans.Values)
            sb.Append("fan=").Append(f.Id).Append('|').Append(Design.Clean(f.Name, 40)).Append('|').Append(f.Buys).Append('|').Append(f.Misses).Append('\n');
        return sb.ToString();
    }

    private static string ReadGuest()
    {
        // A missing or unreadable file reads as nothing, so Load leaves the defaults.
        try { return File.Exists(GuestFile) ? File.ReadAllText(GuestFile) : null; }
        catch { return null; }
    }

    private static void SaveGuest()
    {
        try { Directory.CreateDirectory(Path.GetDirectoryName(GuestFile)!); File.WriteAllText(GuestFile, Serialize()); }
        catch { }
    }

    /// <summary>
    /// The texture, the materials and the partner-notice timer are left as they are.
    /// </summary>
    public static void Reset()
    {
        _toldHost = false;
        Current = new Design();
        UnitsSold = 0;
        Deals = 0;
        BonusEarned = 0f;
        Fans.Clear();
    }
}
