// Stand-in for the game's HeightmapBuilder (assembly_valheim): builds the base heights of a
// zone's ground from a queue of requests, one a step (the game's worker thread; here ZoneSystem
// steps it once a frame), and keeps the finished data until its heightmap takes it.
using System.Collections.Generic;
using UnityEngine;

public class HeightmapBuilder
{
    public class HMBuildData
    {
        public Vector3 m_center;
        public int m_width;
        public float m_scale;
        public bool m_distantLod;
        public List<float> m_baseHeights = new List<float>();

        public HMBuildData(Vector3 center, int width, float scale, bool distantLod)
        {
            m_center = center;
            m_width = width;
            m_scale = scale;
            m_distantLod = distantLod;
        }

        public bool IsEqual(Vector3 center, int width, float scale, bool distantLod) =>
            m_center == center && m_width == width && m_scale == scale && m_distantLod == distantLod;
    }

    private static HeightmapBuilder m_instance;
    public static HeightmapBuilder instance => m_instance ??= new HeightmapBuilder();

    // Finished data waits here for its heightmap; beyond this count the oldest is dropped.
    public int m_maxReady = 16;
    public List<HMBuildData> m_toBuild = new List<HMBuildData>();
    public List<HMBuildData> m_ready = new List<HMBuildData>();

    // The finished data (taken out of the ready list), or null after queuing the request.
    public HMBuildData RequestTerrain(Vector3 center, int width, float scale, bool distantLod)
    {
        HMBuildData ready = m_ready.Find(d => d.IsEqual(center, width, scale, distantLod));
        if (ready != null)
        {
            m_ready.Remove(ready);
            return ready;
        }
        if (!m_toBuild.Exists(d => d.IsEqual(center, width, scale, distantLod)))
            m_toBuild.Add(new HMBuildData(center, width, scale, distantLod));
        return null;
    }

    public bool IsTerrainReady(Vector3 center, int width, float scale, bool distantLod) =>
        m_ready.Exists(d => d.IsEqual(center, width, scale, distantLod));

    // One step of the builder: the first request in the queue is built.
    public void Update()
    {
        if (m_toBuild.Count == 0) return;
        HMBuildData data = m_toBuild[0];
        m_toBuild.RemoveAt(0);
        Build(data);
        AddReady(data);
    }

    public void AddReady(HMBuildData data)
    {
        if (m_ready.Contains(data)) return;
        m_ready.Add(data);
        if (m_ready.Count > m_maxReady) m_ready.RemoveAt(0);
    }

    public void Build(HMBuildData data)
    {
        int row = data.m_width + 1;
        float half = data.m_width * data.m_scale * 0.5f;
        data.m_baseHeights.Clear();
        for (int i = 0; i < row * row; i++)
        {
            float x = data.m_center.x - half + i % row * data.m_scale;
            float z = data.m_center.z - half + i / row * data.m_scale;
            data.m_baseHeights.Add(20f + 8f * Mathf.Sin(x * 0.02f) + 6f * Mathf.Cos(z * 0.03f));
        }
    }
}
