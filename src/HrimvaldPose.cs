/*
 * Holds a fixed table of twenty-two named bones, each paired with a length, ordered hips, spine up
 * to the head, then the right leg, right arm, left leg and left arm.
 */
namespace ChildrenOfTheAncientHeart
{
  internal static class HrimvaldPose
  {
    internal struct Bone
    {
      public string Name;
      public float Length;
      public Bone(string name, float length) { Name = name; Length = length; }
    }

    /// <summary>
    /// Hips has length 1; both shoulders and upper arms share 0.7923 and 1.1812, while the legs and
    /// forearms differ between sides.
    /// </summary>
    internal static readonly Bone[] Bones =
    {
      new Bone("Hips", 1f), new Bone("Spine", 1.125f), new Bone("Spine1", 0.8162f), new Bone("Spine2", 0.8634f), new Bone("Neck", 1.0471f), new Bone("Head", 0.8089f),
      new Bone("RightUpLeg", 1.1806f), new Bone("Rightmidleg", 1.2168f), new Bone("RightLowLeg", 1.3035f), new Bone("RightFoot", 0.6349f),
      new Bone("RightShoulder", 0.7923f), new Bone("RightArm", 1.1812f), new Bone("RightForeArm", 0.7317f), new Bone("RightHand", 1.0237f),
      new Bone("LeftUpLeg", 1.1149f), new Bone("Leftmidleg", 1.0783f), new Bone("LeftLowLeg", 1.3758f), new Bone("LeftFoot", 0.7348f),
      new Bone("LeftShoulder", 0.7923f), new Bone("LeftArm", 1.1812f), new Bone("LeftForeArm", 0.8715f), new Bone("LeftHand", 0.8972f)
    };
  }
}
