// Stand-in for UnityEngine.Plane: a plane by unit normal and distance (dot(normal, p) + distance = 0).
namespace UnityEngine
{
    public struct Plane
    {
        public Vector3 normal { get; set; }
        public float distance { get; set; }

        public float GetDistanceToPoint(Vector3 point) => Vector3.Dot(normal, point) + distance;

        public override string ToString() => $"(normal:{normal}, distance:{distance:F2})";
    }
}
