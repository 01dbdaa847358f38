// Stand-in for UnityEngine.GameObject: a named, activatable holder of components with a Transform.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        // Every live GameObject, in creation order (the frame loop and Camera.main walk it).
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            all.Add(this);
            transform = new Transform();
            Attach(transform);
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform { get; private set; }
        /// <summary>
        /// Any int is kept here, while Unity accepts only layers 0 to 31 and reports an error for
        /// others.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here, while Unity throws when the tag is not defined in the
        /// project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// This is a plain string comparison, while Unity also reports an error for a tag that is
        /// not defined.
        /// </summary>
        public bool CompareTag(string tag) => this.tag == tag;

        public bool activeSelf => active;

        public bool activeInHierarchy
        {
            get
            {
                var p = transform.parent;
                return active && !destroyed && (p == null || p.gameObject.activeInHierarchy);
            }
        }

        // Changing the active state runs OnEnable/OnDisable (and a pending Awake) below this object.
        public void SetActive(bool value)
        {
            if (value == active) return;
            bool was = activeInHierarchy;
            active = value;
            if (was != activeInHierarchy) StandInLoop.ActiveChanged(this, !was);
        }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Runs Awake and OnEnable at once when the object is active.
        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            StandInLoop.Added(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components)
                if (!c.destroyed && c is T t) return t;
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            foreach (var t in GetComponentsInChildren<T>(includeInactive)) return t;
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> into)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go.components)
                if (!c.destroyed && c is T t) into.Add(t);
            foreach (var child in go.transform.children) Collect(child.gameObject, includeInactive, into);
        }

        // The first on this object or its parents, among active objects.
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        // Destroys every component (OnDisable/OnDestroy) and then the children.
        internal override void DestroyCore()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyCore();
            foreach (var c in components.ToArray()) StandInLoop.Teardown(c);
            destroyed = true;
            all.Remove(this);
            transform.parent?.children.Remove(transform);
        }
    }
}
