/*
 * Prefixes Dealer.SplitItemSlot. When the slot holds product in a branded brick or jar, it removes
 * one pack and gives the dealer the contents in the next smaller pack, then returns false so the
 * game's split is skipped. Smaller gives the step-down plain id, and Def is a registry fallback
 * for the child pack. Any other case, or an exception, returns true and leaves the split to the
 * game.
 */
using System;
using System.Linq;
using HarmonyLib;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using UnityEngine;

// When a dealer splits a branded pack, the pieces stay branded: a branded brick becomes branded jars,
// a branded jar becomes branded baggies. Everything else is left to the game's own split.
namespace BrandItMod
{
    public static class DealerSplit
    {
        /// <summary>
        /// Counts the splits handled here.
        /// </summary>
        public static int Splits;

        public static void Patch(Harmony h)
        {
            try
            {
                h.Patch(AccessTools.Method(typeof(Dealer), "SplitItemSlot"), prefix: new HarmonyMethod(typeof(DealerSplit), "SplitPrefix"));
            }
            catch (Exception e) { ZenroLix.Kit.Log?.Warning("Brand It: couldn't hook Dealer.SplitItemSlot (" + e.Message + ")."); }
        }

        // the pack one step down in the *same* colour; null where the game's split takes over
        public static string Smaller(string plainId)
        {
            // Matches case-insensitively, and null becomes "" and so yields null.
            switch ((plainId ?? "").ToLowerInvariant())
            {
                case "brick": return "jar";
                case "jar": return "baggie";
            }
            return null;
        }

        // a packaging definition straight from the item registry
        public static PackagingDefinition Def(string id)
        {
            // Null when the id is unknown, is not a packaging definition, or the lookup throws.
            try { return Registry.GetItem(id)?.TryCast<PackagingDefinition>(); }
            catch { return null; }
        }

        public static bool SplitPrefix(Dealer __instance, ItemSlot slot)
        {
            try
            {
                // Non-product items and unbranded packs go to the game's split.
                if (!(slot?.ItemInstance?.TryCast<ProductItemInstance>() is ProductItemInstance pi) || !Packs.IsBranded(pi.PackagingID)) return true;
                Packs.Made made = Packs.OfBranded(pi.PackagingID);
                string childId = Smaller(made?.Plain?.ID);
                if (made == null || childId == null) return true;
                // The smaller pack's branded twin is preferred, and the registry definition under
                // the plain id is the fallback.
                PackagingDefinition child = Packs.OfPlain(childId)?.Def ?? Def(childId);
                if (child == null || child.Quantity <= 0) return true;
                // how many of the smaller packs one parent pack holds
                int producing = made.Def.Quantity > 0 ? made.Def.Quantity : made.Plain.Quantity;
                // Integer division raised to at least 1: a parent holding 20 with a child of 5
                // gives 4, and 3 into a child of 5 gives 1.
                int per = Math.Max(1, producing / child.Quantity);

                // A copy of the product with quantity per takes the place of the parent's
                // contents.
                ProductItemInstance bits = pi.GetCopy(per)?.TryCast<ProductItemInstance>();
                if (bits == null) return true;
                bits.SetPackaging(child);
                // The parent is taken from the slot before the pieces go into the dealer's
                // inventory.
                slot.ChangeQuantity(-1, false);
                __instance.AddItemToInventory(bits);
                Splits++;
                return false; // handled; skip the game's own split
            }
            catch (Exception e) { ZenroLix.Kit.Log?.Warning("Brand It: dealer split failed (" + e.Message + ")."); }
            return true;
        }
    }
}
