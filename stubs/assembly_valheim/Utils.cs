// Stand-in for the game's Utils (assembly_valheim): small math helpers, the main camera and its view.
using UnityEngine;

public static class Utils
{
    public static float DistanceSqr(Vector3 v0, Vector3 v1) => (v1 - v0).sqrMagnitude;

    public static int CompareFloats(float a, float b) => a.CompareTo(b);

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x, dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    // Stand-in only: how often the main camera was asked for.
    public static int MainCameraReads;

    public static Camera GetMainCamera()
    {
        MainCameraReads++;
        return Camera.main;
    }

    // The main camera's six frustum planes, or null without a camera.
    public static Plane[] GetMainCameraFrustumPlanes()
    {
        var camera = GetMainCamera();
        return camera != null ? GeometryUtility.CalculateFrustumPlanes(camera) : null;
    }

    // A sphere is outside when its centre lies more than its radius behind a plane.
    public static bool InsideMainCamera(BoundingSphere bounds)
    {
        var planes = GetMainCameraFrustumPlanes();
        if (planes == null)
            return false;
        foreach (var plane in planes)
            if (plane.GetDistanceToPoint(bounds.position) < -bounds.radius)
                return false;
        return true;
    }

    // Fractal noise of the point's x and z, 0 to 1: octaves of a smooth value noise, each at lacunarity times the
    // frequency and gain times the weight of the one before.
    public static float Fbm(Vector3 p, int octaves, float lacunarity, float gain)
    {
        float sum = 0f, weight = 1f, total = 0f, x = p.x, z = p.z;
        for (int i = 0; i < octaves; i++, weight *= gain, x *= lacunarity, z *= lacunarity)
        {
            int ix = Mathf.FloorToInt(x), iz = Mathf.FloorToInt(z);
            float tx = x - ix, tz = z - iz;
            tx = tx * tx * (3f - 2f * tx);
            tz = tz * tz * (3f - 2f * tz);
            float a = Hash(ix, iz), b = Hash(ix + 1, iz), c = Hash(ix, iz + 1), d = Hash(ix + 1, iz + 1);
            sum += weight * (a + (b - a) * tx + (c - a) * tz + (a - b - c + d) * tx * tz);
            total += weight;
        }
        return sum / total;
    }

    static float Hash(int x, int z)
    {
        uint h = (uint)(x * 374761393 + z * 668265263);
        h = (h ^ (h >> 13)) * 1274126177u;
        return (h ^ (h >> 16)) / 4294967295f;
    }
}
