// Stand-in for UnityEngine.Physics: the physics settings the plug-in switches (no simulation).
namespace UnityEngine
{
    public static class Physics
    {
        public static bool reuseCollisionCallbacks { get; set; }
    }
}
