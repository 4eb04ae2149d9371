// Stand-in for the game's item framework: the item registry, item definitions (storable, buildable,
// packaging, product), item instances and item slots with stacking, the product list, and the
// prefab components a definition points at (Equippable, StoredItem, FunctionalPackaging).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Packaging;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI.Shop;
using UnityEngine;

namespace Il2CppScheduleOne.Core.Items.Framework
{
    /// <summary>What every item definition has: id, names, icon and how many go in one stack.</summary>
    public class BaseItemDefinition : ScriptableObject
    {
        public string ID { get; set; } = "";
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public int StackLimit { get; set; } = 10;
        public Sprite Icon { get; set; }
    }
}

namespace Il2CppScheduleOne.ItemFramework
{
    public enum EItemCategory { Product, Packaging, Growing, Tools, Furniture, Lighting, Cash, Consumable, Equipment, Ingredient, Decoration, Clothing }

    public class ItemDefinition : BaseItemDefinition
    {
        public EItemCategory Category { get; set; }
        /// <summary>The prefab shown in the player's hand while the item is equipped.</summary>
        public Equippable Equippable { get; set; }

        /// <summary>A new instance of this item with the given quantity.</summary>
        public virtual ItemInstance GetDefaultInstance(int quantity = 1) => new ItemInstance(this, quantity);
    }

    public class StorableItemDefinition : ItemDefinition
    {
        /// <summary>The model shown on storage racks and shelves.</summary>
        public StoredItem StoredItem { get; set; }
        public float BasePurchasePrice { get; set; } = 10f;
        public float ResellMultiplier { get; set; } = 0.5f;
        public Il2CppSystem.Collections.Generic.List<ShopListing.CategoryInstance> ShopCategories { get; set; } = new Il2CppSystem.Collections.Generic.List<ShopListing.CategoryInstance>();
        public bool RequiresLevelToPurchase { get; set; }
    }

    public class BuildableItemDefinition : StorableItemDefinition
    {
        public enum EBuildSoundType { Build, Cardboard, Wood, Metal }
        public EBuildSoundType BuildSoundType { get; set; } = EBuildSoundType.Wood;
    }

    /// <summary>A stack of an item: which one, and how many.</summary>
    public class ItemInstance : Il2CppSystem.Object
    {
        public ItemInstance(ItemDefinition definition, int quantity)
        {
            Definition = definition;
            ID = definition?.ID ?? "";
            Quantity = quantity;
        }

        public string ID { get; }
        public ItemDefinition Definition { get; }
        public string Name => Definition != null ? Definition.Name : ID;
        public int StackLimit => Definition != null ? Math.Max(1, Definition.StackLimit) : 1;
        public int Quantity { get; set; }

        /// <summary>An independent copy; a negative quantity keeps this one's.</summary>
        public virtual ItemInstance GetCopy(int overrideQuantity = -1) => new ItemInstance(Definition, overrideQuantity < 0 ? Quantity : overrideQuantity);

        public virtual bool CanStackWith(ItemInstance other) => other != null && string.Equals(ID, other.ID, StringComparison.OrdinalIgnoreCase);

        public override string ToString() => Name + " x" + Quantity;
    }

    /// <summary>One slot of an inventory or a station; it holds one stack at most.</summary>
    public class ItemSlot : Il2CppSystem.Object
    {
        public ItemInstance ItemInstance { get; private set; }
        public int Quantity => ItemInstance?.Quantity ?? 0;
        public bool IsEmpty => ItemInstance == null;

        /// <summary>Raised whenever the slot's content or quantity changes.</summary>
        public Action onItemDataChanged;

        public void SetStoredItem(ItemInstance instance, bool _internal = false)
        {
            ItemInstance = instance != null && instance.Quantity > 0 ? instance : null;
            onItemDataChanged?.Invoke();
        }

        public void ClearStoredInstance(bool _internal = false) => SetStoredItem(null, _internal);

        /// <summary>Adds (or with a negative change removes) items; the slot empties at zero.</summary>
        public void ChangeQuantity(int change, bool _internal = false)
        {
            if (ItemInstance == null || change == 0) return;
            int q = ItemInstance.Quantity + change;
            if (q <= 0) { ClearStoredInstance(_internal); return; }
            ItemInstance.Quantity = q;
            onItemDataChanged?.Invoke();
        }

        /// <summary>How many of this item the slot can still take.</summary>
        public int GetCapacityForItem(ItemInstance item)
        {
            if (item == null) return 0;
            if (ItemInstance == null) return item.StackLimit;
            return ItemInstance.CanStackWith(item) ? Math.Max(0, ItemInstance.StackLimit - ItemInstance.Quantity) : 0;
        }

        /// <summary>Puts a copy of the item in an empty slot, or stacks it onto a matching one.</summary>
        public void AddItem(ItemInstance item, bool _internal = false)
        {
            if (item == null || item.Quantity <= 0) return;
            if (ItemInstance == null) SetStoredItem(item.GetCopy(item.Quantity), _internal);
            else if (ItemInstance.CanStackWith(item)) ChangeQuantity(item.Quantity, _internal);
        }

        public override string ToString() => ItemInstance == null ? "empty" : ItemInstance.ToString();
    }

    /// <summary>What every inventory does with its slots: room, insertion, counts and removal.</summary>
    internal static class Slots
    {
        public static int Capacity(IEnumerable<ItemSlot> slots, ItemInstance item)
        {
            int room = 0;
            foreach (ItemSlot s in slots) room += s.GetCapacityForItem(item);
            return room;
        }

        /// <summary>Stacks onto matching stacks first, then fills empty slots; returns how many went in.</summary>
        public static int Insert(IEnumerable<ItemSlot> slots, ItemInstance item)
        {
            if (item == null) return 0;
            int left = item.Quantity;
            foreach (bool empty in new[] { false, true })
                foreach (ItemSlot s in slots)
                {
                    if (left <= 0) break;
                    if (s.IsEmpty != empty) continue;
                    int n = Math.Min(left, s.GetCapacityForItem(item));
                    if (n <= 0) continue;
                    s.AddItem(item.GetCopy(n));
                    left -= n;
                }
            return item.Quantity - left;
        }

        public static uint Count(IEnumerable<ItemSlot> slots, string id)
        {
            uint n = 0;
            foreach (ItemSlot s in slots)
                if (s.ItemInstance != null && string.Equals(s.ItemInstance.ID, id, StringComparison.OrdinalIgnoreCase)) n += (uint)s.Quantity;
            return n;
        }

        /// <summary>Removes up to amount of the item across stacks, last stacks first; returns how many.</summary>
        public static uint Remove(IList<ItemSlot> slots, string id, uint amount)
        {
            uint left = amount;
            for (int i = slots.Count - 1; i >= 0 && left > 0; i--)
            {
                ItemSlot s = slots[i];
                if (s.ItemInstance == null || !string.Equals(s.ItemInstance.ID, id, StringComparison.OrdinalIgnoreCase)) continue;
                int n = (int)Math.Min(left, (uint)s.Quantity);
                s.ChangeQuantity(-n);
                left -= (uint)n;
            }
            return amount - left;
        }
    }
}

namespace Il2CppScheduleOne
{
    /// <summary>The game's one store of item definitions, keyed by id (any case).</summary>
    public class Registry : Singleton<Registry>
    {
        readonly Dictionary<string, ItemDefinition> _items = new Dictionary<string, ItemDefinition>(StringComparer.OrdinalIgnoreCase);

        public static ItemDefinition GetItem(string ID)
        {
            Registry r = Instance;
            return r != null && ID != null && r._items.TryGetValue(ID, out ItemDefinition d) && d != null ? d : null;
        }

        /// <summary>The definition as a T; null when absent or not a T.</summary>
        public static T GetItem<T>(string ID) where T : ItemDefinition => GetItem(ID)?.TryCast<T>();

        public static bool ItemExists(string ID) => GetItem(ID) != null;

        public Il2CppSystem.Collections.Generic.List<ItemDefinition> GetAllItems() => new Il2CppSystem.Collections.Generic.List<ItemDefinition>(_items.Values);

        /// <summary>Registers the definition under its id; a later one with the same id replaces it.</summary>
        public void AddToRegistry(ItemDefinition item)
        {
            if (item == null || string.IsNullOrEmpty(item.ID)) return;
            _items[item.ID] = item;
        }
    }
}

namespace Il2CppScheduleOne.Product
{
    public class ProductDefinition : StorableItemDefinition
    {
        /// <summary>What one unit sells for on the street.</summary>
        public float MarketValue { get; set; } = 30f;
        /// <summary>The packaging this product may be packed into.</summary>
        public Il2CppReferenceArray<PackagingDefinition> ValidPackaging { get; set; } = new Il2CppReferenceArray<PackagingDefinition>(0);

        public override ItemInstance GetDefaultInstance(int quantity = 1) => new ProductItemInstance(this, quantity);
    }

    /// <summary>Product, loose or packed: Quantity counts packs, Amount counts units.</summary>
    public class ProductItemInstance : ItemInstance
    {
        public ProductItemInstance(ItemDefinition definition, int quantity, PackagingDefinition packaging = null) : base(definition, quantity)
        {
            AppliedPackaging = packaging;
        }

        public PackagingDefinition AppliedPackaging { get; private set; }
        public string PackagingID => AppliedPackaging != null ? AppliedPackaging.ID : string.Empty;
        /// <summary>Units of product: the packs times what one pack holds (1 when loose).</summary>
        public int Amount => Quantity * (AppliedPackaging != null ? Math.Max(1, AppliedPackaging.Quantity) : 1);

        public void SetPackaging(PackagingDefinition def) { AppliedPackaging = def; }

        public override ItemInstance GetCopy(int overrideQuantity = -1) => new ProductItemInstance(Definition, overrideQuantity < 0 ? Quantity : overrideQuantity, AppliedPackaging);

        public override bool CanStackWith(ItemInstance other) =>
            base.CanStackWith(other) && other is ProductItemInstance p && string.Equals(PackagingID, p.PackagingID, StringComparison.OrdinalIgnoreCase);

        public override string ToString() => base.ToString() + (AppliedPackaging != null ? " in " + AppliedPackaging.ID : " (loose)");
    }

    public class ProductManager : NetworkSingleton<ProductManager>
    {
        public Il2CppSystem.Collections.Generic.List<ProductDefinition> AllProducts { get; } = new Il2CppSystem.Collections.Generic.List<ProductDefinition>();
    }
}

namespace Il2CppScheduleOne.Product.Packaging
{
    public class PackagingDefinition : StorableItemDefinition
    {
        /// <summary>Units of product one pack holds.</summary>
        public int Quantity { get; set; } = 1;
        public Equippable Equippable_Filled { get; set; }
        public StoredItem StoredItem_Filled { get; set; }
        /// <summary>The pack as it sits on a packaging station.</summary>
        public FunctionalPackaging FunctionalPackaging { get; set; }
    }
}

namespace Il2CppScheduleOne.Packaging
{
    /// <summary>The pack on a packaging station; Definition is what packing into it hands back.</summary>
    public class FunctionalPackaging : MonoBehaviour
    {
        public PackagingDefinition Definition { get; set; }
    }
}

namespace Il2CppScheduleOne.Equipping
{
    public class Equippable : MonoBehaviour { }
    public class Equippable_RangedWeapon : Equippable { }
    public class Equippable_MeleeWeapon : Equippable { }
}

namespace Il2CppScheduleOne.Storage
{
    /// <summary>An item's model on storage; the tile pairs are the footprint it takes on a shelf.</summary>
    public class StoredItem : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<CoordinateStorageFootprintTilePair> _coordinateFootprintTilePairs = new Il2CppSystem.Collections.Generic.List<CoordinateStorageFootprintTilePair>();

        internal override void Cloned()
        {
            _coordinateFootprintTilePairs = new Il2CppSystem.Collections.Generic.List<CoordinateStorageFootprintTilePair>(_coordinateFootprintTilePairs);
        }
    }

    public class CoordinateStorageFootprintTilePair : Il2CppSystem.Object
    {
        public int x, y;
    }
}
