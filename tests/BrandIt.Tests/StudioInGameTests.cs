// The studio in the game, through the start: for sale, the branded packs, placing it, using and
// picking it up, and the HUD rules its hints keep.
using System.IO;
using System.Linq;
using Xunit;

namespace BrandIt.Tests
{
    /// <summary>
    /// Every test starts its own HostRun and reads results from printed lines such as Ghost,
    /// Placed, Screen and Fill.
    /// </summary>
    public class StudioInGameTests
    {
        /// <summary>Loads a save, buys a studio at Hank's and places it at (0, 0, 2); the player stands at the origin.</summary>
        const string Placed = "load slot1; frame 5; buy Hank bi_studio; equip bi_studio; aim 0 0 2; frame 2; click; frame 2; ";

        /// <summary>What the commands from the first `from` up to the next `to` printed (their echoes left out).</summary>
        static string Printed(string output, string from, string to)
        {
            // The search for `to` begins after `start`, so `from` and `to` may be the same
            // command. Passing "quit" as `to` relies on the output ending with a "> quit" echo,
            // and a missing echo makes Substring throw.
            int start = output.IndexOf("> " + from + "\n"), end = output.IndexOf("> " + to + "\n", start + 1);
            // Drops echoes and blank lines and ends every line kept with "\n", so a single printed
            // line compares equal to "Main menu\n".
            return string.Concat(output.Substring(start, end - start).Split('\n').Where(line => line.Length > 0 && !line.StartsWith("> ")).Select(line => line + "\n"));
        }

        [Fact]
        public void TheStudioIsSoldAtBothHardwareShopsAtThePreferencesPriceForCash()
        {
            var run = new HostRun();
            // At 0.5 the studio costs $1200, so two bought from $5000 leave $2600.
            run.Prefs("[BrandIt]\nPriceMultiplier = 0.5\n");
            string output = run.Run("load slot1; frame 5; buy Dan bi_studio; buy Hank bi_studio; cash; inv; wait 7; item bi_studio");
            Assert.Contains("[Brand It] For sale at Dan's Hardware and Handy Hank's Hardware.", output);
            Assert.Contains("Bought 1 bi_studio at Dan's Hardware for $1200 each", output);
            Assert.Contains("Bought 1 bi_studio at Handy Hank's Hardware for $1200 each", output);
            Assert.Contains("Cash: $2600", output);
            Assert.Contains("bi_studio x2 (Brand Studio)", output);
            Assert.Contains("Item bi_studio: Brand Studio, $1200, icon bi_Studio", output);   // the icon rendered from the model
            Assert.Contains("shop categories: Furniture, Storage; stored model: paracetamol_Stored", output);
        }

        [Fact]
        public void TheBrandedTwinsAreMadeLabelledPricedNamedAndValidForProducts()
        {
            // The wsb_ items are branded twins of baggie, jar and brick, and they join the
            // product's valid packs after the three plain ones.
            string output = new HostRun().Run("load slot1; frame 5; item wsb_baggie; item wsb_jar; item wsb_brick; item ogkush");
            Assert.Contains("Brand It: 3 branded packaging types made.", output);
            Assert.Contains("Item wsb_baggie: Branded Baggie, $2", output);
            Assert.Contains("Item wsb_jar: Branded Jar, $6", output);
            Assert.Contains("Item wsb_brick: Branded Brick, $20", output);
            Assert.Matches("EquippableFilled_wsb_baggie: Body_Half_Front .*bi_Label_heldfull \\(bi_Curved, bi_LabelMat\\)", output);   // patches on the halves
            Assert.Matches("Stored_wsb_jar: .*bi_Label_stored \\(bi_Curved, bi_LabelMat\\)", output);                             // a band round the jar
            Assert.Matches("Stored_wsb_brick: .*bi_Label_stored \\(bi_Quad, bi_LabelMat\\)", output);                             // flat elsewhere
            Assert.Contains("packs: baggie, jar, brick, wsb_baggie, wsb_jar, wsb_brick", output);
        }

        [Fact]
        public void TheStudioIsPlacedSnappedTurnedOrFreeNowhereElseAndIsBackAfterReloadAndInTheNextSession()
        {
            var run = new HostRun();
            // Aiming at (0.37, 0, 2.11) puts the snapped ghost at (0.25, 0, 2). R turns it 90°,
            // holding Left Alt shows the exact point, and after Alt is released the click places
            // it snapped. The next two aims test a raised point and looking straight up. (0.3, 0,
            // 1.2) snaps to (0.25, 0, 1.25), too close to the first studio, so it turns red. The
            // script then reloads and places again facing away.
            string output = run.Run("load slot1; frame 5; buy Hank bi_studio 2; equip bi_studio; aim 0.37 0 2.11; frame 2; placed; screen; "
                + "press R; frame 2; placed; hold LeftAlt; frame 2; placed; screen; release LeftAlt; click; frame 2; placed; "
                + "aim 0 1.5 4; frame 2; screen; click; frame 2; aim 0 10 0.1; frame 2; screen; click; frame 2; "
                + "aim 0.3 0 1.2; frame 2; placed; screen; click; frame 2; inv; save; menu; load slot1; frame 5; placed; equip bi_studio; aim 0 0 -2; frame 2; placed");
            Assert.Contains("Ghost at (0.25, 0, 2) facing 0 in GhostWhite", output);
            Assert.Contains("[Click] Place Brand Studio    [R] Rotate    [Hold Left Alt] Place freely", output);
            Assert.Contains("Ghost at (0.25, 0, 2) facing 90", output);
            Assert.Contains("Ghost at (0.37, 0, 2.11) facing 90", output);
            Assert.Contains("[Click] Place Brand Studio    [R] Turn 15°    Free placement", output);
            Assert.Contains("Aim at flat ground or a floor", Printed(output, "aim 0 1.5 4", "aim 0 10 0.1"));
            Assert.Contains("Aim at the ground or a floor", Printed(output, "aim 0 10 0.1", "aim 0.3 0 1.2"));
            Assert.Contains("Ghost at (0.25, 0, 1.25) facing 90 in GhostRed", output);
            Assert.Contains("Doesn't fit here (hold Left Alt to fit it in closer)", output);
            // Of the two bought, one stays in the pockets because the second placement was
            // refused.
            Assert.Contains("bi_studio x1 (Brand Studio)", Printed(output, "inv", "save"));
            Assert.Contains("[Brand It] Put back 1 placed item(s).", output);
            Assert.Equal("Placed: bi_Placed_bi_studio at (0.25, 0, 2) facing 90\n", Printed(output.Substring(output.LastIndexOf("Loaded slot1")), "placed", "equip bi_studio"));
            Assert.Contains("Ghost at (0, 0, -2) facing 180 in GhostWhite", output);   // the old world's property bounds are gone
            Assert.Contains("bi_studio", File.ReadAllText(Directory.GetFiles(Path.Combine(run.UserData, "BrandIt", "Saves"), "slot1_*.json").Single()));
            // A second Run on the same HostRun reuses its UserData, so the studio is read back
            // from the save file.
            Assert.Contains("Placed: bi_Placed_bi_studio at (0.25, 0, 2) facing 90", run.Run("load slot1; frame 2; placed"));   // and in the next session
        }

        [Fact]
        public void LookingAtThePlacedStudioOffersItOpensItAndAHeldRightClickPicksItUpOrSaysThePocketsAreFull()
        {
            // The right button stays down for 30 frames; the screens at frame 20 and frame 30 show
            // the full-pockets message while it is still held.
            string hold = "mousedown right; frame 20; screen; frame 10; screen; mouseup right; ";
            // The first hold lasts 21 frames, with fills read after 9 of them, and it picks the
            // studio up. The studio is placed again, and the pockets are filled with bought packs
            // and a rack, so the second hold fails.
            string output = new HostRun().Run(Placed + "equip 0; aim 0 0.5 2; frame 2; screen; press E; frame 3; screen; press Escape; frame 5; "
                + "mousedown right; frame 9; fills; frame 12; mouseup right; placed; inv; "
                + "equip bi_studio; aim 0 0 2; frame 2; click; frame 2; equip 0; aim 0 0.5 2; "
                + "buy Hank baggie 30; buy Hank jar 35; buy Hank brick 10; buy Hank largestoragerack; " + hold + "placed");
            Assert.Contains("Screen: label \"[E] Brand Studio    [Hold Right Click] Pick up\"", output);
            Assert.Contains("Screen: label \"BRAND STUDIO\"", Printed(output, "press E", "press Escape"));
            // The first fill is the bar's fixed 220-pixel track; the second, at the same place, is
            // the progress with its width still growing.
            Assert.Matches("Fill at \\(850, 774.4, 220, 8\\)[^\n]*\nFill at \\(850, 774.4, [\\d.]+, 8\\)", Printed(output, "fills", "frame 12"));   // the bar and its progress
            Assert.Empty(Printed(output, "placed", "inv"));
            Assert.Contains("Slot 5: bi_studio x1 (Brand Studio)", Printed(output, "inv", "equip bi_studio"));
            Assert.Contains("Screen: label \"Your inventory is full\"", Printed(output, "frame 10", "mouseup right"));   // still up while the button is held
            // After the failed pick-up the studio is still placed where it was.
            Assert.StartsWith("Placed: bi_Placed_bi_studio at (0, 0, 2)", Printed(output.Substring(output.LastIndexOf("> mouseup right")), "placed", "quit"));
        }

        [Fact]
        public void HintsShowOnlyInGameAndAStuckTypingStateIsFreedAfterTwoSeconds()
        {
            // typing leaves the game stuck in a typing state, which hides the hints; after 3 s,
            // past the two-second limit, it is cleared and the hint returns. In the menu only
            // "Main menu" is printed.
            string output = new HostRun().Run(Placed + "equip 0; aim 0 0.5 2; frame 2; screen; typing; frame 2; screen; wait 3; screen; menu; frame; screen");
            Assert.Contains("[E] Brand Studio", Printed(output, "aim 0 0.5 2", "typing"));
            Assert.DoesNotContain("Screen:", Printed(output, "typing", "wait 3"));
            Assert.Contains("[Brand It] Input: something left the game thinking you were still typing (typing); cleared so you can use things again.", output);
            Assert.Contains("[E] Brand Studio", Printed(output, "wait 3", "menu"));
            Assert.Equal("Main menu\n", Printed(output, "menu", "quit"));
        }
    }
}
