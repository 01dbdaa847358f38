// Stand-in for the game's ClutterSystem (assembly_valheim): keeps grass patches built around the
// camera (one InstanceRenderer per grass kind, placed from the cell and a seed), rebuilds patches
// marked for reset, and frees patches two seconds after they leave the range.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ClutterSystem : MonoBehaviour
{
    public enum Quality
    {
        Off,
        Low,
        Med,
        High
    }

    // One grass kind and where it grows.
    [Serializable]
    public class Clutter
    {
        public string m_name = "";
        public bool m_enabled = true;
        public Heightmap.Biome m_biome;
        public bool m_instanced;
        public GameObject m_prefab;
        public int m_amount = 80;
        public bool m_onUncleared = true;
        public bool m_onCleared;
        public float m_minVegetation;
        public float m_maxVegetation;
        public float m_scaleMin = 1f;
        public float m_scaleMax = 1f;
        public float m_maxTilt = 18f;
        public float m_minTilt;
        public float m_maxAlt = 1000f;
        public float m_minAlt = 0.5f;
        public bool m_snapToWater;
        public bool m_terrainTilt;
        public float m_randomOffset;
        public float m_minOceanDepth;
        public float m_maxOceanDepth;
        public bool m_inForest;
        public float m_forestTresholdMin;
        public float m_forestTresholdMax = 1f;
        public float m_fractalScale;
        public float m_fractalOffset;
        public float m_fractalTresholdMin = 0.5f;
        public float m_fractalTresholdMax = 1f;
    }

    // One built cell: its root object holds a renderer object per grass kind (m_objects).
    public class PatchData
    {
        public Vector3 center;
        public GameObject m_root;
        public List<GameObject> m_objects = new List<GameObject>();
        public float m_timer;
        public bool m_reset;
    }

    public static ClutterSystem instance;

    public List<Clutter> m_clutter = new List<Clutter>();
    public float m_grassPatchSize = 8f;
    public float m_distance = 40f;
    public float m_waterLevel = 27f;
    public float m_amountScale = 1f;
    public bool m_menuHack;
    public bool m_forceRebuild;
    public Quality m_quality = Quality.High;
    public Dictionary<Vector2Int, PatchData> m_patches = new Dictionary<Vector2Int, PatchData>();

    private readonly List<Vector2Int> m_toRemove = new List<Vector2Int>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this))
            instance = null;
    }

    // A full rebuild asked for (ResetGrass) is taken once.
    private void Update()
    {
        var camera = Utils.GetMainCamera();
        if (camera == null)
            return;
        var rebuildAll = m_forceRebuild;
        m_forceRebuild = false;
        UpdateGrass(Time.deltaTime, rebuildAll, camera.transform.position);
    }

    public void UpdateGrass(float dt, bool rebuildAll, Vector3 center)
    {
        if (m_quality == Quality.Off)
            return;
        GeneratePatches(rebuildAll, center);
        TimeoutPatches(dt);
    }

    // Ring by ring outward from the centre's cell, so the nearest patches come first.
    public void GeneratePatches(bool rebuildAll, Vector3 center)
    {
        var generated = false;
        var cell = GetVegPatch(center);
        var rings = Mathf.CeilToInt(m_distance / m_grassPatchSize);
        for (var ring = 0; ring <= rings; ring++)
            for (var y = cell.y - ring; y <= cell.y + ring; y++)
                for (var x = cell.x - ring; x <= cell.x + ring; x++)
                    if (Math.Abs(x - cell.x) == ring || Math.Abs(y - cell.y) == ring)
                        GeneratePatch(center, new Vector2Int(x, y), ref generated, rebuildAll);
    }

    // In range, a standing patch is kept; a missing or reset one is built, one a call unless
    // rebuildAll (or the menu) asks for all.
    public void GeneratePatch(Vector3 camPos, Vector2Int p, ref bool generated, bool rebuildAll)
    {
        if (Utils.DistanceXZ(GetVegPatchCenter(p), camPos) > m_distance)
            return;
        m_patches.TryGetValue(p, out var patch);
        if (patch != null && !patch.m_reset)
        {
            patch.m_timer = 0f;
            return;
        }
        if (!rebuildAll && generated && !m_menuHack)
            return;
        generated = true;
        var made = GenerateVegPatch(p, m_grassPatchSize);
        if (made == null)
            return;
        if (patch != null)
        {
            foreach (var o in patch.m_objects)
                Destroy(o);
            FreePatch(patch);
        }
        m_patches[p] = made;
    }

    public void TimeoutPatches(float dt)
    {
        m_toRemove.Clear();
        foreach (var kv in m_patches)
        {
            kv.Value.m_timer += dt;
            if (kv.Value.m_timer >= 2f)
                m_toRemove.Add(kv.Key);
        }
        foreach (var p in m_toRemove)
        {
            var patch = m_patches[p];
            foreach (var o in patch.m_objects)
                Destroy(o);
            m_patches.Remove(p);
            FreePatch(patch);
        }
    }

    public void FreePatch(PatchData patch)
    {
        patch.m_objects.Clear();
        Destroy(patch.m_root);
    }

    // Marks the patches near a point for rebuilding and asks for a full rebuild.
    public void ResetGrass(Vector3 center, float radius)
    {
        foreach (var patch in m_patches.Values)
            if (Utils.DistanceXZ(patch.center, center) <= radius)
                patch.m_reset = true;
        m_forceRebuild = true;
    }

    public Vector2Int GetVegPatch(Vector3 point) => new Vector2Int(
        Mathf.FloorToInt((point.x + m_grassPatchSize / 2f) / m_grassPatchSize),
        Mathf.FloorToInt((point.z + m_grassPatchSize / 2f) / m_grassPatchSize));

    public Vector3 GetVegPatchCenter(Vector2Int p) => new Vector3(p.x * m_grassPatchSize, 0f, p.y * m_grassPatchSize);

    // The biomes at the cell's four corners joined; None when any corner has no ground.
    public Heightmap.Biome GetPatchBiomes(Vector3 center, float halfSize)
    {
        var biomes = Heightmap.Biome.None;
        for (var corner = 0; corner < 4; corner++)
        {
            var point = new Vector3(center.x + (corner % 2 == 0 ? -halfSize : halfSize), 0f, center.z + (corner < 2 ? -halfSize : halfSize));
            var heightmap = Heightmap.FindHeightmap(point);
            var biome = heightmap != null ? BiomeAt(heightmap, point) : Heightmap.Biome.None;
            if (biome == Heightmap.Biome.None)
                return Heightmap.Biome.None;
            biomes |= biome;
        }
        return biomes;
    }

    // Each enabled, instanced kind growing in the cell's biomes gets a renderer. Its candidates are
    // drawn from a seed of the cell and the kind's index, so a cell is built the same every time:
    // position and angle first, then the ground's tests, then offset and scale.
    public PatchData GenerateVegPatch(Vector2Int patchID, float size)
    {
        var center = GetVegPatchCenter(patchID);
        var half = size / 2f;
        var biomes = GetPatchBiomes(center, half);
        if (biomes == Heightmap.Biome.None)
            return null;
        var patch = new PatchData { center = center, m_root = new GameObject("clutter patch " + patchID) };
        for (var i = 0; i < m_clutter.Count; i++)
        {
            var clutter = m_clutter[i];
            // Kinds that are not instanced are skipped here; the game's ClutterSystem places those
            // as separate prefab copies.
            if (!clutter.m_enabled || !clutter.m_instanced || clutter.m_prefab == null || (biomes & clutter.m_biome) == 0)
                continue;
            var amount = m_quality == Quality.Med ? clutter.m_amount / 2 : m_quality == Quality.Low ? clutter.m_amount / 4 : clutter.m_amount;
            amount = (int)(amount * m_amountScale);
            UnityEngine.Random.InitState(patchID.x * (patchID.y * 1374) + i * 9321);
            InstanceRenderer renderer = null;
            for (var k = 0; k < amount; k++)
            {
                var p = new Vector3(UnityEngine.Random.Range(center.x - half, center.x + half), 0f,
                    UnityEngine.Random.Range(center.z - half, center.z + half));
                float angle = UnityEngine.Random.Range(0, 360);
                if (clutter.m_inForest)
                {
                    var forest = WorldGenerator.GetForestFactor(p);
                    if (forest < clutter.m_forestTresholdMin || forest > clutter.m_forestTresholdMax)
                        continue;
                }
                if (clutter.m_fractalScale > 0f)
                {
                    var fractal = Utils.Fbm(p * 0.01f * clutter.m_fractalScale + new Vector3(clutter.m_fractalOffset, 0f, 0f), 3, 1.6f, 0.7f);
                    if (fractal < clutter.m_fractalTresholdMin || fractal > clutter.m_fractalTresholdMax)
                        continue;
                }
                var heightmap = Heightmap.FindHeightmap(p);
                if (heightmap == null || heightmap.m_heights.Count == 0)
                    continue;
                Ground(heightmap, p, out var height, out var normal);
                if ((BiomeAt(heightmap, p) & clutter.m_biome) == 0)
                    continue;
                var altitude = height - m_waterLevel;
                if (altitude < clutter.m_minAlt || altitude > clutter.m_maxAlt
                    || normal.y < Mathf.Cos(0.017453292f * clutter.m_maxTilt) || normal.y > Mathf.Cos(0.017453292f * clutter.m_minTilt))
                    continue;
                if (clutter.m_minOceanDepth != clutter.m_maxOceanDepth)
                {
                    var depth = OceanDepth(heightmap, p);
                    if (depth < clutter.m_minOceanDepth || depth > clutter.m_maxOceanDepth)
                        continue;
                }
                if (clutter.m_minVegetation != clutter.m_maxVegetation)
                {
                    var vegetation = Paint(heightmap, p).a / 255f;
                    if (vegetation > clutter.m_maxVegetation || vegetation < clutter.m_minVegetation)
                        continue;
                }
                if (!clutter.m_onCleared || !clutter.m_onUncleared)
                {
                    var paint = Paint(heightmap, p);
                    var cleared = paint.r > 127 || paint.g > 127 || paint.b > 127;
                    if (clutter.m_onCleared && !cleared || clutter.m_onUncleared && cleared)
                        continue;
                }
                p.y = clutter.m_snapToWater ? m_waterLevel : height;
                if (clutter.m_randomOffset != 0f)
                    p.y += UnityEngine.Random.Range(-clutter.m_randomOffset, clutter.m_randomOffset);
                var scale = UnityEngine.Random.Range(clutter.m_scaleMin, clutter.m_scaleMax);
                if (renderer == null)
                {
                    renderer = NewRenderer(clutter.m_prefab.GetComponent<InstanceRenderer>(), patch.m_root.transform, center);
                    patch.m_objects.Add(renderer.gameObject);
                }
                renderer.AddInstance(p, Quaternion.AngleAxis(angle, clutter.m_terrainTilt ? normal : Vector3.up), scale);
            }
        }
        return patch;
    }

    // The ground under a point from the heightmap's grid, two triangles a cell; the normal from
    // the slopes over one cell.
    private static void Ground(Heightmap h, Vector3 point, out float height, out Vector3 normal)
    {
        var fx = (point.x - h.transform.position.x) / h.m_scale + h.m_width * 0.5f;
        var fz = (point.z - h.transform.position.z) / h.m_scale + h.m_width * 0.5f;
        var x = Mathf.Clamp(Mathf.FloorToInt(fx), 0, h.m_width - 1);
        var z = Mathf.Clamp(Mathf.FloorToInt(fz), 0, h.m_width - 1);
        float tx = fx - x, tz = fz - z, slopeX, slopeZ;
        var row = h.m_width + 1;
        float h00 = h.m_heights[z * row + x], h10 = h.m_heights[z * row + x + 1];
        float h01 = h.m_heights[(z + 1) * row + x], h11 = h.m_heights[(z + 1) * row + x + 1];
        if (tx + tz <= 1f)
        {
            slopeX = h10 - h00;
            slopeZ = h01 - h00;
            height = h00 + slopeX * tx + slopeZ * tz;
        }
        else
        {
            slopeX = h11 - h01;
            slopeZ = h11 - h10;
            height = h11 + slopeX * (tx - 1f) + slopeZ * (tz - 1f);
        }
        height += h.transform.position.y;
        normal = new Vector3(-slopeX, h.m_scale, -slopeZ).normalized;
    }

    // The biome at a point: the corners' when all four agree, else the one whose corners pull
    // hardest, each corner by (1.414 - its distance in heightmap sides)^3.
    private static Heightmap.Biome BiomeAt(Heightmap h, Vector3 point)
    {
        var corners = h.m_cornerBiomes;
        if (corners[0].Biome == corners[1].Biome && corners[0].Biome == corners[2].Biome && corners[0].Biome == corners[3].Biome)
            return corners[0].Biome;
        var side = h.m_width * h.m_scale;
        var x = (point.x - h.transform.position.x) / side + 0.5f;
        var y = (point.z - h.transform.position.z) / side + 0.5f;
        var weights = new float[10];
        for (var c = 0; c < 4; c++)
        {
            float dx = x - c % 2, dy = y - c / 2;
            var pull = 1.414f - Mathf.Sqrt(dx * dx + dy * dy);
            weights[BiomeHelpers.ToIndex(corners[c].Biome)] += pull * pull * pull;
        }
        var best = 1;
        for (var i = 2; i < weights.Length; i++)
            if (weights[i] > weights[best])
                best = i;
        return BiomeHelpers.ToBiome((Heightmap.BiomeIndex)best);
    }

    // The ocean depth from the four corner values, by the grid cell the point falls in.
    private static float OceanDepth(Heightmap h, Vector3 point)
    {
        var ix = Mathf.FloorToInt((point.x - h.transform.position.x) / h.m_scale + 0.5f) + h.m_width / 2;
        var iz = Mathf.FloorToInt((point.z - h.transform.position.z) / h.m_scale + 0.5f) + h.m_width / 2;
        float tx = (float)ix / h.m_width, tz = (float)iz / h.m_width;
        var near = h.m_oceanDepth[3] + (h.m_oceanDepth[2] - h.m_oceanDepth[3]) * tx;
        var far = h.m_oceanDepth[0] + (h.m_oceanDepth[1] - h.m_oceanDepth[0]) * tx;
        return near + (far - near) * tz;
    }

    // The paint-mask pixel under a point (taken half a metre back on both axes), clamped to the mask.
    private static Color32 Paint(Heightmap h, Vector3 point)
    {
        var mask = h.m_paintMask;
        var half = (h.m_width + 1) / 2;
        var x = Mathf.Clamp(Mathf.FloorToInt((point.x - 0.5f - h.transform.position.x) / h.m_scale + 0.5f + half), 0, mask.width - 1);
        var z = Mathf.Clamp(Mathf.FloorToInt((point.z - 0.5f - h.transform.position.z) / h.m_scale + 0.5f + half), 0, mask.width - 1);
        return mask.GetPixels32()[z * mask.width + x];
    }

    // A renderer made like the prefab's, so its own instance array is allocated with it.
    private static InstanceRenderer NewRenderer(InstanceRenderer prefab, Transform parent, Vector3 at)
    {
        var go = new GameObject(prefab.name) { layer = prefab.gameObject.layer };
        go.transform.SetParent(parent, false);
        go.transform.position = at;
        var renderer = go.AddComponent<InstanceRenderer>();
        renderer.m_mesh = prefab.m_mesh;
        renderer.m_material = prefab.m_material;
        renderer.m_scale = prefab.m_scale;
        renderer.m_useLod = prefab.m_useLod;
        renderer.m_useXZLodDistance = prefab.m_useXZLodDistance;
        renderer.m_lodMinDistance = prefab.m_lodMinDistance;
        renderer.m_lodMaxDistance = prefab.m_lodMaxDistance;
        renderer.m_shadowCasting = prefab.m_shadowCasting;
        return renderer;
    }
}
