/*
 * Static settings and extension points that item code reads: mods change the defaults, subscribe
 * to the creation and removal events and register handlers by item name. Host.Init overwrites Log,
 * Prefix, Title and ModelResourcePrefix, so those defaults matter only before it runs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Il2CppFishNet;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.StationFramework;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI.Shop;
using MelonLoader;

namespace ZenroLix
{
    /// <summary>Settings and hooks shared by the item mods: their names, stores, keys, and the
    /// handlers a mod installs for its placed items.</summary>
    public static class Kit
    {
        public static MelonLogger.Instance Log;

        public static string ModelResourcePrefix = "ZenroLix.models.";
        public static string Prefix = "wk_";
        public static string Title = "EldeLio";
        public static string SaveKey = "Items";
        public static string[] Stores =
            { "Dan's Hardware", "Handy Hank's Hardware" };
        /// <summary>
        /// Held as a function, so the value is computed when it is called rather than fixed here;
        /// the default leaves prices unchanged.
        /// </summary>
        public static Func<float> PriceMultiplier = () => 1f;
        public static KeyCode RotateKey = KeyCode.R;
        public static KeyCode DevGiveKey = KeyCode.U;

        /// <summary>Raised when a placed item is created.</summary>
        public static event Action<Placement.Placed> Created;

        /// <summary>Raised when a placed item is removed.</summary>
        public static event Action<Placement.Placed> Removed;

        /// <summary>A mod's check on whether a placed item may be picked up.</summary>
        public static Func<Placement.Placed, bool> CanPickUp;

        public static void RaiseCreated(Placement.Placed p)
        {
            // A subscriber's exception is logged with the item name and never reaches the caller,
            // but subscribers after the failing one are not invoked in that call.
            try { Created?.Invoke(p); }
            catch (Exception e) { Log?.Warning($"{p?.Spec?.Name}: {e.Message}"); }
        }

        public static void RaiseRemoved(Placement.Placed p)
        {
            try { Removed?.Invoke(p); }
            catch (Exception e) { Log?.Warning($"{p?.Spec?.Name}: {e.Message}"); }
        }

        /// <summary>What a placed item does when the player uses it, keyed by name.</summary>
        public static readonly Dictionary<string, UseHandler> Use = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Lookups in Use and CustomPlace ignore case, so "Lamp" and "lamp" select the same
        /// handler.
        /// </summary>
        public delegate bool UseHandler(Placement.Placed p, RaycastHit hit, out string hint);

        /// <summary>Custom placement hooks, keyed by name; a hook returns a hint on a miss.</summary>
        public static readonly Dictionary<string, Placer> CustomPlace = new(StringComparer.OrdinalIgnoreCase);
        public delegate bool Placer(ItemSpec spec, Camera cam, Player player, out string hint);

        /// <summary>
        /// Defaults to never busy.
        /// </summary>
        public static Func<bool> Busy = () => false;
    }
}
