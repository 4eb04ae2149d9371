// Stand-in for the game's economy: the cash (MoneyManager), the shops and their listings, customers
// with their deal offers and handovers, contracts and their payment, dealers with their own
// inventory and pack splitting, and the NPCs' text messages to the player.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Relation;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI;
using UnityEngine;

namespace Il2CppScheduleOne.Money
{
    /// <summary>The player's cash.</summary>
    public class MoneyManager : NetworkSingleton<MoneyManager>
    {
        public float cashBalance { get; internal set; }

        /// <summary>Adds (or with a negative change takes) cash; the balance never goes below zero.</summary>
        public void ChangeCashBalance(float change, bool visualizeChange = true, bool playCashSound = false)
        {
            cashBalance = Mathf.Max(0f, (float)Math.Round(cashBalance + change, 2));
        }

        internal static string Format(float amount) => "$" + amount.ToString("#,0.##", CultureInfo.InvariantCulture);
    }
}

namespace Il2CppScheduleOne.UI.Shop
{
    public enum EShopCategory { Furniture, Storage, Tools, Lighting, Packaging, Growing, Consumable, Equipment }

    /// <summary>One item a shop sells, at the item's base purchase price unless overridden.</summary>
    public class ShopListing : Il2CppSystem.Object
    {
        public class CategoryInstance : Il2CppSystem.Object
        {
            public CategoryInstance() { }
            public CategoryInstance(EShopCategory category) { Category = category; }
            public EShopCategory Category { get; set; }
        }

        public StorableItemDefinition Item { get; set; }
        public Sprite Icon { get; set; }
        public bool OverridePrice { get; set; }
        public float OverriddenPrice { get; set; }
        public string Name => Item != null ? Item.Name : "";
        public float Price => OverridePrice ? OverriddenPrice : Item != null ? Item.BasePurchasePrice : 0f;
    }

    public class ShopInterface : MonoBehaviour
    {
        public string ShopName { get; set; } = "";
        public string ShopCode { get; set; } = "";
        public Il2CppSystem.Collections.Generic.List<ShopListing> Listings { get; } = new Il2CppSystem.Collections.Generic.List<ShopListing>();

        public ShopListing GetListing(string itemId)
        {
            foreach (ShopListing l in Listings)
                if (l?.Item != null && string.Equals(l.Item.ID, itemId, StringComparison.OrdinalIgnoreCase)) return l;
            return null;
        }

        /// <summary>Buys with the player's cash into the player's inventory; message says what happened.</summary>
        public bool Buy(string itemId, int quantity, out string message)
        {
            quantity = Math.Max(1, quantity);
            ShopListing listing = GetListing(itemId);
            if (listing == null) { message = ShopName + " doesn't sell " + itemId + "."; return false; }
            MoneyManager money = MoneyManager.Instance;
            PlayerInventory inv = PlayerInventory.Instance;
            if (money == null || inv == null) { message = "There is nobody to sell to."; return false; }
            float cost = listing.Price * quantity;
            if (money.cashBalance + 0.001f < cost)
            {
                message = "You can't afford " + quantity + " x " + listing.Name + " (" + MoneyManager.Format(cost) + "; you have " + MoneyManager.Format(money.cashBalance) + ").";
                return false;
            }
            ItemInstance item = listing.Item.GetDefaultInstance(quantity);
            if (!inv.CanItemFitInInventory(item, quantity)) { message = "Your inventory is full."; return false; }
            money.ChangeCashBalance(-cost);
            inv.AddItemToInventory(item);
            message = "Bought " + quantity + " x " + listing.Name + " at " + ShopName + " for " + MoneyManager.Format(cost) + ".";
            return true;
        }
    }
}

namespace Il2CppScheduleOne.Quests
{
    /// <summary>A deal: so much of a product for a payment.</summary>
    public class Contract : Il2CppSystem.Object
    {
        public class BonusPayment : Il2CppSystem.Object
        {
            public BonusPayment(string title, float amount) { Title = title; Amount = amount; }
            public string Title;
            public float Amount;
        }

        public Contract(Customer customer, ProductDefinition product, int quantity, float payment)
        {
            Customer = customer; Product = product; Quantity = quantity; Payment = payment;
        }

        public Customer Customer { get; }
        public ProductDefinition Product { get; }
        /// <summary>Units of product wanted.</summary>
        public int Quantity { get; }
        public float Payment { get; set; }
        /// <summary>The dealer who delivers it, or null when the player does.</summary>
        public Dealer Dealer { get; set; }
        public bool IsCompleted { get; private set; }
        public string Title => "Deal for " + (Customer != null && Customer.NPC != null ? Customer.NPC.fullName : "a customer");

        internal void Complete() => IsCompleted = true;

        /// <summary>Pays the deal, with its bonuses, into the player's cash.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SubmitPayment(float bonusTotal)
        {
            MoneyManager m = MoneyManager.Instance;
            if (m != null) m.ChangeCashBalance(Payment + bonusTotal, true, true);
        }
    }
}

namespace Il2CppScheduleOne.Economy
{
    public class Customer : MonoBehaviour
    {
        public NPC NPC => GetComponent<NPC>();
        /// <summary>The deal this customer has offered and not yet had delivered.</summary>
        public Contract OfferedContract { get; private set; }
        public int CompletedDeals { get; private set; }
        public float LastSatisfaction { get; private set; }

        /// <summary>A sample can be offered to someone not yet a customer who knows one of yours.</summary>
        public bool SampleOptionValid(ref string invalidReason)
        {
            NPCRelationData rel = NPC != null ? NPC.RelationData : null;
            if (rel == null) { invalidReason = "They won't talk to you"; return false; }
            if (rel.Unlocked) { invalidReason = "Already a customer"; return false; }
            foreach (NPC c in rel.Connections)
                if (c != null && c.RelationData != null && c.RelationData.Unlocked) { invalidReason = null; return true; }
            invalidReason = "Nobody they know buys from you";
            return false;
        }

        /// <summary>The customer asks the player for a deal at the product's market value.</summary>
        public Contract OfferContract(ProductDefinition product, int quantity)
        {
            var c = new Contract(this, product, quantity, Mathf.Round(quantity * (product != null ? product.MarketValue : 0f)));
            OfferedContract = c;
            NotifyPlayerOfContract(c);
            return c;
        }

        /// <summary>The offer reaches the player as a text.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void NotifyPlayerOfContract(Contract contract)
        {
            if (contract == null) return;
            NPC n = NPC;
            string what = contract.Quantity + "x " + (contract.Product != null ? contract.Product.Name : "product");
            n?.MSGConversation?.SendMessage(new Message("Hey, can you bring me " + what + "? I'll pay " + MoneyManager.Format(contract.Payment) + ".", Message.ESenderType.Other, true, -1), true, true);
        }

        /// <summary>
        /// A handover for a contract: the customer takes the items and judges them against the deal;
        /// for the player the deal popup shows the payment and bonus lines, and the payment with the
        /// bonuses shown goes to the player's cash; a dealer's delivery pays the dealer.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProcessHandover(Contract contract, Il2CppSystem.Collections.Generic.List<ItemInstance> items, bool handoverByPlayer, bool giveBonuses = true)
        {
            if (contract == null || items == null) return;
            int matched = 0;
            for (int i = 0; i < items.Count; i++)
            {
                ProductItemInstance p = items[i]?.TryCast<ProductItemInstance>();
                if (p != null && contract.Product != null && string.Equals(p.ID, contract.Product.ID, StringComparison.OrdinalIgnoreCase)) matched += p.Amount;
            }
            int wanted = Math.Max(1, contract.Quantity);
            float satisfaction = Mathf.Clamp01(matched / (float)wanted);
            NPCRelationData rel = NPC != null ? NPC.RelationData : null;
            float relationBefore = rel != null ? rel.RelationDelta : 0f;
            if (rel != null) { rel.ChangeRelationship((satisfaction - 0.5f) * 0.5f); rel.Unlocked = true; }

            var bonuses = new Il2CppSystem.Collections.Generic.List<Contract.BonusPayment>();
            if (giveBonuses && matched > wanted) bonuses.Add(new Contract.BonusPayment("Generosity Bonus", 10f * (matched - wanted)));

            contract.Complete();
            if (ReferenceEquals(OfferedContract, contract)) OfferedContract = null;
            CompletedDeals++;
            LastSatisfaction = satisfaction;
            if (handoverByPlayer)
            {
                // The popup shows the deal's bonus lines; the payment then adds up the lines it showed.
                DealCompletionPopup popup = DealCompletionPopup.Instance;
                if (popup != null) popup.PlayPopup(this, satisfaction, relationBefore, contract.Payment, bonuses);
                contract.SubmitPayment(Total(bonuses));
            }
            else if (contract.Dealer != null) contract.Dealer.Cash += contract.Payment + Total(bonuses);
        }

        static float Total(Il2CppSystem.Collections.Generic.List<Contract.BonusPayment> bonuses)
        {
            float total = 0f;
            foreach (Contract.BonusPayment b in bonuses) if (b != null) total += b.Amount;
            return total;
        }
    }

    /// <summary>An NPC who sells for the player, from an inventory of its own.</summary>
    public class Dealer : NPC
    {
        public const int SlotCount = 6;

        public float Cash { get; set; }
        public Il2CppSystem.Collections.Generic.List<ItemSlot> ItemSlots { get; } = new Il2CppSystem.Collections.Generic.List<ItemSlot>();

        internal override void Awake()
        {
            base.Awake();
            for (int i = 0; i < SlotCount; i++) ItemSlots.Add(new ItemSlot());
        }

        /// <summary>Onto matching stacks, then into free slots; what doesn't fit is dropped.</summary>
        public void AddItemToInventory(ItemInstance item) => Slots.Insert(ItemSlots, item);

        public bool CanItemFit(ItemInstance item, int quantity) => Slots.Capacity(ItemSlots, item) >= quantity;

        /// <summary>
        /// Breaks one pack in the slot into the product's next smaller packaging (a brick into jars,
        /// a jar into baggies); units left over stay loose.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SplitItemSlot(ItemSlot slot)
        {
            ProductItemInstance p = slot?.ItemInstance?.TryCast<ProductItemInstance>();
            PackagingDefinition pack = p?.AppliedPackaging;
            var valid = p?.Definition?.TryCast<ProductDefinition>()?.ValidPackaging;
            if (pack == null || valid == null) return;
            PackagingDefinition smaller = null;
            for (int i = 0; i < valid.Length; i++)
            {
                PackagingDefinition v = valid[i];
                if (v == null || v.Quantity <= 0 || v.Quantity >= pack.Quantity) continue;
                if (smaller == null || v.Quantity > smaller.Quantity) smaller = v;
            }
            if (smaller == null) return;
            int per = pack.Quantity / smaller.Quantity, loose = pack.Quantity % smaller.Quantity;
            var pieces = (ProductItemInstance)p.GetCopy(per);
            pieces.SetPackaging(smaller);
            slot.ChangeQuantity(-1, false);
            AddItemToInventory(pieces);
            if (loose > 0) AddItemToInventory(new ProductItemInstance(p.Definition, loose));
        }
    }
}

namespace Il2CppScheduleOne.Messaging
{
    public class Message : Il2CppSystem.Object
    {
        public enum ESenderType { Player, Other }

        public Message(string _text, ESenderType _type, bool _endOfGroup = false, int _messageId = -1)
        {
            text = _text; sender = _type; endOfGroup = _endOfGroup; messageId = _messageId;
        }

        public string text;
        public ESenderType sender;
        public bool endOfGroup;
        public int messageId;
    }

    /// <summary>The phone conversation between the player and one NPC.</summary>
    public class MSGConversation : Il2CppSystem.Object
    {
        /// <summary>Every message sent in any conversation, in order.</summary>
        internal static readonly List<(MSGConversation conversation, Message message)> s_Sent = new List<(MSGConversation, Message)>();

        public MSGConversation(NPC npc) { this.sender = npc; }

        public NPC sender;
        public string contactName => sender != null ? sender.fullName : "Unknown";
        public Il2CppSystem.Collections.Generic.List<Message> messageHistory { get; } = new Il2CppSystem.Collections.Generic.List<Message>();

        /// <summary>Adds the message to the conversation; a text from the NPC also raises a phone notification.</summary>
        public void SendMessage(Message message, bool notify = true, bool network = true)
        {
            if (message == null) return;
            messageHistory.Add(message);
            s_Sent.Add((this, message));
            if (notify && message.sender == Message.ESenderType.Other)
                NotificationsManager.Instance?.SendNotification(contactName, message.text, null, 5f, true);
        }
    }
}
