/*
 * Checks a restart with a written config: settings are read and clamped, and the load line is
 * logged. It also checks that the patches and commands are in place, and that quitting removes the
 * patches.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace TrophyAssister.Tests
{
    public class PluginStartTests : WorldTest
    {
        [Fact]
        public void StartReadsTheSettingsPatchesRegistersCommandsAndUnpatchesOnQuit()
        {
            string log = Restart("[1 - General]\nLogKills = true\n\n[2 - Base boost]\nChanceMultiplier = 500\n");

            Assert.True(TrophyAssisterPlugin.LogKills.Value);
            // The ChanceMultiplier of 500 is stored as 100, its upper bound.
            Assert.Equal(100f, TrophyAssisterPlugin.ChanceMultiplier.Value);
            Assert.Contains("TrophyAssister 1.2.1 loaded (client-side).", log);
            Assert.DoesNotContain("Couldn't patch", log);
            Assert.DoesNotContain("list additions disabled", log);
            // Six methods carry patches owned by the plug-in's id.
            Assert.Equal(6, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(TrophyAssisterPlugin.ModGuid)));
            // Settings missing from the file are written back with their defaults.
            Assert.Contains("GuaranteeAfterKills = 0", File.ReadAllText(ConfigFile));
            Assert.Contains("no dry kills counted", Type("trophypity"));
            Assert.Contains("Usage: trophyreset", Type("trophyreset"));

            // Unpatched, a dry kill is the game's alone: nothing counted.
            Type("quit");
            GameChance("Boar", 0f);
            Type("kill Boar");
            Assert.Equal(0, PityStore.Get(Me, "Boar"));
            // Loads the plug-in again after the quit.
            World.LoadPlugin();
        }
    }
}
