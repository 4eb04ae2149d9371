/*
 * Drives a fresh HostRun per test through scripted commands ("; " between them) and checks the
 * printed output and the files under its UserData. The save tests cover the per-save file under
 * BrandIt/Saves, moving it aside when a used slot starts a new game, falling back to the
 * companion's file under HoldTheFort, and an unreadable file. The co-op tests cover a host
 * relaying partner designs with a throttled notice, a guest asking for the host's design and
 * keeping its own edits, lobby member and lobby data in both directions, and companion linking at
 * levels three and two. Designs are pipe-separated strings compared verbatim with what is sent.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace BrandIt.Tests
{
    /// <summary>Saves, co-op and the companion mod, each through the host as a player runs it.</summary>
    public class SaveAndCoopTests
    {
        /// <summary>
        /// A design with a name other than the plain one, so seeing it after a reload shows it came
        /// back from the file.
        /// </summary>
        const string Acme = "1|ACME|FINE GOODS|2|1|3|0|5|6|7";
        /// <summary>
        /// The design that appears whenever a fresh store starts: a new game in a used slot, a
        /// companion file older than the save, or an unreadable file.
        /// </summary>
        const string Plain = "1|MY BRAND|PREMIUM QUALITY|0|0|0|0|4|4|3";
        /// <summary>
        /// The key every design goes out under, to clients from a host and to the host from a
        /// guest.
        /// </summary>
        const string Design = "eldelio_brandit_design";
        /// <summary>
        /// The member id passed to join, memberdata and leave in the lobby test.
        /// </summary>
        const ulong Sam = 76561198000000003UL;

        /// <summary>
        /// Tests read this folder with Assert.Single, so a save must leave exactly one file in it.
        /// </summary>
        static string Store(HostRun run) => Path.Combine(run.UserData, "BrandIt", "Saves");
        /// <summary>
        /// Keeps only the text from the last echo of the marker on; Substring throws if the marker
        /// never appears, which fails the test.
        /// </summary>
        static string After(string output, string marker) => output.Substring(output.LastIndexOf(marker, StringComparison.Ordinal));

        [Fact]
        public void TheBrandIsKeptInTheSavesOwnFileAndANewGameInTheSlotStartsFresh()
        {
            var run = new HostRun();
            // Save, menu and load come before ask and sent, so the design checked afterwards was
            // read back from the file rather than kept in memory.
            string output = run.Run($"load slot1; partner \"{Acme}\"; save; menu; load slot1; ask; sent");
            Assert.Contains($"Sent to clients: {Design} = {Acme}", After(output, "> sent"));
            string file = Assert.Single(Directory.GetFiles(Store(run)));
            // The file name is the slot, an underscore, eight lowercase hex characters and .json.
            Assert.Matches(@"slot1_[0-9a-f]{8}\.json$", file);

            output = run.Run("new slot1; ask; sent");
            Assert.Contains("This is a new game in a save slot that was used before", output);
            Assert.Contains($"Sent to clients: {Design} = {Plain}", After(output, "> sent"));
            // The old game's file is renamed with a .previous-game suffix rather than deleted, so
            // the slot's own path is left empty.
            Assert.Contains("ACME", File.ReadAllText(file + ".previous-game"));
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void WithoutItsOwnFileTheStoreTakesTheCompanionsUnlessOlderThanTheSaveAndABrokenFileStartsFresh()
        {
            var run = new HostRun();
            // Save once only to learn the file name; the file is deleted next so the store has
            // none of its own.
            run.Run("load slot1; save");
            string file = Assert.Single(Directory.GetFiles(Store(run)));
            File.Delete(file);
            string legacy = Path.Combine(run.UserData, "HoldTheFort", "Saves", Path.GetFileName(file));
            Directory.CreateDirectory(Path.GetDirectoryName(legacy));
            // The companion's file holds the brand under Addons.Brand as newline-separated
            // key=value lines, here a design and sold=150.
            File.WriteAllText(legacy, "{\"Addons\":{\"Brand\":\"design=1|OLDCO|X|1|1|1|0|5|6|7\\nsold=150\\n\"}}");

            string output = run.Run("load slot1; ask; sent; save");
            Assert.Contains("Picked up this save's progress", output);
            Assert.Contains($"{Design} = 1|OLDCO|X|1|1|1|0|5|6|7", output);
            // The saved file keeps sold=150, so more than the design is carried over from the
            // companion.
            Assert.Contains("sold=150", File.ReadAllText(file));

            File.Delete(file);
            // An hour older than the save just written, so it is passed over and the plain design
            // is used.
            File.SetLastWriteTimeUtc(legacy, DateTime.UtcNow.AddHours(-1));
            output = run.Run("load slot1; ask; sent");
            Assert.DoesNotContain("Picked up", output);
            Assert.Contains($"{Design} = {Plain}", output);

            File.WriteAllText(file, "not json");
            output = run.Run("load slot1; ask; sent; save");
            Assert.Contains("Couldn't read the save (", output);
            Assert.Contains("starting fresh.", output);
            Assert.Contains($"{Design} = {Plain}", output);
            Assert.Equal("not json", File.ReadAllText(file));   // the fresh store is not saved over the file it couldn't read
        }

        [Fact]
        public void AHostTakesAPartnersBrandSendsItToEveryoneAndSaysSoAtMostEveryThirtySeconds()
        {
            var run = new HostRun();
            // A goes out at 0 s with a notice, C at 10 s gets none, and D at 31 s gets one again;
            // all three are still sent to clients.
            string output = run.Run("load slot1; partner \"1|A|X|1|1|1|0|5|6|7\"; wait 10; partner \"1|C|X|1|1|1|0|5|6|7\"; wait 21; partner \"1|D|X|1|1|1|0|5|6|7\"; notes; sent; save");
            Assert.Contains("Your partner changed the brand to A.", output);
            Assert.DoesNotContain("changed the brand to C", output);
            Assert.Contains("Your partner changed the brand to D.", output);
            foreach (string d in new[] { "A", "C", "D" }) Assert.Contains($"Sent to clients: {Design} = 1|{d}|X|", output);
            Assert.Contains("design=1|D|X|", File.ReadAllText(Assert.Single(Directory.GetFiles(Store(run)))));
        }

        [Fact]
        public void AGuestAsksUntilTheHostsBrandArrivesSendsItsOwnEditsAndKeepsThemInItsOwnFile()
        {
            var run = new HostRun();
            // DevKeys lets Ctrl+Keypad8 open the studio, which the guest uses to edit the design.
            run.Prefs("[BrandIt]\nDevKeys = true\n");
            // The guest asks on load and again after 9 s with no reply; once HOSTCO arrives it
            // stops asking. HOSTCO2 is taken silently, then a click in the studio changes it and
            // Escape closes it.
            string output = run.Run("load slot1; wait 9; reply \"1|HOSTCO|X|2|1|3|0|5|6|7\"; wait 9; reply \"1|HOSTCO2|X|2|1|3|0|5|6|7\"; "
                + "hold LeftControl; press Keypad8; release LeftControl; frame 3; click 1150 719; frame 30; press Escape; frame 5; save; notes; sent", "--guest");
            // Splitting on the marker gives one more piece than there are matches, so two asks
            // means the first reply ended the asking.
            Assert.Equal(2, output.Split("Sent to host: eldelio_brandit_ask").Length - 1);
            Assert.Single(output.Split('\n'), l => l.Contains("you're selling under the host's brand"));
            Assert.Contains("you're selling under the host's brand, HOSTCO.", output);
            string edit = output.Split('\n').Single(l => l.StartsWith($"Sent to host: {Design} = 1|HOSTCO2|X|")).Split(" = ")[1].Trim();
            // The edited design differs from HOSTCO2, so the click in the studio did change it
            // before it was sent to the host.
            Assert.NotEqual("1|HOSTCO2|X|2|1|3|0|5|6|7", edit);
            Assert.Contains("design=" + edit, File.ReadAllText(Path.Combine(run.UserData, "BrandIt", "GuestBrand.txt")));
            // A guest's design goes to GuestBrand.txt, and nothing is written to the per-save
            // store.
            Assert.Empty(Directory.GetFiles(Store(run)));
        }

        [Fact]
        public void InALobbyPlacementsAreMirroredBothWaysAndSharedValuesAndGuestsRequestsGoThroughLobbyData()
        {
            var run = new HostRun();
            // Another player's placement: the item id, then position, a four-value rotation and
            // scale, separated by semicolons.
            const string theirs = "bi_studio;3,0,3;0,0,0,1;1,1,1";
            string output = run.Run("load slot1; frame 3; buy Dan bi_studio; equip bi_studio; aim 0 0 2; frame 5; click; frame 5; share door open; requests door; requests gate; "
                + $"join {Sam} Sam; memberdata {Sam} privonor_rq_gate 40|z; wait 2; sent; memberdata {Sam} wk_bi__0 {theirs}; memberdata {Sam} wk_bi__n 1|{theirs.Length}; "
                + $"memberdata {Sam} privonor_rq_door 41|a; memberdata {Sam} privonor_rq_gate 41|y; wait 1; memberdata {Sam} privonor_rq_door 42|b|c; wait 1; lobby; requests door; requests door; requests gate; leave {Sam}; wait 1.5; lobby");
            Assert.Contains("Member data: wk_bi__0 = bi_studio;0,0,2;0,0,0,1;1,1,1", output);
            // The second field is the placement string's length: "bi_studio;0,0,2;0,0,0,1;1,1,1"
            // has 29 characters.
            Assert.Contains("Member data: wk_bi__n = 1|29", output);
            Assert.Contains("Lobby data: privonor_door = open", output);
            Assert.Contains("Mirror: bi_Mirror_bi_studio at (3.00, 0.00, 3.00)", output);
            // door's first poll found no request, so its 41 is queued; gate's found 40, which is only recorded
            Assert.Contains("Requests for door: a, b|c\n> requests door\nRequests for door: \n> requests gate\nRequests for gate: y\n", output.Replace("\r", ""));
            // Once the member leaves and 1.5 s pass, its mirrored studio is gone from the lobby
            // listing.
            Assert.DoesNotContain("Mirror:", After(output, "> leave"));
        }

        [Fact]
        public void AtLevelThreeTheCompanionIsLinkedAndGetsTheKeysTypingAndTheSharedCallsAndAtLevelTwoItIsNot()
        {
            var run = new HostRun();
            // Ctrl+Backslash and addon set up the companion at level 3. The studio is then placed
            // and used with F and a click, and companion prints what it received.
            string output = run.Run("load slot1; hold LeftControl; press Backslash; release LeftControl; frame 2; addon; buy Dan bi_studio; equip bi_studio; aim 0 0 2; frame 5; click; frame 5; "
                + "aim 0 0.5 2; frame 3; press F; frame 3; click 300 275; frame 2; companion", "--companion", "3", "--companion-dev");
            // The companion reports version 2.4.0 when it links up.
            Assert.Matches(@"Linked up with .* 2\.4\.0\.", output);
            Assert.Contains("sending the brand (1 player(s), host)", output);
            Assert.Contains("Food truck parked: True", output);
            Assert.Contains("Songs: Song 1", output);
            foreach (string held in new[] { "Shelters: [addon", "Clearings: [addon, ((8.00, 0.00, 8.00), 3)]", "Reserved: [addon", "BuildAreas: [addon", "Trucks: [addon", "View: ((0.00, 20.00, 0.00)", "Events: raid at Barn", "Suppressed: True" })
                Assert.Contains("Companion " + held, output);

            // At level 2 the companion runs alone: the brand is not sent, the truck is not parked,
            // and it clears trees itself.
            output = new HostRun().Run("load slot1; hold LeftControl; press Backslash; release LeftControl; frame 2; addon; frame 2", "--companion", "2");
            Assert.Contains("Running on its own.", output);
            Assert.DoesNotContain("sending the brand", output);
            Assert.Contains("Food truck parked: False", output);
            Assert.Contains("Trees: 1 tree(s) cleared", output);
        }
    }
}
