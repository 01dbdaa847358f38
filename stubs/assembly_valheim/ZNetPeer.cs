// Stand-in for the game's ZNetPeer (assembly_valheim): one connection, with its uid, its ZRpc,
// whether it is the server, and the point it streams around.
using UnityEngine;

public class ZNetPeer
{
    public ZRpc m_rpc;
    public bool m_server;
    public long m_uid;
    public Vector3 m_refPos;

    public ZNetPeer(ZRpc rpc, bool server)
    {
        m_rpc = rpc;
        m_server = server;
    }
}
