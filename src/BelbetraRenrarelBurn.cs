using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ChildrenOfTheAncientHeart;

/// <summary>
/// BELBETRA Renrarel' hits on players. Each of his three cast attacks (the boulder,
/// the stomp and the rock of the rain) has a cap on what one hit can take off a
/// player. The burning his hits leave behind burns at ten per second, scaled by the
/// victim's own fire modifier: resistant gear burns less, weak gear more, and
/// immunity not at all.
/// </summary>
internal static class BelbetraRenrarelBurn
{
    /// <summary>
    /// Burn per second before the victim's fire modifier; a resistant victim burns at 5, a very
    /// weak one at 20.
    /// </summary>
    internal const float PerSecond = 10f;

    /// <summary>
    /// Tool tiers that mark a hit as one of his cast attacks; KindOf maps 101 to 103 onto the
    /// indexes 0 to 2 of Caps and KindNames, so the three values must stay consecutive and in that
    /// order.
    /// </summary>
    internal const short TierThrow = 101;
    internal const short TierStomp = 102;
    internal const short TierRain = 103;

    // kept clear of every skill vanilla registers
    internal const Skills.SkillType SkillThrow = (Skills.SkillType)104;
    /// <summary>
    /// Same order as the tiers: throw, stomp, rain map to kinds 0, 1, 2.
    /// </summary>
    internal const Skills.SkillType SkillStomp = (Skills.SkillType)105;
    internal const Skills.SkillType SkillRain = (Skills.SkillType)106;

    /// <summary>
    /// Only the first 40 of his hits on players are logged, so the log stays short over a long
    /// fight.
    /// </summary>
    private static int logged;

    // SE_Burning.AddFireDamage is reached by every fire, so the burn patch below
    // is told which hits were BELBETRA Renrarel' own.
    private static bool fromHim;

    /// <summary>
    /// Returns 0 for the boulder, 1 for the stomp, 2 for the rain, or -1 for any other blow; the
    /// tool tier is checked before the skill.
    /// </summary>
    private static int KindOf(HitData hit)
    {
        if (hit.m_toolTier >= TierThrow && hit.m_toolTier <= TierRain)
        {
            // Tier 102 gives 102 - 101 = 1, the stomp.
            return hit.m_toolTier - TierThrow;
        }

        if (hit.m_skill == SkillThrow)
        {
            return 0;
        }

        if (hit.m_skill == SkillStomp)
        {
            return 1;
        }

        if (hit.m_skill == SkillRain)
        {
            return 2;
        }

        // Anything else is an ordinary blow and gets no cap.
        return -1;
    }

    // the victim's own fire modifier, applied to the burn per second
    private static float FireFactor(Character character)
    {
        // With no character there is no modifier to read, so the burn stays at the plain rate.
        if (character == null)
        {
            return 1f;
        }

        switch (character.GetDamageModifiers(null).GetModifier(HitData.DamageType.Fire))
        {
            case HitData.DamageModifier.Resistant:
                return 0.5f;
            case HitData.DamageModifier.VeryResistant:
                return 0.25f;
            case HitData.DamageModifier.SlightlyResistant:
                return 0.75f;
            case HitData.DamageModifier.Weak:
                return 1.5f;
            case HitData.DamageModifier.VeryWeak:
                return 2f;
            case HitData.DamageModifier.SlightlyWeak:
                return 1.25f;
            case HitData.DamageModifier.Immune:
            case HitData.DamageModifier.Ignore:
                // Immune and Ignore give a factor of 0, so the burn is set to 0 per second for
                // these victims.
                return 0f;
            default:
                return 1f;
        }
    }

    // the most one player can lose to one hit of each kind
    private static readonly float[] Caps = { 30f, 60f, 20f };
    private static readonly string[] KindNames = { "boulder", "stomp", "rock of the rain" };

    /// <summary>
    /// Read by reflection; when the field cannot be found this is null, and BurnPatch then leaves
    /// every burn alone.
    /// </summary>
    private static readonly FieldInfo PerHit = AccessTools.Field(typeof(SE_Burning), "m_fireDamagePerHit");

    // marks the hit being applied as his for the length of the damage call
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class DamagePatch
    {
        private static void Prefix(HitData hit)
        {
            Character attacker = hit != null ? hit.GetAttacker() : null;
            // The flag stays set only between this prefix and the postfix, so any burn added
            // during the damage call counts as his.
            fromHim = attacker != null && Utils.GetPrefabName(attacker.gameObject) == "BELBETRA_Renrarel";
        }

        private static void Postfix()
        {
            // Cleared after every damage call so that later fire from anyone else is not slowed.
            fromHim = false;
        }
    }

    // caps what one of his cast attacks can take off a player, and logs the first hits
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class CapPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            // Only players are capped; his hits on anything else pass through untouched.
            if (hit == null || !__instance.IsPlayer())
            {
                return;
            }

            Character attacker = hit.GetAttacker();

            if (attacker == null || Utils.GetPrefabName(attacker.gameObject) != "BELBETRA_Renrarel")
            {
                return;
            }

            int kind = KindOf(hit);
            float total = hit.m_damage.GetTotalDamage();
            // A kind of -1 has no cap; the 0 here is used only by the log, since the cap test
            // below also needs a kind.
            float cap = kind >= 0 ? Caps[kind] : 0f;

            if (logged < 40)
            {
                logged++;
                BelbetraPlugin.Log.LogInfo(
                    "BELBETRA Renrarel hit on a player: "
                    + (kind >= 0 ? KindNames[kind] + ", cap " + cap.ToString("0") : "no cap (a blow)")
                    + " | tier " + hit.m_toolTier + ", skill " + hit.m_skill + ", ranged " + hit.m_ranged
                    + " | damage left " + total.ToString("0")
                    + " (blunt " + hit.m_damage.m_blunt.ToString("0") + ")");
            }

            if (kind >= 0 && total > cap)
            {
                // Scales every damage type by the same ratio; a 90 damage stomp against a cap of
                // 60 is scaled by 60/90, to 60 in all.
                hit.m_damage.Modify(cap / total);
            }
        }
    }

    // ten per second, scaled by the victim's fire modifier; a missing field leaves
    // the vanilla burn as it is
    [HarmonyPatch(typeof(SE_Burning), nameof(SE_Burning.AddFireDamage))]
    internal static class BurnPatch
    {
        private static void Postfix(SE_Burning __instance)
        {
            // Runs only inside a damage call from him, and only when the field was found.
            if (!fromHim || PerHit == null)
            {
                return;
            }

            // A resistant victim gets 10 * 0.5 = 5 per second.
            float willBe = PerSecond * FireFactor(__instance.m_character);

            // Only ever lowers the burn, so a weaker burn is never raised to the rate.
            if ((float)PerHit.GetValue(__instance) > willBe)
            {
                PerHit.SetValue(__instance, willBe);
            }
        }
    }
}
