// Stand-in for UnityEngine.Collider: a collision shape on a GameObject (no physics runs).
namespace UnityEngine
{
    public class Collider : Component
    {
    }
}
