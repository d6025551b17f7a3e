/*
 * Holds a fixed table of 19 named bones for the Glodnir pose, each paired with a Vector3 rest
 * value. The table is built once, when the class is first used, and is read through the static
 * Bones array.
 */
using UnityEngine;

namespace ChildrenOfTheAncientHeart
{
    internal static class GlodnirPose
    {
        /// <summary>
        /// Bone is a struct, so reading an entry from Bones gives a copy, and changing that copy
        /// leaves the table as it was.
        /// </summary>
        internal struct Bone { public string Name; public Vector3 Rest; public Bone(string name, Vector3 rest) { Name = name; Rest = rest; } }

        /// <summary>
        /// Leg entries mirror their partners in X (r.upperleg 0.0682 against l.upperleg -0.0682),
        /// but the arm entries do not match exactly. Both shoulders share the neck's rest value
        /// (0.0062, 0.9606, 0.0372).
        /// </summary>
        internal static readonly Bone[] Bones = new Bone[]
        {
            new Bone("spine1", new Vector3(0f, 0.6754f, -0.0124f)),
            new Bone("spine2", new Vector3(0.0062f, 0.7622f, -0.0186f)),
            new Bone("spine3", new Vector3(0.0062f, 0.849f, -0.0062f)),
            new Bone("neck", new Vector3(0.0062f, 0.9606f, 0.0372f)),
            new Bone("head", new Vector3(0f, 1.0102f, 0.0744f)),
            new Bone("r.shoulder", new Vector3(0.0062f, 0.9606f, 0.0372f)),
            new Bone("r.upperarm", new Vector3(0.1612f, 0.9296f, -0.0186f)),
            new Bone("r.lowerarm", new Vector3(0.3553f, 0.9402f, -0.0298f)),
            new Bone("r.hand", new Vector3(0.5177f, 0.9465f, -0.0214f)),
            new Bone("r.upperleg", new Vector3(0.0682f, 0.601f, -0.0062f)),
            new Bone("r.lowerleg", new Vector3(0.0756f, 0.3643f, 0.0294f)),
            new Bone("r.foot", new Vector3(0.0756f, 0.0816f, -0.0317f)),
            new Bone("l.shoulder", new Vector3(0.0062f, 0.9606f, 0.0372f)),
            new Bone("l.upperarm", new Vector3(-0.1488f, 0.9296f, -0.0062f)),
            new Bone("l.lowerarm", new Vector3(-0.3475f, 0.9405f, -0.0177f)),
            new Bone("l.hand", new Vector3(-0.5408f, 0.9479f, -0.0077f)),
            new Bone("l.upperleg", new Vector3(-0.0682f, 0.601f, -0.0062f)),
            new Bone("l.lowerleg", new Vector3(-0.0743f, 0.4054f, 0.0232f)),
            new Bone("l.foot", new Vector3(-0.0743f, 0.0779f, -0.0476f)),
        };
    }
}
