/*
 * Lists thirteen named bones, each with a rest position: the head, then the right arm and leg,
 * then the left arm and leg. Right-side bones have positive x and left-side bones negative x.
 * Height falls from the head at 6.25 through the shoulders at 5.25 to the feet near 0.5. The head,
 * arm, forearm and hand names are the same ones BelbetraRenrarelSkills looks up by name for its
 * roar pose.
 */
using UnityEngine;

namespace ChildrenOfTheAncientHeart;

/// <summary>The bones of the boss's skeleton and where each rests.</summary>
internal static class RenrarelPose
{
    // the bones the boss's mesh is skinned from, in their own space
    internal struct Bone
    {
        public string Name;
        public Vector3 Rest;
        public Bone(string name, Vector3 rest) { Name = name; Rest = rest; }
    }

    internal static readonly Bone[] Bones =
    {
        new("Head",         new Vector3(-0.1f, 6.25f, 0.3f)),
        new("RightArm",     new Vector3(1.35f, 5.25f, -0.4f)),
        new("RightForeArm", new Vector3(2.5015f, 4.6589f, -0.5104f)),
        new("RightHand",    new Vector3(3.4782f, 4.1248f, -0.4348f)),
        new("RightUpLeg",   new Vector3(0.55f, 3.45f, 0.25f)),
        new("RightLeg",     new Vector3(0.6653f, 1.8072f, 0.3984f)),
        new("RightFoot",    new Vector3(0.6136f, 0.5245f, 0.295f)),
        new("LeftArm",      new Vector3(-1.45f, 5.25f, 0.25f)),
        new("LeftForeArm",  new Vector3(-2.773f, 4.5709f, 0.1231f)),
        new("LeftHand",     new Vector3(-3.8069f, 4.0056f, 0.2032f)),
        new("LeftUpLeg",    new Vector3(-0.75f, 3.45f, 0f)),
        new("LeftLeg",      new Vector3(-0.8661f, 1.7963f, 0.1494f)),
        new("LeftFoot",     new Vector3(-0.8107f, 0.4239f, 0.0388f)),
    };
}
