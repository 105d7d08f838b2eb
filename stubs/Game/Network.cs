// Stand-in for the game's network objects: session, ZDOs, the prefab tables and the routed RPC.
// There is no network: an RPC to any peer is printed and delivered to the handler registered
// here, as if that peer's game were this one.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
    // FNV-1a: the same for the same string in every process.
    public static int GetStableHashCode(this string text)
    {
        uint hash = 2166136261;
        foreach (char c in text)
            hash = unchecked((hash ^ c) * 16777619);
        return unchecked((int)hash);
    }
}

public static class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b) => Mathf.Sqrt((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z));
}

public struct ZDOID
{
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }
}

public static class ZDOVars
{
    public static readonly int s_follow = "follow".GetStableHashCode();
}

public class ZDO
{
    readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    public long m_owner;
    public int m_prefab;

    public long GetOwner() => m_owner;
    public int GetPrefab() => m_prefab;
    public void Set(int hash, string value) => m_strings[hash] = value;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string s) ? s : defaultValue;
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
}

public static class ZDOMan
{
    public static long s_sessionID;

    public static long GetSessionID() => s_sessionID;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public int m_nearSimulationDistance = 2;

    public struct SimulationDistance
    {
        public int NearSimulationDistance;
    }

    void Awake() => instance = this;

    public int GetNrOfPlayers() => Player.GetAllPlayers().Count;
    public SimulationDistance GetSyncedSimulationDistance() => new SimulationDistance { NearSimulationDistance = m_nearSimulationDistance };
}

public class ZPackage
{
    readonly MemoryStream m_stream;
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0])
    {
    }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public byte[] GetArray() => m_stream.ToArray();
    public void Write(string data) => m_writer.Write(data);
    public void Write(int data) => m_writer.Write(data);

    public void Write(Vector3 data)
    {
        m_writer.Write(data.x);
        m_writer.Write(data.y);
        m_writer.Write(data.z);
    }

    public string ReadString() => m_reader.ReadString();
    public int ReadInt() => m_reader.ReadInt32();
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();

    public void Register<T>(string name, Action<long, T> f) where T : ZPackage => m_functions[name] = (sender, pkg) => f(sender, (T)pkg);

    // The package goes as bytes, and is read from a new package on delivery.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        Console.WriteLine($"[rpc] {methodName} to peer {targetPeerID}");
        if (m_functions.TryGetValue(methodName, out var f))
            f(ZDOMan.GetSessionID(), new ZPackage(((ZPackage)parameters[0]).GetArray()));
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p.name == name);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(p => p.name == name);
}
