// Stand-in for the game's Container (assembly_valheim): a chest answering the open, stack and
// take-all requests, each logged.
using UnityEngine;

public class Container : MonoBehaviour
{
    // The player who has it open; 0 for nobody.
    public long m_user;
    public int m_items;

    public void RPC_RequestOpen(long uid, long playerID)
    {
        ZLog.Log("Player " + uid + " wants to open " + name);
        if (m_user == 0L) m_user = playerID;
    }

    public void RPC_RequestStack(long uid, long playerID)
    {
        ZLog.Log("Player " + uid + " wants to stack all in " + name);
        if (m_user == 0L || m_user == playerID) m_items++;
    }

    public void RPC_RequestTakeAll(long uid, long playerID)
    {
        ZLog.Log("Player " + uid + " wants to take all from " + name);
        if (m_user == 0L || m_user == playerID) m_items = 0;
    }
}
