// Stand-in for UnityEngine.Behaviour: a component that can be switched on and off (OnEnable/OnDisable).
namespace UnityEngine
{
    public class Behaviour : Component
    {
        bool on = true;

        public bool enabled
        {
            get { return on; }
            set
            {
                if (value == on) return;
                on = value;
                StandInLoop.EnabledChanged(this);
            }
        }

        public bool isActiveAndEnabled => on && !destroyed && gameObject != null && gameObject.activeInHierarchy;
    }
}
