// Stand-in for the Unity engine's Transform and RectTransform (own code, written from the plug-in's callers).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World = 0, Self = 1 }

    public class Transform : Component, IEnumerable
    {
        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        internal Transform() { }

        // Stamps let colliders keep their world shape until something on their parent chain changes.
        internal int m_stamp;
        static int s_clock;
        internal void Touch() => m_stamp = ++s_clock;
        public Vector3 localPosition { get => m_localPosition; set { m_localPosition = value; Touch(); } }
        public Quaternion localRotation { get => m_localRotation; set { m_localRotation = Quaternion.Normalize(value); Touch(); } }
        public Vector3 localScale { get => m_localScale; set { m_localScale = value; Touch(); } }
        public Vector3 localEulerAngles { get => m_localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        /// <summary>
        /// No setter or reparenting here ever sets this flag, unlike Unity, which sets hasChanged
        /// to true whenever the transform is modified.
        /// </summary>
        public bool hasChanged { get; set; } = true;

        public Vector3 position
        {
            get => m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get { Quaternion q = m_localRotation; for (Transform t = m_parent; t != null; t = t.m_parent) q = t.m_localRotation * q; return q; }
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale
        {
            get
            {
                if (m_parent == null) return m_localScale;
                Matrix4x4 m = Matrix4x4.Rotate(Quaternion.Inverse(rotation)) * localToWorldMatrix;
                return new Vector3(m.m00, m.m11, m.m22);
            }
        }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Matrix4x4 localToWorldMatrix
        {
            get { Matrix4x4 m = Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale); return m_parent == null ? m : m_parent.localToWorldMatrix * m; }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 p)
        {
            for (Transform t = this; t != null; t = t.m_parent) p = t.m_localRotation * Vector3.Scale(t.m_localScale, p) + t.m_localPosition;
            return p;
        }
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (m_parent != null) p = m_parent.InverseTransformPoint(p);
            p = Quaternion.Inverse(m_localRotation) * (p - m_localPosition);
            return new Vector3(Div(p.x, m_localScale.x), Div(p.y, m_localScale.y), Div(p.z, m_localScale.z));
        }
        public Vector3 InverseTransformPoint(float x, float y, float z) => InverseTransformPoint(new Vector3(x, y, z));
        static float Div(float a, float b) => b == 0f ? 0f : a / b;
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 TransformDirection(float x, float y, float z) => rotation * new Vector3(x, y, z);
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 InverseTransformDirection(float x, float y, float z) => InverseTransformDirection(new Vector3(x, y, z));
        public Vector3 TransformVector(Vector3 v)
        {
            for (Transform t = this; t != null; t = t.m_parent) v = t.m_localRotation * Vector3.Scale(t.m_localScale, v);
            return v;
        }
        public Vector3 InverseTransformVector(Vector3 v)
        {
            if (m_parent != null) v = m_parent.InverseTransformVector(v);
            v = Quaternion.Inverse(m_localRotation) * v;
            return new Vector3(Div(v.x, m_localScale.x), Div(v.y, m_localScale.y), Div(v.z, m_localScale.z));
        }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { localPosition = p; localRotation = r; }
        public void GetPositionAndRotation(out Vector3 p, out Quaternion r) { p = position; r = rotation; }
        public void GetLocalPositionAndRotation(out Vector3 p, out Quaternion r) { p = m_localPosition; r = m_localRotation; }
        public void Translate(Vector3 v) => Translate(v, Space.Self);
        public void Translate(Vector3 v, Space relativeTo) { position += relativeTo == Space.World ? v : TransformDirection(v); }
        public void Translate(float x, float y, float z) => Translate(new Vector3(x, y, z), Space.Self);
        public void Translate(float x, float y, float z, Space relativeTo) => Translate(new Vector3(x, y, z), relativeTo);
        public void Translate(Vector3 v, Transform relativeTo) { position += relativeTo != null ? relativeTo.TransformDirection(v) : v; }
        public void Rotate(Vector3 euler) => Rotate(euler, Space.Self);
        public void Rotate(Vector3 euler, Space relativeTo)
        {
            Quaternion q = Quaternion.Euler(euler);
            if (relativeTo == Space.Self) localRotation = m_localRotation * q; else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z), Space.Self);
        public void Rotate(float x, float y, float z, Space relativeTo) => Rotate(new Vector3(x, y, z), relativeTo);
        public void Rotate(Vector3 axis, float angle) => Rotate(axis, angle, Space.Self);
        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            if (relativeTo == Space.Self) localRotation = m_localRotation * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }
        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Transform target, Vector3 worldUp) => LookAt(target.position, worldUp);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude > 1E-12f) rotation = Quaternion.LookRotation(d, worldUp);
        }

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
        public int childCount => m_children.Count;
        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_children.Count) throw new UnityException("Transform child out of bounds");
            return m_children[index];
        }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == m_parent) return;
            if (p is not null && (p.m_destroyed || p.IsChildOf(this)))
            {
                if (p.IsChildOf(this)) Debug.LogError("Cannot set the parent of " + name + " to a child of its own.");
                return;
            }
            Vector3 wp = default, ws = default; Quaternion wr = default;
            if (worldPositionStays) { wp = position; wr = rotation; ws = lossyScale; }
            if (m_parent != null) m_parent.m_children.Remove(this);
            else RemoveRoot(m_gameObject);
            m_parent = p;
            if (p != null) p.m_children.Add(this); else GameObject.s_roots.Add(m_gameObject);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                if (p == null) m_localScale = ws;
                else { Vector3 ps = p.lossyScale; m_localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z)); }
            }
            Touch();
            if (!m_gameObject.m_destroying) m_gameObject.UpdateActive(p == null || p.m_gameObject.m_activeInHierarchy);
        }
        internal static void RemoveRoot(GameObject go)
        {
            var roots = GameObject.s_roots;
            for (int i = roots.Count - 1; i >= 0; i--) if (ReferenceEquals(roots[i], go)) { roots.RemoveAt(i); return; }
        }
        public void DetachChildren() { foreach (Transform c in m_children.ToArray()) c.SetParent(null, true); }
        public Transform Find(string n)
        {
            if (n == null) return null;
            if (n.Length == 0) return this;
            int slash = n.IndexOf('/');
            string head = slash < 0 ? n : n.Substring(0, slash);
            string rest = slash < 0 ? null : n.Substring(slash + 1);
            foreach (Transform c in m_children)
            {
                if (c.m_gameObject.m_name != head) continue;
                if (rest == null) return c;
                Transform r = c.Find(rest);
                if (r != null) return r;
            }
            return null;
        }
        public Transform FindChild(string n) => Find(n);
        public bool IsChildOf(Transform p)
        {
            if (p is null) return false;
            for (Transform t = this; t != null; t = t.m_parent) if (ReferenceEquals(t, p)) return true;
            return false;
        }
        public int GetSiblingIndex() => m_parent != null ? m_parent.m_children.IndexOf(this) : GameObject.s_roots.IndexOf(m_gameObject);
        public void SetSiblingIndex(int index)
        {
            // A root object keeps its place because this returns early, unlike Unity, which
            // reorders root objects within the scene.
            if (m_parent == null) return;
            var l = m_parent.m_children; l.Remove(this);
            l.Insert(Math.Max(0, Math.Min(index, l.Count)), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();
    }

    public class UnityException : Exception { public UnityException() { } public UnityException(string message) : base(message) { } }

    public sealed class RectTransform : Transform
    {
        public enum Edge { Left = 0, Right = 1, Top = 2, Bottom = 3 }
        public enum Axis { Horizontal = 0, Vertical = 1 }
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        /// <summary>
        /// This is a separate value that moves nothing and does not call Touch, so localPosition x
        /// and y stay unchanged. In Unity, anchoredPosition and localPosition are linked.
        /// </summary>
        public Vector2 anchoredPosition { get; set; }
        public Vector3 anchoredPosition3D { get => new Vector3(anchoredPosition.x, anchoredPosition.y, m_localPosition.z); set { anchoredPosition = value; m_localPosition.z = value.z; Touch(); } }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { Vector2 d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { Vector2 d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }
        public Rect rect
        {
            get
            {
                Vector2 ps = m_parent is RectTransform pr ? pr.rect.size : Vector2.zero;
                Vector2 size = sizeDelta + Vector2.Scale(anchorMax - anchorMin, ps);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
        public void GetLocalCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin); corners[1] = new Vector3(r.xMin, r.yMax);
            corners[2] = new Vector3(r.xMax, r.yMax); corners[3] = new Vector3(r.xMax, r.yMin);
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            GetLocalCorners(corners);
            for (int i = 0; i < 4; i++) corners[i] = TransformPoint(corners[i]);
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 ps = m_parent is RectTransform pr ? pr.rect.size : Vector2.zero;
            Vector2 sd = sizeDelta; int i = (int)axis;
            sd[i] = size - ps[i] * (anchorMax[i] - anchorMin[i]);
            sizeDelta = sd;
        }
        /// <summary>
        /// This stub has an empty body, so anchors, position and size are left unchanged. Unity
        /// sets them here from the parent edge, inset and size.
        /// </summary>
        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size) { }
        /// <summary>
        /// This stub does nothing, unlike Unity, which recalculates the RectTransform here.
        /// </summary>
        public void ForceUpdateRectTransforms() { }
    }
}
