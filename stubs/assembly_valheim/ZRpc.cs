// Stand-in for the game's ZRpc (assembly_valheim): named calls with a ZPackage over one connection;
// here the two ends of a loopback in one process, a call delivered at once to the other end.
using System;
using System.Collections.Generic;

public class ZRpc
{
    // The other end of the connection.
    public ZRpc m_remote;

    private readonly Dictionary<string, Action<ZRpc, ZPackage>> m_functions = new Dictionary<string, Action<ZRpc, ZPackage>>();

    // Makes a connected pair.
    public static void Connect(out ZRpc a, out ZRpc b)
    {
        a = new ZRpc();
        b = new ZRpc { m_remote = a };
        a.m_remote = b;
    }

    public void Register(string name, Action<ZRpc, ZPackage> f)
    {
        m_functions[name] = f;
    }

    // The other end reads its own copy of the bytes, as off the wire.
    public void Invoke(string method, ZPackage pkg)
    {
        if (m_remote != null && m_remote.m_functions.TryGetValue(method, out var f))
        {
            f(m_remote, new ZPackage(pkg.GetArray()));
        }
    }

    // Bytes waiting to go out: the loopback delivers at once, so none.
    public int GetSendQueueSize() => 0;
}
