// Stand-in for the Unity engine's physics: colliders, Rigidbody, joints, layers and plain geometric queries (own code, written from the plug-in's callers).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's physics without a solver. Colliders register in a static list and recompute
    /// their world shape lazily from transform stamps, and they answer ray, sphere-sweep, overlap
    /// and closest-point queries through the Geo helpers. A Rigidbody only holds state, and in
    /// FixedStep it drifts by its velocity, after which trigger pairs found by bounds overlap
    /// receive enter, stay and exit messages. The joint and material classes only store their
    /// settings.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }
    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }
    [Flags]
    public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }
    public enum PhysicsMaterialCombine { Average = 0, Multiply = 1, Minimum = 2, Maximum = 3 }
    public enum ConfigurableJointMotion { Locked = 0, Limited = 1, Free = 2 }

    [Serializable]
    public struct LayerMask
    {
        int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask m) => m.m_Mask;
        public static implicit operator LayerMask(int i) => new LayerMask { m_Mask = i };
        static readonly string[] s_names = new string[32];
        /// <summary>
        /// Layer names come from this fixed table, unlike Unity, which reads them from the
        /// project's layer settings; a null slot behaves as an unnamed layer, so NameToLayer gives
        /// -1 for it and LayerToName gives an empty string.
        /// </summary>
        static LayerMask()
        {
            string[] fixedNames = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, "effect", "character", "piece", "terrain",
                "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume",
                "weapon", "blocker", "pathblock", "viewblock", "character_net", "character_noenv", "vehicle", "smoke", "spectator", "mist" };
            Array.Copy(fixedNames, s_names, 32);
        }
        public static int NameToLayer(string layerName) { for (int i = 0; i < 32; i++) if (s_names[i] != null && s_names[i] == layerName) return i; return -1; }
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] ?? "" : "";
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            if (layerNames != null) foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
        public override string ToString() => m_Mask.ToString();
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        /// <summary>
        /// Sweep and Collider.Raycast never set triangleIndex or barycentricCoordinate, so these
        /// stay zero even for a MeshCollider hit, unlike Unity, which reports the struck triangle
        /// and its barycentric position there.
        /// </summary>
        public int triangleIndex { get; internal set; }
        public Vector3 barycentricCoordinate { get; set; }
        /// <summary>
        /// Always zero in this stub, unlike Unity, which gives the mesh UV at the hit point on a
        /// MeshCollider.
        /// </summary>
        public Vector2 textureCoord => Vector2.zero;
        public Collider collider => m_Collider;
        public int colliderInstanceID => m_Collider != null ? m_Collider.GetInstanceID() : 0;
        public Transform transform => m_Collider != null ? (m_Collider.attachedRigidbody != null ? m_Collider.attachedRigidbody.transform : m_Collider.transform) : null;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
    }

    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial() { }
        public PhysicsMaterial(string name) { m_name = name; }
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
        public PhysicsMaterialCombine frictionCombine { get; set; }
        public PhysicsMaterialCombine bounceCombine { get; set; }
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> s_all = new List<Collider>();
        bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        /// <summary>
        /// Returns the shared material itself and creates one only when none is set, unlike Unity,
        /// where reading material gives the collider its own copy so edits do not reach other
        /// colliders sharing it.
        /// </summary>
        public PhysicsMaterial material { get => sharedMaterial ??= new PhysicsMaterial(); set => sharedMaterial = value; }
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.m_parent)
                    foreach (Component c in t.m_gameObject.m_components) if (c is Rigidbody rb && !rb.m_destroyed) return rb;
                return null;
            }
        }
        internal override void OnAdded() { s_all.Add(this); }
        internal override void MarkDestroyed() { base.MarkDestroyed(); s_all.Remove(this); }
        internal bool Live => !m_destroyed && m_Enabled && m_gameObject.m_activeInHierarchy;

        // World shape, recomputed when a transform on the parent chain or a shape property changed.
        [NonSerialized] internal int m_ver = -1;
        [NonSerialized] internal Bounds m_bounds;
        [NonSerialized] internal Vector3 m_c, m_h, m_a, m_b;
        [NonSerialized] internal Quaternion m_r;
        [NonSerialized] internal float m_rad;
        internal void Refresh()
        {
            int s = 0;
            for (Transform t = transform; t != null; t = t.m_parent) if (t.m_stamp > s) s = t.m_stamp;
            if (s == m_ver) return;
            Compute();
            m_ver = s;
        }
        internal virtual void Compute() { m_bounds = new Bounds(transform.position, Vector3.zero); }
        internal void Changed() => m_ver = -1;
        public virtual Bounds bounds { get { Refresh(); return m_bounds; } }
        public Vector3 ClosestPoint(Vector3 p) => Closest(p);
        public Vector3 ClosestPointOnBounds(Vector3 p) => bounds.ClosestPoint(p);
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!Cast(ray.origin, ray.direction, 0f, maxDistance, out float d, out Vector3 pt, out Vector3 n)) return false;
            hitInfo = new RaycastHit { m_Collider = this, point = pt, normal = n, distance = d };
            return true;
        }
        // Shape queries in world space; Cast sweeps a sphere of radius r (0 for a ray) and reports only entering hits.
        internal virtual bool Cast(Vector3 o, Vector3 dir, float r, float max, out float dist, out Vector3 point, out Vector3 normal) { dist = 0; point = normal = default; return false; }
        internal virtual Vector3 Closest(Vector3 p) => bounds.ClosestPoint(p);
        internal virtual bool Inside(Vector3 p) => (Closest(p) - p).sqrMagnitude < 1e-10f;
        internal virtual bool OverlapsBox(Vector3 c, Vector3 h, Quaternion rot)
        {
            Vector3 q = Closest(c);
            Vector3 l = Quaternion.Inverse(rot) * (q - c);
            return Math.Abs(l.x) <= h.x + 1e-5f && Math.Abs(l.y) <= h.y + 1e-5f && Math.Abs(l.z) <= h.z + 1e-5f;
        }
        internal Vector3 LossyAbs() { Vector3 s = transform.lossyScale; return new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)); }
    }

    public class BoxCollider : Collider
    {
        Vector3 m_center, m_size = Vector3.one;
        public Vector3 center { get => m_center; set { m_center = value; Changed(); } }
        public Vector3 size { get => m_size; set { m_size = value; Changed(); } }
        internal override void Compute()
        {
            m_c = transform.TransformPoint(m_center); m_r = transform.rotation;
            Vector3 h = Vector3.Scale(LossyAbs(), m_size) * 0.5f; m_h = h = new Vector3(Math.Abs(h.x), Math.Abs(h.y), Math.Abs(h.z));
            Vector3 ax = m_r * new Vector3(h.x, 0, 0), ay = m_r * new Vector3(0, h.y, 0), az = m_r * new Vector3(0, 0, h.z);
            Vector3 e = new Vector3(Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x), Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y), Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
            m_bounds = new Bounds(m_c, e * 2f);
        }
        internal void World(out Vector3 c, out Quaternion r, out Vector3 h) { Refresh(); c = m_c; r = m_r; h = m_h; }
        internal override Vector3 Closest(Vector3 p)
        {
            World(out Vector3 c, out Quaternion r, out Vector3 h);
            Vector3 l = Quaternion.Inverse(r) * (p - c);
            l = new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
            return c + r * l;
        }
        internal override bool Cast(Vector3 o, Vector3 dir, float rad, float max, out float dist, out Vector3 point, out Vector3 normal)
        {
            World(out Vector3 c, out Quaternion r, out Vector3 h);
            Quaternion inv = Quaternion.Inverse(r);
            Vector3 lo = inv * (o - c), ld = inv * dir;
            Vector3 he = h + new Vector3(rad, rad, rad);
            dist = 0; point = normal = default;
            if (!Geo.RayBox(lo, ld, he, out float t, out int axis, out float sign) || t > max) return false;
            dist = t;
            Vector3 n = Vector3.zero; n[axis] = sign; normal = r * n;
            Vector3 lp = lo + ld * t - n * rad;
            lp = new Vector3(Mathf.Clamp(lp.x, -h.x, h.x), Mathf.Clamp(lp.y, -h.y, h.y), Mathf.Clamp(lp.z, -h.z, h.z));
            point = c + r * lp;
            return true;
        }
        internal override bool OverlapsBox(Vector3 bc, Vector3 bh, Quaternion br)
        {
            World(out Vector3 c, out Quaternion r, out Vector3 h);
            return Geo.BoxBox(c, r, h, bc, br, bh);
        }
    }

    public class SphereCollider : Collider
    {
        Vector3 m_center; float m_radius = 0.5f;
        public Vector3 center { get => m_center; set { m_center = value; Changed(); } }
        public float radius { get => m_radius; set { m_radius = value; Changed(); } }
        internal override void Compute()
        {
            m_c = transform.TransformPoint(m_center); Vector3 s = LossyAbs(); m_rad = Math.Abs(m_radius) * Math.Max(s.x, Math.Max(s.y, s.z));
            m_bounds = new Bounds(m_c, Vector3.one * m_rad * 2f);
        }
        internal void World(out Vector3 c, out float r) { Refresh(); c = m_c; r = m_rad; }
        internal override Vector3 Closest(Vector3 p)
        {
            World(out Vector3 c, out float r);
            Vector3 d = p - c;
            return d.magnitude <= r ? p : c + d.normalized * r;
        }
        internal override bool Cast(Vector3 o, Vector3 dir, float rad, float max, out float dist, out Vector3 point, out Vector3 normal)
        {
            World(out Vector3 c, out float r);
            dist = 0; point = normal = default;
            if (!Geo.RaySphere(o, dir, c, r + rad, out float t) || t > max) return false;
            dist = t; normal = (o + dir * t - c).normalized; point = c + normal * r;
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        Vector3 m_center; float m_radius = 0.5f, m_height = 2f; int m_direction = 1;
        public Vector3 center { get => m_center; set { m_center = value; Changed(); } }
        public float radius { get => m_radius; set { m_radius = value; Changed(); } }
        public float height { get => m_height; set { m_height = value; Changed(); } }
        public int direction { get => m_direction; set { m_direction = value; Changed(); } }
        internal override void Compute()
        {
            Vector3 s = LossyAbs();
            int d = Mathf.Clamp(m_direction, 0, 2);
            float other = d == 0 ? Math.Max(s.y, s.z) : d == 1 ? Math.Max(s.x, s.z) : Math.Max(s.x, s.y);
            float r = m_rad = Math.Abs(m_radius) * other;
            float half = Math.Max(0f, Math.Abs(m_height) * s[d] * 0.5f - r);
            Vector3 axis = Vector3.zero; axis[d] = 1f;
            Vector3 c = transform.TransformPoint(m_center), w = transform.rotation * axis;
            m_a = c - w * half; m_b = c + w * half;
            m_bounds = new Bounds(m_a, Vector3.one * r * 2f); m_bounds.Encapsulate(new Bounds(m_b, Vector3.one * r * 2f));
        }
        internal void World(out Vector3 a, out Vector3 b, out float r) { Refresh(); a = m_a; b = m_b; r = m_rad; }
        internal override Vector3 Closest(Vector3 p)
        {
            World(out Vector3 a, out Vector3 b, out float r);
            Vector3 q = Geo.ClosestOnSegment(a, b, p), d = p - q;
            return d.magnitude <= r ? p : q + d.normalized * r;
        }
        internal override bool Cast(Vector3 o, Vector3 dir, float rad, float max, out float dist, out Vector3 point, out Vector3 normal)
        {
            World(out Vector3 a, out Vector3 b, out float r);
            dist = 0; point = normal = default;
            if (!Geo.RayCapsule(o, dir, a, b, r + rad, out float t) || t > max) return false;
            Vector3 hp = o + dir * t, q = Geo.ClosestOnSegment(a, b, hp);
            dist = t; normal = (hp - q).normalized; point = q + normal * r;
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        Mesh m_mesh;
        public Mesh sharedMesh { get => m_mesh; set { m_mesh = value; Changed(); } }
        /// <summary>
        /// Stored only, since every query still treats the mesh as loose triangles; Unity instead
        /// collides a convex MeshCollider as its convex hull.
        /// </summary>
        public bool convex { get; set; }
        internal override void OnAdded()
        {
            base.OnAdded();
            if (sharedMesh == null) { var mf = GetComponent<MeshFilter>(); if (mf != null) sharedMesh = mf.sharedMesh; }
        }
        bool HasTris => sharedMesh != null && sharedMesh.m_triangles.Length >= 3 && sharedMesh.m_vertices.Length > 0;
        [NonSerialized] Vector3[] m_world, m_worldSrc; [NonSerialized] Bounds m_meshBounds;
        internal override void Compute()
        {
            m_world = null;
            m_bounds = m_mesh == null ? new Bounds(transform.position, Vector3.zero) : Geo.Transform(m_mesh.bounds, transform.localToWorldMatrix);
            if (m_mesh != null) { m_worldSrc = m_mesh.m_vertices; m_meshBounds = m_mesh.bounds; }
        }
        // The mesh's vertices in world space, kept until the mesh or a transform on the chain changes.
        Vector3[] World()
        {
            Refresh();
            Vector3[] v = m_mesh.m_vertices;
            if (!ReferenceEquals(m_worldSrc, v) || m_meshBounds != m_mesh.bounds) { Changed(); Refresh(); }
            if (m_world != null) return m_world;
            Matrix4x4 m = transform.localToWorldMatrix;
            var w = new Vector3[v.Length];
            for (int i = 0; i < v.Length; i++) w[i] = m.MultiplyPoint3x4(v[i]);
            return m_world = w;
        }
        public override Bounds bounds { get { if (m_mesh != null && (!ReferenceEquals(m_worldSrc, m_mesh.m_vertices) || m_meshBounds != m_mesh.bounds)) Changed(); Refresh(); return m_bounds; } }
        internal override Vector3 Closest(Vector3 p)
        {
            if (!HasTris) return sharedMesh == null ? transform.position : LocalBox().Closest(p);
            var v = World(); var tr = sharedMesh.m_triangles;
            Vector3 best = p; float bd = float.MaxValue;
            for (int i = 0; i + 2 < tr.Length; i += 3)
            {
                Vector3 q = Geo.ClosestOnTriangle(p, v[tr[i]], v[tr[i + 1]], v[tr[i + 2]]);
                float d = (q - p).sqrMagnitude;
                if (d < bd) { bd = d; best = q; }
            }
            return best;
        }
        internal override bool Inside(Vector3 p) => false;
        internal override bool OverlapsBox(Vector3 bc, Vector3 bh, Quaternion br)
        {
            if (sharedMesh == null) return false;
            if (!HasTris) { Geo.Obb box = LocalBox(); return Geo.BoxBox(box.c, box.r, box.h, bc, br, bh); }
            Bounds wb = bounds;
            if (!wb.Intersects(Geo.Transform(new Bounds(Vector3.zero, bh * 2f), Matrix4x4.TRS(bc, br, Vector3.one)))) return false;
            Quaternion inv = Quaternion.Inverse(br);
            var v = World(); var tr = sharedMesh.m_triangles;
            for (int i = 0; i + 2 < tr.Length; i += 3)
                if (Geo.TriBox(inv * (v[tr[i]] - bc), inv * (v[tr[i + 1]] - bc), inv * (v[tr[i + 2]] - bc), bh)) return true;
            return false;
        }
        Geo.Obb LocalBox() { Bounds b = sharedMesh.bounds; return new Geo.Obb(transform.TransformPoint(b.center), transform.rotation, Vector3.Scale(LossyAbs(), b.extents)); }
        internal override bool Cast(Vector3 o, Vector3 dir, float rad, float max, out float dist, out Vector3 point, out Vector3 normal)
        {
            dist = 0; point = normal = default;
            if (sharedMesh == null) return false;
            Bounds wb = bounds; wb.Expand(rad * 2f + 0.001f);
            if (!wb.Contains(o) && (!wb.IntersectRay(new Ray(o, dir), out float bt) || bt > max)) return false;
            if (!HasTris)
            {
                Geo.Obb box = LocalBox();
                Quaternion inv = Quaternion.Inverse(box.r);
                if (!Geo.RayBox(inv * (o - box.c), inv * dir, box.h + Vector3.one * rad, out float t, out int ax, out float sg) || t > max) return false;
                Vector3 n = Vector3.zero; n[ax] = sg;
                dist = t; normal = box.r * n; point = o + dir * t - normal * rad;
                return true;
            }
            var v = World(); var tr = sharedMesh.m_triangles;
            float best = max; bool hit = false;
            for (int i = 0; i + 2 < tr.Length; i += 3)
            {
                Vector3 a = v[tr[i]], b = v[tr[i + 1]], c = v[tr[i + 2]];
                Vector3 n = Vector3.Cross(b - a, c - a);
                if (Vector3.Dot(n, dir) >= 0f) continue;
                n = n.normalized;
                if (Geo.RayTriangle(o, dir, a + n * rad, b + n * rad, c + n * rad, out float t) && t <= best)
                {
                    best = t; hit = true; normal = n; point = o + dir * t - n * rad; dist = t;
                }
            }
            return hit;
        }
    }

    // The ground as a height field: Height(x, z) gives the world y of the surface (stand-in extra).
    public class TerrainCollider : Collider
    {
        public Func<float, float, float> Height;
        internal override void Compute() { m_bounds = new Bounds(new Vector3(0f, 0f, 0f), new Vector3(2e5f, 2e5f, 2e5f)); }
        float H(float x, float z) => Height != null ? Height(x, z) : float.NegativeInfinity;
        internal override Vector3 Closest(Vector3 p) { float h = H(p.x, p.z); return p.y <= h ? p : new Vector3(p.x, h, p.z); }
        internal override bool Inside(Vector3 p) => p.y <= H(p.x, p.z);
        internal Vector3 Normal(float x, float z)
        {
            const float e = 0.25f;
            float dx = H(x + e, z) - H(x - e, z), dz = H(x, z + e) - H(x, z - e);
            return new Vector3(-dx, 2f * e, -dz).normalized;
        }
        internal override bool OverlapsBox(Vector3 c, Vector3 h, Quaternion rot)
        {
            float low = float.MaxValue;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = c + rot * new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
                low = Math.Min(low, corner.y);
                if (corner.y <= H(corner.x, corner.z)) return true;
            }
            return low <= H(c.x, c.z);
        }
        internal override bool Cast(Vector3 o, Vector3 dir, float rad, float max, out float dist, out Vector3 point, out Vector3 normal)
        {
            dist = 0; point = normal = default;
            if (Height == null) return false;
            Func<float, float> f = t => { Vector3 p = o + dir * t; return p.y - rad - H(p.x, p.z); };
            float h0 = f(0f);
            if (h0 <= 0f) return false;
            // Steps no longer than the height above ground allows for slopes up to about 63 degrees; exact for vertical rays.
            float div = Math.Max(0f, -dir.y) + 2f * (float)Math.Sqrt(dir.x * dir.x + dir.z * dir.z);
            float prev = 0f, t = 0f, ft = h0;
            for (int n = 0; n < 100000 && t < max; n++)
            {
                prev = t;
                t = Math.Min(max, t + Math.Max(0.05f, div > 1e-6f ? ft / div : 1f));
                ft = f(t);
                if (ft <= 0f)
                {
                    float lo = prev, hi = t;
                    for (int k = 0; k < 30; k++) { float mid = (lo + hi) * 0.5f; if (f(mid) <= 0f) hi = mid; else lo = mid; }
                    dist = hi; Vector3 p = o + dir * hi;
                    point = new Vector3(p.x, H(p.x, p.z), p.z); normal = Normal(p.x, p.z);
                    return true;
                }
            }
            return false;
        }
    }


    public class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> s_all = new List<Rigidbody>();
        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public float drag { get => linearDamping; set => linearDamping = value; }
        public float angularDrag { get => angularDamping; set => angularDamping = value; }
        /// <summary>
        /// Starts at zero, the local origin, and is never derived from the attached colliders as
        /// Unity does by default, so worldCenterOfMass and GetPointVelocity use the transform's
        /// position unless a value is set.
        /// </summary>
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public RigidbodyInterpolation interpolation { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public float maxDepenetrationVelocity { get; set; } = 1E+32f;
        public float maxAngularVelocity { get; set; } = 7f;
        public bool detectCollisions { get; set; } = true;
        public bool freezeRotation { get => (constraints & RigidbodyConstraints.FreezeRotation) == RigidbodyConstraints.FreezeRotation; set => constraints = value ? constraints | RigidbodyConstraints.FreezeRotation : constraints & ~RigidbodyConstraints.FreezeRotation; }
        internal bool m_sleeping;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// Moves the transform at once, unlike Unity, which carries the body to the target during
        /// the next physics step, with interpolation when that is on.
        /// </summary>
        public void MovePosition(Vector3 p) { transform.position = p; }
        public void MoveRotation(Quaternion r) { transform.rotation = r; }
        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);
        /// <summary>
        /// The velocity changes as soon as this is called, so reading linearVelocity straight after
        /// shows the push; Unity gathers forces and applies them in the next simulation step. For
        /// example, Force mode with mass 2 and a 0.02 s fixed step turns a force of 10 into a
        /// velocity change of 0.1.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode) { if (!isKinematic) { linearVelocity += Change(force, mode); m_sleeping = false; } }
        public void AddForce(float x, float y, float z, ForceMode mode = ForceMode.Force) => AddForce(new Vector3(x, y, z), mode);
        public void AddRelativeForce(Vector3 force, ForceMode mode = ForceMode.Force) => AddForce(transform.TransformDirection(force), mode);
        /// <summary>
        /// Scales torque by mass instead of the inertia tensor and does not wake a sleeping body,
        /// unlike Unity; with Force mode, mass 2 and a 0.02 s step, a torque of 10 adds 0.1 rad/s.
        /// </summary>
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) { if (!isKinematic) angularVelocity += Change(torque, mode); }
        Vector3 Change(Vector3 f, ForceMode mode)
        {
            float dt = Time.fixedDeltaTime, m = mass > 0f ? mass : 1f;
            switch (mode)
            {
                case ForceMode.Force: return f * (dt / m);
                case ForceMode.Acceleration: return f * dt;
                case ForceMode.Impulse: return f / m;
                default: return f;
            }
        }
        public Vector3 GetPointVelocity(Vector3 worldPoint) => linearVelocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);
        public void Sleep() { m_sleeping = true; linearVelocity = Vector3.zero; angularVelocity = Vector3.zero; }
        public void WakeUp() { m_sleeping = false; }
        public bool IsSleeping() => m_sleeping;
        public void ResetCenterOfMass() { centerOfMass = Vector3.zero; }
        internal override void OnAdded() { s_all.Add(this); }
        internal override void MarkDestroyed() { base.MarkDestroyed(); s_all.Remove(this); }
        /// <summary>
        /// Adds no gravity and applies no damping, maxAngularVelocity or contact response, although
        /// useGravity, Physics.gravity and the damping values are stored; a body in Unity would
        /// fall, slow down and stop against colliders.
        /// </summary>
        internal void Integrate(float dt)
        {
            if (isKinematic || m_sleeping || !m_gameObject.m_activeInHierarchy) return;
            Vector3 v = linearVelocity;
            if ((constraints & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
            if ((constraints & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
            if ((constraints & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
            if (v.sqrMagnitude > 0f) transform.position += v * dt;
            Vector3 w = angularVelocity;
            // Any set rotation-freeze bit stops all rotation here, unlike Unity, which freezes
            // each axis on its own; FreezeRotationY alone therefore also blocks spin about x and
            // z.
            if ((constraints & RigidbodyConstraints.FreezeRotation) == 0 && w.sqrMagnitude > 1e-12f)
                transform.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * transform.rotation;
        }
    }

    [Serializable] public struct SoftJointLimit { public float limit { get; set; } public float bounciness { get; set; } public float contactDistance { get; set; } }
    [Serializable] public struct SoftJointLimitSpring { public float spring { get; set; } public float damper { get; set; } }

    /// <summary>
    /// Joints only hold their settings: nothing reads them, so connected bodies move freely and
    /// never break apart, unlike Unity, where joints constrain the bodies.
    /// </summary>
    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public Vector3 axis { get; set; } = Vector3.right;
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public float breakForce { get; set; } = float.PositiveInfinity;
        public float breakTorque { get; set; } = float.PositiveInfinity;
        public bool enableCollision { get; set; }
        public bool enablePreprocessing { get; set; } = true;
        public float massScale { get; set; } = 1f;
        public float connectedMassScale { get; set; } = 1f;
    }
    public class CharacterJoint : Joint
    {
        public Vector3 swingAxis { get; set; } = Vector3.up;
        public SoftJointLimitSpring twistLimitSpring { get; set; }
        public SoftJointLimitSpring swingLimitSpring { get; set; }
        public SoftJointLimit lowTwistLimit { get; set; }
        public SoftJointLimit highTwistLimit { get; set; }
        public SoftJointLimit swing1Limit { get; set; }
        public SoftJointLimit swing2Limit { get; set; }
        public bool enableProjection { get; set; }
        public float projectionDistance { get; set; } = 0.1f;
        public float projectionAngle { get; set; } = 180f;
    }
    public class ConfigurableJoint : Joint
    {
        public Vector3 secondaryAxis { get; set; } = Vector3.up;
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularXMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularYMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularZMotion { get; set; } = ConfigurableJointMotion.Free;
        public SoftJointLimit linearLimit { get; set; }
        public SoftJointLimitSpring linearLimitSpring { get; set; }
        public SoftJointLimit lowAngularXLimit { get; set; }
        public SoftJointLimit highAngularXLimit { get; set; }
        public SoftJointLimit angularYLimit { get; set; }
        public SoftJointLimit angularZLimit { get; set; }
        public SoftJointLimitSpring angularXLimitSpring { get; set; }
        public SoftJointLimitSpring angularYZLimitSpring { get; set; }
        public float projectionDistance { get; set; } = 0.1f;
        public float projectionAngle { get; set; } = 180f;
        public bool configuredInWorldSpace { get; set; }
        public bool swapBodies { get; set; }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        /// <summary>
        /// Empty, unlike Unity, where it pushes pending transform changes to the physics scene; in
        /// this stub colliders already recompute lazily from transform stamps on each query.
        /// </summary>
        public static void SyncTransforms() { }
        internal static readonly HashSet<(Collider, Collider)> s_ignored = new HashSet<(Collider, Collider)>();
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (a == null || b == null) return;
            if (ignore) { s_ignored.Add((a, b)); s_ignored.Add((b, a)); } else { s_ignored.Remove((a, b)); s_ignored.Remove((b, a)); }
        }
        public static bool GetIgnoreCollision(Collider a, Collider b) => s_ignored.Contains((a, b));

        static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (Collider c in Collider.s_all.ToArray())
                if (c.Live && (mask & (1 << c.m_gameObject.layer)) != 0 && (triggers || !c.isTrigger)) yield return c;
        }
        static List<RaycastHit> Sweep(Vector3 o, Vector3 dir, float r, float max, int mask, QueryTriggerInteraction q, bool all, bool reportStartOverlap)
        {
            var hits = new List<RaycastHit>();
            float m = dir.magnitude;
            if (m < 1e-9f || float.IsNaN(m)) return hits;
            dir /= m;
            if (max < 0f) return hits;
            var ray = new Ray(o, dir);
            foreach (Collider c in Candidates(mask, q))
            {
                Bounds bb = c.bounds; bb.Expand(r * 2f + 1e-3f);
                if (!bb.Contains(o) && (!bb.IntersectRay(ray, out float enter) || enter > max)) continue;
                if (r > 0f && (c.Closest(o) - o).sqrMagnitude <= r * r)
                {
                    if (reportStartOverlap) hits.Add(new RaycastHit { m_Collider = c, point = Vector3.zero, normal = -dir, distance = 0f });
                    continue;
                }
                if (r == 0f && c.Inside(o)) continue;
                if (c.Cast(o, dir, r, max, out float d, out Vector3 p, out Vector3 n))
                    hits.Add(new RaycastHit { m_Collider = c, point = p, normal = n, distance = d });
            }
            // Hits come back sorted nearest first, so RaycastAll and SphereCastAll are ordered
            // here, whereas Unity leaves their order undefined.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            if (!all && hits.Count > 1) hits.RemoveRange(1, hits.Count - 1);
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Sweep(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false, false).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var h = Sweep(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false, false);
            hitInfo = h.Count > 0 ? h[0] : default;
            return h.Count > 0;
        }
        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Sweep(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, true, false).ToArray();
        static int Fill<T>(T[] src, T[] dst) { int n = Math.Min(src.Length, dst.Length); Array.Copy(src, dst, n); return n; }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var h = Sweep(origin, direction, Math.Max(radius, 1e-6f), maxDistance, layerMask, queryTriggerInteraction, false, false);
            hitInfo = h.Count > 0 ? h[0] : default;
            return h.Count > 0;
        }
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Sweep(origin, direction, Math.Max(radius, 1e-6f), maxDistance, layerMask, queryTriggerInteraction, true, true).ToArray();

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, queryTriggerInteraction).Where(c => SphereHits(c, position, radius)).ToArray();
        static bool SphereHits(Collider c, Vector3 p, float r) => c.bounds.SqrDistance(p) <= r * r && (c.Closest(p) - p).sqrMagnitude <= r * r;
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapSphere(position, radius, layerMask, queryTriggerInteraction), results);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, queryTriggerInteraction).Any(c => SphereHits(c, position, radius));
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Quaternion q = orientation.x == 0 && orientation.y == 0 && orientation.z == 0 && orientation.w == 0 ? Quaternion.identity : orientation;
            Bounds qb = Geo.Transform(new Bounds(Vector3.zero, halfExtents * 2f), Matrix4x4.TRS(center, q, Vector3.one));
            return Candidates(layerMask, queryTriggerInteraction).Where(c => c.bounds.Intersects(qb) && c.OverlapsBox(center, halfExtents, q)).ToArray();
        }
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layermask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapBox(center, halfExtents, orientation, layermask, queryTriggerInteraction).Length > 0;

        // One fixed step: non-kinematic bodies move by their velocity, then trigger enter/stay/exit messages go out.
        internal static readonly HashSet<(Collider trigger, Collider other)> s_pairs = new HashSet<(Collider, Collider)>();
        /// <summary>
        /// Only moves bodies and sends trigger messages: colliders never push each other apart and
        /// no OnCollisionEnter, Stay or Exit messages are sent, unlike Unity.
        /// </summary>
        internal static void FixedStep(float dt)
        {
            foreach (Rigidbody rb in Rigidbody.s_all.ToArray()) if (!rb.m_destroyed) rb.Integrate(dt);
            var live = Collider.s_all.Where(c => c.Live).ToList();
            var triggers = live.Where(c => c.isTrigger).ToList();
            // Only colliders with an attached Rigidbody can pair with a trigger, so a trigger that
            // carries the Rigidbody sends nothing for a static collider, unlike Unity, where one
            // Rigidbody on either side is enough.
            var bodies = live.Select(c => (c, rb: c.attachedRigidbody)).Where(x => x.rb != null).ToList();
            var now = new HashSet<(Collider, Collider)>();
            foreach (Collider t in triggers)
            {
                Bounds tb = t.bounds; Rigidbody trb = t.attachedRigidbody;
                foreach (var (c, rb) in bodies)
                {
                    if (ReferenceEquals(c, t) || (trb != null && ReferenceEquals(trb, rb)) || s_ignored.Contains((t, c))) continue;
                    if (now.Contains((c, t))) continue;
                    // Pairs are found by overlapping axis-aligned bounds, not exact shapes, so a
                    // rotated box or a sphere can enter a trigger early; Unity tests the real
                    // shapes.
                    if (tb.Intersects(c.bounds)) now.Add((t, c));
                }
            }
            foreach (var p in now)
            {
                if (!s_pairs.Contains(p)) Notify(p.Item1, p.Item2, "OnTriggerEnter");
                else Notify(p.Item1, p.Item2, "OnTriggerStay");
            }
            foreach (var p in s_pairs.ToArray())
                if (!now.Contains(p)) Notify(p.Item1, p.Item2, "OnTriggerExit");
            s_pairs.Clear();
            foreach (var p in now) s_pairs.Add(p);
        }
        static void Notify(Collider a, Collider b, string message)
        {
            Send(a, b, message);
            Send(b, a, message);
        }
        static void Send(Collider self, Collider other, string message)
        {
            if (!self || !other || !self.m_gameObject.m_activeInHierarchy) return;
            var targets = new List<GameObject> { self.m_gameObject };
            Rigidbody rb = self.attachedRigidbody;
            if (rb != null && !ReferenceEquals(rb.m_gameObject, self.m_gameObject)) targets.Add(rb.m_gameObject);
            foreach (GameObject go in targets)
                foreach (Component c in go.m_components.ToArray())
                    if (c is MonoBehaviour mb && !mb.m_destroyed && mb.m_awoken)
                    {
                        var m = message == "OnTriggerEnter" ? mb.m_info.OnTriggerEnter : message == "OnTriggerExit" ? mb.m_info.OnTriggerExit : mb.m_info.OnTriggerStay;
                        if (m != null) Messages.Call(mb, m, other);
                    }
        }
    }

    // Geometry helpers for the physics queries.
    internal static class Geo
    {
        internal struct Obb
        {
            public Vector3 c, h; public Quaternion r;
            public Obb(Vector3 c, Quaternion r, Vector3 h) { this.c = c; this.r = r; this.h = h; }
            public Vector3 Closest(Vector3 p)
            {
                Vector3 l = Quaternion.Inverse(r) * (p - c);
                l = new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
                return c + r * l;
            }
        }
        internal static Bounds Transform(Bounds b, Matrix4x4 m)
        {
            Vector3 c = m.MultiplyPoint3x4(b.center), e = b.extents;
            Vector3 ax = m.MultiplyVector(new Vector3(e.x, 0, 0)), ay = m.MultiplyVector(new Vector3(0, e.y, 0)), az = m.MultiplyVector(new Vector3(0, 0, e.z));
            Vector3 w = new Vector3(Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x), Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y), Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
            return new Bounds(c, w * 2f);
        }
        // Ray against an origin-centred box; only hits entering from outside.
        internal static bool RayBox(Vector3 o, Vector3 d, Vector3 h, out float t, out int axis, out float sign)
        {
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; axis = 0; sign = 1f; t = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f) { if (o[i] < -h[i] || o[i] > h[i]) return false; continue; }
                float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
                float s = -1f;
                if (t1 > t2) { float x = t1; t1 = t2; t2 = x; s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            if (tmin < 0f) return false;
            t = tmin;
            return true;
        }
        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            t = 0f;
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
            if (cc <= 0f) return false;
            if (b > 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = -b - (float)Math.Sqrt(disc);
            return t >= 0f;
        }
        internal static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t)
        {
            t = float.MaxValue; bool hit = false;
            if ((ClosestOnSegment(a, b, o) - o).sqrMagnitude <= r * r) return false;
            Vector3 ab = b - a; float len = ab.magnitude;
            if (len > 1e-6f)
            {
                Vector3 ax = ab / len, ao = o - a;
                Vector3 dp = d - ax * Vector3.Dot(d, ax), op = ao - ax * Vector3.Dot(ao, ax);
                float A = Vector3.Dot(dp, dp), B = 2f * Vector3.Dot(dp, op), C = Vector3.Dot(op, op) - r * r;
                float disc = B * B - 4 * A * C;
                if (A > 1e-12f && disc >= 0f)
                {
                    float tc = (-B - (float)Math.Sqrt(disc)) / (2 * A);
                    float s = Vector3.Dot(o + d * tc - a, ax);
                    if (tc >= 0f && s >= 0f && s <= len) { t = tc; hit = true; }
                }
            }
            if (RaySphere(o, d, a, r, out float t1) && t1 < t) { t = t1; hit = true; }
            if (RaySphere(o, d, b, r, out float t2) && t2 < t) { t = t2; hit = true; }
            return hit;
        }
        internal static bool RayTriangle(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, out float t)
        {
            t = 0f;
            Vector3 e1 = b - a, e2 = c - a, p = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, p);
            if (Math.Abs(det) < 1e-12f) return false;
            float inv = 1f / det;
            Vector3 s = o - a;
            float u = Vector3.Dot(s, p) * inv;
            if (u < -1e-6f || u > 1f + 1e-6f) return false;
            Vector3 q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(d, q) * inv;
            if (v < -1e-6f || u + v > 1f + 1e-6f) return false;
            t = Vector3.Dot(e2, q) * inv;
            return t >= 0f;
        }
        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a; float l = ab.sqrMagnitude;
            if (l < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }
        internal static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b; float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c; float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            float den = 1f / (va + vb + vc);
            return a + ab * (vb * den) + ac * (vc * den);
        }
        // Separating-axis test of two oriented boxes.
        internal static bool BoxBox(Vector3 ca, Quaternion ra, Vector3 ha, Vector3 cb, Quaternion rb, Vector3 hb)
        {
            Vector3[] A = { ra * Vector3.right, ra * Vector3.up, ra * Vector3.forward }, B = { rb * Vector3.right, rb * Vector3.up, rb * Vector3.forward };
            Vector3 d = cb - ca;
            var axes = new List<Vector3>(15);
            axes.AddRange(A); axes.AddRange(B);
            foreach (Vector3 x in A) foreach (Vector3 y in B) { Vector3 c = Vector3.Cross(x, y); if (c.sqrMagnitude > 1e-8f) axes.Add(c.normalized); }
            foreach (Vector3 ax in axes)
            {
                float pa = ha.x * Math.Abs(Vector3.Dot(A[0], ax)) + ha.y * Math.Abs(Vector3.Dot(A[1], ax)) + ha.z * Math.Abs(Vector3.Dot(A[2], ax));
                float pb = hb.x * Math.Abs(Vector3.Dot(B[0], ax)) + hb.y * Math.Abs(Vector3.Dot(B[1], ax)) + hb.z * Math.Abs(Vector3.Dot(B[2], ax));
                if (Math.Abs(Vector3.Dot(d, ax)) > pa + pb + 1e-5f) return false;
            }
            return true;
        }
        // Separating-axis test of a triangle against an origin-centred box.
        internal static bool TriBox(Vector3 v0, Vector3 v1, Vector3 v2, Vector3 h)
        {
            Vector3[] e = { v1 - v0, v2 - v1, v0 - v2 };
            Vector3[] u = { Vector3.right, Vector3.up, Vector3.forward };
            var axes = new List<Vector3>(13);
            axes.AddRange(u);
            axes.Add(Vector3.Cross(e[0], e[1]));
            foreach (Vector3 a in u) foreach (Vector3 b in e) axes.Add(Vector3.Cross(a, b));
            foreach (Vector3 ax in axes)
            {
                if (ax.sqrMagnitude < 1e-12f) continue;
                float p0 = Vector3.Dot(v0, ax), p1 = Vector3.Dot(v1, ax), p2 = Vector3.Dot(v2, ax);
                float r = h.x * Math.Abs(ax.x) + h.y * Math.Abs(ax.y) + h.z * Math.Abs(ax.z);
                if (Math.Min(p0, Math.Min(p1, p2)) > r || Math.Max(p0, Math.Max(p1, p2)) < -r) return false;
            }
            return true;
        }
    }
}
