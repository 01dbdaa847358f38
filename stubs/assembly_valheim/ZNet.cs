// Stand-in for the game's ZNet (assembly_valheim): the session's network, host or client, its peers
// and the point the world streams around.
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public bool m_isServer = true;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public Vector3 m_referencePosition;
    // The simulation distance the host set for everyone (level 1: 5 x 5 zones near).
    public SimulationDistance m_simulationDistance = SimulationDistance.GetSimulationDistance(1);

    private void Awake()
    {
        instance = this;
    }

    // Each frame the host sends every peer a round of objects.
    private void Update()
    {
        if (m_isServer && ZDOMan.instance != null)
        {
            foreach (ZDOMan.ZDOPeer peer in ZDOMan.instance.m_peers)
            {
                ZDOMan.instance.SendZDOs(peer, false);
            }
        }
    }

    public bool IsServer() => m_isServer;

    public SimulationDistance GetSyncedSimulationDistance() => m_simulationDistance;

    // On a client, the peer that is the server; a host has none.
    public ZNetPeer GetServerPeer()
    {
        if (!m_isServer)
        {
            foreach (ZNetPeer peer in m_peers)
            {
                if (peer.m_server)
                {
                    return peer;
                }
            }
        }
        return null;
    }

    public Vector3 GetReferencePosition()
    {
        return Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : m_referencePosition;
    }
}
