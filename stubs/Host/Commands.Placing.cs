// The host's commands for items and placing: what the world holds where the mod placed things
// (and its placing ghost), an item definition as the game holds it, the plain boxes the last GUI
// pass filled (bars), and the game's typing flag, as a text box left focused would leave it.
using System;
using System.Globalization;
using System.Linq;
using Il2CppScheduleOne;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using StandIn;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host
{
    public static partial class Program
    {
        static string PlacingNumber(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);
        static string PlacingPoint(Vector3 point) => "(" + PlacingNumber(point.x) + ", " + PlacingNumber(point.y) + ", " + PlacingNumber(point.z) + ")";

        static partial void RegisterPlacing()
        {
            On("placed", a =>
            {
                foreach (GameObject placed in Object.FindObjectsOfType<GameObject>().Where(g => g.transform.parent == null && g.name.StartsWith(ZenroLix.Kit.Prefix + "Placed_")))
                    Console.WriteLine("Placed: " + placed.name + " at " + PlacingPoint(placed.transform.position) + " facing " + PlacingNumber(placed.transform.eulerAngles.y));
                GameObject ghost = GameObject.Find(ZenroLix.Kit.Prefix + "Ghost");
                if (ghost != null) Console.WriteLine("Ghost at " + PlacingPoint(ghost.transform.position) + " facing " + PlacingNumber(ghost.transform.eulerAngles.y) + " in " + ghost.GetComponentInChildren<MeshRenderer>()?.sharedMaterial?.name);
            });
            On("item", a => PrintItem(Registry.GetItem(a[0])));
            On("fills", a =>
            {
                foreach (GuiEntry entry in Engine.LastGui)
                    if (entry.Kind == "label" && string.IsNullOrEmpty(entry.Text) && entry.FillColor is Color colour)
                        Console.WriteLine("Fill at (" + PlacingNumber(entry.Rect.x) + ", " + PlacingNumber(entry.Rect.y) + ", " + PlacingNumber(entry.Rect.width) + ", " + PlacingNumber(entry.Rect.height) + ") alpha " + PlacingNumber(colour.a));
            });
            On("typing", a => GameInput.IsTyping = a.Length == 0 || a[0] != "off");
        }

        static void PrintItem(ItemDefinition definition)
        {
            if (definition == null) { Console.WriteLine("No such item"); return; }
            var storable = definition as StorableItemDefinition;
            Console.WriteLine("Item " + definition.ID + ": " + definition.Name + (storable == null ? "" : ", $" + PlacingNumber(storable.BasePurchasePrice)) + ", icon " + (definition.Icon == null ? "none" : definition.Icon.name));
            if (storable != null) Console.WriteLine("  shop categories: " + string.Join(", ", storable.ShopCategories.ToArray().Select(c => c.Category)) + "; stored model: " + (storable.StoredItem == null ? "none" : storable.StoredItem.name));
            if (definition is ProductDefinition product) Console.WriteLine("  packs: " + string.Join(", ", product.ValidPackaging.Select(pack => pack.ID)));
            if (definition is PackagingDefinition packaging)
                foreach (Component model in new Component[] { packaging.Equippable, packaging.Equippable_Filled, packaging.StoredItem, packaging.StoredItem_Filled, packaging.FunctionalPackaging }.Where(m => m != null))
                    Console.WriteLine("  " + model.name + ": " + string.Join(", ", model.GetComponentsInChildren<MeshRenderer>(true)
                        .Select(renderer => renderer.name + " (" + renderer.GetComponent<MeshFilter>()?.sharedMesh?.name + ", " + renderer.sharedMaterial?.name + ")")));
        }
    }
}
