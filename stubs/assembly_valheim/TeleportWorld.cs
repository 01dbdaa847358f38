// Stand-in for the game's TeleportWorld (assembly_valheim): a portal whose ZDO is connected to its
// destination portal; UpdatePortal looks for that destination each frame.
using UnityEngine;

public class TeleportWorld : MonoBehaviour
{
    public ZNetView m_nview;

    // Whether the destination was known at the last update (the game lights the portal then).
    public bool m_hadTarget;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        UpdatePortal();
    }

    private void UpdatePortal()
    {
        ZDO zdo = m_nview.GetZDO();
        m_hadTarget = zdo != null && ZDOMan.instance.GetZDO(zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal)) != null;
    }
}
