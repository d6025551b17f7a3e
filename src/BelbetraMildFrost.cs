using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ChildrenOfTheAncientHeart;

/// <summary>
/// A milder frost: a movement slow of up to five seconds, with the
/// bookkeeping for the characters and frost effects it applies to.
/// </summary>
public sealed class BelbetraMildFrost : MonoBehaviour
{
    internal const float MaxSeconds = 5f;
    internal const float Slow = 0.30f;
    /// <summary>
    /// Struck is keyed by character. The weak table marks frost effects as mild without keeping
    /// them alive.
    /// </summary>
    internal static readonly Dictionary<Character, float> Struck = new();
    internal static readonly ConditionalWeakTable<SE_Frost, object> Mild = new();

    private static SE_Stats slow;

    internal static StatusEffect SlowEffect()
    {
        if (slow == null)
        {
            // Created once and reused. HideAndDontSave keeps it out of scenes and unloads.
            slow = ScriptableObject.CreateInstance<SE_Stats>();
            slow.name = "BELBETRA_FrostSlow";
            slow.hideFlags = HideFlags.HideAndDontSave;
            slow.m_name = "Frostbound";
            slow.m_tooltip = "Movement speed -" + Mathf.RoundToInt(Slow * 100) + "%";
            // A 5 s lifetime with a -0.3 speed modifier, shown as "-30%".
            slow.m_ttl = MaxSeconds;
            slow.m_speedModifier = -Slow;

            // the vanilla frost's own icon and start effects
            var frost = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectFrost) : null;
            if (frost != null)
            {
                slow.m_icon = frost.m_icon;
                slow.m_startEffects = frost.m_startEffects;
            }
        }

        // registered with the object database at use
        if (ObjectDB.instance != null && !ObjectDB.instance.m_StatusEffects.Contains(slow))
        {
            ObjectDB.instance.m_StatusEffects.Add(slow);
        }

        return slow;
    }
}
