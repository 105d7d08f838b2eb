/*
 * Registers two console commands that read and clear the per-character dry-kill counters held in
 * PityStore. Both handlers first resolve the local player's character key through CurrentCharacter
 * and stop with a message when there is none. The list command prints each counter under a
 * localized creature name. The reset command clears either every counter, after calling
 * PityStore.Backup, or the one counter whose prefab key or display name matches the typed text,
 * ignoring case. All output goes through Say, which writes to the console or, without a console
 * context, to the plugin log.
 */
namespace TrophyAssister
{
    using System.Collections.Generic;
    using System.Linq;

    // Console commands for adjusting the dry-kill counters.
    internal static class Commands
    {
        public static void Register()
        {
            // Any exception while creating the commands becomes a warning, so Awake still reaches
            // its loaded log line.
            try
            {
                new global::Terminal.ConsoleCommand(
                    "trophypity",
                    "TrophyAssister: list this character's dry-kill counters",
                    List);
                // TabOptions is passed as the option source, so the console's tab completion can
                // offer "all" and this character's creature keys.
                new global::Terminal.ConsoleCommand(
                    "trophyreset",
                    "TrophyAssister: reset dry kills - trophyreset <creature> | trophyreset all",
                    Reset,
                    false, false, false, false, false, false,
                    TabOptions,
                    true);
            }
            catch (System.Exception ex)
            {
                TrophyAssisterPlugin.Log.LogWarning("Couldn't add console commands: " + ex.Message);
            }
        }

        static void List(global::Terminal.ConsoleEventArgs args)
        {
            string charKey;
            if (!CurrentCharacter(args, out charKey))
            {
                return;
            }

            // Rows come back as key/value pairs: creature prefab name and dry-kill count.
            var rows = PityStore.ForCharacter(charKey);
            if (rows.Count == 0)
            {
                Say(args, "TrophyAssister: no dry kills counted for this character.");
                return;
            }

            Say(args, $"TrophyAssister: {rows.Count} creature(s) with dry kills:");
            foreach (var row in rows)
            {
                Say(args, $"  {DisplayName(row.Key)} ({row.Key}): {row.Value}");
            }
        }

        static void Reset(global::Terminal.ConsoleEventArgs args)
        {
            string charKey;
            if (!CurrentCharacter(args, out charKey))
            {
                return;
            }

            // Args[0] is the command word; the remaining words are rejoined so a multi-word
            // display name still matches, e.g. "trophyreset Greydwarf Brute" becomes "Greydwarf
            // Brute".
            string input = string.Join(" ", args.Args.Skip(1)).Trim();
            if (input.Length == 0)
            {
                Say(args, "Usage: trophyreset <creature>  or  trophyreset all   (see trophypity for names)");
                return;
            }

            if (input.Equals("all", System.StringComparison.OrdinalIgnoreCase))
            {
                // The backup is taken before the counters are cleared; a null result means no
                // backup path is reported.
                string backup = PityStore.Backup();
                int cleared = PityStore.ResetCharacter(charKey);
                Say(args, $"TrophyAssister: reset {cleared} counter(s) for this character."
                    + (backup != null ? " Backup: " + backup : ""));
                return;
            }

            // Both the raw prefab key and the localized name are accepted; when nothing matches,
            // FirstOrDefault yields a default pair whose Key is null, which the next check
            // catches.
            var match = PityStore.ForCharacter(charKey)
                .FirstOrDefault(row => row.Key.Equals(input, System.StringComparison.OrdinalIgnoreCase)
                    || DisplayName(row.Key).Equals(input, System.StringComparison.OrdinalIgnoreCase));
            if (match.Key == null)
            {
                Say(args, $"TrophyAssister: no dry kills counted for '{input}'. Type trophypity to see the list.");
                return;
            }

            PityStore.Reset(charKey, match.Key);
            // match.Value was read before the reset, so the message shows the count that was just
            // cleared.
            Say(args, $"TrophyAssister: reset {DisplayName(match.Key)} ({match.Value} dry kills).");
        }

        /// <summary>
        /// Always returns at least "all"; any failure while reading counters is swallowed so tab
        /// completion still works.
        /// </summary>
        static List<string> TabOptions()
        {
            var options = new List<string> { "all" };
            try
            {
                if (Player.m_localPlayer != null)
                {
                    options.AddRange(PityStore.ForCharacter(GameUtil.CharKey(Player.m_localPlayer))
                        .Select(row => row.Key));
                }
            }
            catch
            {
            }
            return options;
        }

        // Counters are per character, so commands need a character.
        static bool CurrentCharacter(global::Terminal.ConsoleEventArgs args, out string charKey)
        {
            // A null key means no local player (main menu, loading) or that GameUtil.CharKey
            // returned null.
            charKey = Player.m_localPlayer != null ? GameUtil.CharKey(Player.m_localPlayer) : null;
            if (charKey == null)
            {
                Say(args, "TrophyAssister: load into a world with a character first.");
            }
            return charKey != null;
        }

        static string DisplayName(string creaturePrefab)
        {
            try
            {
                // Falls back to the prefab name when the scene isn't loaded, the prefab is
                // unknown, it has no Character component, or any exception is thrown.
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(creaturePrefab) : null;
                var character = prefab != null ? prefab.GetComponent<Character>() : null;
                if (character != null)
                {
                    return GameUtil.Localize(character.m_name);
                }
            }
            catch
            {
            }
            return creaturePrefab;
        }

        static void Say(global::Terminal.ConsoleEventArgs args, string text)
        {
            // The null-conditional covers both a null args and a missing context.
            if (args?.Context != null)
            {
                args.Context.AddString(text);
            }
            else
            {
                TrophyAssisterPlugin.Log.LogInfo(text);
            }
        }
    }
}
