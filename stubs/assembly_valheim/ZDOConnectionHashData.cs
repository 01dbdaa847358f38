// Stand-in for the game's ZDOConnectionHashData (assembly_valheim): a connection as a world save
// keeps it, its type and the hash of the object it leads to.
public class ZDOConnectionHashData
{
    public ZDOExtraData.ConnectionType m_type;
    public int m_hash;

    public ZDOConnectionHashData(ZDOExtraData.ConnectionType type, int hash)
    {
        m_type = type;
        m_hash = hash;
    }
}
