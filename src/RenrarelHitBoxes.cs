using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ChildrenOfTheAncientHeart;

/// <summary>His size as collision capsules, laid out along the limbs he
/// actually has.</summary>
internal static class RenrarelHitBoxes
{
    // a capsule along a limb.  Skeleton bone scales are not uniform — a calf is
    // stretched tall into the boss's legs — so the shape is built by hand, with
    // the scale its bone actually has folded back out rather than inherited.
    internal static void Limb(Dictionary<string, Transform> bones, string from, string to, float radius, int layer)
    {
        // A missing bone on either end silently skips the limb, so a renamed bone drops its
        // hitbox.
        if (!bones.TryGetValue(from, out var a) || !bones.TryGetValue(to, out var b)) return;
        var between = b.position - a.position;
        var length = between.magnitude;
        // Under 0.05 units the direction between bones is unreliable for the rotation, so no
        // capsule is made.
        if (length < 0.05f) return;

        var hull = new GameObject("BELBETRA hitbox") { layer = layer };
        // Parented without keeping world pose first, then placed in world space, so it follows the
        // bone afterwards.
        hull.transform.SetParent(a, false);
        hull.transform.position = (a.position + b.position) * 0.5f;
        hull.transform.rotation = Quaternion.FromToRotation(Vector3.up, between / length);

        var scale = hull.transform.lossyScale;
        // Dividing by the inherited Y scale undoes it; the floor of 1e-4 avoids dividing by zero
        // on a collapsed bone.
        var lengthScale = Mathf.Max(1e-4f, Mathf.Abs(scale.y));
        // The radius is scaled by the larger of the two cross axes, so it is unscaled by that.
        var crossScale = Mathf.Max(1e-4f, Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z)));
        var capsule = hull.AddComponent<CapsuleCollider>();
        // Direction 1 is the local Y axis, which the rotation above aligned with the limb.
        capsule.direction = 1;
        capsule.radius = radius / crossScale;
        // Height includes both end caps: a 4-unit limb with radius 0.5 gives height 5 before
        // unscaling.
        capsule.height = (length + radius * 2f) / lengthScale;
    }
}
