/*
 * Holds two constant unit-length direction vectors for the arm and forearm, shared as read-only
 * statics.
 */
using UnityEngine;

namespace ChildrenOfTheAncientHeart
{
    internal static class PoseData
    {
        internal static readonly Vector3 ArmDir = new Vector3(-0.273290f, -0.955673f, -0.109552f);
        internal static readonly Vector3 ForeDir = new Vector3(-0.341743f, -0.939793f, 0.0f);
    }
}
