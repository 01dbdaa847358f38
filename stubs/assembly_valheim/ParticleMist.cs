// Stand-in for the game's ParticleMist (assembly_valheim): each update places mist particles on
// rings around it where an area has mist, and along the edge of each area not inside another.
using System.Collections.Generic;
using UnityEngine;

public class ParticleMist : MonoBehaviour
{
    public int m_samples = 32;
    public float m_range = 40f;
    public float m_thickness = 1f;
    // Particles placed in the last update.
    public int m_placed;

    private void Update()
    {
        m_placed = 0;
        Vector3 centre = transform.position;
        List<Mister> misters = Mister.GetDemistersSorted(centre);
        for (int i = 0; i < m_samples; i++)
        {
            float a = i * 2f * Mathf.PI / m_samples;
            Vector3 p = centre + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (m_range * (i % 4 + 1) / 4f);
            if (Mister.InsideMister(p, 0.5f)) m_placed++;
        }
        foreach (Mister m in misters)
        {
            Vector3 edge = m.transform.position + new Vector3(m.m_radius, 0f, 0f);
            if (!m.IsCompletelyInsideOtherMister(m_thickness) && !Mister.IsInsideOtherMister(edge, m)) m_placed++;
        }
    }
}
