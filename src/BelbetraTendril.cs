using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ChildrenOfTheAncientHeart;

/// <summary>
/// A growing tendril: head and body mesh tiles swept along a path that ends in one of the heart's nozzles.
/// Every other body tile is mirrored along its length.
/// </summary>
internal static class BelbetraTendril
{
    const float Lift = 0.38f;   // centre off the ground

    static int solid = -1;
    static int Solid => solid < 0 ? solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle") : solid;

    static readonly List<Vector3> path = new();

    // ---------- altar ----------

    /// <summary>
    /// One tendril from an altar to a heart nozzle. It starts over the altar, drops to the floor behind it,
    /// follows a floor path toward the heart and hangs into the nozzle from the first clear point. Without a
    /// floor path it hangs straight to the heart, but only on the last try.
    /// </summary>
    internal static GameObject ToAltar(Transform altar, BelbetraHeartCore heart, int nozzle, bool lastTry)
    {
        var nozzlePos = heart.NozzlePos(nozzle);
        var nozzleDir = heart.NozzleDir(nozzle);
        float radius = BelbetraHeartChamber.Nozzles[nozzle].Radius;

        var up = altar.up;
        var back = -altar.forward;

        var points = new List<Vector3>
        {
            altar.position + up * 2.95f + back * 0.10f,
            altar.position + up * 2.50f + back * 0.55f,
            altar.position + up * 1.40f + back * 0.75f,
        };
        var floor = Floor(altar.position + back * 1.3f + Vector3.up * 0.5f);
        points.Add(floor);

        var crawl = Crawl(floor, heart);
        if (crawl == null)
        {
            // Earlier tries give up so another altar or nozzle can be tried; only the last accepts
            // a straight hang.
            if (!lastTry) return null;
            BelbetraPlugin.Log.LogInfo("BELBETRA tendril: no floor path from the altar at " +
                $"{altar.position:F0}, it hangs straight to the heart.");
            points.AddRange(Hang(floor + Vector3.up * 0.5f, nozzlePos, nozzleDir, 0f));
            return Build(points, radius, upright: true, sink: Into(points, heart.NozzleInner(nozzle)));
        }

        // The first crawl point at least three metres from the floor probe (or the last one) whose hang is clear
        // becomes the point where the tendril leaves the floor.
        int end = crawl.Count - 1;
        for (int i = 0; i < crawl.Count; i++)
        {
            // Before three metres out the tendril stays on the floor; the last crawl point is
            // always tried.
            if (i >= crawl.Count - 1 || Vector3.Distance(crawl[i], floor) >= 3f)
                if (Clear(Hang(crawl[i], nozzlePos, nozzleDir, 0.6f), heart)) { end = i; break; }
        }
        for (int i = 0; i <= end; i++) points.Add(crawl[i]);
        var dock = Hang(crawl[end], nozzlePos, nozzleDir, 0f);
        // Skip the hang's first point, which duplicates crawl[end].
        points.AddRange(dock.Skip(1));
        return Build(points, radius, upright: true, sink: Into(points, heart.NozzleInner(nozzle)));
    }

    /// <summary>
    /// Floor path from the altar's floor probe toward the heart. The target is the farthest ground point on the
    /// straight line to the heart that stays within 1.2 m of the probe's height. The navmesh path is resampled,
    /// pulled toward nearby walls, smoothed and put back onto the floor.
    /// </summary>
    static List<Vector3> Crawl(Vector3 foot, BelbetraHeartCore heart)
    {
        if (Pathfinding.instance == null) return null;

        var toward = heart.transform.position;
        toward.y = foot.y;
        var target = foot;
        float gap = Vector3.Distance(foot, toward);
        // Probe every metre; later hits overwrite earlier ones, so the target is the farthest
        // level ground, even past a gap.
        for (float d = 1f; d < gap; d += 1f)
        {
            if (!Physics.Raycast(Vector3.Lerp(foot, toward, d / gap) + Vector3.up * 1.5f, Vector3.down, out var ray, 3.5f, Solid)) continue;
            if (Mathf.Abs(ray.point.y - foot.y) >= 1.2f || Ours(ray.collider)) continue;
            target = ray.point;
        }

        // The shared path buffer makes Crawl non-reentrant.
        if (!Pathfinding.instance.GetPath(foot, target, path, Pathfinding.AgentType.Humanoid, false, true, false) ||
            path.Count < 2) return null;

        var raw = new List<Vector3>();
        for (int i = 0; i < path.Count - 1; i++)
        {
            // Resample at most 0.6 m apart so wall pulls and smoothing act at a steady spacing.
            int steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(path[i], path[i + 1]) / 0.6f));
            for (int s = 0; s < steps; s++) raw.Add(Vector3.Lerp(path[i], path[i + 1], s / (float)steps));
        }
        raw.Add(path[path.Count - 1]);
        for (int i = 1; i < raw.Count - 1; i++) raw[i] = ToWall(raw[i], raw[i + 1] - raw[i - 1]);
        // Three passes of a 5-point moving average; the two points at each end stay fixed to keep
        // the path anchored.
        for (int pass = 0; pass < 3; pass++)
        {
            var prev = raw.ToArray();
            for (int i = 2; i < raw.Count - 2; i++) raw[i] = (prev[i - 2] + prev[i - 1] + prev[i] + prev[i + 1] + prev[i + 2]) / 5f;
        }
        // Smoothing can lift or drop points off the floor, so each is re-probed from 0.6 m up.
        for (int i = 0; i < raw.Count; i++) raw[i] = Floor(raw[i] + Vector3.up * 0.6f);
        return raw;
    }

    /// <summary>
    /// Pull a path point sideways toward the nearest wall within 2.5 m, stopping 0.55 m short of it.
    /// </summary>
    static Vector3 ToWall(Vector3 p, Vector3 along)
    {
        along.y = 0;
        if (along.sqrMagnitude < 1e-4f) return p;
        var toward = Vector3.Cross(Vector3.up, along.normalized);
        var best = p;
        float bestDistance = 2.5f;
        // Both sides are tried; the shorter hit wins because bestDistance shrinks.
        foreach (var direction in new[] { toward, -toward })
        {
            if (!Physics.Raycast(p + Vector3.up * 0.4f, direction, out var hit, bestDistance, Solid)) continue;
            // Only near-vertical faces count as walls; normals with y of 0.5 or more are floors or
            // ramps.
            if (Ours(hit.collider) || Mathf.Abs(hit.normal.y) >= 0.5f) continue;
            bestDistance = hit.distance;
            best = p + direction * Mathf.Max(0f, hit.distance - 0.55f);
        }
        return best;
    }

    /// <summary>The surface under a point, lifted by the tendril's centre height.</summary>
    static Vector3 Floor(Vector3 p)
    {
        if (Physics.Raycast(p + Vector3.up * 0.5f, Vector3.down, out var floor, 4f, Solid) && !Ours(floor.collider))
            return floor.point + Vector3.up * Lift;
        return p;
    }

    /// <summary>Sagging curve from a point to a nozzle, ending <paramref name="into"/> behind the nozzle along its direction.</summary>
    static List<Vector3> Hang(Vector3 from, Vector3 nozzle, Vector3 dir, float into = 0.6f)
    {
        float gap = Vector3.Distance(from, nozzle);
        // The first control point sits a third of the way and sags 12% of the distance, so long
        // spans droop more.
        var lead = from + (nozzle - from) * 0.3f + Vector3.down * (0.12f * gap);
        // The second control point is out in front of the nozzle, 1.5 to 6 m along its direction,
        // so the curve arrives head-on.
        var through = nozzle + dir * Mathf.Clamp(gap * 0.3f, 1.5f, 6f);
        var landing = nozzle - dir * into;
        // One point per 0.8 m, at least 8 and at most 120.
        int steps = Mathf.Clamp(Mathf.CeilToInt(gap / 0.8f), 8, 120);
        var points = new List<Vector3>();
        for (int i = 0; i <= steps; i++)
        {
            float t = i / (float)steps, u = 1 - t;
            points.Add(u * u * u * from + 3 * u * u * t * lead + 3 * u * t * t * through + t * t * t * landing);
        }
        return points;
    }

    /// <summary>
    /// A tendril from a random point out of a nozzle's direction: the first solid surface along the aim,
    /// or a point in the air below it when nothing is hit.
    /// </summary>
    internal static GameObject Reaching(BelbetraHeartCore heart, int nozzle, System.Random random, out List<Vector3> span)
    {
        span = null;
        var hole = heart.NozzlePos(nozzle);
        var dir = heart.NozzleDir(nozzle);
        float radius = BelbetraHeartChamber.Nozzles[nozzle].Radius;

        for (int attempt = 0; attempt < 8; attempt++)
        {
            // Spread is up to ±0.45 per axis before normalising.
            var spread = new Vector3((float)random.NextDouble() - 0.5f, (float)random.NextDouble() - 0.5f, (float)random.NextDouble() - 0.5f) * 0.9f;
            var aim = (dir + spread).normalized;
            // The ray starts 1.2 m out to clear the heart's own surface.
            if (Physics.Raycast(hole + aim * 1.2f, aim, out var hit, 45f, Solid) && !Ours(hit.collider))
                span = Hang(hit.point + hit.normal * 0.4f, hole, dir);
            else
            {
                var target = hole + aim * (4f + (float)random.NextDouble() * 4f) +
                             Vector3.down * (7f + (float)random.NextDouble() * 7f);
                span = Hang(target, hole, dir);
            }
            // The eighth try is built even if blocked.
            if (Clear(span, heart) || attempt == 7)
            {
                // End on the nozzle itself
                var ends = new List<Vector3>(span) { [span.Count - 1] = hole };
                return Build(ends, radius, upright: false, sink: Into(ends, heart.NozzleInner(nozzle)));
            }
        }
        return null;
    }

    /// <summary>One thinner tendril growing off an existing tendril's path.</summary>
    internal static GameObject Branch(BelbetraHeartCore heart, List<Vector3> parent, System.Random random)
    {
        if (parent == null || parent.Count < 6) return null;
        for (int attempt = 0; attempt < 6; attempt++)
        {
            // Branch points sit in the middle 60% of the parent, clamped so along±1 exists.
            int along = Mathf.Clamp((int)(parent.Count * (0.2f + 0.6f * (float)random.NextDouble())), 1, parent.Count - 2);
            var fork = parent[along];
            var tangent = (parent[along + 1] - parent[along - 1]).normalized;
            // The y offset of -0.8 biases branches downward.
            var spread = new Vector3((float)random.NextDouble() - 0.5f, (float)random.NextDouble() - 0.8f, (float)random.NextDouble() - 0.5f) * 2f;
            // Remove the tangent part so branches leave sideways; near-parallel picks are redrawn.
            var dir = spread - tangent * Vector3.Dot(spread, tangent);
            if (dir.sqrMagnitude < 0.05f) continue;
            dir.Normalize();

            List<Vector3> span;
            // Hits closer than 2.5 m are ignored, giving a free hang instead.
            if (Physics.Raycast(fork + dir * 0.6f, dir, out var hit, 30f, Solid) && !Ours(hit.collider) && hit.distance > 2.5f)
                span = Hang(hit.point + hit.normal * 0.3f, fork, dir);
            else
                span = Hang(fork + dir * (3f + (float)random.NextDouble() * 4f) +
                            Vector3.down * (4f + (float)random.NextDouble() * 6f), fork, dir);
            if (Clear(span, heart) || attempt == 5)
                return Build(span, 0.12f, false, 0.55f + 0.2f * (float)random.NextDouble());
        }
        return null;
    }

    /// <summary>
    /// Whether a sphere swept along the path, except its last segments, hits nothing but the heart.
    /// </summary>
    static bool Clear(List<Vector3> span, BelbetraHeartCore heart)
    {
        // The last two segments are skipped because they enter the nozzle and would always touch
        // heart geometry.
        for (int i = 1; i < span.Count - 2; i++)
        {
            var a = span[i - 1];
            var b = span[i];
            float gap = Vector3.Distance(a, b);
            if (gap < 1e-3f) continue;
            // The sphere has radius 0.3; Ours-style heart colliders are ignored because every
            // tendril ends inside the heart.
            foreach (var hit in Physics.SphereCastAll(a, 0.3f, (b - a) / gap, gap, Solid))
            {
                var body = hit.collider;
                if (body == null || body.GetComponentInParent<BelbetraHeartCore>()) continue;
                // A sweep that starts overlapping reports distance zero and a zero point.
                if (hit.distance == 0f && hit.point == Vector3.zero) continue;
                return false;
            }
        }
        return true;
    }

    /// <summary>Whether a collider belongs to a heart.</summary>
    static bool Ours(Collider c) => c != null && c.GetComponentInParent<BelbetraHeartCore>() != null;

    /// <summary>
    /// Append the nozzle's inner points to the path and return their length; without inner points the path
    /// is extended 0.6 m straight on and no length is returned.
    /// </summary>
    static float Into(List<Vector3> points, List<Vector3> inner)
    {
        var skin = points[points.Count - 1];
        float length = 0;
        // Callers pass at least two points, which the fallback direction needs.
        if (inner.Count == 0)
        {
            points.Add(skin + (skin - points[points.Count - 2]).normalized * 0.6f);
            return 0f;
        }
        foreach (var inside in inner)
        {
            length += Vector3.Distance(points[points.Count - 1], inside);
            points.Add(inside);
        }
        return length;
    }

    // ---------- meshing ----------

    /// <summary>
    /// Catmull-Rom over the corners, parallel-transported frames, then the head and body tiles bent along the
    /// curve. The tendril narrows toward its end and further over the sunk length.
    /// </summary>
    internal static GameObject Build(List<Vector3> raw, float endRadius, bool upright, float thickness = 1f, float sink = 0f)
    {
        var head = BelbetraHeartChamber.TendrilHead;
        var body = BelbetraHeartChamber.TendrilBody;
        if (head == null || body == null || raw.Count < 2) return null;
        float scale = thickness;
        float headLength = BelbetraHeartChamber.TendrilHeadLength * thickness;
        float tileLength = BelbetraHeartChamber.TendrilTileLength * thickness;

        var points = new List<Vector3>();
        for (int i = 0; i < raw.Count - 1; i++)
        {
            // End indices are clamped, so the first and last segments reuse their own endpoint as
            // the outer control point.
            var p0 = raw[Mathf.Max(i - 1, 0)];
            var p1 = raw[i];
            var p2 = raw[i + 1];
            var p3 = raw[Mathf.Min(i + 2, raw.Count - 1)];
            // About one sample per 0.2 m; a 1 m segment gives 5 samples. Zero-length segments
            // still add one.
            int steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(p1, p2) / 0.2f));
            for (int s = 0; s < steps; s++)
            {
                float t = s / (float)steps, t2 = t * t, t3 = t2 * t;
                points.Add(0.5f * (2 * p1 + (p2 - p0) * t +
                    (2 * p0 - 5 * p1 + 4 * p2 - p3) * t2 +
                    (3 * p1 - p0 - 3 * p2 + p3) * t3));
            }
        }
        points.Add(raw[raw.Count - 1]);
        int count = points.Count;
        var arc = new float[count];
        for (int i = 1; i < count; i++) arc[i] = arc[i - 1] + Vector3.Distance(points[i], points[i - 1]);
        float total = arc[count - 1];
        // Under half a metre there is no room for the head tile.
        if (total < 0.5f) return null;

        var tan = new Vector3[count];
        for (int i = 0; i < count; i++) tan[i] = (points[Mathf.Min(i + 1, count - 1)] - points[Mathf.Max(i - 1, 0)]).normalized;
        var nrm = new Vector3[count];
        var bin = new Vector3[count];
        // Seed the normal from world up unless the start runs nearly vertical, where up would be
        // almost parallel to the tangent.
        var f = Mathf.Abs(tan[0].y) < 0.9f ? Vector3.up : Vector3.forward;
        nrm[0] = (f - tan[0] * Vector3.Dot(f, tan[0])).normalized;
        for (int i = 1; i < count; i++)
        {
            // Parallel transport: project the previous normal off the new tangent, so the frame
            // never twists. A cusp keeps the old normal.
            var n = nrm[i - 1] - tan[i] * Vector3.Dot(nrm[i - 1], tan[i]);
            nrm[i] = n.sqrMagnitude > 1e-8f ? n.normalized : nrm[i - 1];
        }
        for (int i = 0; i < count; i++) bin[i] = Vector3.Cross(tan[i], nrm[i]);

        // Body half-width is taken as 0.45 at thickness 1; endScale sizes the tip to 1.15 of the
        // nozzle radius, kept within a quarter to full width.
        float endScale = Mathf.Clamp(endRadius * 1.15f / (0.45f * thickness), 0.25f, 1f);
        var vertices = new List<Vector3>();
        var normals = new List<Vector3>();
        var uvs = new List<Vector2>();
        var triangles = new List<int>();
        int index = 0;
        System.Action<Mesh, float, bool> emit = (mesh, offset, mirror) =>
        {
            var verts = mesh.vertices;
            var dirs = mesh.normals;
            var uv = mesh.uv;
            var tris = mesh.triangles;
            int baseVertex = vertices.Count;
            for (int i = 0; i < verts.Length; i++)
            {
                float along = verts[i].x * scale;
                // A mirrored tile runs backwards over the same span, so its x normals and triangle
                // winding are flipped below too.
                if (mirror) along = tileLength - along;
                // Vertices past the curve's end are clamped onto the last sample, so the final
                // tile bunches up there rather than overshooting.
                float s = Mathf.Clamp(offset + along, 0, total);
                int seg = Search(arc, s);
                float t = (s - arc[seg]) / Mathf.Max(arc[seg + 1] - arc[seg], 1e-6f);
                // Frames are lerped between samples, not re-orthonormalised; at 0.2 m sampling the
                // drift stays small.
                var tangent = Vector3.Lerp(tan[seg], tan[seg + 1], t);
                var normal = Vector3.Lerp(nrm[seg], nrm[seg + 1], t);
                var side = Vector3.Lerp(bin[seg], bin[seg + 1], t);
                // Taper starts up to 5 m before the sunk part, or over half the visible length on
                // short tendrils. If sink reaches total, reach goes to zero or below and the ratio
                // below is undefined.
                float reach = Mathf.Min(5f, (total - sink) * 0.5f);
                float narrow = Mathf.Lerp(1f, endScale, Mathf.Clamp01((s - (total - sink - reach)) / reach));
                // Inside the nozzle the width drops a further 45% linearly, so the end sinks in
                // thinner than the opening.
                if (sink > 0f && s > total - sink)
                    narrow *= Mathf.Lerp(1f, 0.55f, (s - (total - sink)) / sink);
                vertices.Add(Vector3.Lerp(points[seg], points[seg + 1], t) +
                             (normal * verts[i].y + side * verts[i].z) * scale * narrow);
                float along_n = mirror ? -dirs[i].x : dirs[i].x;
                normals.Add((tangent * along_n + normal * dirs[i].y + side * dirs[i].z).normalized);
                uvs.Add(uv[i]);
            }
            for (int i = 0; i < tris.Length; i += 3)
            {
                if (mirror) // one flip per segment keeps the face normals outward
                {
                    triangles.Add(baseVertex + tris[i]);
                    triangles.Add(baseVertex + tris[i + 2]);
                    triangles.Add(baseVertex + tris[i + 1]);
                }
                else
                {
                    triangles.Add(baseVertex + tris[i]);
                    triangles.Add(baseVertex + tris[i + 1]);
                    triangles.Add(baseVertex + tris[i + 2]);
                }
            }
        };
        emit(head, 0, false);
        // Mirrored on every other segment
        for (float at = headLength; at < total; at += tileLength, index++)
            emit(body, at, index % 2 == 1);

        // 32-bit indices, since long tendrils can pass 65535 vertices.
        var mesh = new Mesh { name = "BELBETRA tendril", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        mesh.SetVertices(vertices);
        mesh.SetNormals(normals);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateBounds();
        mesh.RecalculateTangents();

        var tendril = new GameObject("BELBETRA tendril");
        tendril.AddComponent<MeshFilter>().sharedMesh = mesh;
        tendril.AddComponent<MeshRenderer>().sharedMaterial = BelbetraHeartChamber.TendrilMaterial;
        // The mesh is built per tendril, so it is destroyed with the object.
        tendril.AddComponent<BelbetraOwnedMesh>().Mesh = mesh;
        return tendril;
    }

    /// <summary>
    /// Binary search for the last arc index whose start is at or below s, kept at most count-2 so
    /// seg+1 is always valid. Example: arc {0, 1, 2.5}, s = 1.7 gives 1; s = 9 gives 1.
    /// </summary>
    static int Search(float[] arc, float s)
    {
        int lo = 0, hi = arc.Length - 2;
        while (lo < hi)
        {
            int mid = (lo + hi + 1) / 2;
            if (arc[mid] <= s) lo = mid; else hi = mid - 1;
        }
        return lo;
    }
}

// Destroys the generated mesh together with its object.
public sealed class BelbetraOwnedMesh : MonoBehaviour
{
    public Mesh Mesh;

    private void OnDestroy()
    {
        if (Mesh != null) Destroy(Mesh);
    }
}
