// Stand-in for the game's content and its main scene, for the console host: Boot makes what the
// game holds from its start (the item registry with its items and models, input, the load
// manager, the lobby, the render pipeline), Build makes the world a save load builds (player, property, stations,
// customers and a dealer, shops, managers), Save keeps the player's cash and hotbar in the save
// folder, and TearDown unloads the world. The rest lets the host act as the player, the NPCs and
// the other side of a co-op session, through the game's own methods.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Il2CppFishNet;
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.Instancing;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Packaging;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Shop;
using Il2CppScheduleOne.UI.Stations;
using Il2CppScheduleOne.Variables;
using Il2CppScheduleOne.Weather;
using Il2CppSteamworks;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class World
    {
        public const string DansHardware = "Dan's Hardware";
        public const string HandyHanks = "Handy Hank's Hardware";
        /// <summary>The lobby this player opens as host, the one a guest joins, and that lobby's host.</summary>
        public const ulong LobbyId = 109775240000000001UL;
        public const ulong HostsLobbyId = 109775240000000002UL;
        public const ulong HostId = 76561198000000002UL;
        public static ulong LocalId => SteamUser.GetSteamID().m_SteamID;

        /// <summary>Cash a new save starts with.</summary>
        public static float StartCash = 5000f;
        public static bool IsBuilt { get; private set; }
        public static bool IsHost { get; private set; } = true;
        public static string SavePath { get; private set; }

        // The built world's parts.
        public static Il2CppScheduleOne.Property.Property Property { get; private set; }
        public static PackagingStation Station { get; private set; }
        public static PackagingStationCanvas StationCanvas => PackagingStationCanvas.Instance;
        public static BrickPress Press { get; private set; }
        public static Dealer Dealer { get; private set; }
        public static readonly List<Customer> Customers = new List<Customer>();

        static GameObject s_game, s_prefabs;
        static readonly Dictionary<ulong, Player> s_remote = new Dictionary<ulong, Player>();
        static readonly List<PlayerData.SlotData> s_pending = new List<PlayerData.SlotData>();

        // ---- the game's start ----------------------------------------------------------------

        /// <summary>What the game holds from its start, kept across loads: registry and items, input, loading, lobby, render pipeline.</summary>
        public static void Boot()
        {
            if (s_game != null) return;
            s_game = new GameObject("Game");
            Object.DontDestroyOnLoad(s_game);
            s_game.AddComponent<Registry>();
            s_game.AddComponent<GameInput>();
            s_game.AddComponent<LoadManager>();
            s_game.AddComponent<LoadingScreen>();
            s_game.AddComponent<Il2CppScheduleOne.Networking.Lobby>();
            s_prefabs = new GameObject("Prefabs");
            s_prefabs.transform.SetParent(s_game.transform, false);
            s_prefabs.SetActive(false);
            RegisterItems();
            // The render pipeline: its renderer's features, one of them the rain.
            var renderer = new ScriptableRendererData();
            foreach (string feature in new[] { "ScreenSpaceAmbientOcclusion", "RainDrops" })
                renderer.rendererFeatures.Add(new ScriptableRendererFeature { name = feature });
            GraphicsSettings.currentRenderPipeline = new UniversalRenderPipelineAsset { m_RendererDataList = new[] { renderer } };
        }

        static void RegisterItems()
        {
            PackagingDefinition baggie = Pack("baggie", "Baggie", 1, 1f, 20, new Color(0.85f, 0.9f, 0.95f, 0.6f),
                empty: new[] { P("Body", 0.1f, 0.14f, 0.004f, 0f, 0.07f, 0f) },
                full: new[] { P("Body_Half_Front", 0.1f, 0.14f, 0.012f, 0f, 0.07f, 0.006f), P("Body_Half_Back", 0.1f, 0.14f, 0.012f, 0f, 0.07f, -0.006f), P("Seal", 0.1f, 0.008f, 0.026f, 0f, 0.142f, 0f) },
                emptyStored: new[] { P("Body", 0.1f, 0.004f, 0.14f, 0f, 0.002f, 0f) },
                fullStored: new[] { P("Body_Half_Bottom", 0.1f, 0.012f, 0.14f, 0f, 0.006f, 0f), P("Body_Half_Top", 0.1f, 0.012f, 0.14f, 0f, 0.018f, 0f) });
            PackagingDefinition jar = Pack("jar", "Jar", 5, 3f, 20, new Color(0.7f, 0.85f, 0.8f, 0.5f),
                empty: new[] { P("Jar", 0.08f, 0.11f, 0.08f, 0f, 0.055f, 0f), P("Lid", 0.086f, 0.02f, 0.086f, 0f, 0.12f, 0f) },
                full: new[] { P("Jar", 0.08f, 0.11f, 0.08f, 0f, 0.055f, 0f), P("Lid", 0.086f, 0.02f, 0.086f, 0f, 0.12f, 0f), P("Contents", 0.07f, 0.08f, 0.07f, 0f, 0.045f, 0f) },
                emptyStored: null, fullStored: null);
            PackagingDefinition brick = Pack("brick", "Brick", 20, 10f, 10, new Color(0.55f, 0.45f, 0.3f, 1f),
                empty: new[] { P("Wrapping", 0.22f, 0.004f, 0.14f, 0f, 0.002f, 0f) },
                full: new[] { P("Wrapping", 0.2f, 0.065f, 0.12f, 0f, 0.0325f, 0f), P("Product", 0.19f, 0.06f, 0.11f, 0f, 0.0325f, 0f) },
                emptyStored: null, fullStored: null);

            Storable<BuildableItemDefinition>("grandfatherclock", "Grandfather Clock", 1500f, 1, EItemCategory.Furniture, new Color(0.4f, 0.25f, 0.12f), P("Case", 0.5f, 2f, 0.3f, 0f, 1f, 0f), stored: false);
            var rack = Storable<BuildableItemDefinition>("largestoragerack", "Large Storage Rack", 100f, 10, EItemCategory.Furniture, new Color(0.5f, 0.5f, 0.55f), P("Frame", 1.8f, 2f, 0.6f, 0f, 1f, 0f), stored: false);
            rack.ShopCategories.Add(new ShopListing.CategoryInstance(EShopCategory.Furniture));
            rack.ShopCategories.Add(new ShopListing.CategoryInstance(EShopCategory.Storage));
            rack.BuildSoundType = BuildableItemDefinition.EBuildSoundType.Metal;
            Storable<StorableItemDefinition>("paracetamol", "Paracetamol", 5f, 20, EItemCategory.Consumable, new Color(0.9f, 0.9f, 0.95f), P("Box", 0.06f, 0.1f, 0.03f, 0f, 0.05f, 0f));
            Storable<StorableItemDefinition>("flumedicine", "Flu Medicine", 8f, 20, EItemCategory.Consumable, new Color(0.8f, 0.3f, 0.2f), P("Bottle", 0.05f, 0.12f, 0.05f, 0f, 0.06f, 0f));
            Storable<StorableItemDefinition>("cuke", "Cuke", 2f, 20, EItemCategory.Consumable, new Color(0.3f, 0.7f, 0.3f), P("Can", 0.066f, 0.12f, 0.066f, 0f, 0.06f, 0f));
            Storable<StorableItemDefinition>("energydrink", "Energy Drink", 6f, 20, EItemCategory.Consumable, new Color(0.2f, 0.4f, 0.9f), P("Can", 0.066f, 0.12f, 0.066f, 0f, 0.06f, 0f));

            brick.Icon = null; // the brick has no icon of its own: it is drawn from the model when shown
            var packs = new Il2CppReferenceArray<PackagingDefinition>(new[] { baggie, jar, brick });
            Product("ogkush", "OG Kush", 38f, new Color(0.35f, 0.6f, 0.25f), packs);
            Product("greencrack", "Green Crack", 43f, new Color(0.5f, 0.75f, 0.2f), packs);
        }

        // ---- a save load ---------------------------------------------------------------------

        /// <summary>
        /// Builds the world a save load builds, as the host (or solo) or as a guest joining a host's
        /// lobby, and marks the game loaded. The player's cash and hotbar come from the save folder
        /// when Save wrote them there, else the player starts with StartCash and some product and packs.
        /// </summary>
        public static void Build(string savePath, Il2CppSystem.DateTime created, bool isHost = true, int slot = 1)
        {
            Boot();
            if (IsBuilt) TearDown();
            IsHost = isHost;
            SavePath = savePath;
            // FishNet's InstanceFinder.IsServer and IsClient are read-only and follow the running
            // NetworkManager. In this stub they are set directly, so the host or guest role is
            // whatever Build is passed, with no network started.
            InstanceFinder.IsServer = isHost;
            InstanceFinder.IsClient = true;
            MSGConversation.s_Sent.Clear();

            var managers = new GameObject("Managers");
            managers.AddComponent<MoneyManager>().cashBalance = StartCash;
            ProductManager products = managers.AddComponent<ProductManager>();
            foreach (ItemDefinition d in Registry.Instance.GetAllItems())
                if (d.TryCast<ProductDefinition>() is ProductDefinition p) products.AllProducts.Add(p);
            managers.AddComponent<VariableDatabase>();
            managers.AddComponent<NPCManager>();
            managers.AddComponent<Il2CppScheduleOne.GameTime.TimeManager>();
            BuildManager build = managers.AddComponent<BuildManager>();
            build.ghostMaterial_White = Mat("GhostWhite", new Color(1f, 1f, 1f, 0.35f));
            build.ghostMaterial_Red = Mat("GhostRed", new Color(1f, 0.2f, 0.2f, 0.35f));
            var hud = new GameObject("HUD");
            Hud<NotificationsManager>(hud, "Notifications");
            Hud<DealCompletionPopup>(hud, "DealCompletionPopup");
            Hud<StorageMenu>(hud, "StorageMenu");
            Hud<PackagingStationCanvas>(hud, "PackagingStationCanvas");

            BuildProperty();
            BuildPlayer();
            BuildStations();
            BuildNpcs();
            NewShop(DansHardware, "dans_hardware", new Vector3(60f, 0f, 0f), "largestoragerack", "grandfatherclock", "baggie", "jar");
            NewShop(HandyHanks, "handy_hanks_hardware", new Vector3(-60f, 0f, 0f), "largestoragerack", "grandfatherclock", "baggie", "jar", "brick");
            BuildScenery();

            if (!isHost && (SteamLobby.Id == 0 || SteamLobby.Owner == LocalId)) SteamLobby.Create(HostsLobbyId, HostId, "Host");
            foreach (ulong m in SteamLobby.Members) if (m != LocalId) AddRemotePlayer(m);

            LoadPlayer();
            LoadManager lm = LoadManager.Instance;
            lm.ActiveSaveInfo = new SaveInfo(savePath, slot, "Organisation", created);
            lm.LoadedGameFolderPath = savePath;
            lm.IsGameLoaded = true;
            Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;   // first person: the cursor is locked until a menu frees it
            IsBuilt = true;
        }

        /// <summary>The game's own save: the player's cash and hotbar into the save folder (the host's only).</summary>
        public static void Save()
        {
            if (!IsBuilt || !IsHost || string.IsNullOrEmpty(SavePath)) return;
            var data = new PlayerData { Cash = MoneyManager.Instance.cashBalance };
            var slots = PlayerInventory.Instance.hotbarSlots;
            for (int i = 0; i < slots.Count; i++)
            {
                ItemInstance it = slots[i].ItemInstance;
                if (it != null) data.Slots.Add(new PlayerData.SlotData { Slot = i, ID = it.ID, Quantity = it.Quantity, PackagingID = (it as ProductItemInstance)?.PackagingID });
            }
            data.Slots.AddRange(s_pending);
            Directory.CreateDirectory(SavePath);
            File.WriteAllText(Path.Combine(SavePath, "Player.json"), JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
        }

        /// <summary>Leaves the save: the world is unloaded and the game is no longer loaded.</summary>
        public static void TearDown()
        {
            if (!IsBuilt) return;
            // UnityEngine.Object has no UnloadScene method. In Unity, scenes are unloaded through
            // SceneManager, so this call exists only in the stub.
            Object.UnloadScene();
            LoadManager lm = LoadManager.Instance;
            lm.IsGameLoaded = false;
            lm.ActiveSaveInfo = null;
            lm.LoadedGameFolderPath = null;
            InstanceFinder.IsServer = InstanceFinder.IsClient = false;
            if (!IsHost) SteamLobby.Leave();
            s_remote.Clear();
            s_pending.Clear();
            Customers.Clear();
            Property = null; Station = null; Press = null; Dealer = null;
            IsBuilt = false;
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;      // the main menu's pointer
        }

        /// <summary>One frame of the world: NPCs walk, and saved items whose definitions have since been registered are put back.</summary>
        public static void Tick(float deltaTime)
        {
            if (!IsBuilt) return;
            foreach (NPCMovement m in Object.FindObjectsOfType<NPCMovement>()) m.Move(deltaTime);
            if (s_pending.Count > 0) s_pending.RemoveAll(Restore);
        }

        // ---- looking things up ---------------------------------------------------------------

        static bool Named(NPC n, string name) => n != null && name != null &&
            (string.Equals(n.ID, name, StringComparison.OrdinalIgnoreCase) || string.Equals(n.FirstName, name, StringComparison.OrdinalIgnoreCase) || string.Equals(n.fullName, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>An NPC by id, first name or full name (any case).</summary>
        public static NPC FindNpc(string name)
        {
            foreach (NPC n in NPCManager.NPCRegistry) if (Named(n, name)) return n;
            return null;
        }

        public static Customer FindCustomer(string name) => FindNpc(name)?.GetComponent<Customer>();

        /// <summary>A shop by its name, or a part of it (any case).</summary>
        public static ShopInterface FindShop(string name)
        {
            ShopInterface[] all = Object.FindObjectsOfType<ShopInterface>();
            return all.FirstOrDefault(s => string.Equals(s.ShopName, name, StringComparison.OrdinalIgnoreCase))
                ?? all.FirstOrDefault(s => name != null && s.ShopName.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>The player's hotbar slot (0-based).</summary>
        public static ItemSlot Slot(int index) => PlayerInventory.Instance.hotbarSlots[index];

        // ---- acting as the player and the NPCs -----------------------------------------------

        /// <summary>Moves up to quantity from one slot to another (inventory, station, press, dealer); returns how many moved.</summary>
        public static int Move(ItemSlot from, ItemSlot to, int quantity)
        {
            if (from?.ItemInstance == null || to == null || ReferenceEquals(from, to)) return 0;
            int n = Math.Min(Math.Min(quantity, from.Quantity), to.GetCapacityForItem(from.ItemInstance));
            if (n <= 0) return 0;
            to.AddItem(from.ItemInstance.GetCopy(n));
            from.ChangeQuantity(-n);
            return n;
        }

        /// <summary>Takes what a slot holds into the player's inventory, as much as fits; returns how many.</summary>
        public static int Collect(ItemSlot from)
        {
            PlayerInventory inv = PlayerInventory.Instance;
            if (from?.ItemInstance == null || inv == null) return 0;
            int n = from.Quantity;
            while (n > 0 && !inv.CanItemFitInInventory(from.ItemInstance, n)) n--;
            if (n <= 0) return 0;
            inv.AddItemToInventory(from.ItemInstance.GetCopy(n));
            from.ChangeQuantity(-n);
            return n;
        }

        /// <summary>
        /// The handover screen: takes quantity from each picked slot (the player's hotbar, or the
        /// dealer's slots when a dealer delivers) and hands it to the customer for its offered
        /// contract, or for a direct sale at market value when it has none. Returns the contract.
        /// </summary>
        public static Contract Handover(Customer customer, Dealer dealer, params (int slot, int quantity)[] picks)
        {
            if (customer == null) return null;
            IList<ItemSlot> slots = dealer != null ? dealer.ItemSlots.ToArray() : PlayerInventory.Instance.hotbarSlots.ToArray();
            var items = new Il2CppSystem.Collections.Generic.List<ItemInstance>();
            foreach ((int slot, int quantity) in picks)
            {
                ItemSlot s = slot >= 0 && slot < slots.Count ? slots[slot] : null;
                int n = s?.ItemInstance == null ? 0 : Math.Min(quantity, s.Quantity);
                if (n <= 0) continue;
                items.Add(s.ItemInstance.GetCopy(n));
                s.ChangeQuantity(-n);
            }
            if (items.Count == 0) return null;
            Contract contract = customer.OfferedContract;
            if (contract == null)
            {
                ProductItemInstance first = items.ToArray().OfType<ProductItemInstance>().FirstOrDefault();
                ProductDefinition product = first?.Definition?.TryCast<ProductDefinition>();
                int units = items.ToArray().OfType<ProductItemInstance>().Sum(p => p.Amount);
                contract = new Contract(customer, product, units, Mathf.Round(units * (product != null ? product.MarketValue : 0f)));
            }
            contract.Dealer = dealer;
            customer.ProcessHandover(contract, items, dealer == null);
            return contract;
        }

        public static Contract Handover(Customer customer, int slot, int quantity) => Handover(customer, null, (slot, quantity));

        /// <summary>Pulls the press's handle: presses a brick when there is product enough. With a worker, an NPC is at the press.</summary>
        public static bool PressBrick(BrickPress press = null, NPC worker = null)
        {
            press ??= Press;
            if (press == null || !press.HasSufficientProduct(out ProductItemInstance product)) return false;
            NetworkObject was = press.NPCUserObject;
            press.NPCUserObject = worker != null ? worker.GetComponent<NetworkObject>() : null;
            try { press.CompletePress(product); }
            finally { press.NPCUserObject = was; }
            return true;
        }

        // ---- the other side of a co-op session -----------------------------------------------

        /// <summary>A player joins this player's lobby (made on the first join when there is none).</summary>
        public static void JoinLobby(ulong memberId, string name)
        {
            if (SteamLobby.Id == 0) SteamLobby.Create(LobbyId, LocalId, "You");
            SteamLobby.Join(memberId, name);
            if (IsBuilt) AddRemotePlayer(memberId);
        }

        public static void LeaveLobby(ulong memberId)
        {
            SteamLobby.Remove(memberId);
            if (s_remote.TryGetValue(memberId, out Player p)) { if (p != null) Object.Destroy(p.gameObject); s_remote.Remove(memberId); }
        }

        /// <summary>What another member publishes as its member data.</summary>
        public static void SetMemberData(ulong memberId, string key, string value) => SteamLobby.SetMemberData(memberId, key, value);

        /// <summary>What the lobby's owner (the host, when this player is a guest) publishes as lobby data.</summary>
        public static void SetLobbyData(string key, string value) { if (SteamLobby.Id != 0) SteamLobby.Data[key] = value ?? ""; }

        public static IReadOnlyList<ulong> LobbyMembers => SteamLobby.Members;
        public static string MemberName(ulong memberId) => SteamLobby.Names.TryGetValue(memberId, out string n) ? n : memberId.ToString();
        public static IReadOnlyDictionary<string, string> LobbyData => SteamLobby.Data;

        /// <summary>What this player published as its own member data.</summary>
        public static IReadOnlyDictionary<string, string> MyMemberData =>
            SteamLobby.MemberData.TryGetValue(LocalId, out var d) ? d : new Dictionary<string, string>();

        /// <summary>A guest's SendValue arriving at this host.</summary>
        public static void DeliverFromGuest(string variableName, string value) => VariableDatabase.Instance?.ArriveFromGuest(variableName, value);

        /// <summary>The host's broadcast arriving at this guest.</summary>
        public static void DeliverFromHost(string variableName, string value) => VariableDatabase.Instance?.ArriveFromHost(variableName, value);

        /// <summary>What this side sent through the variable database.</summary>
        public static IReadOnlyList<(string to, string variableName, string value)> Sent =>
            VariableDatabase.Instance != null ? VariableDatabase.Instance.Sent : new List<(string, string, string)>();

        static void AddRemotePlayer(ulong memberId)
        {
            if (s_remote.TryGetValue(memberId, out Player had) && had != null) return;
            var go = new GameObject("Player " + MemberName(memberId));
            go.transform.position = new Vector3(2f + s_remote.Count, 0f, -2f);
            Player p = go.AddComponent<Player>();
            p.PlayerName = MemberName(memberId);
            s_remote[memberId] = p;
        }

        // ---- readable state ------------------------------------------------------------------

        /// <summary>Every text sent in a phone conversation since the load, oldest first.</summary>
        public static IEnumerable<(string contact, Message message)> Texts => MSGConversation.s_Sent.Select(e => (e.conversation.contactName, e.message));

        public static IReadOnlyList<NotificationsManager.Notification> Notifications =>
            NotificationsManager.Instance != null ? NotificationsManager.Instance.Notifications : new List<NotificationsManager.Notification>();

        public static float Cash => MoneyManager.Instance != null ? MoneyManager.Instance.cashBalance : 0f;

        // ---- building the world --------------------------------------------------------------

        static T Hud<T>(GameObject hud, string name) where T : Component
        {
            var go = new GameObject(name);
            go.transform.SetParent(hud.transform, false);
            return go.AddComponent<T>();
        }

        static void BuildProperty()
        {
            var root = new GameObject("Barn");
            var prop = root.AddComponent<Il2CppScheduleOne.Property.Property>();
            prop.PropertyName = "Barn";
            prop.PropertyCode = "barn";
            var grid = new GameObject("Grid");
            grid.transform.SetParent(root.transform, false);
            prop.Grids.Add(grid.AddComponent<Il2CppScheduleOne.Tiles.Grid>());
            BoxCollider bounds = Box(root.transform, "PropertyBounds", new Vector3(0f, 2.5f, 0f), new Vector3(24f, 5f, 24f), visible: false);
            prop.propertyBoundsColliders = new Il2CppReferenceArray<BoxCollider>(new[] { bounds });
            Box(root.transform, "Floor", new Vector3(0f, -0.05f, 0f), new Vector3(30f, 0.1f, 30f), visible: true);
            Box(root.transform, "Wall", new Vector3(0f, 1.5f, 4f), new Vector3(12f, 3f, 0.2f), visible: true);
            prop.SetOwned();
            Property = prop;
        }

        static void BuildPlayer()
        {
            var go = new GameObject("Player");
            Player player = go.AddComponent<Player>();
            player.PlayerName = "You";
            Player.Local = player;
            go.AddComponent<PlayerMovement>();
            go.AddComponent<PlayerInventory>();
            var eye = new GameObject("Main Camera") { tag = "MainCamera" };
            eye.transform.SetParent(go.transform, false);
            eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            eye.AddComponent<Camera>();
            eye.AddComponent<PlayerCamera>();
        }

        static void BuildStations()
        {
            var st = new GameObject("PackagingStation");
            st.transform.SetPositionAndRotation(new Vector3(-4f, 0f, 1f), Quaternion.Euler(0f, -90f, 0f));
            Box(st.transform, "Table", new Vector3(0f, 0.5f, 0f), new Vector3(1.2f, 1f, 0.6f), visible: true);
            Station = st.AddComponent<PackagingStation>();
            var stand = new GameObject("StandPoint");
            stand.transform.SetParent(st.transform, false);
            stand.transform.localPosition = new Vector3(0f, 0f, -1.2f);
            Station.StandPoint = stand.transform;

            var pr = new GameObject("BrickPress");
            pr.transform.SetPositionAndRotation(new Vector3(-4f, 0f, -2f), Quaternion.Euler(0f, -90f, 0f));
            Box(pr.transform, "Frame", new Vector3(0f, 0.6f, 0f), new Vector3(0.8f, 1.2f, 0.6f), visible: true);
            Press = pr.AddComponent<BrickPress>();
            Press.BrickPackaging = Registry.GetItem<PackagingDefinition>("brick");
        }

        static void BuildNpcs()
        {
            Customer kyle = NewCustomer("kyle_cooper", "Kyle", "Cooper", EMapRegion.Northtown, new Vector3(16f, 0f, 2f), true);
            Customer beth = NewCustomer("beth_penn", "Beth", "Penn", EMapRegion.Northtown, new Vector3(16f, 0f, 5f), true);
            Customer chloe = NewCustomer("chloe_bowers", "Chloe", "Bowers", EMapRegion.Northtown, new Vector3(18f, 0f, -2f), false);
            Customer ludwig = NewCustomer("ludwig_meyer", "Ludwig", "Meyer", EMapRegion.Westville, new Vector3(30f, 0f, 10f), false);
            Dealer = NewNpc<Dealer>("benji_coleman", "Benji", "Coleman", EMapRegion.Northtown, new Vector3(16f, 0f, -6f), true);
            Connect(kyle.NPC, beth.NPC);
            Connect(beth.NPC, chloe.NPC);
            Connect(chloe.NPC, ludwig.NPC);
            Connect(Dealer, kyle.NPC);
        }

        static Customer NewCustomer(string id, string first, string last, EMapRegion region, Vector3 at, bool unlocked)
        {
            Customer c = NewNpc<NPC>(id, first, last, region, at, unlocked).gameObject.AddComponent<Customer>();
            Customers.Add(c);
            return c;
        }

        static T NewNpc<T>(string id, string first, string last, EMapRegion region, Vector3 at, bool unlocked) where T : NPC
        {
            var go = new GameObject(first + " " + last);
            go.transform.position = at;
            T npc = go.AddComponent<T>();
            npc.ID = id; npc.FirstName = first; npc.LastName = last; npc.Region = region;
            npc.RelationData.Unlocked = unlocked;
            go.AddComponent<NetworkObject>();
            go.AddComponent<NPCMovement>();
            go.AddComponent<NPCAnimation>().npc = npc;
            Box(go.transform, "Collider", new Vector3(0f, 0.9f, 0f), new Vector3(0.5f, 1.8f, 0.5f), visible: false);
            var body = new GameObject("Avatar");
            body.transform.SetParent(go.transform, false);
            body.AddComponent<AvatarAnimation>();
            body.AddComponent<Il2CppScheduleOne.AvatarFramework.Avatar>();
            Part(body.transform, P("Body", 0.45f, 1.75f, 0.3f, 0f, 0.875f, 0f), Mat("Skin_" + id, new Color(0.8f, 0.65f, 0.5f)));
            return npc;
        }

        static void Connect(NPC a, NPC b)
        {
            if (!a.RelationData.Connections.Contains(b)) a.RelationData.Connections.Add(b);
            if (!b.RelationData.Connections.Contains(a)) b.RelationData.Connections.Add(a);
        }

        static void NewShop(string name, string code, Vector3 at, params string[] ids)
        {
            var go = new GameObject(name);
            go.transform.position = at;
            ShopInterface shop = go.AddComponent<ShopInterface>();
            shop.ShopName = name;
            shop.ShopCode = code;
            foreach (string id in ids)
            {
                StorableItemDefinition item = Registry.GetItem<StorableItemDefinition>(id);
                if (item != null) shop.Listings.Add(new ShopListing { Item = item, Icon = item.Icon });
            }
        }

        /// <summary>Trees (instanced, with rustling trunks), a bush, rocks and the rain.</summary>
        static void BuildScenery()
        {
            var spots = new[] { new Vector3(8f, 0f, 8f), new Vector3(-8f, 0f, 8f), new Vector3(9f, 0f, -9f), new Vector3(20f, 0f, 0f), new Vector3(0f, 0f, 20f), new Vector3(-20f, 0f, -5f) };
            var im = new GameObject("InstancingManager").AddComponent<InstancingManager>();
            im.BackedInstanceObjects.Add(Instances("tree_oak", spots));
            im.BackedInstanceObjects.Add(Instances("rock_small", new[] { new Vector3(5f, 0f, -10f), new Vector3(-12f, 0f, 14f) }));
            var foliage = new GameObject("Foliage");
            for (int i = 0; i < spots.Length; i++)
            {
                var t = new GameObject("Tree_Oak_" + i);
                t.transform.SetParent(foliage.transform, false);
                t.transform.position = spots[i];
                t.AddComponent<FoliageRustleSound>();
                Box(t.transform, "Trunk", new Vector3(0f, 2f, 0f), new Vector3(0.5f, 4f, 0.5f), visible: true);
            }
            var bush = new GameObject("Bush_0");
            bush.transform.SetParent(foliage.transform, false);
            bush.transform.position = new Vector3(6f, 0f, 10f);
            bush.AddComponent<FoliageRustleSound>();

            var rain = new GameObject("RainController");
            rain.AddComponent<RainController>();
            Part(rain.transform, P("RainParticles", 40f, 0.01f, 40f, 0f, 20f, 0f), Mat("Rain", new Color(0.7f, 0.75f, 0.85f, 0.3f)));
            Part(rain.transform, P("RainSheet", 40f, 20f, 0.01f, 0f, 10f, 20f), Mat("Rain", new Color(0.7f, 0.75f, 0.85f, 0.3f)));
        }

        /// <summary>Instance data: one RGBAFloat pixel per instance, (x, y, z, 1 = shown).</summary>
        static InstanceObjectData Instances(string id, Vector3[] at)
        {
            var px = new float[at.Length * 4];
            for (int i = 0; i < at.Length; i++) { px[i * 4] = at[i].x; px[i * 4 + 1] = at[i].y; px[i * 4 + 2] = at[i].z; px[i * 4 + 3] = 1f; }
            var bytes = new byte[px.Length * 4];
            Buffer.BlockCopy(px, 0, bytes, 0, bytes.Length);
            var tex = new Texture2D(at.Length, 1, TextureFormat.RGBAFloat, false) { name = id + "_Positions" };
            tex.LoadRawTextureData(new Il2CppStructArray<byte>(bytes));
            tex.Apply();
            return new InstanceObjectData { Id = id, PositionData = tex, InstanceCount = at.Length };
        }

        static void LoadPlayer()
        {
            PlayerInventory inv = PlayerInventory.Instance;
            string file = string.IsNullOrEmpty(SavePath) ? null : Path.Combine(SavePath, "Player.json");
            if (file == null || !File.Exists(file))
            {
                inv.AddItemToInventory(Registry.GetItem("ogkush").GetDefaultInstance(40));
                inv.AddItemToInventory(Registry.GetItem("baggie").GetDefaultInstance(10));
                inv.AddItemToInventory(Registry.GetItem("jar").GetDefaultInstance(5));
                inv.AddItemToInventory(Registry.GetItem("greencrack").GetDefaultInstance(20));
                return;
            }
            PlayerData data = JsonSerializer.Deserialize<PlayerData>(File.ReadAllText(file));
            MoneyManager.Instance.cashBalance = data.Cash;
            foreach (PlayerData.SlotData s in data.Slots)
                if (!Restore(s)) s_pending.Add(s);
        }

        /// <summary>Puts a saved stack back in its slot; false while its definition isn't registered (yet).</summary>
        static bool Restore(PlayerData.SlotData s)
        {
            ItemDefinition def = Registry.GetItem(s.ID);
            PlayerInventory inv = PlayerInventory.Instance;
            if (def == null || inv == null) return false;
            PackagingDefinition pack = string.IsNullOrEmpty(s.PackagingID) ? null : Registry.GetItem<PackagingDefinition>(s.PackagingID);
            if (pack == null && !string.IsNullOrEmpty(s.PackagingID)) return false;
            ItemInstance it = def.GetDefaultInstance(s.Quantity);
            if (pack != null && it is ProductItemInstance p) p.SetPackaging(pack);
            if (s.Slot >= 0 && s.Slot < inv.hotbarSlots.Count && inv.hotbarSlots[s.Slot].IsEmpty) inv.hotbarSlots[s.Slot].SetStoredItem(it);
            else inv.AddItemToInventory(it);
            return true;
        }

        // ---- item definitions and their models ------------------------------------------------

        /// <summary>One box of a model: its name, size and centre.</summary>
        readonly struct Piece
        {
            public Piece(string name, Vector3 size, Vector3 at) { Name = name; Size = size; At = at; }
            public readonly string Name;
            public readonly Vector3 Size, At;
        }

        static Piece P(string name, float sx, float sy, float sz, float x, float y, float z) => new Piece(name, new Vector3(sx, sy, sz), new Vector3(x, y, z));

        static T Define<T>(string id, string name, int stack, EItemCategory category, Color color) where T : ItemDefinition, new()
        {
            var d = ScriptableObject.CreateInstance<T>();
            d.name = id; d.ID = id; d.Name = name; d.Description = name + ".";
            d.StackLimit = stack;
            d.Category = category;
            d.Icon = Icon(id, color);
            Registry.Instance.AddToRegistry(d);
            return d;
        }

        static PackagingDefinition Pack(string id, string name, int holds, float price, int stack, Color color, Piece[] empty, Piece[] full, Piece[] emptyStored, Piece[] fullStored)
        {
            var d = Define<PackagingDefinition>(id, name, stack, EItemCategory.Packaging, color);
            d.Quantity = holds;
            d.BasePurchasePrice = price;
            Material mat = Mat(id, color);
            d.Equippable = Model(id + "_Equippable", mat, empty).AddComponent<Equippable>();
            d.Equippable_Filled = Model(id + "_Equippable_Filled", mat, full).AddComponent<Equippable>();
            d.StoredItem = Stored(Model(id + "_Stored", mat, emptyStored ?? empty));
            d.StoredItem_Filled = Stored(Model(id + "_Stored_Filled", mat, fullStored ?? full));
            d.FunctionalPackaging = Model(id + "_Functional", mat, empty).AddComponent<FunctionalPackaging>();
            d.FunctionalPackaging.Definition = d;
            return d;
        }

        static T Storable<T>(string id, string name, float price, int stack, EItemCategory category, Color color, Piece body, bool stored = true) where T : StorableItemDefinition, new()
        {
            var d = Define<T>(id, name, stack, category, color);
            d.BasePurchasePrice = price;
            Material mat = Mat(id, color);
            d.Equippable = Model(id + "_Equippable", mat, body).AddComponent<Equippable>();
            if (stored) d.StoredItem = Stored(Model(id + "_Stored", mat, body));
            return d;
        }

        static void Product(string id, string name, float value, Color color, Il2CppReferenceArray<PackagingDefinition> packs)
        {
            var d = Define<ProductDefinition>(id, name, 20, EItemCategory.Product, color);
            d.MarketValue = value;
            d.BasePurchasePrice = value;
            d.ValidPackaging = packs;
            d.Equippable = Model(id + "_Equippable", Mat(id, color), P("Bud", 0.04f, 0.04f, 0.04f, 0f, 0.02f, 0f)).AddComponent<Equippable>();
        }

        /// <summary>A stored model taking a 1 x 1 tile footprint on storage.</summary>
        static StoredItem Stored(GameObject model)
        {
            StoredItem s = model.AddComponent<StoredItem>();
            s._coordinateFootprintTilePairs.Add(new CoordinateStorageFootprintTilePair { x = 0, y = 0 });
            return s;
        }

        /// <summary>An inert prefab: a root with one box mesh child per piece.</summary>
        static GameObject Model(string name, Material mat, params Piece[] pieces)
        {
            var root = new GameObject(name);
            root.transform.SetParent(s_prefabs.transform, false);
            foreach (Piece p in pieces) Part(root.transform, p, mat);
            return root;
        }

        static GameObject Part(Transform parent, Piece p, Material mat)
        {
            var go = new GameObject(p.Name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = p.At;
            go.AddComponent<MeshFilter>().sharedMesh = BoxMesh(p.Size);
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return go;
        }

        /// <summary>A collider box under parent, with a visible box mesh when asked.</summary>
        static BoxCollider Box(Transform parent, string name, Vector3 center, Vector3 size, bool visible)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            BoxCollider c = go.AddComponent<BoxCollider>();
            c.center = center;
            c.size = size;
            if (visible) Part(go.transform, new Piece(name + "_Mesh", size, center), Mat("Structure", new Color(0.6f, 0.6f, 0.6f)));
            return c;
        }

        static readonly Dictionary<Vector3, Mesh> s_boxes = new Dictionary<Vector3, Mesh>();

        /// <summary>A box mesh of the given size centred on its origin: 24 vertices, outward normals, a uv square per face.</summary>
        static Mesh BoxMesh(Vector3 size)
        {
            if (s_boxes.TryGetValue(size, out Mesh had) && had != null) return had;
            Vector3 half = size * 0.5f;
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var tri = new List<int>();
            foreach (Vector3 face in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
            {
                Vector3 u = Mathf.Abs(face.y) > 0.5f ? Vector3.forward : Vector3.up;
                Vector3 w = Vector3.Cross(u, face);
                int b = v.Count;
                v.Add(Vector3.Scale(face - u - w, half)); v.Add(Vector3.Scale(face - u + w, half));
                v.Add(Vector3.Scale(face + u + w, half)); v.Add(Vector3.Scale(face + u - w, half));
                for (int i = 0; i < 4; i++) n.Add(face);
                uv.Add(new Vector2(0f, 0f)); uv.Add(new Vector2(0f, 1f)); uv.Add(new Vector2(1f, 1f)); uv.Add(new Vector2(1f, 0f));
                tri.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
            }
            var m = new Mesh { name = "Box" };
            m.vertices = new Il2CppStructArray<Vector3>(v.ToArray());
            m.normals = new Il2CppStructArray<Vector3>(n.ToArray());
            m.uv = new Il2CppStructArray<Vector2>(uv.ToArray());
            m.triangles = new Il2CppStructArray<int>(tri.ToArray());
            m.RecalculateBounds();
            Object.DontDestroyOnLoad(m);
            return s_boxes[size] = m;
        }

        static readonly Dictionary<string, Material> s_mats = new Dictionary<string, Material>();

        static Material Mat(string name, Color color)
        {
            if (s_mats.TryGetValue(name, out Material had) && had != null) return had;
            Shader lit = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
            var m = new Material(lit) { name = name, color = color };
            Object.DontDestroyOnLoad(m);
            return s_mats[name] = m;
        }

        /// <summary>A flat icon in the item's colour with a darker rim.</summary>
        static Sprite Icon(string id, Color color)
        {
            const int size = 16;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = id + "_Icon" };
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    bool rim = x < 2 || y < 2 || x >= size - 2 || y >= size - 2;
                    tex.SetPixel(x, y, rim ? new Color(color.r * 0.6f, color.g * 0.6f, color.b * 0.6f, 1f) : new Color(color.r, color.g, color.b, 1f));
                }
            tex.Apply();
            Sprite s = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
            s.name = id + "_Icon";
            return s;
        }
    }
}
