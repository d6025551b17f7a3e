/*
 * Builds the rendering assets from embedded resources. These are one shared atlas material, a
 * two-sided flat sheet mesh, and meshes read from a custom binary format. All of them are cached
 * in static fields after the first build. AddStatic attaches a mesh with that material under a
 * transform. AddWalker builds a three-bone skinned rig from a skinned mesh and adds a
 * BelbetraWalker to drive it. BelbetraWalker swings the two leg bones and moves the model root
 * each frame, based on how far the owner has moved and whether its Character is attacking.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace ChildrenOfTheAncientHeart;

internal static class BelbetraAssets
{
    static Material material;
    static Mesh sheet;
    static readonly Dictionary<string, Model> models = new();

    internal sealed class Model
    {
        public Mesh Mesh;
        public bool Skinned;
        public Vector3 PivotA;
        public Vector3 PivotB;
    }

    internal static Material Material()
    {
        // Lazily created and then reused by every model; ZNetScene.instance must already exist on
        // the first call.
        if (material != null) return material;
        ZNetScene scene = ZNetScene.instance;
        material = StoneSoldier.CreateMaterial(scene.GetPrefab("StoneGolem"),
            StoneSoldier.Need(scene, "JotunWarrior"), "b1_atlas.jpg", "b1_atlas_n.jpg", true);
        material.name = "BELBETRA bunch1";
        // A _Cull value of 0 turns off back-face culling, so open or single-sided parts of the
        // atlas models stay visible from behind.
        if (material.HasProperty("_Cull")) material.SetFloat("_Cull", 0);
        return material;
    }

    internal static Sprite Icon(string name) => BelbetraAltars.LoadIcon("b1_icon_" + name + ".png");

    /// <summary>
    /// A 0.3 by 0.3 square lying 0.02 above its origin, used as the contract model.
    /// </summary>
    internal static Mesh Sheet()
    {
        if (sheet != null) return sheet;
        sheet = new Mesh { name = "BELBETRA sheet" };
        // Vertices 0 to 3 form the top face and 4 to 7 the bottom face. They share positions but
        // have opposite normals and opposite winding (0,2,1 against 4,5,6), so the sheet is lit
        // correctly from both sides.
        sheet.vertices = new[]
        {
            new Vector3(-0.15f, 0.02f, -0.15f), new Vector3(0.15f, 0.02f, -0.15f),
            new Vector3(0.15f, 0.02f, 0.15f), new Vector3(-0.15f, 0.02f, 0.15f),
            new Vector3(-0.15f, 0.02f, -0.15f), new Vector3(0.15f, 0.02f, -0.15f),
            new Vector3(0.15f, 0.02f, 0.15f), new Vector3(-0.15f, 0.02f, 0.15f),
        };
        sheet.uv = new[]
        {
            new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1),
            new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1),
        };
        sheet.normals = new[]
        {
            Vector3.up, Vector3.up, Vector3.up, Vector3.up,
            Vector3.down, Vector3.down, Vector3.down, Vector3.down,
        };
        sheet.triangles = new[] { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7 };
        sheet.RecalculateTangents();
        sheet.RecalculateBounds();
        StoneSoldier.owned.Add(sheet);
        return sheet;
    }

    internal static Model Load(string name)
    {
        // A cached entry whose Mesh reports null, for example after Unity destroyed it, is loaded
        // again.
        if (models.TryGetValue(name, out Model cached) && cached.Mesh != null) return cached;
        using BinaryReader reader = new(StoneSoldier.Resource("b1_" + name + ".mesh"));
        // File layout: an 8-byte ASCII tag, then vertex count, index count and a skinned flag as
        // int32. Each vertex follows with position, normal and uv (8 floats), plus 2 weight floats
        // when skinned. Then come the int32 indices, and, if skinned, two pivot vectors.
        if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != "COAHS001")
        {
            throw new InvalidDataException("Mesh header: " + name);
        }

        int vertexCount = reader.ReadInt32();
        int indexCount = reader.ReadInt32();
        bool skinned = reader.ReadInt32() != 0;
        Vector3[] positions = new Vector3[vertexCount];
        Vector3[] normals = new Vector3[vertexCount];
        Vector2[] uv = new Vector2[vertexCount];
        BoneWeight[] weights = skinned ? new BoneWeight[vertexCount] : null;
        for (int i = 0; i < vertexCount; ++i)
        {
            positions[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            uv[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
            if (skinned) weights[i] = Weight(reader.ReadSingle(), reader.ReadSingle());
        }

        int[] indices = new int[indexCount];
        for (int i = 0; i < indexCount; ++i) indices[i] = reader.ReadInt32();
        Model model = new() { Skinned = skinned };
        if (skinned)
        {
            model.PivotA = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            model.PivotB = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        Mesh mesh = new()
        { name = "BELBETRA_" + name, indexFormat = vertexCount > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
        mesh.vertices = positions;
        mesh.normals = normals;
        mesh.uv = uv;
        mesh.triangles = indices;
        Color32[] colours = new Color32[vertexCount];
        // Vertex colours are set to opaque white so that a shader multiplying by vertex colour
        // leaves the texture unchanged.
        for (int i = 0; i < vertexCount; ++i) colours[i] = new Color32(255, 255, 255, 255);
        mesh.colors32 = colours;
        if (skinned)
        {
            mesh.boneWeights = weights;
            // The bind poses are in the same order as AddWalker's bones: root, leg A, leg B. A leg
            // bone placed at its pivot therefore leaves the mesh undeformed at rest.
            mesh.bindposes = new[] { Matrix4x4.identity, Matrix4x4.Translate(-model.PivotA), Matrix4x4.Translate(-model.PivotB) };
        }

        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        StoneSoldier.owned.Add(mesh);
        model.Mesh = mesh;
        models[name] = model;
        return model;
    }

    /// <summary>
    /// a and b are the weights of bones 1 and 2, and bone 0 receives the remainder clamped to 0..1.
    /// The sort puts the largest weight first. Example: a=0.7, b=0.1 gives weights {0.2,0.7,0.1},
    /// which are ordered as bone1 0.7, bone0 0.2, bone2 0.1.
    /// </summary>
    static BoneWeight Weight(float a, float b)
    {
        int[] bones = { 0, 1, 2 };
        float[] weights = { Mathf.Clamp01(1 - a - b), a, b };
        Array.Sort(weights, bones);
        return new BoneWeight
        {
            boneIndex0 = bones[2], weight0 = weights[2],
            boneIndex1 = bones[1], weight1 = weights[1],
            boneIndex2 = bones[0], weight2 = weights[0],
        };
    }

    internal static GameObject AddStatic(Transform parent, string name)
    {
        GameObject model = new("BELBETRA model");
        model.transform.SetParent(parent, false);
        model.layer = parent.gameObject.layer;
        model.AddComponent<MeshFilter>().sharedMesh = Load(name).Mesh;
        model.AddComponent<MeshRenderer>().sharedMaterial = Material();
        return model;
    }

    internal static BelbetraWalker AddWalker(GameObject owner, string name)
    {
        Model data = Load(name);
        GameObject root = new("BELBETRA model");
        root.transform.SetParent(owner.transform, false);
        root.layer = owner.layer;
        GameObject a = new("BELBETRA leg A");
        a.transform.SetParent(root.transform, false);
        a.transform.localPosition = data.PivotA;
        GameObject b = new("BELBETRA leg B");
        b.transform.SetParent(root.transform, false);
        b.transform.localPosition = data.PivotB;
        SkinnedMeshRenderer renderer = root.AddComponent<SkinnedMeshRenderer>();
        renderer.sharedMesh = data.Mesh;
        renderer.sharedMaterial = Material();
        // This order must match the bind poses written in Load, or the legs will be skinned around
        // the wrong points.
        renderer.bones = new[] { root.transform, a.transform, b.transform };
        renderer.rootBone = root.transform;
        // Fixed bounds, together with updateWhenOffscreen, keep the walker from being culled while
        // its bones move.
        renderer.localBounds = data.Mesh.bounds;
        renderer.updateWhenOffscreen = true;
        BelbetraWalker walker = owner.AddComponent<BelbetraWalker>();
        walker.Model = root.transform;
        walker.LegA = a.transform;
        walker.LegB = b.transform;
        return walker;
    }
}

/// <summary>
/// Drives the rig built by AddWalker. Character must be assigned separately; while it is null the
/// lunge never plays.
/// </summary>
public sealed class BelbetraWalker : MonoBehaviour
{
    public Transform Model;
    public Transform LegA;
    public Transform LegB;
    public Character Character;
    public float StepLength = 0.55f;
    public float Swing = 24f;
    public float Bob = 0.025f;
    public float Sway = 2.5f;
    public float Lunge = 16f;

    Vector3 last;
    float phase;
    float moving;
    float attacking;

    /// <summary>
    /// Resets the last position so that the first frame after enabling does not count a jump as
    /// walking.
    /// </summary>
    void OnEnable() => last = transform.position;

    void LateUpdate()
    {
        float delta = Time.deltaTime;
        if (delta <= 0 || Model == null || LegA == null || LegB == null) return;
        Vector3 travelled = transform.position - last;
        last = transform.position;
        travelled.y = 0;
        // Movement per frame is capped at StepLength, so a teleport advances the gait by at most
        // half a cycle.
        float distance = Mathf.Min(travelled.magnitude, StepLength);
        // Counts as walking above 0.15 units per second of horizontal speed.
        bool walking = distance / delta > 0.15f;
        // Eases in and out at a rate of 4 per second, so legs need 0.25 s to reach full swing.
        moving = Mathf.MoveTowards(moving, walking ? 1f : 0f, delta * 4f);
        // Covering one StepLength adds π to phase. At 0.55 per step, the legs therefore complete
        // one full sine cycle every 1.1 units travelled.
        phase += distance / StepLength * Mathf.PI;
        float left = Mathf.Sin(phase) * moving;
        LegA.localRotation = Quaternion.Euler(left * Swing, 0, 0);
        LegB.localRotation = Quaternion.Euler(-left * Swing, 0, 0);
        attacking = Mathf.MoveTowards(attacking, Character != null && Character.InAttack() ? 1f : 0f, delta * 5f);
        // Taking the absolute value of the cosine gives two bobs per leg cycle, one for each step.
        Model.localPosition = Vector3.up * Mathf.Abs(Mathf.Cos(phase)) * Bob * moving;
        Model.localRotation = Quaternion.Euler(attacking * Lunge, 0, left * Sway);
    }
}
