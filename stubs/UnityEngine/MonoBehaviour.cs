// Stand-in for UnityEngine.MonoBehaviour: a script component; StandInLoop calls its messages by reflection.
namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        // Lifecycle state the stand-in loop keeps: Awake run, Start run, OnEnable run (without OnDisable since).
        internal bool awoken, started, enableSent;
    }
}
