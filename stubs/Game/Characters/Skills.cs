// Stand-in for the game's Skills (own code, written from the plug-in's callers).
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Fishing = 104, Cooking = 105, Farming = 106 }
}
