using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using Example;
using TrophyAssister;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TrophyAssister.Tests
{
    // One world for every test, started as the example starts it. Before each test the plug-in is
    // restarted with the default settings, and the counters, trophies, kill stats and creatures
    // that earlier tests left are cleared.
    public abstract class WorldTest
    {
        protected static readonly World World;
        protected const string Me = "101";
        static readonly Dictionary<CharacterDrop.Drop, float> Chances;

        static WorldTest()
        {
            if (Directory.Exists(Paths.BepInExRootPath))
                Directory.Delete(Paths.BepInExRootPath, true);
            World = World.Start();
            // Built now, from the game's own chances, before any test changes them.
            TrophyIndex.Build();
            Chances = ZNetScene.instance.m_prefabs.SelectMany(p => p.GetComponent<CharacterDrop>().m_drops).ToDictionary(d => d, d => d.m_chance);
        }

        protected WorldTest()
        {
            // The mod writes percentages in the current culture's format.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            Restart();
            PityStore.ResetCharacter(Me);
            foreach (var kv in Chances)
                kv.Key.m_chance = kv.Value;
            World.Me.GetTrophies().Clear();
            Game.instance.GetPlayerProfile().m_playerStats.m_enemyStats.Clear();
            Character.GetAllCharacters().RemoveAll(c => c != World.Tame && c != World.Wild);
            Player.m_localPlayer = World.Me;
            World.Me.GetSEMan().GetStatusEffects().RemoveAll(e => e is SE_Finder);
            foreach (string trophy in TrackedStore.ForCharacter(Me))
                TrackedStore.Toggle(Me, trophy);
        }

        protected static string ConfigFile => Path.Combine(Paths.ConfigPath, TrophyAssisterPlugin.ModGuid + ".cfg");
        protected static string PityFile => Path.Combine(Paths.ConfigPath, "TrophyAssister_pity.txt");

        // Quits as the example does, then loads the plug-in again with the settings in the .cfg file
        // (the defaults when there is none).
        protected static string Restart(string config = null) => Run(() =>
        {
            World.Quit();
            File.Delete(ConfigFile);
            if (config != null)
                File.WriteAllText(ConfigFile, config);
            World.LoadPlugin();
            Game.instance.Start();
        });

        // The creature's own drop chance in the game: 0 or 1 make the game's roll certain.
        protected static void GameChance(string creature, float chance) =>
            ZNetScene.instance.GetPrefab(creature).GetComponent<CharacterDrop>().m_drops[0].m_chance = chance;

        // Types the lines and returns what was printed.
        protected static string Type(params string[] lines) => Run(() =>
        {
            foreach (string line in lines)
                World.Type(line);
        });

        static string Run(Action action)
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }
    }
}
