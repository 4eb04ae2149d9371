/*
 * Keeps the brand design in step across a co-op session by carrying it through the game's variable
 * database under two reserved names, one for the design and one for a guest's request for it.
 * Update is polled repeatedly and drives the timing: a guest asks until the host's design arrives
 * and sends its own edits after a short delay, while the host re-sends whenever the player count
 * changes. Two Harmony prefixes installed by Patch intercept the database's receive paths, so the
 * design is handed to Brand instead of being stored as a game variable. The _relaying flag ties
 * SendAll to RelayPrefix, letting the host's own re-send pass through untouched.
 */
using System;
using System.Linq;
using System.Reflection;
using MelonLoader;
using HarmonyLib;
using UnityEngine;
using Il2CppFishNet.Connection;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Variables;
using ZenroLix;

namespace BrandItMod;

// Co-op sharing of the brand design through the game's variable database.
//  - SOLO: nothing is sent.
//  - the guest: asks the host for the design (`Ask`) until the host's design (`Key`) arrives,
//    wears what arrives, and sends his own design when it changes;
//  - the host: answers an ask with its design, passes a guest's design on to Brand.FromPartner
//    and sends its own design again; when the player count changes it sends once more.
public static class Share
{
    public const string Key = "eldelio_brandit_design";
    public const string Ask = "eldelio_brandit_ask";
    public static bool  _dirty;       // a design is waiting to be sent
    public static bool  _relaying;    // set while SendAll runs
    public static bool  _heard;       // the guest: the host's design is here
    /// <summary>
    /// Unscaled time after which a pending design may go out; each call to Changed moves it 0.6
    /// seconds ahead, so a burst of edits sends once, 0.6 seconds after the last.
    /// </summary>
    public static float _sendAt;
    public static float _askAt = -1f; // the guest: when to ask again
    /// <summary>
    /// Counts asks sent; with the cap of 4 and an 8 second gap, a guest that never hears back asks
    /// at roughly 0, 8, 16 and 24 seconds and then stops.
    /// </summary>
    public static int   _asks;
    /// <summary>
    /// Starts at -1 so the first comparison with the real player count always differs.
    /// </summary>
    public static float _seenCount = -1f;

    public static VariableDatabase? Db
    {
        // Returns null when the singleton can't be reached, and every caller then skips its work.
        get { try { return NetworkSingleton<VariableDatabase>.Instance; } catch { return null; } }
    }

    public static int Players
    {
        // Falls back to 1, which Update treats as solo.
        get { try { return Player.PlayerList?.Count ?? 1; } catch { return 1; } }
    }

    public static void Patch(Harmony h)
    {
        var t = typeof(VariableDatabase);
        try { h.Patch(AccessTools.Method(t, nameof(VariableDatabase.ReceiveValue)),
                       prefix: new HarmonyMethod(typeof(Share), nameof(RelayPrefix))); }
        catch (Exception e) { Kit.Log?.Warning($"Brand It: co-op sharing (relay) is off ({e.Message})."); }
        // The receive-side method is found by its name prefix; if none matches, only the relay
        // prefix stays installed.
        var rpcM = t.GetMethods().FirstOrDefault(m => m.Name.StartsWith("RpcLogic___ReceiveValue", StringComparison.Ordinal));
        if (rpcM is null) { Kit.Log?.Warning("Brand It: co-op sharing is off (the game's variable messages changed)."); return; }
        try { h.Patch(rpcM, prefix: new HarmonyMethod(typeof(Share), nameof(ArrivePrefix))); }
        catch (Exception e) { Kit.Log?.Warning($"Brand It: co-op sharing (receive) is off ({e.Message})."); }
    }

    /// <summary>
    /// Leaves _sendAt and _relaying as they are; _askAt of -1 makes the next guest Update ask at
    /// once.
    /// </summary>
    public static void Reset() { _dirty = false; _heard = false; _askAt = -1f; _asks = 0; _seenCount = -1f; }
    public static void Changed() { _dirty = true; _sendAt = Time.unscaledTime + 0.6f; }

    public static void Update()
    {
        var db = Db;
        if (db == null) return;
        int n = Players;
        if (ElleFen.FortifyApi.IsGuest)
        {
            if (!_heard && _asks < 4 && Time.unscaledTime >= _askAt)
            {
                _asks++; _askAt = Time.unscaledTime + 8f;
                try { db.SendValue(null!, Ask, "1"); } catch { }
            }
            if (_dirty && Time.unscaledTime >= _sendAt)
            { _dirty = false; try { db.SendValue(null!, Key, Brand.Current.Save()); } catch { } }
            return;
        }
        // host / solo
        if (n < 2) { _dirty = false; _seenCount = n; return; }   // solo: nothing to do, at all.
        // Example: going from 1 to 2 players marks the design dirty and sends it 3 seconds later.
        if (n != _seenCount)  // the player count changed: send the design again
        { _seenCount = n; _dirty = true; _sendAt = Time.unscaledTime + 3f; }
        if (_dirty && Time.unscaledTime >= _sendAt) { _dirty = false; SendAll(db); }
    }

    public static void DevSend()
    {
        var db = Db; Kit.Log?.Msg($"Brand It: sending the brand ({Players} player(s), {(ElleFen.FortifyApi.IsGuest ? "guest" : "host")}).");
        if (db == null) return;
        if (ElleFen.FortifyApi.IsGuest) { try { db.SendValue(null!, Key, Brand.Current.Save()); } catch (Exception e) { Kit.Log?.Warning(e.Message); } return; }
        SendAll(db);
    }

    public static void SendAll(VariableDatabase db)
    {
        _relaying = true;
        // Goes through the patched ReceiveValue with _relaying set, so RelayPrefix returns true
        // and the original runs; finally clears the flag even if the call throws.
        try { db.ReceiveValue(null!, Key, Brand.Current.Save()); }
        catch (Exception e) { Kit.Log?.Warning($"Brand It: sharing the brand ({e.Message})."); }
        finally { _relaying = false; }
    }

    // the sending side: on the host, a guest's design goes to Brand.FromPartner and the host's design goes out again.
    public static bool RelayPrefix(string variableName, string value)
    {
        if (variableName == Ask)  // a guest asked for the host's design — send it again.
        {
            if (!_relaying && ElleFen.FortifyApi.IsHost) { var db0 = Db; if (db0 != null) SendAll(db0); }
            // The ask name is always swallowed, on host and guest alike, so the original method
            // never runs for it.
            return false;
        }
        if (variableName != Key) return true;
        // The _relaying check stops recursion: without it, SendAll would call ReceiveValue, this
        // prefix would call SendAll again, and so on.
        if (!_relaying && ElleFen.FortifyApi.IsHost)
        {
            try { Brand.FromPartner(value); } catch { }
            var db = Db; if (db != null) SendAll(db);
            return false;
        }
        // On a guest, or during the host's own SendAll, the design is left to the original method.
        return true;
    }

    // the receive side: the shared design is taken by the guest and never stored as a game variable.
    public static bool ArrivePrefix(string variableName, string value)
    {
        if (variableName == Ask) return false;  // an ask is not applied on the arriving side.
        if (variableName != Key) return true;
        if (ElleFen.FortifyApi.DevKeys) Kit.Log?.Msg($"Brand It: the shared brand arrived ({(ElleFen.FortifyApi.IsGuest ? "guest" : "host")}): {value}");
        // _heard is set before FromHost, so the guest stops asking even if applying the design
        // throws.
        if (ElleFen.FortifyApi.IsGuest) { _heard = true; try { Brand.FromHost(value); } catch { } }
        // The host also returns false here, so the design key never reaches the original method on
        // either side.
        return false;
    }
}
