// Stand-in for the game's player: Player (the local one and the session's list), PlayerCamera (the
// eye, open menus, looking), PlayerInventory (hotbar slots, the equipped slot and what is held),
// PlayerMovement, and GameInput, the game's buttons read from the engine's input.
using System;
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Il2CppScheduleOne.PlayerScripts
{
    public class Player : MonoBehaviour
    {
        /// <summary>The player this program plays; null outside a game.</summary>
        public static Player Local { get; internal set; }
        /// <summary>Every player in the session, this one included.</summary>
        public static Il2CppSystem.Collections.Generic.List<Player> PlayerList { get; } = new Il2CppSystem.Collections.Generic.List<Player>();

        public string PlayerName { get; set; } = "Player";
        public bool IsLocalPlayer => ReferenceEquals(Local, this);
        public bool IsInVehicle { get; set; }
        public bool IsSleeping { get; set; }
        public bool IsArrested { get; set; }

        internal override void Awake() => PlayerList.Add(this);

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            PlayerList.Remove(this);
            if (ReferenceEquals(Local, this)) Local = null;
        }
    }

    /// <summary>The local player's eye: its camera, the menus open on it, and where it looks.</summary>
    public class PlayerCamera : PlayerSingleton<PlayerCamera>
    {
        readonly List<string> _activeUIElements = new List<string>();

        public Camera Camera => GetComponent<Camera>();
        public int ActiveUIElementCount => _activeUIElements.Count;
        public IReadOnlyList<string> ActiveUIElements => _activeUIElements;
        public bool CanLook { get; private set; } = true;

        public void AddActiveUIElement(string name) { if (!_activeUIElements.Contains(name)) _activeUIElements.Add(name); }
        public void RemoveActiveUIElement(string name) => _activeUIElements.Remove(name);
        public void SetCanLook(bool c) => CanLook = c;

        /// <summary>Turns the view towards a point (the mouse look); nothing while looking is off.</summary>
        public bool LookAt(Vector3 point)
        {
            if (!CanLook) return false;
            Vector3 d = point - transform.position;
            if (d.sqrMagnitude < 1e-6f) return false;
            transform.rotation = Quaternion.LookRotation(d.normalized);
            return true;
        }
    }

    public class HotbarSlot : ItemSlot
    {
        public bool IsEquipped { get; internal set; }
    }

    public class PlayerInventory : PlayerSingleton<PlayerInventory>
    {
        public const int HotbarSize = 9;

        public Il2CppSystem.Collections.Generic.List<HotbarSlot> hotbarSlots { get; } = new Il2CppSystem.Collections.Generic.List<HotbarSlot>();
        /// <summary>The hotbar slot in hand, or null.</summary>
        public HotbarSlot equippedSlot { get; private set; }
        public int EquippedSlotIndex => equippedSlot == null ? -1 : hotbarSlots.IndexOf(equippedSlot);
        /// <summary>The equipped item's model in the player's hand, or null.</summary>
        public Equippable Equippable { get; private set; }
        ItemInstance _heldFor;

        IList<ItemSlot> AllSlots
        {
            get { var l = new List<ItemSlot>(); foreach (HotbarSlot s in hotbarSlots) l.Add(s); return l; }
        }

        internal override void Awake()
        {
            base.Awake();
            for (int i = 0; i < HotbarSize; i++)
            {
                var s = new HotbarSlot();
                s.onItemDataChanged += () => { if (s == equippedSlot) RefreshHeld(); };
                hotbarSlots.Add(s);
            }
        }

        /// <summary>Equips the hotbar slot at index (0-based); -1 puts everything away.</summary>
        public void SetEquippedSlotIndex(int index)
        {
            if (equippedSlot != null) equippedSlot.IsEquipped = false;
            equippedSlot = index >= 0 && index < hotbarSlots.Count ? hotbarSlots[index] : null;
            if (equippedSlot != null) equippedSlot.IsEquipped = true;
            RefreshHeld();
        }

        /// <summary>Puts the equipped item's model in the hand, or takes it away.</summary>
        void RefreshHeld()
        {
            ItemInstance item = equippedSlot?.ItemInstance;
            if (item != null && _heldFor != null && item.CanStackWith(_heldFor) && Equippable != null) return;
            if (Equippable != null) Destroy(Equippable.gameObject);
            Equippable = null;
            _heldFor = item;
            if (item == null) return;
            Equippable prefab = item.Definition != null ? item.Definition.Equippable : null;
            if (item is ProductItemInstance p && p.AppliedPackaging != null && p.AppliedPackaging.Equippable_Filled != null) prefab = p.AppliedPackaging.Equippable_Filled;
            if (prefab == null) return;
            Transform hand = PlayerCamera.Instance != null ? PlayerCamera.Instance.transform : transform;
            GameObject held = Instantiate(prefab.gameObject, hand);
            held.name = prefab.gameObject.name;
            held.transform.localPosition = new Vector3(0.25f, -0.25f, 0.5f);
            held.transform.localRotation = Quaternion.identity;
            held.SetActive(true);
            Equippable = held.GetComponent<Equippable>();
        }

        public uint GetAmountOfItem(string ID) => ItemFramework.Slots.Count(AllSlots, ID);

        public void RemoveAmountOfItem(string ID, uint amount = 1) => ItemFramework.Slots.Remove(AllSlots, ID, amount);

        /// <summary>True when the whole quantity fits, on matching stacks and in free slots.</summary>
        public bool CanItemFitInInventory(ItemInstance item, int quantity = 1) =>
            item != null && ItemFramework.Slots.Capacity(AllSlots, item) >= quantity;

        /// <summary>Adds the item with its quantity: onto matching stacks, then into free slots. What doesn't fit is dropped.</summary>
        public void AddItemToInventory(ItemInstance item) => ItemFramework.Slots.Insert(AllSlots, item);
    }

    public class PlayerMovement : PlayerSingleton<PlayerMovement>
    {
        public bool CanMove { get; set; } = true;

        /// <summary>Puts the player at a position, facing the rotation's heading; the view levels out.</summary>
        public void Teleport(Vector3 position, Quaternion rotation, bool resetLook = true)
        {
            transform.position = position;
            transform.rotation = Quaternion.Euler(0f, rotation.eulerAngles.y, 0f);
            if (resetLook && PlayerCamera.Instance != null) PlayerCamera.Instance.transform.localRotation = Quaternion.identity;
        }

        /// <summary>Walks by the given offset on the ground; nothing while movement is off.</summary>
        public bool Move(Vector3 offset)
        {
            if (!CanMove) return false;
            transform.position = transform.position + new Vector3(offset.x, 0f, offset.z);
            return true;
        }
    }
}

namespace Il2CppScheduleOne
{
    /// <summary>The game's input: its buttons, read from the engine's mouse and keyboard.</summary>
    public class GameInput : Singleton<GameInput>
    {
        public enum ButtonCode { PrimaryClick, SecondaryClick, TertiaryClick, Forward, Backward, Left, Right, Jump, Crouch, Sprint, Interact, Escape, RotateLeft, RotateRight }

        /// <summary>While true (a text box has the keys) the game's buttons read as up.</summary>
        public static bool IsTyping { get; set; }

        public PlayerInput PlayerInput => GetComponent<PlayerInput>();

        internal override void Awake()
        {
            base.Awake();
            if (GetComponent<PlayerInput>() == null) gameObject.AddComponent<PlayerInput>();
        }

        static bool Live
        {
            get
            {
                GameInput g = Instance;
                if (g == null || IsTyping) return false;
                PlayerInput pi = g.PlayerInput;
                return pi == null || pi.inputIsActive;
            }
        }

        /// <summary>True on the frame the button goes down.</summary>
        public static bool GetButtonDown(ButtonCode button) => Live && Read(button, true);
        /// <summary>True while the button is held.</summary>
        public static bool GetButton(ButtonCode button) => Live && Read(button, false);

        static bool Read(ButtonCode b, bool down)
        {
            int mouse = b == ButtonCode.PrimaryClick ? 0 : b == ButtonCode.SecondaryClick ? 1 : b == ButtonCode.TertiaryClick ? 2 : -1;
            // The game's own input reads the devices, so it works whether or not the legacy Input class throws.
            KeyCode k = mouse >= 0 ? KeyCode.Mouse0 + mouse : KeyOf(b);
            return down ? InputState.Down(k) : InputState.Held(k);
        }

        static KeyCode KeyOf(ButtonCode b) => b switch
        {
            ButtonCode.Forward => KeyCode.W,
            ButtonCode.Backward => KeyCode.S,
            ButtonCode.Left => KeyCode.A,
            ButtonCode.Right => KeyCode.D,
            ButtonCode.Jump => KeyCode.Space,
            ButtonCode.Crouch => KeyCode.LeftControl,
            ButtonCode.Sprint => KeyCode.LeftShift,
            ButtonCode.Interact => KeyCode.E,
            ButtonCode.Escape => KeyCode.Escape,
            ButtonCode.RotateLeft => KeyCode.Q,
            ButtonCode.RotateRight => KeyCode.R,
            _ => KeyCode.None,
        };
    }
}
