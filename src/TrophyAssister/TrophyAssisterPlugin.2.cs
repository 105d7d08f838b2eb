/*
 * Raises a killed creature's chance of dropping a trophy, with a pity count per character and
 * creature that grows on each kill without one. A prefix on CharacterDrop.GenerateDropList uses
 * the hit credit recorded by the Character.ApplyDamage prefix to decide whose kill it is. For a
 * local kill, Build gathers trophy entries with vanilla and target chances into a State, and the
 * postfix passes it to Resolve, which may add one trophy to the game's list. For another player's
 * kill, the postfix sends creature, level, drop point and dropped names over a routed RPC, and
 * that player's game runs the same Build and Resolve and spawns the trophy itself. Pity counts
 * live in a dictionary that SaveIfDue writes to a text file once a delay passes, and that is also
 * saved at logout.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace TrophyAssister
{
    /// <summary>
    /// The target is looked up by name; when it is missing, Prepare returns false and Harmony skips
    /// this class, so the game's drops are left alone.
    /// </summary>
    [HarmonyPatch]
    static class GenerateDropListPatch
    {
        /// <summary>
        /// One trophy candidate: Vanilla is the chance the game's own roll uses after level
        /// scaling, Target is the chance this code aims for, and BaseChance keeps the unscaled
        /// m_chance for the pity readout.
        /// </summary>
        internal class Entry
        {
            public CharacterDrop.Drop Drop;
            public float BaseChance;
            public float Vanilla;
            public float Target;
        }

        /// <summary>
        /// Carried from Prefix to Postfix through Harmony's __state, in one of two shapes: a local
        /// resolution with Trophies filled and CharKey set, or a hand-off with HandOffTo nonzero
        /// and Trophies empty. A null CreatureKey means this kill does not count toward pity.
        /// </summary>
        internal class State
        {
            public string CharKey;
            public string CreatureKey;
            public string CreatureName;
            /// <summary>
            /// 2^(level-1), reused by Amount to scale the stack of an extra trophy.
            /// </summary>
            public int LevelMultiplier;
            public readonly List<Entry> Trophies = new List<Entry>();

            /// <summary>
            /// Session id of the player credited with the kill; zero means resolve on this game.
            /// </summary>
            public long HandOffTo;
            public string HandOffCreature;
            public int HandOffLevel;
        }

        static bool Prepare() => TargetMethod() != null;

        static MethodBase TargetMethod() =>
            AccessTools.Method(typeof(CharacterDrop), "GenerateDropList");

        /// <summary>
        /// A null __state makes Postfix do nothing, so every early return and any caught exception
        /// leave the game's drop list untouched.
        /// </summary>
        static void Prefix(CharacterDrop __instance, out State __state)
        {
            __state = null;
            try
            {
                if (!TrophyAssisterPlugin.Enabled.Value || __instance == null || __instance.m_drops == null)
                    return;
                // Pity and collected trophies are kept per local character, so without one there
                // is nothing to track.
                if (Player.m_localPlayer == null)
                    return;

                Character character = __instance.GetComponent<Character>();
                string creatureKey = GameUtil.PrefabName(__instance.gameObject);
                // Level is stars plus one; a drop without a Character counts as level 1, zero
                // stars.
                int level = character != null ? character.GetLevel() : 1;
                // Zero means no player-owned attacker was found; this game's own session id means
                // the kill is ours.
                long killer = KillCredit.Killer(character);

                // another player's kill - their game decides the trophy from their own config
                if (killer != 0 && killer != ZDOMan.GetSessionID())
                {
                    if (TrophyAssisterPlugin.LogKills.Value)
                        TrophyAssisterPlugin.Log.LogInfo(
                            $"Kill: {creatureKey} ({level - 1} star), last hit by {KillCredit.LastAttackerName(character)}, " +
                            "another player's kill: sent to them");

                    // Only what the killer's game needs is kept; Build is not run here because the
                    // killer's own settings decide the trophy.
                    __state = new State
                    {
                        HandOffTo = killer,
                        HandOffCreature = creatureKey,
                        HandOffLevel = level,
                    };
                    return;
                }

                // With OnlyCountMyKills on, a kill with no credited player (killer 0) does not
                // move pity; at this point killer is either 0 or this game's session id.
                bool countPity = TrophyAssisterPlugin.PityEnabled.Value
                                 && (!TrophyAssisterPlugin.OnlyCountMyKills.Value || killer != 0);

                if (TrophyAssisterPlugin.LogKills.Value)
                    TrophyAssisterPlugin.Log.LogInfo(
                        $"Kill: {creatureKey} ({level - 1} star), last hit by {KillCredit.LastAttackerName(character)}, " +
                        $"counts for pity: {countPity}");

                // Localized name is for HUD and log text only; creatureKey stays the pity key.
                string name = character != null ? GameUtil.Localize(character.m_name) : creatureKey;
                __state = Build(__instance.m_drops, creatureKey, name, level, countPity);
            }
            catch (Exception ex)
            {
                TrophyAssisterPlugin.Log.LogWarning("Prefix error (drop left vanilla): " + ex.Message);
            }
        }

        /// <summary>
        /// Runs after the game has filled __result, so the trophies it already rolled are visible
        /// here.
        /// </summary>
        static void Postfix(CharacterDrop __instance, State __state, List<KeyValuePair<GameObject, int>> __result)
        {
            if (__state == null || __result == null) return;

            try
            {
                // Names are matched against each trophy drop's prefab name in Resolve; null keys
                // are skipped.
                HashSet<string> dropped = new HashSet<string>(__result
                    .Where(kv => kv.Key != null)
                    .Select(kv => kv.Key.name));

                // Hand-off: nothing is added on this game; any extra trophy is spawned by the
                // killer's game at the point computed by DropCenter.
                if (__state.HandOffTo != 0)
                {
                    TrophyNet.SendKill(__state.HandOffTo, __state.HandOffCreature, __state.HandOffLevel,
                        TrophyNet.DropCenter(__instance), dropped);
                    return;
                }

                // A default pair has a null Key, meaning no extra trophy; otherwise the pair is
                // appended to the list the game returns.
                KeyValuePair<GameObject, int> kill = Resolve(__state, dropped);
                if (kill.Key != null)
                    __result.Add(kill);
            }
            catch (Exception ex)
            {
                TrophyAssisterPlugin.Log.LogWarning("Postfix error: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns null when no trophy drop qualifies, which callers treat as "leave the drop
        /// alone". When pity is counted, entries are kept even if they can't beat vanilla, so a
        /// miss still increments the count.
        /// </summary>
        internal static State Build(List<CharacterDrop.Drop> drops, string creatureKey, string creatureName,
                                    int level, bool countPity)
        {
            Player player = Player.m_localPlayer;
            string charKey = GameUtil.CharKey(player);
            if (player == null || charKey == null || drops == null)
                return null;

            // Level 1 gives 1, level 2 gives 2, level 3 gives 4; for level 0 the power is 0.5,
            // truncates to 0, and Max lifts it back to 1.
            int levelMult = Mathf.Max(1, (int)Mathf.Pow(2f, level - 1));
            // Never below the vanilla multiplier: with StarChanceMultiplier 3 at level 3 it is
            // max(4, 3^2) = 9.
            float starMult = Mathf.Max(levelMult, Mathf.Pow(TrophyAssisterPlugin.StarChanceMultiplier.Value, level - 1));

            HashSet<string> collected = null;
            State state = null;

            foreach (CharacterDrop.Drop drop in drops)
            {
                if (drop == null || !GameUtil.IsTrophy(drop.m_prefab, out ItemDrop itemDrop))
                    continue;

                if (TrophyAssisterPlugin.OnlyUncollected.Value)
                {
                    // The collected set is built lazily, once per call, and only if a trophy drop
                    // is reached.
                    if (collected == null)
                        collected = new HashSet<string>(player.GetTrophies());
                    if (collected.Contains(drop.m_prefab.name))
                        continue;
                }

                // pity is tracked per creature, not per trophy
                int dry = countPity ? PityStore.Get(charKey, creatureKey) : 0;

                // Base 0.1 with m_levelMultiplier on a 2-star kill (levelMult 4) gives 0.4.
                float vanilla = Mathf.Clamp01(drop.m_chance * (drop.m_levelMultiplier ? levelMult : 1));
                // Base 0.1 with no misses and ChanceMultiplier 1, on that 2-star kill with
                // starMult 9, gives 0.9. The same dry count is used for every trophy of the
                // creature.
                float target = Mathf.Clamp01(Chance.Next(drop.m_chance, dry) * (drop.m_levelMultiplier ? starMult : 1f));

                if (target <= vanilla && !countPity)
                    continue; // can't improve on already-A-OK

                if (state == null)
                    state = new State { CharKey = charKey, CreatureKey = countPity ? creatureKey : null, CreatureName = creatureName, LevelMultiplier = levelMult };

                state.Trophies.Add(new Entry { Drop = drop, BaseChance = drop.m_chance, Vanilla = vanilla, Target = target });
            }

            return state;
        }

        // given the list the game already decided on, lift any chances up to ours and return the
        // first trophy that came up
        internal static KeyValuePair<GameObject, int> Resolve(State state, ICollection<string> dropped)
        {
            // Null Key is the "nothing to add" result.
            var chosen = new KeyValuePair<GameObject, int>();

            // a trophy already in the game's list counts as a hit: no extra roll
            bool homeDrop = state.Trophies.Any(t => dropped.Contains(t.Drop.m_prefab.name));

            // True only when this code's extra roll produced the trophy, not the game's own roll.
            bool pityRoll = false;
            if (!homeDrop)
                foreach (Entry t in state.Trophies)
                {
                    // Skips entries the game already meets or beats, and those that always drop,
                    // which would also divide by zero below.
                    if (t.Target <= t.Vanilla || t.Vanilla >= 1f)
                        continue;

                    // vanilla rolls against `vanilla`, we need `target`: so only on kills that lost the
                    // vanilla roll does a second roll happen, and its chance is the gap between the two,
                    // scaled by how often the vanilla one loses
                    float extra = (t.Target - t.Vanilla) / (1f - t.Vanilla);
                    if (UnityEngine.Random.value >= extra)
                        continue;

                    // Entries are tried in drop-list order and the loop breaks on the first
                    // success, so at most one extra trophy is added per kill.
                    chosen = new KeyValuePair<GameObject, int>(t.Drop.m_prefab,
                        Amount(t.Drop, state.LevelMultiplier));
                    homeDrop = pityRoll = true;
                    break;
                }

            // Any trophy, from the game's roll or the extra roll, clears the pity count.
            if (homeDrop)
            {
                string detail = pityRoll ? "pity roll" : null;
                if (state.CreatureKey != null)
                {
                    // Read before the reset only so the message can say how many dry kills it
                    // took.
                    int before = PityStore.Get(state.CharKey, state.CreatureKey);
                    PityStore.Reset(state.CharKey, state.CreatureKey);
                    if (before > 0)
                        detail = (detail != null ? detail + ", " : "") + $"after {before} dry kill{(before == 1 ? "" : "s")}";
                }
                if (TrophyAssisterPlugin.NotifyOnDrop.Value)
                    Hud.Center($"Trophy dropped: {state.CreatureName}!" + (detail != null ? "  (" + detail + ")" : ""));
                if (TrophyAssisterPlugin.LogKills.Value)
                    TrophyAssisterPlugin.Log.LogInfo("  -> trophy dropped (" + (pityRoll ? "pity roll" : "game roll") + ")");
            }
            else if (state.CreatureKey != null)
            {
                // A miss raises the count by one, and the shown chance is computed from that new
                // count.
                int next = PityStore.Increment(state.CharKey, state.CreatureKey);
                // The readout uses the first trophy's unscaled chance at zero stars, so it ignores
                // star scaling and any other trophies of the creature.
                float nextChance = Chance.Next(state.Trophies[0].BaseChance, next);
                if (TrophyAssisterPlugin.LogKills.Value)
                    TrophyAssisterPlugin.Log.LogInfo($"  -> no trophy, dry kills = {next}, next chance {nextChance:P0} (0 star)");
                if (TrophyAssisterPlugin.ShowPityProgress.Value)
                    PityLabel.Show($"{state.CreatureName} trophy: {next} dry kill{(next == 1 ? "" : "s")}, next chance {nextChance:P0}");
            }

            return chosen;
        }

        /// <summary>
        /// Unity's integer Random.Range excludes the maximum, so min 1 and max 2 always give 1. The
        /// amount is then scaled by level unless m_levelMultiplierNotAmount is set, and clamped to
        /// 1–100.
        /// </summary>
        static int Amount(CharacterDrop.Drop drop, int levelMult)
        {
            int amount = drop.m_dontScale
                ? UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax)
                : Game.instance.ScaleDrops(drop.m_prefab, drop.m_amountMin, drop.m_amountMax);

            if (drop.m_levelMultiplier && !drop.m_levelMultiplierNotAmount)
                amount *= levelMult;

            // One-per-player drops replace the computed amount with the current player count.
            if (drop.m_onePerPlayer && ZNet.instance != null)
                amount = ZNet.instance.GetNrOfPlayers();

            return Mathf.Clamp(amount, 1, 100);
        }
    }

    // ---- who to credit for a kill when it's another player's ----

    [HarmonyPatch]
    static class KillCredit
    {
        /// <summary>
        /// The record kept for each damaged creature; its fields are overwritten by every
        /// qualifying hit.
        /// </summary>
        class Credit
        {
            public long Peer;   // who gets the credit (owner of the attacker, or their tame)
            public string Who;  // the attacking creature or player, for the log only
        }

        // per-victim, so once nobody references the creature it's gone: no stale entries,
        // and no memory held for a session's worth of monsters
        static readonly ConditionalWeakTable<Character, Credit> LastAttacker = new ConditionalWeakTable<Character, Credit>();

        /// <summary>
        /// As above, a missing target method disables only this patch.
        /// </summary>
        static bool Prepare() => TargetMethod() != null;

        static MethodBase TargetMethod() =>
            AccessTools.Method(typeof(Character), "ApplyDamage");

        // records who landed the last damaging hit on the victim
        static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                // Hits without an attacker or of 0.1 total damage or less leave the earlier credit
                // in place.
                if (__instance == null || hit == null || !hit.HaveAttacker() || hit.GetTotalDamage() <= 0.1f)
                    return;

                Character attacker = hit.GetAttacker();
                if (attacker == null)
                    return;

                // GetOrCreateValue reuses the victim's record, so the latest hit overwrites Peer.
                // Who is written only while logging is on, so it can be null or left over from an
                // earlier hit.
                Credit c = LastAttacker.GetOrCreateValue(__instance);
                c.Peer = GameUtil.PlayerPeer(attacker);
                if (TrophyAssisterPlugin.LogKills.Value)
                    c.Who = attacker.m_name;
            }
            catch { }
        }

        // GenerateDropList alone has no way of knowing someone else's game did the killing
        public static long Killer(Character victim)
        {
            // A tracked hit wins; otherwise credit falls back to the game's own last-hit record.
            if (victim != null && LastAttacker.TryGetValue(victim, out Credit c))
                return c.Peer;
            return GameUtil.LastHitPeer(victim);
        }

        // for the log only: whichever attacker last touched the victim, by name - or "unknown"
        // if damage didn't come from a tracked attacker
        public static string LastAttackerName(Character victim)
        {
            // Who holds an unlocalized name token, so it is localized on read.
            return victim != null && LastAttacker.TryGetValue(victim, out Credit c) && c.Who != null
                ? GameUtil.Localize(c.Who)
                : "unknown (no tracked hit)";
        }
    }

    // ---- one kill, sent to the killer's game over a routed RPC ----
    [HarmonyPatch(typeof(Game), "Start")]
    static class TrophyNet
    {
        /// <summary>
        /// Both games use this same name, one to register and one to invoke, so it must match
        /// exactly.
        /// </summary>
        const string RpcKill = "TrophyAssister_Kill";

        /// <summary>
        /// Registered after Game.Start; if ZRoutedRpc isn't up yet, the null-conditional skips
        /// registration silently.
        /// </summary>
        static void Postfix()
        {
            try
            {
                ZRoutedRpc.instance?.Register<ZPackage>(RpcKill, OnKill);
            }
            catch (Exception ex)
            {
                TrophyAssisterPlugin.Log.LogWarning("Couldn't register kill message: " + ex.Message);
            }
        }

        public static Vector3 DropCenter(CharacterDrop drop)
        {
            // the game object's pivot is below the corpse: spawn on the torso, like the vanilla drop does
            Character character = drop.GetComponent<Character>();
            // TransformVector applies the object's rotation and scale to m_spawnOffset before
            // adding it.
            return (character != null ? character.GetCenterPoint() : drop.transform.position)
                 + drop.transform.TransformVector(drop.m_spawnOffset);
        }

        /// <summary>
        /// Fields are written in a fixed order that OnKill reads back in the same order; dropped
        /// names travel as one comma-joined string.
        /// </summary>
        public static void SendKill(long peer, string creatureKey, int level, Vector3 center, IEnumerable<string> dropped)
        {
            if (ZRoutedRpc.instance == null) return;

            var pkg = new ZPackage();
            pkg.Write(creatureKey);
            pkg.Write(level);
            pkg.Write(center);
            pkg.Write(string.Join(",", dropped));

            ZRoutedRpc.instance.InvokeRoutedRPC(peer, RpcKill, pkg);
        }

        /// <summary>
        /// Runs on the credited player's game, so this game's settings, collected trophies and pity
        /// counts decide the outcome.
        /// </summary>
        static void OnKill(long sender, ZPackage pkg)
        {
            try
            {
                if (!TrophyAssisterPlugin.Enabled.Value || ZNetScene.instance == null) return;

                string creatureKey = pkg.ReadString();
                int level = pkg.ReadInt();
                Vector3 center = pkg.ReadVector3();
                // RemoveEmptyEntries turns an empty string, meaning nothing dropped, into an empty
                // set.
                var dropped = new HashSet<string>(pkg.ReadString()
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));

                // the creature's drop list is read from its prefab on this game
                GameObject prefab = ZNetScene.instance.GetPrefab(creatureKey);
                CharacterDrop drop = prefab != null ? prefab.GetComponent<CharacterDrop>() : null;
                if (drop == null)
                    return;

                // Taken from the prefab only for the display name.
                Character ch = prefab.GetComponent<Character>();
                // The sender hands off only kills credited to a nonzero peer other than itself, so
                // OnlyCountMyKills is not applied here.
                bool countPity = TrophyAssisterPlugin.PityEnabled.Value;
                if (TrophyAssisterPlugin.LogKills.Value)
                    TrophyAssisterPlugin.Log.LogInfo($"Kill: {creatureKey} ({level - 1} star), your kill on another player's game, counts for pity: {countPity}");
                string name = ch != null ? GameUtil.Localize(ch.m_name) : creatureKey;
                GenerateDropListPatch.State state = GenerateDropListPatch.Build(drop.m_drops, creatureKey, name, level, countPity);
                if (state == null)
                    return;

                KeyValuePair<GameObject, int> kill = GenerateDropListPatch.Resolve(state, dropped);
                if (kill.Key != null)
                    CharacterDrop.DropItems(new List<KeyValuePair<GameObject, int>> { kill }, center, 0.5f, false);
            }
            catch (Exception ex)
            {
                TrophyAssisterPlugin.Log.LogWarning("Kill message error: " + ex.Message);
            }
        }
    }

    static class Chance
    {
        /// <summary>
        /// Scales the base chance by ChanceMultiplier, then adds pity growth for the dry count,
        /// then applies the guarantee. Flat example: base 0.05, bonus 0.02, 3 misses gives 0.05 +
        /// 0.06 = 0.11. Once dry reaches a positive GuaranteeAfterKills the chance is 1; the result
        /// is clamped to 0–1.
        /// </summary>
        public static float Next(float baseChance, int dry)
        {
            float c = baseChance * TrophyAssisterPlugin.ChanceMultiplier.Value;

            if (TrophyAssisterPlugin.PityEnabled.Value && dry > 0)
            {
                // compound mode compounds per miss, with its own rate for rare trophies;
                // flat mode adds a fixed amount per miss

                if ((PityMode)TrophyAssisterPlugin.PityModeSetting.Value == PityMode.Compound)
                {
                    // The small margin makes a base chance equal to the threshold count as rare
                    // despite float rounding.
                    float growth = baseChance <= TrophyAssisterPlugin.RareThreshold.Value + 0.0001f
                        ? TrophyAssisterPlugin.RareGrowthPerKill.Value
                        : TrophyAssisterPlugin.PityGrowthPerKill.Value;
                    // Compound example: base 0.05, growth 0.1, 5 misses: 0.05 × 1.1^5 ≈ 0.081.
                    c *= Mathf.Pow(1f + growth, dry);
                }
                else
                    c += TrophyAssisterPlugin.PityBonusPerKill.Value * dry;

                // Zero or less disables the guarantee.
                int guarantee = TrophyAssisterPlugin.GuaranteeAfterKills.Value;
                if (guarantee > 0 && dry >= guarantee)
                    c = 1f;
            }

            return Mathf.Clamp01(c);
        }
    }

    static partial class GameUtil
    {
        /// <summary>
        /// Null when the field doesn't exist, in which case LastHitPeer credits this game.
        /// </summary>
        static readonly FieldInfo LastHitField =
            AccessTools.Field(typeof(Character), "m_lastHit");

        // falls back to the attacker of the victim's last recorded hit
        public static long LastHitPeer(Character character)
        {
            // This game's own session id stands for "my kill", so it is returned when the last hit
            // can't be read.
            long host = ZDOMan.GetSessionID();
            if (character == null || LastHitField == null)
                return host;

            try
            {
                var last = LastHitField.GetValue(character) as HitData;
                // No recorded hit means no credited player.
                return last != null ? PlayerPeer(last.GetAttacker()) : 0;
            }
            catch { return host; }
        }

        // the peer a hit is credited to: a player's own, or the player a tame or summon follows
        public static long PlayerPeer(Character attacker)
        {
            if (attacker == null)
                return 0;

            // A player is credited through the owner of its network object.
            if (attacker is Player)
                return Owner(attacker);

            // Only tamed or player-spawned creatures pass credit on; wild attackers give 0.
            if (!attacker.IsTamed() && attacker.GetFaction() != Character.Faction.PlayerSpawned)
                return 0;

            MonsterAI ai = attacker.GetComponent<MonsterAI>();
            // The live follow target is checked first, then the stored name, then the creature's
            // own network owner.
            GameObject target = ai != null ? ai.GetFollowTarget() : null;
            Player owner = target != null ? target.GetComponent<Player>() : null;
            if (owner != null)
                return Owner(owner);

            // otherwise the name of the followed player stored on the creature
            ZNetView view = attacker.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
                return 0;
            // The stored follow value is a player name, matched against loaded players' names.
            string follow = view.GetZDO().GetString(ZDOVars.s_follow, "");
            if (follow.Length > 0)
            {
                Player playerOwner = Player.GetAllPlayers().FirstOrDefault(
                    p => p != null && p.GetPlayerName() == follow);
                return playerOwner != null ? Owner(playerOwner) : 0;
            }

            return view.GetZDO().GetOwner();
        }

        static long Owner(Character c)
        {
            ZNetView view = c.GetComponent<ZNetView>();
            return view != null && view.IsValid() ? view.GetZDO().GetOwner() : 0;
        }

        /// <summary>
        /// "Boar(Clone)" becomes "Boar"; everything from "(Clone)" on is cut and the rest is
        /// trimmed.
        /// </summary>
        public static string PrefabName(GameObject go)
        {
            string name = go.name;
            int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
            return (i >= 0 ? name.Substring(0, i) : name).Trim();
        }

        /// <summary>
        /// Prefers the profile's player id and falls back to the Player's own id; a zero id gives
        /// null, which makes Build return null.
        /// </summary>
        public static string CharKey(Player player)
        {
            long raw = Game.instance != null && Game.instance.GetPlayerProfile() != null
                ? Game.instance.GetPlayerProfile().GetPlayerID() : 0;

            if (raw == 0 && player != null)
                raw = player.GetPlayerID();

            return raw == 0 ? null : raw.ToString();
        }

        public static string Localize(string token)
        {
            if (string.IsNullOrEmpty(token) || Localization.instance == null)
                return token;
            return Localization.instance.Localize(token);
        }
    }

    /// <summary>
    /// Both messages pass 0 as the amount, and any display failure is swallowed.
    /// </summary>
    static class Hud
    {
        public static void Center(string text) => Show(MessageHud.MessageType.Center, text);
        public static void TopLeft(string text) => Show(MessageHud.MessageType.TopLeft, text);

        static void Show(MessageHud.MessageType type, string text)
        {
            try { MessageHud.instance?.ShowMessage(type, text, 0); }
            catch { }
        }
    }

    /// <summary>
    /// Maps "charKey|creatureKey" to a dry-kill count; only positive counts are stored, and a reset
    /// removes the key. Writes are deferred through _dirty and _saveAt.
    /// </summary>
    static class PityStore
    {
        const float SaveDelay = 30f;  // changes are written at most once per delay, never per kill

        static readonly Dictionary<string, int> Counts = new Dictionary<string, int>();
        static bool _dirty;
        static float _saveAt;

        static string FilePath => Path.Combine(Paths.ConfigPath, "TrophyAssister_pity.txt");

        /// <summary>
        /// Only the first unsaved change sets the deadline, so repeated kills don't push the save
        /// back; it comes due SaveDelay seconds after that first change.
        /// </summary>
        static void MarkDirty()
        {
            if (_dirty) return;
            _dirty = true;
            _saveAt = Time.realtimeSinceStartup + SaveDelay;
        }

        public static void SaveIfDue()
        {
            if (_dirty && Time.realtimeSinceStartup >= _saveAt) Save();
        }

        public static void SaveIfDirty()
        {
            if (_dirty) Save();
        }

        /// <summary>
        /// The "|" separator is what ForCharacter and ResetCharacter match on as a prefix.
        /// </summary>
        static string Key(string ch, string creature) => ch + "|" + creature;

        public static int Get(string ch, string creature)
        {
            return Counts.TryGetValue(Key(ch, creature), out int n) ? n : 0;
        }

        /// <summary>
        /// Amounts below 1 are raised to 1, so a call always raises the count.
        /// </summary>
        public static int Increment(string ch, string creature, int amount = 1)
        {
            int n = Get(ch, creature) + Math.Max(1, amount);
            Counts[Key(ch, creature)] = n;
            MarkDirty();
            return n;
        }

        public static void Reset(string ch, string creature)
        {
            if (Counts.Remove(Key(ch, creature)))
                MarkDirty();
        }

        // one character at a time
        public static List<KeyValuePair<string, int>> ForCharacter(string ch)
        {
            // The trailing "|" keeps character "12" from matching keys of character "123".
            string prefix = ch + "|";
            return Counts.Where(k => k.Key.StartsWith(prefix, StringComparison.Ordinal))
                         .Select(k => new KeyValuePair<string, int>(k.Key.Substring(prefix.Length), k.Value))
                         .OrderBy(k => k.Key)
                         .ToList();
        }

        public static int ResetCharacter(string ch)
        {
            var ours = Counts.Keys.Where(k => k.StartsWith(ch + "|", StringComparison.Ordinal)).ToList();
            foreach (string k in ours) Counts.Remove(k);
            // Saves at once instead of waiting for the delay.
            if (ours.Count > 0) Save();
            return ours.Count;
        }

        // copies the pity file to a .bak next to it
        public static string Backup()
        {
            try
            {
                if (!File.Exists(FilePath)) return null;
                // Gives TrophyAssister_pity.bak in the same folder; an existing backup is
                // overwritten.
                string backup = Path.ChangeExtension(FilePath, ".bak");
                File.Copy(FilePath, backup, true);
                return backup;
            }
            catch (Exception ex)
            {
                TrophyAssisterPlugin.Log?.LogWarning("Couldn't back up pity file: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Each line is key=value; splitting at the last '=' lets the key contain '='. Unparsable
        /// or non-positive counts are skipped, and loaded values are merged over existing entries
        /// without clearing them.
        /// </summary>
        public static void Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return;
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    int split = line.LastIndexOf('=');
                    if (split > 0 && int.TryParse(line.Substring(split + 1), out int n) && n > 0)
                        Counts[line.Substring(0, split)] = n;
                }
            }
            catch (Exception ex)
            {
                TrophyAssisterPlugin.Log?.LogWarning("Couldn't load pity file: " + ex.Message);
            }
        }

        /// <summary>
        /// The flag is cleared before writing, so after a failed write nothing is retried until
        /// another change marks the store dirty.
        /// </summary>
        public static void Save()
        {
            _dirty = false;
            try
            {
                // Keys are sorted so the file's line order is stable from save to save.
                File.WriteAllLines(FilePath, Counts.OrderBy(k => k.Key).Select(k => $"{k.Key}={k.Value}"));
            }
            catch (Exception ex)
            {
                TrophyAssisterPlugin.Log?.LogWarning("Couldn't save pity file: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Writes any pending pity changes before logout instead of waiting for the delay.
    /// </summary>
    [HarmonyPatch(typeof(Game), "Logout")]
    static class SaveOnLogout
    {
        static void Prefix() => PityStore.SaveIfDirty();
    }

    static class Patcher
    {
        // a game update can make a patch fail; catch it so the game still runs normally
        public static void SafePatch(Harmony harmony, Type patchClass)
        {
            try
            {
                // A failed patch throws here, and only that class is left unpatched.
                harmony.CreateClassProcessor(patchClass).Patch();
            }
            catch (Exception ex)
            {
                TrophyAssisterPlugin.Log.LogError(
                    $"Couldn't patch {patchClass.Name} - the game code probably changed in an update. " +
                    "The mod is inactive but the game will run normally. Details: " + ex.Message);
            }
        }
    }
}
