// Stand-in for UnityEngine.RaycastCommand: one ray of a batched raycast (only its type is used here).
namespace UnityEngine
{
    public struct RaycastCommand
    {
    }
}
