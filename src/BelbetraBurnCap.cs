using System.Collections.Generic;
using UnityEngine;

namespace ChildrenOfTheAncientHeart;

/// <summary>
/// A burning stun whose time depends on the fire the hit carried in:
/// fire matching one of the short totals gets the short time, any
/// other the long one.
/// </summary>
public sealed class BelbetraBurnCap : MonoBehaviour
{
    internal const float Again = 2;
    internal static readonly Dictionary<Character, Vector3> Struck = new();
    internal static readonly Dictionary<Character, float> Direct = new();

    /// <summary>
    /// Tick and the two times are set per elite by Register (10 and 3 for Glóðnir).
    /// </summary>
    public float Tick = 10;

    public float Seconds = 3;
    public float LongSeconds = 3;

    public float[] ShortTotals;

    /// <summary>
    /// With no short totals, every fire gets the short time.
    /// </summary>
    internal float SecondsFor(float rawFire)
    {
        if (ShortTotals == null)
        {
            return Seconds;
        }

        foreach (var total in ShortTotals)
        {
            // The same 0.4 tolerance that BelbetraElite.Soften uses to match totals.
            if (Mathf.Abs(rawFire - total) < 0.4f)
            {
                return Seconds;
            }
        }

        return LongSeconds;
    }

    /// <summary>The game's damage multiplier for a resistance or weakness.</summary>
    internal static float Factor(HitData.DamageModifier modifier)
    {
        // Ignore and Immune both give 0. Normal and unknown values give 1.
        switch (modifier)
        {
            case HitData.DamageModifier.Immune:
            case HitData.DamageModifier.Ignore: return 0;
            case HitData.DamageModifier.VeryResistant: return 0.25f;
            case HitData.DamageModifier.Resistant: return 0.5f;
            case HitData.DamageModifier.SlightlyResistant: return 0.75f;
            case HitData.DamageModifier.SlightlyWeak: return 1.25f;
            case HitData.DamageModifier.Weak: return 1.5f;
            case HitData.DamageModifier.VeryWeak: return 2;
            default: return 1;
        }
    }
}
