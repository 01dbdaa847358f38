// Stand-in for the game's ZSteamSocket (assembly_valheim): queues packages and sends them while
// the other end is connected; each failed send is logged.
using System.Collections.Generic;

public class ZSteamSocket
{
    public bool m_connected;
    public int m_totalSent;
    private readonly Queue<byte[]> m_sendQueue = new Queue<byte[]>();

    public void Send(ZPackage pkg)
    {
        m_sendQueue.Enqueue(pkg.GetArray());
        SendQueuedPackages();
    }

    private void SendQueuedPackages()
    {
        while (m_sendQueue.Count > 0)
        {
            if (!m_connected)
            {
                ZLog.Log("Failed to send data k_EResultNoConnection");
                return;
            }
            m_totalSent += m_sendQueue.Dequeue().Length;
        }
    }
}
