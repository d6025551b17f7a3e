// Stand-in for the Unity engine's Component, Behaviour, MonoBehaviour and ScriptableObject (own code, written from the plug-in's callers).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_gameObject;

        internal static Component Create(Type type, GameObject go, Component source)
        {
            var c = (Component)RuntimeHelpers.GetUninitializedObject(type);
            c.m_gameObject = go;
            ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (ctor == null) throw new MissingMethodException(type.FullName + " has no parameterless constructor");
            ctor.Invoke(c, null);
            return c;
        }

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.m_transform;
        public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }
        internal override string GetNameInternal() => m_gameObject != null ? m_gameObject.m_name : m_name;
        internal override void SetNameInternal(string v) { if (m_gameObject != null) m_gameObject.m_name = v ?? ""; else m_name = v ?? ""; }
        internal override bool IsAlive => !m_destroyed && m_gameObject is not null && !m_gameObject.m_destroyed;
        public bool CompareTag(string t) => m_gameObject.tag == t;

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public Component GetComponent(string type) => m_gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_gameObject.GetComponents(results);
        public Component[] GetComponents(Type type) => m_gameObject.GetComponents(type);
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type t, bool includeInactive = false) => m_gameObject.GetComponentInChildren(t, includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => m_gameObject.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_gameObject.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type t, bool includeInactive = false) => m_gameObject.GetComponentsInChildren(t, includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type t, bool includeInactive = false) => m_gameObject.GetComponentInParent(t, includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string methodName) => m_gameObject.SendMessage(methodName);
        public void SendMessage(string methodName, object value) => m_gameObject.SendMessage(methodName, value);
        public void SendMessage(string methodName, object value, SendMessageOptions options) => m_gameObject.SendMessage(methodName, value, options);
        public void BroadcastMessage(string methodName) => m_gameObject.BroadcastMessage(methodName);
        public void BroadcastMessage(string methodName, object parameter) => m_gameObject.BroadcastMessage(methodName, parameter);
        public void BroadcastMessage(string methodName, object parameter, SendMessageOptions options) => m_gameObject.BroadcastMessage(methodName, parameter, options);
        public void BroadcastMessage(string methodName, SendMessageOptions options) => m_gameObject.BroadcastMessage(methodName, options);

        // Engine hooks: registration when attached, activity changes, destruction.
        internal virtual void OnAdded() { }
        internal virtual void OnGameObjectActivated() { }
        internal virtual void OnGameObjectDeactivated() { }
        internal virtual void OnDestroying() { }
        internal virtual void MarkDestroyed() { m_destroyed = true; }
        internal virtual void AfterClone() { }

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            if (this is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            if (m_gameObject.m_activeInHierarchy) OnGameObjectDeactivated();
            OnDestroying();
            m_gameObject.m_components.Remove(this);
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set { if (m_enabled == value) return; m_enabled = value; OnEnabledChanged(); }
        }
        internal virtual void OnEnabledChanged() { }
        public virtual bool isActiveAndEnabled => m_enabled && m_gameObject is not null && m_gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_started, m_enabledActive, m_registered;
        internal int m_seq;
        internal Messages.Info m_info;

        public override bool isActiveAndEnabled => m_enabledActive && !m_destroyed;
        public static void print(object message) => Debug.Log(message);

        internal override void OnAdded() { EngineLoop.Register(this); }
        internal override void OnGameObjectActivated()
        {
            if (!m_awoken)
            {
                m_awoken = true;
                Messages.Call(this, m_info.Awake);
                if (m_destroyed || !m_gameObject.m_activeInHierarchy) return;
            }
            if (m_enabled && !m_enabledActive) Enable();
        }
        void Enable()
        {
            m_enabledActive = true;
            Messages.Call(this, m_info.OnEnable);
            if (!m_started) EngineLoop.QueueStart(this);
        }
        internal override void OnGameObjectDeactivated()
        {
            if (m_enabledActive) { m_enabledActive = false; Messages.Call(this, m_info.OnDisable); }
            EngineLoop.StopCoroutines(this, null);
        }
        internal override void OnEnabledChanged()
        {
            if (!m_awoken || m_destroyed || !m_gameObject.m_activeInHierarchy) return;
            if (m_enabled && !m_enabledActive) Enable();
            else if (!m_enabled && m_enabledActive) { m_enabledActive = false; Messages.Call(this, m_info.OnDisable); }
        }
        internal override void OnDestroying()
        {
            EngineLoop.StopCoroutines(this, null);
            EngineLoop.CancelInvokes(this, null);
            if (m_awoken) Messages.Call(this, m_info.OnDestroy);
        }
        internal override void MarkDestroyed()
        {
            m_destroyed = true;
            m_enabledActive = false;
            EngineLoop.Unregister(this);
        }

        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine, null);
        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
        public Coroutine StartCoroutine(string methodName, object value)
        {
            MethodInfo mi = Messages.Find(GetType(), methodName, value);
            if (mi == null) { Debug.LogError("Coroutine '" + methodName + "' couldn't be started!"); return null; }
            var e = mi.Invoke(this, mi.GetParameters().Length == 0 ? null : new[] { value }) as IEnumerator;
            return e == null ? null : EngineLoop.StartCoroutine(this, e, methodName);
        }
        public void StopCoroutine(IEnumerator routine) { if (routine != null) EngineLoop.StopCoroutines(this, c => c.m_root == routine); }
        public void StopCoroutine(Coroutine routine) { if (routine != null) EngineLoop.StopCoroutines(this, c => c == routine); }
        public void StopCoroutine(string methodName) => EngineLoop.StopCoroutines(this, c => c.m_method == methodName);
        public void StopAllCoroutines() => EngineLoop.StopCoroutines(this, null);

        public void Invoke(string methodName, float time) => EngineLoop.AddInvoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => EngineLoop.AddInvoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => EngineLoop.CancelInvokes(this, null);
        public void CancelInvoke(string methodName) => EngineLoop.CancelInvokes(this, methodName ?? "");
        public bool IsInvoking() => EngineLoop.IsInvoking(this, null);
        public bool IsInvoking(string methodName) => EngineLoop.IsInvoking(this, methodName ?? "");
    }

    public class ScriptableObject : Object
    {
        public ScriptableObject() { }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.Wake();
            return so;
        }
        public static ScriptableObject CreateInstance(string className)
        {
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                foreach (Type t in SafeTypes(a)) if (t.Name == className && typeof(ScriptableObject).IsAssignableFrom(t)) return CreateInstance(t);
            return null;
        }
        static Type[] SafeTypes(Assembly a) { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return Array.FindAll(e.Types, t => t != null); } }
        internal void Wake()
        {
            Messages.CallByName(this, "Awake");
            Messages.CallByName(this, "OnEnable");
        }
        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            Messages.CallByName(this, "OnDisable");
            Messages.CallByName(this, "OnDestroy");
            m_destroyed = true;
        }
    }

    // Finds and calls message methods (Awake, Update, OnTriggerEnter ...) by name, private ones included.
    internal static class Messages
    {
        internal sealed class Info
        {
            public MethodInfo Awake, Start, Update, LateUpdate, FixedUpdate, OnEnable, OnDisable, OnDestroy, OnTriggerEnter, OnTriggerExit, OnTriggerStay;
            public int Order;
        }
        static readonly Dictionary<Type, Info> s_infos = new Dictionary<Type, Info>();
        static readonly Dictionary<(Type, string, Type), MethodInfo> s_named = new Dictionary<(Type, string, Type), MethodInfo>();
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static Info For(Type t)
        {
            if (s_infos.TryGetValue(t, out Info i)) return i;
            var c = typeof(Collider);
            i = new Info
            {
                Awake = Lookup(t, "Awake", null), Start = Lookup(t, "Start", null), Update = Lookup(t, "Update", null),
                LateUpdate = Lookup(t, "LateUpdate", null), FixedUpdate = Lookup(t, "FixedUpdate", null),
                OnEnable = Lookup(t, "OnEnable", null), OnDisable = Lookup(t, "OnDisable", null), OnDestroy = Lookup(t, "OnDestroy", null),
                OnTriggerEnter = Lookup(t, "OnTriggerEnter", c), OnTriggerExit = Lookup(t, "OnTriggerExit", c), OnTriggerStay = Lookup(t, "OnTriggerStay", c),
            };
            var attr = (DefaultExecutionOrder)Attribute.GetCustomAttribute(t, typeof(DefaultExecutionOrder), true);
            i.Order = attr != null ? attr.order : 0;
            s_infos[t] = i;
            return i;
        }

        // A method of that name on the type or its bases (below the engine's own classes) taking no argument or one of argType.
        static MethodInfo Lookup(Type t, string name, Type argType)
        {
            for (Type x = t; x != null && x != typeof(MonoBehaviour) && x != typeof(Behaviour) && x != typeof(Component) && x != typeof(ScriptableObject) && x != typeof(Object); x = x.BaseType)
            {
                foreach (MethodInfo m in x.GetMethods(Flags))
                {
                    if (m.Name != name || m.IsGenericMethodDefinition) continue;
                    ParameterInfo[] p = m.GetParameters();
                    if (p.Length == 0 && argType == null) return m;
                    if (p.Length == 1 && argType != null && p[0].ParameterType.IsAssignableFrom(argType)) return m;
                }
            }
            return null;
        }

        internal static MethodInfo Find(Type t, string name, object arg)
        {
            Type at = arg?.GetType();
            var key = (t, name, at);
            if (s_named.TryGetValue(key, out MethodInfo mi)) return mi;
            mi = null;
            for (Type x = t; x != null && mi == null && x != typeof(object); x = x.BaseType)
            {
                foreach (MethodInfo m in x.GetMethods(Flags))
                {
                    if (m.Name != name || m.IsGenericMethodDefinition) continue;
                    ParameterInfo[] p = m.GetParameters();
                    if (p.Length == 0) { mi = m; if (arg == null) break; }
                    else if (p.Length == 1 && (arg == null ? !p[0].ParameterType.IsValueType : p[0].ParameterType.IsInstanceOfType(arg))) { mi = m; break; }
                }
            }
            s_named[key] = mi;
            return mi;
        }

        internal static object Call(Object target, MethodInfo m, object arg = null)
        {
            if (m == null) return null;
            try
            {
                object r = m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, m.GetParameters().Length == 0 ? null : new[] { arg }, null);
                // Any IEnumerator returned by Awake, OnEnable or Start is started here as a
                // coroutine on the MonoBehaviour. In Unity only Start may act as a coroutine;
                // Awake and OnEnable cannot.
                if (r is IEnumerator e && target is MonoBehaviour mb && (m.Name == "Start" || m.Name == "Awake" || m.Name == "OnEnable")) mb.StartCoroutine(e);
                return r;
            }
            catch (Exception ex) { Debug.LogException(ex, target); return null; }
        }
        internal static void CallByName(Object target, string name) => Call(target, Find(target.GetType(), name, null));
        internal static void Send(MonoBehaviour mb, string name, object arg) => Call(mb, Find(mb.GetType(), name, arg), arg);
    }
}
