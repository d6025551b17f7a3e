// Stand-in for the Unity engine's GameObject (own code, written from the plug-in's callers).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }
    public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        internal bool m_activeSelf = true;
        internal bool m_activeInHierarchy;
        internal bool m_destroying;
        internal static readonly List<GameObject> s_roots = new List<GameObject>();
        /// <summary>
        /// Any int is stored here. Unity accepts only layers 0 to 31 and logs an error for others.
        /// </summary>
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            m_name = name ?? "";
            bool rect = components != null && components.Contains(typeof(RectTransform));
            m_transform = rect ? new RectTransform() : new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            s_roots.Add(this);
            m_activeInHierarchy = true;
            if (components != null)
                foreach (Type t in components) if (t != typeof(Transform) && t != typeof(RectTransform)) AddComponent(t);
        }
        internal GameObject(string name, Transform transform)
        {
            m_name = name ?? "";
            m_transform = transform; transform.m_gameObject = this;
            m_components.Add(transform);
            s_roots.Add(this);
        }

        public GameObject gameObject => this;
        public Transform transform => m_transform;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeInHierarchy && !m_destroyed;
        /// <summary>
        /// This always returns the active scene. Unity returns the scene the object belongs to.
        /// </summary>
        public SceneManagement.Scene scene => SceneManagement.SceneManager.GetActiveScene();
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (m_destroyed || m_activeSelf == value) return;
            m_activeSelf = value;
            Transform p = m_transform.m_parent;
            UpdateActive(p == null || p.m_gameObject.m_activeInHierarchy);
        }

        internal void UpdateActive(bool parentActive)
        {
            bool now = m_activeSelf && parentActive && !m_destroyed;
            bool was = m_activeInHierarchy;
            m_activeInHierarchy = now;
            if (now && !was)
            {
                foreach (Component c in m_components.ToArray())
                {
                    if (!m_activeInHierarchy) break;
                    if (!c.m_destroyed) c.OnGameObjectActivated();
                }
            }
            else if (!now && was)
            {
                foreach (Component c in m_components.ToArray()) if (!c.m_destroyed) c.OnGameObjectDeactivated();
            }
            if (now != was)
                foreach (Transform ch in m_transform.m_children.ToArray())
                    if (ch.m_parent == m_transform) ch.m_gameObject.UpdateActive(m_activeInHierarchy);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (m_destroyed) throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
            if (type == typeof(Transform)) return m_transform;
            if (type == typeof(RectTransform)) return m_transform as RectTransform ?? ReplaceTransform();
            if (type.IsAbstract || !typeof(Component).IsAssignableFrom(type)) { Debug.LogError("AddComponent asking for invalid type " + type); return null; }
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type t in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (t != null && !t.IsAbstract && GetComponent(t) == null) AddComponent(t);
            Component c = Component.Create(type, this, null);
            m_components.Add(c);
            c.OnAdded();
            if (m_activeInHierarchy) c.OnGameObjectActivated();
            return c;
        }

        // A plain Transform becomes a RectTransform in place, keeping its place in the hierarchy.
        RectTransform ReplaceTransform()
        {
            Transform old = m_transform;
            var rt = new RectTransform { m_gameObject = this, m_localPosition = old.m_localPosition, m_localRotation = old.m_localRotation, m_localScale = old.m_localScale, m_parent = old.m_parent };
            rt.m_children.AddRange(old.m_children);
            foreach (Transform c in rt.m_children) c.m_parent = rt;
            if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = rt;
            m_components[m_components.IndexOf(old)] = rt;
            m_transform = rt; rt.Touch();
            old.m_children.Clear(); old.m_parent = null; old.m_destroyed = true;
            return rt;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components) if (!c.m_destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public Component GetComponent(string type)
        {
            foreach (Component c in m_components) if (!c.m_destroyed && c.GetType().Name == type) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed && c is T).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public Component[] GetComponents(Type type) => m_components.Where(c => !c.m_destroyed && type.IsInstanceOfType(c)).ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            foreach (GameObject go in Walk(includeInactive))
                foreach (Component c in go.m_components) if (!c.m_destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var r = new List<T>();
            foreach (GameObject go in Walk(includeInactive))
                foreach (Component c in go.m_components) if (!c.m_destroyed && c is T t) r.Add(t);
            return r.ToArray();
        }
        public void GetComponentsInChildren<T>(List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(false)); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var r = new List<Component>();
            foreach (GameObject go in Walk(includeInactive))
                foreach (Component c in go.m_components) if (!c.m_destroyed && type.IsInstanceOfType(c)) r.Add(c);
            return r.ToArray();
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                if (!includeInactive && !t.m_gameObject.activeInHierarchy) continue;
                foreach (Component c in t.m_gameObject.m_components) if (!c.m_destroyed && type.IsInstanceOfType(c)) return c;
            }
            return null;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var r = new List<T>();
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                if (!includeInactive && !t.m_gameObject.activeInHierarchy) continue;
                foreach (Component c in t.m_gameObject.m_components) if (!c.m_destroyed && c is T x) r.Add(x);
            }
            return r.ToArray();
        }

        // Pre-order walk of this object and its descendants; inactive branches skipped unless asked.
        internal IEnumerable<GameObject> Walk(bool includeInactive)
        {
            if (m_destroyed || (!includeInactive && !activeInHierarchy)) yield break;
            var stack = new Stack<Transform>();
            stack.Push(m_transform);
            while (stack.Count > 0)
            {
                Transform t = stack.Pop();
                GameObject go = t.m_gameObject;
                if (go.m_destroyed || (!includeInactive && !go.m_activeSelf)) continue;
                yield return go;
                for (int i = t.m_children.Count - 1; i >= 0; i--) stack.Push(t.m_children[i]);
            }
        }

        internal static IEnumerable<GameObject> AllInScene()
        {
            foreach (GameObject root in s_roots.ToArray())
                if (!root.m_destroyed) foreach (GameObject go in root.Walk(true)) yield return go;
        }

        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);
        /// <summary>
        /// The options argument is ignored, so nothing is logged when no component has the method.
        /// In Unity, RequireReceiver logs an error in that case.
        /// </summary>
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            foreach (Component c in m_components.ToArray())
                if (c is MonoBehaviour mb && !mb.m_destroyed) Messages.Send(mb, methodName, value);
        }
        public void BroadcastMessage(string methodName) => BroadcastMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void BroadcastMessage(string methodName, object parameter) => BroadcastMessage(methodName, parameter, SendMessageOptions.RequireReceiver);
        public void BroadcastMessage(string methodName, SendMessageOptions options) => BroadcastMessage(methodName, null, options);
        public void BroadcastMessage(string methodName, object parameter, SendMessageOptions options)
        {
            foreach (GameObject go in Walk(false).ToArray()) go.SendMessage(methodName, parameter, options);
        }

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (name.Contains('/'))
            {
                string[] parts = name.TrimStart('/').Split(new[] { '/' }, 2);
                foreach (GameObject root in s_roots)
                    if (!root.m_destroyed && root.activeInHierarchy && root.m_name == parts[0])
                    {
                        Transform t = parts.Length > 1 ? root.m_transform.Find(parts[1]) : root.m_transform;
                        if (t != null && t.m_gameObject.activeInHierarchy) return t.m_gameObject;
                    }
                return null;
            }
            foreach (GameObject go in AllInScene()) if (go.activeInHierarchy && go.m_name == name) return go;
            return null;
        }
        public static GameObject FindWithTag(string tag) => AllInScene().FirstOrDefault(g => g.activeInHierarchy && g.tag == tag);

        public static GameObject CreatePrimitive(PrimitiveType type) => Primitives.Create(type);

        internal override void DestroyNow()
        {
            if (m_destroyed || m_destroying) return;
            var all = Walk(true).ToList();
            foreach (GameObject go in all) go.m_destroying = true;
            Transform p = m_transform.m_parent;
            if (m_activeInHierarchy)
            {
                foreach (GameObject go in all)
                {
                    go.m_activeInHierarchy = false;
                    foreach (Component c in go.m_components.ToArray()) if (!c.m_destroyed) c.OnGameObjectDeactivated();
                }
            }
            foreach (GameObject go in all)
                foreach (Component c in go.m_components.ToArray()) if (!c.m_destroyed) c.OnDestroying();
            if (p != null) p.m_children.Remove(m_transform);
            s_roots.Remove(this);
            foreach (GameObject go in all)
            {
                foreach (Component c in go.m_components) c.MarkDestroyed();
                go.m_destroyed = true;
                go.m_activeInHierarchy = false;
            }
        }
    }

    public class MissingReferenceException : Exception { public MissingReferenceException(string message) : base(message) { } }
}
