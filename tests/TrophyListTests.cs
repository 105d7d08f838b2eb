/*
 * Checks the trophy list shown by the trophies command: rows for collected and missing trophies,
 * next-drop chances, dry kills and slot positions. It also checks which settings remove each part.
 */
using System.Linq;
using Xunit;

namespace TrophyAssister.Tests
{
    public class TrophyListTests : WorldTest
    {
        [Fact]
        public void ListsChancesAndMissingTrophiesWithoutSpoilers()
        {
            string[] start = Type("trophies").Trim().Split('\n');
            // Before any kill, all six rows hide the trophy's name, icon and text.
            Assert.Equal(6, start.Length);
            Assert.All(start, line => Assert.Contains("icon ? | ?????? | <i>Not discovered yet</i>", line));

            GameChance("Boar", 1f);
            GameChance("Deer", 0f);
            GameChance("Skeleton_NoArcher", 0f);
            // Only lines containing '. (' are list rows; the rest of the output is dropped.
            string[] list = Type("kill Boar", "kill Deer", "kill Skeleton_NoArcher", "trophies").Split('\n').Where(l => l.Contains(". (")).ToArray();
            Assert.Equal(6, list.Length);
            // The list shows Boar's 15 % from the index built from the game's chances at start,
            // not the 1 set by this test.
            Assert.StartsWith("1. (0.00, 0.00) icon TrophyBoar RGBA(1.00, 1.00, 1.00, 1.00) | Boar trophy | <color=#FF9A5A>Next drop: 15", list[0]);
            // The uncollected Deer is dimmed, and its 50 % grew to 55 % after one dry kill; slots
            // are 160 apart, two to a row.
            Assert.Contains("(160.00, 0.00) icon TrophyDeer RGBA(0.25, 0.25, 0.25, 0.85) | Deer | <color=#7CFC7C>Next drop: 55", list[1]);
            Assert.Contains("- 1 dry kill / <i>Not collected yet</i>", list[1]);
            Assert.Contains("(0.00, -160.00) icon TrophySkeleton", list.Single(l => l.Contains("Next drop: 11 %</color> - Skeleton - 1 dry kill")));
            // The Wolf's slot is the Neck's: it goes to the first free slot after the last row.
            Assert.Contains("5. (0.00, -320.00) icon ? | ??????", list[4]);
            Assert.DoesNotContain("Eikthyr", string.Join("\n", list));
            // Three rows of 160 give a list height of 480.
            Assert.Equal(480f, InventoryGui.instance.m_trophieListRoot.rect.height);
        }

        [Fact]
        public void SettingsTurnTheirPartsOff()
        {
            // With pity off no dry kill is counted, so only the kill stats show the Deer.
            TrophyAssisterPlugin.PityEnabled.Value = false;
            GameChance("Deer", 0f);
            // With pity off, the Deer shows its plain 50 % and no dry kill count.
            Assert.Contains("| Deer | <color=#7CFC7C>Next drop: 50 %</color> / <i>Not collected yet</i>", Type("kill Deer", "trophies"));

            GameChance("Boar", 1f);
            Type("kill Boar");
            TrophyAssisterPlugin.SpoilerFree.Value = false;
            // Hidden names match regardless of case and despite the space after the comma.
            TrophyAssisterPlugin.HiddenTrophies.Value = "TrophyNeck, trophywolf";
            TrophyAssisterPlugin.OnlyUncollected.Value = true;
            string list = Type("trophies");
            Assert.Contains("Boar trophy | <color=#FF9A5A>Next drop: 15 %</color> - (no boost)", list);
            // With spoilers off, undiscovered trophies are shown by name.
            Assert.Contains("| Greydwarf | <color=#FF9A5A>Next drop: 5 %</color> / <i>Not collected yet</i>", list);
            Assert.DoesNotContain("Neck", list);
            Assert.DoesNotContain("??????", list);

            TrophyAssisterPlugin.ShowChancesInList.Value = false;
            TrophyAssisterPlugin.ShowMissingTrophies.Value = false;
            TrophyAssisterPlugin.TrackerEnabled.Value = false;
            // With chances, missing trophies and the tracker all off, only the game's own row for
            // the collected Boar is left.
            Assert.Equal("1. (0.00, 0.00) icon TrophyBoar RGBA(1.00, 1.00, 1.00, 1.00) | Boar trophy | A boar trophy.", Type("trophies").Trim());
        }
    }
}
