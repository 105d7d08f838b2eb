// Stand-in for the game's creatures and players, their hits, deaths and drops, items and status
// effects. Plain, but doing the real work: a killing hit counts the kill and rolls the drops.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, Animals, Monsters, PlayerSpawned }

    /// <summary>
    /// Characters join this list only through Spawn; in the game, every Character registers itself
    /// when it awakes.
    /// </summary>
    static readonly List<Character> Living = new List<Character>();

    public string m_name = "";
    public int m_level = 1;
    public float m_health = 100f;
    public Faction m_faction = Faction.Animals;
    public bool m_tamed;
    HitData m_lastHit;
    bool m_dead;

    public static List<Character> GetAllCharacters() => Living;

    // The host calls it when the character enters the world.
    public void Spawn()
    {
        m_dead = false;
        Living.Add(this);
    }

    public int GetLevel() => m_level;
    public bool IsTamed() => m_tamed;
    public bool IsDead() => m_dead;
    public Faction GetFaction() => m_faction;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit)
    {
        if (m_dead)
            return;
        m_lastHit = hit;
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f)
            OnDeath();
    }

    void OnDeath()
    {
        m_dead = true;
        Living.Remove(this);
        Character attacker = m_lastHit.GetAttacker();
        GameObject follows = attacker?.GetComponent<MonsterAI>()?.GetFollowTarget();
        Player me = Player.m_localPlayer;
        if (me != null && (attacker == me || attacker != null && attacker.IsTamed() && follows == me.gameObject))
        {
            Dictionary<string, float> kills = Game.instance.GetPlayerProfile().m_playerStats.m_enemyStats;
            kills[m_name] = (kills.TryGetValue(m_name, out float n) ? n : 0f) + 1f;
        }
        var drop = GetComponent<CharacterDrop>();
        if (drop != null)
            CharacterDrop.DropItems(drop.GenerateDropList(), GetCenterPoint() + drop.m_spawnOffset, 0.5f, false);
    }
}

public class Player : Character
{
    public static Player m_localPlayer;
    static readonly List<Player> Players = new List<Player>();

    public string m_playerName = "";
    public long m_playerID;
    readonly List<string> m_trophies = new List<string>();
    readonly SEMan m_seman = new SEMan();

    public static List<Player> GetAllPlayers() => Players;

    void Awake() => Players.Add(this);

    public string GetPlayerName() => m_playerName;
    public long GetPlayerID() => m_playerID;
    public List<string> GetTrophies() => m_trophies;
    public SEMan GetSEMan() => m_seman;
    public ZDOID GetZDOID() => new ZDOID(GetComponent<ZNetView>().GetZDO().GetOwner(), (uint)m_playerID);

    public void AddTrophy(string name)
    {
        if (!m_trophies.Contains(name))
            m_trophies.Add(name);
    }
}

public class HitData
{
    public float m_damage;
    public Character m_attacker;

    public bool HaveAttacker() => m_attacker != null;
    public Character GetAttacker() => m_attacker;
    public float GetTotalDamage() => m_damage;
}

public class MonsterAI : MonoBehaviour
{
    public GameObject m_follow;

    public GameObject GetFollowTarget() => m_follow;
}

public class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new List<Drop>();
    public Vector3 m_spawnOffset;

    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
        public bool m_levelMultiplierNotAmount;
        public bool m_dontScale;
    }

    // The game's own roll: each drop with its chance, times 2^(level-1) when it scales with level.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        int level = GetComponent<Character>()?.GetLevel() ?? 1;
        var list = new List<KeyValuePair<GameObject, int>>();
        foreach (Drop drop in m_drops)
        {
            float chance = drop.m_chance * (drop.m_levelMultiplier ? Mathf.Pow(2f, level - 1) : 1f);
            if (UnityEngine.Random.value < chance)
                list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1)));
        }
        return list;
    }

    // Prints each item dropped; the local player picks them up.
    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea, bool noScatter)
    {
        // Nothing is placed in the world here, and trophies reach the local player at once; the
        // game's DropItems instantiates each item near centerPos to be picked up.
        foreach (var kv in drops)
        {
            Console.WriteLine($"[drop] {kv.Key.name} x{kv.Value} at {centerPos}");
            ItemDrop item = kv.Key.GetComponent<ItemDrop>();
            if (item != null && item.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                Player.m_localPlayer?.AddTrophy(kv.Key.name);
        }
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType { Material, Trophy }

        public SharedData m_shared = new SharedData();

        public Sprite GetIcon() => m_shared.m_icons.FirstOrDefault();

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType;
            public Sprite[] m_icons = new Sprite[0];
            public Vector2Int m_trophyPos;
        }
    }
}

public class StatusEffect
{
    public string m_name = "";
}

// The wishbone: pings at a frequency between close and distant, from the effect for the distance.
public class SE_Finder : StatusEffect
{
    public float m_closeFrequency = 1f;
    public float m_distantFrequency = 5f;
    public EffectList m_pingEffectNear = new EffectList();
    public EffectList m_pingEffectMed = new EffectList();
    public EffectList m_pingEffectFar = new EffectList();
}

public class SEMan
{
    readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
}

public class EffectList
{
    // Every effect created, for the host to show.
    public static readonly List<GameObject> Created = new List<GameObject>();

    public GameObject[] m_prefabs = new GameObject[0];

    /// <summary>
    /// Only the position is applied here, and baseRot, scale, variant and owner are ignored; the
    /// game's EffectList also applies the rotation and scale.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent, float scale, int variant, ZDOID owner)
    {
        GameObject[] made = m_prefabs.Select(p => UnityEngine.Object.Instantiate(p, baseParent)).ToArray();
        foreach (GameObject go in made)
            go.transform.position = basePos;
        Created.AddRange(made);
        return made;
    }
}
