// Stand-in for the game's ZDOMan (assembly_valheim): holds every ZDO by id and by sector (zone), creates and destroys
// them and finds those around a zone for the scene's pass.
using System.Collections.Generic;
using UnityEngine;

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly long m_sessionID;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly Dictionary<Vector2s, List<ZDO>> m_objectsBySector = new Dictionary<Vector2s, List<ZDO>>();

    // The connected peers, each with what it holds and what must go to it first.
    public class ZDOPeer
    {
        public struct PeerZDOInfo
        {
            public uint m_dataRevision;

            public PeerZDOInfo(uint dataRevision)
            {
                m_dataRevision = dataRevision;
            }
        }

        public ZNetPeer m_peer;
        public Dictionary<ZDOID, PeerZDOInfo> m_zdos = new Dictionary<ZDOID, PeerZDOInfo>();
        public HashSet<ZDOID> m_forceSend = new HashSet<ZDOID>();

        // Not held by the peer, or held at an older revision.
        public bool ShouldSend(ZDO zdo) => !m_zdos.TryGetValue(zdo.m_uid, out PeerZDOInfo info) || zdo.DataRevision > info.m_dataRevision;
    }

    public List<ZDOPeer> m_peers = new List<ZDOPeer>();
    private readonly List<ZDO> m_tempToSync = new List<ZDO>();
    private readonly List<ZDO> m_tempNear = new List<ZDO>();

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => instance != null ? instance.m_sessionID : 0L;

    // Set when portal objects changed, so the scene looks at them again.
    public bool DirtyPortalObjects { get; set; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position) { Owner = m_sessionID };
        zdo.SetPrefab(prefabHash);
        m_objectsByID.Add(zdo.m_uid, zdo);
        AddToSector(zdo, zdo.GetSectorIndex());
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    // Only a client asks the server for an object it lacks; here every object is already held.
    public void RequestZDO(ZDOID id) { }

    public void DestroyZDO(ZDO zdo)
    {
        if (!m_objectsByID.Remove(zdo.m_uid)) return;
        RemoveFromSector(zdo, zdo.GetSectorIndex());
    }

    public void AddToSector(ZDO zdo, ZoneSystem.SectorIndex sectorIndex)
    {
        if (!m_objectsBySector.TryGetValue(zdo.GetSector(), out List<ZDO> list))
            m_objectsBySector[zdo.GetSector()] = list = new List<ZDO>();
        list.Add(zdo);
    }

    public void RemoveFromSector(ZDO zdo, ZoneSystem.SectorIndex sectorIndex)
    {
        if (m_objectsBySector.TryGetValue(zdo.GetSector(), out List<ZDO> list)) list.Remove(zdo);
    }

    // What a world save writes: the persistent objects, chunk by chunk.
    public class SaveData
    {
        public List<System.Tuple<ZoneSystem.ChunkIndex, List<ZDO>>> m_objectsByChunk = new List<System.Tuple<ZoneSystem.ChunkIndex, List<ZDO>>>();
    }

    public SaveData m_saveData;

    public void PrepareSave()
    {
        m_saveData = new SaveData();
        foreach (KeyValuePair<Vector2s, List<ZDO>> sector in m_objectsBySector)
        {
            List<ZDO> saved = sector.Value.FindAll(zdo => zdo.Persistent);
            if (saved.Count > 0) m_saveData.m_objectsByChunk.Add(System.Tuple.Create(new ZoneSystem.ChunkIndex(ZoneSystem.SectorToIndex(sector.Key)), saved));
        }
        ZDOExtraData.PrepareSave();
    }

    // Each saved object's bytes behind their length.
    public void SaveAsync(System.IO.BinaryWriter writer)
    {
        foreach (System.Tuple<ZoneSystem.ChunkIndex, List<ZDO>> chunk in m_saveData.m_objectsByChunk)
        {
            foreach (ZDO zdo in chunk.Item2)
            {
                ZPackage pkg = new ZPackage();
                zdo.Save(pkg);
                byte[] bytes = pkg.GetArray();
                writer.Write(bytes.Length);
                writer.Write(bytes);
            }
        }
        m_saveData = null;
    }

    public void AddPeer(ZNetPeer netPeer) => m_peers.Add(new ZDOPeer { m_peer = netPeer });

    // One round to the peer: first what must go first, then what it lacks around its reference
    // point, while the package stays within the budget (the send window less what still waits).
    public bool SendZDOs(ZDOPeer peer, bool flush)
    {
        int sendQueueSize = peer.m_peer.m_rpc.GetSendQueueSize();
        if (!flush && sendQueueSize > 10240)
        {
            return false;
        }
        int budget = 10240 - sendQueueSize;
        m_tempToSync.Clear();
        foreach (ZDOID id in peer.m_forceSend)
        {
            ZDO zdo = GetZDO(id);
            if (zdo != null && peer.ShouldSend(zdo)) m_tempToSync.Add(zdo);
        }
        m_tempNear.Clear();
        FindSectorObjects(ZoneSystem.GetZone(peer.m_peer.m_refPos), ZNet.instance.GetSyncedSimulationDistance(), m_tempNear, null);
        foreach (ZDO zdo in m_tempNear)
        {
            if (!peer.m_forceSend.Contains(zdo.m_uid) && peer.ShouldSend(zdo)) m_tempToSync.Add(zdo);
        }
        if (m_tempToSync.Count == 0)
        {
            return false;
        }
        ZPackage pkg = new ZPackage();
        foreach (ZDO zdo in m_tempToSync)
        {
            if (pkg.Size() > budget) break;
            peer.m_forceSend.Remove(zdo.m_uid);
            peer.m_zdos[zdo.m_uid] = new ZDOPeer.PeerZDOInfo(zdo.DataRevision);
            pkg.Write(zdo.m_uid.UserID);
            pkg.Write(zdo.m_uid.ID);
            pkg.Write(zdo.DataRevision);
            pkg.Write(zdo.GetPrefab());
            pkg.Write(zdo.GetPosition());
        }
        peer.m_peer.m_rpc.Invoke("ZDOData", pkg);
        return true;
    }

    // Objects of the near zones go to sectorObjects; those flagged distant in the distant band to
    // distantSectorObjects (into sectorObjects when that list is null). Classic areas are squares
    // with the band outside the near one; otherwise circles, the band starting next to the centre.
    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        int near = distance.NearSimulationDistance, total = distance.TotalSimulationDistance;
        for (int dy = -total; dy <= total; dy++)
        {
            for (int dx = -total; dx <= total; dx++)
            {
                if (!m_objectsBySector.TryGetValue(new Vector2s(sector.x + dx, sector.y + dy), out List<ZDO> list)) continue;
                int chebyshev = Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy)), squared = dx * dx + dy * dy;
                bool inNear = chebyshev <= near && (distance.IsClassic || squared < (near + 0.5f) * (near + 0.5f));
                bool inBand = chebyshev >= (distance.IsClassic ? near + 1 : 1) && chebyshev <= total
                    && (distance.IsClassic || squared < (total + 0.8f) * (total + 0.8f));
                foreach (ZDO zdo in list)
                {
                    if (inNear) sectorObjects.Add(zdo);
                    else if (inBand && zdo.Distant) (distantSectorObjects ?? sectorObjects).Add(zdo);
                }
            }
        }
    }
}
