/*
 * Builds a small game world from scratch and drives the plug-in through it, one typed line at a
 * time. LoadPlugin adds the plug-in's component before Build fills the game singletons with items,
 * creatures, two players, a tamed wolf and a wild greyling. Type maps each line to an action:
 * spawn and kill change the world, trophies and hud print what the Trophies tab and HUD hold,
 * wishbone toggles a status effect, and any other line goes to the console. Time moves only
 * through wait, which runs the plug-in's Update before the HUD's in each frame.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using TrophyAssister;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    // The host's part: loads the plug-in as the mod loader does, builds the game's world (Tester
    // and Other, a tamed Wolf, a wild Greyling, the creatures and their trophies) and does the
    // typed lines in it.
    public class World
    {
        /// <summary>
        /// Wait divides seconds by this to get a frame count, so wait 1 runs 10 frames and wait
        /// 0.04 rounds to none.
        /// </summary>
        public const float FrameSeconds = 0.1f;

        public GameObject PluginObject;
        /// <summary>
        /// Me is the local player, whose ID 101 matches the profile's and whose ZDO owner 1 matches
        /// this session; Other belongs to peer 2 and stands 8 units away.
        /// </summary>
        public Player Me, Other;
        /// <summary>
        /// Tame follows Me, so its kills count for Me; Wild is in the Monsters faction, so its
        /// kills count for nobody. Kill never picks either one as a target.
        /// </summary>
        public Character Tame, Wild;

        readonly Terminal _console = new Terminal();
        /// <summary>
        /// Entries printed by the last trophies command, in order; track n takes entry n - 1, and
        /// only the trophies command refills this list.
        /// </summary>
        readonly List<Transform> _listing = new List<Transform>();
        /// <summary>
        /// One instance, so the wishbone command can remove it from Me's effects by reference.
        /// </summary>
        SE_Finder _wishbone;

        public static World Start()
        {
            var world = new World();
            // The plug-in component exists before any game singleton or prefab does;
            // Game.instance.Start runs last, once everything is built.
            world.LoadPlugin();
            world.Build();
            Game.instance.Start();
            return world;
        }

        // As the loader does: a GameObject, and the plug-in added to it, so its Awake runs.
        public void LoadPlugin()
        {
            PluginObject = new GameObject("BepInEx_Manager");
            PluginObject.AddComponent<TrophyAssisterPlugin>();
        }

        public void Quit()
        {
            Game.instance.Logout();
            UnityEngine.Object.Destroy(PluginObject);
        }

        // Does one typed line; false when it was "quit".
        public bool Type(string line)
        {
            // Splits on spaces only, so a tab stays inside its word and reaches the console, which
            // reads a trailing tab as a request for tab options.
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (words.Length > 0 ? words[0] : "")
            {
                case "quit":
                    // Main returns on false without calling Quit; at the end of input Main calls
                    // Quit itself, so Quit runs once either way.
                    Quit();
                    return false;
                case "spawn":
                    // spawn <prefab> [x] [stars], with x defaulting to 10 and stars to 0: spawn
                    // Boar 4 2 puts a two-star Boar, level 3, at (4, 0, 0).
                    Spawn(words[1], words.Length > 2 ? Number(words[2]) : 10f, words.Length > 3 ? (int)Number(words[3]) : 0);
                    break;
                case "kill":
                    Kill(words);
                    break;
                case "trophies":
                    Trophies();
                    break;
                case "track":
                    // Invokes the button's onClick as a click would; an n outside the printed
                    // range throws, as does an entry without this child.
                    _listing[(int)Number(words[1]) - 1].Find("TrophyAssister_track").GetComponent<Button>().onClick.Invoke();
                    break;
                case "wishbone":
                    List<StatusEffect> effects = Me.GetSEMan().GetStatusEffects();
                    // Remove reports whether the effect was present, so equip is true only when it
                    // was absent, and it is then added at the end of the list.
                    bool equip = !effects.Remove(_wishbone);
                    if (equip)
                        effects.Add(_wishbone);
                    Console.WriteLine(equip ? "[wishbone] equipped" : "[wishbone] unequipped");
                    break;
                case "hud":
                    ShowHud();
                    break;
                case "wait":
                    Wait(Number(words[1]));
                    break;
                default:
                    // Blank lines and unknown words also land here; the console ignores a blank
                    // line and answers Unknown command for a word it has no command for.
                    _console.TryRunCommand(line);
                    break;
            }
            return true;
        }

        /// <summary>
        /// Uses the invariant culture, so 2.5 parses the same in any locale; text that is not a
        /// number throws.
        /// </summary>
        static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        // Frames of 0.1 s: time moves, the plug-in's Update runs, then the HUD's.
        public void Wait(float seconds)
        {
            for (int frame = 0; frame < Mathf.RoundToInt(seconds / FrameSeconds); frame++)
            {
                Time.Step(FrameSeconds);
                // Each frame runs in this order: time advances, the plug-in's Update sees the new
                // time, and then the HUD rebuilds its elements from Me's effects.
                PluginObject.SendMessage("Update");
                Hud.instance.Update();
                foreach (GameObject ping in EffectList.Created)
                    Console.WriteLine($"[ping] {ping.name} at {ping.transform.position}: {Colours(ping)}");
                // Clearing after printing means each ping appears once, in the frame that created
                // it.
                EffectList.Created.Clear();
            }
        }

        /// <summary>
        /// Reads the particles' start colour, the first key of their lifetime gradient, the light's
        /// colour and the renderer's _Color. The renderer colour comes from the property block when
        /// that is set, else from the shared material. All components must exist, as they do on the
        /// pings Effect builds.
        /// </summary>
        static string Colours(GameObject effect)
        {
            ParticleSystem particles = effect.GetComponent<ParticleSystem>();
            Renderer renderer = effect.GetComponent<Renderer>();
            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            int color = Shader.PropertyToID("_Color");
            return $"particles {particles.main.startColor.color}, over lifetime {particles.colorOverLifetime.color.gradient.colorKeys[0].color}, " +
                   $"light {effect.GetComponent<Light>().color}, renderer {(block.isEmpty ? renderer.sharedMaterial.GetColor(color) : block.GetColor(color))}";
        }

        public Character Spawn(string prefabName, float x, int stars)
        {
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefabName));
            go.transform.position = new Vector3(x, 0f, 0f);
            // The ZDO is owned by session 1, and it carries the prefab's hash; Build writes the
            // tame wolf's follow value into this ZDO.
            go.GetComponent<ZNetView>().m_zdo = new ZDO { m_owner = ZDOMan.GetSessionID(), m_prefab = prefabName.GetStableHashCode() };
            var character = go.GetComponent<Character>();
            // Level is stars + 1, and drops that scale with level multiply their chance by
            // 2^(level - 1): a two-star Boar is level 3, so its 0.15 trophy chance becomes 0.6.
            character.m_level = stars + 1;
            character.Spawn();
            Console.WriteLine($"[spawn] {prefabName} ({stars} star) at {go.transform.position}");
            return character;
        }

        // kill <creature> [stars] [by me|tame|other|wild]: the nearest living one, else a new one.
        void Kill(string[] words)
        {
            // kill Boar 1 by tame gives by = 3, stars = 1 and Tame as attacker; kill Boar by other
            // leaves stars at -1, meaning any level. A by with no word after it throws, and an
            // unknown name after it means Me.
            int by = Array.IndexOf(words, "by");
            int stars = words.Length > 2 && words[2] != "by" ? (int)Number(words[2]) : -1;
            string who = by > 0 ? words[by + 1] : "me";
            Character attacker = who == "tame" ? Tame : who == "other" ? Other : who == "wild" ? Wild : (Character)Me;
            // The target must carry the clone name that Instantiate gives, such as Boar(Clone),
            // and the requested level; the one nearest Me wins. When none qualifies, a new one
            // spawns at x = 10, with 0 stars if any level was allowed.
            Character target = Character.GetAllCharacters()
                .Where(c => c != Tame && c != Wild && !(c is Player) && c.name == words[1] + "(Clone)" && (stars < 0 || c.GetLevel() == stars + 1))
                .OrderBy(c => Vector3.Distance(c.transform.position, Me.transform.position))
                .FirstOrDefault() ?? Spawn(words[1], 10f, Math.Max(0, stars));
            Console.WriteLine($"[kill] {words[1]} by {Localization.instance.Localize(attacker.m_name)}");
            // 10000 damage exceeds the 100 health each character starts with, so one hit kills;
            // the attacker on the hit decides whether the kill counts for Me.
            target.ApplyDamage(new HitData { m_damage = 10000f, m_attacker = attacker });
        }

        // Opens the Trophies tab and prints each entry of its list.
        void Trophies()
        {
            // Rebuilds the tab from Me's trophies before it is read; the numbering restarts at 1.
            InventoryGui.instance.UpdateTrophyList();
            _listing.Clear();
            foreach (Transform entry in InventoryGui.instance.m_trophieListRoot)
            {
                _listing.Add(entry);
                Image icon = entry.Find("icon_bkg/icon").GetComponent<Image>();
                Transform track = entry.Find("TrophyAssister_track");
                string text(string child) => entry.Find(child).GetComponent<TMP_Text>().text.Replace("\n", " / ");
                Console.WriteLine($"{_listing.Count}. {((RectTransform)entry).anchoredPosition} " +
                    $"icon {(icon.enabled ? icon.sprite.name + " " + icon.color : "?")} | {text("name")} | {text("description")}" +
                    (track != null ? $" | track {track.GetComponent<Image>().color} \"{track.GetComponent<UITooltip>().m_text}\"" : ""));
            }
        }

        void ShowHud()
        {
            // Looks under TopLeft, the message text's parent; each line of the label gets the
            // prefix, so a multi-line label stays marked.
            Transform label = MessageHud.instance.m_messageText.transform.parent.Find("TrophyAssister_pity");
            if (label != null && label.gameObject.activeSelf)
                Console.WriteLine("[pity label] " + label.GetComponent<TMP_Text>().text.Replace("\n", "\n[pity label] "));
            foreach (Transform element in Hud.instance.transform)
                Console.WriteLine($"[status] {element.name} icon {element.Find("Icon").GetComponent<Image>().color}");
        }

        void Build()
        {
            // Session 1 owns each spawned creature's ZDO and Me's ZDO; Other's ZDO belongs to peer
            // 2.
            ZDOMan.s_sessionID = 1;
            ZRoutedRpc.instance = new ZRoutedRpc();
            // The singletons must exist first, because every step below reads their instance
            // fields.
            new GameObject("_GameMain", typeof(Game), typeof(ZNet), typeof(ZNetScene), typeof(ObjectDB), typeof(InventoryGui), typeof(MessageHud), typeof(Hud));
            Game.instance.m_playerProfile.m_playerID = 101;

            // A trophy's tab position is (slotX × 160, -slotY × 160), so Eikthyr at (1, 1) sits at
            // (160, -160); Neck and Wolf share slot (2, 0).
            Item("TrophyBoar", "Boar trophy", 0, 0);
            Item("TrophyDeer", "Deer trophy", 1, 0);
            Item("TrophyNeck", "Neck trophy", 2, 0);
            Item("TrophyGreydwarf", "Greydwarf trophy", 3, 0);
            Item("TrophySkeleton", "Skeleton trophy", 0, 1);
            Item("TrophyWolf", "Wolf trophy", 2, 0);
            Item("TrophyEikthyr", "Eikthyr trophy", 1, 1);
            Item("RawMeat", "Raw meat");
            Item("DeerHide", "Deer hide");
            Item("Resin", "Resin");
            // The items come first because Drop looks each one up in ObjectDB.
            Creature("Boar", "Boar", Drop("TrophyBoar", 0.15f), Drop("RawMeat", 1f, 1, 2));
            Creature("Deer", "Deer", Drop("TrophyDeer", 0.5f), Drop("DeerHide", 1f, 1, 2));
            Creature("Neck", "Neck", Drop("TrophyNeck", 0.15f));
            Creature("Greydwarf", "Greydwarf", Drop("TrophyGreydwarf", 0.05f));
            Creature("Skeleton", "Skeleton", Drop("TrophySkeleton", 0.1f));
            // Both skeleton prefabs use the text Skeleton, so they share the name $enemy_skeleton
            // and add up under one key in the kill stats.
            Creature("Skeleton_NoArcher", "Skeleton", Drop("TrophySkeleton", 0.1f));
            Creature("Wolf", "Wolf", Drop("TrophyWolf", 0.1f));
            Creature("Greyling", "Greyling", Drop("Resin", 1f));

            Me = MakePlayer("Tester", 101, 1, Vector3.zero);
            Other = MakePlayer("Other", 102, 2, new Vector3(0f, 0f, 8f));
            // Kills are counted for the local player, and trophies and HUD effects belong to it.
            Player.m_localPlayer = Me;
            Tame = Spawn("Wolf", -3f, 0);
            Tame.m_tamed = true;
            Tame.GetComponent<MonsterAI>().m_follow = Me.gameObject;
            Tame.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_follow, "Tester");
            Wild = Spawn("Greyling", 6f, 0);
            Wild.m_faction = Character.Faction.Monsters;

            // The Trophies tab: an inactive element with an icon in a frame, a name and a description.
            var element = new GameObject("TrophyElement", typeof(RectTransform));
            // The prefab stays inactive; the tab activates each copy it makes. The child names
            // match the paths that the tab and the trophies command look up.
            element.SetActive(false);
            Ui("name", element.transform, typeof(TMP_Text));
            Ui("description", element.transform, typeof(TMP_Text));
            Ui("icon", Ui("icon_bkg", element.transform), typeof(Image)).sizeDelta = new Vector2(64f, 64f);
            InventoryGui.instance.m_trophieElementPrefab = element;
            InventoryGui.instance.m_trophieListRoot = Ui("TrophyListRoot", null);

            // The top-left message text, kept faded by its canvas renderer.
            RectTransform message = Ui("TopLeftMessage", Ui("TopLeft", null), typeof(TMP_Text), typeof(CanvasRenderer));
            message.anchoredPosition = new Vector2(20f, -40f);
            message.sizeDelta = new Vector2(600f, 90f);
            message.GetComponent<CanvasRenderer>().SetAlpha(0f);
            Ui("Shadow", message);
            MessageHud.instance.m_messageText = message.GetComponent<TMP_Text>();

            // Because Rested comes first, the HUD already has one element before the wishbone is
            // equipped.
            Me.GetSEMan().GetStatusEffects().Add(new StatusEffect { m_name = "Rested" });
            _wishbone = new SE_Finder
            {
                m_name = "Wishbone",
                m_pingEffectNear = Effect("PingNear"),
                m_pingEffectMed = Effect("PingMedium"),
                m_pingEffectFar = Effect("PingFar")
            };
        }

        /// <summary>
        /// RectTransform is always added, so the cast below holds; a null parent makes the element
        /// a root.
        /// </summary>
        static RectTransform Ui(string name, Transform parent, params Type[] components)
        {
            var go = new GameObject(name, components.Concat(new[] { typeof(RectTransform) }).ToArray());
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        /// <summary>
        /// Players are made directly and not through Spawn, so they never join the list of living
        /// characters.
        /// </summary>
        static Player MakePlayer(string name, long id, long peer, Vector3 position)
        {
            var player = new GameObject("Player", typeof(Player), typeof(ZNetView)).GetComponent<Player>();
            player.m_name = player.m_playerName = name;
            player.m_playerID = id;
            player.m_faction = Character.Faction.Players;
            player.transform.position = position;
            // The peer becomes the ZDO owner, so Me's ZDOID is (1, 101) and Other's is (2, 102).
            player.GetComponent<ZNetView>().m_zdo = new ZDO { m_owner = peer, m_prefab = "Player".GetStableHashCode() };
            return player;
        }

        // A trophy when it has a slot; blank art, named after the item.
        static void Item(string prefab, string text, int slotX = -1, int slotY = 0)
        {
            var item = new GameObject(prefab, typeof(ItemDrop)).GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
            string token = "item_" + prefab.ToLowerInvariant();
            shared.m_name = "$" + token;
            shared.m_description = "$" + token + "_description";
            Localization.instance.m_words[token] = text;
            Localization.instance.m_words[token + "_description"] = "A " + text.ToLowerInvariant() + ".";
            Sprite icon = Sprite.Create(new Texture2D(64, 64), new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
            icon.name = prefab;
            shared.m_icons = new[] { icon };
            // The default slotX of -1 leaves the item a plain material, never listed as a trophy.
            if (slotX >= 0)
            {
                shared.m_itemType = ItemDrop.ItemData.ItemType.Trophy;
                shared.m_trophyPos = new Vector2Int(slotX, slotY);
            }
            ObjectDB.instance.m_items.Add(item.gameObject);
        }

        /// <summary>
        /// Both min and max are inclusive, and the item must already be in ObjectDB.
        /// </summary>
        static CharacterDrop.Drop Drop(string item, float chance, int min = 1, int max = 1) =>
            new CharacterDrop.Drop { m_prefab = ObjectDB.instance.GetItemPrefab(item), m_chance = chance, m_amountMin = min, m_amountMax = max };

        static void Creature(string prefab, string text, params CharacterDrop.Drop[] drops)
        {
            var go = new GameObject(prefab, typeof(Character), typeof(CharacterDrop), typeof(MonsterAI), typeof(ZNetView));
            // The token comes from the display text and not the prefab name.
            string token = "enemy_" + text.ToLowerInvariant();
            go.GetComponent<Character>().m_name = "$" + token;
            Localization.instance.m_words[token] = text;
            go.GetComponent<CharacterDrop>().m_drops.AddRange(drops);
            ZNetScene.instance.m_prefabs.Add(go);
        }

        // A ping: particles, a light and a renderer, all in the wishbone's blue.
        static EffectList Effect(string name)
        {
            var go = new GameObject(name, typeof(ParticleSystem), typeof(Light), typeof(Renderer));
            var blue = new Color(0.3f, 0.7f, 1f, 1f);
            var particles = go.GetComponent<ParticleSystem>();
            ParticleSystem.MainModule main = particles.main;
            main.startColor = new ParticleSystem.MinMaxGradient(blue);
            var gradient = new Gradient();
            // The particles fade from blue to a transparent white; Colours prints the first key,
            // which is blue.
            gradient.SetKeys(new[] { new GradientColorKey(blue, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            ParticleSystem.ColorOverLifetimeModule overLifetime = particles.colorOverLifetime;
            overLifetime.enabled = true;
            overLifetime.color = new ParticleSystem.MinMaxGradient(gradient);
            go.GetComponent<Light>().color = blue;
            var material = new Material();
            material.SetColor(Shader.PropertyToID("_Color"), blue);
            go.GetComponent<Renderer>().sharedMaterial = material;
            return new EffectList { m_prefabs = new[] { go } };
        }
    }
}
