/*
 * Rewards sales made in branded packs. A Harmony prefix on the customer handover counts branded
 * units before the stack is consumed, works out a cash bonus and the buyer's change in taste, and
 * stores the bonus in the shared _pending record. A prefix on the deal popup then adds that bonus
 * as an extra payment line. Update, called from outside, credits the cash about two seconds later,
 * and only for handovers made by the player. Fans get texted lines on offers and on changes in
 * taste, and the dev probes drive the same paths by hand.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Packaging;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Input;
using Il2CppScheduleOne.UI.Shop;
using Il2CppTMPro;
using S1API.Packaging;
using S1API.Input;
using S1API.Money;
using ZenroLix;
using Application = UnityEngine.Application;
using ElleFen;
namespace BrandItMod
{
    // ===================================================================
    //  A deal -> Brand level + NPC taste + a text from a fan.
    //   - DealCompletionPopup.PlayPopup(customer, BaseMoney, RepGain, xp,
    //     list<BonusPayment>(name,amount)) -> "DEAL" with its bonus
    //     lines. So the Brand bonus is a real popup line, then a direct
    //     cash credit after, and fan texts are plain messages.
    // ===================================================================
    public static partial class Sales
    {
        /// <summary>
        /// The one bonus still awaiting display and payment; each handover with a bonus replaces
        /// it, so only the latest is tracked.
        /// </summary>
        public static Pending _pending;

        /// <summary>
        /// PopupPrefix sets Shown and Update sets Paid, so the popup line and the cash credit each
        /// happen at most once per record; At is unscaled time, so the time scale never stretches
        /// the 2 and 8 second windows.
        /// </summary>
        public sealed class Pending
        { public Contract Contract; public string Npc; public float Amount; public float At; public bool ByPlayer; public bool Paid; public bool Shown; }

        /// <summary>
        /// Each hook is tried on its own, so one that can't be patched only logs a warning and the
        /// others still work.
        /// </summary>
        public static void Patch(Harmony h)
        {
            Try(h, typeof(Customer), "ProcessHandover", nameof(HandoverPrefix));
            Try(h, typeof(Contract), "SubmitPayment", nameof(SubmitPrefix));
            // the actual "DEAL" popup (with payment breakdown) - patch it, or
            // the bonus only ever lands in the quest-complete slide
            Try(h, typeof(DealCompletionPopup), "PlayPopup", nameof(PopupPrefix));
            // Hooked as a postfix, so the fan's ask is only started after the game's own method
            // has run.
            try
            { h.Patch(AccessTools.Method(typeof(Customer), "NotifyPlayerOfContract"), null,
                new HarmonyMethod(typeof(Sales), nameof(OfferPostfix))); }
            catch (Exception e) { Kit.Log?.Warning("Brand It: couldn't hook Customer.NotifyPlayerOfContract (" + e.Message + ")."); }
        }
        public static void Try(Harmony h, Type t, string method, string prefix)
        {
            try { h.Patch(AccessTools.Method(t, method), prefix: new HarmonyMethod(typeof(Sales), prefix)); }
            catch (Exception e) { Kit.Log?.Warning($"Brand It: couldn't hook {t.Name}.{method} ({e.Message})."); }
        }

        /// <summary>
        /// Both return null if the customer or its NPC is missing or the access throws, so callers
        /// must cope with a null id or name.
        /// </summary>
        public static string NpcId(Customer c) { try { return c?.NPC?.ID; } catch { return null; } }
        public static string NpcName(Customer c) { try { return c?.NPC?.FirstName; } catch { return null; } }

        // count the branded units in a handover; count BEFORE the game
        // consumes the stack
        public static void HandoverPrefix(Customer __instance, Contract contract,
                                           Il2CppSystem.Collections.Generic.List<ItemInstance> items, bool handoverByPlayer)
        {
            try
            {
                if (contract == null || items == null) return;
                int total = 0, branded = 0;
                for (int i = 0; i < items.Count; i++)
                {
                    var pi = items[i]?.TryCast<ProductItemInstance>();
                    if (pi == null) continue;
                    // A stack reporting less than one unit still counts as one, so total is
                    // positive whenever any product item is present.
                    int n = Mathf.Max(1, pi.Amount);
                    total += n;
                    if (Packs.IsBranded(pi.PackagingID)) branded += n;
                }
                // Nothing to reward when the handover held no product items.
                if (total == 0) return;
                string npc = NpcId(__instance), name = NpcName(__instance);
                bool fan = Brand.IsFan(npc);
                float brandedShare = (float)branded / total;
                // money bonus, in the deal popup if we can get at it
                float rate = Brand.Rate + (fan ? Brand.FanBonus : 0f);
                // The bonus scales the contract payment by the branded share, the rate (plus 0.05
                // for a fan) and BonusMult, rounded, with a floor of 1 when anything was branded;
                // e.g. payment 300, 2 of 4 units branded, rate 0.1, not a fan, multiplier 1: 300 x
                // 0.5 x 0.1 = 15.
                float bonus = branded > 0
                    ? Mathf.Max(1f, Mathf.Round(contract.Payment * brandedShare * rate * BrandCore.BonusMult)) : 0f;
                // A zero or negative multiplier switches the money off entirely, overriding the
                // floor of 1.
                if (BrandCore.BonusMult <= 0f) bonus = 0f;
                if (FortifyApi.DevKeys)
                    Kit.Log?.Msg($"Brand It: handover to {name} ({npc}) by {(handoverByPlayer ? "you" : "a dealer")}: {branded}/{total} units branded, payment ${contract.Payment:0}, fan {fan}, bonus ${bonus:0}.");
                // Units and bonus are recorded for dealer handovers too, though Update pays them
                // no cash.
                if (branded > 0) Brand.Sold(branded, bonus);

                // Counted for every handover, branded or not, so plain sales can also change a
                // buyer's taste; the returned change drives React.
                int change = Brand.CountBuy(npc, name, branded > 0);
                // the bonus has to go INTO the "DEAL" popup itself - a second
                // popup is dismissed by the big one almost immediately
                if (bonus > 0f)
                    _pending = new Pending { Contract = contract, Npc = npc, Amount = bonus,
                        At = Time.unscaledTime, ByPlayer = handoverByPlayer };
                if (handoverByPlayer && BrandCore.FanTexts) React(__instance, change);
            }
            catch (Exception e) { Kit.Log?.Warning("Brand It: deal (" + e.Message + ")."); }
        }

        // put the bonus line on the game's own DEAL popup
        public static void PopupPrefix(DealCompletionPopup __instance, Customer customer,
                                        Il2CppSystem.Collections.Generic.List<Contract.BonusPayment> bonuses)
        {
            try
            {
                var p = _pending;
                // Shown stops a second injection if the popup plays again.
                if (p == null || p.Shown || bonuses == null) return;
                // A bonus older than 8 seconds stays out of any later popup, but Update still pays
                // it.
                if (Time.unscaledTime - p.At > 8f) return;
                // The popup must be for the same buyer; a pending entry with no NPC id matches any
                // customer.
                if (p.Npc != null && NpcId(customer) != p.Npc) return;

                // The line is added only while the list is shorter than the popup's BonusLabels
                // array; when it is full the line is skipped and Shown stays false, while Update
                // still pays the cash.
                int max = __instance.BonusLabels != null ? __instance.BonusLabels.Length : 0;
                if (bonuses.Count < max)
                {
                    bonuses.Add(new Contract.BonusPayment((Brand.DisplayName ?? "Brand") + " bonus", p.Amount));
                    p.Shown = true;
                }
            }
            catch { }
        }

        // the game pays the popup's bonus lines with the contract, and ours is paid by Update, so
        // the line added to this contract's popup is taken back out of its payment
        public static void SubmitPrefix(Contract __instance, ref float bonusTotal)
        {
            var p = _pending;
            if (p != null && p.Shown && p.Contract == __instance) bonusTotal = Mathf.Max(0f, bonusTotal - p.Amount);
        }

        public static void Update()
        {
            var p = _pending;
            // Nothing happens until 2 seconds after the handover; Paid is set before the ByPlayer
            // check, so a dealer's bonus is dropped once instead of being looked at every call.
            if (p == null || p.Paid || Time.unscaledTime - p.At < 2f) return;
            p.Paid = true;
            if (!p.ByPlayer) return;
            try
            {
                Money.ChangeCashBalance(p.Amount, true, true);
                // the notification is ours now - a second fatter popup only
                // overlapped the game's "DEAL" screen
                FortifyApi.Notify("Brand It", $"{Brand.DisplayName ?? "Brand"} bonus: +${p.Amount:0}");
                if (FortifyApi.DevKeys) Kit.Log?.Msg($"Brand It: paid the brand bonus ${p.Amount:0} directly.");
            }
            catch (Exception e) { Kit.Log?.Warning("Brand It: bonus (" + e.Message + ")."); }
        }

        // ---------------------------------------------------------------
        //  taste lines. Offers from a fan get one of their lines; a sale
        //  that changes someone's taste gets a reaction.
        // ---------------------------------------------------------------
        public static readonly System.Random Rng = new System.Random();
        public static readonly string[] AskLines =
        {
            "If you've got {0}, I'll take that.", "Bring {0} if you've got it.", "Still selling {0}? That's what I want.",
            "Make it {0}, yeah?", "{0} please. Nothing else hits the same.", "Got any more {0}?"
        };
        public static readonly string[] NewFanLines =
        {
            "Okay, {0} is my new favourite.", "That {0} stuff is something else. I'll be back for more.", "{0}. I'm telling everyone.",
        };
        public static readonly string[] LetDownLines =
        {
            "No {0} this time? Shame.", "This isn't {0}. Bring the good stuff next time.", "Where's the {0}?",
        };
        public static readonly string[] LostLines =
        {
            "Guess you stopped doing {0}. Whatever.",
        };

        /// <summary>
        /// Picks a line uniformly and fills {0} with the brand name, falling back to "your stuff".
        /// </summary>
        public static string Pick(string[] lines) => string.Format(lines[Rng.Next(lines.Length)], Brand.DisplayName ?? "your stuff");

        public static void React(Customer c, int change)
        {
            // React reads change as 1 for a new fan, -1 for a let-down and any other non-zero
            // value as a lost fan; 0 sends nothing.
            if (change == 0 || Brand.DisplayName == null) return;
            // NextDouble above 0.5 skips, so about half of let-downs send a text.
            if (change == -1 && Rng.NextDouble() > 0.5) return; // not every let-down is instantly rubbing it in

            string line = change == 1 ? Pick(NewFanLines) : change == -1 ? Pick(LetDownLines) : Pick(LostLines);
            try
            {
                c.NPC?.MSGConversation?.SendMessage(
                    new Message(line, Message.ESenderType.Other, true, -1), true, true);
            }
            catch (Exception e) { Kit.Log?.Warning("Brand It: text (" + e.Message + ")."); }
            // Only new fans also raise an on-screen notification.
            if (change == 1) FortifyApi.Notify("Brand It", NpcName(c) + " is a fan of " + Brand.DisplayName + " now.");
        }

        // an offer from a fan: one of their lines turns up
        public static void OfferPostfix(Customer __instance)
        {
            try
            {
                // Asks go only to fans, only with fan texts on and a brand name set.
                if (Brand.DisplayName == null || !BrandCore.FanTexts || !Brand.IsFan(NpcId(__instance))) return;
                MelonCoroutines.Start(AskLater(__instance, Pick(AskLines)));
            }
            catch { }
        }

        // send a line after a short delay, as a message (no subject)
        public static IEnumerator AskLater(Customer c, string line)
        {
            // Waits 3.5 seconds of unscaled time, one frame per yield, then null-checks the
            // customer again before sending.
            float t = Time.unscaledTime + 3.5f;
            while (Time.unscaledTime < t) yield return null;
            try
            {
                c?.NPC?.MSGConversation?.SendMessage(
                    new Message(line, Message.ESenderType.Other, true, -1), true, true);
            }
            catch { }
        }

        /// <summary>
        /// Drops any unshown or unpaid bonus, so neither PopupPrefix nor Update acts on it
        /// afterwards.
        /// </summary>
        public static void Reset() { _pending = null; }

        // ---------------------------------------------------------------
        //  dev probes
        // ---------------------------------------------------------------
        public static void DevPopup()
        {
            try
            {
                var pop = Singleton<DealCompletionPopup>.Instance;
                Customer cust = null;
                foreach (var c in UnityEngine.Object.FindObjectsOfType<Customer>()) { cust = c; break; }
                if (pop == null || cust == null) { Kit.Log?.Msg("Dev: no popup or customer."); return; }
                var bonuses = new Il2CppSystem.Collections.Generic.List<Contract.BonusPayment>();
                bonuses.Add(new Contract.BonusPayment("Quick delivery", 25f));
                // arm the bonus hook too, so this exercises the same inject
                _pending = new Pending { Npc = NpcId(cust), Amount = 42f, At = Time.unscaledTime, Paid = true };
                pop.PlayPopup(cust, 0.9f, 0.1f, 400f, bonuses);
                Kit.Log?.Msg($"Dev: popup for {NpcName(cust)}, {pop.BonusLabels?.Length ?? 0} bonus lines.");
            }
            catch (Exception e) { Kit.Log?.Warning("Dev popup: " + e.Message); }
        }

        public static void DevSale(bool branded)
        {
            // Finds the customer nearest the local player by squared distance; with no local
            // player none is picked and the probe returns.
            Customer nearest = null; float best = float.MaxValue;
            var p = Player.Local;
            foreach (var c in UnityEngine.Object.FindObjectsOfType<Customer>())
            {
                if (c == null || p == null) continue;
                float d = (c.transform.position - p.transform.position).sqrMagnitude;
                if (d < best) { best = d; nearest = c; }
            }
            if (nearest == null) return;
            // A branded test sale records 20 units and a 30 bonus without paying any cash.
            if (branded) Brand.Sold(20, 30f);
            int now = Brand.CountBuy(NpcId(nearest), NpcName(nearest), branded);
            React(nearest, now);
            Kit.Log?.Msg($"Dev: {(branded ? "branded" : "plain")} sale to {NpcName(nearest)} -> {now}; fans {Brand.FanCount}, units {Brand.UnitsSold}.");
        }
    }
}
