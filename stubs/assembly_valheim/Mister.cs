// Stand-in for the game's Mister (assembly_valheim): a mist area (radius, height) and the checks
// whether a point or another area lies inside one, reading each area's position.
using System.Collections.Generic;
using UnityEngine;

public class Mister : MonoBehaviour
{
    public static List<Mister> m_instances = new List<Mister>();
    public float m_radius = 50f;
    public float m_height = 10f;

    private void OnEnable() => m_instances.Add(this);
    private void OnDisable() => m_instances.Remove(this);

    // The areas, nearest to the point first (sorted in place).
    public static List<Mister> GetDemistersSorted(Vector3 refPoint)
    {
        m_instances.Sort((a, b) => Vector3.Distance(a.transform.position, refPoint).CompareTo(Vector3.Distance(b.transform.position, refPoint)));
        return m_instances;
    }

    public static bool InsideMister(Vector3 p, float radius = 0f)
    {
        foreach (Mister m in m_instances)
            if (Vector3.Distance(m.transform.position, p) < m.m_radius + radius && p.y - radius < m.transform.position.y + m.m_height) return true;
        return false;
    }

    public static bool IsInsideOtherMister(Vector3 p, Mister ignore)
    {
        foreach (Mister m in m_instances)
            if (m != ignore && Vector3.Distance(p, m.transform.position) < m.m_radius && p.y < m.transform.position.y + m.m_height) return true;
        return false;
    }

    public bool IsCompletelyInsideOtherMister(float thickness)
    {
        Vector3 p = transform.position;
        foreach (Mister m in m_instances)
            if (m != this && Vector3.Distance(p, m.transform.position) + m_radius + thickness < m.m_radius && p.y + m_height < m.transform.position.y + m.m_height) return true;
        return false;
    }
}
