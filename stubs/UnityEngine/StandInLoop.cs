// Stand-in only (not Unity API): the engine's player loop. Frame() runs one frame; the Object
// lifetime calls (Awake/OnEnable/OnDisable/OnDestroy, deferred Destroy, Instantiate) live here.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class StandInLoop
    {
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static readonly List<Object> pendingDestroys = new List<Object>();

        // Runs after LateUpdate and before the deferred destroys (the place of rendering).
        public static event Action Rendering;

        // One frame: Time advances; Start for components not yet started, then FixedUpdate, Update and
        // LateUpdate on live, enabled components of active GameObjects; then the Destroy()ed objects go.
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            Input.NextFrame();
            var scripts = new List<MonoBehaviour>();
            foreach (var go in GameObject.all.ToArray())
                foreach (var c in go.components.ToArray())
                    if (c is MonoBehaviour m) scripts.Add(m);
            foreach (var m in scripts)
                if (Live(m) && !m.started)
                {
                    m.started = true;
                    Send(m, "Start");
                }
            foreach (var step in new[] { "FixedUpdate", "Update", "LateUpdate" })
                foreach (var m in scripts)
                    if (m.started && Live(m)) Send(m, step);
            Rendering?.Invoke();
            DestroyPending();
        }

        static bool Live(MonoBehaviour m) => m.awoken && m.isActiveAndEnabled;

        // Calls a message method (any access, declared on the type or a base) if the script has one.
        internal static void Send(MonoBehaviour m, string message)
        {
            var type = m.GetType();
            if (!messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            if (method == null) return;
            try
            {
                method.Invoke(m, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        // A component just added: Awake and OnEnable at once when its GameObject is active.
        internal static void Added(Component c)
        {
            if (c is MonoBehaviour m && c.gameObject.activeInHierarchy) Wake(m);
        }

        static void Wake(MonoBehaviour m)
        {
            if (!m.awoken)
            {
                m.awoken = true;
                Send(m, "Awake");
            }
            if (m.isActiveAndEnabled && !m.enableSent)
            {
                m.enableSent = true;
                Send(m, "OnEnable");
            }
        }

        static void Sleep(MonoBehaviour m)
        {
            if (!m.enableSent) return;
            m.enableSent = false;
            Send(m, "OnDisable");
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (!(b is MonoBehaviour m) || b.destroyed || !b.gameObject.activeInHierarchy) return;
            if (b.enabled) Wake(m);
            else Sleep(m);
        }

        // The GameObject's activeInHierarchy changed: wake or sleep its scripts and those of active children.
        internal static void ActiveChanged(GameObject go, bool nowActive)
        {
            foreach (var c in go.components.ToArray())
                if (c is MonoBehaviour m && !m.destroyed)
                {
                    if (nowActive) Wake(m);
                    else Sleep(m);
                }
            foreach (var child in go.transform.children.ToArray())
                if (child.gameObject.activeSelf) ActiveChanged(child.gameObject, nowActive);
        }

        // Removes a component: OnDisable if it was on, OnDestroy if it had woken.
        internal static void Teardown(Component c)
        {
            if (c is MonoBehaviour m)
            {
                Sleep(m);
                if (m.awoken) Send(m, "OnDestroy");
            }
            c.destroyed = true;
            c.gameObject.components.Remove(c);
        }

        internal static void QueueDestroy(Object obj)
        {
            if (!pendingDestroys.Contains(obj)) pendingDestroys.Add(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj.destroyed) obj.DestroyCore();
        }

        // Destroys every queued object, including those queued by OnDestroy meanwhile.
        static void DestroyPending()
        {
            while (pendingDestroys.Count > 0)
            {
                var obj = pendingDestroys[0];
                pendingDestroys.RemoveAt(0);
                DestroyNow(obj);
            }
        }

        // Instantiate: copies a GameObject tree (components shallow-copied), places it, then wakes it.
        internal static Object Clone(Object original, Transform parent, Vector3? position, Quaternion rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) return original.ShallowCopy();
            var copy = CopyTree(source, parent);
            copy.name = source.name + "(Clone)";
            if (position.HasValue) copy.transform.SetPositionAndRotation(position.Value, rotation);
            if (copy.activeInHierarchy) ActiveChanged(copy, true);
            if (original is GameObject) return copy;
            int index = source.components.IndexOf((Component)original);
            return copy.components[index];
        }

        static GameObject CopyTree(GameObject source, Transform parent)
        {
            var copy = new GameObject(source.name);
            copy.layer = source.layer;
            copy.tag = source.tag;
            if (!source.activeSelf) copy.SetActive(false);
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (var c in source.components)
            {
                if (c is Transform) continue;
                var cc = (Component)c.ShallowCopy();
                if (cc is MonoBehaviour m) m.awoken = m.started = m.enableSent = false;
                copy.Attach(cc);
            }
            foreach (var child in source.transform.children) CopyTree(child.gameObject, copy.transform);
            return copy;
        }
    }
}
