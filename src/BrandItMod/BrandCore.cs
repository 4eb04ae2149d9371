/*
 * Wires the mod into MelonLoader. At start it registers with the ZenroLix host, creates three
 * preferences, adds the studio to the shop catalog, and hooks the save event and the other
 * classes' Harmony patches. Each frame OnUpdate first tries to build the branded packs. Then, but
 * only once the host reports ready, it ticks brand drawing, packs, icons, brick guard, sales, the
 * studio and sharing in that order, all inside one guarded block. OnGUI draws the studio screen
 * while it is open and otherwise the host hint. The remaining static methods are developer
 * shortcuts, reached with Ctrl plus a key, that hand out branded packs and product or load a
 * packaging station.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using MelonLoader;
using S1API.Products;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Object = UnityEngine.Object;
using UnityEngine;

[assembly: MelonInfo(typeof(BrandItMod.BrandCore), "Brand It", "1.0.0", "Nightjar Works")]
[assembly: MelonGame("TVGS", "Schedule I")]
[assembly: MelonOptionalDependencies("S1API")]

// Brand It. Dan's and Handy Hank's both stock a brand studio: create your own brand, print a label
// for your jars and your baggies, and see how well it's known. Branded product sells for more,
// and fans ask for it by name.

namespace BrandItMod
{
    public sealed class BrandCore : MelonMod
    {
        /// <summary>
        /// The same id keys the catalog item, the use handler and the notify icon, so all three
        /// stay in step only while they share this constant.
        /// </summary>
        public const string StudioId = "bi_studio";

        /// <summary>
        /// These stay null until OnInitializeMelon creates them, which is why the properties below
        /// fall back to 1, 1 and true.
        /// </summary>
        public static MelonPreferences_Entry<float> _price;
        public static MelonPreferences_Entry<float> _bonus;
        public static MelonPreferences_Entry<bool> _texts;

        public static float PriceMult { get { return _price?.Value ?? 1f; } }
        public static float BonusMult { get { return _bonus?.Value ?? 1f; } }
        public static bool FanTexts { get { return _texts?.Value ?? true; } }

        public override void OnInitializeMelon()
        {
            try
            {
                // Loaded and Unloaded are handed over as callbacks; ZenroLix.Host.Ok is set only at
                // the end of this block, so a throw anywhere here leaves OnGUI drawing nothing.
                ZenroLix.Host.Init(this, "BrandIt", "Brand It", "bi_", null, Loaded, Unloaded);

                // An existing category with this name is reused before a new one is created.
                MelonPreferences_Category cat = MelonPreferences.GetCategory("BrandIt") ?? MelonPreferences.CreateCategory("BrandIt", "Brand It");
                _price = cat.CreateEntry("PriceMultiplier", 1f, "Price multiplier", "Multiplies the Brand Studio's price and the label and packaging prices (1 = normal, 0 = free).");
                _bonus = cat.CreateEntry("BonusMultiplier", 1f, "Brand bonus multiplier", "Multiplies the brand bonus on branded sales (1 = normal, 2 = double, 0 = none).");
                _texts = cat.CreateEntry("FanTexts", true, "Fans text you", "Fans ask for your brand by name in their deal texts, and say so when you hand them plain product.");
                // The lambda reads the entry's current value each time it is invoked, not the
                // value at start, with 1 when the entry is missing.
                ZenroLix.Kit.PriceMultiplier = () => _price?.Value ?? 1f;

                // Art is looked up as an embedded manifest resource under the "BrandItMod.res."
                // prefix; an unknown name yields a null stream.
                LabelArt.Open = name => typeof(BrandCore).Assembly.GetManifestResourceStream("BrandItMod.res." + name);
                ElleFen.FortifyApi.SetNotifyIcon(StudioId);
                ZenroLix.Catalog.Add(new ZenroLix.ItemSpec
                {
                    Id = StudioId, Name = "Brand Studio", Kind = ZenroLix.PlaceKind.Ground, Price = 2400f,
                    RotateStep = 90f, StackLimit = 2, IconColor = new Color(0.86f, 0.55f, 0.13f), BuildModel = StudioModel.Build,
                    FitLift = 0.15f,
                    Description = "A design desk with a label printer. Design your brand here (name, stamp, lettering, colours), label your baggies, jars and bricks, and see how well your brand is known. Branded product sells for more, and fans come back asking for it."
                });
                // Using a placed studio goes to Studio.TryUse, and Busy reports true while the
                // studio screen is open.
                ZenroLix.Kit.Use[StudioId] = Studio.TryUse;
                ZenroLix.Kit.Busy = () => Studio.Open;

                // Brand.Save is subscribed to run before every save.
                ElleFen.FortifyApi.BeforeSave += Brand.Save;
                Icons.Patch(HarmonyInstance);
                Sales.Patch(HarmonyInstance);
                DealerSplit.Patch(HarmonyInstance);
                BrickGuard.Patch(HarmonyInstance);
                PressBrand.Patch(HarmonyInstance);
                Share.Patch(HarmonyInstance);
                // This is the flag OnGUI checks, reached only when every step above succeeded.
                ZenroLix.Host.Ok = true;
                LoggerInstance.Msg("Brand It loaded. The Brand Studio is at Dan's Hardware and Handy Hank's Hardware.");
            }
            catch (Exception e) { LoggerInstance.Error("Brand It couldn't start: " + e.Message + ". It needs MelonLoader 0.7 and S1API (Bars fork) 3.2.3 or newer."); }
        }

        /// <summary>
        /// On load, the brand is read before sales and sharing are reset; on unload, the studio and
        /// preview are closed before sales are reset.
        /// </summary>
        public static void Loaded() { Brand.Load(); Sales.Reset(); Share.Reset(); }
        public static void Unloaded() { if (Studio.Open) Studio.Close(); Preview.Hide(); Sales.Reset(); }

        public override void OnUpdate()
        {
            // Pack creation is retried every frame, ahead of the host readiness check, and its
            // errors are swallowed.
            try { Packs.TryMake(); } catch {}
            // Nothing below runs until Host.Update returns true.
            if (!ZenroLix.Host.Update()) return;
            try { ZenroLix.Ui.Capture(); } catch {}
            try
            {
                // The brand image is redrawn whenever its pixel buffer is null, before packs and
                // icons use it.
                if (Brand.Pixels == null) Brand.Redraw();
                Packs.Update();
                Icons.Update();
                BrickGuard.IconTick();
                Sales.Update();
                Studio.Update();
                Share.Update();
                // Any frame with Ctrl held or pressed restamps _ctrlAt, so dev keys stay live for
                // 0.3 s after Ctrl is let go: released at 10.0, a key at 10.25 still counts but
                // one at 10.31 does not.
                if ((ElleFen.FortifyApi.KeyHeld(KeyCode.LeftControl) || ElleFen.FortifyApi.KeyHeld(KeyCode.RightControl)) || ElleFen.FortifyApi.KeyDown(KeyCode.LeftControl) || ElleFen.FortifyApi.KeyDown(KeyCode.RightControl)) _ctrlAt = Time.unscaledTime;
                // Dev keys also need the DevKeys switch on.
                if (ElleFen.FortifyApi.DevKeys && Time.unscaledTime - _ctrlAt < 0.3f) DevKeys();
            }
            catch (Exception e)
            {
                // never let a patch or a menu quirk take the game down; log it at most every 30 seconds
                if (Time.unscaledTime - _warnedAt > 30f) { _warnedAt = Time.unscaledTime; LoggerInstance.Warning("Brand It: " + e.Message); }
            }
        }
        /// <summary>
        /// Starting at -100 makes the first warning always log, since any time minus -100 exceeds
        /// 30.
        /// </summary>
        public static float _warnedAt = -100f;

        // dev keys with Ctrl held: ScrollLock or Keypad 7 packs at the nearest station, Keypad 8 opens the studio,
        // Keypad 9 or Backslash runs the share test, L hands out branded packs and product
        public static float _ctrlAt = -10f;
        /// <summary>
        /// Each key is tested on its own, so several actions can fire in the same frame; L is
        /// tested last because it returns early.
        /// </summary>
        public static void DevKeys()
        {
            if (ElleFen.FortifyApi.KeyDown(KeyCode.ScrollLock) || ElleFen.FortifyApi.KeyDown(KeyCode.Keypad7)) DevPack();
            if (ElleFen.FortifyApi.KeyDown(KeyCode.Keypad8)) Studio.Show();
            if (ElleFen.FortifyApi.KeyDown(KeyCode.Keypad9) || ElleFen.FortifyApi.KeyDown(KeyCode.Backslash)) Share.DevSend();
            if (!ElleFen.FortifyApi.KeyDown(KeyCode.L)) return;
            ZenroLix.Placement.DevGive();
            // Each branded pack is handed out, 10 when its plain pack is a jar and 20 otherwise.
            foreach (var p in Packs.All) Give(p.Def, p.Plain.ID == "jar" ? 10 : 20);
            DevProduct();
        }

        /// <summary>
        /// Gives n of the definition only when the whole stack fits; otherwise nothing is added and
        /// nothing is logged.
        /// </summary>
        public static void Give(ItemDefinition def, int n)
        {
            try
            {
                PlayerInventory inv = PlayerSingleton<PlayerInventory>.Instance;
                if (inv == null || def == null) return;
                ItemInstance it = def.GetDefaultInstance(n);
                if (inv.CanItemFitInInventory(it, n)) inv.AddItemToInventory(it);
            }
            catch (Exception e) { ZenroLix.Kit.Log?.Warning("Dev give: " + e.Message); }
        }

        // fills each branded pack (bricks aside) with the first product, OG Kush when there is one
        public static void DevProduct()
        {
            try
            {
                ProductManager pm = NetworkSingleton<ProductManager>.Instance;
                ProductDefinition weed = null;
                // The first non-null product is kept unless one with id "ogkush" turns up: with
                // products [a, ogkush, b] the pick is ogkush, and with [a, b] it is a.
                for (int i = 0; pm != null && i < pm.AllProducts.Count; i++)
                {
                    ProductDefinition p = pm.AllProducts[i];
                    if (p == null) continue;
                    if (weed == null || p.ID == "ogkush") weed = p;
                }
                if (weed == null) return;
                PlayerInventory inv = PlayerSingleton<PlayerInventory>.Instance;
                foreach (var m in Packs.All)
                {
                    // Bricks are skipped; jars get 5 units and other packs 10.
                    if (m.Plain.ID == "brick") continue;
                    ProductItemInstance pi = ((ItemDefinition)weed).GetDefaultInstance(m.Plain.ID == "jar" ? 5 : 10).TryCast<ProductItemInstance>();
                    if (pi == null) continue;
                    // The product is moved into the branded definition before it goes to the
                    // inventory.
                    pi.SetPackaging(m.Def);
                    if (inv.CanItemFitInInventory(pi, pi.Quantity)) inv.AddItemToInventory(pi);
                }
                ZenroLix.Kit.Log?.Msg("Dev: " + weed.Name + " in branded packs.");
            }
            catch (Exception e) { ZenroLix.Kit.Log?.Warning("Dev product: " + e.Message); }
        }

        // moves to the nearest packaging station, loads it with branded packaging and product,
        // clears an unbranded output and packs one when the station is ready
        public static void DevPack()
        {
            try
            {
                Player pl = Player.Local;
                if (pl == null) return;
                // Picks the nearest station by squared distance, which orders the same as true
                // distance without a square root.
                PackagingStation st = null; float best = float.MaxValue;
                foreach (var o in Object.FindObjectsOfType<PackagingStation>())
                {
                    float d = (o.transform.position - pl.transform.position).sqrMagnitude;
                    if (d < best) { best = d; st = o; }
                }
                if (st == null) { ZenroLix.Kit.Log?.Msg("Dev: no packaging station."); return; }
                // Without a stand point, the spot is 1.2 units back along the station's forward
                // axis.
                Vector3 spot = st.StandPoint != null ? st.StandPoint.position : st.transform.position - st.transform.forward * 1.2f;
                // Height is zeroed so the player faces level, and a direction of length 0.1 or
                // less falls back to world forward.
                Vector3 to = st.transform.position - spot; to.y = 0f;
                PlayerSingleton<PlayerMovement>.Instance?.Teleport(spot + Vector3.up * 0.1f, Quaternion.LookRotation(to.sqrMagnitude > 0.01f ? to.normalized : Vector3.forward), true);
                Packs.Made plain = Packs.OfPlain("baggie");
                ZenroLix.Kit.Log?.Msg("Dev: station '" + st.name + "' packaging [" + Describe(st.PackagingSlot) + "] product [" + Describe(st.ProductSlot) + "] output [" + Describe(st.OutputSlot) + "].");

                ItemInstance packed = st.PackagingSlot.ItemInstance;
                // A filled packaging slot is swapped for its own branded twin, and an empty one
                // gets the baggie twin.
                Packs.Made bp = packed != null ? Packs.OfPlain(packed.ID) : plain;
                // Only an empty or unbranded slot is replaced, keeping its quantity (at least 1),
                // or 5 when the slot was empty.
                if (bp != null && (packed == null || !Packs.IsBranded(packed.ID)))
                    st.PackagingSlot.SetStoredItem(bp.Def.GetDefaultInstance(Math.Max(1, packed?.Quantity ?? 5)), false);
                // per is how many product units one pack takes, at least 1.
                int per = Math.Max(1, st.PackagingSlot.ItemInstance?.Definition?.TryCast<PackagingDefinition>()?.Quantity ?? 1);
                ItemInstance have = st.ProductSlot.ItemInstance;
                // Tops up short product, e.g. with per 5 and 2 held, 3 are added.
                if (have != null && have.Quantity < per) { st.ProductSlot.ChangeQuantity(per - have.Quantity, false); have = null; }
                if (st.ProductSlot.ItemInstance == null)
                {
                    ProductManager pm = NetworkSingleton<ProductManager>.Instance;
                    ProductDefinition weed = null;
                    for (int i = 0; pm != null && i < pm.AllProducts.Count; i++) { ProductDefinition p = pm.AllProducts[i]; if (p == null) continue; if (weed == null || p.ID == "ogkush") weed = p; }
                    // An empty product slot is filled with the chosen product, at least 5 units or
                    // per when that is larger.
                    if (weed != null) st.ProductSlot.SetStoredItem(((ItemDefinition)weed).GetDefaultInstance(Math.Max(5, per)), false);
                }
                ProductItemInstance dirty = st.OutputSlot.ItemInstance?.TryCast<ProductItemInstance>();
                // An unbranded output is cleared so the branded result is not blocked by it.
                if (dirty != null && !Packs.IsBranded(dirty.PackagingID)) st.OutputSlot.ClearStoredInstance(false);
                var s0 = st.GetState(PackagingStation.EMode.Package);
                ZenroLix.Kit.Log?.Msg("Dev: now packaging [" + Describe(st.PackagingSlot) + "] product [" + Describe(st.ProductSlot) + "]; state " + s0 + ".");
                // A pack is made only when the station reports it can begin; any other state is
                // just logged.
                if (s0 == PackagingStation.EState.CanBegin) { st.PackSingleInstance(); ZenroLix.Kit.Log?.Msg("Dev: packed one: output [" + Describe(st.OutputSlot) + "]."); }
            }
            catch (Exception e) { ZenroLix.Kit.Log?.Warning("Dev pack: " + e.Message); }
        }
        /// <summary>
        /// Formats a slot for the dev log as "empty", or "id xN", adding the packaging id in quotes
        /// for product, e.g. "ogkush x10 in 'baggie'".
        /// </summary>
        public static string Describe(ItemSlot slot)
        {
            ItemInstance x = slot?.ItemInstance;
            if (x == null) return "empty";
            ProductItemInstance pi = x.TryCast<ProductItemInstance>();
            return x.ID + " x" + x.Quantity + (pi != null ? " in '" + pi.PackagingID + "'" : "");
        }

        // a studio draw error is logged once, and the HUD hint still draws
        public static bool _guiWarned;

        public override void OnGUI()
        {
            // Nothing is drawn until the host is ready and a game is loaded.
            if (!ZenroLix.Host.Ok || !ElleFen.FortifyApi.InGame) return;
            try { if (Studio.Open) { Studio.Draw(); return; } }
            catch (Exception e) { if (!_guiWarned) { _guiWarned = true; LoggerInstance.Warning("Brand It: the studio screen (" + e + ")."); } }
            ZenroLix.Host.DrawHint();
        }
    }
}
