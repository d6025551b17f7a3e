using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace ChildrenOfTheAncientHeart
{
    /// <summary>
    /// Grows clusters of rock patches over the stair-chamber's levels. Each try picks a
    /// random point inside a level, casts outwards, sideways or up and down, and lays a
    /// cluster of patches where the surface it hits is flat enough. Only the levels near
    /// the player are grown; levels far away are thrown away again.
    /// </summary>
    internal static class BelbetraDungeonDecor
    {
        /// <summary>The stair-chamber's twelve levels.</summary>
        private const int Levels = 12;
        /// <summary>Patches tried per level, at random places on its slabs.</summary>
        private const int Tries = 140;
        /// <summary>How many places with growth a level stops at.</summary>
        private const int PerLevel = 22;
        /// <summary>Metres between levels.</summary>
        private const float LevelHeight = 10f;
        /// <summary>Height of the top level's floor above the centre.</summary>
        private const float TopFloor = 5.25f;
        /// <summary>Half the width of the room the stairs climb.</summary>
        private const float Half = 28f;
        /// <summary>Only the levels the player comes within this of are grown.</summary>
        private const float MakeWithin = 26f;
        /// <summary>Beyond this away from a level's height its patches are thrown away to keep the build light.</summary>
        private const float DropBeyond = 46f;

        /// <summary>One patch per shape, cut from the one mesh they are shipped in.</summary>
        private static Mesh[] patches;
        /// <summary>Each patch's width (x) and full height (y) in metres.</summary>
        private static Vector2[] sizes;
        private static Material material;
        /// <summary>When on, the mod's own pieces and built pieces count as ground to grow on.</summary>
        private static bool allowPieces;
        private static readonly GameObject[] levels = new GameObject[Levels];
        private static readonly float[] retryAt = new float[Levels];
        private static readonly int[] tries = new int[Levels];
        private static float nextLook;
        private static int mask = -1;
        private static float tolerance = .3f;

        /// <summary>Things no patch may grow on.</summary>
        private static readonly string[] Movable =
            { "GateDoor", "WoodBoards", "Chain", "Drawbridge", "bridge", "Rubble", "Chest", "Statue", "BELBETRA_" };

        /// <summary>Forgets every level's growth and the loaded patches, so a new dungeon is grown fresh.</summary>
        internal static void Clear()
        {
            for (int i = 0; i < Levels; i++)
            {
                if (levels[i] != null) UnityEngine.Object.Destroy(levels[i]);
                levels[i] = null;
                retryAt[i] = 0f;
                tries[i] = 0;
            }
            patches = null;
            sizes = null;
            material = null;
        }

        /// <summary>Reads all the patches once (each cut to its vertex and triangle range) and makes their one shared, instanced material.</summary>
        private static void Load()
        {
            if (patches != null && patches.Length > 0 && patches[0] != null && material != null) return;
            // The patch list's vertex, normal, uv and triangle ranges index into this one shared
            // mesh, so the two resource files must be built together.
            BelbetraAltars.ReadMeshes("decor_macki.bin", out Mesh shared, out _);
            Vector3[] vertices = shared.vertices;
            Vector3[] normals = shared.normals;
            Vector2[] uv = shared.uv;
            int[] triangles = shared.triangles;
            var meshes = new List<Mesh>();
            var proportions = new List<Vector2>();
            using (var list = new StreamReader(StoneSoldier.Resource("decor_macki.txt")))
                for (string line; (line = list.ReadLine()) != null;)
                {
                    if (line.StartsWith("#") || line.Trim().Length == 0) continue;
                    string[] bits = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // Columns are vertex start, vertex count, triangle start and triangle length,
                    // then width and height; a line with fewer than six columns throws here.
                    int from = int.Parse(bits[0]), count = int.Parse(bits[1]), at = int.Parse(bits[2]), length = int.Parse(bits[3]);
                    var patch = new Mesh { name = "BELBETRA growth " + meshes.Count };
                    patch.vertices = vertices.Skip(from).Take(count).ToArray();
                    patch.normals = normals.Skip(from).Take(count).ToArray();
                    patch.uv = uv.Skip(from).Take(count).ToArray();
                    var ours = new int[length];
                    // Triangle indices in the shared mesh are absolute; subtracting the range
                    // start makes them index into this patch's own vertex array, which starts at
                    // zero.
                    for (int index = 0; index < length; index++) ours[index] = triangles[at + index] - from;
                    patch.triangles = ours;
                    patch.RecalculateBounds();
                    patch.RecalculateTangents();
                    StoneSoldier.owned.Add(patch);
                    meshes.Add(patch);
                    proportions.Add(new Vector2(
                        float.Parse(bits[4], CultureInfo.InvariantCulture), float.Parse(bits[5], CultureInfo.InvariantCulture)));
                }
            patches = meshes.ToArray();
            sizes = proportions.ToArray();
            material = BelbetraHeartChamber.Surface("decor_macki.jpg", "decor_macki_n.jpg", "decor_macki.jpg", 0.1f);
            material.enableInstancing = true;
        }

        /// <summary>
        /// Checked once a second: levels near the player that have no growth are grown,
        /// one level a tick; levels far away, or all of them when the player is outside
        /// the chamber, are thrown away.
        /// </summary>
        internal static void Tick(Vector3 centre, Player player)
        {
            if (player == null || Time.time < nextLook) return;
            nextLook = Time.time + 1f;
            Vector3 at = player.transform.position;
            bool insideChamber = Mathf.Abs(at.x - centre.x) < Half + 8f && Mathf.Abs(at.z - centre.z) < Half + 8f;
            for (int level = 0; level < Levels; level++)
            {
                float floor = centre.y + TopFloor - level * LevelHeight;
                // Distance is measured to the middle of the level's height, five metres above its
                // floor; with the player 30 m from that middle the level is kept but not grown,
                // and beyond 46 m it is dropped.
                float away = Mathf.Abs(at.y - (floor + 5f));
                if (!insideChamber || away > DropBeyond)
                {
                    if (levels[level] != null) { UnityEngine.Object.Destroy(levels[level]); levels[level] = null; tries[level] = 0; }
                    continue;
                }
                // A level is grown only when empty, within reach, past its retry time and not
                // given up on; after 16 failures, or any exception, it stays ungrown until Clear.
                if (levels[level] != null || away > MakeWithin || Time.time < retryAt[level] || tries[level] > 15) continue;
                // A level that yields too little waits four seconds before it is tried again.
                try { Load(); GameObject grown = Make(centre, level, floor); if (grown != null) levels[level] = grown; else { tries[level]++; retryAt[level] = Time.time + 4f; } }
                catch (Exception failure) { BelbetraPlugin.Log.LogWarning("BELBETRA growth: " + failure); tries[level] = 99; }
                // Returning after any attempt spreads the raycast cost so at most one level is
                // built per second.
                return; // one level a tick
            }
        }

        /// <summary>
        /// Raycasts against solid ground only: not triggers, not the dungeon itself, not
        /// the movable things above, the body, the heart or any character, and - unless
        /// pieces are allowed - no built piece.
        /// </summary>
        private static bool Hit(Vector3 from, Vector3 dir, float max, out RaycastHit hit)
        {
            if (mask < 0) mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
            if (!Physics.Raycast(from, dir, out hit, max, mask)) return false;
            Collider box = hit.collider;
            if (box == null || box.isTrigger) return false;
            // The dungeon's own geometry is skipped so patches only land on ground that is not
            // part of it.
            if (box.transform.root.name.StartsWith("BELBETRA dungeon"))
                return false;
            ZNetView netView = box.GetComponentInParent<ZNetView>();
            string owner = netView != null ? netView.gameObject.name : "";
            foreach (string name in Movable)
                if (owner.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // With pieces allowed, the mod's own prefixed objects may be grown on, while
                    // every other listed name still blocks.
                    if (allowPieces && name == "BELBETRA_") continue;
                    return false;
                }
            return box.GetComponentInParent<BelbetraColossusCore>() == null && box.GetComponentInParent<BelbetraHeartCore>() == null
                && box.GetComponentInParent<Character>() == null && (allowPieces || box.GetComponentInParent<Piece>() == null);
        }

        /// <summary>True when the surface under every corner of the box lies at the point's own depth and faces the same way.</summary>
        private static bool Flat(Vector3 point, Vector3 normal, Vector3 right, Vector3 up, float halfWidth, float halfHeight)
        {
            foreach (Vector3 offset in new[] { right * halfWidth, -right * halfWidth, up * halfHeight, -up * halfHeight,
                (right * halfWidth + up * halfHeight) * .7f, (-right * halfWidth - up * halfHeight) * .7f })
            {
                // Each corner is cast back from 0.6 m in front of the surface over 0.9 m; a hit at
                // about 0.6 m, within the tolerance, means the surface there is level with the
                // centre point.
                Vector3 from = point + offset + normal * .6f;
                if (!Hit(from, -normal, .9f, out RaycastHit sideways)) return false;
                if (Mathf.Abs(sideways.distance - .6f) > tolerance || Vector3.Dot(sideways.normal, normal) < .9f) return false;
            }
            return true;
        }

        /// <summary>Grows one primary piece off a hit, with up to two companions laid beside it, each companion checked on its own; returns how many pieces grew, none when the primary does not fit.</summary>
        private static int Cluster(GameObject root, RaycastHit hit, int first, int second, int third, int count, float scale, float roll, float secondTurn, float thirdTurn)
        {
            Vector3 normal = hit.normal;
            Quaternion standing = Quaternion.LookRotation(normal,
                Mathf.Abs(normal.y) > .9f ? Vector3.forward : Vector3.up) * Quaternion.Euler(0f, 0f, roll);
            int grown = 0;
            Vector3 point = hit.point;
            for (int piece = 0; piece < count; piece++)
            {
                int index = piece == 0 ? first : piece == 1 ? second : third;
                var turning = standing * Quaternion.Euler(0f, 0f, piece == 0 ? 0f : piece == 1 ? secondTurn : thirdTurn);
                Vector3 right = turning * Vector3.right, up = turning * Vector3.up;
                Vector3 centre = point + (piece == 1
                    ? standing * Vector3.up * (sizes[first].y * scale * .55f) + standing * Vector3.right * (sizes[first].x * scale * .15f)
                    : piece == 2 ? -(standing * Vector3.right) * (sizes[first].x * scale * .45f) : Vector3.zero);
                float height = scale * (piece == 0 ? 1f : .85f);
                bool held = false;
                // Each failed fit shrinks the patch to 72 percent, up to three tries: a scale of 8
                // is tried at 8, 5.76 and 4.15.
                for (int tried = 0; tried < 3 && !held; tried++)
                {
                    held = Flat(centre, normal, right, up, sizes[index].x * height * .46f, sizes[index].y * height * .46f);
                    height *= .72f;
                }
                // Without the primary patch the companions have nothing to sit beside, so the
                // whole cluster is dropped; a failed companion is simply skipped.
                if (!held) { if (piece == 0) break; continue; }
                // The loop shrinks once more after a successful fit, so this undoes that last step
                // to get the size that actually passed.
                height /= .72f;
                var clone = new GameObject("growth");
                clone.transform.SetParent(root.transform, false);
                // Each later piece sits slightly further off the surface so overlapping patches do
                // not flicker against each other.
                clone.transform.SetPositionAndRotation(centre + normal * (.015f + .020f * piece), turning);
                // Depth is halved so the patches stay flat against the surface.
                clone.transform.localScale = new Vector3(height, height, height * .5f);
                clone.AddComponent<MeshFilter>().sharedMesh = patches[index];
                var rendering = clone.AddComponent<MeshRenderer>();
                rendering.sharedMaterial = material;
                rendering.shadowCastingMode = ShadowCastingMode.Off;
                grown++;
            }
            return grown;
        }

        /// <summary>
        /// Fills a level's room with growth. Each try picks a free point in the level and
        /// casts sideways, down or up to the nearest solid surface, then grows one cluster
        /// there. A level with too few places is thrown away so it can be tried again.
        /// </summary>
        private static GameObject Make(Vector3 centre, int level, float floor)
        {
            // A fixed seed per level makes every level grow the same layout each time it is
            // rebuilt.
            var random = new System.Random(level * 7919 + 104729);
            Func<float, float, float> between = (a, b) => a + (float)random.NextDouble() * (b - a);
            var root = new GameObject("BELBETRA growth level " + level);
            int grown = 0, reachable = 0, patchCount = 0;
            for (int tried = 0; tried < Tries && grown < PerLevel; tried++)
            {
                Vector3 at = new Vector3(
                    centre.x + between(-Half, Half),
                    floor + between(1f, 8.5f),
                    centre.z + between(-Half, Half));
                double directionRoll = random.NextDouble();
                float turn = between(0f, Mathf.PI * 2f);
                // About 55 percent of tries cast sideways at walls, 25 percent down at floors and
                // 20 percent up at ceilings.
                Vector3 direction = directionRoll < .55
                    ? new Vector3(Mathf.Sin(turn), 0f, Mathf.Cos(turn))
                    : directionRoll < .8 ? Vector3.down : Vector3.up;
                int first = random.Next(patches.Length);
                int count = 1 + (random.NextDouble() < .7 ? 1 : 0) + (random.NextDouble() < .3 ? 1 : 0);
                float scale = between(5.5f, 9.5f), roll = between(0f, 360f);
                float secondTurn = 180f + between(-25f, 25f), thirdTurn = 90f + between(-30f, 30f);
                int second = random.Next(patches.Length), third = random.Next(patches.Length);
                if (mask < 0) mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
                // A start point inside solid geometry is skipped, since a ray from there would hit
                // the inside of a surface.
                if (!Physics.CheckSphere(at, .4f, mask) && Hit(at, direction, 30f, out RaycastHit hit))
                {
                    reachable++;
                    int made = Cluster(root, hit, first, second, third, count, scale, roll, secondTurn, thirdTurn);
                    patchCount += made;
                    if (made > 0)
                        grown++;
                }
            }
            // Thin results are thrown away for retry while fewer than ten failures have been
            // counted; after that any level with at least one reachable surface is kept.
            if (reachable == 0 || (grown < 6 && tries[level] < 10))
            {
                UnityEngine.Object.Destroy(root);
                return null;
            }
            BelbetraPlugin.Log.LogInfo("BELBETRA growth: level " + (level + 1) + ": " + patchCount + " patches in " + grown + " places.");
            return root;
        }

        /// <summary>Grows up to <paramref name="want"/> clusters within a box about a centre, casting along the given directions, and parents them under one object; null when nothing was reached.</summary>
        internal static GameObject Around(string name, Vector3 centre, Quaternion facing, Vector3 min, Vector3 max,
            Vector3[] directions, int want, int seed, bool onPieces, float scaleMin, float scaleMax, out int clusters, float reach = 14f)
        {
            clusters = 0;
            Load();
            var random = new System.Random(seed);
            Func<float, float, float> between = (a, b) => a + (float)random.NextDouble() * (b - a);
            var root = new GameObject(name);
            int reached = 0;
            // These settings are read by Hit and Flat for the rest of this call, and the finally
            // block puts them back so dungeon growth is unaffected.
            allowPieces = onPieces;
            tolerance = onPieces ? .55f : .3f;
            try
            {
                // Tries are capped at twelve per wanted cluster so a box with few surfaces cannot
                // loop for long.
                for (int tried = 0; tried < want * 12 && clusters < want; tried++)
                {
                    Vector3 at = centre + facing * new Vector3(
                        between(min.x, max.x), between(min.y, max.y), between(min.z, max.z));
                    Vector3 ray = facing * directions[random.Next(directions.Length)];
                    int first = random.Next(patches.Length), second = random.Next(patches.Length), third = random.Next(patches.Length);
                    int count = 1 + (random.NextDouble() < .7 ? 1 : 0) + (random.NextDouble() < .3 ? 1 : 0);
                    float scale = between(scaleMin, scaleMax), roll = between(0f, 360f);
                    float secondTurn = 180f + between(-25f, 25f), thirdTurn = 90f + between(-30f, 30f);
                    if (mask < 0) mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
                    if (Physics.CheckSphere(at, .3f, mask) || !Hit(at, ray, reach, out RaycastHit hit)) continue;
                    reached++;
                    if (Cluster(root, hit, first, second, third, count, scale, roll, secondTurn, thirdTurn) > 0) clusters++;
                }
            }
            finally
            {
                allowPieces = false;
                tolerance = .3f;
            }
            // Null is returned only when no ray reached a surface; a root with reached surfaces
            // but no fitting patches is still returned empty.
            if (reached == 0) { UnityEngine.Object.Destroy(root); return null; }
            return root;
        }
    }
}
