// Stand-in for UnityEngine.Object: identity, name, destroyed-as-null, Destroy deferred to the frame's end.
namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        int instanceId = ++nextId;
        string ownName = "";
        internal bool destroyed;

        public virtual string name
        {
            get { return ownName; }
            set { ownName = value ?? ""; }
        }

        public HideFlags hideFlags { get; set; }

        public override int GetHashCode() => instanceId;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);

        public override string ToString() => name + " (" + GetType().FullName + ")";

        static bool Alive(Object o) => (object)o != null && !o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            if (!Alive(a) || !Alive(b)) return !Alive(a) && !Alive(b);
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => Alive(o);

        // Destroyed at the end of the current frame.
        public static void Destroy(Object obj)
        {
            if (Alive(obj)) StandInLoop.QueueDestroy(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (Alive(obj)) StandInLoop.DestroyNow(obj);
        }

        /// <summary>
        /// This does nothing here, while Unity moves the root object into a scene that survives
        /// scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        // Destroys this object's own parts; GameObject and Component override.
        internal virtual void DestroyCore() { destroyed = true; }

        // A shallow copy with its own identity (the base of Instantiate).
        internal Object ShallowCopy()
        {
            var copy = (Object)MemberwiseClone();
            copy.instanceId = ++nextId;
            copy.destroyed = false;
            return copy;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)StandInLoop.Clone(original, null, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)StandInLoop.Clone(original, parent, position, rotation);
    }

    [System.Flags]
    public enum HideFlags
    {
        HideAndDontSave = 61
    }
}
