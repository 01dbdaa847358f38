// Stand-in for the game's ZDO (assembly_valheim): one world object's data (prefab, position, flags, owner), filed in
// its zone's sector by ZDOMan.
using UnityEngine;

public class ZDO
{
    public enum ObjectType
    {
        Default,
        Solid = 2,
        Terrain,
    }

    public ZDOID m_uid;
    // The key CreateObjectsSorted sorts by, set in the pass.
    public float m_tempSortValue;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private Vector2s m_sector;

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
        m_sector = ZoneSystem.GetZone(position);
    }

    public ObjectType Type { get; set; }
    public bool Distant { get; set; }
    public bool Persistent { get; set; }
    // Set while the object has an instance in the scene.
    public bool Created { get; set; }
    public uint DataRevision { get; set; }
    public long Owner { get; set; }

    // A sector beyond the world's grid is filed under sector zero.
    private bool OutsideZones => ZoneSystem.SectorToIndex(m_sector) < 0;

    public bool IsOwner() => Owner == ZDOMan.GetSessionID();
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;
    public Vector2s GetSector() => m_sector;
    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => ZDOExtraData.GetConnectionZDOID(m_uid, type);
    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target) => ZDOExtraData.SetConnection(m_uid, type, target);

    // The object's save bytes: id, prefab, place, then its values from the save copy.
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_uid.UserID);
        pkg.Write(m_uid.ID);
        pkg.Write(m_prefab);
        pkg.Write(m_position);
        pkg.Write(m_rotation);
        ZDOExtraData.SaveValues(m_uid, pkg);
    }
    public ZoneSystem.SectorIndex GetSectorIndex() => new ZoneSystem.SectorIndex(ZoneSystem.SectorToIndex(m_sector));

    // Moving to another zone refiles the object in the manager's sectors.
    public void SetPosition(Vector3 pos)
    {
        m_position = pos;
        Vector2s sector = ZoneSystem.GetZone(pos);
        if (sector == m_sector) return;
        if (ZDOMan.instance != null) ZDOMan.instance.RemoveFromSector(this, GetSectorIndex());
        m_sector = sector;
        if (ZDOMan.instance != null) ZDOMan.instance.AddToSector(this, GetSectorIndex());
    }
}
