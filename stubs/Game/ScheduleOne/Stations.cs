// Stand-in for the game's work stations: the packaging station (packaging, product and output
// slots, its state and packing one pack), its on-screen panel (sign and Begin button), and the
// brick press (product slots, the brick packaging it presses product into, its output).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppTMPro;
using UnityEngine;

namespace Il2CppScheduleOne.ObjectScripts
{
    public class PackagingStation : MonoBehaviour
    {
        public enum EMode { Package, Unpackage }
        public enum EState { CanBegin, Ready, MissingItems, InsufficentProduct, OutputSlotFull, Mismatch, PackageSlotFull, ProductSlotFull }

        /// <summary>Where the player stands to work the station.</summary>
        public Transform StandPoint { get; set; }
        public ItemSlot PackagingSlot { get; } = new ItemSlot();
        public ItemSlot ProductSlot { get; } = new ItemSlot();
        public ItemSlot OutputSlot { get; } = new ItemSlot();
        public IEnumerable<ItemSlot> ItemSlots => new[] { PackagingSlot, ProductSlot, OutputSlot };

        /// <summary>Whether packing (or unpacking) one pack can start, and if not, why.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public EState GetState(EMode mode)
        {
            if (mode == EMode.Unpackage)
            {
                ProductItemInstance packed = OutputSlot.ItemInstance?.TryCast<ProductItemInstance>();
                if (packed == null || packed.AppliedPackaging == null) return EState.MissingItems;
                ItemInstance loose = Loose(packed, packed.AppliedPackaging.Quantity);
                if (PackagingSlot.GetCapacityForItem(packed.AppliedPackaging.GetDefaultInstance(1)) < 1) return EState.PackageSlotFull;
                if (ProductSlot.GetCapacityForItem(loose) < loose.Quantity) return EState.ProductSlotFull;
                return EState.CanBegin;
            }
            if (PackagingSlot.ItemInstance == null || ProductSlot.ItemInstance == null) return EState.MissingItems;
            PackagingDefinition pack = PackagingSlot.ItemInstance.Definition?.TryCast<PackagingDefinition>();
            ProductItemInstance product = ProductSlot.ItemInstance.TryCast<ProductItemInstance>();
            if (pack == null || product == null || product.AppliedPackaging != null) return EState.Mismatch;
            var valid = product.Definition?.TryCast<ProductDefinition>()?.ValidPackaging;
            bool fits = false;
            for (int i = 0; valid != null && i < valid.Length; i++)
                if (valid[i] != null && string.Equals(valid[i].ID, pack.ID, StringComparison.OrdinalIgnoreCase)) fits = true;
            if (!fits) return EState.Mismatch;
            if (product.Quantity < Math.Max(1, pack.Quantity)) return EState.InsufficentProduct;
            if (OutputSlot.GetCapacityForItem(Packed(product, pack)) < 1) return EState.OutputSlotFull;
            return EState.CanBegin;
        }

        /// <summary>What packing hands back: the pack on the station says which packaging it is.</summary>
        static PackagingDefinition Result(PackagingDefinition pack)
        {
            var fp = pack.FunctionalPackaging;
            return fp != null && fp.Definition != null ? fp.Definition : pack;
        }

        static ProductItemInstance Packed(ProductItemInstance product, PackagingDefinition pack)
        {
            var one = (ProductItemInstance)product.GetCopy(1);
            one.SetPackaging(Result(pack));
            return one;
        }

        static ItemInstance Loose(ProductItemInstance packed, int units) => new ProductItemInstance(packed.Definition, units);

        /// <summary>Packs one: a pack and what it holds of the product become one packed item in the output.</summary>
        public void PackSingleInstance()
        {
            PackagingDefinition pack = PackagingSlot.ItemInstance?.Definition?.TryCast<PackagingDefinition>();
            ProductItemInstance product = ProductSlot.ItemInstance?.TryCast<ProductItemInstance>();
            int units = pack != null ? Math.Max(1, pack.Quantity) : 0;
            if (pack == null || product == null || product.Quantity < units) return;
            ProductItemInstance packed = Packed(product, pack);
            if (OutputSlot.GetCapacityForItem(packed) < 1) return;
            ProductSlot.ChangeQuantity(-units, false);
            PackagingSlot.ChangeQuantity(-1, false);
            OutputSlot.AddItem(packed, false);
        }

        /// <summary>Unpacks one packed item from the output back into a pack and loose product.</summary>
        public void UnpackSingleInstance()
        {
            if (GetState(EMode.Unpackage) != EState.CanBegin) return;
            var packed = OutputSlot.ItemInstance.TryCast<ProductItemInstance>();
            PackagingDefinition pack = packed.AppliedPackaging;
            OutputSlot.ChangeQuantity(-1, false);
            PackagingSlot.AddItem(pack.GetDefaultInstance(1), false);
            ProductSlot.AddItem(Loose(packed, pack.Quantity), false);
        }
    }

    public class BrickPress : MonoBehaviour
    {
        /// <summary>The NPC working the press, or null when the player is.</summary>
        public NetworkObject NPCUserObject { get; set; }
        /// <summary>The packaging pressed product comes out in.</summary>
        public PackagingDefinition BrickPackaging { get; set; }
        public Il2CppReferenceArray<ItemSlot> ProductSlots { get; } = new Il2CppReferenceArray<ItemSlot>(new[] { new ItemSlot(), new ItemSlot() });
        public ItemSlot OutputSlot { get; } = new ItemSlot();
        public Il2CppSystem.Collections.Generic.List<ItemSlot> ItemSlots { get; } = new Il2CppSystem.Collections.Generic.List<ItemSlot>();

        internal override void Awake()
        {
            foreach (ItemSlot s in ProductSlots) ItemSlots.Add(s);
            ItemSlots.Add(OutputSlot);
        }

        int UnitsPerBrick => BrickPackaging != null ? Math.Max(1, BrickPackaging.Quantity) : 20;

        int LooseUnits(string id)
        {
            int n = 0;
            foreach (ItemSlot s in ProductSlots)
            {
                ProductItemInstance p = s.ItemInstance?.TryCast<ProductItemInstance>();
                if (p != null && p.AppliedPackaging == null && string.Equals(p.ID, id, StringComparison.OrdinalIgnoreCase)) n += p.Quantity;
            }
            return n;
        }

        /// <summary>True when the product slots hold enough of one loose product for a brick; product is it.</summary>
        public bool HasSufficientProduct(out ProductItemInstance product)
        {
            foreach (ItemSlot s in ProductSlots)
            {
                ProductItemInstance p = s.ItemInstance?.TryCast<ProductItemInstance>();
                if (p == null || p.AppliedPackaging != null || LooseUnits(p.ID) < UnitsPerBrick) continue;
                product = p;
                return true;
            }
            product = null;
            return false;
        }

        /// <summary>
        /// The press comes down: a brick's worth of the product is pressed into BrickPackaging and
        /// put in the output slot (or, when that holds something else, handed to the player).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CompletePress(ProductItemInstance product)
        {
            Pressed = default;
            PackagingDefinition pack = BrickPackaging;
            if (product == null || pack == null) return;
            int need = Math.Max(1, pack.Quantity);
            if (LooseUnits(product.ID) < need) return;
            var brick = new ProductItemInstance(product.Definition, 1);
            brick.SetPackaging(pack);
            PlayerInventory inv = PlayerInventory.Instance;
            bool toOutput = OutputSlot.GetCapacityForItem(brick) >= 1;
            if (!toOutput && (inv == null || !inv.CanItemFitInInventory(brick, 1))) return;
            foreach (ItemSlot s in ProductSlots)
            {
                ProductItemInstance p = s.ItemInstance?.TryCast<ProductItemInstance>();
                if (need <= 0 || p == null || p.AppliedPackaging != null || !string.Equals(p.ID, product.ID, StringComparison.OrdinalIgnoreCase)) continue;
                int take = Math.Min(need, p.Quantity);
                s.ChangeQuantity(-take, false);
                need -= take;
            }
            if (toOutput) OutputSlot.AddItem(brick, false);
            else inv.AddItemToInventory(brick);
            Pressed = (brick, toOutput);
        }

        /// <summary>The last brick pressed and whether it went to the output slot (else the pockets), for the host to print.</summary>
        internal (ProductItemInstance Brick, bool ToOutput) Pressed;
    }
}

namespace Il2CppScheduleOne.UI.Stations
{
    /// <summary>The packaging station's panel: its sign and its Begin button follow the station's state.</summary>
    public class PackagingStationCanvas : Singleton<PackagingStationCanvas>
    {
        public PackagingStation Station { get; private set; }
        public PackagingStation.EMode CurrentMode { get; set; }
        public bool IsOpen => Station != null;
        public TextMeshProUGUI InstructionLabel { get; private set; }
        public Color InstructionColor { get; set; } = Color.white;
        public Color InstructionWarningColor { get; set; } = new Color(1f, 0.35f, 0.3f, 1f);
        public UnityEngine.UI.Button BeginButton { get; private set; }

        internal override void Awake()
        {
            base.Awake();
            var label = new GameObject("InstructionLabel");
            label.transform.SetParent(transform, false);
            InstructionLabel = label.AddComponent<TextMeshProUGUI>();
            var button = new GameObject("BeginButton");
            button.transform.SetParent(transform, false);
            BeginButton = button.AddComponent<UnityEngine.UI.Button>();
            BeginButton.onClick.AddListener(Begin);
        }

        /// <summary>Opens the panel on a station (or closes it with null); it follows the station's slots while open.</summary>
        public void SetIsOpen(PackagingStation station, bool open)
        {
            if (Station != null) foreach (ItemSlot s in Station.ItemSlots) s.onItemDataChanged -= UpdateUI;
            Station = open ? station : null;
            if (Station != null) foreach (ItemSlot s in Station.ItemSlots) s.onItemDataChanged += UpdateUI;
            PlayerCamera cam = PlayerCamera.Instance;
            if (cam != null) { if (Station != null) cam.AddActiveUIElement(name); else cam.RemoveActiveUIElement(name); }
            UpdateUI();
        }

        /// <summary>Writes the sign and the Begin button from the station's state.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateUI()
        {
            if (Station == null)
            {
                InstructionLabel.enabled = false;
                BeginButton.interactable = false;
                return;
            }
            PackagingStation.EState state = Station.GetState(CurrentMode);
            bool go = state == PackagingStation.EState.CanBegin || state == PackagingStation.EState.Ready;
            InstructionLabel.text = state switch
            {
                PackagingStation.EState.CanBegin or PackagingStation.EState.Ready => CurrentMode == PackagingStation.EMode.Package ? "Ready to package" : "Ready to unpackage",
                PackagingStation.EState.MissingItems => CurrentMode == PackagingStation.EMode.Package ? "Place packaging and product in the slots" : "Place packaged product in the output slot",
                PackagingStation.EState.InsufficentProduct => "Not enough product for this packaging",
                PackagingStation.EState.OutputSlotFull => "The output slot is full",
                PackagingStation.EState.Mismatch => "This product can't be packed in this packaging",
                PackagingStation.EState.PackageSlotFull => "The packaging slot is full",
                _ => "The product slot is full",
            };
            InstructionLabel.color = go ? InstructionColor : InstructionWarningColor;
            InstructionLabel.enabled = true;
            BeginButton.interactable = go;
        }

        /// <summary>The Begin button: packs (or unpacks) one when the station can begin.</summary>
        public void Begin()
        {
            if (Station == null || !BeginButton.interactable) return;
            PackagingStation.EState state = Station.GetState(CurrentMode);
            if (state == PackagingStation.EState.CanBegin || state == PackagingStation.EState.Ready)
            {
                if (CurrentMode == PackagingStation.EMode.Package) Station.PackSingleInstance();
                else Station.UnpackSingleInstance();
            }
            UpdateUI();
        }
    }
}
