// Stand-in for the game's networking layer (ZNet, ZNetScene, ZNetView, ZDO, ZDOMan and their helpers):
// one local peer that is also the server. Every networked object gets a ZDO, a key-value record kept by
// ZDOMan; ZNetScene serves the prefabs by name and hash and knows which ZDOs have a live object.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>The game's string hash: FNV-1a over the UTF-16 code units, the same on every run.</summary>
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        if (str == null)
        {
            return 0;
        }
        uint hash = 2166136261u;
        for (int i = 0; i < str.Length; i++)
        {
            hash ^= str[i];
            hash *= 16777619u;
        }
        return unchecked((int)hash);
    }
}

/// <summary>A zone (or sector) coordinate: 64 m squares of the world.</summary>
public struct Vector2s : IEquatable<Vector2s>
{
    public short x;
    public short y;

    public Vector2s(int x, int y)
    {
        this.x = (short)x;
        this.y = (short)y;
    }

    public bool Equals(Vector2s other)
    {
        return x == other.x && y == other.y;
    }
}

/// <summary>How far around the player the world is simulated, in zones.</summary>
public class SimulationDistance
{
    public SimulationDistance(int nearSimulationDistance, int farSimulationDistance, bool isClassic)
    {
        NearSimulationDistance = nearSimulationDistance;
        FarSimulationDistance = farSimulationDistance;
        IsClassic = isClassic;
    }

    public int NearSimulationDistance { get; }
    public int FarSimulationDistance { get; }
    public bool IsClassic { get; }
}

/// <summary>The id of a ZDO: the peer that made it and a running number.</summary>
public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool Equals(ZDOID other)
    {
        return UserID == other.UserID && ID == other.ID;
    }

    public override bool Equals(object obj)
    {
        return obj is ZDOID other && Equals(other);
    }

    public override int GetHashCode()
    {
        return UserID.GetHashCode() ^ (int)ID;
    }

    public static bool operator ==(ZDOID a, ZDOID b)
    {
        return a.Equals(b);
    }

    public static bool operator !=(ZDOID a, ZDOID b)
    {
        return !a.Equals(b);
    }

    public override string ToString()
    {
        return UserID.ToString(CultureInfo.InvariantCulture) + ":" + ID.ToString(CultureInfo.InvariantCulture);
    }
}

/// <summary>Hashes of the ZDO keys the game and the stand-ins read and write.</summary>
public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
}

/// <summary>
/// The record of one networked object: a key-value store (keys are names or their stable hashes)
/// plus its id, owner and flags. Its position is that of its live object, or the last one it had.
/// </summary>
public class ZDO
{
    public enum ObjectType
    {
        Default,
        Terrain
    }

    public ZDOID m_uid;

    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    private long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    private bool m_valid = true;
    internal ZNetView m_view;

    public ZDO(ZDOID uid, Vector3 position)
    {
        m_uid = uid;
        m_position = position;
    }

    public bool Persistent { get; set; }
    public bool Distant { get; set; }
    public ObjectType Type { get; set; }

    public bool IsValid()
    {
        return m_valid;
    }

    internal void Invalidate()
    {
        m_valid = false;
    }

    public int GetPrefab()
    {
        return m_prefab;
    }

    public void SetPrefab(int prefab)
    {
        m_prefab = prefab;
    }

    public Vector3 GetPosition()
    {
        if (m_view != null)
        {
            m_position = m_view.transform.position;
        }
        return m_position;
    }

    public void SetPosition(Vector3 position)
    {
        m_position = position;
    }

    public long GetOwner()
    {
        return m_owner;
    }

    public void SetOwner(long owner)
    {
        m_owner = owner;
    }

    public bool HasOwner()
    {
        return m_owner != 0L;
    }

    public bool IsOwner()
    {
        return m_owner == ZDOMan.GetSessionID();
    }

    // --- writes: by name or by the name's stable hash ---

    public void Set(string name, bool value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, long value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, float value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, string value) { Set(name.GetStableHashCode(), value); }

    public void Set(int hash, bool value) { m_values[hash] = value; }
    public void Set(int hash, long value) { m_values[hash] = value; }
    public void Set(int hash, float value) { m_values[hash] = value; }
    public void Set(int hash, string value) { m_values[hash] = value; }

    // --- reads: the stored value, converted between the number kinds, or the default ---

    public bool GetBool(string name, bool defaultValue = false) { return GetBool(name.GetStableHashCode(), defaultValue); }
    public int GetInt(string name, int defaultValue = 0) { return GetInt(name.GetStableHashCode(), defaultValue); }
    public long GetLong(string name, long defaultValue = 0L) { return GetLong(name.GetStableHashCode(), defaultValue); }
    public float GetFloat(string name, float defaultValue = 0f) { return GetFloat(name.GetStableHashCode(), defaultValue); }
    public string GetString(string name, string defaultValue = "") { return GetString(name.GetStableHashCode(), defaultValue); }

    public bool GetBool(int hash, bool defaultValue = false)
    {
        if (!m_values.TryGetValue(hash, out object value))
        {
            return defaultValue;
        }
        switch (value)
        {
            case bool b: return b;
            case int i: return i != 0;
            case long l: return l != 0L;
            case float f: return f != 0f;
            default: return defaultValue;
        }
    }

    public int GetInt(int hash, int defaultValue = 0)
    {
        if (!m_values.TryGetValue(hash, out object value))
        {
            return defaultValue;
        }
        switch (value)
        {
            case int i: return i;
            case bool b: return b ? 1 : 0;
            case long l: return (int)l;
            default: return defaultValue;
        }
    }

    public long GetLong(int hash, long defaultValue = 0L)
    {
        if (!m_values.TryGetValue(hash, out object value))
        {
            return defaultValue;
        }
        switch (value)
        {
            case long l: return l;
            case int i: return i;
            case bool b: return b ? 1L : 0L;
            default: return defaultValue;
        }
    }

    public float GetFloat(int hash, float defaultValue = 0f)
    {
        if (!m_values.TryGetValue(hash, out object value))
        {
            return defaultValue;
        }
        switch (value)
        {
            case float f: return f;
            case int i: return i;
            case long l: return l;
            default: return defaultValue;
        }
    }

    public string GetString(int hash, string defaultValue = "")
    {
        return m_values.TryGetValue(hash, out object value) && value is string s ? s : defaultValue;
    }
}

/// <summary>Keeps every ZDO of the world by id; this peer owns what it creates.</summary>
public class ZDOMan
{
    // This host is the only peer, so its session id is one fixed number.
    private const long LocalSessionID = 0x5EED0001L;

    public static ZDOMan instance;

    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1u;

    public ZDOMan()
    {
        instance = this;
    }

    public static long GetSessionID()
    {
        return LocalSessionID;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID uid = new ZDOID(LocalSessionID, m_nextUid++);
        ZDO zdo = new ZDO(uid, position);
        zdo.SetOwner(LocalSessionID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id == ZDOID.None)
        {
            return null;
        }
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null)
        {
            return;
        }
        m_objectsByID.Remove(zdo.m_uid);
        zdo.Invalidate();
    }

    /// <summary>
    /// Adds the ZDOs within the near distance (in zones) of the sector to sectorObjects, and, when
    /// distantSectorObjects is given, the distant ZDOs beyond it out to the far distance.
    /// </summary>
    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int near = distance != null ? Math.Max(0, distance.NearSimulationDistance) : 0;
        int far = distance != null ? Math.Max(near, distance.FarSimulationDistance) : near;
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            Vector2s zone = ZoneSystem.GetZone(zdo.GetPosition());
            int reach = Math.Max(Math.Abs(zone.x - sector.x), Math.Abs(zone.y - sector.y));
            if (reach <= near)
            {
                sectorObjects?.Add(zdo);
            }
            else if (distantSectorObjects != null && zdo.Distant && reach <= far)
            {
                distantSectorObjects.Add(zdo);
            }
        }
    }
}

/// <summary>The network session: this peer is the server and not a dedicated one; its clock runs with the game time.</summary>
public class ZNet : MonoBehaviour
{
    // The world clock starts at a fixed date and advances with Time.time.
    private static readonly DateTime StartTime = new DateTime(2024, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    public static ZNet instance;

    private readonly SimulationDistance m_simulationDistance = new SimulationDistance(2, 4, true);

    private void Awake()
    {
        instance = this;
        if (ZDOMan.instance == null)
        {
            new ZDOMan();
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
            ZDOMan.instance = null;
        }
    }

    public DateTime GetTime()
    {
        return StartTime.AddSeconds(Time.time);
    }

    public bool IsServer()
    {
        return true;
    }

    public bool IsDedicated()
    {
        return false;
    }

    public SimulationDistance GetSyncedSimulationDistance()
    {
        return m_simulationDistance;
    }
}

/// <summary>
/// The prefab registry (by name and by the name's stable hash) and the table of live networked
/// objects. Prefabs are kept under an inactive holder, so they never run; a copy made with
/// Object.Instantiate and no parent is active.
/// </summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly List<string> m_prefabNames = new List<string>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private GameObject m_prefabHolder;

    private void Awake()
    {
        instance = this;
        m_prefabHolder = new GameObject("_NetScenePrefabs");
        m_prefabHolder.SetActive(false);
        m_prefabHolder.transform.SetParent(transform, false);
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>
    /// Host side: serves a prefab under its name. The object is moved under the inactive holder and
    /// made activeSelf, so its behaviours never run while copies come out active. Build it inactive
    /// (SetActive(false) before adding components) so no Awake runs on the prefab itself.
    /// </summary>
    public void AddPrefab(GameObject prefab)
    {
        prefab.transform.SetParent(m_prefabHolder.transform, true);
        prefab.SetActive(true);
        int hash = prefab.name.GetStableHashCode();
        if (!m_namedPrefabs.ContainsKey(hash))
        {
            m_prefabNames.Add(prefab.name);
        }
        m_namedPrefabs[hash] = prefab;
    }

    /// <summary>Takes an object out of the world: through its ZNetView (the object and its ZDO), else the object alone.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null)
        {
            view.Destroy();
        }
        else
        {
            Object.Destroy(go);
        }
    }

    public GameObject GetPrefab(string name)
    {
        return string.IsNullOrEmpty(name) ? null : GetPrefab(name.GetStableHashCode());
    }

    public GameObject GetPrefab(int hash)
    {
        return m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    }

    public List<string> GetPrefabNames()
    {
        return new List<string>(m_prefabNames);
    }

    public bool HaveInstance(ZDO zdo)
    {
        return zdo != null && m_instances.ContainsKey(zdo);
    }

    public int NrOfInstances()
    {
        return m_instances.Count;
    }

    public bool IsAreaReady(Vector3 point)
    {
        // The whole flat world is loaded from the start.
        return true;
    }

    /// <summary>
    /// The world re-creates the object of a ZDO it holds (one read from the world save, or one that comes
    /// into range): a copy of the ZDO's prefab at its position that takes that ZDO.
    /// </summary>
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = zdo != null && !HaveInstance(zdo) ? GetPrefab(zdo.GetPrefab()) : null;
        if (prefab == null)
        {
            return null;
        }
        ZNetView.s_initZDO = zdo;
        try
        {
            return Object.Instantiate(prefab, zdo.GetPosition(), Quaternion.identity);
        }
        finally
        {
            ZNetView.s_initZDO = null;
        }
    }

    /// <summary>Host side: stops serving a prefab, as a game version without it.</summary>
    public void RemovePrefab(string name)
    {
        if (m_namedPrefabs.Remove(name.GetStableHashCode()))
        {
            m_prefabNames.Remove(name);
        }
    }

    internal void AddInstance(ZDO zdo, ZNetView view)
    {
        m_instances[zdo] = view;
    }

    internal void RemoveInstance(ZDO zdo)
    {
        m_instances.Remove(zdo);
    }
}

/// <summary>
/// The networked part of an object: on Awake it makes the object's ZDO (unless m_forceDisableInit
/// is set, then it stays without one and IsValid is false). This peer owns every ZDO it makes.
/// </summary>
public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;

    internal static ZDO s_initZDO;

    private ZDO m_zdo;

    private void Awake()
    {
        // A copy made by Instantiate starts with the original's field values: it must not share the ZDO.
        m_zdo = null;
        ZDO held = s_initZDO;
        s_initZDO = null;
        if (m_forceDisableInit || ZDOMan.instance == null)
        {
            return;
        }
        // An object the world re-creates (ZNetScene.CreateObject) takes the ZDO the world holds.
        m_zdo = held ?? ZDOMan.instance.CreateNewZDO(transform.position, PrefabName(gameObject.name).GetStableHashCode());
        if (held == null)
        {
            m_zdo.Persistent = m_persistent;
            m_zdo.Distant = m_distant;
            m_zdo.Type = m_type;
        }
        m_zdo.m_view = this;
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.AddInstance(m_zdo, this);
        }
    }

    private void OnDestroy()
    {
        if (m_zdo == null)
        {
            return;
        }
        m_zdo.SetPosition(transform.position);
        m_zdo.m_view = null;
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.RemoveInstance(m_zdo);
        }
        // Removed from the world without Destroy(): a persistent record stays (the world keeps it),
        // a non-persistent one that this peer owns goes with its object.
        if (!m_zdo.Persistent && m_zdo.IsOwner() && ZDOMan.instance != null)
        {
            ZDOMan.instance.DestroyZDO(m_zdo);
        }
        m_zdo = null;
    }

    private static string PrefabName(string objectName)
    {
        int clone = objectName.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? objectName.Substring(0, clone) : objectName).Trim();
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public bool IsValid()
    {
        return m_zdo != null && m_zdo.IsValid();
    }

    public bool IsOwner()
    {
        return IsValid() && m_zdo.IsOwner();
    }

    public bool HasOwner()
    {
        return IsValid() && m_zdo.HasOwner();
    }

    public void ClaimOwnership()
    {
        if (IsValid())
        {
            m_zdo.SetOwner(ZDOMan.GetSessionID());
        }
    }

    /// <summary>Removes the object and its ZDO from the world.</summary>
    public void Destroy()
    {
        if (m_zdo != null && ZDOMan.instance != null)
        {
            ZDOMan.instance.DestroyZDO(m_zdo);
        }
        Object.Destroy(gameObject);
    }
}
