// Stand-in for the game's networking and world state (global namespace, as in the game's
// assembly): stable hashes, prefab names, ZNet, ZNetView with its RPCs, ZDO, ZPackage, the
// zone's global keys, wards, input, camera and HUD messages. One process is the local client;
// other peers, keys held, the wheel and what is dedicated are state the host sets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same on every machine and run (FNV-1a over the chars).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash ^= c;
                hash *= 16777619;
            }
            return (int)hash;
        }
    }
}

public static class Utils
{
    /// <summary>The name of the prefab an instance was made from.</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>Whether this process is a dedicated server; the host sets it.</summary>
    public static bool m_isDedicated;
    /// <summary>Remote peers that are connected and answer RPCs; the host sets them.</summary>
    public static readonly HashSet<long> m_onlinePeers = new HashSet<long>();
    private static long s_uid = 1;

    public static long GetUID() => s_uid;

    public bool IsDedicated() => m_isDedicated;

    private void Awake() => instance = this;

    /// <summary>Runs an RPC handler on a remote peer: while it runs, that peer is the local one.</summary>
    internal static void RunAs(long peer, Action action)
    {
        long own = s_uid;
        s_uid = peer;
        try { action(); }
        finally { s_uid = own; }
    }
}

public class ZDO
{
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    private long m_owner;

    public ZDO(long owner) { m_owner = owner; }

    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;
    public bool IsOwner() => m_owner == ZNet.GetUID();

    public void Set(int hash, int value) => m_values[hash] = value;
    public void Set(int hash, int value, bool okForNotOwner) => m_values[hash] = value;
    public void Set(int hash, bool value) => m_values[hash] = value;
    public void Set(int hash, float value) => m_values[hash] = value;
    public void Set(int hash, long value) => m_values[hash] = value;
    public void Set(int hash, string value) => m_values[hash] = value;
    public void Set(int hash, byte[] value) => m_values[hash] = value;
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);

    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object v) && v is T t ? t : defaultValue;

    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(hash, defaultValue);
}

public static class ZDOVars
{
    public static readonly int s_piece = "piece".GetStableHashCode();
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    /// <summary>Set while the game makes objects that must stay out of the network, such as ghosts.</summary>
    public static bool m_forceDisableInit;

    private ZDO m_zdo;
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    private void Awake()
    {
        if (!m_forceDisableInit) m_zdo = new ZDO(ZNet.GetUID());
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();

    public void Register(string name, Action<long> f) => m_functions[name] = (s, a) => f(s);

    public void Register<T1, T2, T3>(string name, Action<long, T1, T2, T3> f) =>
        m_functions[name] = (s, a) => f(s, (T1)a[0], (T2)a[1], (T3)a[2]);

    /// <summary>Sends the RPC to the object's owner.</summary>
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo.GetOwner(), method, parameters);

    /// <summary>Everybody and the local peer run it here; a remote peer only when it is online.</summary>
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        if (m_zdo == null || !m_functions.TryGetValue(method, out Action<long, object[]> f)) return;
        long sender = ZNet.GetUID();
        if (target == Everybody || target == sender) f(sender, parameters);
        else if (ZNet.m_onlinePeers.Contains(target)) ZNet.RunAs(target, () => f(sender, parameters));
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(byte value) => m_writer.Write(value);
    public void Write(int value) => m_writer.Write(value);
    public void Write(long value) => m_writer.Write(value);
    public void Write(float value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value ?? "");
    public byte ReadByte() => m_reader.ReadByte();
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public string ReadString() => m_reader.ReadString();
    public byte[] GetArray() => m_stream.ToArray();
}

public static class Version
{
    /// <summary>The layout version of saved item data.</summary>
    public enum Item : byte { Current = 110 }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake() => instance = this;

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
    public void SetGlobalKey(string name) => m_globalKeys.Add(name);
}

public class Game : MonoBehaviour
{
    public static int m_worldLevel;
}

/// <summary>A ward: inside its radius only permitted players may build or take.</summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();
    public float m_radius = 10f;
    public bool m_permitted;

    private void Awake() => s_allAreas.Add(this);
    private void OnDestroy() => s_allAreas.Remove(this);

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) =>
        !s_allAreas.Any(a => a && !a.m_permitted && Vector3.Distance(a.transform.position, point) <= a.m_radius + radius);
}

/// <summary>The game's input: keys, buttons and the wheel are state the host sets.</summary>
public static class ZInput
{
    private static readonly Dictionary<KeyCode, int> s_keys = new Dictionary<KeyCode, int>();
    private static readonly Dictionary<string, int> s_buttons = new Dictionary<string, int>();
    private static float s_wheel;
    private static bool s_gamepad;

    /// <summary>Holds or releases a key; a key pressed now is "down" on the next frame.</summary>
    public static void SetKey(KeyCode key, bool held) => Set(s_keys, key, held);
    public static void SetButton(string name, bool held) => Set(s_buttons, name, held);
    public static void SetMouseScrollWheel(float delta) => s_wheel = delta;
    public static void SetGamepadActive(bool active) => s_gamepad = active;

    private static void Set<T>(Dictionary<T, int> state, T key, bool held)
    {
        if (!held) state.Remove(key);
        else if (!state.ContainsKey(key)) state[key] = Time.frameCount + 1;
    }

    public static bool GetKey(KeyCode key, bool logWarning = true) => s_keys.ContainsKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => s_keys.TryGetValue(key, out int f) && f == Time.frameCount;
    public static bool GetButton(string name) => s_buttons.ContainsKey(name);
    public static bool GetButtonDown(string name) => s_buttons.TryGetValue(name, out int f) && f == Time.frameCount;
    public static float GetMouseScrollWheel() => s_wheel;
    public static bool IsGamepadActive() => s_gamepad;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake() => instance = this;
}

public static class Hud
{
    /// <summary>Whether the build menu's piece selection is open; the host sets it.</summary>
    public static bool m_pieceSelectionVisible;

    public static bool IsPieceSelectionVisible() => m_pieceSelectionVisible;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    /// <summary>Messages shown, newest last.</summary>
    public readonly List<string> m_shown = new List<string>();

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text) => m_shown.Add(text);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    /// <summary>Indexes the prefab list by stable name hash.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
            if (prefab != null && !m_namedPrefabs.ContainsKey(prefab.name.GetStableHashCode()))
                m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
}
