// Stand-in for the game's ZRoutedRpc (assembly_valheim): calls registered and invoked by name
// between peers, each carried as a ZPackage over the peer's ZRpc; a call without a target goes to
// the server.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    public readonly bool m_server;
    public long m_id;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();

    public ZRoutedRpc(bool server)
    {
        m_server = server;
    }

    public void SetUID(long uid)
    {
        m_id = uid;
    }

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register("RoutedRPC", RPC_RoutedRPC);
    }

    public void Register(string name, Action<long> f)
    {
        m_functions[name] = (sender, pkg) => f(sender);
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        // The calls made here carry one Vector3.
        m_functions[name] = (sender, pkg) => f(sender, (T)(object)pkg.ReadVector3());
    }

    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(m_id);
        pkg.Write(methodName);
        foreach (object p in parameters)
        {
            // Each parameter is written as a Vector3 here, unlike the game's class, which
            // serializes several parameter types.
            pkg.Write((Vector3)p);
        }
        foreach (ZNetPeer peer in m_peers)
        {
            // Only a peer with exactly this id gets the call; the game's class broadcasts to
            // everybody for target 0.
            if (peer.m_uid == targetPeerID)
            {
                peer.m_rpc.Invoke("RoutedRPC", pkg);
            }
        }
    }

    private long GetServerPeerID()
    {
        if (m_server)
        {
            return m_id;
        }
        foreach (ZNetPeer peer in m_peers)
        {
            if (peer.m_server)
            {
                return peer.m_uid;
            }
        }
        return 0L;
    }

    private void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        long sender = pkg.ReadLong();
        if (m_functions.TryGetValue(pkg.ReadString(), out var f))
        {
            f(sender, pkg);
        }
    }
}
