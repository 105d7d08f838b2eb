/*
 * Entry point of a BepInEx plugin. Awake binds every setting into static ConfigEntry fields that
 * other classes read directly, loads the pity counters and tracked trophies, then applies each
 * Harmony patch class through Patcher.SafePatch and registers the console commands. The stores are
 * loaded before any patch is applied, so patched game code finds the counters in place. Update
 * drives per-frame work: fading the pity label, ticking the wishbone finder and letting PityStore
 * save when due. OnDestroy writes the counters once more and removes this plugin's patches.
 */
namespace TrophyAssister
{
    using BepInEx;
    using BepInEx.Configuration;
    using BepInEx.Logging;
    using HarmonyLib;

    // TrophyAssister - client-side mod.
    //
    // Boosts trophy drop chances, adds pity (the chance grows with every
    // kill that didn't drop a trophy, optionally with a hard guarantee),
    // shows chances and missing trophies in the Trophies tab and lets the
    // wishbone track creatures that drop a chosen trophy. Dry-kill counters
    // are kept per character.

    [BepInPlugin(ModGuid, ModName, ModVersion)]
    public class TrophyAssisterPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used both as the BepInEx plugin id and as the Harmony id, so UnpatchSelf in OnDestroy
        /// removes only patches made under this id.
        /// </summary>
        public const string ModGuid = "com.prirotra.trophyassister";
        public const string ModName = "TrophyAssister";
        public const string ModVersion = "1.2.1";

        /// <summary>
        /// Assigned at the start of Awake; other classes such as Commands log through it, and it
        /// stays null until then.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Static so patches and helpers can read the current setting values without a reference to
        /// the plugin instance.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> NotifyOnDrop;
        internal static ConfigEntry<bool> ShowPityProgress;
        internal static ConfigEntry<bool> LogKills;
        internal static ConfigEntry<float> ChanceMultiplier;
        internal static ConfigEntry<bool> OnlyUncollected;
        internal static ConfigEntry<float> StarChanceMultiplier;
        internal static ConfigEntry<bool> PityEnabled;
        internal static ConfigEntry<float> PityBonusPerKill;
        internal static ConfigEntry<PityMode> PityModeSetting;
        internal static ConfigEntry<float> PityGrowthPerKill;
        internal static ConfigEntry<float> RareThreshold;
        internal static ConfigEntry<float> RareGrowthPerKill;
        internal static ConfigEntry<int> GuaranteeAfterKills;
        internal static ConfigEntry<bool> OnlyCountMyKills;
        internal static ConfigEntry<bool> ShowChancesInList;
        internal static ConfigEntry<bool> ShowMissingTrophies;
        internal static ConfigEntry<bool> SpoilerFree;
        internal static ConfigEntry<string> HiddenTrophies;
        internal static ConfigEntry<bool> TrackerEnabled;
        internal static ConfigEntry<float> TrackerRange;

        /// <summary>
        /// Kept so the same Harmony instance can undo its patches in OnDestroy.
        /// </summary>
        private Harmony _harmony;

        void Awake()
        {
            Log = Logger;

            Enabled = Config.Bind("1 - General", "Enabled", true, "Master switch.");
            NotifyOnDrop = Config.Bind("1 - General", "NotifyOnDrop", true,
                "Show a message when a trophy drops.");
            ShowPityProgress = Config.Bind("1 - General", "ShowPityProgress", true,
                "After a kill without a trophy, show the dry kills and new chance below the top-left messages.");
            LogKills = Config.Bind("1 - General", "LogKills", false,
                "Write a line to BepInEx/LogOutput.log for every kill of a creature with a trophy: " +
                "who landed the deciding hit, whether it counted for pity, and the result. For troubleshooting.");

            // AcceptableValueRange makes BepInEx clamp out-of-range values, so this multiplier
            // stays between 1 and 100.
            ChanceMultiplier = Config.Bind("2 - Base boost", "ChanceMultiplier", 1f,
                new ConfigDescription("Multiplies the normal trophy chance before pity is added. 1 = vanilla.",
                    new AcceptableValueRange<float>(1f, 100f)));
            OnlyUncollected = Config.Bind("2 - Base boost", "OnlyUncollected", false,
                "Only boost (and count pity for) trophies this character has never picked up.");
            // Per the description each star multiplies again: at 3, a one-star creature gets 3x
            // and a two-star creature 3 × 3 = 9x; the lower bound of 2 keeps it at or above
            // vanilla.
            StarChanceMultiplier = Config.Bind("2 - Base boost", "StarChanceMultiplier", 2f,
                new ConfigDescription(
                    "Each star multiplies the trophy chance by this. 2 = vanilla (1 star = 2x, 2 stars = 4x). " +
                    "Higher makes starred creatures drop trophies more often; the chance can't go below vanilla.",
                    new AcceptableValueRange<float>(2f, 10f)));

            PityEnabled = Config.Bind("3 - Pity", "Enabled", true,
                "Increase the trophy chance with every kill that didn't drop one.");
            // Compound growth example for a rare trophy at the default threshold: 5% with
            // RareGrowthPerKill 0.2 gives 6%, then 7.2%, then 8.64%.
            PityModeSetting = Config.Bind("3 - Pity", "Mode", PityMode.Compound,
                "Compound: every dry kill multiplies the current chance by (1 + GrowthPerKill). " +
                "10% trophy -> 11% -> 12.1% -> 13.31% ...  " +
                "Rare trophies grow slower in absolute terms.\n" +
                "Flat: every dry kill adds FlatBonusPerKill percentage points " +
                "(0.05 = +5% each kill).");
            PityGrowthPerKill = Config.Bind("3 - Pity", "GrowthPerKill", 0.1f,
                new ConfigDescription(
                    "Compound mode: growth per dry kill. 0.10 = current chance grows by 10% each kill.",
                    new AcceptableValueRange<float>(0f, 2f)));
            RareThreshold = Config.Bind("3 - Pity", "RareThreshold", 0.05f,
                new ConfigDescription(
                    "Compound mode: trophies with a vanilla chance at or below this (0.05 = 5%) count as rare.",
                    new AcceptableValueRange<float>(0f, 1f)));
            RareGrowthPerKill = Config.Bind("3 - Pity", "RareGrowthPerKill", 0.2f,
                new ConfigDescription(
                    "Compound mode: growth per dry kill for rare trophies. 0.20 = +20% of current chance each kill.",
                    new AcceptableValueRange<float>(0f, 2f)));
            // Flat example: a 10% trophy after 3 dry kills at 0.05 becomes 10% + 3 × 5 = 25%.
            PityBonusPerKill = Config.Bind("3 - Pity", "FlatBonusPerKill", 0.05f,
                new ConfigDescription(
                    "Flat mode: chance added per dry kill. 0.05 = +5 percentage points.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // Range 0 to 1000; 0 turns the hard guarantee off.
            GuaranteeAfterKills = Config.Bind("3 - Pity", "GuaranteeAfterKills", 0,
                new ConfigDescription(
                    "Hard pity: guaranteed trophy after this many dry kills. 0 = off.",
                    new AcceptableValueRange<int>(0, 1000)));
            // Defaults to true, so out of the box only the local player's own kills, including
            // damage-over-time ticks and followers, add pity.
            OnlyCountMyKills = Config.Bind("3 - Pity", "OnlyCountMyKills", true,
                "Only your kills add pity: your last hit, a burn/poison tick after your hit, or a " +
                "kill by your summons and tamed creatures following you. Kills by other players " +
                "always count for them. Turn off to also count kills by creatures and traps on " +
                "creatures your game owns.");
            ShowChancesInList = Config.Bind("4 - Trophy list", "ShowChances", true,
                "Show the current drop chance and dry-kill count on each trophy in the Trophies tab.");
            ShowMissingTrophies = Config.Bind("4 - Trophy list", "ShowMissing", true,
                "Add trophies you haven't collected yet to the list, greyed out.");
            SpoilerFree = Config.Bind("4 - Trophy list", "SpoilerFree", true,
                "Missing trophies of creatures you've never killed show a '?' icon and '??????' as name. " +
                "After your first kill they show greyed out with their name. " +
                "Off = all missing trophies show greyed out.");
            // A single comma-separated string rather than a list, since the entry is bound with a
            // string default.
            HiddenTrophies = Config.Bind("4 - Trophy list", "HiddenTrophies", "TrophyDeerWhite",
                "Trophy prefab names (comma separated) never added to the list as missing. " +
                "TrophyDeerWhite is unfinished game content that has no name in the game's text files.");
            TrackerEnabled = Config.Bind("5 - Wishbone tracker", "Enabled", true,
                "Show a small wishbone on each trophy in the Trophies tab. Click it to track that trophy: " +
                "while the wishbone is equipped, it also pings (in red) for living creatures that drop a tracked trophy.");
            // Range 0 to 500 meters; 0 means no distance limit beyond what the game has loaded.
            TrackerRange = Config.Bind("5 - Wishbone tracker", "Range", 0f,
                new ConfigDescription(
                    "How close (in meters) a creature with a tracked trophy must be for the wishbone to find it. " +
                    "0 = any creature the game has loaded around you (follows the game's simulation distance setting).",
                    new AcceptableValueRange<float>(0f, 500f)));

            // Loaded before the patches go in, so the first kill or list view after patching
            // already sees saved counters and tracked trophies.
            PityStore.Load();
            TrackedStore.Load();
            _harmony = new Harmony(ModGuid);
            // Each patch class is passed on its own, in this order, rather than patching the whole
            // assembly at once.
            Patcher.SafePatch(_harmony, typeof(KillCredit));
            Patcher.SafePatch(_harmony, typeof(GenerateDropListPatch));
            Patcher.SafePatch(_harmony, typeof(TrophyListPatch));
            Patcher.SafePatch(_harmony, typeof(TrophyNet));
            Patcher.SafePatch(_harmony, typeof(SaveOnLogout));
            Patcher.SafePatch(_harmony, typeof(WishboneIconPatch));
            // Registered after PityStore is loaded, since both commands read the counters.
            Commands.Register();
            Logger.LogInfo(ModName + " " + ModVersion + " loaded (client-side).");
        }

        /// <summary>
        /// Runs every frame while the plugin object exists; PityLabel.Tick returns at once when no
        /// lines are shown.
        /// </summary>
        void Update()
        {
            PityLabel.Tick();
            TrophyFinder.Tick();
            PityStore.SaveIfDue();
        }

        /// <summary>
        /// A final Save writes counters changed since the last save in Update; _harmony is null if
        /// Awake stopped before creating it, hence the null-conditional.
        /// </summary>
        void OnDestroy()
        {
            PityStore.Save();
            _harmony?.UnpatchSelf();
        }
    }
}
