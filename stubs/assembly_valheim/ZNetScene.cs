// Stand-in for the game's ZNetScene (assembly_valheim): each frame creates instances (a prefab clone with a ZNetView)
// for the ZDOs in range of the reference position, nearest first and a limited number a pass, and
// destroys the instances whose ZDOs left the range.
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    public List<ZDO> m_tempCurrentObjects = new List<ZDO>();
    public List<ZDO> m_tempCurrentDistantObjects = new List<ZDO>();
    private readonly List<ZDO> m_tempCurrentObjects2 = new List<ZDO>();
    private readonly HashSet<ZDO> m_tempListed = new HashSet<ZDO>();
    private readonly List<ZDO> m_tempRemoved = new List<ZDO>();

    private void Awake() => instance = this;

    private void Update()
    {
        if (ZNet.instance != null && ZDOMan.instance != null && ZoneSystem.instance != null) CreateDestroyObjects();
    }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    private bool IsPrefabZDOValid(ZDO zdo) => GetPrefab(zdo.GetPrefab()) != null;

    public GameObject FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view.gameObject : null;

    public void CreateDestroyObjects()
    {
        Vector2s zone = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
        m_tempCurrentObjects.Clear();
        m_tempCurrentDistantObjects.Clear();
        ZDOMan.instance.FindSectorObjects(zone, ZNet.instance.GetSyncedSimulationDistance(), m_tempCurrentObjects, m_tempCurrentDistantObjects);
        CreateObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
        RemoveObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
    }

    // Behind the loading screen (no player yet, or teleporting) 100 objects a pass, else 10.
    private void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        int maxCreatedPerFrame = 10;
        if (Player.m_localPlayer == null || Player.m_localPlayer.IsTeleporting()) maxCreatedPerFrame = 100;
        int created = 0;
        CreateObjectsSorted(currentNearObjects, maxCreatedPerFrame, ref created);
        CreateDistantObjects(currentDistantObjects, maxCreatedPerFrame, ref created);
    }

    // Nothing until the whole active area is loaded; then the objects whose zone is ready for
    // their type, by type and distance, up to the larger of a twentieth of them and the cap.
    public void CreateObjectsSorted(List<ZDO> currentNearObjects, int maxCreatedPerFrame, ref int created)
    {
        if (!ZoneSystem.instance.IsActiveAreaLoaded()) return;
        m_tempCurrentObjects2.Clear();
        Vector3 refPos = ZNet.instance.GetReferencePosition();
        foreach (ZDO zdo in currentNearObjects)
        {
            if (zdo.Created || !ZoneSystem.instance.IsZoneReadyForType(zdo.GetSector(), zdo.Type)) continue;
            zdo.m_tempSortValue = Utils.DistanceSqr(refPos, zdo.GetPosition());
            m_tempCurrentObjects2.Add(zdo);
        }
        int limit = Mathf.Max(m_tempCurrentObjects2.Count / 20, maxCreatedPerFrame);
        m_tempCurrentObjects2.Sort(CompareByTypeAndDistance);
        foreach (ZDO zdo in m_tempCurrentObjects2)
        {
            if (created >= limit) break;
            if (CreateObject(zdo) != null) created++;
        }
    }

    private static int CompareByTypeAndDistance(ZDO x, ZDO y)
    {
        if (x.Type != y.Type) return ((int)y.Type).CompareTo((int)x.Type);
        return Utils.CompareFloats(x.m_tempSortValue, y.m_tempSortValue);
    }

    private void CreateDistantObjects(List<ZDO> objects, int maxCreatedPerFrame, ref int created)
    {
        foreach (ZDO zdo in objects)
        {
            if (created >= maxCreatedPerFrame) break;
            if (!zdo.Created && CreateObject(zdo) != null) created++;
        }
    }

    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        GameObject go = Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.m_initZDO = null;
        return go;
    }

    public void AddInstance(ZDO zdo, ZNetView nview) => m_instances[zdo] = nview;

    // Every instance whose ZDO neither list holds goes; its ZDO too when owned here and not persistent.
    private void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        m_tempListed.Clear();
        m_tempListed.UnionWith(currentNearObjects);
        m_tempListed.UnionWith(currentDistantObjects);
        m_tempRemoved.Clear();
        foreach (KeyValuePair<ZDO, ZNetView> kv in m_instances)
            if (!m_tempListed.Contains(kv.Key)) m_tempRemoved.Add(kv.Key);
        foreach (ZDO zdo in m_tempRemoved)
        {
            ZNetView view = m_instances[zdo];
            if (view != null)
            {
                if (view.GetZDO() != null) view.ResetZDO();
                Destroy(view.gameObject);
            }
            if (!zdo.Persistent && zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
            m_instances.Remove(zdo);
        }
    }

    // Ready when the point's zone is loaded and every object around it has a live instance.
    public bool IsAreaReady(Vector3 point)
    {
        Vector2s zone = ZoneSystem.GetZone(point);
        if (!ZoneSystem.instance.IsZoneLoaded(zone)) return false;
        m_tempCurrentObjects.Clear();
        ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(1, 0, true), m_tempCurrentObjects, null);
        foreach (ZDO zdo in m_tempCurrentObjects)
            if (IsPrefabZDOValid(zdo) && FindInstance(zdo) == null) return false;
        return true;
    }

    public void Shutdown()
    {
        foreach (ZNetView view in m_instances.Values)
            if (view != null) Destroy(view.gameObject);
        m_instances.Clear();
        enabled = false;
    }
}
