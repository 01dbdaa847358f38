// Stand-in for the game's ZoneSystem (assembly_valheim): the 64 m zones around the reference
// point, created one a frame with their ground, and the zone and ground lookups.
using System.Collections.Generic;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public struct SectorIndex
    {
        public int Sector;

        public SectorIndex(int sector)
        {
            Sector = sector;
        }
    }

    public struct ChunkIndex
    {
        public int Chunk;

        public ChunkIndex(int chunk)
        {
            Chunk = chunk;
        }
    }

    public const float c_ZoneSize = 64f;
    // Zones -c_WorldZones..c_WorldZones-1 on each axis have a sector index; others are outside.
    public const int c_WorldZones = 500;
    public static readonly SectorIndex SectorZero = new SectorIndex(SectorToIndex(Vector2s.zero));
    public static ZoneSystem instance;

    // Zones around the reference zone that are created (2: the 5 x 5 block).
    public int m_activeArea = 2;
    // Holds the ground the zones are made with (one Heightmap).
    public GameObject m_zonePrefab;
    public Dictionary<Vector2s, GameObject> m_zones = new Dictionary<Vector2s, GameObject>();
    // Zones created whose objects are still being placed; they count as loaded a frame later.
    public HashSet<Vector2s> m_loadingObjectsInZones = new HashSet<Vector2s>();

    private void Awake()
    {
        instance = this;
        m_zonePrefab = new GameObject("_ZonePrefab");
        m_zonePrefab.SetActive(false);
        m_zonePrefab.AddComponent<Heightmap>();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // The game's pace: the builder takes one step and at most one zone is created a frame.
    private void Update()
    {
        m_loadingObjectsInZones.Clear();
        HeightmapBuilder.instance.Update();
        if (ZNet.instance != null) CreateLocalZones(ZNet.instance.GetReferencePosition());
    }

    // Creates the nearest missing zone of the active area; false when none is missing.
    private bool CreateLocalZones(Vector3 refPoint)
    {
        Vector2s centre = GetZone(refPoint);
        for (int ring = 0; ring <= m_activeArea; ring++)
        {
            for (int y = centre.y - ring; y <= centre.y + ring; y++)
            {
                for (int x = centre.x - ring; x <= centre.x + ring; x++)
                {
                    var zone = new Vector2s(x, y);
                    if (m_zones.ContainsKey(zone)) continue;
                    SpawnZone(zone);
                    return true;
                }
            }
        }
        return false;
    }

    private void SpawnZone(Vector2s zone)
    {
        var root = new GameObject("Zone " + zone);
        root.transform.position = GetZonePos(zone);
        var prefab = m_zonePrefab.GetComponent<Heightmap>();
        var heightmap = root.AddComponent<Heightmap>();
        heightmap.m_width = prefab.m_width;
        heightmap.m_scale = prefab.m_scale;
        m_zones[zone] = root;
        m_loadingObjectsInZones.Add(zone);
    }

    public static Vector2s GetZone(Vector3 point) => new Vector2s(
        Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize),
        Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));

    public static Vector3 GetZonePos(Vector2s zone) => new Vector3(zone.x * c_ZoneSize, 0f, zone.y * c_ZoneSize);

    public static int SectorToIndex(Vector2s sector)
    {
        if (sector.x < -c_WorldZones || sector.x >= c_WorldZones || sector.y < -c_WorldZones || sector.y >= c_WorldZones)
            return -1;
        return (sector.y + c_WorldZones) * c_WorldZones * 2 + sector.x + c_WorldZones;
    }

    public static Vector2s IndexToSector(int index) => index < 0 ? Vector2s.zero
        : new Vector2s(index % (c_WorldZones * 2) - c_WorldZones, index / (c_WorldZones * 2) - c_WorldZones);

    // Created, its objects placed, and its ground built.
    public bool IsZoneLoaded(Vector2s zone)
    {
        if (!m_zones.TryGetValue(zone, out var root) || m_loadingObjectsInZones.Contains(zone)) return false;
        var heightmap = root.GetComponent<Heightmap>();
        return heightmap != null && heightmap.m_collisionMesh != null;
    }

    // Objects of any type may be created in a zone once the zone exists.
    public bool IsZoneReadyForType(Vector2s zone, ZDO.ObjectType type) => m_zones.ContainsKey(zone);

    public bool IsActiveAreaLoaded()
    {
        if (ZNet.instance == null) return false;
        Vector2s centre = GetZone(ZNet.instance.GetReferencePosition());
        for (int y = centre.y - m_activeArea; y <= centre.y + m_activeArea; y++)
            for (int x = centre.x - m_activeArea; x <= centre.x + m_activeArea; x++)
                if (!IsZoneLoaded(new Vector2s(x, y))) return false;
        return true;
    }

    // The ground's height under the point, once that ground has its collision mesh.
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = 0f;
        var heightmap = Heightmap.FindHeightmap(p);
        return heightmap != null && heightmap.GetHeight(p, out height);
    }

    // The floor to stand on: here the ground, as nothing else is solid.
    public bool FindFloor(Vector3 p, out float height) => GetGroundHeight(p, out height);
}
