// Stand-in for UnityEngine.RaycastHit: one ray hit (only its type is used here).
namespace UnityEngine
{
    public struct RaycastHit
    {
    }
}
