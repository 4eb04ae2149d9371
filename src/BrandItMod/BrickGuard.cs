/*
 * Stops bricks from being packed at packaging stations and keeps the brand's brick icon filled.
 * StatePost turns a startable package state into Mismatch when the packaging slot holds a brick,
 * and UiPost makes the station's sign and Begin button agree. IconTick runs at most once a second,
 * fills a missing icon with a drawn placeholder, then tries renders and keeps only one that
 * Visible judges not blank.
 */
using System;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.UI.Stations;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using ZenroLix;

namespace BrandItMod
{
    public static class BrickGuard
    {
        public static void Patch(Harmony h)
        {
            // Each patch has its own try, so failing to find one method still leaves the other
            // applied.
            try
            {
                h.Patch(AccessTools.Method(typeof(PackagingStation), nameof(PackagingStation.GetState)),
                    postfix: new HarmonyMethod(typeof(BrickGuard), nameof(StatePost)));
            }
            catch (Exception e) { MelonLogger.Warning("Brand It: brick guard (" + e.Message + ")."); }
            try
            {
                h.Patch(AccessTools.Method(typeof(PackagingStationCanvas), nameof(PackagingStationCanvas.UpdateUI)),
                    postfix: new HarmonyMethod(typeof(BrickGuard), nameof(UiPost)));
            }
            catch (Exception e) { MelonLogger.Warning("Brand It: brick guard UI (" + e.Message + ")."); }
        }

        // The sign says what will happen: nothing. Swap it for what is true.
        public static void UiPost(PackagingStationCanvas __instance)
        {
            try
            {
                if (__instance == null) return;
                var st = __instance.Station;
                if (st == null || __instance.CurrentMode != PackagingStation.EMode.Package) return;
                var slot = st.PackagingSlot;
                var item = slot?.ItemInstance;
                if (item == null || Packs.PlainOf(item.ID) != "brick") return;
                if (__instance.InstructionLabel != null)
                {
                    // PressBrand.UiPost also postfixes UpdateUI and sets this label's text, so
                    // whichever runs later decides the wording; the colour and button set here
                    // stay either way.
                    __instance.InstructionLabel.text = "Branded bricks are made in the brick press, not at a packaging station.";
                    __instance.InstructionLabel.color = __instance.InstructionWarningColor;
                    __instance.InstructionLabel.enabled = true;
                }
                // Disabling Begin matches StatePost, which reports Mismatch for the same slot.
                if (__instance.BeginButton != null) __instance.BeginButton.interactable = false;
            }
            catch { }
        }

        // The brand's brick icon is rendered from its stored item, retried once a second up to
        // 40 times; only a render that shows something is kept.
        public static float _iconNext;
        /// <summary>
        /// Counts render attempts; at 40 the placeholder or current icon stays.
        /// </summary>
        public static int _iconTries;
        public static Sprite _placeholder;

        public static void IconTick()
        {
            try
            {
                if (!Packs.Ready || Time.unscaledTime < _iconNext) return;
                // Unscaled time keeps the once-a-second pace even when the game's time scale is
                // changed or zero.
                _iconNext = Time.unscaledTime + 1f;
                var bk = Packs.OfPlain("brick");
                if (bk == null || bk.Def == null) return;
                var cur = bk.Def.Icon;
                if (cur != null && cur.name == "bi_BrickIcon") return;
                // Never leave it blank: a placeholder stands in until a render succeeds.
                if (cur == null) { if (_placeholder == null) _placeholder = Placeholder(); bk.Def.Icon = _placeholder; }
                // The placeholder is set before this check, so even after 40 failed tries the icon
                // is not left null.
                if (_iconTries >= 40 || bk.Def.StoredItem == null) return;
                _iconTries++;
                var icon = Icons.Render(bk.Def.StoredItem.gameObject);
                if (icon != null && Visible(icon)) bk.Def.Icon = icon;
            }
            catch { }
        }

        public static bool Visible(Sprite sp)
        {
            var px = Icons.Read(sp, out _, out _);
            if (px == null) return false;
            int lit = 0;
            // Samples every 7th pixel and needs more than one in twenty with alpha above 20: for
            // 16384 pixels that is 2341 samples and more than 117 lit.
            for (int i = 0; i < px.Length; i += 7) if (px[i].a > 20) lit++;
            return lit > px.Length / 7 / 20;
        }

        public static Sprite Placeholder()
        {
            var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            var p = new Il2CppStructArray<Color32>(128 * 128);
            var hi = new Color32(176, 134, 88, 255);
            var lo = new Color32(120, 86, 52, 255);
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    // dx and dy are distances to the nearest edge; the body covers x 16 to 111 and
                    // y 22 to 105.
                    int dx = Math.Min(x, 127 - x), dy = Math.Min(y, 127 - y);
                    bool body = x >= 16 && x < 112 && y >= 22 && y < 106;
                    // m is the depth inside the body's edge, so m below 4 gives a 4-pixel darker
                    // rim; at x = 18, y = 60, m = 2 and the pixel is lo.
                    int m = Math.Min(dx - 16, dy - 22);
                    // The added texture is at most 8 on red and 6 on green, so the bytes stay well
                    // below 255.
                    var c = !body ? new Color32(0, 0, 0, 0)
                        : m < 4 ? lo
                        // Faint texture so the block is not a flat mound.
                        : new Color32((byte)(hi.r + ((x * 7 + y * 3) % 9)), (byte)(hi.g + ((x * 5 + y * 11) % 7)), hi.b, 255);
                    p[y * 128 + x] = c;
                }
            tex.SetPixels32(p);
            tex.Apply(false);
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            var sp = Sprite.Create(tex, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), 100f);
            sp.name = "bi_BrickPlaceholder";
            sp.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return sp;
        }

        // A brick in the packaging slot must not let the station start packaging.
        public static void StatePost(PackagingStation __instance, PackagingStation.EMode mode,
            ref PackagingStation.EState __result)
        {
            try
            {
                // Only CanBegin in package mode is downgraded; a state already blocked for another
                // reason is left alone.
                if (__result != PackagingStation.EState.CanBegin || mode != PackagingStation.EMode.Package || __instance == null) return;
                var item = __instance.PackagingSlot?.ItemInstance;
                if (item != null && Packs.PlainOf(item.ID) == "brick") __result = PackagingStation.EState.Mismatch;
            }
            catch { }
        }
    }
}
