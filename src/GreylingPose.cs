/*
 * Holds two constants and a fixed table of 21 named bones for the Greyling pose, each with a
 * length and a Quaternion stored in Stone. The table is built once, on first use of the class, and
 * callers read it through the static Bones array.
 */
using UnityEngine;

namespace ChildrenOfTheAncientHeart
{
    internal static class GreylingPose
    {
        internal const float RigScale = 1.1f;
        internal const float StoneDrop = 0.3f;

        /// <summary>
        /// Unity's Quaternion constructor takes x, y, z, w and stores them without normalizing, so
        /// each Stone entry must already be unit length to act as a pure rotation.
        /// </summary>
        internal struct Bone { public string Name; public float Length; public Quaternion Stone; public Bone(string name, float length, Quaternion stone) { Name = name; Length = length; Stone = stone; } }

        /// <summary>
        /// root is the identity rotation (0, 0, 0, 1), and the spine and head entries rotate only
        /// about X. Each right-side Stone is its left partner with y and z negated, which mirrors
        /// the rotation across the X axis: l_hip (0, -0.0516, 0.0846, 0.9951) becomes r_hip (0,
        /// 0.0516, -0.0846, 0.9951). Lengths are not mirrored, as l_leg1 at 0.8006 against r_leg1
        /// at 0.9038 shows.
        /// </summary>
        internal static readonly Bone[] Bones = new Bone[]
        {
            new Bone("root", 1f, new Quaternion(0f, 0f, 0f, 1)),
            new Bone("spine1", 1f, new Quaternion(0.5257309f, 0f, 0f, 0.8506508f)),
            new Bone("spine2", 0.7846f, new Quaternion(0.7072411f, 0f, 0f, 0.7069733f)),
            new Bone("spine3", 0.7606f, new Quaternion(0.3956433f, 0f, 0f, 0.9184038f)),
            new Bone("head", 0.8785f, new Quaternion(0.5421832f, 0f, 0f, 0.84026f)),
            new Bone("l_hip", 1f, new Quaternion(0f, -0.05157875f, 0.08461165f, 0.9950777f)),
            new Bone("l_leg1", 0.8006f, new Quaternion(-0.4249068f, -0.06169033f, -0.0493164f, 0.9017847f)),
            new Bone("l_leg2", 0.6175f, new Quaternion(0.4408541f, -0.07247162f, -0.0851f, 0.8905921f)),
            new Bone("l_foot", 1.2555f, new Quaternion(0.976498f, -0.04959822f, -0.1543894f, 0.1419723f)),
            new Bone("l_shoulder", 0.8785f, new Quaternion(0.3870335f, 0.06217766f, -0.05481815f, 0.9183321f)),
            new Bone("l_arm1", 1.2539f, new Quaternion(0.3307724f, -0.0898328f, 0.5116053f, 0.7878964f)),
            new Bone("l_arm2", 0.6878f, new Quaternion(-0.2381025f, 0.639294f, 0.3527696f, 0.64044f)),
            new Bone("l_hand", 0.7366f, new Quaternion(-0.1283762f, 0.7379119f, 0.4712987f, 0.4657066f)),
            new Bone("r_hip", 1f, new Quaternion(0f, 0.05157875f, -0.08461165f, 0.9950777f)),
            new Bone("r_leg1", 0.9038f, new Quaternion(-0.4249068f, 0.06169033f, 0.0493164f, 0.9017847f)),
            new Bone("r_leg2", 0.6118f, new Quaternion(0.4408541f, 0.07247162f, 0.0851f, 0.8905921f)),
            new Bone("r_foot", 1.0528f, new Quaternion(0.976498f, 0.04959822f, 0.1543894f, 0.141972f)),
            new Bone("r_shoulder", 0.8785f, new Quaternion(0.3870335f, -0.06217766f, 0.05481815f, 0.9183321f)),
            new Bone("r_arm1", 1.4655f, new Quaternion(0.3307724f, 0.0898328f, -0.5116053f, 0.7878964f)),
            new Bone("r_arm2", 0.6767f, new Quaternion(-0.2381025f, -0.639294f, -0.3527696f, 0.64044f)),
            new Bone("r_hand", 1.0098f, new Quaternion(-0.1283762f, -0.7379119f, -0.4712987f, 0.4657066f)),
        };
    }
}
