using ElleFen;
using HarmonyLib;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI;
using MelonLoader;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using S1API.Money;
using UnityEngine;
using ZenroLix;

namespace BrandItMod;

// Sales: the brand bonus on a handover, shown on the deal popup and paid a moment later,
// and the texts that customers who become fans of the brand send.
internal static partial class Sales
{
    private static readonly System.Random Rng = new();

    /// <summary>
    /// Pick fills {0} with the brand name; any other placeholder index in these lines makes
    /// string.Format throw.
    /// </summary>
    private static readonly string[] AskLines =
    {
        "If you've got {0}, I'll take that.",
        "Bring {0} if you've got it.",
        "Still selling {0}? That's what I want.",
        "Make it {0}, yeah?",
        "{0} please. Nothing else hits the same.",
        "Got any more {0}?",
    };

    private static readonly string[] NewFanLines =
    {
        "Okay, {0} is my new favourite.",
        "That {0} stuff is something else. I'll be back for more.",
        "{0}. I'm telling everyone.",
    };

    private static readonly string[] LetDownLines =
    {
        "No {0} this time? Shame.",
        "This isn't {0}. Bring the good stuff next time.",
        "Where's the {0}?",
    };

    private static readonly string[] LostLines =
    {
        "Guess you stopped doing {0}. Whatever.",
    };

    // The bonus from the last handover, until it has been shown on the popup and paid.
    private sealed class Pending
    {
        public Contract Contract;
        public string Npc;
        public float Amount;
        public float At;
        /// <summary>
        /// Shown and Paid are tracked apart, since the popup line and the payment happen at
        /// different moments and either can be skipped.
        /// </summary>
        public bool ByPlayer, Paid, Shown;
    }

    /// <summary>
    /// Holds only one bonus; each handover with a bonus replaces it.
    /// </summary>
    private static Pending _pending;

    public static void Patch(Harmony h)
    {
        // The handover sets the bonus from the branded share of what changed hands.
        Try(h, typeof(Customer), "ProcessHandover", nameof(HandoverPrefix));
        Try(h, typeof(Contract), "SubmitPayment", nameof(SubmitPrefix));
        // The deal popup shows the bonus as one of its lines.
        Try(h, typeof(DealCompletionPopup), "PlayPopup", nameof(PopupPrefix));

        // Every customer offer passes through here; a fan follows it with a text asking for
        // the brand. Postfix only, so the game's own offer still goes out.
        try
        {
            // Patched on its own rather than through Try, since it needs a postfix.
            h.Patch(
                AccessTools.Method(typeof(Customer), nameof(Customer.NotifyPlayerOfContract)),
                postfix: new HarmonyMethod(typeof(Sales), nameof(OfferPostfix)));
        }
        catch (System.Exception e)
        {
            Kit.Log?.Warning($"Brand It: couldn't hook Customer.NotifyPlayerOfContract ({e.Message}).");
        }
    }

    /// <summary>
    /// A hook that fails is logged, and the others still go in.
    /// </summary>
    private static void Try(Harmony h, System.Type t, string method, string prefix)
    {
        try
        {
            h.Patch(AccessTools.Method(t, method),
                prefix: new HarmonyMethod(typeof(Sales), prefix));
        }
        catch (System.Exception e)
        {
            Kit.Log?.Warning($"Brand It: couldn't hook {t.Name}.{method} ({e.Message}).");
        }
    }

    /// <summary>
    /// Any exception from the game objects reads as null.
    /// </summary>
    private static string NpcId(Customer c) { try { return c?.NPC?.ID; } catch { return null; } }
    private static string NpcName(Customer c) { try { return c?.NPC?.FirstName; } catch { return null; } }

    private static void HandoverPrefix(Customer __instance, Contract contract,
        Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemInstance> items,
        bool handoverByPlayer)
    {
        try
        {
            if (contract == null || items == null) return;

            int total = 0, mine = 0;
            for (int i = 0; i < items.Count; i++)
            {
                var pii = items[i]?.TryCast<ProductItemInstance>();
                if (pii == null) continue;

                // An amount below 1 still counts as one unit.
                int n = Mathf.Max(1, pii.Amount);
                total += n;
                if (Packs.IsBranded(pii.PackagingID)) mine += n;
            }
            // Only non-product items changed hands, so there is no bonus and nothing counts
            // towards fans.
            if (total == 0) return;

            string npc = NpcId(__instance);
            string who = NpcName(__instance);
            bool fan = Brand.IsFan(npc);

            // The bonus is the payment times the branded share times the brand's rate, a
            // little more for a fan, scaled by the set multiplier and at least one dollar.
            float fraction = (float)mine / total;
            float coeff = Brand.Rate + (fan ? 0.05f : 0f);
            float bonus = mine > 0
                ? Mathf.Max(1f, Mathf.Round(contract.Payment * fraction * coeff * BrandCore.BonusMult))
                : 0f;
            // Without this, the one-dollar floor above would lift a zero or negative multiplier to
            // 1.
            if (BrandCore.BonusMult <= 0f) bonus = 0f;

            if (FortifyApi.DevKeys)
                Kit.Log?.Msg($"Brand It: handover to {who} ({npc}) by {(handoverByPlayer ? "you" : "a dealer")}: {mine}/{total} units branded, payment ${contract.Payment:0}, fan {fan}, bonus ${bonus:0}.");

            // Recorded for dealers' handovers as well as the player's.
            if (mine > 0) Brand.Sold(mine, bonus);

            // Counts the buy towards the customer becoming, or staying, a fan.
            int change = Brand.CountBuy(npc, who, mine > 0);

            // Set for dealers' handovers too; the popup may list the bonus, but Update pays
            // nothing for them.
            if (bonus > 0f)
                _pending = new Pending
                {
                    Contract = contract, Npc = npc, Amount = bonus,
                    At = Time.unscaledTime, ByPlayer = handoverByPlayer,
                };

            // Only the player's own handovers get a text back.
            if (handoverByPlayer && BrandCore.FanTexts) React(__instance, change);
        }
        catch (System.Exception e)
        {
            Kit.Log?.Warning($"Brand It: deal ({e.Message}).");
        }
    }

    // Adds the pending bonus as a line on the deal popup, if it belongs to this customer,
    // is recent, and the popup has a free line for it.
    private static void PopupPrefix(DealCompletionPopup __instance, Customer customer,
        Il2CppSystem.Collections.Generic.List<Contract.BonusPayment> bonuses)
    {
        try
        {
            var p = _pending;
            // Bonuses older than eight seconds are never shown, and Shown keeps the line from
            // being added twice.
            if (p == null || p.Shown || bonuses == null || Time.unscaledTime - p.At > 8f) return;
            // A bonus with no customer id matches any customer.
            if (p.Npc != null && NpcId(customer) != p.Npc) return;

            // Each bonus needs a label, so the line is added only while labels are left over. A
            // full popup leaves the bonus unlisted, though it is still paid.
            int slots = __instance.BonusLabels != null ? __instance.BonusLabels.Length : 0;
            if (bonuses.Count < slots)
            {
                // This runs before the game's PlayPopup, so the added line is drawn with the rest.
                bonuses.Add(new Contract.BonusPayment((Brand.DisplayName ?? "Brand") + " bonus", p.Amount));
                p.Shown = true;
            }
        }
        catch
        {
        }
    }

    // Pays the pending bonus two seconds after the handover; a dealer's sale pays nothing here.
    public static void Update()
    {
        var p = _pending;
        // Paid is set before paying, so a payment that throws is not tried again every frame.
        if (p == null || p.Paid || Time.unscaledTime - p.At < 2f) return;

        p.Paid = true;
        if (!p.ByPlayer) return;

        try
        {
            Money.ChangeCashBalance(p.Amount, true, true);
            FortifyApi.Notify("Brand It", $"{Brand.DisplayName ?? "Brand"} bonus: +${p.Amount:0}");
            if (FortifyApi.DevKeys)
                Kit.Log?.Msg($"Brand It: paid the brand bonus ${p.Amount:0} directly.");
        }
        catch (System.Exception e)
        {
            Kit.Log?.Warning($"Brand It: bonus ({e.Message}).");
        }
    }

    private static string Pick(string[] lines) =>
        string.Format(lines[Rng.Next(lines.Length)], Brand.DisplayName ?? "your stuff");

    // A text from the customer when they become a fan, are let down, or stop being one.
    private static void React(Customer c, int change)
    {
        if (change == 0 || Brand.DisplayName == null) return;
        // A let-down is only texted half the time.
        if (change == -1 && Rng.NextDouble() > 0.5) return;

        string line = change == -1 ? Pick(LetDownLines)
            : change == 1 ? Pick(NewFanLines)
            : Pick(LostLines);

        try
        {
            c.NPC?.MSGConversation?.SendMessage(new Message(line, Message.ESenderType.Other, true, -1), true, true);
        }
        catch (System.Exception e)
        {
            Kit.Log?.Warning($"Brand It: text ({e.Message}).");
        }

        // The notice goes out even when the text above failed.
        if (change == 1)
            FortifyApi.Notify("Brand It", NpcName(c) + " is a fan of " + Brand.DisplayName + " now.");
    }

    private static void OfferPostfix(Customer __instance)
    {
        try
        {
            if (Brand.DisplayName != null && BrandCore.FanTexts && Brand.IsFan(NpcId(__instance)))
                MelonCoroutines.Start(AskLater(__instance, Pick(AskLines)));
        }
        catch
        {
        }
    }

    // The ask comes a few seconds after the offer itself.
    private static System.Collections.IEnumerator AskLater(Customer c, string line)
    {
        // Uses unscaled time, so the wait is the same whatever the game's time scale.
        float until = Time.unscaledTime + 3.5f;
        while (Time.unscaledTime < until) yield return null;

        try
        {
            // The customer may be gone by now; that case ends quietly.
            c?.NPC?.MSGConversation?.SendMessage(new Message(line, Message.ESenderType.Other, true, -1), true, true);
        }
        catch
        {
        }
    }

    public static void Reset()
    {
        // Drops any bonus not yet paid.
        _pending = null;
    }

    // Plays the deal popup for the first customer found, with a test bonus already paid.
    public static void DevPopup()
    {
        try
        {
            var popup = Il2CppScheduleOne.DevUtilities.Singleton<DealCompletionPopup>.Instance;
            Customer customer = null;
            foreach (var c in Object.FindObjectsOfType<Customer>())
            {
                customer = c;
                break;
            }

            if (popup == null || customer == null)
            {
                Kit.Log?.Msg("Dev: no popup or customer.");
                return;
            }

            var bonuses = new Il2CppSystem.Collections.Generic.List<Contract.BonusPayment>();
            bonuses.Add(new Contract.BonusPayment("Quick delivery", 25f));
            // Marked paid, so the test bonus of 42 shows on the popup but is never credited.
            _pending = new Pending { Npc = NpcId(customer), Amount = 42f, At = Time.unscaledTime, Paid = true };
            popup.PlayPopup(customer, 0.9f, 0.1f, 400f, bonuses);
            Kit.Log?.Msg($"Dev: popup for {NpcName(customer)}, {popup.BonusLabels?.Length ?? 0} bonus lines.");
        }
        catch (System.Exception e)
        {
            Kit.Log?.Warning($"Dev popup: {e.Message}");
        }
    }

    // A pretend sale to the nearest customer.
    public static void DevSale(bool branded)
    {
        Customer nearest = null;
        float best = float.MaxValue;
        var me = Il2CppScheduleOne.PlayerScripts.Player.Local;
        foreach (var c in Object.FindObjectsOfType<Customer>())
        {
            // With no local player, no customer is picked and nothing happens.
            if (c == null || me == null) continue;
            float d = (c.transform.position - me.transform.position).sqrMagnitude;
            if (d < best)
            {
                best = d;
                nearest = c;
            }
        }
        if (nearest == null) return;

        // Test figures: 20 units and a bonus of 30.
        if (branded) Brand.Sold(20, 30f);
        int change = Brand.CountBuy(NpcId(nearest), NpcName(nearest), branded);
        React(nearest, change);
        Kit.Log?.Msg($"Dev: {(branded ? "branded" : "plain")} sale to {NpcName(nearest)} -> {change}; fans {Brand.FanCount}, units {Brand.UnitsSold}.");
    }
}
