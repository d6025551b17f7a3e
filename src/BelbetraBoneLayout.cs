using System;
using System.Collections.Generic;
using UnityEngine;

namespace ChildrenOfTheAncientHeart
{
    // Body bones are driven after the Animator so the mesh keeps up with the scaled rig.
    // Local holds the rest pose, Vanilla the original pose; whatever the animator moves on top
    // of Vanilla is added on top of Local, so animation motion is kept while the rest pose changes.
    // When the legs are stretched, the feet are planted again after the bones are written.
    public sealed class BelbetraBoneLayout : MonoBehaviour
    {
        /// <summary>
        /// Bones, Local and Vanilla are matched by index; only indices present in both Bones and
        /// Local are written, and Vanilla is used only when its length equals Local's.
        /// </summary>
        public Transform[] Bones;
        public Vector3[] Local;
        public Vector3[] Vanilla;
        /// <summary>
        /// Zero or below turns off the foot planting in LateUpdate.
        /// </summary>
        public float LegRatio;     // uniform leg stretch at the rest pose
        public float FootOld;      // vanilla hip-to-foot height
        public float FootNew;

        private readonly BelbetraGroundFix groundFix = new BelbetraGroundFix();
        private Vector3[] last;
        private Vector3[] anim;
        private Transform[] hipJoints;
        private Vector3[] hipVanilla;
        private bool legsKnown;
        private BelbetraBeastDonor[] donors;   // a driving donor plants the legs itself

        private static readonly Dictionary<Transform, Vector3> Captured = new Dictionary<Transform, Vector3>();
        internal static float LastRatio;      // leg proportions of the last applied layout
        internal static float LastFootOld;
        internal static float LastFootNew;

        // The local position a bone had before Apply moved it; otherwise its current one.
        internal static Vector3 VanillaOf(Transform t)
        {
            Vector3 v;
            return Captured.TryGetValue(t, out v) ? v : t.localPosition;
        }

        // Moves the named bones to the given rest positions (in the space of 'space', or of the root),
        // records the leg chain ratio and foot heights, and returns the resulting local positions.
        internal static Dictionary<Transform, Vector3> Apply(GameObject root,
            IEnumerable<KeyValuePair<string, Vector3>> rest, Transform space = null)
        {
            var t = space != null ? space : root.transform;
            // Only the first transform found with a given name is kept, so any later duplicates in
            // the hierarchy are never moved.
            var map = new Dictionary<string, Transform>();
            foreach (var tr in root.GetComponentsInChildren<Transform>(true))
                if (!map.ContainsKey(tr.name)) map[tr.name] = tr;
            var pos = new Dictionary<Transform, Vector3>();

            var donor = new Dictionary<string, Vector3>();
            var self = new Dictionary<string, Vector3>();
            foreach (var kv in rest)
            {
                Transform tr;
                if (!map.TryGetValue(kv.Key, out tr)) continue;
                // Donor positions are read before any bone is moved, so leg lengths compare the
                // untouched rig with the requested layout.
                donor[kv.Key] = t.InverseTransformPoint(tr.position);
                self[kv.Key] = kv.Value;
            }
            // These are cleared first, so a layout with no complete leg chain leaves all three at
            // zero.
            LastRatio = 0f; LastFootOld = 0f; LastFootNew = 0f;
            float dChain = 0, sChain = 0, dFoot = 0, sFoot = 0;
            int legs = 0;
            foreach (var key in donor.Keys)
            {
                // "UpLeg" is five characters, so "LeftUpLeg" gives the prefix "Left", which pairs
                // with "LeftLeg" and "LeftFoot".
                if (!key.EndsWith("UpLeg")) continue;
                var p = key.Substring(0, key.Length - 5);
                var leg = p + "Leg"; var foot = p + "Foot";
                if (!donor.ContainsKey(leg) || !donor.ContainsKey(foot)) continue;
                dChain += (donor[leg] - donor[key]).magnitude + (donor[foot] - donor[leg]).magnitude;
                sChain += (self[leg] - self[key]).magnitude + (self[foot] - self[leg]).magnitude;
                dFoot += donor[foot].y; sFoot += self[foot].y;
                legs++;
            }
            // Guards against dividing by zero when no full chain was found or the donor chain has
            // no length.
            if (legs > 0 && dChain > 1e-6f)
            {
                // Example: a chain of 1.2 over a donor chain of 0.8 gives 1.5, while 3.0 over 1.0
                // is clamped to 2.
                LastRatio = Mathf.Clamp(sChain / dChain, 0.5f, 2f);
                LastFootOld = dFoot / legs; LastFootNew = sFoot / legs;
            }
            // Unlike the first pass, a missing bone here throws instead of being skipped.
            foreach (var kv in rest)
            {
                Transform tr;
                if (!map.TryGetValue(kv.Key, out tr))
                    throw new InvalidOperationException(
                        "Bone missing on " + root.name + ": " + kv.Key);
                // Stored before the move, so VanillaOf returns the pre-Apply position; a second
                // Apply on the same bone overwrites it with the already moved one.
                Captured[tr] = tr.localPosition;
                // The world position is set first and the local one read back, so the result is
                // expressed in the bone's parent space.
                tr.position = t.TransformPoint(kv.Value);
                pos[tr] = tr.localPosition;
            }
            return pos;
        }

        private void LateUpdate()
        {
            if (Bones == null || Local == null) return;
            if (last == null || last.Length != Local.Length)
                last = (Vector3[])Local.Clone();
            bool driven = Vanilla != null && Vanilla.Length == Local.Length;
            if (driven && (anim == null || anim.Length != Local.Length))
                anim = (Vector3[])Vanilla.Clone();
            for (int i = 0; i < Bones.Length && i < Local.Length; i++)
            {
                if (Bones[i] == null) continue;
                var now = Bones[i].localPosition;
                // If the animator wrote a new pose since the last frame, take it as the
                // current animation sample and keep its offset from the vanilla pose.
                if (driven && (now - last[i]).sqrMagnitude > 1e-10f) anim[i] = now;
                // Example: Local y 1.2, Vanilla y 1.0 and animated y 1.05 give a written y of
                // 1.25.
                var pos = driven
                    ? Local[i] + (anim[i] - Vanilla[i])
                    : Local[i];
                Bones[i].localPosition = pos;
                // This records the written value so the next frame can tell whether the animator
                // overwrote it.
                last[i] = pos;
            }
            if (!driven) return;
            // Only stretched legs need the feet planted again.
            if (LegRatio <= 0f) return;
            if (donors == null) donors = GetComponents<BelbetraBeastDonor>();
            // The first driving donor plants the legs itself, and the ground fix here is skipped
            // for that frame.
            foreach (var d in donors) if (d != null && d.Driving) { d.Plant(); return; }
            // The hip list is built only once, so bones added or renamed afterwards are not picked
            // up.
            if (!legsKnown)
            {
                var hips = new List<Transform>(); var hv = new List<Vector3>();
                for (int i = 0; i < Bones.Length && i < Vanilla.Length; i++)
                    if (Bones[i] != null && Bones[i].name.EndsWith("UpLeg"))
                    { hips.Add(Bones[i]); hv.Add(Vanilla[i]); }
                hipJoints = hips.ToArray(); hipVanilla = hv.ToArray();
                legsKnown = true;
            }
            // Foot heights are in rig units; the object's Y scale turns them into world heights.
            float scale = transform.lossyScale.y;
            groundFix.Apply(transform, hipJoints, hipVanilla, LegRatio, FootOld * scale, FootNew * scale);
        }
    }
}
