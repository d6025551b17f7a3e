// Stand-in for the Unity engine's Instantiate: copies objects the way the engine's serialisation does (own code).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
#pragma warning disable SYSLIB0050

namespace UnityEngine
{
    internal static class Cloner
    {
        sealed class Map : Dictionary<Object, Object> { public Map() : base(ReferenceEqualityComparer.Instance) { } }

        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return CloneGameObject(go, parent, worldStays, pos, rot, out _);
            if (original is Component c)
            {
                CloneGameObject(c.m_gameObject, parent, worldStays, pos, rot, out Map map);
                return map[c];
            }
            if (original is ScriptableObject so)
            {
                var copy = (ScriptableObject)Create(so.GetType());
                CopyFields(so, copy, so.GetType(), new Map(), 0);
                copy.m_name = so.m_name + "(Clone)";
                copy.Wake();
                return copy;
            }
            Object asset = original.CloneAsset();
            asset.m_name = original.m_name + "(Clone)";
            return asset;
        }

        internal static object Create(Type t)
        {
            ConstructorInfo ctor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (ctor != null) return ctor.Invoke(null);
            object o = RuntimeHelpers.GetUninitializedObject(t);
            if (o is Object uo) { uo.m_instanceId = new Object().m_instanceId; Object.s_all.AddOrUpdate(uo, null); }
            return o;
        }

        internal static Object CloneAssetGeneric(Object src)
        {
            var copy = (Object)Create(src.GetType());
            CopyFields(src, copy, src.GetType(), new Map(), 0);
            return copy;
        }

        static GameObject CloneGameObject(GameObject src, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot, out Map map)
        {
            map = new Map();
            var pairs = new List<(Component src, Component dst)>();
            GameObject root = Build(src, null, map, pairs);
            foreach (var (s, d) in pairs)
            {
                if (s is Transform st) CopyTransform(st, (Transform)d, map);
                else CopyFields(s, d, s.GetType(), map, 0);
                if (s is Behaviour sb) ((Behaviour)d).m_enabled = sb.m_enabled;
            }
            root.m_name = src.m_name + "(Clone)";
            foreach (var (_, d) in pairs) d.OnAdded();
            foreach (var (_, d) in pairs) d.AfterClone();

            Transform rt = root.m_transform, s0 = src.m_transform;
            Vector3 wp = s0.position, ws = s0.lossyScale; Quaternion wr = s0.rotation;
            if (parent != null)
            {
                Transform.RemoveRoot(root);
                rt.m_parent = parent; parent.m_children.Add(rt);
            }
            if (pos.HasValue) { rt.position = pos.Value; rt.rotation = rot.Value; }
            else if (worldStays && parent != null)
            {
                rt.position = wp; rt.rotation = wr;
                Vector3 ps = parent.lossyScale;
                rt.m_localScale = new Vector3(ps.x != 0 ? ws.x / ps.x : 0, ps.y != 0 ? ws.y / ps.y : 0, ps.z != 0 ? ws.z / ps.z : 0);
            }
            rt.Touch();
            root.UpdateActive(parent == null || parent.m_gameObject.m_activeInHierarchy);
            return root;
        }

        static GameObject Build(GameObject src, Transform parent, Map map, List<(Component, Component)> pairs)
        {
            Transform t = (Transform)Component.Create(src.m_transform.GetType(), null, null);
            var go = new GameObject(src.m_name, t) { layer = src.layer, tag = src.tag };
            go.hideFlags = src.hideFlags;
            go.m_activeSelf = src.m_activeSelf;
            go.m_activeInHierarchy = false;
            map[src] = go;
            map[src.m_transform] = t;
            pairs.Add((src.m_transform, t));
            if (parent != null) { Transform.RemoveRoot(go); t.m_parent = parent; parent.m_children.Add(t); }
            foreach (Component c in src.m_components)
            {
                if (c.m_destroyed || c is Transform) continue;
                Component d = Component.Create(c.GetType(), go, c);
                go.m_components.Add(d);
                map[c] = d;
                pairs.Add((c, d));
            }
            foreach (Transform ch in src.m_transform.m_children)
                if (!ch.m_gameObject.m_destroyed) Build(ch.m_gameObject, t, map, pairs);
            return go;
        }

        static void CopyTransform(Transform s, Transform d, Map map)
        {
            d.m_localPosition = s.m_localPosition; d.m_localRotation = s.m_localRotation; d.m_localScale = s.m_localScale;
            if (s is RectTransform) CopyFields(s, d, s.GetType(), map, 0);
        }

        sealed class FieldPlan { public FieldInfo Field; public bool Plain; }
        static readonly Dictionary<Type, FieldPlan[]> s_plans = new Dictionary<Type, FieldPlan[]>();
        static readonly Dictionary<Type, bool> s_plain = new Dictionary<Type, bool>();
        static readonly Dictionary<Type, bool> s_serializable = new Dictionary<Type, bool>();
        static readonly Assembly s_engine = typeof(Object).Assembly;

        static bool IsEngine(Type t) => t.Assembly == s_engine;
        static bool IsStop(Type t) => t == typeof(object) || t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour)
            || t == typeof(MonoBehaviour) || t == typeof(Transform) || t == typeof(ScriptableObject) || t == typeof(ValueType);

        static FieldPlan[] PlanFor(Type type)
        {
            if (s_plans.TryGetValue(type, out FieldPlan[] plan)) return plan;
            var list = new List<FieldPlan>();
            for (Type x = type; x != null && !IsStop(x); x = x.BaseType)
            {
                bool engine = IsEngine(x);
                foreach (FieldInfo f in x.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if ((f.Attributes & FieldAttributes.NotSerialized) != 0 || f.IsLiteral) continue;
                    if (!engine && (f.IsInitOnly || !(f.IsPublic || f.IsDefined(typeof(SerializeField), false)))) continue;
                    if (!Serializable(f.FieldType, engine)) continue;
                    list.Add(new FieldPlan { Field = f, Plain = IsPlain(f.FieldType) });
                }
            }
            plan = list.ToArray();
            s_plans[type] = plan;
            return plan;
        }

        static bool IsPlain(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (!t.IsValueType) return false;
            if (s_plain.TryGetValue(t, out bool p)) return p;
            s_plain[t] = true;
            p = true;
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) if (!IsPlain(f.FieldType)) { p = false; break; }
            s_plain[t] = p;
            return p;
        }

        static bool Serializable(Type t, bool engine)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsPointer || t.IsByRef) return false;
            if (t.IsArray) return t.GetArrayRank() == 1 && Elem(t.GetElementType(), engine);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Elem(t.GetGenericArguments()[0], engine);
            if (engine && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>)) return t.GetGenericArguments()[0].IsValueType || t.GetGenericArguments()[0] == typeof(string);
            if (t.IsValueType && IsEngine(t)) return true;
            if (t.IsInterface || t.IsAbstract || t.ContainsGenericParameters) return false;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>)) return false;
            if (s_serializable.TryGetValue(t, out bool s)) return s;
            s = ((t.Attributes & TypeAttributes.Serializable) != 0 || t.IsEnum || IsEngine(t)) && (t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null || IsEngine(t))
                && t.Namespace != "System" && !(t.Namespace ?? "").StartsWith("System.");
            s_serializable[t] = s;
            return s;
        }
        static bool Elem(Type e, bool engine) => !(e.IsArray || (e.IsGenericType && e.GetGenericTypeDefinition() == typeof(List<>))) && Serializable(e, engine);

        internal static void CopyFields(object src, object dst, Type type, IDictionary<Object, Object> map, int depth)
        {
            foreach (FieldPlan p in PlanFor(type))
            {
                object v = p.Field.GetValue(src);
                p.Field.SetValue(dst, p.Plain ? v : CopyValue(v, p.Field.FieldType, map, depth));
            }
        }

        static object CopyValue(object v, Type declared, IDictionary<Object, Object> map, int depth)
        {
            // A null field of a serializable class stays null in the copy, whereas Unity's
            // serializer fills such a field with a new instance.
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out Object m) ? m : o;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string) return v;
            if (depth > 10) return null;
            if (v is Array a)
            {
                Type et = t.GetElementType();
                Array r = Array.CreateInstance(et, a.Length);
                if (IsPlain(et)) Array.Copy(a, r, a.Length);
                else for (int i = 0; i < a.Length; i++) r.SetValue(CopyValue(a.GetValue(i), et, map, depth + 1), i);
                return r;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type et = t.GetGenericArguments()[0];
                var r = (IList)Activator.CreateInstance(t);
                bool plain = IsPlain(et);
                foreach (object e in (IList)v) r.Add(plain ? e : CopyValue(e, et, map, depth + 1));
                return r;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                var r = (IDictionary)Activator.CreateInstance(t);
                Type vt = t.GetGenericArguments()[1];
                foreach (DictionaryEntry e in (IDictionary)v) r[e.Key] = CopyValue(e.Value, vt, map, depth + 1);
                return r;
            }
            if (t.IsValueType && IsPlain(t)) return v;
            // The copy takes the value's runtime type, so a derived instance in a field of a base
            // type keeps its derived fields. Unity's serializer, without SerializeReference,
            // stores such a value as the declared type.
            object copy = t.IsValueType ? Activator.CreateInstance(t) : Create(t);
            CopyFields(v, copy, t, map, depth + 1);
            return copy;
        }
    }
}
