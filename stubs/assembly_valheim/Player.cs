// Stand-in for the game's Player (assembly_valheim): the local player and its teleport, started by
// TeleportTo and held by UpdateTeleport each frame until the arrival area is loaded.
using UnityEngine;

public class Player : Character
{
    public static Player m_localPlayer;

    public bool m_sleeping;
    public bool m_teleporting;
    public bool m_distantTeleport;
    public float m_teleportTimer;
    public float m_teleportCooldown;
    public Vector3 m_teleportFromPos;
    public Quaternion m_teleportFromRot;
    public Vector3 m_teleportTargetPos;
    public Quaternion m_teleportTargetRot;

    protected override void Awake()
    {
        base.Awake();
        m_localPlayer = this;
    }

    private void Update()
    {
        UpdateTeleport(Time.deltaTime);
    }

    public bool IsSleeping() => m_sleeping;

    public bool IsTeleporting() => m_teleporting;

    public bool ShowTeleportAnimation() => m_teleporting && m_distantTeleport;

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting() || m_teleportCooldown < 2f)
        {
            return false;
        }
        m_teleporting = true;
        m_distantTeleport = distantTeleport;
        m_teleportTimer = 0f;
        m_teleportCooldown = 0f;
        m_teleportFromPos = transform.position;
        m_teleportFromRot = transform.rotation;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    // After 2 s the player is moved to the target and held there; once the area is ready (a
    // distant arrival waits 8 s at least) it is placed on the floor found, or, with no floor, a
    // distant arrival stays after 15 s and a short one goes back.
    public void UpdateTeleport(float dt)
    {
        if (!m_teleporting)
        {
            m_teleportCooldown += dt;
            return;
        }
        m_teleportTimer += dt;
        if (m_teleportTimer > 2f)
        {
            transform.position = m_teleportTargetPos;
            transform.rotation = m_teleportTargetRot;
            if (m_body != null)
            {
                m_body.linearVelocity = Vector3.zero;
            }
            m_maxAirAltitude = m_teleportTargetPos.y;
            if ((m_teleportTimer > 8f || !m_distantTeleport) && ZNetScene.instance.IsAreaReady(m_teleportTargetPos))
            {
                float height;
                if (ZoneSystem.instance.FindFloor(m_teleportTargetPos, out height))
                {
                    transform.position = new Vector3(m_teleportTargetPos.x, height, m_teleportTargetPos.z);
                    m_teleportTimer = 0f;
                    m_teleporting = false;
                }
                else if (m_teleportTimer > 15f || !m_distantTeleport)
                {
                    if (!m_distantTeleport)
                    {
                        transform.position = m_teleportFromPos;
                        transform.rotation = m_teleportFromRot;
                    }
                    m_teleportTimer = 0f;
                    m_teleporting = false;
                }
            }
        }
    }
}
