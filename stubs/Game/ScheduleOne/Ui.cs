// Stand-in for the game's screens: on-screen notifications, the loading screen, the storage menu
// (its slot grid and close button), and the deal completion popup with its bonus lines.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Quests;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppScheduleOne.UI
{
    public class NotificationsManager : Singleton<NotificationsManager>
    {
        public sealed class Notification
        {
            public string Title, Subtitle;
            public Sprite Icon;
            public float Duration, At;
            public override string ToString() => Title + ": " + Subtitle;
        }

        /// <summary>Every notification shown, oldest first.</summary>
        public List<Notification> Notifications { get; } = new List<Notification>();

        public void SendNotification(string title, string subtitle, Sprite icon, float duration = 5f, bool playSound = true)
        {
            Notifications.Add(new Notification { Title = title, Subtitle = subtitle, Icon = icon, Duration = duration, At = Time.unscaledTime });
        }
    }

    public class LoadingScreen : Singleton<LoadingScreen>
    {
        public bool IsOpen { get; private set; }
        public void Open() => IsOpen = true;
        public void Close() => IsOpen = false;
    }

    /// <summary>The screen that shows a storage's slots in a grid, with a close button under it.</summary>
    public class StorageMenu : Singleton<StorageMenu>
    {
        public GridLayoutGroup SlotGridLayout { get; private set; }
        public RectTransform CloseButtonContainer { get; private set; }
        public bool IsOpen { get; private set; }
        public string TitleText { get; private set; } = "";
        public string SubtitleText { get; private set; } = "";
        public Il2CppSystem.Collections.Generic.List<ItemSlot> Slots { get; private set; }

        internal override void Awake()
        {
            base.Awake();
            var grid = new GameObject("SlotContainer");
            grid.AddComponent<RectTransform>();
            grid.transform.SetParent(transform, false);
            SlotGridLayout = grid.AddComponent<GridLayoutGroup>();
            SlotGridLayout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            SlotGridLayout.constraintCount = 5;
            SlotGridLayout.cellSize = new Vector2(80f, 80f);
            SlotGridLayout.spacing = new Vector2(10f, 10f);
            var close = new GameObject("CloseButtonContainer");
            CloseButtonContainer = close.AddComponent<RectTransform>();
            close.transform.SetParent(transform, false);
            CloseButtonContainer.anchoredPosition = new Vector2(0f, -120f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open(string title, string subtitle, Il2CppSystem.Collections.Generic.List<ItemSlot> slots)
        {
            TitleText = title ?? "";
            SubtitleText = subtitle ?? "";
            Slots = slots;
            IsOpen = true;
            PlayerCamera.Instance?.AddActiveUIElement(name);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Close() => CloseMenu();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CloseMenu()
        {
            if (!IsOpen) return;
            IsOpen = false;
            Slots = null;
            PlayerCamera.Instance?.RemoveActiveUIElement(name);
        }
    }

    /// <summary>The "deal completed" popup: the customer, the payment and one line per bonus it has room for.</summary>
    public class DealCompletionPopup : Singleton<DealCompletionPopup>
    {
        public const int BonusLines = 3;

        public TextMeshProUGUI TitleLabel { get; private set; }
        public TextMeshProUGUI PaymentLabel { get; private set; }
        public Il2CppReferenceArray<TextMeshProUGUI> BonusLabels { get; private set; }
        public bool IsPlaying { get; private set; }
        /// <summary>The lines the last popup showed: title, payment, then each bonus.</summary>
        public List<string> Shown { get; } = new List<string>();
        public int Plays { get; private set; }

        TextMeshProUGUI Label(string n)
        {
            var g = new GameObject(n);
            g.transform.SetParent(transform, false);
            var t = g.AddComponent<TextMeshProUGUI>();
            t.enabled = false;
            return t;
        }

        internal override void Awake()
        {
            base.Awake();
            TitleLabel = Label("Title");
            PaymentLabel = Label("Payment");
            BonusLabels = new Il2CppReferenceArray<TextMeshProUGUI>(BonusLines);
            for (int i = 0; i < BonusLines; i++) BonusLabels[i] = Label("Bonus" + (i + 1));
        }

        /// <summary>Shows the deal: the bonus lines hold the bonuses as they are now, as many as there are labels.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayPopup(Customer customer, float satisfaction, float originalRelationshipDelta, float basePayment, Il2CppSystem.Collections.Generic.List<Contract.BonusPayment> bonuses)
        {
            Shown.Clear();
            string who = customer != null && customer.NPC != null ? customer.NPC.fullName : "a customer";
            Show(TitleLabel, "Deal completed for " + who);
            Show(PaymentLabel, "Payment: " + MoneyManager.Format(basePayment));
            for (int i = 0; i < BonusLabels.Length; i++)
            {
                Contract.BonusPayment b = bonuses != null && i < bonuses.Count ? bonuses[i] : null;
                if (b != null) Show(BonusLabels[i], b.Title + ": +" + MoneyManager.Format(b.Amount));
                else BonusLabels[i].enabled = false;
            }
            IsPlaying = true;
            Plays++;
        }

        void Show(TextMeshProUGUI label, string text)
        {
            label.text = text;
            label.enabled = true;
            Shown.Add(text);
        }

        public void Close()
        {
            IsPlaying = false;
            TitleLabel.enabled = PaymentLabel.enabled = false;
            foreach (TextMeshProUGUI l in BonusLabels) l.enabled = false;
        }
    }
}
