// Stand-in for S1API, the modding library over the game: lifecycle events, cash, the product
// packaging-look registry, item and equippable builders that register into the game's registry,
// the icon factory, shop listing and mod NPCs. Each call does its work on the game stand-in.
using System;
using System.Collections.Generic;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;
using S1Item = Il2CppScheduleOne.ItemFramework;

namespace S1API.Lifecycle
{
    public static class GameLifecycle
    {
        public static event Action OnLoadComplete;
        public static event Action OnSaveStart;
        public static event Action OnPreSceneChange;

        internal static void RaiseLoadComplete() => OnLoadComplete?.Invoke();
        internal static void RaiseSaveStart() => OnSaveStart?.Invoke();
        internal static void RaisePreSceneChange() => OnPreSceneChange?.Invoke();
    }
}

namespace S1API.Money
{
    public static class Money
    {
        public static float GetCashBalance() => Il2CppScheduleOne.Money.MoneyManager.Instance.cashBalance;

        public static void ChangeCashBalance(float amount, bool visualizeChange = true, bool playCashSound = false)
            => Il2CppScheduleOne.Money.MoneyManager.Instance.ChangeCashBalance(amount, visualizeChange, playCashSound);
    }
}

namespace S1API.Products
{
    /// <summary>How a product looks inside a pack; the registry only keeps and hands it on.</summary>
    public sealed class ProductPackagingContentProfile
    {
        public string Name { get; set; }
    }

    public static class ProductPackagingContentProfileRegistry
    {
        sealed record Key(string ProductId, string PackagingId);
        sealed record Registration(Key Key, string OwnerId, ProductPackagingContentProfile Profile);

        static readonly Dictionary<Key, Registration> Registrations = new Dictionary<Key, Registration>();
        static readonly Dictionary<Key, Registration> KindRegistrations = new Dictionary<Key, Registration>();

        public static void Register(string ownerId, string productId, string packagingId, ProductPackagingContentProfile profile)
            => Add(Registrations, ownerId, productId, packagingId, profile);

        public static void RegisterForProductKind(string ownerId, string productKindOrId, string packagingId, ProductPackagingContentProfile profile)
            => Add(KindRegistrations, ownerId, productKindOrId, packagingId, profile);

        /// <summary>Every registration, per product then per product kind, for the host to print.</summary>
        internal static IEnumerable<(bool Kind, string Product, string Packaging, string Look)> All()
        {
            foreach (var r in Registrations.Values) yield return (false, r.Key.ProductId, r.Key.PackagingId, r.Profile.Name);
            foreach (var r in KindRegistrations.Values) yield return (true, r.Key.ProductId, r.Key.PackagingId, r.Profile.Name);
        }

        static void Add(Dictionary<Key, Registration> d, string owner, string product, string pack, ProductPackagingContentProfile profile)
        {
            if (string.IsNullOrEmpty(product) || string.IsNullOrEmpty(pack) || profile == null) throw new ArgumentException("product, packaging and profile are required");
            var key = new Key(product.ToLowerInvariant(), pack.ToLowerInvariant());
            d[key] = new Registration(key, owner, profile);
        }
    }
}

namespace S1API.Items
{
    public enum ItemCategory { Product, Packaging, Growing, Tools, Furniture, Lighting, Cash, Consumable, Equipment, Ingredient, Decoration, Clothing }

    public class ItemDefinition
    {
        internal ItemDefinition(S1Item.ItemDefinition def) { S1ItemDefinition = def; }
        internal S1Item.ItemDefinition S1ItemDefinition { get; }
        public string ID => S1ItemDefinition.ID;
        public string Name => S1ItemDefinition.Name;
    }

    public class Equippable
    {
        internal Equippable(Il2CppScheduleOne.Equipping.Equippable e) { S1Equippable = e; }
        internal Il2CppScheduleOne.Equipping.Equippable S1Equippable { get; }
    }

    public class EquippableBuilder
    {
        GameObject _prefab;

        /// <summary>An inert prefab holding the game's equippable component.</summary>
        public EquippableBuilder CreateBasicEquippable(string name)
        {
            _prefab = new GameObject(name);
            _prefab.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_prefab);
            _prefab.AddComponent<Il2CppScheduleOne.Equipping.Equippable>();
            return this;
        }

        public bool ShowInteraction { get; private set; }
        public bool InteractionEnabled { get; private set; }

        public EquippableBuilder WithInteraction(bool show = true, bool enabled = true)
        {
            ShowInteraction = show; InteractionEnabled = enabled;
            return this;
        }

        public Equippable Build() => new Equippable(_prefab.GetComponent<Il2CppScheduleOne.Equipping.Equippable>());
    }
}

namespace S1API.Items.Storable
{
    using S1API.Items;

    public static class ItemCreator
    {
        public static StorableItemDefinitionBuilder CreateBuilder() => new StorableItemDefinitionBuilder();
        public static EquippableBuilder CreateEquippableBuilder() => new EquippableBuilder();
    }

    public class StorableItemDefinition : ItemDefinition
    {
        internal StorableItemDefinition(S1Item.StorableItemDefinition def) : base(def) { }
    }

    public class StorableItemDefinitionBuilder
    {
        readonly S1Item.StorableItemDefinition _def = ScriptableObject.CreateInstance<S1Item.StorableItemDefinition>();

        public StorableItemDefinitionBuilder WithBasicInfo(string id, string name, string description, ItemCategory category)
        {
            _def.ID = id; _def.name = id; _def.Name = name; _def.Description = description;
            _def.Category = (S1Item.EItemCategory)(int)category;
            return this;
        }

        public StorableItemDefinitionBuilder WithPricing(float basePurchasePrice, float resellMultiplier = 0.5f)
        {
            _def.BasePurchasePrice = basePurchasePrice; _def.ResellMultiplier = resellMultiplier;
            return this;
        }

        public StorableItemDefinitionBuilder WithStackLimit(int limit) { _def.StackLimit = limit; return this; }
        public StorableItemDefinitionBuilder WithIcon(Sprite icon) { _def.Icon = icon; return this; }
        public StorableItemDefinitionBuilder WithEquippable(Equippable equippable) { _def.Equippable = equippable?.S1Equippable; return this; }

        /// <summary>Registers the definition in the game's registry before handing it back.</summary>
        public ItemDefinition Build()
        {
            Singleton<Registry>.Instance.AddToRegistry(_def);
            S1API.Internal.Items.RuntimeItemDefinitionRegistry.Retain(_def.ID, _def);
            return new StorableItemDefinition(_def);
        }
    }
}

namespace S1API.Internal.Items
{
    /// <summary>Keeps runtime definitions alive across scene changes.</summary>
    internal static class RuntimeItemDefinitionRegistry
    {
        static readonly Dictionary<string, S1Item.ItemDefinition> Kept = new Dictionary<string, S1Item.ItemDefinition>(StringComparer.OrdinalIgnoreCase);

        internal static void Retain(string id, S1Item.ItemDefinition def)
        {
            Kept[id] = def;
            UnityEngine.Object.DontDestroyOnLoad(def);
        }
    }
}

namespace S1API.Rendering
{
    public static class IconFactory
    {
        /// <summary>A square sprite of the model. The renderer is a stand-in: the picture is blank.</summary>
        public static Sprite GenerateIconSprite(Transform model, int size, bool a, bool b, float c)
        {
            // The three trailing arguments are ignored and the model is never drawn, so every
            // model of one size gets the same empty picture.
            if (model == null || size <= 0) return null;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = model.name + "_Icon" };
            Sprite s = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
            s.name = tex.name;
            return s;
        }
    }
}

namespace S1API.Shops
{
    using Il2CppScheduleOne.UI.Shop;

    public static class ShopManager
    {
        public static Shop GetShopByName(string shopName)
        {
            foreach (ShopInterface s in UnityEngine.Object.FindObjectsOfType<ShopInterface>())
                if (string.Equals(s.ShopName, shopName, StringComparison.OrdinalIgnoreCase)) return new Shop(s);
            return null;
        }

        /// <summary>Every listing of the item takes the definition's current icon.</summary>
        public static bool RefreshItemIcon(string itemId)
        {
            bool any = false;
            foreach (ShopInterface s in UnityEngine.Object.FindObjectsOfType<ShopInterface>())
                foreach (ShopListing l in s.Listings)
                    if (string.Equals(l.Item.ID, itemId, StringComparison.OrdinalIgnoreCase)) { l.Icon = l.Item.Icon; any = true; }
            return any;
        }
    }

    public class Shop
    {
        readonly ShopInterface _shop;
        internal Shop(ShopInterface shop) { _shop = shop; }
        public string Name => _shop.ShopName;

        public bool HasItem(string itemId)
        {
            foreach (ShopListing l in _shop.Listings)
                if (string.Equals(l.Item.ID, itemId, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>Lists the item at its base purchase price.</summary>
        public bool AddItem(S1API.Items.ItemDefinition item)
        {
            if (item == null || HasItem(item.ID)) return false;
            _shop.Listings.Add(new ShopListing { Item = (S1Item.StorableItemDefinition)item.S1ItemDefinition, Icon = item.S1ItemDefinition.Icon });
            return true;
        }
    }
}

namespace S1API.Entities
{
    /// <summary>A mod's own NPC: a game NPC on an object of its own, listed in All.</summary>
    public abstract class NPC
    {
        public static readonly List<NPC> All = new List<NPC>();

        protected NPC(string id, string firstName, string lastName)
        {
            gameObject = new GameObject(id);
            var npc = gameObject.AddComponent<Il2CppScheduleOne.NPCs.NPC>();
            npc.ID = id; npc.FirstName = firstName; npc.LastName = lastName;
            All.Add(this);
        }

        public GameObject gameObject { get; }
    }
}

// Namespaces the mod imports without using a type from them.
namespace S1API.Packaging { public static class PackagingDefinitions { } }
namespace S1API.Input { public static class Controls { } }
namespace S1API.Internal.Utils { public static class ReflectionUtils { } }
