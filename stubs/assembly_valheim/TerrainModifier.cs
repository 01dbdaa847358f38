// Stand-in for the game's TerrainModifier (assembly_valheim): a piece's ground edit; enabled or
// disabled (streaming in or out) it asks the ground under it to be rebuilt, and when it levels,
// the heights within its radius take its height.
using System.Collections.Generic;
using UnityEngine;

public class TerrainModifier : MonoBehaviour
{
    public static readonly List<TerrainModifier> s_instances = new List<TerrainModifier>();
    public bool m_level;
    public float m_levelOffset;
    public float m_levelRadius = 4f;

    private void OnEnable()
    {
        s_instances.Add(this);
        PokeHeightmaps();
    }

    private void OnDisable()
    {
        s_instances.Remove(this);
        PokeHeightmaps();
    }

    private void PokeHeightmaps()
    {
        foreach (var heightmap in Heightmap.s_heightmaps)
            if (heightmap.IsPointInside(transform.position, m_levelRadius)) heightmap.Poke(true);
    }
}
