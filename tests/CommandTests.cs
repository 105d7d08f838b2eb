/*
 * Checks the trophypity and trophyreset console commands. It types them into the shared world and
 * reads back what they print, the PityStore counters and the saved pity file.
 */
using System.IO;
using Xunit;

namespace TrophyAssister.Tests
{
    public class CommandTests : WorldTest
    {
        [Fact]
        public void ListResetAndResetAllFromTheConsole()
        {
            PityStore.Increment(Me, "Boar", 3);
            PityStore.Increment(Me, "Skeleton_NoArcher", 2);
            PityStore.Increment(Me, "Deer");
            // Another character's counter, which must stay out of this character's list and
            // survive reset all.
            PityStore.Increment("999", "Neck");

            string list = Type("trophypity");
            Assert.Contains("TrophyAssister: 3 creature(s) with dry kills:", list);
            Assert.Contains("  Boar (Boar): 3", list);
            Assert.DoesNotContain("Neck", list);
            // With only whitespace after the command, it lists what it can reset: all and each
            // counted creature.
            Assert.Contains("all  Boar  Deer  Skeleton_NoArcher", Type("trophyreset \t"));

            Assert.Contains("TrophyAssister: reset Boar (3 dry kills).", Type("trophyreset boar"));
            Assert.Equal(0, PityStore.Get(Me, "Boar"));
            // Names match regardless of case, and Skeleton_NoArcher is reported under its shown
            // name, Skeleton.
            Assert.Contains("reset Skeleton (2 dry kills)", Type("trophyreset SKELETON"));

            // Saved first so the backup written by reset all holds Deer=1.
            PityStore.Save();
            Assert.Contains("TrophyAssister: reset 1 counter(s) for this character. Backup: " + Path.ChangeExtension(PityFile, ".bak"), Type("trophyreset all"));
            Assert.Contains("101|Deer=1", File.ReadAllText(Path.ChangeExtension(PityFile, ".bak")));
            Assert.Equal(new[] { "999|Neck=1" }, File.ReadAllLines(PityFile));
            // The base constructor clears only this character, so 999 is cleared here.
            PityStore.ResetCharacter("999");
        }

        [Fact]
        public void UsageUnknownNamesAndNoCharacterAreAnswered()
        {
            Assert.Contains("Usage: trophyreset <creature>", Type("trophyreset"));
            Assert.Contains("no dry kills counted for 'Big Troll'.", Type("trophyreset Big Troll"));
            Player.m_localPlayer = null;
            Assert.Contains("TrophyAssister: load into a world with a character first.", Type("trophypity"));
        }
    }
}
