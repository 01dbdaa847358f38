// Stand-in for the game's Heightmap (assembly_valheim): one zone's ground; its heights come from
// the builder's data and the levelling TerrainModifiers, and the collision and render meshes are
// built from them on each regeneration.
using System.Collections.Generic;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [System.Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        BlackForest = 8,
    }

    public enum BiomeIndex : byte
    {
        None,
    }

    public static List<Heightmap> s_heightmaps = new List<Heightmap>();
    // m_width cells of m_scale metres per side: (m_width + 1)^2 heights, row by row along z.
    public int m_width = 16;
    public float m_scale = 4f;
    public bool m_isDistantLod;
    public List<float> m_heights = new List<float>();
    public float[] m_oceanDepth = new float[4];
    // The paint (r, g, b over 127: cleared; a: vegetation) on a grid of (m_width + 1)^2 pixels, and the biomes at the
    // four corners (-x -z, +x -z, -x +z, +x +z); the clutter build reads both.
    public BiomeSector[] m_cornerBiomes = { new BiomeSector(Biome.Meadows), new BiomeSector(Biome.Meadows), new BiomeSector(Biome.Meadows), new BiomeSector(Biome.Meadows) };
    public Texture2D m_paintMask;
    public Mesh m_collisionMesh;
    public Mesh m_renderMesh;
    public HeightmapBuilder.HMBuildData m_buildData;
    // Set when the ground must be regenerated; Update does it (again each frame until built).
    public bool m_dirty;

    public bool IsDistantLod => m_isDistantLod;

    public static List<Heightmap> GetAllHeightmaps() => s_heightmaps;

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (var heightmap in s_heightmaps)
            if (!heightmap.m_isDistantLod && heightmap.IsPointInside(point, 0f)) return heightmap;
        return null;
    }

    private void OnEnable()
    {
        s_heightmaps.Add(this);
        m_dirty = true;
    }

    private void OnDisable()
    {
        s_heightmaps.Remove(this);
    }

    private void Update()
    {
        if (m_dirty) Regenerate();
    }

    public void Poke(bool delayed)
    {
        if (delayed) m_dirty = true;
        else Regenerate();
    }

    public void Regenerate()
    {
        m_dirty = true;
        if (m_buildData == null)
            m_buildData = HeightmapBuilder.instance.RequestTerrain(transform.position, m_width, m_scale, m_isDistantLod);
        if (m_buildData == null) return;
        m_dirty = false;
        Generate();
        RebuildCollisionMesh();
        RebuildRenderMesh();
    }

    // The base heights, with the ground levelled under each levelling modifier in reach.
    private void Generate()
    {
        m_heights.Clear();
        m_heights.AddRange(m_buildData.m_baseHeights);
        if (m_paintMask == null) m_paintMask = new Texture2D(m_width + 1, m_width + 1, TextureFormat.RGBA32, false);
        foreach (var modifier in TerrainModifier.s_instances)
        {
            if (!modifier.m_level) continue;
            Vector3 at = modifier.transform.position;
            for (int i = 0; i < m_heights.Count; i++)
            {
                Vector3 vertex = VertexAt(i);
                float dx = vertex.x - at.x, dz = vertex.z - at.z;
                if (dx * dx + dz * dz <= modifier.m_levelRadius * modifier.m_levelRadius)
                    m_heights[i] = at.y + modifier.m_levelOffset;
            }
        }
    }

    public void RebuildCollisionMesh()
    {
        m_collisionMesh = BuildMesh();
    }

    public void RebuildRenderMesh()
    {
        m_renderMesh = BuildMesh();
    }

    // The paint mask is cleared; the meshes stay as they are.
    public void PaintCleared()
    {
        if (m_paintMask != null) m_paintMask.SetPixels32(new Color32[m_paintMask.width * m_paintMask.height]);
    }

    private Mesh BuildMesh()
    {
        var vertices = new Vector3[m_heights.Count];
        for (int i = 0; i < vertices.Length; i++) vertices[i] = VertexAt(i) - transform.position;
        return new Mesh { vertices = vertices };
    }

    private Vector3 VertexAt(int i)
    {
        int row = m_width + 1;
        float half = m_width * m_scale * 0.5f;
        Vector3 p = transform.position;
        return new Vector3(p.x - half + i % row * m_scale, m_heights[i], p.z - half + i / row * m_scale);
    }

    public bool IsPointInside(Vector3 point, float radius)
    {
        float half = m_width * m_scale * 0.5f;
        Vector3 p = transform.position;
        return point.x + radius >= p.x - half && point.x - radius <= p.x + half
            && point.z + radius >= p.z - half && point.z - radius <= p.z + half;
    }

    // Bilinear height under the point, once the collision mesh is there.
    public bool GetHeight(Vector3 worldPos, out float height)
    {
        height = 0f;
        if (m_collisionMesh == null || !IsPointInside(worldPos, 0f)) return false;
        float half = m_width * m_scale * 0.5f;
        float fx = Mathf.Clamp((worldPos.x - transform.position.x + half) / m_scale, 0f, m_width - 0.001f);
        float fz = Mathf.Clamp((worldPos.z - transform.position.z + half) / m_scale, 0f, m_width - 0.001f);
        int x = (int)fx, z = (int)fz, row = m_width + 1;
        float tx = fx - x, tz = fz - z;
        float bottom = Mathf.Lerp(m_heights[z * row + x], m_heights[z * row + x + 1], tx);
        float top = Mathf.Lerp(m_heights[(z + 1) * row + x], m_heights[(z + 1) * row + x + 1], tx);
        height = Mathf.Lerp(bottom, top, tz);
        return true;
    }
}
