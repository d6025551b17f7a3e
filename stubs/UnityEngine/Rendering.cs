// Stand-in for the Unity engine's meshes, renderers, materials, shaders, textures, sprites, lights and LOD groups: data holders (own code, written from the plug-in's callers).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum ShaderPropertyType { Color = 0, Vector = 1, Float = 2, Range = 3, Texture = 4, Int = 5 }
}

namespace UnityEngine
{
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, DXT1 = 10, DXT5 = 12, BGRA32 = 14, RGBAHalf = 17, RGBAFloat = 20, BC7 = 25, DXT1Crunched = 28, DXT5Crunched = 29 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, ARGBFloat = 11, R8 = 16 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    [Serializable]
    public struct BoneWeight
    {
        public float weight0 { get; set; } public float weight1 { get; set; } public float weight2 { get; set; } public float weight3 { get; set; }
        public int boneIndex0 { get; set; } public int boneIndex1 { get; set; } public int boneIndex2 { get; set; } public int boneIndex3 { get; set; }
    }

    public sealed class Mesh : Object
    {
        internal Vector3[] m_vertices = new Vector3[0];
        internal int[] m_triangles = new int[0];
        internal List<int[]> m_submeshes = new List<int[]> { new int[0] };
        Vector3[] m_normals = new Vector3[0];
        Vector4[] m_tangents = new Vector4[0];
        Color[] m_colors = new Color[0];
        BoneWeight[] m_boneWeights = new BoneWeight[0];
        Matrix4x4[] m_bindposes = new Matrix4x4[0];
        readonly Vector4[][] m_uvs = new Vector4[8][];
        Bounds m_bounds;
        public Mesh() { for (int i = 0; i < 8; i++) m_uvs[i] = new Vector4[0]; }
        public IndexFormat indexFormat { get; set; }
        /// <summary>
        /// Always true here, even after UploadMeshData(true); in Unity the mesh stops being
        /// readable at that point.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => m_vertices.Length;
        public int subMeshCount
        {
            get => m_submeshes.Count;
            set { while (m_submeshes.Count < value) m_submeshes.Add(new int[0]); if (value >= 1 && m_submeshes.Count > value) m_submeshes.RemoveRange(value, m_submeshes.Count - value); RebuildTris(); }
        }
        public Bounds bounds { get => m_bounds; set => m_bounds = value; }
        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set { m_vertices = value == null ? new Vector3[0] : (Vector3[])value.Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])m_normals.Clone(); set => m_normals = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        public Vector4[] tangents { get => (Vector4[])m_tangents.Clone(); set => m_tangents = value == null ? new Vector4[0] : (Vector4[])value.Clone(); }
        public Color[] colors { get => (Color[])m_colors.Clone(); set => m_colors = value == null ? new Color[0] : (Color[])value.Clone(); }
        public Color32[] colors32 { get => m_colors.Select(c => (Color32)c).ToArray(); set => m_colors = value == null ? new Color[0] : value.Select(c => (Color)c).ToArray(); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])m_boneWeights.Clone(); set => m_boneWeights = value == null ? new BoneWeight[0] : (BoneWeight[])value.Clone(); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])m_bindposes.Clone(); set => m_bindposes = value == null ? new Matrix4x4[0] : (Matrix4x4[])value.Clone(); }
        Vector2[] GetUV(int ch) => m_uvs[ch].Select(v => (Vector2)v).ToArray();
        void SetUV(int ch, Vector2[] v) => m_uvs[ch] = v == null ? new Vector4[0] : v.Select(x => (Vector4)x).ToArray();
        public Vector2[] uv { get => GetUV(0); set => SetUV(0, value); }
        public Vector2[] uv2 { get => GetUV(1); set => SetUV(1, value); }
        public int[] triangles
        {
            get => (int[])m_triangles.Clone();
            set { m_submeshes = new List<int[]> { value == null ? new int[0] : (int[])value.Clone() }; RebuildTris(); }
        }
        void RebuildTris() { m_triangles = m_submeshes.SelectMany(s => s).ToArray(); }
        public int[] GetTriangles(int submesh) => (int[])m_submeshes[submesh].Clone();
        public int[] GetIndices(int submesh) => GetTriangles(submesh);
        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds, int baseVertex = 0)
        {
            while (m_submeshes.Count <= submesh) m_submeshes.Add(new int[0]);
            m_submeshes[submesh] = triangles == null ? new int[0] : triangles.Select(i => i + baseVertex).ToArray();
            RebuildTris();
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetTriangles(triangles?.ToArray(), submesh, calculateBounds, baseVertex);
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray();
        public void SetNormals(Vector3[] inNormals) => normals = inNormals;
        public void SetColors(List<Color> inColors) => colors = inColors?.ToArray();
        public void SetColors(Color[] inColors) => colors = inColors;
        public void SetUVs(int channel, List<Vector2> uvs) => SetUV(channel, uvs?.ToArray());
        public void SetUVs(int channel, Vector2[] uvs) => SetUV(channel, uvs);
        public void GetVertices(List<Vector3> v) { v.Clear(); v.AddRange(m_vertices); }
        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { m_bounds = new Bounds(); return; }
            Vector3 min = m_vertices[0], max = m_vertices[0];
            foreach (Vector3 v in m_vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            m_bounds = new Bounds((min + max) * 0.5f, max - min);
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertices.Length];
            var t = m_triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                Vector3 f = Vector3.Cross(m_vertices[t[i + 1]] - m_vertices[t[i]], m_vertices[t[i + 2]] - m_vertices[t[i]]);
                n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_normals = n;
        }
        /// <summary>
        /// Every tangent is set to (1, 0, 0, 1) whatever the normals and UVs are. Unity computes
        /// tangents from the mesh's normals and UV0.
        /// </summary>
        public void RecalculateTangents()
        {
            m_tangents = new Vector4[m_vertices.Length];
            for (int i = 0; i < m_tangents.Length; i++) m_tangents[i] = new Vector4(1f, 0f, 0f, 1f);
        }
        public void Clear() => Clear(true);
        /// <summary>
        /// keepVertexLayout is ignored, and bind poses and indexFormat are kept. A three-vertex
        /// mesh comes back with zero vertices, one empty submesh and empty bounds.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            m_vertices = new Vector3[0]; m_normals = new Vector3[0]; m_tangents = new Vector4[0]; m_colors = new Color[0];
            m_boneWeights = new BoneWeight[0]; m_submeshes = new List<int[]> { new int[0] }; m_triangles = new int[0];
            for (int i = 0; i < 8; i++) m_uvs[i] = new Vector4[0];
            m_bounds = new Bounds();
        }
        public void MarkDynamic() { }
        /// <summary>
        /// Empty here: the arrays stay readable whatever markNoLongerReadable says, unlike Unity,
        /// which frees the CPU copy when it is true.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }
        internal override Object CloneAsset()
        {
            var m = new Mesh
            {
                m_vertices = (Vector3[])m_vertices.Clone(), m_triangles = (int[])m_triangles.Clone(), m_submeshes = m_submeshes.Select(s => (int[])s.Clone()).ToList(),
                m_normals = (Vector3[])m_normals.Clone(), m_tangents = (Vector4[])m_tangents.Clone(), m_colors = (Color[])m_colors.Clone(),
                m_boneWeights = (BoneWeight[])m_boneWeights.Clone(), m_bindposes = (Matrix4x4[])m_bindposes.Clone(), m_bounds = m_bounds, indexFormat = indexFormat,
            };
            for (int i = 0; i < 8; i++) m.m_uvs[i] = (Vector4[])m_uvs[i].Clone();
            return m;
        }
    }

    public sealed class MeshFilter : Component
    {
        Mesh m_mesh;
        bool m_instanced;
        public Mesh sharedMesh { get => m_mesh; set { m_mesh = value; m_instanced = false; } }
        public Mesh mesh
        {
            get
            {
                if (m_mesh == null) { m_mesh = new Mesh(); m_instanced = true; }
                else if (!m_instanced) { string n = m_mesh.name; m_mesh = (Mesh)m_mesh.CloneAsset(); m_mesh.m_name = n + " Instance"; m_instanced = true; }
                return m_mesh;
            }
            set { m_mesh = value; m_instanced = true; }
        }
        internal override void AfterClone() { m_instanced = false; }
    }

    public class Renderer : Component
    {
        bool m_Enabled = true;
        internal Material[] m_materials = new Material[0];
        [NonSerialized] internal MaterialPropertyBlock m_block;
        internal bool m_instanced;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        /// <summary>
        /// Only the enabled flag and the object being active count here. Unity's isVisible is true
        /// only while some camera renders the renderer.
        /// </summary>
        public bool isVisible => m_Enabled && gameObject.activeInHierarchy;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public virtual Bounds bounds
        {
            get
            {
                Mesh m = this is SkinnedMeshRenderer s ? s.sharedMesh : GetComponent<MeshFilter>()?.sharedMesh;
                return m != null ? Geo.Transform(m.bounds, transform.localToWorldMatrix) : new Bounds(transform.position, Vector3.zero);
            }
            // Assigned bounds are dropped, so the getter keeps deriving them from the mesh, unlike
            // Unity, where setting bounds overrides them.
            set { }
        }
        public Bounds localBounds { get; set; }
        public Material sharedMaterial { get => m_materials.Length > 0 ? m_materials[0] : null; set { if (m_materials.Length == 0) m_materials = new Material[1]; else m_materials = (Material[])m_materials.Clone(); m_materials[0] = value; m_instanced = false; } }
        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set { m_materials = value == null ? new Material[0] : (Material[])value.Clone(); m_instanced = false; } }
        public Material material
        {
            get { Instance(); return m_materials.Length > 0 ? m_materials[0] : null; }
            set { sharedMaterial = value; m_instanced = true; }
        }
        public Material[] materials
        {
            get { Instance(); return (Material[])m_materials.Clone(); }
            set { sharedMaterials = value; m_instanced = true; }
        }
        void Instance()
        {
            if (m_instanced) return;
            m_instanced = true;
            m_materials = m_materials.Select(m => m == null ? null : new Material(m) { m_name = m.m_name + " (Instance)" }).ToArray();
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { m_block = properties == null ? null : properties.Copy(); }
        /// <summary>
        /// materialIndex is ignored, so one block serves every material slot. Unity keeps a
        /// separate block for each material index.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => SetPropertyBlock(properties);
        public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.Clear(); if (m_block != null) dest.CopyFrom(m_block); }
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) => GetPropertyBlock(dest);
        public bool HasPropertyBlock() => m_block != null && !m_block.isEmpty;
        internal override void AfterClone() { m_instanced = false; }
    }
    public class MeshRenderer : Renderer
    {
    }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; }
        public override Bounds bounds { get => rootBone != null ? Geo.Transform(localBounds, rootBone.localToWorldMatrix) : base.bounds; set { } }
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        /// <summary>
        /// The shared mesh is copied unposed: bones, bind poses, bone weights and useScale play no
        /// part, and only UV0 is copied. Unity bakes the current skinned pose.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (sharedMesh == null || mesh == null) return;
            var src = (Mesh)sharedMesh.CloneAsset();
            mesh.Clear();
            mesh.vertices = src.vertices; mesh.normals = src.normals; mesh.tangents = src.tangents; mesh.uv = src.uv; mesh.colors = src.colors;
            mesh.subMeshCount = src.subMeshCount;
            for (int i = 0; i < src.subMeshCount; i++) mesh.SetTriangles(src.GetTriangles(i), i);
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
        public bool isEmpty => m_values.Count == 0;
        public void Clear() => m_values.Clear();
        internal MaterialPropertyBlock Copy() { var b = new MaterialPropertyBlock(); b.CopyFrom(this); return b; }
        internal void CopyFrom(MaterialPropertyBlock o) { foreach (var kv in o.m_values) m_values[kv.Key] = kv.Value; }
        T Get<T>(int id) => m_values.TryGetValue(id, out object v) && v is T t ? t : default;
        public void SetColor(string name, Color value) => m_values[Shader.PropertyToID(name)] = value;
        public void SetColor(int id, Color value) => m_values[id] = value;
        public void SetFloat(string name, float value) => m_values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int id, float value) => m_values[id] = value;
        public void SetInt(string name, int value) => m_values[Shader.PropertyToID(name)] = (float)value;
        public void SetInt(int id, int value) => m_values[id] = (float)value;
        public void SetVector(string name, Vector4 value) => m_values[Shader.PropertyToID(name)] = value;
        public void SetVector(int id, Vector4 value) => m_values[id] = value;
        public void SetTexture(string name, Texture value) => m_values[Shader.PropertyToID(name)] = value;
        public void SetTexture(int id, Texture value) => m_values[id] = value;
        public Color GetColor(string name) => Get<Color>(Shader.PropertyToID(name));
        public Color GetColor(int id) => Get<Color>(id);
        public float GetFloat(string name) => Get<float>(Shader.PropertyToID(name));
        public float GetFloat(int id) => Get<float>(id);
        public Vector4 GetVector(string name) => Get<Vector4>(Shader.PropertyToID(name));
        public Vector4 GetVector(int id) => Get<Vector4>(id);
        public Texture GetTexture(string name) => Get<Texture>(Shader.PropertyToID(name));
        public Texture GetTexture(int id) => Get<Texture>(id);
        public bool HasProperty(int id) => m_values.ContainsKey(id);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        static readonly Dictionary<int, string> s_names = new Dictionary<int, string>();
        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        internal (string name, ShaderPropertyType type)[] m_props;
        /// <summary>
        /// Every shader built here reports queue 2000, including Sprites/Default and UI/Default,
        /// which are in the transparent queue (3000) in Unity.
        /// </summary>
        public int renderQueue { get; internal set; } = 2000;
        Shader(string name, params (string, ShaderPropertyType)[] props) { m_name = name; m_props = props; }

        const ShaderPropertyType C = ShaderPropertyType.Color, T = ShaderPropertyType.Texture, F = ShaderPropertyType.Float, R = ShaderPropertyType.Range, V = ShaderPropertyType.Vector;
        static Shader Make(string name)
        {
            switch (name)
            {
                case "Standard":
                case "Standard (Specular setup)":
                    return new Shader(name, ("_Color", C), ("_MainTex", T), ("_Cutoff", R), ("_Glossiness", R), ("_GlossMapScale", R), ("_SmoothnessTextureChannel", F),
                        ("_Metallic", R), ("_MetallicGlossMap", T), ("_SpecularHighlights", F), ("_GlossyReflections", F), ("_BumpScale", F), ("_BumpMap", T),
                        ("_Parallax", R), ("_ParallaxMap", T), ("_OcclusionStrength", R), ("_OcclusionMap", T), ("_EmissionColor", C), ("_EmissionMap", T),
                        ("_DetailMask", T), ("_DetailAlbedoMap", T), ("_DetailNormalMapScale", F), ("_DetailNormalMap", T), ("_UVSec", F), ("_Mode", F),
                        ("_SrcBlend", F), ("_DstBlend", F), ("_ZWrite", F), ("_Cull", F));
                case "Diffuse":
                case "Legacy Shaders/Diffuse":
                case "Unlit/Texture":
                    return new Shader(name, ("_Color", C), ("_MainTex", T));
                case "Sprites/Default":
                case "UI/Default":
                    return new Shader(name, ("_MainTex", T), ("_Color", C), ("_RendererColor", C), ("_Flip", V), ("_AlphaTex", T), ("_EnableExternalAlpha", F));
                case "Unlit/Color":
                    return new Shader(name, ("_Color", C));
                case "Particles/Standard Unlit":
                case "Legacy Shaders/Particles/Alpha Blended":
                case "Particles/Standard Surface":
                    return new Shader(name, ("_MainTex", T), ("_Color", C), ("_TintColor", C), ("_EmissionColor", C), ("_EmissionMap", T), ("_InvFade", R), ("_Cull", F));
                case "Hidden/InternalErrorShader":
                    return new Shader(name);
            }
            return null;
        }
        /// <summary>
        /// Only the names listed in Make resolve; any other name gives null. Unity can find any
        /// shader included in the build.
        /// </summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (s_shaders.TryGetValue(name, out Shader s) && s) return s;
            s = Make(name);
            if (s != null) s_shaders[name] = s;
            return s;
        }
        public static int PropertyToID(string name)
        {
            if (name == null) return 0;
            lock (s_ids)
            {
                if (s_ids.TryGetValue(name, out int id)) return id;
                id = s_ids.Count + 1;
                s_ids[name] = id; s_names[id] = name;
                return id;
            }
        }
        internal static string NameOf(int id) { lock (s_ids) return s_names.TryGetValue(id, out string n) ? n : null; }
        public int GetPropertyCount() => m_props.Length;
        public string GetPropertyName(int index) => m_props[index].name;
        public ShaderPropertyType GetPropertyType(int index) => m_props[index].type;
        internal bool Has(string name) => Array.Exists(m_props, p => p.name == name);
    }

    public class Material : Object
    {
        Shader m_shader;
        [NonSerialized] Dictionary<int, object> m_values = new Dictionary<int, object>();
        [NonSerialized] HashSet<string> m_keywords = new HashSet<string>();
        int m_renderQueue = -1;
        public Material(Shader shader) { m_shader = shader; m_name = ""; }
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            m_shader = source.m_shader; m_name = source.m_name; m_renderQueue = source.m_renderQueue;
            m_values = new Dictionary<int, object>(source.m_values); m_keywords = new HashSet<string>(source.m_keywords);
            enableInstancing = source.enableInstancing; globalIlluminationFlags = source.globalIlluminationFlags;
        }
        public Shader shader { get => m_shader; set => m_shader = value; }
        public int renderQueue { get => m_renderQueue >= 0 ? m_renderQueue : m_shader != null ? m_shader.renderQueue : 2000; set => m_renderQueue = value; }
        public bool enableInstancing { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
        public string[] shaderKeywords { get => m_keywords.ToArray(); set => m_keywords = new HashSet<string>(value ?? new string[0]); }
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);
        public bool HasProperty(string name) => (m_shader != null && m_shader.Has(name)) || m_values.ContainsKey(Shader.PropertyToID(name));
        public bool HasProperty(int id) { string n = Shader.NameOf(id); return n != null && HasProperty(n); }
        T Get<T>(int id, T def) => m_values.TryGetValue(id, out object v) && v is T t ? t : def;
        /// <summary>
        /// Unset colours read as white, or black for _EmissionColor, whatever the shader declares.
        /// GetFloat reads unset values as 0. Unity falls back to the shader's declared defaults.
        /// </summary>
        static Color DefaultColor(int id) { string n = Shader.NameOf(id); return n == "_EmissionColor" ? Color.black : Color.white; }
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int id) => m_values.TryGetValue(id, out object v) ? v is Color c ? c : v is Vector4 w ? (Color)w : DefaultColor(id) : DefaultColor(id);
        public void SetColor(string name, Color value) => m_values[Shader.PropertyToID(name)] = value;
        public void SetColor(int id, Color value) => m_values[id] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int id) => m_values.TryGetValue(id, out object v) && v is float f ? f : 0f;
        public void SetFloat(string name, float value) => m_values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int id, float value) => m_values[id] = value;
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int id) => (int)GetFloat(id);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int id, int value) => SetFloat(id, value);
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int id) => m_values.TryGetValue(id, out object v) ? v is Vector4 w ? w : v is Color c ? (Vector4)c : Vector4.zero : Vector4.zero;
        public void SetVector(string name, Vector4 value) => m_values[Shader.PropertyToID(name)] = value;
        public void SetVector(int id, Vector4 value) => m_values[id] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int id) => Get<Texture>(id, null);
        public void SetTexture(string name, Texture value) => m_values[Shader.PropertyToID(name)] = value;
        public void SetTexture(int id, Texture value) => m_values[id] = value;
        public Vector2 GetTextureScale(string name) => Get(Shader.PropertyToID(name + "_ST#scale"), Vector2.one);
        public void SetTextureScale(string name, Vector2 value) => m_values[Shader.PropertyToID(name + "_ST#scale")] = value;
        public Vector2 GetTextureOffset(string name) => Get(Shader.PropertyToID(name + "_ST#offset"), Vector2.zero);
        public void SetTextureOffset(string name, Vector2 value) => m_values[Shader.PropertyToID(name + "_ST#offset")] = value;
        public void CopyPropertiesFromMaterial(Material mat) { foreach (var kv in mat.m_values) m_values[kv.Key] = kv.Value; m_keywords = new HashSet<string>(mat.m_keywords); }
        internal override Object CloneAsset() => new Material(this);
    }
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }

    public class Texture : Object
    {
        internal int m_width, m_height;
        public virtual int width { get => m_width; set => m_width = value; }
        public virtual int height { get => m_height; set => m_height = value; }
        public TextureWrapMode wrapMode { get; set; }
        /// <summary>
        /// Both axes share the one wrapMode here, so setting wrapModeV also changes U. Unity stores
        /// the U and V modes separately.
        /// </summary>
        public TextureWrapMode wrapModeU { get => wrapMode; set => wrapMode = value; }
        public TextureWrapMode wrapModeV { get => wrapMode; set => wrapMode = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public int mipmapCount { get; internal set; } = 1;
        public bool isReadable { get; internal set; } = true;
        public Vector2 texelSize => new Vector2(m_width > 0 ? 1f / m_width : 0f, m_height > 0 ? 1f / m_height : 0f);
    }

    public sealed class Texture2D : Texture
    {
        Color32[] m_pixels;
        public TextureFormat format { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_width = Math.Max(0, width); m_height = Math.Max(0, height); format = textureFormat; mipmapCount = mipChain ? 1 + (int)Math.Log(Math.Max(1, Math.Max(width, height)), 2) : 1;
            m_pixels = new Color32[m_width * m_height];
            for (int i = 0; i < m_pixels.Length; i++) m_pixels[i] = new Color32(205, 205, 205, 205);
        }
        internal void SetSize(int w, int h) { m_width = w; m_height = h; m_pixels = new Color32[w * h]; }
        int Idx(int x, int y)
        {
            if (m_width == 0 || m_height == 0) return -1;
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % m_width) + m_width) % m_width; y = ((y % m_height) + m_height) % m_height; }
            else { x = Mathf.Clamp(x, 0, m_width - 1); y = Mathf.Clamp(y, 0, m_height - 1); }
            return y * m_width + x;
        }
        public Color GetPixel(int x, int y) { int i = Idx(x, y); return i < 0 ? Color.clear : (Color)m_pixels[i]; }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < m_width && y < m_height) m_pixels[y * m_width + x] = color; }
        public Color[] GetPixels() => m_pixels.Select(c => (Color)c).ToArray();
        public Color32[] GetPixels32() => (Color32[])m_pixels.Clone();
        public void SetPixels(Color[] colors) { if (colors.Length < m_pixels.Length) throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than array passed in."); for (int i = 0; i < m_pixels.Length; i++) m_pixels[i] = colors[i]; }
        public void SetPixels32(Color32[] colors) { if (colors.Length < m_pixels.Length) throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than array passed in."); Array.Copy(colors, m_pixels, m_pixels.Length); }
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        /// <summary>
        /// Only the flag changes here, and GetPixels keeps returning data. Unity throws on pixel
        /// reads once a texture is no longer readable.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }
        /// <summary>
        /// Only the format value changes (RGB24 becomes DXT1, anything else DXT5); the pixels stay
        /// as RGBA data.
        /// </summary>
        public void Compress(bool highQuality) { format = format == TextureFormat.RGB24 ? TextureFormat.DXT1 : TextureFormat.DXT5; }
        public bool Reinitialize(int width, int height) { SetSize(width, height); return true; }
        /// <summary>
        /// hasMipMap is ignored and mipmapCount keeps its old value. The pixels are reset to
        /// transparent black.
        /// </summary>
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap) { this.format = format; SetSize(width, height); return true; }
        public bool Resize(int width, int height) => Reinitialize(width, height);
        public bool Resize(int width, int height, TextureFormat format, bool hasMipMap) => Reinitialize(width, height, format, hasMipMap);
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        /// <summary>
        /// Reads from the stored data of RenderTexture.active, or writes black when none is active,
        /// where Unity would read the screen. recalculateMipMaps is ignored.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            var src = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    SetPixel(destX + x, destY + y, src != null ? src.Read((int)source.x + x, (int)source.y + y) : Color.black);
        }
        internal Color32[] Pixels => m_pixels;
        internal override Object CloneAsset()
        {
            var t = new Texture2D(m_width, m_height, format, mipmapCount > 1) { wrapMode = wrapMode, filterMode = filterMode, anisoLevel = anisoLevel };
            Array.Copy(m_pixels, t.m_pixels, m_pixels.Length);
            return t;
        }
    }

    public sealed class RenderTexture : Texture
    {
        internal Color[] m_data;
        static readonly List<RenderTexture> s_pool = new List<RenderTexture>();
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { m_width = width; m_height = height; this.depth = depth; this.format = format; m_data = new Color[width * height]; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public static RenderTexture active { get; set; }
        public bool Create() => true;
        public void Release() { }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default);
        /// <summary>
        /// A fresh texture is made on every call and readWrite is ignored. ReleaseTemporary does
        /// nothing, so nothing is reused as in Unity's pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) { }
        internal Color Read(int x, int y) => x >= 0 && y >= 0 && x < m_width && y < m_height ? m_data[y * m_width + x] : Color.black;
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (dest == null) return;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                {
                    Color c = Color.black;
                    if (source is Texture2D t && t.width > 0 && t.height > 0) c = t.GetPixel(x * t.width / Math.Max(1, dest.width), y * t.height / Math.Max(1, dest.height));
                    else if (source is RenderTexture r && r.width > 0 && r.height > 0) c = r.Read(x * r.width / Math.Max(1, dest.width), y * r.height / Math.Max(1, dest.height));
                    dest.m_data[y * dest.width + x] = c;
                }
        }
        /// <summary>
        /// The material is ignored and the plain nearest-pixel copy runs, unlike Unity, which
        /// renders through the material's shader.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest);
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        /// <summary>
        /// Only the width and height are decoded here, and every pixel is set to opaque white.
        /// Unity decodes the actual image. markNonReadable is ignored.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null) return false;
            if (!ImageSize(data, out int w, out int h)) return false;
            tex.SetSize(w, h);
            for (int i = 0; i < tex.Pixels.Length; i++) tex.Pixels[i] = new Color32(255, 255, 255, 255);
            return true;
        }
        // Reads the size from a PNG IHDR chunk or a JPEG start-of-frame marker.
        internal static bool ImageSize(byte[] d, out int w, out int h)
        {
            w = h = 0;
            if (d.Length >= 24 && d[0] == 0x89 && d[1] == 0x50 && d[2] == 0x4E && d[3] == 0x47 && d[12] == (byte)'I' && d[13] == (byte)'H' && d[14] == (byte)'D' && d[15] == (byte)'R')
            {
                w = d[16] << 24 | d[17] << 16 | d[18] << 8 | d[19];
                h = d[20] << 24 | d[21] << 16 | d[22] << 8 | d[23];
                return w > 0 && h > 0;
            }
            if (d.Length >= 4 && d[0] == 0xFF && d[1] == 0xD8)
            {
                int i = 2;
                while (i + 9 < d.Length)
                {
                    if (d[i] != 0xFF) { i++; continue; }
                    byte m = d[i + 1];
                    if (m == 0xFF) { i++; continue; }
                    if (m == 0xD8 || m == 0x01 || (m >= 0xD0 && m <= 0xD7)) { i += 2; continue; }
                    int len = d[i + 2] << 8 | d[i + 3];
                    if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
                    {
                        h = d[i + 5] << 8 | d[i + 6]; w = d[i + 7] << 8 | d[i + 8];
                        return w > 0 && h > 0;
                    }
                    if (m == 0xDA || m == 0xD9) return false;
                    i += 2 + len;
                }
            }
            return false;
        }
    }

    // A minimal valid PNG (8-bit RGBA, stored deflate blocks).

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        /// <summary>
        /// Centred on the origin whatever the pivot is. In Unity the sprite's bounds shift with its
        /// pivot.
        /// </summary>
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border };
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
    }

    [Serializable]
    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; fadeTransitionWidth = 0f; this.renderers = renderers; }
    }
    public sealed class LODGroup : Component
    {
        LOD[] m_lods = new LOD[0];
        public bool enabled { get; set; } = true;
        public Vector3 localReferencePoint { get; set; }
        public float size { get; set; } = 1f;
        public int lodCount => m_lods.Length;
        public LOD[] GetLODs() => m_lods.Select(l => new LOD(l.screenRelativeTransitionHeight, l.renderers == null ? new Renderer[0] : (Renderer[])l.renderers.Clone()) { fadeTransitionWidth = l.fadeTransitionWidth }).ToArray();
        public void SetLODs(LOD[] lods) { m_lods = lods == null ? new LOD[0] : lods.Select(l => new LOD(l.screenRelativeTransitionHeight, l.renderers == null ? new Renderer[0] : (Renderer[])l.renderers.Clone()) { fadeTransitionWidth = l.fadeTransitionWidth }).ToArray(); }
        /// <summary>
        /// Empty here: size and localReferencePoint keep their values, while Unity recomputes them
        /// from the LOD renderers.
        /// </summary>
        public void RecalculateBounds() { }
    }

    // Meshes and objects for GameObject.CreatePrimitive and the built-in meshes.
    internal static class Primitives
    {
        static readonly Dictionary<PrimitiveType, Mesh> s_meshes = new Dictionary<PrimitiveType, Mesh>();
        internal static Mesh MeshFor(string path)
        {
            switch (path)
            {
                case "Cube.fbx": return Get(PrimitiveType.Cube);
                case "Sphere.fbx": case "New-Sphere.fbx": return Get(PrimitiveType.Sphere);
                case "Cylinder.fbx": case "New-Cylinder.fbx": return Get(PrimitiveType.Cylinder);
                case "Capsule.fbx": case "New-Capsule.fbx": return Get(PrimitiveType.Capsule);
                case "Quad.fbx": return Get(PrimitiveType.Quad);
                case "Plane.fbx": case "New-Plane.fbx": return Get(PrimitiveType.Plane);
            }
            return null;
        }
        internal static Mesh Get(PrimitiveType type)
        {
            if (s_meshes.TryGetValue(type, out Mesh m) && m) return m;
            m = Build(type);
            s_meshes[type] = m;
            return m;
        }
        /// <summary>
        /// These are simpler meshes than Unity's built-ins. The sphere has 13 × 17 = 221 vertices,
        /// the capsule is that sphere with its halves pulled apart by ±0.5, and the cylinder is a
        /// 20-segment shell with two caps.
        /// </summary>
        static Mesh Build(PrimitiveType type)
        {
            var m = new Mesh();
            var v = new List<Vector3>(); var t = new List<int>(); var uv = new List<Vector2>();
            void Quad(Vector3 c, Vector3 a, Vector3 b)
            {
                int i = v.Count;
                v.Add(c - a - b); v.Add(c - a + b); v.Add(c + a + b); v.Add(c + a - b);
                uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(0, 1)); uv.Add(new Vector2(1, 1)); uv.Add(new Vector2(1, 0));
                t.AddRange(new[] { i, i + 2, i + 1, i, i + 3, i + 2 });
            }
            void Ring(float radius, float y0, float y1, int seg)
            {
                for (int s = 0; s < seg; s++)
                {
                    float a0 = s * 2f * Mathf.PI / seg, a1 = (s + 1) * 2f * Mathf.PI / seg;
                    Vector3 p0 = new Vector3(Mathf.Cos(a0) * radius, 0, Mathf.Sin(a0) * radius), p1 = new Vector3(Mathf.Cos(a1) * radius, 0, Mathf.Sin(a1) * radius);
                    int i = v.Count;
                    v.Add(p0 + Vector3.up * y0); v.Add(p0 + Vector3.up * y1); v.Add(p1 + Vector3.up * y1); v.Add(p1 + Vector3.up * y0);
                    uv.Add(Vector2.zero); uv.Add(Vector2.up); uv.Add(Vector2.one); uv.Add(Vector2.right);
                    t.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
                }
            }
            void Cap(float radius, float y, bool top, int seg)
            {
                int c = v.Count; v.Add(new Vector3(0, y, 0)); uv.Add(new Vector2(0.5f, 0.5f));
                for (int s = 0; s < seg; s++)
                {
                    float a = s * 2f * Mathf.PI / seg; v.Add(new Vector3(Mathf.Cos(a) * radius, y, Mathf.Sin(a) * radius)); uv.Add(Vector2.zero);
                }
                for (int s = 0; s < seg; s++)
                {
                    int a = c + 1 + s, b = c + 1 + (s + 1) % seg;
                    if (top) t.AddRange(new[] { c, b, a }); else t.AddRange(new[] { c, a, b });
                }
            }
            void Sphere(float r, float yOff0, float yOff1)
            {
                const int lat = 12, lon = 16; int start = v.Count;
                for (int i = 0; i <= lat; i++)
                {
                    float th = i * Mathf.PI / lat, y = Mathf.Cos(th) * r, rr = Mathf.Sin(th) * r;
                    float off = i <= lat / 2 ? yOff1 : yOff0;
                    for (int j = 0; j <= lon; j++) { float ph = j * 2f * Mathf.PI / lon; v.Add(new Vector3(Mathf.Cos(ph) * rr, y + off, Mathf.Sin(ph) * rr)); uv.Add(new Vector2(j / (float)lon, 1f - i / (float)lat)); }
                }
                for (int i = 0; i < lat; i++)
                    for (int j = 0; j < lon; j++)
                    {
                        int a = start + i * (lon + 1) + j, b = a + lon + 1;
                        t.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
                    }
            }
            switch (type)
            {
                case PrimitiveType.Cube:
                    Quad(new Vector3(0, 0, -0.5f), new Vector3(0.5f, 0, 0), new Vector3(0, 0.5f, 0) * -1f);
                    Quad(new Vector3(0, 0, 0.5f), new Vector3(-0.5f, 0, 0), new Vector3(0, -0.5f, 0));
                    Quad(new Vector3(-0.5f, 0, 0), new Vector3(0, 0, -0.5f), new Vector3(0, -0.5f, 0));
                    Quad(new Vector3(0.5f, 0, 0), new Vector3(0, 0, 0.5f), new Vector3(0, -0.5f, 0));
                    Quad(new Vector3(0, 0.5f, 0), new Vector3(0.5f, 0, 0), new Vector3(0, 0, -0.5f));
                    Quad(new Vector3(0, -0.5f, 0), new Vector3(-0.5f, 0, 0), new Vector3(0, 0, -0.5f));
                    break;
                case PrimitiveType.Quad: Quad(Vector3.zero, new Vector3(0.5f, 0, 0), new Vector3(0, -0.5f, 0)); break;
                case PrimitiveType.Plane: Quad(Vector3.zero, new Vector3(5f, 0, 0), new Vector3(0, 0, -5f)); break;
                case PrimitiveType.Cylinder: Ring(0.5f, -1f, 1f, 20); Cap(0.5f, 1f, true, 20); Cap(0.5f, -1f, false, 20); break;
                case PrimitiveType.Sphere: Sphere(0.5f, 0f, 0f); break;
                case PrimitiveType.Capsule: Sphere(0.5f, -0.5f, 0.5f); break;
            }
            m.vertices = v.ToArray(); m.uv = uv.ToArray(); m.triangles = t.ToArray();
            m.RecalculateNormals(); m.RecalculateBounds();
            m.m_name = type.ToString();
            return m;
        }
        internal static GameObject Create(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Get(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = DefaultMaterial;
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = Get(type); break;
            }
            return go;
        }
        static Material s_default;
        static Material DefaultMaterial => s_default ? s_default : s_default = new Material(Shader.Find("Standard")) { m_name = "Default-Material" };
    }
}
