// Stand-in for the game's ZNetView (assembly_valheim): ties a scene object to its ZDO; an instance the scene creates
// for a ZDO registers itself in Awake.
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    // The ZDO the scene is creating an instance for, taken by the new view's Awake.
    public static ZDO m_initZDO;
    public ZDO m_zdo;

    private void Awake()
    {
        if (m_initZDO == null) return;
        m_zdo = m_initZDO;
        m_initZDO = null;
        m_zdo.Created = true;
        ZNetScene.instance.AddInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;

    public void ResetZDO()
    {
        m_zdo.Created = false;
        m_zdo = null;
    }
}
