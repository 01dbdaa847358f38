// Stand-in for the game's Character (assembly_valheim): a body with a rigidbody, alive or dead.
using UnityEngine;

public class Character : MonoBehaviour
{
    public Rigidbody m_body;
    public float m_maxAirAltitude;
    public float m_health = 100f;

    protected virtual void Awake()
    {
        m_body = GetComponent<Rigidbody>();
    }

    public bool IsDead() => m_health <= 0f;

    // Interiors (dungeons) stand far above the world's ground.
    public static bool InInterior(Vector3 position) => position.y > 3000f;
}
