using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ChildrenOfTheAncientHeart
{
    // Poison dealt by the Stone Troll is spread over one eight-second bundle: the status effect's
    // time to live is held just under eight seconds and the damage is split evenly over the ticks
    // that fit into that window.
    internal static class BelbetraTrollPoison
    {
        /// <summary>
        /// Set in the RPC_Damage prefix and read by the AddDamage postfix that runs inside that
        /// same call.
        /// </summary>
        private static bool fromTroll;

        private static readonly FieldInfo DamageLeft =
            AccessTools.Field(typeof(SE_Poison), "m_damageLeft");
        private static readonly FieldInfo DamagePerHit =
            AccessTools.Field(typeof(SE_Poison), "m_damagePerHit");

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        internal static class DamagePatch
        {
            private static void Prefix(HitData hit)
            {
                fromTroll = false;
                if (hit == null || hit.m_damage.m_poison <= 0f) return;
                var attacker = hit.GetAttacker();
                fromTroll = attacker != null
                    && attacker.GetComponent<BelbetraStoneTroll>() != null;
            }

            private static void Finalizer()
            {
                fromTroll = false;
            }
        }

        [HarmonyPatch(typeof(SE_Poison), "AddDamage")]
        internal static class AddDamagePatch
        {
            private static void Prefix(SE_Poison __instance, out float __state)
            {
                __state = DamageLeft != null
                    ? (float)DamageLeft.GetValue(__instance)
                    : 0f;
            }

            private static void Postfix(
                SE_Poison __instance, float damage, float __state)
            {
                // A new dose smaller than the damage still left is left to the game's own
                // handling.
                if (!fromTroll || DamagePerHit == null
                    || damage < __state) return;
                // Spread the whole dose evenly over the ticks of one eight-second bundle.
                const float bundleSeconds = 8f;
                // Example: a 1 s interval gives 8 ticks and 0.5 s gives 16; intervals under 0.1 s
                // count as 0.1 s, which caps the result at 80.
                int hits = Mathf.Max(1, Mathf.RoundToInt(bundleSeconds
                    / Mathf.Max(0.1f, __instance.m_damageInterval)));
                // 7.9 s keeps the effect from outliving the eight-second window.
                __instance.m_ttl = bundleSeconds - 0.1f;
                DamagePerHit.SetValue(__instance, damage / hits);
            }
        }
    }
}
