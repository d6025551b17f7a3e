using System.Linq;
using UnityEngine;

namespace ChildrenOfTheAncientHeart;

/// <summary>
/// Turns the head toward the target, or straight ahead without one, held
/// within sixty degrees of the body's facing. It acts after the animation
/// and only turns about the vertical axis; a dead or staggering creature
/// is left alone.
/// </summary>
[DefaultExecutionOrder(2000)]
public sealed class BelbetraHeadForward : MonoBehaviour
{
    /// <summary>
    /// Rest is the head's rotation relative to the body's rotation at the time of Add. It is used
    /// to find which way the face points.
    /// </summary>
    public Transform Head;
    public Quaternion Rest = Quaternion.identity;
    private Character character;
    private MonsterAI ai;

    internal static void Add(GameObject creature)
    {
        var head = creature.GetComponentsInChildren<Transform>(true)
            .FirstOrDefault(t => t.name == "Head");
        if (head == null)
        {
            return;
        }

        var forward = creature.AddComponent<BelbetraHeadForward>();
        forward.Head = head;
        // Must be taken while the head is at rest, since every later look is measured from it.
        forward.Rest = Quaternion.Inverse(creature.transform.rotation) * head.rotation;
    }

    private void Awake()
    {
        character = GetComponent<Character>();
        ai = GetComponent<MonsterAI>();
    }

    private void LateUpdate()
    {
        if (Head == null || character == null || character.IsDead() || character.IsStaggering())
        {
            return;
        }

        // The face direction with the rest offset removed, flattened to the horizontal.
        var look = Head.rotation * Quaternion.Inverse(Rest) * Vector3.forward;
        look.y = 0;

        var aim = transform.forward;
        var target = ai != null ? ai.GetTargetCreature() : null;
        if (target != null)
        {
            aim = target.transform.position - transform.position;
        }

        // Aim and look are compared on the ground plane only. A target directly above, or a
        // degenerate look, is skipped.
        aim.y = 0;
        if (look.sqrMagnitude < 1e-4f || aim.sqrMagnitude < 1e-4f)
        {
            return;
        }

        // The wanted heading, clamped to 60° either side of the body's forward.
        var keep = Quaternion.AngleAxis(Mathf.Clamp(Vector3.SignedAngle(transform.forward, aim, Vector3.up), -60f, 60f), Vector3.up) * transform.forward;
        var turn = Vector3.SignedAngle(look, keep, Vector3.up);
        // Applied after the animation each frame, about world up only, so pitch and roll stay as
        // animated.
        Head.rotation = Quaternion.AngleAxis(turn, Vector3.up) * Head.rotation;
    }
}
