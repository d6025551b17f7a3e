/*
 * Harmony patches that change vanilla pathing, AI updates, attack triggers and damage for the
 * mod's creatures. Each patch first checks for one of the mod's components, so other characters
 * run the original code. Creatures with BelbetraRenrarelPulse get a path made of only their
 * target. Channelling freezes MonsterAI, and the fire attack's trigger is forwarded to
 * BelbetraRenrarelSkills. BelbetraEitrskarnBrain can veto attacks and block damage.
 * Character.Awake attaches the jump and feel components to Eitrskarn creatures.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ChildrenOfTheAncientHeart
{
    internal static class RenrarelPaths
    {
        // The Renrarel flies straight at its target instead of using the navmesh.
        [HarmonyPatch(typeof(BaseAI), "FindPath")]
        internal static class FindPatch
        {
            /// <summary>
            /// Harmony injects the private path list and flag. The path becomes the single waypoint
            /// target, the flag and result report success, and returning false skips the navmesh
            /// search.
            /// </summary>
            private static bool Prefix(BaseAI __instance, Vector3 target, List<Vector3> ___m_path,
                ref bool ___m_lastFindPathResult, ref bool __result)
            {
                if (__instance.GetComponent<BelbetraRenrarelPulse>() == null)
                    return true;
                ___m_path.Clear();
                ___m_path.Add(target);
                ___m_lastFindPathResult = true;
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(BaseAI), "HavePath")]
        internal static class HavePatch
        {
            /// <summary>
            /// Always reports a path, so the AI never treats a target as unreachable.
            /// </summary>
            private static bool Prefix(BaseAI __instance, ref bool __result)
            {
                if (__instance.GetComponent<BelbetraRenrarelPulse>() == null)
                    return true;
                __result = true;
                return false;
            }
        }
    }

    internal static class RenrarelSkillPatches
    {
        // Stands still while a skill is being channelled.
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        internal static class ChannelPatch
        {
            /// <summary>
            /// While channelling, the creature is stopped and the whole original UpdateAI is
            /// skipped for that tick, so it neither moves nor picks attacks.
            /// </summary>
            private static bool Prefix(MonsterAI __instance, ref bool __result)
            {
                if (!BelbetraRenrarelSkills.Channelling(__instance))
                    return true;
                __instance.StopMoving();
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
        internal static class SkillPatch
        {
            /// <summary>
            /// Runs after the vanilla trigger, and only for the weapon whose shared name matches
            /// exactly. Errors from the skill are logged so that they do not abort the attack.
            /// </summary>
            private static void Postfix(Humanoid ___m_character, ItemDrop.ItemData ___m_weapon)
            {
                if (___m_character == null || ___m_weapon == null || ___m_weapon.m_shared == null)
                    return;
                string attackName = ___m_weapon.m_shared.m_name;
                if (attackName != "BELBETRA_Renrarel_fire")
                    return;
                BelbetraRenrarelSkills skills = ___m_character.GetComponent<BelbetraRenrarelSkills>();
                if (skills == null)
                    return;
                try
                {
                    skills.Triggered(attackName);
                }
                catch (Exception e)
                {
                    BelbetraPlugin.Log.LogError("Renrarel skill failed: " + e);
                }
            }
        }
    }

    internal static class BelbetraEitrskarnPatches
    {
        [HarmonyPatch(typeof(BaseAI), "CanUseAttack")]
        internal static class CanUseAttackPatch
        {
            /// <summary>
            /// Can only veto: a true result may become false when the brain disallows the item, but
            /// a false result is never turned true.
            /// </summary>
            private static void Postfix(BaseAI __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (!__result)
                    return;
                BelbetraEitrskarnBrain brain = __instance.GetComponent<BelbetraEitrskarnBrain>();
                if (brain != null && !brain.Allows(item))
                    __result = false;
            }
        }

        // No damage while burrowed.
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        internal static class BurrowedPatch
        {
            /// <summary>
            /// While Untouchable the whole damage RPC is skipped, so the hit is dropped rather than
            /// reduced; characters without the brain are unaffected.
            /// </summary>
            private static bool Prefix(Character __instance)
            {
                BelbetraEitrskarnBrain brain = __instance.GetComponent<BelbetraEitrskarnBrain>();
                return brain == null || !brain.Untouchable;
            }
        }
    }

    internal static class BelbetraFeelPatches
    {
        [HarmonyPatch(typeof(Character), "Awake")]
        internal static class AwakePatch
        {
            /// <summary>
            /// The guard on BelbetraJump stops the components being added twice. BelbetraFeelDriver
            /// is created first so BelbetraFeelEarly can be given a reference to it. Failures log
            /// only the message.
            /// </summary>
            private static void Postfix(Character __instance)
            {
                try
                {
                    if (__instance == null || __instance.GetComponent<BelbetraCreature>() == null)
                        return;
                    if (!__instance.name.StartsWith("IT_Eitrskarn", StringComparison.Ordinal))
                        return;
                    if (__instance.GetComponent<BelbetraJump>() != null)
                        return;
                    __instance.gameObject.AddComponent<BelbetraJump>();
                    BelbetraFeelDriver driver = __instance.gameObject.AddComponent<BelbetraFeelDriver>();
                    __instance.gameObject.AddComponent<BelbetraFeelEarly>().Driver = driver;
                }
                catch (Exception e)
                {
                    BelbetraPlugin.Log.LogWarning("BELBETRA jump components: " + e.Message);
                }
            }
        }
    }
}
