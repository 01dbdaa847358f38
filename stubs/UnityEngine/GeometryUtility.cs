// Stand-in for UnityEngine.GeometryUtility: frustum planes (left, right, bottom, top, near, far).
namespace UnityEngine
{
    public static class GeometryUtility
    {
        public static Plane[] CalculateFrustumPlanes(Camera camera)
            => CalculateFrustumPlanes(camera.projectionMatrix * camera.worldToCameraMatrix);

        // The planes of a world-to-clip matrix, normals pointing inward.
        public static Plane[] CalculateFrustumPlanes(Matrix4x4 worldToProjectionMatrix)
        {
            var m = worldToProjectionMatrix;
            var w = m.GetRow(3);
            var rows = new[] { w + m.GetRow(0), w - m.GetRow(0), w + m.GetRow(1), w - m.GetRow(1), w + m.GetRow(2), w - m.GetRow(2) };
            var planes = new Plane[6];
            for (int i = 0; i < 6; i++)
            {
                var r = rows[i];
                float len = new Vector3(r.x, r.y, r.z).magnitude;
                planes[i] = new Plane { normal = new Vector3(r.x, r.y, r.z) / len, distance = r.w / len };
            }
            return planes;
        }
    }
}
