/*
 * Shares the brand design between co-op players through two private names in the game's variable
 * database. A guest asks the host for its brand until one arrives, and sends its own edits after a
 * short delay. The host rebroadcasts when someone joins, when a guest asks, or when a guest's
 * brand arrives. Two Harmony prefixes keep these names out of the game's normal handling, and
 * Update must run regularly for any timed send to happen.
 */
using System;
using HarmonyLib;
using MelonLoader;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Variables;
using ZenroLix;
using ElleFen;

namespace BrandItMod
{
    /// <summary>Labels follow the coop: your brand goes to the host, and every player sees it.</summary>
    internal static class Share
    {
        private const string Key = "eldelio_brandit_design";
        private const string Ask = "eldelio_brandit_ask";
        /// <summary>
        /// _heard turns true once the host's brand reaches a guest, which stops the asking;
        /// _relaying is true only while SendAll runs.
        /// </summary>
        private static bool _dirty, _relaying, _heard;
        /// <summary>
        /// _askAt starts at -1 so a guest's first ask goes out on the first Update.
        /// </summary>
        private static float _sendAt; private static int _asks; private static float _askAt = -1f;
        /// <summary>
        /// Starting at -1 makes the first Update on a host with two or more players count as a
        /// join.
        /// </summary>
        private static float _seenCount = -1f;

        private static VariableDatabase Db { get { try { return NetworkSingleton<VariableDatabase>.Instance; } catch { return null; } } }
        private static int Players { get { try { return Player.PlayerList?.Count ?? 1; } catch { return 1; } } }

        public static void Patch(Harmony h)
        {
            Type t = typeof(VariableDatabase);
            // deliveries (and the host's relay) arrive here
            try { h.Patch(HarmonyLib.AccessTools.Method(t, "ReceiveValue"), prefix: new HarmonyMethod(typeof(Share), "RelayPrefix")); }
            catch (Exception e) { Kit.Log?.Warning("Brand It: co-op sharing (relay) is off (" + e.Message + ")."); }
            // the host's game arrives here: the guest's brand, and everyone's asks
            var recv = System.Linq.Enumerable.FirstOrDefault(t.GetMethods(), m => m.Name.StartsWith("RpcLogic___ReceiveValue", StringComparison.Ordinal));
            // Without that method no arrivals are intercepted, so patching stops here; the relay
            // patch above may still be in place.
            if (recv == null) { Kit.Log?.Warning("Brand It: co-op sharing is off (the game's variable messages changed)."); return; }
            try { h.Patch(recv, prefix: new HarmonyMethod(typeof(Share), "ArrivePrefix")); }
            catch (Exception e) { Kit.Log?.Warning("Brand It: co-op sharing (receive) is off (" + e.Message + ")."); }
        }

        public static void Reset() { _dirty = _heard = false; _askAt = -1f; _asks = 0; _seenCount = -1f; }

        /// <summary>
        /// Each call pushes the send 0.6 s later, so edits at t=10.0 and t=10.3 yield one send at
        /// or after t=10.9.
        /// </summary>
        public static void Changed() { _dirty = true; _sendAt = UnityEngine.Time.unscaledTime + 0.6f; }

        public static void Update()
        {
            VariableDatabase db = Db;
            if (db == null) return;
            int players = Players;
            if (FortifyApi.IsGuest)
            {
                // With asks 8 s apart, a guest tries at most four times, at t, t+8, t+16 and t+24.
                if (!_heard && _asks < 4 && UnityEngine.Time.unscaledTime >= _askAt) // until the host's brand lands
                {
                    _asks++; _askAt = UnityEngine.Time.unscaledTime + 8f;
                    try { db.SendValue(null, Ask, "1"); } catch { }
                }
                if (_dirty && UnityEngine.Time.unscaledTime >= _sendAt)
                { _dirty = false; try { db.SendValue(null, Key, Brand.Current.Save()); } catch { } }
                return;
            }
            // Alone on the host, pending edits are dropped because there is nobody to send to.
            if (players < 2) { _dirty = false; _seenCount = players; return; }
            // A count going from 1 to 2 schedules a full send 3 s later.
            if (players != _seenCount) { _seenCount = players; _dirty = true; _sendAt = UnityEngine.Time.unscaledTime + 3f; } // someone just got in
            if (_dirty && UnityEngine.Time.unscaledTime >= _sendAt) { _dirty = false; SendAll(db); }
        }

        public static void DevSend()
        {
            VariableDatabase db = Db;
            Kit.Log?.Msg($"Brand It: sending the brand ({Players} player(s), {(FortifyApi.IsGuest ? "guest" : "host")}).");
            if (db == null) return;
            if (FortifyApi.IsGuest) { try { db.SendValue(null, Key, Brand.Current.Save()); } catch (Exception e) { Kit.Log?.Warning(e.Message); } return; }
            SendAll(db);
        }

        private static void SendAll(VariableDatabase db)
        {
            // The flag tells RelayPrefix that this ReceiveValue call is the host's own broadcast,
            // so it lets the call through instead of relaying it again.
            _relaying = true;
            try { db.ReceiveValue(null, Key, Brand.Current.Save()); } // everyone, the host included
            catch (Exception e) { Kit.Log?.Warning("Brand It: sharing the brand (" + e.Message + ")."); }
            finally { _relaying = false; }
        }

        private static bool RelayPrefix(string variableName, string value)
        {
            if (variableName == Ask)
            {
                if (!_relaying && FortifyApi.IsHost) { VariableDatabase db = Db; if (db != null) SendAll(db); }
                return false;
            }
            if (variableName != Key) return true;
            // The host applies the guest's brand locally, rebroadcasts it, and drops the original
            // message.
            if (!_relaying && FortifyApi.IsHost) // a guest's: pass it on
            {
                try { Brand.FromPartner(value); } catch { }
                VariableDatabase db = Db;
                if (db != null) SendAll(db);
                return false;
            }
            return true;
        }

        private static bool ArrivePrefix(string variableName, string value)
        {
            if (variableName == Ask) return false; // host: the prefix above already answered
            if (variableName != Key) return true;
            if (FortifyApi.DevKeys) Kit.Log?.Msg("Brand It: the shared brand arrived (" + (FortifyApi.IsGuest ? "guest" : "host") + "): " + value);
            if (FortifyApi.IsGuest)
            {
                // Setting this ends the guest's ask loop in Update.
                _heard = true;
                try { Brand.FromHost(value); } catch { }
            }
            // Key messages never reach the original method, whether on the host or a guest.
            return false;
        }
    }
}
