// Stand-in for the game's Projectile (assembly_valheim): flies along its velocity, facing it.
using UnityEngine;

public class Projectile : MonoBehaviour
{
    public Vector3 m_vel;

    private void FixedUpdate()
    {
        transform.position += m_vel * Time.fixedDeltaTime;
        transform.rotation = Quaternion.LookRotation(m_vel);
    }
}
