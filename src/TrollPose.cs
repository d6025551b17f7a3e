/*
 * A fixed table of thirteen named bones, each with a rest vector; the left and right entries
 * nearly mirror each other in x.
 */
using UnityEngine;

namespace ChildrenOfTheAncientHeart
{
    internal static class TrollPose
    {
        /// <summary>
        /// readonly fixes only the array reference: entries can still be overwritten. Because Bone
        /// is a struct, changing a copied entry leaves the table unchanged.
        /// </summary>
        internal static readonly Bone[] Bones =
        {
            new Bone("Head", new Vector3(0.29f, 6.22f, 0.73f)),
            new Bone("RightArm", new Vector3(2.05f, 5.73f, -0.24f)),
            new Bone("RightForeArm", new Vector3(3.7035f, 4.8812f, -0.3986f)),
            new Bone("RightHand", new Vector3(5.3914f, 3.9583f, -0.2679f)),
            new Bone("RightUpLeg", new Vector3(1.02f, 2.96f, -0.04f)),
            new Bone("RightLeg", new Vector3(1.0947f, 1.8954f, 0.0562f)),
            new Bone("RightFoot", new Vector3(1.03f, 0.2898f, -0.0732f)),
            new Bone("LeftArm", new Vector3(-1.9f, 5.73f, -0.43f)),
            new Bone("LeftForeArm", new Vector3(-3.5794f, 4.8679f, -0.5911f)),
            new Bone("LeftHand", new Vector3(-5.134f, 4.0179f, -0.4707f)),
            new Bone("LeftUpLeg", new Vector3(-1.02f, 2.96f, -0.04f)),
            new Bone("LeftLeg", new Vector3(-1.0976f, 1.8545f, 0.0599f)),
            new Bone("LeftFoot", new Vector3(-1.035f, 0.3012f, -0.0653f))
        };

        /// <summary>
        /// Pairs a bone name with its rest vector; mutable fields.
        /// </summary>
        internal struct Bone
        {
            public string Name;
            public Vector3 Rest;

            public Bone(string name, Vector3 rest)
            {
                Name = name;
                Rest = rest;
            }
        }
    }
}
