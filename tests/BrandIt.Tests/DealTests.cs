/*
 * Plays scripted command lines through HostRun and checks the printed output with substring and
 * regex asserts. Each test starts from the Studio script, then adds packing at the station (Pack),
 * handovers, presses, waits and reads. Cash and Between cut the output apart, so an assert can pin
 * a value to one step of the cash trail or to one command's section of the output.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace BrandIt.Tests
{
    /// <summary>Branded sales and fans, dealers' splits and bricks, played through the host.</summary>
    public class DealTests
    {
        /// <summary>
        /// Buys, places and opens a studio, names the brand ACME and labels the pockets' packs. The
        /// pockets then hold: 0, 1 OG Kush x20; 2 ACME baggies x10; 3 ACME jars x5; 4 Green Crack x20;
        /// 5 ACME bricks x2. Cash $2535.
        /// </summary>
        internal const string Studio = "load slot1; frame 40; buy dan bi_studio; buy hank brick 2; equip bi_studio; aim 0 0 2; frame 3; click; frame 5; "
            + "aim 0 0.5 2; frame 3; press E; frame 5; click 350 275; frame 2; press Backspace; press Backspace; press Backspace; press Backspace; "
            + "press Backspace; press Backspace; press Backspace; press Backspace; type ACME; press Return; frame 12; click 465 184; frame 3; "
            + "click 1196 370; frame 2; click 1196 516; frame 2; click 1196 662; frame 3; press Escape; frame 5; ";

        /// <summary>Packs n baggies of OG Kush at the station into pockets slot 0.</summary>
        static string Pack(int n) => $"put 2 {n} packaging; put 0 20 product; station begin {n}; collect station; ";

        /// <summary>
        /// Every amount printed after "Cash: $", in order, which comes from the cash and changecash
        /// commands; the handover line's lowercase "cash $" has no colon, so it is left out.
        /// </summary>
        static string[] Cash(string output) => Regex.Matches(output, @"Cash: \$(\S+)").Select(m => m.Groups[1].Value).ToArray();

        /// <summary>
        /// Returns the text from the first `from` up to the next `to` after it. If either marker is
        /// missing, Substring gets a negative start or length and throws, which fails the test.
        /// </summary>
        static string Between(string output, string from, string to)
        {
            int i = output.IndexOf(from);
            return output.Substring(i, output.IndexOf(to, i + from.Length) - i);
        }

        [Fact]
        public void ABrandedShareEarnsABonusLinePaidOnceTwoSecondsLaterToThePlayerOnly()
        {
            // After Pack(4), slot 0 holds 4 ACME baggies and slot 1 holds loose OG Kush, so kyle
            // gets 2 units of each. The waits read the cash at 1 s (no bonus yet), at 2.5 s (bonus
            // paid) and at 7.5 s (not paid again).
            string output = new HostRun().Run(Studio + Pack(4)
                + "handover kyle 0 2 1 2; popup; wait 1; cash; wait 1.5; cash; wait 5; cash; notes; "
                + "handover beth 1 1; popup; wait 3; cash; put 0 2 dealer; deliver beth 0 2; wait 3; cash");
            // 2 of 4 units branded, payment 4 x $38: 152 x 0.5 x 5% = 3.8, rounded to 4
            Assert.Contains("Handed over: Deal for Kyle Cooper, payment $152; cash $2687", output);
            Assert.Contains("Popup: ACME bonus: +$4", output);
            // 2535 + 152 = 2687 at the handover, then 2691 once the $4 bonus lands, still 2691
            // five seconds later, and 2729 after beth's plain $38 sale. The dealer's branded sale
            // goes to the dealer's cash, so the player's cash stays at 2729.
            Assert.Equal(new[] { "2687", "2691", "2691", "2729", "2729" }, Cash(output));
            Assert.Single(Regex.Matches(output, @"Notification: Brand It: ACME bonus: \+\$4"));
            // beth's unit comes from slot 1, the loose OG Kush, so her sale earns no bonus.
            Assert.DoesNotContain("bonus", Between(output, "> handover beth", "> wait"));
            // The dealer's 2 branded units at $38 each come to $76.
            Assert.Contains("Dealer cash $76", output);
        }

        [Fact]
        public void TheThirdBrandedBuyMakesAFanWhoAsksByNameAndThreePlainBuysLoseIt()
        {
            // Pack(3) makes three branded baggies, one for each handover, so the third handover
            // makes kyle a fan. The texts are read at 3 s and again at 4 s after the offer, and
            // the last three handovers take plain units from slot 1.
            string output = new HostRun().Run(Studio + Pack(3)
                + "handover kyle 0 1; handover kyle 0 1; handover kyle 0 1; notes; offer kyle ogkush 2; wait 3; texts; wait 1; texts; "
                + "handover kyle 1 1; handover kyle 1 1; handover kyle 1 1; texts");
            Assert.Contains("Notification: Brand It: Kyle is a fan of ACME now.", output);
            string early = Between(output, "> wait 3", "> wait 1"), late = Between(output, "> wait 1", "> handover");
            Assert.Contains("Text from Kyle Cooper: Hey, can you bring me 2x OG Kush?", early);
            Assert.Single(Regex.Matches(early, "Kyle Cooper: .*ACME"));
            Assert.Equal(2, Regex.Matches(late, "Kyle Cooper: .*ACME").Count);
            Assert.Contains("Text from Kyle Cooper: Guess you stopped doing ACME. Whatever.", output);
        }

        [Fact]
        public void FanTextsOffAndABonusMultiplierOfNoneSilenceTheFansAndTheBonus()
        {
            var run = new HostRun();
            // Written before the run: a multiplier of 0 turns the bonus off, and FanTexts = false
            // silences the fan's texts.
            run.Prefs("[BrandIt]\nBonusMultiplier = 0\nFanTexts = false\n");
            string output = run.Run(Studio + Pack(3) + "handover kyle 0 1; handover kyle 0 1; handover kyle 0 1; popup; offer kyle ogkush 2; wait 4; texts; notes");
            // Each branded baggie sells for $38, and the popup shows only the payment line.
            Assert.Contains("Popup: Payment: $38", output);
            Assert.DoesNotContain("bonus", output);
            Assert.DoesNotContain("ACME", Between(output, "> texts", "> quit"));
        }

        [Fact]
        public void DealersSplitBrandedPacksBrandedAndBricksAreBrandedOnlyAtThePlayersPress()
        {
            // `brick npc` has the dealer press slot 0's 20 OG Kush into a plain brick in the
            // output slot. The player's `brick` then presses slot 1 using one of the two ACME
            // brick packs.
            string output = new HostRun().Run(Studio + "put 0 20 press; brick npc; put 1 20 press; brick; collect press; inv; "
                + "put 0 1 dealer; split 0; split 0; put 1 1 dealer; split 2; put 5 1 packaging; put 4 20 product; station begin; item wsb_brick");
            Assert.Contains("> brick npc\nPressed: OG Kush x1 in brick, to the output slot", output);
            Assert.Contains("> brick\nPressed: OG Kush x1 in wsb_brick, to the pockets", output);   // the plain brick holds the output slot
            // One of the Studio script's two ACME brick packs is used up.
            Assert.Contains("Slot 5: wsb_brick x1", output);
            // A branded brick handed to the dealer splits into 4 branded jars (20 units, 5 per
            // jar), and one jar splits into 5 branded baggies; the plain brick, split at dealer
            // slot 2, gives plain jars.
            Assert.Contains("> split 0\nDealer cash $0: OG Kush x4 in wsb_jar\n", output);
            Assert.Contains("Dealer cash $0: OG Kush x3 in wsb_jar, OG Kush x5 in wsb_baggie\n", output);
            Assert.Contains("Dealer cash $0: OG Kush x3 in wsb_jar, OG Kush x5 in wsb_baggie, OG Kush x4 in jar", output);
            // An ACME brick pack at the packaging station is refused: the state is Mismatch, Begin
            // stays off and no slot changes.
            Assert.Contains("Station Mismatch, sign: Branded bricks are made at the brick press", output);
            Assert.Contains("[Begin off]\nStation: packaging ACME Brick x1, product Green Crack x20 (loose), output empty", output);
            // the renderer draws nothing visible, so the drawn placeholder stands as the brick's icon
            Assert.Contains("Item wsb_brick: ACME Brick, $20, icon bi_BrickPlaceholder", output);

            // with the output slot and the pockets full nothing is pressed, and no branded brick is used up
            output = new HostRun().Run(Studio + "put 0 20 press; brick npc; buy hank baggie 1; buy hank jar 1; buy hank largestoragerack 1; put 4 20 press; "
                + "changecash 4000; buy dan grandfatherclock 2; brick; brick; inv");
            // changecash 4000 pays for the two clocks. With both the pockets and the output slot
            // full, both presses find no room.
            Assert.Contains("> brick\nNothing pressed: no room for the brick", output);
            Assert.Contains("Slot 5: wsb_brick x2", output);
        }
    }
}
