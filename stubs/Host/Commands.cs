// The host's commands: the frames, the save's lifecycle (load, save, menu, quit), and what a
// player does (keys, typing, the mouse, looking and moving, equipping, buying) or reads (where it
// stands, the pockets, the cash, notifications, texts and what the last GUI pass drew). README
// lists them.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using MelonLoader;
using MelonLoader.Utils;
using S1API.Lifecycle;
using StandIn;
using UnityEngine;

namespace Host
{
    public static partial class Program
    {
        static bool s_guest;

        /// <summary>Start options: --guest joins a host's game; --companion LEVEL [--companion-dev] loads the companion mod;
        /// --input-system makes every UnityEngine.Input read throw, as in a game with the Input System only.</summary>
        static void Options(System.Collections.Generic.List<string> args)
        {
            s_guest = args.Contains("--guest");
            Engine.LegacyInputThrows = args.Contains("--input-system");
            int at = args.IndexOf("--companion");
            if (at >= 0) Companion(at + 1 < args.Count ? int.Parse(args[at + 1]) : 3, args.Contains("--companion-dev"));
        }

        /// <summary>Loads the companion mod's assembly and sets what it would read from its own settings and folder (a song).</summary>
        static void Companion(int level, bool dev)
        {
            Assembly a = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "EldeLio.Schedule2.dll"));
            Type api = a.GetType("HoldTheFort.FortifyApi");
            api.GetProperty("Level").SetValue(null, level);
            api.GetProperty("DevKeys").SetValue(null, dev);
            ((System.Collections.IList)api.GetField("Songs").GetValue(null)).Add(("Song 1", AudioClip.Create("Song 1", 44100, 1, 44100, false)));
            Console.WriteLine("Companion loaded (level " + level + ")");
        }

        /// <summary>The main menu: the game's start, before any save, shown for a frame as the game shows it for many.</summary>
        static void Menu() { World.Boot(); Frame(); }

        static void Frame()
        {
            Engine.Step(FrameTime);
            World.Tick(FrameTime);
            s_mod.OnUpdate();
            MelonCoroutines.Step();
            Engine.BeginGui();
            // Calls OnGUI once per frame, right after OnUpdate and the coroutine step. In Unity,
            // OnGUI runs once per GUI event (layout, repaint and input), which can be several
            // times a frame, and MelonLoader passes each of those calls on to the mod.
            try { s_mod.OnGUI(); }
            finally { Engine.EndGui(); Engine.EndFrame(); }
        }

        static void Frames(int n) { for (int i = 0; i < n; i++) Frame(); }

        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        static Vector3 V(string[] a, int i) => new Vector3(F(a[i]), F(a[i + 1]), F(a[i + 2]));
        static KeyCode Key(string name) => Enum.Parse<KeyCode>(name, true);
        static int Button(string name) => name == null || name == "left" ? 0 : name == "right" ? 1 : int.Parse(name);

        static string SaveFolder(string slot) => Path.Combine(Path.GetDirectoryName(MelonEnvironment.UserDataDirectory), "Saves", slot);

        /// <summary>A save load: the slot's folder keeps the date it was created, and the world is built.</summary>
        static void Load(string slot)
        {
            if (World.IsBuilt) Leave();
            string folder = SaveFolder(slot), stamp = Path.Combine(folder, "Created.txt");
            Directory.CreateDirectory(folder);
            if (!File.Exists(stamp)) File.WriteAllText(stamp, DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
            var created = new Il2CppSystem.DateTime(long.Parse(File.ReadAllText(stamp), CultureInfo.InvariantCulture), Il2CppSystem.DateTimeKind.Utc);
            World.Build(folder, created, !s_guest);
            GameLifecycle.RaiseLoadComplete();
            Console.WriteLine("Loaded " + slot + (s_guest ? " as a guest" : ""));
        }

        static void Leave()
        {
            GameLifecycle.RaisePreSceneChange();
            World.TearDown();
            Console.WriteLine("Main menu");
        }

        // Each part of the game the player acts on adds its commands in a file of its own.
        static partial void RegisterPlacing();
        static partial void RegisterStudio();
        static partial void RegisterDeals();
        static partial void RegisterCoop();
        static partial void RegisterKits();

        static void Register()
        {
            RegisterPlacing(); RegisterStudio(); RegisterDeals(); RegisterCoop(); RegisterKits();
            On("frame", a => Frames(a.Length > 0 ? int.Parse(a[0]) : 1));
            On("wait", a => Frames((int)Math.Ceiling(F(a[0]) / FrameTime)));
            On("load", a => Load(a[0]));
            On("new", a => { if (World.IsBuilt) Leave(); if (Directory.Exists(SaveFolder(a[0]))) Directory.Delete(SaveFolder(a[0]), true); Load(a[0]); });
            On("save", a => { GameLifecycle.RaiseSaveStart(); World.Save(); Console.WriteLine("Saved"); });
            On("menu", a => Leave());
            On("quit", a => s_quit = true);

            On("press", a => Engine.Tap(Key(a[0])));
            On("hold", a => Engine.KeyDown(Key(a[0])));
            On("release", a => Engine.KeyUp(Key(a[0])));
            On("type", a => Engine.Type(string.Join(" ", a)));
            On("mouse", a => Engine.MouseToGui(F(a[0]), F(a[1])));
            On("click", a => { if (a.Length >= 2) Engine.MouseToGui(F(a[0]), F(a[1])); Engine.Click(0); });
            On("mousedown", a => Engine.MouseDown(Button(a.FirstOrDefault())));
            On("mouseup", a => Engine.MouseUp(Button(a.FirstOrDefault())));

            On("aim", a => PlayerCamera.Instance.LookAt(V(a, 0)));
            On("goto", a => PlayerMovement.Instance.Teleport(V(a, 0), PlayerMovement.Instance.transform.rotation, false));
            On("where", a => Console.WriteLine("Player at " + PlacingPoint(PlayerMovement.Instance.transform.position) + " facing " + PlacingNumber(PlayerMovement.Instance.transform.eulerAngles.y)));
            On("equip", a => Equip(a[0]));
            On("buy", a => Buy(a[0], a[1], a.Length > 2 ? int.Parse(a[2]) : 1));

            On("inv", a => Inventory());
            On("cash", a => Console.WriteLine("Cash: $" + World.Cash.ToString("0.##", CultureInfo.InvariantCulture)));
            On("notes", a => { foreach (var n in World.Notifications) Console.WriteLine("Notification: " + n); });
            On("texts", a => { foreach (var (who, m) in World.Texts) Console.WriteLine("Text from " + who + ": " + m.text); });
            On("screen", a => { foreach (GuiEntry e in Engine.LastGui) if (!string.IsNullOrEmpty(e.Text) || e.Kind == "picture" || !string.IsNullOrEmpty(e.TextureName)) Console.WriteLine("Screen: " + e); });
        }

        static void Equip(string id)
        {
            PlayerInventory inv = PlayerInventory.Instance;
            int i = int.TryParse(id, out int n) ? n : inv.hotbarSlots.IndexOf(inv.hotbarSlots.ToArray().FirstOrDefault(s => s.ItemInstance?.ID == id));
            inv.SetEquippedSlotIndex(i);
            Console.WriteLine(i < 0 ? "Nothing to equip: " + id : "Equipped slot " + i + ": " + inv.equippedSlot.ItemInstance?.ID);
        }

        static void Buy(string shop, string item, int quantity)
        {
            var s = World.FindShop(shop);
            if (s == null) { Console.WriteLine("No shop: " + shop); return; }
            var listing = s.GetListing(item);
            bool ok = s.Buy(item, quantity, out string message);
            Console.WriteLine((ok ? "Bought " : "Couldn't buy ") + quantity + " " + item + " at " + s.ShopName
                + (listing == null ? "" : " for $" + listing.Price.ToString("0.##", CultureInfo.InvariantCulture) + " each") + (string.IsNullOrEmpty(message) ? "" : ": " + message));
        }

        static void Inventory()
        {
            var slots = PlayerInventory.Instance.hotbarSlots;
            for (int i = 0; i < slots.Count; i++)
            {
                ItemInstance it = slots[i].ItemInstance;
                string pack = (it as ProductItemInstance)?.PackagingID;
                Console.WriteLine("Slot " + i + ": " + (it == null ? "empty" : it.ID + " x" + it.Quantity + (string.IsNullOrEmpty(pack) ? "" : " in " + pack) + " (" + it.Definition?.Name + ")"));
            }
        }
    }
}
