// Stand-in for the game's session, profile, text table, HUD, message HUD, inventory's Trophies tab
// and console. Nothing is drawn: the HUD and the Trophies tab keep their elements, and messages
// and the console's answers are printed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PlayerProfile
{
    public long m_playerID;
    public PlayerStats m_playerStats = new PlayerStats();

    public class PlayerStats
    {
        // Kills by creature name.
        public Dictionary<string, float> m_enemyStats = new Dictionary<string, float>();
    }

    public long GetPlayerID() => m_playerID;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public PlayerProfile m_playerProfile = new PlayerProfile();

    void Awake() => instance = this;

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public int ScaleDrops(GameObject item, int amountMin, int amountMax) => UnityEngine.Random.Range(amountMin, amountMax + 1);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() => Console.WriteLine($"[game] session {ZDOMan.GetSessionID()} started");

    /// <summary>
    /// This stub only prints; the game's Logout also ends the session and returns to the main menu.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Logout() => Console.WriteLine("[game] logged out");
}

public class Localization
{
    public static Localization instance = new Localization();
    public readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    // Each $token known to the table is replaced by its text.
    public string Localize(string text) =>
        Regex.Replace(text, @"\$\w+", m => m_words.TryGetValue(m.Value.Substring(1), out string word) ? word : m.Value);
}

public class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    public string m_topic = "";
    public string m_text = "";
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public TMP_Text m_messageText;

    void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0) => Console.WriteLine($"[{type}] {text}");
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public bool m_userHidden;
    List<RectTransform> m_statusEffects = new List<RectTransform>();

    void Awake() => instance = this;

    public static bool IsUserHidden() => instance != null && instance.m_userHidden;

    public void Update()
    {
        if (Player.m_localPlayer != null)
            UpdateStatusEffects(Player.m_localPlayer.GetSEMan().GetStatusEffects());
    }

    // One element per effect, each with an "Icon" Image reset to white.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateStatusEffects(List<StatusEffect> statusEffects)
    {
        while (m_statusEffects.Count > statusEffects.Count)
        {
            UnityEngine.Object.Destroy(m_statusEffects[m_statusEffects.Count - 1].gameObject);
            m_statusEffects.RemoveAt(m_statusEffects.Count - 1);
        }
        while (m_statusEffects.Count < statusEffects.Count)
        {
            var element = new GameObject("StatusEffect", typeof(RectTransform));
            new GameObject("Icon", typeof(RectTransform), typeof(Image)).transform.SetParent(element.transform, false);
            element.transform.SetParent(transform, false);
            m_statusEffects.Add((RectTransform)element.transform);
        }
        for (int i = 0; i < statusEffects.Count; i++)
        {
            m_statusEffects[i].name = statusEffects[i].m_name;
            m_statusEffects[i].Find("Icon").GetComponent<Image>().color = Color.white;
        }
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public GameObject m_trophieElementPrefab;
    public RectTransform m_trophieListRoot;
    public float m_trophieListSpace = 160f;
    public Button m_repairButton;
    List<GameObject> m_trophyList = new List<GameObject>();

    void Awake() => instance = this;

    // One copy of the element per collected trophy, at its slot, with its icon and texts.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTrophyList()
    {
        foreach (GameObject old in m_trophyList)
            UnityEngine.Object.Destroy(old);
        m_trophyList.Clear();
        float lowest = 0f;
        foreach (string trophy in Player.m_localPlayer.GetTrophies())
        {
            ItemDrop.ItemData.SharedData shared = ObjectDB.instance.GetItemPrefab(trophy).GetComponent<ItemDrop>().m_itemData.m_shared;
            GameObject element = UnityEngine.Object.Instantiate(m_trophieElementPrefab, m_trophieListRoot);
            element.SetActive(true);
            var rt = (RectTransform)element.transform;
            rt.anchoredPosition = new Vector2(shared.m_trophyPos.x * m_trophieListSpace, -shared.m_trophyPos.y * m_trophieListSpace);
            lowest = Mathf.Min(lowest, rt.anchoredPosition.y - m_trophieListSpace);
            rt.Find("icon_bkg/icon").GetComponent<Image>().sprite = shared.m_icons[0];
            rt.Find("name").GetComponent<TMP_Text>().text = Localization.instance.Localize(shared.m_name);
            rt.Find("description").GetComponent<TMP_Text>().text = Localization.instance.Localize(shared.m_description);
            m_trophyList.Add(element);
        }
        m_trophieListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, -lowest);
    }
}

// The console: a ConsoleCommand registers itself when constructed, and a typed line runs it.
public class Terminal
{
    static readonly Dictionary<string, ConsoleCommand> Commands = new Dictionary<string, ConsoleCommand>();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        readonly Action<ConsoleEventArgs> m_action;
        readonly Func<List<string>> m_tabOptionsFetcher;

        public ConsoleCommand(string command, string description, Action<ConsoleEventArgs> action,
            bool option1 = false, bool option2 = false, bool option3 = false, bool option4 = false,
            bool option5 = false, bool option6 = false, Func<List<string>> tabOptions = null, bool refreshTabOptions = false)
        {
            // This stub keeps the description and the flags nowhere; the game's console stores
            // them, and its help command lists the descriptions.
            m_action = action;
            m_tabOptionsFetcher = tabOptions;
            Commands[command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
        public List<string> GetTabOptions() => m_tabOptionsFetcher?.Invoke() ?? new List<string>();
    }

    public void AddString(string text) => Console.WriteLine(text);

    // A line that ends in a Tab prints that command's tab options.
    public void TryRunCommand(string text)
    {
        string[] args = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0)
            return;
        string name = args[0].TrimEnd('\t').ToLowerInvariant();
        if (!Commands.TryGetValue(name, out ConsoleCommand command))
            AddString("Unknown command: " + name);
        else if (text.EndsWith("\t"))
            AddString(string.Join("  ", command.GetTabOptions()));
        else
            command.RunAction(new ConsoleEventArgs { Args = args, Context = this });
    }
}
