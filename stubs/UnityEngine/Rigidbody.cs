// Stand-in for UnityEngine.Rigidbody: a physics body's velocity (there is no simulation).
namespace UnityEngine
{
    public sealed class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
    }
}
