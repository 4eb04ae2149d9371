/*
 * Checks that a new HostRun loads the mod without printing ERROR and that the first save writes
 * MelonPreferences.cfg with the BrandIt section at its defaults.
 */
using System.IO;
using Xunit;

namespace BrandIt.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheHostStartsTheModAndAFirstSaveLeavesItsPreferencesAtTheirDefaults()
        {
            var run = new HostRun();
            string output = run.Run("load slot1; frame 5");
            Assert.Contains("[Brand It] Brand It loaded.", output);
            Assert.DoesNotContain("ERROR", output);
            string prefs = File.ReadAllText(Path.Combine(run.UserData, "MelonPreferences.cfg"));
            Assert.Contains("[BrandIt]", prefs);
            // StudioInGameTests overrides this to 0.5 to halve the studio's price.
            Assert.Contains("PriceMultiplier = 1", prefs);
            Assert.Contains("BonusMultiplier = 1", prefs);
            Assert.Contains("FanTexts = true", prefs);
            Assert.Contains("DevKeys = false", prefs);
        }
    }
}
