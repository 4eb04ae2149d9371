/*
 * The branded packs' icons show the brand and follow each redraw. After a redraw (Brand.Version
 * moves on, and Invalidate gives the label a quarter second to settle while a name is typed) Update
 * lays the label over the middle of each plain pack's icon and gives the branded twin the result.
 * The brick's icon is drawn from its model instead (BrickGuard, through Render), and Read hands
 * back a sprite's pixels, which is how a render is judged to show anything.
 */
using HarmonyLib;
using S1API.Rendering;
using UnityEngine;

namespace BrandItMod
{
    internal static class Icons
    {
        private static int _drawn = -1;
        private static float _due;

        /// <summary>Nothing of the game's needs hooking: the icons are set on the definitions.</summary>
        public static void Patch(Harmony h) { }

        public static void Invalidate() { _due = Time.unscaledTime + 0.25f; }

        public static void Update()
        {
            if (!Packs.Ready || Brand.Pixels == null || _drawn == Brand.Version || Time.unscaledTime < _due) return;
            _drawn = Brand.Version;
            foreach (var m in Packs.All)
            {
                if (m.Plain.ID == "brick") continue;
                var px = Read(m.Plain.Icon, out int w, out int h);
                if (px == null) continue;
                var old = m.Def.Icon;
                m.Def.Icon = Stamp(px, w, h, "bi_" + char.ToUpperInvariant(m.Plain.ID[0]) + m.Plain.ID.Substring(1) + "Icon");
                if (old != null && old != m.Plain.Icon && old.name.StartsWith("bi_")) { Object.Destroy(old.texture); Object.Destroy(old); }
            }
        }

        /// <summary>The label, scaled to half the icon's width, over the icon's middle.</summary>
        private static Sprite Stamp(Color32[] px, int w, int h, string name)
        {
            int n = Brand.TexSize, side = w / 2, x0 = (w - side) / 2, y0 = (h - side) / 2;
            for (int y = 0; y < side; y++)
                for (int x = 0; x < side; x++)
                {
                    // Brand.Pixels is top row first; texture rows count from the bottom.
                    int sx = x * n / side, sy = (side - 1 - y) * n / side, s = (sy * n + sx) * 4;
                    float a = Brand.Pixels[s + 3] / 255f;
                    int i = (y0 + y) * w + x0 + x;
                    Color32 c = px[i];
                    if (a <= 0f || c.a == 0) continue;
                    px[i] = new Color32((byte)(c.r + (Brand.Pixels[s] - c.r) * a), (byte)(c.g + (Brand.Pixels[s + 1] - c.g) * a),
                        (byte)(c.b + (Brand.Pixels[s + 2] - c.b) * a), c.a);
                }
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = name };
            tex.SetPixels32(px);
            tex.Apply(false);
            var sp = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f);
            sp.name = name;
            sp.hideFlags = tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return sp;
        }

        /// <summary>A sprite of the model from the game's icon renderer, named after the pack it shows.</summary>
        public static Sprite Render(GameObject model)
        {
            var copy = Object.Instantiate(model);
            try
            {
                copy.transform.position = new Vector3(0f, -500f, 0f);
                copy.SetActive(true);
                var sp = IconFactory.GenerateIconSprite(copy.transform, 128, false, true, 0.8f);
                if (sp == null) return null;
                var m = Packs.All.Find(p => p.Def.StoredItem != null && p.Def.StoredItem.gameObject == model);
                string kind = m == null ? "Pack" : char.ToUpperInvariant(m.Plain.ID[0]) + m.Plain.ID.Substring(1);
                sp.name = "bi_" + kind + "Icon";
                sp.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return sp;
            }
            finally { Object.Destroy(copy); }
        }

        /// <summary>The sprite's pixels, bottom row first, or null when they can't be read.</summary>
        public static Color32[] Read(Sprite sp, out int w, out int h)
        {
            w = h = 0;
            var tex = sp?.texture;
            if (tex == null || !tex.isReadable) return null;
            w = tex.width; h = tex.height;
            return tex.GetPixels32();
        }
    }
}
