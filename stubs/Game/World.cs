// Stand-in for the game's world objects: the ZDO store (ZDOMan, ZDO), prefabs (ZNetScene), zone
// generation with the game's method names (ZoneSystem), the player and the marker components the
// plugin looks for, and the stable string hash.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>FNV-1a over the UTF-16 code units: fixed and the same in every process.</summary>
    public static int GetStableHashCode(this string s)
    {
        // The game hashes strings with a different function, so these values need not equal the
        // game's own hashes for the same names.
        uint h = 2166136261;
        foreach (char c in s) { h ^= c; h *= 16777619; }
        return (int)h;
    }
}

public struct Vector2s : IEquatable<Vector2s>
{
    public int x, y;
    public Vector2s(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2s o) { return x == o.x && y == o.y; }
    public override bool Equals(object o) { return o is Vector2s v && Equals(v); }
    public override int GetHashCode() { return x * 65521 + y; }
    public static bool operator ==(Vector2s a, Vector2s b) { return a.Equals(b); }
    public static bool operator !=(Vector2s a, Vector2s b) { return !a.Equals(b); }
}

/// <summary>Which sectors a search covers: area 0 is the zone itself, 1 the 3 x 3 zones around it.</summary>
public struct SimulationDistance
{
    public int m_area, m_distantArea;
    public bool m_distantOnly;
    public SimulationDistance(int area, int distantArea, bool distantOnly) { m_area = area; m_distantArea = distantArea; m_distantOnly = distantOnly; }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public bool Equals(ZDOID o) { return UserID == o.UserID && ID == o.ID; }
    public override bool Equals(object o) { return o is ZDOID v && Equals(v); }
    public override int GetHashCode() { return UserID.GetHashCode() ^ (int)ID; }
}

public static class ZDOVars
{
    public static readonly int s_TCData = "TCData".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "TameLastFeeding".GetStableHashCode();
    public static readonly int s_tameTimeLeft = "TameTimeLeft".GetStableHashCode();
    public static readonly int s_location = "location".GetStableHashCode();
    public static readonly int s_seed = "seed".GetStableHashCode();
}

public class ZDO
{
    public ZDOID m_uid;
    public bool Persistent = true;
    internal int m_prefab;
    internal Vector3 m_position;
    Quaternion m_rotation = Quaternion.identity;
    long m_owner;
    readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public int GetPrefab() { return m_prefab; }
    public Vector3 GetPosition() { return m_position; }
    public Quaternion GetRotation() { return m_rotation; }
    public void SetRotation(Quaternion rot) { m_rotation = rot; }
    public void SetOwner(long uid) { m_owner = uid; }
    public long GetOwner() { return m_owner; }

    T Get<T>(int hash, T fallback) { object v; return m_values.TryGetValue(hash, out v) && v is T t ? t : fallback; }
    public int GetInt(int hash, int fallback) { return Get(hash, fallback); }
    public long GetLong(int hash, long fallback) { return Get(hash, fallback); }
    public float GetFloat(int hash, float fallback) { return Get(hash, fallback); }
    public bool GetBool(int hash, bool fallback) { return Get(hash, fallback); }
    public byte[] GetByteArray(int hash, byte[] fallback) { return Get(hash, fallback); }

    public void Set(int hash, int v) { m_values[hash] = v; }
    public void Set(int hash, long v) { m_values[hash] = v; }
    public void Set(int hash, float v) { m_values[hash] = v; }
    public void Set(int hash, bool v) { m_values[hash] = v; }
    public void Set(int hash, byte[] v) { m_values[hash] = v; }
}

/// <summary>
/// ZDOs live only in the process that made them. Unlike the game, nothing in this stub sends them
/// to peers, so a client holds none of the objects the server spawns for its zones.
/// </summary>
public class ZDOMan
{
    public static ZDOMan instance;
    static readonly long s_sessionID = new System.Random().NextInt64(1L, long.MaxValue);

    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    readonly Dictionary<Vector2s, List<ZDO>> m_objectsBySector = new Dictionary<Vector2s, List<ZDO>>();
    uint m_nextUid = 1;

    public ZDOMan() { instance = this; }

    public static long GetSessionID() { return s_sessionID; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO { m_uid = new ZDOID(s_sessionID, m_nextUid++), m_prefab = prefabHash, m_position = position };
        m_objectsByID[zdo.m_uid] = zdo;
        Vector2s sector = ZoneSystem.GetZone(position);
        List<ZDO> list;
        if (!m_objectsBySector.TryGetValue(sector, out list)) m_objectsBySector[sector] = list = new List<ZDO>();
        list.Add(zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) { ZDO z; return m_objectsByID.TryGetValue(id, out z) ? z : null; }

    public void DestroyZDO(ZDO zdo)
    {
        if (!m_objectsByID.Remove(zdo.m_uid)) return;
        m_objectsBySector[ZoneSystem.GetZone(zdo.m_position)].Remove(zdo);
    }

    public void FindSectorObjects(Vector2s sector, SimulationDistance area, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        // Only the square of sectors within m_area is searched. m_distantArea, m_distantOnly and
        // distantSectorObjects are ignored, so no distant objects are ever returned, unlike the
        // game.
        for (int dx = -area.m_area; dx <= area.m_area; dx++)
            for (int dy = -area.m_area; dy <= area.m_area; dy++)
            {
                List<ZDO> list;
                if (m_objectsBySector.TryGetValue(new Vector2s(sector.x + dx, sector.y + dy), out list)) sectorObjects.AddRange(list);
            }
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    void Awake() { instance = this; }

    public GameObject GetPrefab(int hash) { return m_prefabs.Find(p => p.name.GetStableHashCode() == hash); }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public List<int> PortalPrefabHash = new List<int>();

    void Awake() { instance = this; }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
}

public class TerrainComp : MonoBehaviour { }
public class ItemDrop : MonoBehaviour { }
public class TombStone : MonoBehaviour { }
public class Bed : MonoBehaviour { }
public class PrivateArea : MonoBehaviour { }
public class Ship : MonoBehaviour { }
public class Vagon : MonoBehaviour { }

/// <summary>An asset that is loaded on demand.</summary>
public class SoftReference<T> where T : UnityEngine.Object
{
    readonly T m_asset;
    public SoftReference(T asset) { m_asset = asset; }
    public string Name { get { return m_asset.name; } }
    public bool IsLoaded { get; private set; }
    public void Load() { IsLoaded = true; }
    public T Asset { get { return IsLoaded ? m_asset : null; } }
}

public class ZoneSystem : MonoBehaviour
{
    public const float c_ZoneSize = 64f;
    public static ZoneSystem instance;

    public class ZoneLocation
    {
        public string m_prefabName = string.Empty;
        public SoftReference<GameObject> m_prefab;
        public float m_interiorRadius, m_exteriorRadius;
        public bool m_unique;
    }

    public class LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public class ZoneVegetation
    {
        public GameObject m_prefab;
    }

    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    public GameObject m_zoneCtrlPrefab;
    public GameObject m_locationProxyPrefab;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();

    void Awake() { instance = this; }

    /// <summary>On the server, every zone within one zone of a player that is not generated yet is spawned.</summary>
    void Update()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        List<Vector3> players = new List<Vector3>();
        if (Player.m_localPlayer != null) players.Add(Player.m_localPlayer.transform.position);
        foreach (ZNetPeer peer in ZNet.instance.GetPeers()) if (peer.IsReady()) players.Add(peer.GetRefPos());
        foreach (Vector3 p in players)
        {
            Vector2s at = GetZone(p);
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                {
                    Vector2s zone = new Vector2s(at.x + dx, at.y + dy);
                    if (!m_generatedZones.Contains(zone)) SpawnZone(zone);
                }
        }
    }

    public static Vector2s GetZone(Vector3 point)
    {
        return new Vector2s(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));
    }

    public static Vector3 GetZonePos(Vector2s zone) { return new Vector3(zone.x * c_ZoneSize, 0f, zone.y * c_ZoneSize); }

    public bool SpawnZone(Vector2s zoneID)
    {
        PlaceZoneCtrl(zoneID);
        PlaceVegetation(zoneID);
        PlaceLocations(zoneID);
        m_generatedZones.Add(zoneID);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void PlaceZoneCtrl(Vector2s zoneID)
    {
        ZDOMan.instance.CreateNewZDO(GetZonePos(zoneID), m_zoneCtrlPrefab.name.GetStableHashCode());
    }

    /// <summary>Each kind of vegetation stands once in every zone, on a diagonal 20 m apart.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void PlaceVegetation(Vector2s zoneID)
    {
        Vector3 center = GetZonePos(zoneID);
        // The game scatters vegetation across a zone by biome and world seed. This fixed layout
        // puts the same objects at the same offsets in every zone.
        for (int i = 0; i < m_vegetation.Count; i++)
            ZDOMan.instance.CreateNewZDO(center + new Vector3(20f * (i + 1), 0f, 20f * (i + 1) - 10f), m_vegetation[i].m_prefab.name.GetStableHashCode());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void PlaceLocations(Vector2s zoneID)
    {
        LocationInstance li;
        if (!m_locationInstances.TryGetValue(zoneID, out li) || li.m_placed) return;
        SpawnLocation(li.m_location, zoneID.x * 7919 + zoneID.y, li.m_position, Quaternion.identity);
        li.m_placed = true;
    }

    /// <summary>The location proxy, then one object for each child of the location's prefab.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject SpawnLocation(ZoneLocation location, int seed, Vector3 pos, Quaternion rot)
    {
        location.m_prefab.Load();
        ZDO proxy = ZDOMan.instance.CreateNewZDO(pos, m_locationProxyPrefab.name.GetStableHashCode());
        proxy.Set(ZDOVars.s_location, location.m_prefabName.GetStableHashCode());
        proxy.Set(ZDOVars.s_seed, seed);
        proxy.SetRotation(rot);
        GameObject prefab = location.m_prefab.Asset;
        foreach (Transform child in prefab.transform)
            ZDOMan.instance.CreateNewZDO(pos + child.localPosition, child.gameObject.name.GetStableHashCode());
        return prefab;
    }
}
