/*
 * Starts the mod and drives it every frame. Initialisation registers the host with load and unload
 * callbacks, three preferences, the Brand Studio catalog item and its use handler, a pre-save hook
 * and four Harmony Patch calls, and sets ZenroLix.Host.Ok only after all of them succeed. OnUpdate
 * and OnGUI then hand work to the other static helpers, catching their exceptions so one failure
 * does not stop the game loop. Ctrl-gated developer keys hand out items and run a packaging test.
 * ContentMirror copies S1API packaging-look registrations from plain packs onto branded ones, and
 * DealerSplit changes how a dealer splits a branded jar or brick.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using ElleFen;
using Il2CppScheduleOne.DevUtilities;

[assembly: MelonInfo(typeof(BrandItMod.BrandCore), "Brand It", "1.0.0", "Nightjar Works")]
[assembly: MelonGame("TVGS", "Schedule I")]
[assembly: MelonOptionalDependencies("S1API")]

namespace BrandItMod
{
    public sealed class BrandCore : MelonMod
    {
        internal const string StudioId = "bi_studio";

        public override void OnInitializeMelon()
        {
            try
            {
                // Runs first because it takes the Loaded and Unloaded callbacks that later drive
                // save-load and reset work.
                ZenroLix.Host.Init(this, "BrandIt", "Brand It",
                    "bi_", null, Loaded, Unloaded);

                // Multipliers. A value that's not there just means the default.
                var c = MelonPreferences.GetCategory("BrandIt")
                    ?? MelonPreferences.CreateCategory("BrandIt", "Brand It");
                _price = c.CreateEntry("PriceMultiplier", 1f, "Price multiplier",
                    "Multiplies the Brand Studio's price and the label and packaging prices (1 = normal, 0 = free).");
                _bonus = c.CreateEntry("BonusMultiplier", 1f, "Brand bonus multiplier",
                    "Multiplies the brand bonus on branded sales (1 = normal, 2 = double, 0 = none).");
                _texts = c.CreateEntry("FanTexts", true, "Fans text you",
                    "Fans ask for your brand by name in their deal texts, and say so when you hand them plain product.");
                // The lambda reads the entry on every call, so a changed multiplier applies
                // without a restart; before the entry exists it falls back to 1.
                ZenroLix.Kit.PriceMultiplier = () => _price?.Value ?? 1f;

                // Label art is read from resources embedded in this assembly, with the name
                // appended to the "BrandItMod.res." prefix.
                LabelArt.Open = n => typeof(BrandCore).Assembly.GetManifestResourceStream("BrandItMod.res." + n);
                global::ElleFen.FortifyApi.SetNotifyIcon(StudioId);

                ZenroLix.Catalog.Add(new ZenroLix.ItemSpec
                {
                    Id = StudioId,
                    Name = "Brand Studio",
                    Kind = ZenroLix.PlaceKind.Ground,
                    Price = 2400f,
                    RotateStep = 90,
                    StackLimit = 2,
                    IconColor = new Color(0.86f, 0.55f, 0.13f),
                    BuildModel = StudioModel.Build,
                    FitLift = 0.15f,
                    Description = "A design desk with a label printer. Design your brand here (name, stamp, lettering, colours), label your baggies, jars and bricks, and see how well your brand is known. Branded product sells for more, and fans come back asking for it.",
                });
                // Using a placed item with this id is routed to Studio.TryUse, and Busy reports
                // the studio as open so other input can yield to it.
                ZenroLix.Kit.Use[StudioId] = Studio.TryUse;
                ZenroLix.Kit.Busy = () => Studio.Open;

                // Brand.Save is attached to the pre-save event, so the brand design is written out
                // before each game save.
                global::ElleFen.FortifyApi.BeforeSave += Brand.Save;
                Icons.Patch(HarmonyInstance);
                Sales.Patch(HarmonyInstance);
                DealerSplit.Patch(HarmonyInstance);
                Share.Patch(HarmonyInstance);
                // This is the last step in the try block, so any exception above leaves Ok unset
                // and OnGUI draws nothing.
                ZenroLix.Host.Ok = true;
                LoggerInstance.Msg("Brand It loaded. The Brand Studio is at Dan's Hardware and Handy Hank's Hardware.");
            }
            catch (Exception ex)
            {
                LoggerInstance.Error("Brand It couldn't start: " + ex.Message
                    + ". It needs MelonLoader 0.7 and S1API (Bars fork) 3.2.3 or newer.");
            }
        }

        /// <summary>
        /// Runs when the host reports a save has loaded. It restores the brand, then clears
        /// per-session Sales and Share state so nothing carries over from the previous save.
        /// </summary>
        private static void Loaded()
        {
            Brand.Load();
            Sales.Reset();
            Share.Reset();
        }

        /// <summary>
        /// The studio is closed before the preview is hidden, so no studio screen stays up after
        /// its data is gone.
        /// </summary>
        private static void Unloaded()
        {
            if (Studio.Open) Studio.Close();
            Preview.Hide();
            Sales.Reset();
        }

        public override void OnUpdate()
        {
            // Runs ahead of the Host.Update gate, so it is attempted even on frames where the rest
            // of the update is skipped.
            try { Packs.TryMake(); } catch { }
            // When the host says there is nothing to do this frame, UI capture and all per-frame
            // helpers are skipped.
            if (!ZenroLix.Host.Update()) return;
            try { ZenroLix.Ui.Capture(); } catch { }
            try
            {
                // The brand image is rebuilt lazily whenever its pixel buffer is missing, for
                // example right after a load.
                if (Brand.Pixels == null) Brand.Redraw();
                Packs.Update();
                Icons.Update();
                Sales.Update();
                Studio.Update();
                Share.Update();
                // Any Ctrl key held or pressed stamps the time, and the developer keys below work
                // only within 0.3 seconds of that stamp.
                if (global::ElleFen.FortifyApi.KeyHeld(KeyCode.LeftControl)
                    || global::ElleFen.FortifyApi.KeyHeld(KeyCode.RightControl)
                    || global::ElleFen.FortifyApi.KeyDown(KeyCode.LeftControl)
                    || global::ElleFen.FortifyApi.KeyDown(KeyCode.RightControl))
                    _ctrlAt = Time.unscaledTime;
                if (global::ElleFen.FortifyApi.DevKeys && Time.unscaledTime - _ctrlAt < 0.3f) DevKeys();
            }
            catch (Exception ex)
            {
                // Warnings are throttled to one every 30 seconds. Because _warnedAt starts at
                // -100, the first error is reported at once.
                if (Time.unscaledTime - _warnedAt > 30f)
                {
                    _warnedAt = Time.unscaledTime;
                    LoggerInstance.Warning("Brand It: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Each key works independently, so several actions can fire in the same frame. The L
        /// branch returns early unless L was pressed, then gives placeable items, every pack type
        /// and some packaged product.
        /// </summary>
        private static void DevKeys()
        {
            if (global::ElleFen.FortifyApi.KeyDown(KeyCode.ScrollLock) || global::ElleFen.FortifyApi.KeyDown(KeyCode.Keypad7))
                DevPack();
            if (global::ElleFen.FortifyApi.KeyDown(KeyCode.Keypad8)) Studio.Show();
            if (global::ElleFen.FortifyApi.KeyDown(KeyCode.Keypad9) || global::ElleFen.FortifyApi.KeyDown(KeyCode.Backslash))
                Share.DevSend();
            if (!global::ElleFen.FortifyApi.KeyDown(KeyCode.L)) return;
            ZenroLix.Placement.DevGive();
            // A jar pack gives 10; every other pack gives 20.
            foreach (var m in Packs.All) Give(m.Def, m.Plain.ID == "jar" ? 10 : 20);
            DevProduct();
        }

        /// <summary>
        /// The stack is added only if the whole stack fits. Otherwise nothing is added and no
        /// message is logged.
        /// </summary>
        private static void Give(Il2CppScheduleOne.ItemFramework.ItemDefinition def, int n)
        {
            try
            {
                var inv = PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerInventory>.Instance;
                if (inv == null || def == null) return;
                var stack = def.GetDefaultInstance(n);
                // GetDefaultInstance is asked for n items, and the same n is checked for room.
                if (inv.CanItemFitInInventory(stack, n)) inv.AddItemToInventory(stack);
            }
            catch (Exception ex) { ZenroLix.Kit.Log?.Warning("Dev give: " + ex.Message); }
        }

        /// <summary>
        /// Gives the chosen product already packaged in each branded pack except bricks, 5 per jar
        /// and 10 otherwise.
        /// </summary>
        private static void DevProduct()
        {
            try
            {
                var pm = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Product.ProductManager>.Instance;
                Il2CppScheduleOne.Product.ProductDefinition first = null;
                for (int i = 0; pm != null && i < pm.AllProducts.Count; i++)
                {
                    var p = pm.AllProducts[i];
                    // Takes the first non-null product unless an "ogkush" product exists, which
                    // then wins. For [A, ogkush, B], first becomes A, then ogkush, and B is
                    // skipped because first is no longer null.
                    if (p != null && (first == null || p.ID == "ogkush")) first = p;
                }
                if (first == null) return;
                var inv = PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerInventory>.Instance;
                foreach (var pk in Packs.All)
                {
                    if (pk.Plain.ID == "brick") continue;
                    var ii = first.GetDefaultInstance(pk.Plain.ID == "jar" ? 5 : 10)
                        .TryCast<Il2CppScheduleOne.Product.ProductItemInstance>();
                    if (ii == null) continue;
                    ii.SetPackaging(pk.Def);
                    if (inv.CanItemFitInInventory(ii, ii.Quantity)) inv.AddItemToInventory(ii);
                }
                ZenroLix.Kit.Log?.Msg("Dev: " + first.Name + " in branded packs.");
            }
            catch (Exception ex) { ZenroLix.Kit.Log?.Warning("Dev product: " + ex.Message); }
        }

        // Packs at the nearest Packaging Station: puts a small load in each input, logs how the station
        //  sees the state, and only then packs.
        internal static void DevPack()
        {
            // Formats a slot as "ID xQuantity", adding " in 'packaging'" for product items, or
            // "empty".
            string Show(Il2CppScheduleOne.ItemFramework.ItemSlot sl)
            {
                var it = sl?.ItemInstance;
                if (it == null) return "empty";
                var pr = it.TryCast<Il2CppScheduleOne.Product.ProductItemInstance>();
                return $"{it.ID} x{it.Quantity}" + (pr != null ? " in '" + pr.PackagingID + "'" : "");
            }
            try
            {
                var p = Il2CppScheduleOne.PlayerScripts.Player.Local;
                if (p == null) return;
                Il2CppScheduleOne.ObjectScripts.PackagingStation st = null;
                float best = float.MaxValue;
                // Picks the station with the smallest squared distance to the player. This gives
                // the same ordering as true distance without square roots.
                foreach (var s in UnityEngine.Object.FindObjectsOfType<Il2CppScheduleOne.ObjectScripts.PackagingStation>())
                {
                    float d = (s.transform.position - p.transform.position).sqrMagnitude;
                    if (d < best) { best = d; st = s; }
                }
                if (st == null) { ZenroLix.Kit.Log?.Msg("Dev: no packaging station."); return; }

                // Without a StandPoint, the player is put 1.2 units back along the station's
                // forward axis.
                Vector3 stand = st.StandPoint != null ? st.StandPoint.position
                    : st.transform.position - st.transform.forward * 1.2f;
                // The facing direction is flattened to the ground plane. A near-zero vector falls
                // back to world forward, because LookRotation cannot use a zero direction.
                var faceTo = st.transform.position - stand; faceTo.y = 0;
                var pmv = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerMovement>.Instance;
                pmv?.Teleport(stand + Vector3.up * 0.1f,
                    Quaternion.LookRotation(faceTo.sqrMagnitude > 0.01f ? faceTo.normalized : Vector3.forward), true);

                var bag = Packs.OfPlain("baggie");

                ZenroLix.Kit.Log?.Msg($"Dev: station '{st.name}' packaging [{Show(st.PackagingSlot)}] product [{Show(st.ProductSlot)}] output [{Show(st.OutputSlot)}].");

                // If it's labelled already, leave it alone, so the same test can be run again on a packed one.
                var pk = st.PackagingSlot.ItemInstance;
                // An occupied packaging slot is matched by its own item id. An empty slot uses the
                // baggie pack.
                var mp = pk != null ? Packs.OfPlain(pk.ID) : bag;
                if (mp != null)
                {
                    // Only an empty slot or one holding unbranded packaging is refilled with the
                    // branded pack. The existing quantity is kept, with a minimum of 1, or 5 when
                    // the slot was empty.
                    if (pk == null || !Packs.IsBranded(pk.ID))
                        st.PackagingSlot.SetStoredItem(mp.Def.GetDefaultInstance(Math.Max(1, pk?.Quantity ?? 5)), false);
                }

                // nSlot is how many product units one pack takes, read from the packaging
                // definition and never below 1.
                int nSlot = Math.Max(1, st.PackagingSlot.ItemInstance?.Definition?.TryCast<Il2CppScheduleOne.Product.Packaging.PackagingDefinition>()?.Quantity ?? 1);
                var pr0 = st.ProductSlot.ItemInstance;
                // An existing product stack smaller than one pack's worth is topped up by the
                // shortfall. For example, 1 unit with nSlot 5 gains 4.
                if (pr0 != null && pr0.Quantity < nSlot)
                {
                    st.ProductSlot.ChangeQuantity(nSlot - pr0.Quantity, false);
                    pr0 = null;
                }
                // An empty product slot is filled with max(5, nSlot) units of the same preferred
                // product chosen as in DevProduct.
                if (st.ProductSlot.ItemInstance == null)
                {
                    var pm = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Product.ProductManager>.Instance;
                    Il2CppScheduleOne.Product.ProductDefinition first = null;
                    for (int i = 0; pm != null && i < pm.AllProducts.Count; i++)
                    {
                        var p0 = pm.AllProducts[i];
                        if (p0 != null && (first == null || p0.ID == "ogkush")) first = p0;
                    }
                    if (first != null)
                        st.ProductSlot.SetStoredItem(first.GetDefaultInstance(Math.Max(5, nSlot)), false);
                }
                var pr1 = st.OutputSlot.ItemInstance?.TryCast<Il2CppScheduleOne.Product.ProductItemInstance>();
                // Output holding product in unbranded packaging is cleared. Branded output is left
                // in place, so the test can be repeated on an already packed result.
                if (pr1 != null && !Packs.IsBranded(pr1.PackagingID)) st.OutputSlot.ClearStoredInstance(false);

                var state = st.GetState(Il2CppScheduleOne.ObjectScripts.PackagingStation.EMode.Package);
                ZenroLix.Kit.Log?.Msg($"Dev: now packaging [{Show(st.PackagingSlot)}] product [{Show(st.ProductSlot)}]; state {state}.");
                // Packs only when the station reports Ready for package mode. In any other state
                // the run ends after logging that state.
                if (state == Il2CppScheduleOne.ObjectScripts.PackagingStation.EState.Ready)
                {
                    st.PackSingleInstance();
                    ZenroLix.Kit.Log?.Msg("Dev: packed one: output [" + Show(st.OutputSlot) + "].");
                }
            }
            catch (Exception ex) { ZenroLix.Kit.Log?.Warning("Dev pack: " + ex.Message); }
        }

        public override void OnGUI()
        {
            // Nothing is drawn until initialisation finished and a game is in progress.
            if (!ZenroLix.Host.Ok || !global::ElleFen.FortifyApi.InGame) return;
            // While the studio is open it takes the whole GUI pass and the hint is skipped. If
            // drawing it throws, execution falls through and the hint is drawn instead.
            try { if (Studio.Open) { Studio.Draw(); return; } }
            catch (Exception ex)
            {
                // Only the first studio drawing failure is logged, with the full exception, for
                // the rest of the session.
                if (!_guiWarned)
                {
                    _guiWarned = true;
                    LoggerInstance.Warning($"Brand It: the studio screen ({ex}).");
                }
            }
            ZenroLix.Host.DrawHint();
        }

        /// <summary>
        /// Each setting falls back to its default while its entry is null, for example if
        /// initialisation threw before creating it.
        /// </summary>
        internal static float PriceMult => _price?.Value ?? 1f;
        internal static float BonusMult => _bonus?.Value ?? 1f;
        internal static bool FanTexts => _texts?.Value ?? true;

        private static MelonPreferences_Entry<float> _price, _bonus;
        private static MelonPreferences_Entry<bool> _texts;
        private static float _warnedAt = -100f;
        private static bool _guiWarned;
        /// <summary>
        /// The starting value of -10 keeps the Ctrl window closed until Ctrl is first used.
        /// </summary>
        private static float _ctrlAt = -10f;

        /// <summary>
        /// Uses the same slot formatting as the helper inside DevPack, but is reachable from other
        /// classes.
        /// </summary>
        internal static string Have(Il2CppScheduleOne.ItemFramework.ItemSlot sl)
        {
            var it = sl?.ItemInstance;
            if (it == null) return "empty";
            var pr = it.TryCast<Il2CppScheduleOne.Product.ProductItemInstance>();
            return $"{it.ID} x{it.Quantity}" + (pr != null ? " in '" + pr.PackagingID + "'" : "");
        }
    }

    // Modded product looks registered for a plain pack get registered again for the branded pack made from it.
    internal static class ContentMirror
    {
        /// <summary>
        /// Reflection handles are looked up once and cached. _failed turns mirroring off for the
        /// session after any layout or lookup error.
        /// </summary>
        private static System.Reflection.FieldInfo _regs, _kinds;
        private static System.Reflection.PropertyInfo _key, _owner, _profile, _pid, _pack;
        private static bool _failed;
        /// <summary>
        /// Holds every id pair that has already been queued, prefixed by registration type and
        /// compared case-insensitively, so no pair is queued twice.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> Done = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        private static int _seen = -1;
        internal static int Mirrored;

        /// <summary>
        /// Reads S1API's private registration tables by reflection. For each look registered on a
        /// plain pack, it registers the same look for the matching branded pack.
        /// </summary>
        public static void Tick()
        {
            // Nothing can be mirrored until at least one pack pair exists.
            if (_failed || Packs.All.Count == 0) return;
            try
            {
                var t = typeof(S1API.Products.ProductPackagingContentProfileRegistry);
                if (_regs == null)
                {
                    _regs = t.GetField("Registrations", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                    _kinds = t.GetField("KindRegistrations", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                    if (_regs == null || _kinds == null) throw new Exception("registry layout changed");
                }
                var r = (System.Collections.IDictionary)_regs.GetValue(null);
                var k = (System.Collections.IDictionary)_kinds.GetValue(null);
                // The combined count of both tables decides whether to rescan. _seen starts at -1,
                // so the first call always scans.
                if (r.Count + k.Count == _seen) return;
                var todo = new System.Collections.Generic.List<(bool kind, string owner, string pid, string poid, S1API.Products.ProductPackagingContentProfile pr)>();
                Collect(r, false, todo); Collect(k, true, todo);
                // Each registration is attempted separately, so one that throws does not stop the
                // rest. Mirrored counts only the ones that succeed.
                foreach (var (kind, owner, pid, poid, pr) in todo)
                    try
                    {
                        if (kind) S1API.Products.ProductPackagingContentProfileRegistry.RegisterForProductKind(owner, pid, poid, pr);
                        else S1API.Products.ProductPackagingContentProfileRegistry.Register(owner, pid, poid, pr);
                        Mirrored++;
                    }
                    catch { }
                // Recorded after registering, so the entries this method just added do not trigger
                // another scan on the next tick.
                _seen = r.Count + k.Count;
                if (todo.Count > 0) ZenroLix.Kit.Log?.Msg($"Brand It: {todo.Count} modded product look(s) now show in branded packaging too.");
            }
            catch (Exception ex)
            {
                _failed = true;
                ZenroLix.Kit.Log?.Warning("Brand It: modded product looks in branded packs (" + ex.Message + ").");
            }
        }

        /// <summary>
        /// Works in two passes. The first collects every existing "product|packaging" pair in the
        /// table, and the second queues, for each entry on a plain pack, the same product paired
        /// with the branded pack id.
        /// </summary>
        private static void Collect(System.Collections.IDictionary d, bool kind,
            System.Collections.Generic.List<(bool, string, string, string, S1API.Products.ProductPackagingContentProfile)> todo)
        {
            const System.Reflection.BindingFlags Any = System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
            var had = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            var all = new System.Collections.Generic.List<object>();
            foreach (System.Collections.DictionaryEntry e in d)
            {
                var reg = e.Value; if (reg == null) continue;
                // Property handles come from the first registration seen and are reused for both
                // tables.
                if (_key == null)
                {
                    var ty = reg.GetType();
                    _key = ty.GetProperty("Key", Any); _owner = ty.GetProperty("OwnerId", Any); _profile = ty.GetProperty("Profile", Any);
                    var kt = _key.PropertyType;
                    _pid = kt.GetProperty("ProductId", Any); _pack = kt.GetProperty("PackagingId", Any);
                }
                var key = _key.GetValue(reg);
                had.Add(((string)_pid.GetValue(key)) + "|" + ((string)_pack.GetValue(key)));
                all.Add(reg);
            }
            foreach (var reg in all)
            {
                var key = _key.GetValue(reg);
                var pid = (string)_pid.GetValue(key);
                var poid = (string)_pack.GetValue(key);
                // The packaging id is tried as stored, then lower-cased, to find the pack pair.
                var m = Packs.OfPlain(poid) ?? Packs.OfPlain(poid?.ToLowerInvariant());
                if (m == null) continue;                       // the pack behind it isn't ours to widen
                var want = pid + "|" + m.Id;
                if (had.Contains(want)) continue;              // already has a look for it
                // The "k:" and "p:" prefixes keep kind registrations and product registrations
                // apart, so the same pair can be mirrored once in each table.
                if (!Done.Add((kind ? "k:" : "p:") + want)) continue;   // already been re-registered
                todo.Add((kind, (string)_owner.GetValue(reg), pid, m.Id, (S1API.Products.ProductPackagingContentProfile)_profile.GetValue(reg)));
            }
        }
    }

    // When a dealer splits a branded jar or brick, it gets the same product in the next smaller pack instead.
    internal static class DealerSplit
    {
        public static int Splits;

        public static void Patch(HarmonyLib.Harmony h)
        {
            try
            {
                // Installs SplitPrefix before the game's Dealer.SplitItemSlot. A failure to patch
                // is only logged, so the mod still starts without this hook.
                h.Patch(AccessTools.Method(typeof(Il2CppScheduleOne.Economy.Dealer), "SplitItemSlot"),
                    prefix: new HarmonyMethod(typeof(DealerSplit), nameof(SplitPrefix)));
            }
            catch (Exception ex) { ZenroLix.Kit.Log?.Warning("Brand It: couldn't hook Dealer.SplitItemSlot (" + ex.Message + ")."); }
        }

        // What a pack splits into, or null.
        internal static string Smaller(string plainId)
            => (plainId ?? "").ToLowerInvariant() == "jar" ? "baggie"
             : (plainId ?? "").ToLowerInvariant() == "brick" ? "jar" : null;

        // The game's own packaging with that id, or null.
        internal static Il2CppScheduleOne.Product.Packaging.PackagingDefinition Def(string id)
        {
            // Returns null when the registry has no such item, when the item is not packaging, or
            // when the lookup throws.
            try { return Il2CppScheduleOne.Registry.GetItem(id)?.TryCast<Il2CppScheduleOne.Product.Packaging.PackagingDefinition>(); }
            catch { return null; }
        }

        /// <summary>
        /// As a Harmony prefix, returning true lets the game's own split run and returning false
        /// skips it. Anything other than a branded pack that has a smaller pack with a positive
        /// quantity falls back to the game.
        /// </summary>
        private static bool SplitPrefix(Il2CppScheduleOne.Economy.Dealer __instance, Il2CppScheduleOne.ItemFramework.ItemSlot slot)
        {
            try
            {
                var pi = slot?.ItemInstance?.TryCast<Il2CppScheduleOne.Product.ProductItemInstance>();
                if (pi == null || !Packs.IsBranded(pi.PackagingID)) return true;
                var me = Packs.OfBranded(pi.PackagingID);
                var smaller = Smaller(me?.Plain?.ID);
                if (me == null || smaller == null) return true;
                // Prefers the branded version of the smaller pack, then the game's plain packaging
                // with that id.
                var def = Packs.OfPlain(smaller)?.Def ?? Def(smaller);
                if (def == null || def.Quantity <= 0) return true;

                // The branded definition's quantity is used when positive, otherwise the plain
                // pack's. If a pack of 20 splits into packs of 5, parts is 4. Integer division
                // rounds down, and the Max keeps at least one part.
                int many = me.Def.Quantity > 0 ? me.Def.Quantity : me.Plain.Quantity;
                int parts = Math.Max(1, many / def.Quantity);

                // The same product, counted in the smaller pack.
                var pi2 = ((Il2CppScheduleOne.ItemFramework.ItemInstance)pi.GetCopy(parts)).TryCast<Il2CppScheduleOne.Product.ProductItemInstance>();
                if (pi2 == null) return true;
                pi2.SetPackaging(def);
                // One pack is removed from the slot and a single stack of parts smaller packs is
                // added to the dealer's inventory. Returning false then skips the game's split.
                slot.ChangeQuantity(-1, false);
                __instance.AddItemToInventory(pi2);
                Splits++;
                return false;
            }
            catch (Exception ex)
            {
                ZenroLix.Kit.Log?.Warning("Brand It: dealer split failed (" + ex.Message + ").");
                return true;
            }
        }
    }
}
