// Stand-in for the Unity engine's Object base class, attributes and Resources (own code, written from the plug-in's callers).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type t) { m_Type0 = t; }
        public RequireComponent(Type t, Type t2) { m_Type0 = t; m_Type1 = t2; }
        public RequireComponent(Type t, Type t2, Type t3) { m_Type0 = t; m_Type1 = t2; m_Type2 = t3; }
    }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    public class Object
    {
        internal string m_name = "";
        internal bool m_destroyed;
        internal int m_instanceId;
        static int s_nextId;
        internal static ConditionalWeakTable<Object, object> s_all = new ConditionalWeakTable<Object, object>();

        public Object()
        {
            m_instanceId = -(++s_nextId) * 2;
            s_all.AddOrUpdate(this, null);
        }

        public string name { get => GetNameInternal(); set => SetNameInternal(value); }
        internal virtual string GetNameInternal() => m_name;
        internal virtual void SetNameInternal(string v) { m_name = v ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_instanceId;
        internal virtual bool IsAlive => !m_destroyed;

        public static implicit operator bool(Object o) => o is not null && o.IsAlive;
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null, bn = b is null;
            if (an && bn) return true;
            if (bn) return !a.IsAlive;
            if (an) return !b.IsAlive;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            return other == null && !IsAlive;
        }
        public override int GetHashCode() => m_instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, true, position, rotation);
        public static Object Instantiate(Object original) => Cloner.Clone(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => Cloner.Clone(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Cloner.Clone(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloner.Clone(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Cloner.Clone(original, parent, true, position, rotation);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!obj) return;
            EngineLoop.ScheduleDestroy(obj, Time.time + Math.Max(0f, t));
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored, so assets are destroyed like scene objects; Unity
        /// refuses to destroy an asset unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!obj) return;
            obj.DestroyNow();
        }
        internal virtual void DestroyNow() { m_destroyed = true; }
        internal virtual Object CloneAsset() => Cloner.CloneAssetGeneric(this);
        /// <summary>
        /// Does nothing, unlike Unity, which moves the object to a scene kept across loads;
        /// SceneManager.LoadScene here destroys no objects anyway.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => (T[])FindObjectsByType(typeof(T), findObjectsInactive, sortMode);
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => FindObjectsByType(type, FindObjectsInactive.Exclude, sortMode);
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive inactive, FindObjectsSortMode sortMode)
        {
            var list = new List<Object>();
            foreach (GameObject go in GameObject.AllInScene())
            {
                if (inactive == FindObjectsInactive.Exclude && !go.activeInHierarchy) continue;
                if (type.IsAssignableFrom(typeof(GameObject))) { list.Add(go); continue; }
                foreach (Component c in go.m_components)
                    if (type.IsInstanceOfType(c) && !c.m_destroyed) list.Add(c);
            }
            if (!typeof(Component).IsAssignableFrom(type) && !typeof(GameObject).IsAssignableFrom(type))
                foreach (var kv in s_all) if (type.IsInstanceOfType(kv.Key) && kv.Key.IsAlive && kv.Key is ScriptableObject) list.Add(kv.Key);
            if (sortMode == FindObjectsSortMode.InstanceID) list.Sort((a, b) => a.m_instanceId.CompareTo(b.m_instanceId));
            Array arr = Array.CreateInstance(type, list.Count);
            for (int i = 0; i < list.Count; i++) arr.SetValue(list[i], i);
            return (Object[])arr;
        }
        public static T FindObjectOfType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None);
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => FindObjectsOfTypeAll(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            var list = new List<Object>();
            foreach (var kv in Object.s_all) if (type.IsInstanceOfType(kv.Key) && kv.Key.IsAlive) list.Add(kv.Key);
            list.Sort((a, b) => b.m_instanceId.CompareTo(a.m_instanceId));
            return list.ToArray();
        }
        static readonly Dictionary<string, Object> s_builtin = new Dictionary<string, Object>();
        public static T GetBuiltinResource<T>(string path) where T : Object => (T)GetBuiltinResource(typeof(T), path);
        public static Object GetBuiltinResource(Type type, string path)
        {
            if (s_builtin.TryGetValue(type.Name + ":" + path, out Object o) && o) return o;
            Object r = null;
            if (type == typeof(Mesh)) r = Primitives.MeshFor(path);
            else if (type == typeof(Shader)) r = Shader.Find(path);
            if (r) s_builtin[type.Name + ":" + path] = r;
            return r;
        }
    }
}
