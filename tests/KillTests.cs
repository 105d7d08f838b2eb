/*
 * Checks the kill path: which kills count as dry and show on the HUD, and how Chance.Next grows
 * the chance in compound and flat mode. It also covers how GenerateDropListPatch builds and
 * resolves trophy entries and how PityStore loads and delays saving the counters.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

namespace TrophyAssister.Tests
{
    public class KillTests : WorldTest
    {
        [Fact]
        public void ADryKillIsCountedAndShownThenADropClearsIt()
        {
            GameChance("Boar", 0f);
            Type("kill Boar");
            Assert.Equal(1, PityStore.Get(Me, "Boar"));
            Assert.Contains("[pity label] <alpha=#FF>Boar trophy: 1 dry kill, next chance 0", Type("hud"));
            // Seven seconds later the pity label is gone.
            Assert.DoesNotContain("[pity label]", Type("wait 7", "hud"));

            // A guarantee after one dry kill makes this roll certain though the game's chance is
            // 0; other drops such as RawMeat still fall.
            TrophyAssisterPlugin.GuaranteeAfterKills.Value = 1;
            string drop = Type("kill Boar");
            Assert.Contains("[Center] Trophy dropped: Boar!  (pity roll, after 1 dry kill)", drop);
            Assert.Contains("[drop] RawMeat", drop);
            Assert.Equal(0, PityStore.Get(Me, "Boar"));
            Assert.Equal(new[] { "TrophyBoar" }, World.Me.GetTrophies());
        }

        [Fact]
        public void CompoundGrowsTheChanceFasterForRareTrophies()
        {
            // Compound: 10 % after two dry kills is 0.1 × 1.1 × 1.1 ≈ 0.121, while 5 % grows by
            // 1.2 per kill, to 0.06 after one.
            Assert.Equal(0.1f * 1.1f * 1.1f, Chance.Next(0.1f, 2), 4);
            Assert.Equal(0.05f * 1.2f, Chance.Next(0.05f, 1), 4);
            TrophyAssisterPlugin.ChanceMultiplier.Value = 2f;
            // The multiplier scales the base even with no dry kills: 0.1 × 2 = 0.2.
            Assert.Equal(0.2f, Chance.Next(0.1f, 0), 4);
        }

        [Fact]
        public void FlatAddsPointsAndTheGuaranteeOrPityOffOverrideIt()
        {
            TrophyAssisterPlugin.PityModeSetting.Value = PityMode.Flat;
            // Flat: 0.1 plus 0.05 for each of three dry kills gives 0.25; 0.5 after twenty kills
            // is held at 1.
            Assert.Equal(0.25f, Chance.Next(0.1f, 3), 4);
            Assert.Equal(1f, Chance.Next(0.5f, 20));
            TrophyAssisterPlugin.GuaranteeAfterKills.Value = 3;
            // With a guarantee at 3, two dry kills still give the flat 0.2 and the third reaches
            // 1.
            Assert.Equal(0.2f, Chance.Next(0.1f, 2), 4);
            Assert.Equal(1f, Chance.Next(0.1f, 3));
            TrophyAssisterPlugin.PityEnabled.Value = false;
            Assert.Equal(0.1f, Chance.Next(0.1f, 3), 4);
        }

        [Fact]
        public void BuildScalesStarsNeverBelowTheGameAndSkipsCollectedTrophies()
        {
            List<CharacterDrop.Drop> drops = ZNetScene.instance.GetPrefab("Wolf").GetComponent<CharacterDrop>().m_drops;
            GenerateDropListPatch.Entry entry = GenerateDropListPatch.Build(drops, "Wolf", "Wolf", 3, true).Trophies.Single();
            // At three stars with default settings the target is no lower than the game's own 0.4.
            Assert.Equal(0.4f, entry.Vanilla, 4);
            Assert.Equal(0.4f, entry.Target, 4);
            TrophyAssisterPlugin.StarChanceMultiplier.Value = 3f;
            // A star multiplier of 3 lifts the target to 0.9.
            Assert.Equal(0.9f, GenerateDropListPatch.Build(drops, "Wolf", "Wolf", 3, false).Trophies.Single().Target, 4);

            TrophyAssisterPlugin.OnlyUncollected.Value = true;
            World.Me.GetTrophies().Add("TrophyWolf");
            // With OnlyUncollected on, a collected trophy gives no state at all.
            Assert.Null(GenerateDropListPatch.Build(drops, "Wolf", "Wolf", 3, true));
        }

        [Fact]
        public void ResolveRollsTheGapOnALostGameRollAndCountsADropAsAHit()
        {
            CharacterDrop.Drop drop = ZNetScene.instance.GetPrefab("Neck").GetComponent<CharacterDrop>().m_drops[0];
            // A fresh state on each call, with a target of 1 so the gap roll always succeeds.
            GenerateDropListPatch.State State() => new GenerateDropListPatch.State
            {
                CharKey = Me, CreatureKey = "Neck", CreatureName = "Neck", LevelMultiplier = 1,
                Trophies = { new GenerateDropListPatch.Entry { Drop = drop, BaseChance = 0.15f, Vanilla = 0.15f, Target = 1f } }
            };
            PityStore.Increment(Me, "Neck", 4);
            // An empty game drop list is a lost roll: Resolve adds TrophyNeck and clears the four
            // dry kills.
            Assert.Equal("TrophyNeck", GenerateDropListPatch.Resolve(State(), new string[0]).Key.name);
            Assert.Equal(0, PityStore.Get(Me, "Neck"));

            PityStore.Increment(Me, "Neck");
            // When the game's roll already dropped the trophy, nothing is added, but the counter
            // is still cleared.
            Assert.Null(GenerateDropListPatch.Resolve(State(), new[] { "TrophyNeck" }).Key);
            Assert.Equal(0, PityStore.Get(Me, "Neck"));
        }

        [Fact]
        public void TheTameCountsForMeTheWildOnlyWhenAllKillsCountAndTheSwitchOffCountsNothing()
        {
            GameChance("Boar", 0f);
            TrophyAssisterPlugin.LogKills.Value = true;
            // While OnlyCountMyKills is on, only the tame Wolf's kill counts; LogKills writes the
            // reason to the BepInEx log.
            Type("kill Boar by tame", "kill Boar by wild");
            Assert.Equal(1, PityStore.Get(Me, "Boar"));
            Assert.Contains("last hit by Wolf, counts for pity: True", File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log")));

            TrophyAssisterPlugin.OnlyCountMyKills.Value = false;
            Type("kill Boar by wild");
            Assert.Equal(2, PityStore.Get(Me, "Boar"));

            TrophyAssisterPlugin.Enabled.Value = false;
            Type("kill Boar");
            Assert.Equal(2, PityStore.Get(Me, "Boar"));
        }

        [Fact]
        public void LoadSkipsBadLines()
        {
            // Only Boar=3 survives: lines without both separators, zero or negative counts and a
            // count that is not a number are skipped.
            File.WriteAllLines(PityFile, new[] { "101|Boar=3", "garbage", "101|Deer=0", "101|Neck=-2", "=5", "101|Wolf=x" });
            PityStore.Load();
            Assert.Equal(new[] { "Boar=3" }, PityStore.ForCharacter(Me).Select(kv => kv.Key + "=" + kv.Value));
        }

        [Fact]
        public void CountersAreSaved30SecondsAfterTheFirstChange()
        {
            File.Delete(PityFile);
            GameChance("Boar", 0f);
            // Kills at 0 s and 20 s: nothing is written at 29.5 s, so the second change does not
            // restart the 30 s wait.
            Type("kill Boar", "wait 20", "kill Boar", "wait 9.5");
            Assert.False(File.Exists(PityFile));
            Type("wait 1");
            Assert.Equal(new[] { "101|Boar=2" }, File.ReadAllLines(PityFile));
        }
    }
}
