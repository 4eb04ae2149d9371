/*
 * Turns the catalog's item specs into game items once the game registry is ready, then lists them
 * at shops and swaps in rendered icons. TryRegister is polled until the registry holds a known
 * built-in item. It then builds templates and creates an equippable and a storable definition per
 * spec. Last, it gives them the large storage rack's shop categories and a working stored model.
 * TryAddToShops needs _registered and is polled until its target shops are found or it gives up,
 * and ResetForNewScene rearms it. RenderIcons is a coroutine that replaces each flat placeholder
 * icon with a render of the item's model.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Storage;
using MelonLoader;
using S1API.Items;
using S1API.Items.Storable;
using S1API.Rendering;
using S1API.Shops;
using UnityEngine;

namespace ZenroLix
{
    public static class Registration
    {
        /// <summary>
        /// Keyed by spec Id, ignoring case. It holds only definitions that built successfully, and
        /// the shop-settings step and TryAddToShops walk it.
        /// </summary>
        public static readonly Dictionary<string, ItemDefinition> Definitions =
            new Dictionary<string, ItemDefinition>(StringComparer.OrdinalIgnoreCase);

        public static bool _registered;
        public static bool _shopsDone;
        public static bool _iconsRendered;
        /// <summary>
        /// Counts shop passes since the last ResetForNewScene; the give-up rules at the end of
        /// TryAddToShops read it.
        /// </summary>
        public static int _shopAttempts;
        /// <summary>
        /// Unscaled-time deadlines that throttle TryRegister to one try a second and TryAddToShops
        /// to one every two seconds. Because they use unscaled time, a zero time scale doesn't
        /// stall them.
        /// </summary>
        public static float _nextAttempt;
        public static float _nextShopAttempt;

        public static bool Registered => _registered;

        public static bool TryRegister()
        {
            if (_registered) return true;
            if (Time.unscaledTime < _nextAttempt) return false;
            // The deadline moves before the readiness check, so a registry that isn't ready is
            // probed at most once a second rather than on every call.
            _nextAttempt = Time.unscaledTime + 1f;

            try
            {
                // The presence of a built-in item is taken as the sign that the registry is
                // loaded; an exception while asking counts as not ready and is tried again later.
                if (!Singleton<Registry>.InstanceExists || !Registry.ItemExists("grandfatherclock"))
                    return false;
            }
            catch { return false; }

            // Reached only after the registry check passes, and at most once, because _registered
            // is set at the end of this pass.
            Catalog.BuildTemplates();

            int created = 0;
            foreach (ItemSpec spec in Catalog.Items)
            {
                try
                {
                    // Each item gets its own equippable, named from Kit.Prefix and the spec Id,
                    // with interaction shown and enabled.
                    Equippable equipment = ItemCreator.CreateEquippableBuilder()
                        .CreateBasicEquippable(Kit.Prefix + "Equippable_" + spec.Id)
                        .WithInteraction(show: true, enabled: true).Build();

                    // The price is scaled by Kit.PriceMultiplier clamped at zero: a spec price of
                    // 100 gives 150 with multiplier 1.5, and 0 with multiplier -2. The icon is a
                    // flat-colour placeholder until RenderIcon replaces it.
                    StorableItemDefinition item = ((StorableItemDefinitionBuilder)ItemCreator.CreateBuilder()
                        .WithBasicInfo(spec.Id, spec.Name, spec.Description, ItemCategory.Furniture))
                        .WithPricing(spec.Price * Mathf.Max(0f, Kit.PriceMultiplier()), 0.5f)
                        .WithStackLimit(spec.StackLimit)
                        .WithIcon(Models.FallbackIcon(spec.IconColor))
                        .WithEquippable(equipment)
                        .Build() as StorableItemDefinition;

                    // A result that isn't a StorableItemDefinition is skipped without counting. A
                    // spec that throws is logged and the loop goes on, so one bad spec doesn't
                    // stop the rest.
                    if (item != null) { Definitions[spec.Id] = item; created++; }
                }
                catch (Exception e) { Kit.Log?.Error($"Couldn't create '{spec.Name}': {e.Message}"); }
            }

            FixShopSettings();
            // Set even when no item was created, so registration is never repeated; TryAddToShops
            // then returns early because Definitions is empty.
            _registered = true;
            Kit.Log?.Msg($"Registered {created} item(s).");
            return true;
        }

        // Our items take the storage rack's shop categories, need no level, and get a working
        // stored model when theirs is missing.
        public static void FixShopSettings()
        {
            // Stays null when the rack is missing or has no categories, and then items keep their
            // own categories.
            Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.UI.Shop.ShopListing.CategoryInstance> rackCategories = null;
            try
            {
                Il2CppScheduleOne.ItemFramework.StorableItemDefinition rack = Registry.GetItem<Il2CppScheduleOne.ItemFramework.StorableItemDefinition>("largestoragerack");
                if (rack != null && rack.ShopCategories != null && rack.ShopCategories.Count > 0)
                    rackCategories = rack.ShopCategories;
            }
            catch { }

            foreach (string id in Definitions.Keys)
            {
                try
                {
                    // The game-side definition is fetched from the registry, because its fields
                    // are the ones set below; ids it returns null for are skipped.
                    Il2CppScheduleOne.ItemFramework.StorableItemDefinition item = Registry.GetItem<Il2CppScheduleOne.ItemFramework.StorableItemDefinition>(id);
                    if (item == null) continue;

                    item.RequiresLevelToPurchase = false;
                    if (rackCategories != null) item.ShopCategories = rackCategories;
                    // A missing stored model, or one with no footprint tile pairs, gets the
                    // borrowed model from StoredFallback.
                    if (BadStored(item.StoredItem))
                    {
                        StoredItem stored = StoredFallback();
                        if (stored != null) item.StoredItem = stored;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Any exception while reading the pairs also counts as bad, so callers fall back rather
        /// than keep a model they can't inspect.
        /// </summary>
        public static bool BadStored(StoredItem s)
        {
            if (s == null) return true;
            try { Il2CppSystem.Collections.Generic.List<CoordinateStorageFootprintTilePair> pairs = s._coordinateFootprintTilePairs;
                  return pairs == null || pairs.Count == 0; }
            catch { return true; }
        }

        /// <summary>
        /// Cached after the first success. A failed search isn't cached, so each call searches
        /// again until some candidate has a usable model.
        /// </summary>
        public static StoredItem _storedFallback;

        // The stored model of a small built-in item, lent to ours when theirs is missing.
        public static StoredItem StoredFallback()
        {
            if (_storedFallback != null) return _storedFallback;
            // Candidates are tried in this order, and the first whose model passes BadStored wins.
            foreach (string id in new[] { "paracetamol", "flumedicine", "cuke", "energydrink", "baggie" })
            {
                try
                {
                    Il2CppScheduleOne.ItemFramework.StorableItemDefinition item = Registry.GetItem<Il2CppScheduleOne.ItemFramework.StorableItemDefinition>(id);
                    if (item != null && !BadStored(item.StoredItem)) { _storedFallback = item.StoredItem; break; }
                }
                catch { }
            }
            if (_storedFallback == null)
                Kit.Log?.Warning("No stored model found for storage racks; our items may not show on racks.");
            return _storedFallback;
        }

        /// <summary>
        /// Rearms shop listing for a new scene. Registration, the icon flag and the shop throttle
        /// deadline are kept.
        /// </summary>
        public static void ResetForNewScene()
        {
            _shopsDone = false;
            _shopAttempts = 0;
        }

        public static void TryAddToShops(bool onlyWithPrivonor = false)
        {
            // Does nothing before registration, after a finished pass, or when there are no
            // definitions.
            if (_shopsDone || !_registered || Definitions.Count == 0) return;
            if (Time.unscaledTime < _nextShopAttempt) return;
            _nextShopAttempt = Time.unscaledTime + 2f;
            _shopAttempts++;

            // every shop any sold item is listed at
            HashSet<string> stores = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A spec without its own Stores uses Kit.Stores; with onlyWithPrivonor set, only specs
            // marked SoldWithPrivonor count.
            foreach (ItemSpec spec in Catalog.Items)
                if (!spec.NotSold && (!onlyWithPrivonor || spec.SoldWithPrivonor))
                    foreach (string store in spec.Stores ?? Kit.Stores) stores.Add(store);
            // No target shops means there is nothing to list, so the job is marked done.
            if (stores.Count == 0) { _shopsDone = true; return; }

            int found = 0;
            foreach (string name in stores)
            {
                Shop shop = null;
                try { shop = ShopManager.GetShopByName(name); } catch { }
                if (shop == null) continue;
                // Counts shops found, not items added, so a shop whose AddItem throws still counts
                // as found.
                found++;

                foreach (ItemSpec spec in Catalog.Items)
                {
                    if (spec.NotSold) continue;
                    if (onlyWithPrivonor && !spec.SoldWithPrivonor) continue;
                    // The same store filter as above, applied per shop, so an item goes only to
                    // the shops its spec names.
                    if (Array.IndexOf(spec.Stores ?? Kit.Stores, name) < 0) continue;
                    if (!Definitions.TryGetValue(spec.Id, out ItemDefinition def)) continue;
                    // HasItem stops a repeated pass from listing an item twice.
                    try { if (!shop.HasItem(spec.Id)) shop.AddItem(def); }
                    catch (Exception e) { Kit.Log?.Warning($"Couldn't add {spec.Name} to {name}: {e.Message}"); }
                }
            }

            // The job is done when every shop was found, or after more than ten passes if at least
            // one was found. For example, 3 of 4 shops found on pass 11 ends the job, and the
            // fourth shop never gets the items. If no shop is found, passes go on until the 31st.
            if (found == stores.Count || (found > 0 && _shopAttempts > 10))
            {
                _shopsDone = true;
                Kit.Log?.Msg("For sale at " + string.Join(" and ", stores) + ".");
            }
            else if (_shopAttempts > 30)
            {
                _shopsDone = true;
                Kit.Log?.Warning("Couldn't find the shops, so nothing is for sale this session.");
            }
        }

        // Renders one icon per frame, then retries the ones that failed a couple of times.
        public static IEnumerator RenderIcons()
        {
            // Returns at once only after a pass that rendered at least one icon; a pass with none
            // lets a later call try every icon again.
            if (_iconsRendered) yield break;
            // Rendering starts only after six unscaled seconds, waited out one frame at a time.
            float until = Time.unscaledTime + 6f;
            while (Time.unscaledTime < until) yield return null;

            int rendered = 0;
            List<ItemSpec> deferred = new List<ItemSpec>();
            foreach (ItemSpec spec in Catalog.Items)
            {
                if (RenderIcon(spec)) rendered++;
                else deferred.Add(spec);
                // Yields after every icon, so the renders are spread across frames.
                yield return null;
            }
            // a couple more tries for the stragglers
            for (int attempt = 0; attempt < 2 && deferred.Count > 0; attempt++)
            {
                // Each retry round waits four seconds. With at most two rounds, a deferred icon
                // gets three tries in all.
                until = Time.unscaledTime + 4f;
                while (Time.unscaledTime < until) yield return null;
                // Walks backwards so that RemoveAt doesn't shift entries not yet visited.
                for (int i = deferred.Count - 1; i >= 0; i--)
                {
                    if (RenderIcon(deferred[i])) { rendered++; deferred.RemoveAt(i); }
                    yield return null;
                }
            }
            _iconsRendered = rendered > 0;
        }

        /// <summary>
        /// Returns false only when the icon factory gives no sprite, meaning try again. True covers
        /// success, nothing to draw, and errors, and RenderIcons retries none of these.
        /// </summary>
        public static bool RenderIcon(ItemSpec spec)
        {
            GameObject prefab = null;
            try
            {
                // IconModel supplies its own object; otherwise the template is cloned. Either way,
                // the object made here is destroyed in finally.
                prefab = spec.IconModel != null ? spec.IconModel()
                       : spec.Template != null ? UnityEngine.Object.Instantiate(spec.Template) : null;
                if (prefab == null) return true; // nothing to draw, keep the default icon

                prefab.transform.SetParent(null, false);
                prefab.transform.position = new Vector3(0f, -500f, 0f); // keep it away from the world
                prefab.SetActive(true);

                Sprite icon = IconFactory.GenerateIconSprite(prefab.transform, 256, false, true, 0.8f);
                if (icon == null) return false; // not ready, try again later

                // Marked so that Unity's unused-asset cleanup keeps the sprite and its texture
                // after the source object is destroyed.
                icon.hideFlags = HideFlags.DontUnloadUnusedAsset;
                if (icon.texture != null) icon.texture.hideFlags = HideFlags.DontUnloadUnusedAsset;

                // The sprite is set on the registry definition, and the shop is asked to refresh
                // that item so listings pick up the new icon.
                Il2CppScheduleOne.ItemFramework.ItemDefinition def = Registry.GetItem<Il2CppScheduleOne.ItemFramework.ItemDefinition>(spec.Id);
                if (def != null) def.Icon = icon;
                try { ShopManager.RefreshItemIcon(spec.Id); } catch { }
                return true;
            }
            catch (Exception e)
            {
                Kit.Log?.Warning($"Icon for {spec.Name} couldn't be rendered: {e.Message}");
                return true; // not retryable
            }
            finally
            {
                // Runs on every return path, including the early one where nothing was made.
                if (prefab != null) UnityEngine.Object.Destroy(prefab);
            }
        }
    }
}
