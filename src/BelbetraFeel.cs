using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ChildrenOfTheAncientHeart;

/// <summary>Pose-scale, late: the walk animation writes the bones after the driver's own Update, so only reading and re-applying at
/// LateUpdate leaves a caster posture on screen. Per-bone state: another mod's absolute pose write is never re-applied on top.</summary>
internal sealed class BelbetraPoseMemory
{
  /// <summary>
  /// Snapshot of one bone: the pose taken before the driver ran, and the pose the driver left at
  /// End.
  /// </summary>
  private struct Entry
  {
    public Vector3 pos;
    public Vector3 wrotePos;
    public Quaternion rot;
    public Quaternion wroteRot;
  }

  private readonly Dictionary<Transform, Entry> map = new();

  internal void Begin(IList<Transform> bones)
  {
    foreach (Transform bone in bones)
    {
      // Unchanged since End means nothing else wrote the bone, so the earlier snapshot is put back
      // and the driver's relative writes do not stack frame after frame.
      if (map.TryGetValue(bone, out Entry entry) && bone.localPosition == entry.wrotePos && bone.localRotation == entry.wroteRot)
      {
        bone.localPosition = entry.pos;
        bone.localRotation = entry.rot;
      }
      else
      {
        // Any other write, or a bone seen for the first time, becomes the new baseline and is kept
        // as written.
        entry.pos = bone.localPosition;
        entry.rot = bone.localRotation;
        map[bone] = entry;
      }
    }
  }

  /// <summary>
  /// Must run after the driver's writes in the same frame; bones never seen by Begin are skipped.
  /// </summary>
  internal void End(IList<Transform> bones)
  {
    foreach (Transform bone in bones)
    {
      if (map.TryGetValue(bone, out Entry entry))
      {
        entry.wrotePos = bone.localPosition;
        entry.wroteRot = bone.localRotation;
        map[bone] = entry;
      }
    }
  }
}

/// <summary>Before Animator.LateUpdate (-10000): snapshot the pose the driver left last frame (the walk's, from earlier this frame)
/// and restore it, so the driver's absolute writes still override but its relative writes compose on the walk's pose.</summary>
[DefaultExecutionOrder(-10000)]
public sealed class BelbetraFeelEarly : MonoBehaviour
{
  internal BelbetraFeelDriver Driver;

  private void LateUpdate()
  {
    if (Driver != null) Driver.Restore();
  }
}

/// <summary>
/// Order 3000 runs this LateUpdate after the animator, so Pose sees the walk's bones for this
/// frame.
/// </summary>
[DefaultExecutionOrder(3000)]
public sealed class BelbetraFeelDriver : MonoBehaviour
{
  private BelbetraJump jump;
  private Character character;
  private Transform[] bones;
  private readonly BelbetraPoseMemory memory = new();

  private void Awake()
  {
    character = GetComponent<Character>();
    jump = GetComponent<BelbetraJump>();
    BelbetraRigMap rig = BelbetraRigMap.Find(transform);
    List<Transform> b = new();
    if (rig.Pelvis != null) b.Add(rig.Pelvis);
    b.AddRange(rig.Spine);
    if (rig.Head != null) b.Add(rig.Head);
    foreach (BelbetraRigMap.Arm arm in rig.Arms) b.Add(arm.Upper);
    foreach (BelbetraRigMap.Leg leg in rig.Legs)
    {
      b.Add(leg.Thigh);
      b.Add(leg.Shin);
      b.Add(leg.Foot);
    }
    // Missing rig parts come back null and a bone can appear twice; both are dropped so each gets
    // one memory entry.
    bones = b.Where(t => t != null).Distinct().ToArray();
  }

  internal void Restore()
  {
    if (bones != null && bones.Length > 0) memory.Begin(bones);
  }

  private void LateUpdate()
  {
    // A dead or unrigged character gets no pose and no End, so the next Begin records whatever is
    // there as a fresh baseline.
    if (character == null || character.IsDead() || bones == null || bones.Length == 0) return;
    if (jump != null) jump.Pose();
    memory.End(bones);
  }
}
