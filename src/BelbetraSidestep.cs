/*
 * Two evasive leaps and two bone helpers. BelbetraSidestep is triggered from outside and leaps
 * 0.15 s later from Update. BelbetraBackstep checks its target's distance on its own each frame on
 * the owner. BelbetraBoneLengths and BelbetraGroundFix rewrite bones every call. Each helper keeps
 * the values it wrote last, so it can tell an animation change from its own earlier write.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ChildrenOfTheAncientHeart
{
    /// <summary>A quick dart to the side when hit, costing a few seconds of cooldown.</summary>
    public sealed class BelbetraSidestep : MonoBehaviour
    {
        /// <summary>
        /// Earliest time another dodge may start; Trigger sets it 6 s ahead.
        /// </summary>
        internal float next;

        void Awake()
        {
            character = GetComponent<Character>();
        }

        /// <summary>Schedules a short leap sideways and away from the given point.</summary>
        internal void Trigger(Vector3 from)
        {
            if (Time.time < next)
            {
                return;
            }
            next = Time.time + 6f;
            // Flattened to the ground plane so the dodge never aims up or down.
            Vector3 away = transform.position - from;
            away.y = 0f;
            // A horizontal direction at right angles to away, flipped to left or right at random.
            Vector3 side = Vector3.Cross(Vector3.up, away.normalized) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
            // Mostly sideways, partly away: the horizontal part is normalized to speed 8, and 3.5
            // is added upward.
            leap = (side * 0.85f + away.normalized * 0.5f).normalized * 8f + Vector3.up * 3.5f;
            // The leap itself waits 0.15 s for Update.
            leapAt = Time.time + 0.15f;
        }

        private float leapAt = -1f;
        private Character character;

        private void Update()
        {
            // leapAt below zero means no leap is pending.
            if (leapAt < 0f || Time.time < leapAt || character == null)
            {
                return;
            }
            // The pending leap is cleared before the checks. A leap refused because the creature
            // is dead, staggering or in the air is dropped, and the cooldown stays spent.
            leapAt = -1f;
            if (!character.IsDead() && !character.IsStaggering() && character.IsOnGround())
            {
                character.ForceJump(leap, false);
            }
        }

        private Vector3 leap;
    }

    /// <summary>A small retreating jump when the target closes inside melee range.</summary>
    public sealed class BelbetraBackstep : MonoBehaviour
    {
        private Character character;
        private MonsterAI ai;
        private ZNetView nview;
        private float next;

        private void Awake()
        {
            character = GetComponent<Character>();
            ai = GetComponent<MonsterAI>();
            nview = GetComponent<ZNetView>();
        }

        private void Update()
        {
            // Only the owner decides, so one copy jumps.
            if (character == null || ai == null || nview == null || !nview.IsValid() || !nview.IsOwner()
                || Time.time < next)
            {
                return;
            }
            Character target = ai.GetTargetCreature();
            if (target == null || character.IsDead() || character.InAttack() || character.IsStaggering()
                || !character.IsOnGround())
            {
                return;
            }
            Vector3 toward = target.transform.position - transform.position;
            toward.y = 0f;
            // Only a target within 2.3 m horizontally triggers the hop.
            if (toward.magnitude > 2.3f)
            {
                return;
            }
            // The 7 s cooldown starts before the jump, whether or not the jump carries far.
            next = Time.time + 7f;
            // Straight away from the target at speed 7, plus 3 upward.
            character.ForceJump(-toward.normalized * 7f + Vector3.up * 3f, false);
        }
    }

    /// <summary>Restores stored bone lengths while keeping the animation's own motion.</summary>
    internal static class BelbetraBoneLengths
    {
        /// <summary>Writes each bone's stored local position back, offset by whatever the animation changed.</summary>
        internal static void Restore(Transform[] bones, Vector3[] local, float[] lengths,
            ref Vector3[] last, ref Vector3[] anim)
        {
            // The stored positions and lengths must match in count; otherwise nothing is written.
            if (bones == null || local == null || lengths == null || lengths.Length != local.Length)
            {
                return;
            }
            // last starts as the stored positions, so a bone still sitting there on the first call
            // counts as unmoved.
            if (last == null || last.Length != local.Length)
            {
                last = (Vector3[])local.Clone();
            }
            if (anim == null || anim.Length != local.Length)
            {
                /* The starting offset, as a fraction of bone length. */
                anim = new Vector3[local.Length];
                for (int i = 0; i < local.Length; i++)
                {
                    anim[i] = local[i] / Mathf.Max(0.01f, lengths[i]);
                }
            }
            for (int i = 0; i < bones.Length && i < local.Length; i++)
            {
                if (bones[i] == null)
                {
                    continue;
                }
                Vector3 now = bones[i].localPosition;
                // A bone that differs from what was written last time was moved by the animation,
                // and that new position is captured.
                if ((now - last[i]).sqrMagnitude > 1e-10f)
                {
                    anim[i] = now;
                }
                // When anim was just built and the bone has not moved, the added term is zero and
                // the stored local position is written exactly.
                Vector3 set = local[i] + (anim[i] - local[i] / Mathf.Max(0.01f, lengths[i]));
                bones[i].localPosition = set;
                // Remembering the written value is what lets the next call detect animation
                // changes.
                last[i] = set;
            }
        }
    }

    /// <summary>Keeps each foot on the ground under changed legs by moving the pelvis vertically so the feet
    /// land where the vanilla pose, scaled by the given ratio, would put them.</summary>
    internal sealed class BelbetraGroundFix
    {
        private Vector3 last;
        private Vector3 anim;
        private bool started;
        private Transform pelvis;

        internal void Apply(Transform root, Transform[] hips, Vector3[] vanillaLocal, float ratio,
            float footOld, float footNew)
        {
            // The first hip is used to start the search, so it must exist.
            if (root == null || hips == null || hips.Length == 0 || hips[0] == null)
            {
                return;
            }
            /* The nearest ancestor below the root that every hip descends from, found once. */
            if (pelvis == null)
            {
                // Walks up from the first hip's parent to the first ancestor that contains every
                // non-null hip. The search happens once and is then cached.
                pelvis = hips[0].parent;
                while (pelvis != null && pelvis != root)
                {
                    bool all = true;
                    foreach (Transform h in hips)
                    {
                        if (h != null && !h.IsChildOf(pelvis))
                        {
                            all = false;
                        }
                    }
                    if (all)
                    {
                        break;
                    }
                    pelvis = pelvis.parent;
                }
                // Reaching the root or running out of ancestors gives up for this call. pelvis is
                // reset to null, so the search repeats next time.
                if (pelvis == null || pelvis == root)
                {
                    pelvis = null;
                    return;
                }
            }
            // A position that differs from the one written last call is taken as new animation.
            // Otherwise the earlier animated position is kept.
            Vector3 now = pelvis.localPosition;
            if (!started)
            {
                anim = now;
                started = true;
            }
            else if ((now - last).sqrMagnitude > 1e-10f)
            {
                anim = now;
            }
            // The pelvis goes back to its animated position before measuring, so offsets from
            // earlier frames do not pile up.
            pelvis.localPosition = anim;
            float floor = root.position.y;
            float delta = 0f;
            int feet = 0;
            for (int i = 0; i < hips.Length && i < vanillaLocal.Length; i++)
            {
                if (hips[i] == null || hips[i].parent == null)
                {
                    continue;
                }
                // Height above the floor of the point where the unchanged pose would put this hip.
                float below = hips[i].parent.TransformPoint(vanillaLocal[i]).y - floor;
                // Each hip's error against its wanted height, floor + footNew + ratio * (below -
                // footOld). Example: floor 0, footNew 0.1, ratio 1.2, below 0.9, footOld 0.1 gives
                // 1.06; a hip at 0.9 adds 0.16.
                delta += floor + footNew + ratio * (below - footOld) - hips[i].position.y;
                feet++;
            }
            if (feet > 0)
            {
                // The pelvis moves by the average error over the hips that counted.
                pelvis.position += Vector3.up * (delta / feet);
            }
            last = pelvis.localPosition;
        }
    }
}
