// The studio screen through the host: opened with the developer keys (Ctrl+Keypad8), driven with
// the mouse, keys and typed text, read with `screen` and `pixel` on a 1920x1080 screen.
using System.Linq;
using Xunit;

namespace BrandIt.Tests
{
    public class StudioTests
    {
        /// <summary>
        /// LeftControl is held across Keypad8 and a frame so the developer key registers, then the
        /// studio gets three frames to open.
        /// </summary>
        const string Open = "load slot1; frame 2; hold LeftControl; press Keypad8; frame 2; release LeftControl; frame 3; ";
        /// <summary>
        /// Two pixels of the label preview: its middle, and a point near the top that an oval shape
        /// leaves uncovered.
        /// </summary>
        const string LabelCentre = "pixel 1216 404", LabelTop = "pixel 1216 273";

        /// <summary>
        /// Each call gets a fresh HostRun with DevKeys on, because Open needs it; extra preference
        /// lines are appended after it.
        /// </summary>
        static string Run(string script, string prefs = "")
        {
            var run = new HostRun();
            run.Prefs("[BrandIt]\nDevKeys = true\n" + prefs);
            return run.Run(Open + script);
        }

        /// <summary>What each run of a command printed, in order.</summary>
        static string[] Printed(string output, string command) =>
            output.Split("\n> ").Where(b => b.StartsWith(command)).Select(b => b.Substring(b.IndexOf('\n') + 1)).ToArray();

        [Fact]
        public void DesignTabTypesPicksShufflesUndoesAndRedrawsTheSharedLabel()
        {
            // Eight Backspaces clear "MY BRAND". The long name is cut at 18 characters, "Nightjar
            // Supply Co", and one Backspace leaves 17. Tab moves to the tagline, which stops at 26
            // characters. After Return, the typed X goes nowhere. The screen is checked again
            // after 0.4 s, then Oval and a red swatch are picked, and a left drag over the preview
            // follows.
            string output = Run(LabelCentre + "; clickon Shuffle; frame 2; screen; clickon Undo changes; frame 2; screen; " + LabelCentre + "; "
                + "clickon MY BRAND; frame 2; " + string.Concat(Enumerable.Repeat("press Backspace; ", 8)) + "type Nightjar Supply Company; frame; press Backspace; "
                + "press Tab; frame; type \" SINCE 1999 MORE\"; frame; press Return; frame; type X; frame; screen; wait 0.4; screen; "
                + "clickon Oval; frame; click 495 724; frame 2; " + LabelCentre + "; " + LabelTop + "; "
                + "mousedown left; mouse 1500 400; frame; mouse 1600 420; frame 2; mouseup left; frame; screen; clickon Packaging; frame 2; screen");
            // screens come in script order: after Shuffle, after Undo, straight after typing,
            // after 0.4 s, after the drag, and on the Packaging tab.
            string[] screens = Printed(output, "screen"), pixels = Printed(output, "pixel");

            Assert.DoesNotContain("\"MY BRAND\"", screens[0]);                  // a made-up name
            Assert.Contains("\"MY BRAND\"", screens[1]);                        // undone
            Assert.Equal(pixels[0], pixels[1]);
            Assert.Contains("18 18 20 in 'bi_Label'", pixels[1]);               // black background
            Assert.Contains("\"Nightjar Supply C\"", screens[2]);               // 18 characters, less one
            Assert.Contains("\"PREMIUM QUALITY SINCE 1999\"", screens[2]);      // 26, and Enter ended typing
            Assert.Contains("Give your brand a name", screens[2]);              // not redrawn yet
            Assert.Contains("ask for \"Nightjar Supply C\" by name", screens[3]);
            Assert.Contains("214 31 31 in 'bi_Label'", pixels[2]);              // red background
            Assert.DoesNotContain("bi_Label", pixels[3]);                       // the oval leaves the top bare
            Assert.Contains("texture 'bi_Preview'", screens[4]);
            Assert.Contains("\"Nightjar Supply C Baggie\"", screens[5]);
            Assert.DoesNotContain("WARNING", output);
        }

        [Fact]
        public void PackagingTabLabelsAndBuysForCashAndTakesNothingWithoutCashOrRoom()
        {
            // With PriceMultiplier 2, labelling costs $2 each, so Label 10 takes $20 from $5000.
            // Four clicks buy ten branded bricks each for $1600 in all, $40 apiece. The jar click
            // finds no room. Cash is then cut before Label all (5).
            string output = Run("clickon Packaging; frame 2; screen; clickon Label 10; frame 2; sounds; inv; cash; pixel 1196 370; "
                + string.Concat(Enumerable.Repeat("click 1635 662; frame 2; ", 4)) + "cash; "
                + "click 1635 517; frame 2; screen; cash; changecash -5000; clickon Label all (5); frame 2; screen; inv", "PriceMultiplier = 2\n");
            string[] screens = Printed(output, "screen"), cash = Printed(output, "cash");

            Assert.Contains("\"In your pockets: 10 plain, 0 branded. Holds 1 unit.\"", screens[0]);
            Assert.Contains("\"Labelling your own: $2 each.   New branded baggies: $4 each.\"", screens[0]);
            Assert.Contains("Sound: bi_Printer", output);
            Assert.Contains("Slot 2: wsb_baggie x10 (Branded Baggie)", Printed(output, "inv")[0]);
            Assert.Equal("Cash: $4980", cash[0].Trim());
            Assert.Contains("51 51 56", Printed(output, "pixel")[0]);           // Label 10 greyed: no plain baggies left
            Assert.Equal("Cash: $3380", cash[1].Trim());                        // four lots of ten branded bricks
            Assert.Contains("\"No room in your pockets.\"", screens[1]);        // and no jars
            Assert.Equal(cash[1], cash[2]);
            // Five labels cost $30 here, $6 each at this multiplier.
            Assert.Contains("\"Labels for 5 cost $30. You've got $0 cash on you.\"", screens[2]);
            Assert.Contains("Slot 3: jar x5 (Jar)", Printed(output, "inv")[1]);
        }

        [Fact]
        public void YourBrandTabShowsTheCareerLadderAndFansFromTheBrand()
        {
            // Four Dev: sale clicks bring the count to 80 of 100. The pixel at x 920 lies in the
            // filled part of the bar, the one at 1040 beyond it.
            string output = Run("clickon Your Brand; frame 2; screen; " + string.Concat(Enumerable.Repeat("clickon Dev: sale; frame; ", 4))
                + "frame; screen; pixel 920 331; pixel 1040 331");
            string[] screens = Printed(output, "screen"), pixels = Printed(output, "pixel");

            Assert.Contains("\"Your brand (no name yet)\"", screens[0]);
            Assert.Contains("\"New Label: +5% on branded sales\"", screens[0]);
            Assert.Contains("\"Nobody yet. Sell some branded product.\"", screens[0]);
            Assert.Contains("\"80 of 100 branded units sold to become a Local Name.\"", screens[1]);
            foreach (string figure in new[] { "\"80\"", "\"4\"", "\"$120\"", "\"1\"", "\"Street Favourite\"", "\"5,000 units\"", "\"+20%\"", "\"Fan, 4 buys\"" })
                Assert.Contains(figure, screens[1]);
            Assert.Contains("219 140 33", pixels[0]);                           // the bar is 80% full
            Assert.Contains("51 51 56", pixels[1]);
        }

        [Fact]
        public void ClosingByEscUseKeyOrButtonGivesTheKeysBackAndStoresTheBrand()
        {
            string reopen = "hold LeftControl; press Keypad8; frame 2; release LeftControl; frame 3; ";
            // Input and store are read with the studio open and again after Escape closes it. It
            // is reopened twice: E pressed straight away is ignored and E after 0.3 s closes it,
            // and then the Close button closes it.
            string output = Run("input; store Brand; press Escape; frame 2; screen; frame 2; screen; input; store Brand; "
                + reopen + "press E; frame; screen; wait 0.3; press E; frame; screen; " + reopen + "clickon Close (Esc); frame 2; screen");
            string[] screens = Printed(output, "screen"), input = Printed(output, "input"), store = Printed(output, "store");

            Assert.Equal("Input: typing on, menus open: bi_studio, cursor free, look off, move off", input[0].Trim());
            // Nothing is stored while the studio is open; closing it writes the design line read
            // in store[1].
            Assert.Equal("Store Brand: (none)", store[0].Trim());
            Assert.Contains("BRAND STUDIO", screens[0]);                        // Esc closes three frames later
            Assert.DoesNotContain("BRAND STUDIO", screens[1]);
            Assert.Equal("Input: typing off, menus open: none, cursor locked, look on, move on", input[1].Trim());
            Assert.StartsWith("Store Brand: design=1|MY BRAND|PREMIUM QUALITY|", store[1]);
            Assert.Contains("BRAND STUDIO", screens[2]);                        // the keys work again; E too soon
            Assert.DoesNotContain("BRAND STUDIO", screens[3]);
            Assert.Contains("Clicked \"Close (Esc)\"", output);
            Assert.DoesNotContain("BRAND STUDIO", screens[4]);
        }
    }
}
