using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace TrophyAssister
{
    /// <summary>
    /// Patch 1 - show chances and grey out missing trophies in the vanilla list.
    /// The list entries are clones, so their data is read from the localized texts.
    /// </summary>
    [HarmonyPatch]
    internal static class TrophyListPatch
    {
        private static readonly FieldInfo ListField = AccessTools.Field(typeof(InventoryGui), "m_trophyList");
        private static readonly Color GreyIcon = new Color(0.25f, 0.25f, 0.25f, 0.85f);
        private static readonly Color GreyText = new Color(0.55f, 0.55f, 0.55f, 1f);

        /// <summary>
        /// Harmony calls this before patching; returning false skips the patch, so a renamed method
        /// or field turns the list additions off instead of failing later.
        /// </summary>
        private static bool Prepare()
        {
            bool ok = TargetMethod() != null && ListField != null;
            if (!ok) TrophyAssisterPlugin.Log.LogWarning("Trophy list layout changed in this game version - list additions disabled, drops still boosted.");
            return ok;
        }

        private static MethodBase TargetMethod() =>
            AccessTools.Method(typeof(InventoryGui), "UpdateTrophyList");

        /// <summary>
        /// Runs after the game has filled its trophy list. Entries added here go into the same list
        /// and the same root.
        /// </summary>
        private static void Postfix(InventoryGui __instance)
        {
            bool tracker = TrophyAssisterPlugin.TrackerEnabled.Value;
            if (!TrophyAssisterPlugin.ShowChancesInList.Value &&
                !TrophyAssisterPlugin.ShowMissingTrophies.Value && !tracker) return;
            try
            {
                var player = Player.m_localPlayer;
                if (player == null || ObjectDB.instance == null) return;
                var list = ListField.GetValue(__instance) as List<GameObject>;
                var element = __instance.m_trophieElementPrefab;
                var root = __instance.m_trophieListRoot;
                string charKey = GameUtil.CharKey(player);
                if (list == null || element == null || root == null || charKey == null) return;

                // Must run before TrophyForIcon and AllTrophies are read. Once a build has
                // succeeded it returns at once.
                TrophyIndex.Build();

                var collected = new HashSet<string>(player.GetTrophies());
                if ((TrophyAssisterPlugin.ShowChancesInList.Value || tracker))
                {
                    foreach (var el in list)
                    {
                        if (el == null) continue;
                        // Entries whose icon matches no known trophy get neither a chance line nor
                        // a track button.
                        string trophy = TrophyIndex.TrophyForIcon(UiUtil.IconSprite(el.transform));
                        if (trophy == null) continue;
                        if (tracker) TrackButton.Add(el.transform, trophy, charKey);
                        if (TrophyAssisterPlugin.ShowChancesInList.Value)
                        {
                            // Entries already in the list are passed as collected, so
                            // OnlyUncollected can turn their boost off.
                            string line = ChanceLine(trophy, charKey, true);
                            if (line != null) UiUtil.PrependText(el.transform, "description", line);
                        }
                    }
                }
                if (!TrophyAssisterPlugin.ShowMissingTrophies.Value) return;

                // Comma-separated, trimmed and case-insensitive; empty pieces are dropped, so "A,
                // ,b" hides two trophies.
                var hidden = new HashSet<string>(TrophyAssisterPlugin.HiddenTrophies.Value
                    .Split(',').Select(s => s.Trim()).Where(s => s.Length > 0),
                    StringComparer.OrdinalIgnoreCase);
                // Each copy goes to its own slot, so this order only decides which collisions take
                // the overflow slots first.
                var missing = TrophyIndex.AllTrophies
                    .Where(t => !collected.Contains(t.PrefabName) && !hidden.Contains(t.PrefabName))
                    .OrderBy(t => t.SortKey).ToList();
                if (missing.Count == 0) return;

                // Built before any copy is added, so only the game's own entries count as taken.
                var grid = new SlotGrid(list, __instance.m_trophieListSpace);
                var killed = Discovery.KilledCreatures();
                float lowestY = grid.LowestY;

                foreach (var t in missing)
                {
                    var copy = UnityEngine.Object.Instantiate(element, root);
                    copy.SetActive(true);
                    var rt = (RectTransform)copy.transform;
                    rt.anchoredPosition = grid.Take(t.Slot);
                    // Tracks the bottom edge of the copy, which is one Space below its anchored y.
                    lowestY = Mathf.Min(lowestY, rt.anchoredPosition.y - grid.Space);

                    // With SpoilerFree off, every missing trophy is shown in full.
                    bool discovered = !TrophyAssisterPlugin.SpoilerFree.Value ||
                                      Discovery.HasKilled(t.PrefabName, charKey, killed);
                    var icon = UiUtil.IconImage(rt);
                    if (discovered)
                    {
                        if (icon != null) { icon.sprite = t.Icon; icon.color = GreyIcon; }
                        UiUtil.SetText(rt, "name", t.DisplayName, GreyText);
                        string desc = "<i>Not collected yet</i>";
                        if (TrophyAssisterPlugin.ShowChancesInList.Value)
                        {
                            string line = ChanceLine(t.PrefabName, charKey, false);
                            if (line != null) desc = line + "\n" + desc;
                        }
                        UiUtil.SetText(rt, "description", desc, GreyText);
                        if (tracker) TrackButton.Add(rt, t.PrefabName, charKey);
                    }
                    else
                    {
                        // The tracker button is only added to discovered entries, so undiscovered
                        // ones can't be tracked from here.
                        UiUtil.ShowQuestionMark(rt, icon, GreyText);
                        UiUtil.SetText(rt, "name", "??????", GreyText);
                        UiUtil.SetText(rt, "description", "<i>Not discovered yet</i>", GreyText);
                    }
                    list.Add(copy);
                }

                // lowestY is negative, so -lowestY is the height needed. The root only ever grows
                // here, never shrinks.
                if (root.rect.height < -lowestY)
                    root.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, -lowestY);
            }
            catch (Exception e)
            {
                TrophyAssisterPlugin.Log.LogWarning($"Trophy list addition failed: {e.Message}");
            }
        }

        /// <summary>"Next drop: X%" coloured by how close it is to a sure thing.</summary>
        private static string ChanceLine(string trophy, string charKey, bool collected)
        {
            // A trophy with no creature sources still gets a line, so the caller's null check
            // never trips on this path.
            if (!TrophyIndex.Sources.TryGetValue(trophy, out var sources) || sources.Count == 0)
                return "<color=#9a9a9a>Drop chance: unknown</color>";

            bool boosted = TrophyAssisterPlugin.Enabled.Value &&
                           !(TrophyAssisterPlugin.OnlyUncollected.Value && collected);
            // The source with the best next chance.
            TrophySource best = null;
            // Starting below zero makes the first source win even when every chance is 0.
            float bestChance = -1;
            int bestPity = 0;
            foreach (var s in sources)
            {
                int pity = boosted ? PityStore.Get(charKey, s.CreaturePrefab) : 0;
                float next = boosted ? Chance.Next(s.BaseChance, pity) : s.BaseChance;
                // The strict comparison keeps the earlier source on a tie.
                if (next > bestChance) { bestChance = next; best = s; bestPity = pity; }
            }

            // 0.5 and up is green, 0.2 up to 0.5 is yellow, anything lower is orange. For example,
            // 0.2 shows yellow.
            string color = bestChance >= 0.5f ? "#7CFC7C" : bestChance >= 0.2f ? "#FFD24A" : "#FF9A5A";
            // P0 shows a whole percent in the current culture's format.
            string line = $"<color={color}>Next drop: {bestChance:P0}</color>";
            if (sources.Count > 1) line += $" - {best.CreatureName}";
            if (bestPity > 0) line += $" - {bestPity} dry kill{(bestPity == 1 ? "" : "s")}";
            // Shown only when the boost is on in general but skipped for this collected trophy.
            if (!boosted && TrophyAssisterPlugin.Enabled.Value) line += " - (no boost)";
            return line;
        }
    }

    /// <summary>A creature that can drop a trophy, and the drop's chance.</summary>
    internal class TrophySource
    {
        public string CreaturePrefab;   // prefab name
        public string CreatureToken;    // $enemy_... identifier, matches the stats enemy token
        public string CreatureName;
        public float BaseChance;        // as authored in the CharacterDrop
    }

    /// <summary>One missing trophy to list: which one, how to draw it, and where it goes.</summary>
    internal class TrophyInfo
    {
        public string PrefabName, DisplayName;
        public Sprite Icon;
        public string SortKey;       // most common first, then by name
        public Vector2Int Slot;      // the game's own grid spot
    }

    /// <summary>
    /// Everything derived from ObjectDB and ZNetScene, shared by the list patch and the wishbone tracker -
    /// built once per session, as soon as any trophy is found.
    /// </summary>
    internal static class TrophyIndex
    {
        /// <summary>Trophy prefab name -> the creatures that have it on their CharacterDrops.</summary>
        public static readonly Dictionary<string, List<TrophySource>> Sources = new Dictionary<string, List<TrophySource>>();

        public static readonly List<TrophyInfo> AllTrophies = new List<TrophyInfo>();
        private static readonly Dictionary<Sprite, string> ByIcon = new Dictionary<Sprite, string>();

        private static bool _built;

        /// <summary>Which trophy is drawn with this icon - list elements are clones, the icon is all they say.</summary>
        public static string TrophyForIcon(Sprite s) => s != null && ByIcon.TryGetValue(s, out var name) ? name : null;

        public static void Build()
        {
            // _built is set only when trophies were found. Until then each call clears the tables
            // and builds again, so nothing is listed twice.
            if (_built || ObjectDB.instance == null || ZNetScene.instance == null) return;
            Sources.Clear();
            AllTrophies.Clear();
            ByIcon.Clear();

            foreach (var creature in ZNetScene.instance.m_prefabs)
            {
                var cd = creature != null ? creature.GetComponent<CharacterDrop>() : null;
                if (cd?.m_drops == null) continue;
                var character = creature.GetComponent<Character>();
                foreach (var drop in cd.m_drops)
                {
                    if (drop == null || !GameUtil.IsTrophy(drop.m_prefab, out _)) continue;
                    // One list per trophy prefab, filled in ZNetScene prefab order. The same
                    // creature appears once for each trophy drop entry it has.
                    if (!Sources.TryGetValue(drop.m_prefab.name, out var list)) Sources[drop.m_prefab.name] = list = new List<TrophySource>();
                    list.Add(new TrophySource
                    {
                        CreaturePrefab = creature.name,
                        CreatureToken = character != null ? character.m_name : null,
                        CreatureName = character != null ? GameUtil.Localize(character.m_name) : creature.name,
                        BaseChance = drop.m_chance
                    });
                }
            }

            foreach (var item in ObjectDB.instance.m_items)
            {
                if (!GameUtil.IsTrophy(item, out var itemDrop)) continue;
                var icon = itemDrop.m_itemData.GetIcon();
                string name = GameUtil.Localize(itemDrop.m_itemData.m_shared.m_name);
                // Strips the suffix, which is 7 characters including the space: "Boar trophy"
                // becomes "Boar".
                if (name.EndsWith(" trophy", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - 7);

                // Trophies no creature drops are never listed and never get an icon entry, so
                // their game entries get no chance line or button.
                if (!Sources.ContainsKey(item.name)) continue;   // no creature drops it
                AllTrophies.Add(new TrophyInfo
                {
                    PrefabName = item.name,
                    DisplayName = name,
                    Icon = icon,
                    SortKey = string.Format("{0:0.000}_{1}", 1f - Sources[item.name].Max(s => s.BaseChance), name),
                    Slot = itemDrop.m_itemData.m_shared.m_trophyPos
                });
                // When two trophies share an icon, the first one seen keeps it.
                if (icon != null && !ByIcon.ContainsKey(icon)) ByIcon[icon] = item.name;
            }
            _built = AllTrophies.Count > 0;
        }
    }

    /// <summary>What the kill stats say.</summary>
    internal static class Discovery
    {
        /// <summary>The character's creature kill stats, read once and handed to the caller for the loop that follows.</summary>
        public static Dictionary<string, float> KilledCreatures()
        {
            // Any failure here is logged and gives null. HasKilled then goes by pity alone.
            try { return Game.instance?.GetPlayerProfile()?.m_playerStats.m_enemyStats; }
            catch (Exception e) { TrophyAssisterPlugin.Log.LogWarning($"Couldn't read kill stats: {e.Message}"); return null; }
        }

        /// <summary>
        /// Whether the character has killed something that can drop this trophy - by the kill stats, or by
        /// dry kills counted toward its pity.
        /// </summary>
        public static bool HasKilled(string trophy, string charKey, Dictionary<string, float> killed)
        {
            // An unknown trophy counts as never killed, so spoiler-free mode hides it.
            if (!TrophyIndex.Sources.TryGetValue(trophy, out var sources)) return false;
            foreach (var s in sources)
            {
                // Counts only entries above zero.
                if (killed != null && s.CreatureToken != null &&
                    killed.TryGetValue(s.CreatureToken, out float n) && n > 0)
                    return true;

                // Dry kills counted toward pity prove a kill too.
                if (PityStore.Get(charKey, s.CreaturePrefab) > 0) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Places the missing trophies on the vanilla list's grid: each goes to its own slot, or, when an existing
    /// element already holds it, to the first free slot after the last used row.
    /// </summary>
    internal class SlotGrid
    {
        public readonly float Space;
        public float LowestY { get; private set; }
        private readonly HashSet<Vector2Int> _used = new HashSet<Vector2Int>();
        private int _columns = 1;    // the game's own grid width - from its trophyPos data, not the space ratio
        private int _nextOverflow = -1;

        public SlotGrid(List<GameObject> elements, float space)
        {
            // A non-positive spacing falls back to 160, which keeps the divisions below away from
            // zero.
            Space = space > 0f ? space : 160f;
            LowestY = 0f;
            foreach (var el in elements)
            {
                if (el == null) continue;
                var p = ((RectTransform)el.transform).anchoredPosition;
                // Position to slot: with Space 160, (320, -160) becomes column 2, row 1. Rounding
                // absorbs small layout offsets.
                MarkUsed(new Vector2Int(Mathf.RoundToInt(p.x / Space), Mathf.RoundToInt(-p.y / Space)));
            }
            // Width is the largest trophy column plus one, from all known trophies.
            foreach (var t in TrophyIndex.AllTrophies) _columns = Mathf.Max(_columns, t.Slot.x + 1);
        }

        public Vector2 Take(Vector2Int slot)
        {
            if (_used.Contains(slot))
            {
                // A trophy whose own slot is taken lands in the first free slot after the last used row.
                int lastRow = TrophyIndex.AllTrophies.Count > 0 ? TrophyIndex.AllTrophies.Max(t => t.Slot.y) : 0;
                lastRow = Mathf.Max(lastRow, _used.Count > 0 ? _used.Max(u => u.y) : 0);
                // Worked out at the first collision only. With last row 5 and 6 columns it starts
                // at index 36, which is slot (0, 6); later collisions carry on from there.
                if (_nextOverflow < 0) _nextOverflow = (lastRow + 1) * _columns;
                // Steps row-major past slots that are already taken.
                do { slot = new Vector2Int(_nextOverflow % _columns, _nextOverflow / _columns); _nextOverflow++; }
                while (_used.Contains(slot));
            }
            MarkUsed(slot);
            // The inverse of the constructor's mapping: slot (2, 1) with Space 160 gives (320,
            // -160).
            return new Vector2(slot.x * Space, -slot.y * Space);
        }

        private void MarkUsed(Vector2Int slot)
        {
            _used.Add(slot);
            // The bottom edge of the row: row 3 with Space 160 gives -640.
            LowestY = Mathf.Min(LowestY, -slot.y * Space - Space);
        }
    }

    /// <summary>
    /// Looks up the parts of a trophy list entry by the child names "icon", "name" and
    /// "description".
    /// </summary>
    internal static class UiUtil
    {
        public static Image IconImage(Transform el)
        {
            // The usual path first, then any child Image named "icon", inactive ones included.
            var t = el.Find("icon_bkg/icon");
            if (t != null) { var img = t.GetComponent<Image>(); if (img != null) return img; }
            return el.GetComponentsInChildren<Image>(true).FirstOrDefault(i => i.name == "icon");
        }

        public static Sprite IconSprite(Transform el) => IconImage(el)?.sprite;

        public static void ShowQuestionMark(Transform el, Image icon, Color color)
        {
            if (icon == null) return;
            // Only the Image component is turned off, so the "?" parented under it below stays
            // visible.
            icon.enabled = false;
            var nameT = el.Find("name");
            if (nameT == null) return;
            // A copy of the name text, so it shares its font and style.
            var qm = UnityEngine.Object.Instantiate(nameT.gameObject, icon.transform);
            qm.name = "trophyassister_unknown";
            var rt = (RectTransform)qm.transform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.pivot = new Vector2(.5f, .5f);
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero; rt.localScale = Vector3.one;
            var txt = qm.GetComponent<TMPro.TMP_Text>();
            if (txt == null) return;
            float h = ((RectTransform)icon.transform).rect.height;
            // Auto sizing would override the size set next.
            txt.enableAutoSizing = false;
            // 80% of the icon's height, or 48 when the layout has no height yet.
            txt.fontSize = h > 0f ? h * 0.8f : 48f;
            txt.alignment = TMPro.TextAlignmentOptions.Center;
            txt.color = color;
            txt.text = "?";
        }

        private static TMPro.TMP_Text Text(Transform el, string child)
        {
            var t = el.Find(child);
            return t != null ? t.GetComponent<TMPro.TMP_Text>() : null;
        }

        public static void SetText(Transform el, string child, string value, Color? color = null)
        {
            var txt = Text(el, child);
            if (txt == null) return;
            txt.text = value;
            if (color.HasValue) txt.color = color.Value;
        }

        public static void PrependText(Transform el, string child, string line)
        {
            var txt = Text(el, child);
            if (txt != null) txt.text = line + "\n" + txt.text;
        }
    }

    /// <summary>
    /// Trophies the player chose to watch - per character, and the only input the Wishbone's tracking reads.
    /// One shared file under the config tree, one line per tracked trophy.
    /// </summary>
    internal static class TrackedStore
    {
        private static readonly HashSet<string> Tracked = new HashSet<string>();

        /// <summary>Bumps whenever the list changes - the tracker reads it often enough to want to know.</summary>
        public static int Version { get; private set; }

        /// <summary>
        /// Keys are "character|trophy"; ForCharacter and Load depend on this separator.
        /// </summary>
        private static string Key(string ch, string trophy) => ch + "|" + trophy;

        public static bool IsTracked(string ch, string trophy) => Tracked.Contains(Key(ch, trophy));

        /// <summary>Toggles and returns whether it is tracked after the change.</summary>
        public static bool Toggle(string ch, string trophy)
        {
            string key = Key(ch, trophy);
            // Remove returns true when the key was there, so the trophy is now untracked.
            bool now = !Tracked.Remove(key);
            if (now) Tracked.Add(key);
            // RefreshCreatures compares against this to rebuild its watched set.
            Version++;
            // Every toggle rewrites the whole file, sorted.
            Save();
            return now;
        }

        /// <summary>This character's tracked trophy prefab names, in no particular order.</summary>
        public static List<string> ForCharacter(string ch)
        {
            string prefix = ch + "|";
            // Ordinal prefix match on "character|", so one character's keys never mix with
            // another's.
            return Tracked.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).Select(k => k.Substring(prefix.Length)).ToList();
        }

        public static void Load()
        {
            try
            {
                if (!System.IO.File.Exists(FilePath)) return;
                foreach (var line in System.IO.File.ReadAllLines(FilePath))
                    if (line.IndexOf('|') > 0) Tracked.Add(line.Trim());
                Version++;
            }
            catch (Exception e) { TrophyAssisterPlugin.Log?.LogWarning($"Couldn't load tracked trophies: {e.Message}"); }
        }

        private static void Save()
        {
            try { System.IO.File.WriteAllLines(FilePath, Tracked.OrderBy(k => k)); }
            catch (Exception e) { TrophyAssisterPlugin.Log?.LogWarning($"Couldn't save tracked trophies: {e.Message}"); }
        }

        private static string FilePath => System.IO.Path.Combine(Paths.ConfigPath, "TrophyAssister_tracked.txt");
    }

    /// <summary>
    /// The wishbone's ping, pointed at the closest creature that can drop one of the tracked trophies and
    /// tinted red. The finder's own effects are only read, never changed; the tint goes on the spawned copies.
    /// </summary>
    internal static class TrophyFinder
    {
        private static readonly HashSet<int> Creatures = new HashSet<int>();   // ZDO prefab hashes being watched
        private static string _creaturesFor;
        private static int _creaturesVersion = -1;
        private static Character _target;
        private static float _searchTimer, _pingTimer;
        private const float SearchInterval = 1f;
        private const float PingOffset = 3f;

        public static bool HasTarget => _target != null;

        /// <summary>Runs each frame.</summary>
        public static void Tick()
        {
            var player = Player.m_localPlayer;
            var finder = TrophyAssisterPlugin.Enabled.Value && TrophyAssisterPlugin.TrackerEnabled.Value
                         ? Wishbone(player) : null;
            if (finder == null)
            {
                // Without the wishbone effect, or with the feature off, no target is kept.
                _target = null;
                _searchTimer = 0f;
                return;
            }
            float dt = Time.deltaTime;
            _searchTimer += dt;
            // Searches once a second. Pings between searches go to the last target found.
            if (_searchTimer > SearchInterval)
            {
                _searchTimer = 0f;
                var next = FindClosest(player);
                // A new target restarts the ping interval.
                if (next != _target) { _target = next; _pingTimer = 0f; }
            }
            if (_target == null) return;
            if (_target.IsDead()) { _target = null; return; }   // Re-targeted on the next search.
            var me = player.transform;
            float dist = Utils.DistanceXZ(me.position, _target.transform.position);
            // 0 at the player and 1 at or beyond PingRange.
            float progress = Mathf.Clamp01(dist / PingRange());

            _pingTimer += dt;
            // Ping interval goes from close to distant frequency; at progress 0.5 it is halfway
            // between the two.
            if (_pingTimer <= Mathf.Lerp(finder.m_closeFrequency, finder.m_distantFrequency, progress)) return;
            _pingTimer = 0f;

            // Reads of the finder's own effects - never edits.
            var source = progress < 0.2f ? finder.m_pingEffectNear :
                         progress < 0.6f ? finder.m_pingEffectMed : finder.m_pingEffectFar;
            RedTint.Apply(source.Create(PingPosition(me, _target), PingRotation(me, _target), null, 1f, -1, player.GetZDOID()));
        }

        /// <summary>Up to PingOffset metres from the player toward the target, a metre up.</summary>
        private static Vector3 PingPosition(Transform me, Character target)
        {
            var dir = Direction(me, target);
            // Capped by the distance, so the ping never passes a target closer than 3 m.
            float dist = Mathf.Min(PingOffset, Utils.DistanceXZ(me.position, target.transform.position));
            return me.position + dir * dist + Vector3.up;
        }

        private static Quaternion PingRotation(Transform me, Character target) =>
            Quaternion.LookRotation(Direction(me, target), Vector3.up);

        /// <summary>The flat direction to the target, or the player's facing when standing on it.</summary>
        private static Vector3 Direction(Transform me, Character target)
        {
            var dir = target.transform.position - me.position;
            dir.y = 0f;
            // Within 0.1 m the direction would be near zero, which LookRotation can't use, so the
            // player's facing is used.
            return dir.sqrMagnitude > 0.01f ? dir.normalized : me.forward;
        }

        /// <summary>How far the ping should still carry - the configured slider, or the near simulation radius.</summary>
        private static float PingRange()
        {
            float slider = TrophyAssisterPlugin.TrackerRange.Value;
            if (slider > 0f) return slider;
            int nearZones = ZNet.instance != null ? ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance : 1;
            // At least one zone: 1 gives 96, 2 gives 160.
            return (Mathf.Max(1, nearZones) + 0.5f) * 64f;
        }

        private static SE_Finder Wishbone(Player player)
        {
            if (player == null) return null;
            foreach (var se in player.GetSEMan().GetStatusEffects())
                if (se is SE_Finder f) return f;
            return null;
        }

        /// <summary>
        /// The closest surviving creature the player's tracked trophies can come from, or null. Scans every
        /// loaded character - cheap for a few dozen characters.
        /// </summary>
        private static Character FindClosest(Player player)
        {
            if (!RefreshCreatures()) return null;
            var list = Character.GetAllCharacters();
            if (list == null) return null;
            var from = player.transform.position;
            float range = TrophyAssisterPlugin.TrackerRange.Value;
            Character best = null;
            // A positive range is a hard cap, and creatures at or beyond it are ignored. 0 means
            // no cap.
            float bestDist = range > 0f ? range : float.MaxValue;

            foreach (var c in list)
            {
                // Players, dead and tamed characters are never targeted.
                if (c == null || c is Player || c.IsDead() || c.IsTamed()) continue;
                float dist = Vector3.Distance(from, c.transform.position);
                if (dist >= bestDist) continue;   // Cheaper than the ZDO lookups below.
                var zdo = c.GetComponent<ZNetView>() is ZNetView nv && nv.IsValid() ? nv.GetZDO() : null;
                if (zdo == null || !Creatures.Contains(zdo.GetPrefab())) continue;
                best = c; bestDist = dist;
            }
            return best;
        }

        /// <summary>
        /// Rebuilds the watched creatures when the character or the tracked list changes. Prefab hashes rather
        /// than names - the game's own ZDO key.
        /// </summary>
        private static bool RefreshCreatures()
        {
            string ch = GameUtil.CharKey(Player.m_localPlayer);
            if (ch != _creaturesFor || TrackedStore.Version != _creaturesVersion)
            {
                // Sources must be filled before the tracked trophies can be turned into creatures.
                TrophyIndex.Build();
                Creatures.Clear();
                if (ch != null)
                    foreach (var t in TrackedStore.ForCharacter(ch))
                        if (TrophyIndex.Sources.TryGetValue(t, out var sources))
                            foreach (var s in sources) Creatures.Add(s.CreaturePrefab.GetStableHashCode());
                _creaturesFor = ch;
                _creaturesVersion = TrackedStore.Version;
            }
            // False when nothing is tracked or nothing drops the tracked trophies, so FindClosest
            // returns null.
            return Creatures.Count > 0;
        }
    }

    /// <summary>
    /// Recolours the spawned copies of the finder's ping red: particles, lights and renderer colours.
    /// </summary>
    internal static class RedTint
    {
        private static MaterialPropertyBlock _block;
        private static readonly int[] ColorProps =
        {
            Shader.PropertyToID("_Color"), Shader.PropertyToID("_TintColor"),
            Shader.PropertyToID("_EmissionColor")
        };

        public static void Apply(GameObject[] effects)
        {
            if (effects == null) return;
            try
            {
                foreach (var go in effects)
                {
                    if (go == null) continue;
                    foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        var main = ps.main;
                        main.startColor = Red(main.startColor);
                        var col = ps.colorOverLifetime;
                        if (col.enabled) col.color = Red(col.color);
                    }
                    foreach (var light in go.GetComponentsInChildren<Light>(true)) light.color = Red(light.color);
                    foreach (var r in go.GetComponentsInChildren<Renderer>(true)) TintRenderer(r);
                }
            }
            catch (Exception e) { TrophyAssisterPlugin.Log.LogWarning($"Couldn't colour the wishbone ping: {e.Message}"); }
        }

        /// <summary>Per-renderer, through a property block.</summary>
        private static void TintRenderer(Renderer r)
        {
            var mat = r.sharedMaterial;            // The shared material is only read.
            if (mat == null) return;

            // One block, reused for every renderer.
            _block = _block ?? new MaterialPropertyBlock();
            // Read first so other overrides already on the renderer are kept.
            r.GetPropertyBlock(_block);
            bool changed = false;
            foreach (var prop in ColorProps)
            {
                // Only colours the material actually has get overridden.
                if (mat.HasProperty(prop)) { _block.SetColor(prop, Red(mat.GetColor(prop))); changed = true; }
            }
            if (changed) r.SetPropertyBlock(_block);
        }

        /// <summary>The colour's brightness, kept as red.</summary>
        public static Color Red(Color c)
        {
            // Brightness is the largest channel and alpha is kept: (0.2, 0.8, 1, 0.5) becomes (1,
            // 0.12, 0.08, 0.5).
            float v = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            return new Color(v, v * 0.12f, v * 0.08f, c.a);
        }

        private static Gradient Red(Gradient g)
        {
            if (g == null) return null;
            // colorKeys is a copy, so the edits go into a new gradient and the source gradient is
            // left unchanged.
            var keys = g.colorKeys;
            for (int i = 0; i < keys.Length; i++) keys[i].color = Red(keys[i].color);
            var red = new Gradient { mode = g.mode };
            red.SetKeys(keys, g.alphaKeys);
            return red;
        }

        private static ParticleSystem.MinMaxGradient Red(ParticleSystem.MinMaxGradient g)
        {
            switch (g.mode)
            {
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(Red(g.colorMin), Red(g.colorMax));
                case ParticleSystemGradientMode.Gradient:
                    return new ParticleSystem.MinMaxGradient(Red(g.gradient));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(Red(g.gradientMin), Red(g.gradientMax));
                case ParticleSystemGradientMode.RandomColor:
                    // The gradient constructor would set Gradient mode, so RandomColor is put
                    // back.
                    return new ParticleSystem.MinMaxGradient(Red(g.gradient)) { mode = ParticleSystemGradientMode.RandomColor };
                default:
                    return new ParticleSystem.MinMaxGradient(Red(g.color));
            }
        }
    }
}
