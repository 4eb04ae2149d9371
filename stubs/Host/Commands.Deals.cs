// The host's deal commands: what the player does with customers, the packaging station and the
// brick press, and what the dealer does with its own slots, each through the game's own methods;
// each prints what the player would see (the deal popup, the station's sign, the slots).
using System;
using System.Linq;
using Il2CppScheduleOne;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI;
using StandIn;

namespace Host
{
    public static partial class Program
    {
        static partial void RegisterDeals()
        {
            On("handover", a => Deal(World.Handover(World.FindCustomer(a[0]), null, Picks(a))));
            On("deliver", a => { Deal(World.Handover(World.FindCustomer(a[0]), World.Dealer, Picks(a))); Dealer(); });
            On("popup", a => { foreach (string line in DealCompletionPopup.Instance.Shown) Console.WriteLine("Popup: " + line); });
            On("offer", a => World.FindCustomer(a[0]).OfferContract(Registry.GetItem<ProductDefinition>(a[1]), int.Parse(a[2])));
            On("put", a => Console.WriteLine("Put " + World.Move(World.Slot(int.Parse(a[0])), Target(a[2]), int.Parse(a[1])) + " in the " + a[2]));
            On("station", a => Station(a.FirstOrDefault() != "begin" ? 0 : a.Length > 1 ? int.Parse(a[1]) : 1));
            On("collect", a => Console.WriteLine("Collected " + World.Collect(a[0] == "press" ? World.Press.OutputSlot : World.Station.OutputSlot)));
            On("brick", a =>
            {
                if (!World.PressBrick(null, a.Length > 0 ? World.Dealer : null)) { Console.WriteLine("Not enough product: " + World.Press.OutputSlot); return; }
                var (brick, toOutput) = World.Press.Pressed;
                Console.WriteLine(brick == null ? "Nothing pressed: no room for the brick" : "Pressed: " + brick + (toOutput ? ", to the output slot" : ", to the pockets"));
            });
            On("split", a => { World.Dealer.SplitItemSlot(World.Dealer.ItemSlots[int.Parse(a[0])]); Dealer(); });
            On("dealer", a => Dealer());
        }

        /// <summary>The (slot, quantity) pairs after the customer's name.</summary>
        static (int, int)[] Picks(string[] a) => Enumerable.Range(0, (a.Length - 1) / 2).Select(i => (int.Parse(a[1 + 2 * i]), int.Parse(a[2 + 2 * i]))).ToArray();

        /// <summary>Where `put` moves items: the station's packaging or product slot, the press or the dealer.</summary>
        static ItemSlot Target(string where) => where switch
        {
            "packaging" => World.Station.PackagingSlot,
            "product" => World.Station.ProductSlot,
            "press" => World.Press.ProductSlots[0],
            _ => World.Dealer.ItemSlots.ToArray().First(s => s.IsEmpty),
        };

        static void Deal(Contract c) => Console.WriteLine(c == null ? "Nothing handed over" : "Handed over: " + c.Title + ", payment $" + c.Payment + "; cash $" + World.Cash);

        /// <summary>At the station's panel: presses Begin so many times and prints its state, sign, Begin button and slots.</summary>
        static void Station(int begin)
        {
            var canvas = World.StationCanvas;
            canvas.SetIsOpen(World.Station, true);
            for (int i = 0; i < begin; i++) Engine.Press(canvas.BeginButton);
            Console.WriteLine("Station " + World.Station.GetState(canvas.CurrentMode) + ", sign: " + canvas.InstructionLabel.text + " [Begin " + (canvas.BeginButton.interactable ? "on" : "off") + "]");
            Console.WriteLine("Station: packaging " + World.Station.PackagingSlot + ", product " + World.Station.ProductSlot + ", output " + World.Station.OutputSlot);
            canvas.SetIsOpen(null, false);
        }

        static void Dealer()
        {
            var d = World.Dealer;
            Console.WriteLine("Dealer cash $" + d.Cash + ": " + string.Join(", ", d.ItemSlots.ToArray().Where(s => !s.IsEmpty)));
        }
    }
}
