// Stand-in for the game's InstanceRenderer (assembly_valheim): one grass kind of one patch, its
// world-space instance matrices (a 1024-matrix array each) drawn every pass, thinned with distance.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Callers add, set or replace instance matrices, and each change marks the bounding sphere dirty;
/// while enabled the renderer sits in the shared Instances list, and each CustomUpdate rebuilds the
/// sphere if it is dirty, draws nothing when the sphere is outside the main camera's view, and
/// otherwise draws the first instances, with the LOD count moving toward its distance target by
/// m_instanceCount per second after the first frame.
/// </summary>
public class InstanceRenderer : MonoBehaviour, IMonoUpdater
{
    // The enabled renderers, run each frame by MonoUpdaters through MonoUpdatersExtra.
    public static readonly List<IMonoUpdater> Instances = new List<IMonoUpdater>();

    public Mesh m_mesh;
    public Material m_material;
    public Vector3 m_scale = Vector3.one;
    public bool m_useLod;
    public bool m_useXZLodDistance = true;
    public float m_lodMinDistance = 5f;
    public float m_lodMaxDistance = 20f;
    public ShadowCastingMode m_shadowCasting;

    public Matrix4x4[] m_instances = new Matrix4x4[1024];
    public int m_instanceCount;
    public float m_lodCount;
    public bool m_firstFrame = true;
    public BoundingSphere m_bounds;
    public bool m_dirtyBounds = true;
    public MaterialPropertyBlock m_propertyBlock;

    private void OnEnable()
    {
        Instances.Add(this);
    }

    private void OnDisable()
    {
        Instances.Remove(this);
    }

    // In view, the instances nearest the camera are drawn: all of them up to m_lodMinDistance,
    // none from m_lodMaxDistance.
    public void CustomUpdate(float deltaTime, float time)
    {
        if (m_instanceCount == 0 || m_mesh == null || m_material == null)
            return;
        var camera = Utils.GetMainCamera();
        if (camera == null)
            return;
        if (m_dirtyBounds)
            UpdateBounds();
        if (!Utils.InsideMainCamera(m_bounds))
            return;
        if (m_useLod)
        {
            var distance = m_useXZLodDistance
                ? Utils.DistanceXZ(camera.transform.position, transform.position)
                : Vector3.Distance(camera.transform.position, transform.position);
            var target = m_instanceCount * (1f - Mathf.Clamp01((distance - m_lodMinDistance) / (m_lodMaxDistance - m_lodMinDistance)));
            m_lodCount = m_firstFrame ? target : Mathf.MoveTowards(m_lodCount, target, m_instanceCount * deltaTime);
            m_firstFrame = false;
            var count = Mathf.Min(Mathf.CeilToInt(m_lodCount), m_instanceCount);
            if (count > 0)
                Graphics.DrawMeshInstanced(m_mesh, 0, m_material, m_instances, count, m_propertyBlock, m_shadowCasting, true, gameObject.layer);
        }
        else
        {
            m_firstFrame = false;
            Graphics.DrawMeshInstanced(m_mesh, 0, m_material, m_instances, m_instanceCount, m_propertyBlock, m_shadowCasting, true, gameObject.layer);
        }
    }

    private void UpdateBounds()
    {
        var min = Vector3.positiveInfinity;
        var max = Vector3.negativeInfinity;
        for (var i = 0; i < m_instanceCount; i++)
        {
            var position = new Vector3(m_instances[i].m03, m_instances[i].m13, m_instances[i].m23);
            min = Vector3.Min(min, position);
            max = Vector3.Max(max, position);
        }
        var center = (min + max) * 0.5f;
        m_bounds = new BoundingSphere(center, (max - center).magnitude + m_mesh.bounds.extents.magnitude * Mathf.Max(m_scale.x, m_scale.y, m_scale.z));
        m_dirtyBounds = false;
    }

    public void AddInstance(Vector3 pos, Quaternion rot, float scale)
    {
        AddInstance(Matrix4x4.TRS(pos, rot, m_scale * scale));
    }

    // Instances past the array's end are dropped.
    public void AddInstance(Matrix4x4 m)
    {
        if (m_instanceCount >= m_instances.Length)
            return;
        m_instances[m_instanceCount++] = m;
        m_dirtyBounds = true;
    }

    public void Clear()
    {
        m_instanceCount = 0;
        m_dirtyBounds = true;
    }

    public void SetInstance(int index, Vector3 position, Quaternion rotation, float scale)
    {
        m_instances[index] = Matrix4x4.TRS(position, rotation, m_scale * scale);
        m_dirtyBounds = true;
    }

    public void SetInstances(List<Transform> objects)
    {
        Clear();
        foreach (var t in objects)
            AddInstance(t.localToWorldMatrix);
    }

    // Each point is a position with its scale in w, facing no particular way.
    public void SetInstancesBillboard(Vector4[] points, int length)
    {
        Clear();
        for (var i = 0; i < length; i++)
            AddInstance(new Vector3(points[i].x, points[i].y, points[i].z), Quaternion.identity, points[i].w);
    }
}
