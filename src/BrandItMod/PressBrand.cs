/*
 * Makes the brick press use the brand's brick packaging when the local player carries it. The Pre
 * prefix on CompletePress saves the press's packaging in _orig, sets the branded definition and
 * remembers the press in _press; the Post postfix, only for that same press, restores _orig and,
 * when the press used up product, removes one branded pack from the inventory. These statics
 * carry state from prefix to postfix of one call, so the two work as a pair. The Dev methods find
 * the nearest press, fill it, press it and report counters and slot contents as text.
 */
using System;
using HarmonyLib;
using Il2CppFishNet.Object;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using MelonLoader;
using UnityEngine;
using ZenroLix;

namespace BrandItMod
{
    public static class PressBrand
    {
        // CompletePress builds the brick with the press's BrickPackaging. When the player has
        // the brand's brick packaging in their pockets, the prefix points the press at it for
        // this call; the postfix puts the original back and takes one from the pockets.
        static PackagingDefinition _orig;
        static BrickPress _press;
        static string _id;
        static int _units;
        /// <summary>
        /// Counters shown by DevInfo: branded bricks made, and calls seen by each patch.
        /// </summary>
        public static int Made, PreCalls, PostCalls;

        public static void Patch(Harmony h)
        {
            try
            {
                h.Patch(AccessTools.Method(typeof(BrickPress), nameof(BrickPress.CompletePress)),
                    prefix: new HarmonyMethod(typeof(PressBrand), nameof(Pre)),
                    postfix: new HarmonyMethod(typeof(PressBrand), nameof(Post)));
            }
            catch (Exception e) { MelonLogger.Warning("Brand It: brick press (" + e.Message + ")."); }
            try
            {
                h.Patch(AccessTools.Method(typeof(Il2CppScheduleOne.UI.Stations.PackagingStationCanvas),
                        nameof(Il2CppScheduleOne.UI.Stations.PackagingStationCanvas.UpdateUI)),
                    postfix: new HarmonyMethod(typeof(PressBrand), nameof(UiPost)));
            }
            catch (Exception e) { MelonLogger.Warning("Brand It: brick press UI (" + e.Message + ")."); }
        }

        // At a packaging station, a branded brick is pointed to the brick press.
        public static void UiPost(Il2CppScheduleOne.UI.Stations.PackagingStationCanvas __instance)
        {
            try
            {
                var st = __instance != null ? __instance.Station : null;
                if (st == null || __instance.CurrentMode != PackagingStation.EMode.Package) return;
                var item = st.PackagingSlot?.ItemInstance;
                // Only the text changes here; the warning colour and the disabled Begin button
                // come from BrickGuard.
                if (item == null || Packs.PlainOf(item.ID) != "brick" || __instance.InstructionLabel == null) return;
                __instance.InstructionLabel.text = "Branded bricks are made at the brick press: keep them in your pockets and press as usual.";
            }
            catch { }
        }

        // The ID of the brand's brick packaging, or null before it exists.
        static string BrandedId()
        {
            var br = Packs.OfPlain("brick");
            return br != null && br.Def != null ? br.Def.ID : null;
        }
        /// <summary>
        /// Reason left by the latest Pre, reported by DevInfo.
        /// </summary>
        static string _why = "-";

        public static void Pre(BrickPress __instance)
        {
            try
            {
                // Cleared first so a Post after a Pre that returned early finds no press and does
                // nothing.
                _press = null;
                PreCalls++;
                if (__instance == null) { _why = "null"; return; }
                // A press in use by an NPC keeps stock packaging unless DevPress has set
                // _devForce.
                if (__instance.NPCUserObject != null && !_devForce) { _why = "npc"; return; }
                var br = Packs.OfPlain("brick");
                if (br?.Def == null) { /* not setup yet; stock press, stock brick */ return; }
                var plr = PlayerSingleton<PlayerInventory>.Instance;
                // Swaps only when at least one branded pack is in the pockets, since Post takes
                // exactly one.
                if (plr == null || plr.GetAmountOfItem(br.Def.ID) == 0) { _why = "none in pockets"; return; }
                _why = "swapped";
                _orig = __instance.BrickPackaging;
                _id = br.Def.ID;
                _press = __instance;
                _units = Units(__instance);
                __instance.BrickPackaging = br.Def;
            }
            catch { _press = null; }
        }

        public static void Post(BrickPress __instance)
        {
            try
            {
                PostCalls++;
                // Matching the instance keeps a Post for another press from restoring or charging
                // a swap it did not make.
                if (_press == null || __instance != _press) return;
                __instance.BrickPackaging = _orig;
                _press = null;
                // A press that found no room for the brick keeps its product and costs no pack.
                if (Units(__instance) == _units) return;
                var plr = PlayerSingleton<PlayerInventory>.Instance;
                // One pack is charged per completed press; _id was captured in Pre so the pack
                // taken matches the one used.
                if (plr != null) plr.RemoveAmountOfItem(_id, 1u);
                Made++;
            }
            catch { }
        }

        // The product units in the press's product slots.
        static int Units(BrickPress p) { int n = 0; foreach (var s in p.ProductSlots) n += s.Quantity; return n; }

        public static string DevInfo()
        {
            var id = BrandedId();
            var plr = PlayerSingleton<PlayerInventory>.Instance;
            BrickPress near = null;
            float nd = float.MaxValue;
            var p = Player.Local;
            // With no local player every distance is 0, and the strict less-than keeps the first
            // press found.
            foreach (var bp in UnityEngine.Object.FindObjectsByType<BrickPress>(FindObjectsSortMode.None))
            {
                float d = p == null ? 0f : UnityEngine.Vector3.Distance(bp.transform.position, p.transform.position);
                if (d < nd) { nd = d; near = bp; }
            }
            // Reads how many prefixes and postfixes Harmony holds on CompletePress, showing
            // whether Patch took effect.
            var hp = HarmonyLib.Harmony.GetPatchInfo(AccessTools.Method(typeof(BrickPress), nameof(BrickPress.CompletePress)));
            string info = "patch " + (hp == null ? "none" : hp.Prefixes.Count + "pre/" + hp.Postfixes.Count + "post")
                + "; pre " + PreCalls + " post " + PostCalls + " why " + _why
                + "; branded id " + id
                + "; in pockets " + (plr == null || id == null ? 0u : plr.GetAmountOfItem(id))
                + "; made " + Made + "; presses " + (near == null ? "none" : "nearest " + nd.ToString("0.0") + "m");
            if (near != null)
                for (int i = 0; i < near.ItemSlots.Count; i++)
                {
                    var sl = near.ItemSlots[i];
                    // Each filled slot is listed as its ID, x and quantity, with the applied
                    // packaging ID in brackets when the item is a product that has one.
                    if (sl.ItemInstance != null)
                        info += "; slot" + i + "=" + sl.ItemInstance.ID + "x" + sl.Quantity
                            + (sl.ItemInstance.TryCast<ProductItemInstance>() is ProductItemInstance pi && pi.AppliedPackaging != null ? "[" + pi.AppliedPackaging.ID + "]" : "");
                }
            return info;
        }

        public static string DevPress()
        {
            // Press once at the nearest press.
            var p = Player.Local;
            BrickPress near = null;
            float nd = float.MaxValue;
            foreach (var bp in UnityEngine.Object.FindObjectsByType<BrickPress>(FindObjectsSortMode.None))
            {
                float d = p == null ? 0f : UnityEngine.Vector3.Distance(bp.transform.position, p.transform.position);
                if (d < nd) { nd = d; near = bp; }
            }
            if (near == null) return "no press";
            // HasSufficientProduct also hands back the product instance that is then passed to
            // CompletePress.
            if (!near.HasSufficientProduct(out ProductItemInstance product)) return "not enough product";
            // Let the prefix act even if an NPC is using the press.
            _devForce = true;
            // The finally clears _devForce even if CompletePress throws, so later NPC presses are
            // not forced.
            try { near.CompletePress(product); } finally { _devForce = false; }
            return "pressed; " + DevInfo();
        }

        static bool _devForce;

        public static string DevSetup(string productId)
        {
            // Fill the nearest press's product slot with 20 of this product and put three
            // branded packs in the pockets.
            var p = Player.Local;
            BrickPress near = null;
            float nd = float.MaxValue;
            foreach (var bp in UnityEngine.Object.FindObjectsByType<BrickPress>(FindObjectsSortMode.None))
            {
                float d = p == null ? 0f : UnityEngine.Vector3.Distance(bp.transform.position, p.transform.position);
                if (d < nd) { nd = d; near = bp; }
            }
            if (near == null) return "no press";
            var prod = Registry.GetItem(productId).TryCast<ProductDefinition>();
            if (prod == null) return "no product " + productId;
            var inst = prod.GetDefaultInstance(20);
            // Stores a fresh 20-unit instance of the product in the first product slot.
            near.ProductSlots[0].SetStoredItem(inst, false);
            var brandedId = BrandedId();
            var pl = PlayerSingleton<PlayerInventory>.Instance;
            // Branded packs are added only once the brand's packaging exists; before that only the
            // press is filled.
            if (brandedId != null && pl != null)
                pl.AddItemToInventory(Registry.GetItem(brandedId).GetDefaultInstance(3));
            return "setup; " + DevInfo();
        }
    }
}
