/*
 * Runs the console host through HostRun with a script of key presses and clicks, then checks the
 * lines it printed. The first test runs the same script twice. One run has a preferences file that
 * turns DevKeys on, and the other has no preferences file at all. Comparing them shows the dev
 * keys act only when the setting is on. Each Run starts a fresh process in a fresh folder, so the
 * runs share no state.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace BrandIt.Tests
{
    /// <summary>The developer keys and the studio's dev buttons, with DevKeys on in the preferences.</summary>
    public class DevKeyTests
    {
        /// <summary>
        /// Options go straight to the host as command-line arguments. With devKeys false no
        /// preferences file is written, so the fresh folder has none when the host starts.
        /// </summary>
        static string Run(string script, bool devKeys = true, params string[] options)
        {
            var run = new HostRun();
            // This has to happen before run.Run, because Run starts the process, feeds it the
            // whole script and waits for it to exit.
            if (devKeys) run.Prefs("[BrandIt]\nDevKeys = true\n");
            return run.Run(script, options);
        }

        [Fact]
        public void CtrlKeysActWhileCtrlIsHeldOrJustLetGoAndOnlyWithDevKeysOn()
        {
            // HostRun.Run turns each "; " into a newline and appends quit, so every segment is one
            // command. Some keys are pressed while LeftControl is held. Backslash and Keypad9 are
            // pressed some frames after it is let go, which covers both halves of the test's name.
            const string keys = "load slot1; frame 40; hold LeftAlt; press U; frame 1; release LeftAlt; hold LeftControl; press Keypad7; frame 1; where; release LeftControl; "
                + "frame 5; press Backslash; frame 1; frame 15; press Keypad9; frame 1; put 0 20 press; put 1 20 dealer; put 2 10 dealer; put 3 5 dealer; "
                + "hold LeftControl; press L; frame 1; press Keypad8; frame 3; release LeftControl; frame 3; inv; screen";
            string on = Run(keys);
            // Regex.Matches counts every texture line across the baggie, jar and brick kinds, so
            // this checks that exactly 15 of them appear, not merely that one does.
            Assert.Equal(15, Regex.Matches(on, @"Brand It: (baggie|jar|brick)/\w+ body '").Count);
            Assert.Equal(2, Regex.Matches(on, @"Dev: items given\.").Count);
            Assert.Contains("Slot 5: bi_studio x2", on);
            Assert.Contains("Dev: station 'PackagingStation' packaging [empty] product [empty] output [empty].", on);
            Assert.Contains("> where\nPlayer at (-2.8, 0.1, 1) facing 270", on);   // at the station's stand point, facing it
            Assert.Contains("Dev: now packaging [wsb_baggie x5] product [ogkush x5 in '']; state CanBegin.", on);
            Assert.Contains("Dev: packed one: output [ogkush x1 in 'wsb_baggie'].", on);
            // Single fails if the brand is sent twice, so the keys that change the brand must
            // trigger exactly one send.
            Assert.Single(Regex.Matches(on, @"Brand It: sending the brand \(1 player\(s\), host\)\."));
            Assert.Contains("Dev: OG Kush in branded packs.", on);
            Assert.Contains("Slot 1: wsb_baggie x20 (Branded Baggie)", on);
            Assert.Contains("Slot 8: ogkush x5 in wsb_jar", on);
            Assert.Contains("Screen: label \"BRAND STUDIO\"", on);

            // This is the same script with no preferences file. Every dev-only marker must be
            // missing, which shows no key gave items, packed, sent the brand or opened the studio.
            string off = Run(keys, devKeys: false);
            foreach (string line in new[] { "body '", "Dev:", "sending the brand", "wsb_", "BRAND STUDIO" }) Assert.DoesNotContain(line, off);

            // with the Input System only, Ctrl is read off the keyboard device under its own name
            Assert.Contains("Screen: label \"BRAND STUDIO\"", Run("load slot1; frame 2; hold LeftControl; press Keypad8; frame 2; release LeftControl; frame 3; screen", true, "--input-system"));
        }

        [Fact]
        public void TheStudiosDevButtonsAndDevPlacingLogTheirLinesAndDriveTheRealPaths()
        {
            // Ctrl+Keypad8 opens the studio, and the clicks at (1680, 990), (1510, 990) and (1343,
            // 990) press its dev buttons. After that, the handover to Kyle and the equipped studio
            // aimed from the origin exercise the real sale and placing paths.
            string output = Run("load slot1; frame 40; hold LeftControl; press Keypad8; frame 1; release LeftControl; frame 3; "
                + "click 1680 990; frame 2; click 1680 990; frame 2; click 1680 990; frame 2; click 1680 990; frame 2; click 1680 990; frame 2; "
                + "click 1510 990; frame 2; popup; hold LeftControl; press Keypad8; frame 1; release LeftControl; frame 3; click 1343 990; frame 2; "
                + "collect station; handover kyle 5 1; popup; notes; buy dan bi_studio; equip bi_studio; goto 0 0 0; aim -3.5 0 2; frame 3");
            // The "-> 1" and the fan and unit counts come from the five repeated clicks on the
            // same button.
            Assert.Contains("Dev: branded sale to Kyle -> 1; fans 1, units 60.", output);
            Assert.Contains("Notification: Brand It: Your brand is now a Local Name: +8% on branded sales.", output);
            Assert.Contains("Dev: popup for Kyle, 3 bonus lines.", output);
            Assert.Contains("Popup: Quick delivery: +$25\nPopup: Brand bonus: +$42", output);
            Assert.Contains("Dev: packed one: output [ogkush x1 in 'wsb_baggie'].", output);
            // a fan at the second level: $38 x (8% + 5%) = 4.94, rounded to 5
            Assert.Contains("handover to Kyle (kyle_cooper) by you: 1/1 units branded, payment $38, fan True, bonus $5.", output);
            Assert.Contains("Popup: Brand bonus: +$5", output);
            // The equipped studio aimed at (-3.5, 0, 2) from the origin lands where the Table
            // stands, so the dev placing line names it as the blocker.
            Assert.Contains("Dev: no room, Table is in the way.", output);
        }
    }
}
