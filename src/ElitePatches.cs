/*
 * Harmony patches on damage, burning, frost and the enemy HUD. The damage prefix runs on the owner
 * of the creature being hit and reshapes the hit. It covers elite scaling, fire capping with
 * periodic blunt spill-over, frost marking, poise, side-step and guard. It also stamps per-victim
 * times in static tables. The burn and frost postfixes read those stamps within one second to cut
 * down the status effect that same hit just added. The damage postfix applies a slow, and the HUD
 * postfix attaches one panel per elite.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ChildrenOfTheAncientHeart
{
    /// <summary>The owner-side combat behaviours: elite damage, burn and frost caps, the side-step, the guard
    /// and the elite HUD.</summary>
    internal static class ElitePatches
    {
        /// <summary>
        /// Private field read by reflection; it is null when the field is not found, and HudPatch
        /// then does nothing.
        /// </summary>
        private static readonly FieldInfo Huds = AccessTools.Field(typeof(EnemyHud), "m_huds");

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        internal static class DamagePatch
        {
            /// <summary>
            /// Runs before the game applies the hit, so changes to hit take effect in this same
            /// hit.
            /// </summary>
            private static void Prefix(Character __instance, HitData hit)
            {
                try
                {
                    if (__instance == null || hit == null)
                    {
                        return;
                    }
                    ZNetView view = __instance.GetComponent<ZNetView>();
                    // Only the creature's owner rewrites hits, so each hit is changed once.
                    if (view == null || !view.IsValid() || !view.IsOwner())
                    {
                        return;
                    }
                    Character attacker = hit.GetAttacker();
                    if (attacker != null && attacker != __instance)
                    {
                        BelbetraElite attackerElite = attacker.GetComponent<BelbetraElite>();
                        // Fire is read before elite scaling, so the burn duration comes from the
                        // unscaled fire.
                        float rawFire = hit.m_damage.m_fire;
                        if (attackerElite != null)
                        {
                            // Every damage type is scaled by the product of the attacker's current
                            // multiplier and its softening of this hit's total.
                            hit.ApplyModifier(attackerElite.DamageNow * attackerElite.Soften(hit.GetTotalDamage()));
                        }
                        BelbetraBurnCap cap = attacker.GetComponent<BelbetraBurnCap>();
                        if (cap != null && hit.m_damage.m_fire > 0f)
                        {
                            float fire = hit.m_damage.m_fire;
                            // Burn duration computed from the raw fire amount.
                            float seconds = cap.SecondsFor(rawFire);
                            /* At most once every two seconds, part of the fire lands as blunt damage. */
                            if (!BelbetraBurnCap.Direct.TryGetValue(__instance, out float at) || Time.time - at >= 2f)
                            {
                                // The timestamp is per victim, so different targets each get their
                                // own two-second window.
                                BelbetraBurnCap.Direct[__instance] = Time.time;
                                // The blunt share depends on the victim's own fire modifier.
                                hit.m_damage.m_blunt += fire * BelbetraBurnCap.Factor(__instance.GetDamageModifiers().m_fire);
                            }
                            // Fire is capped at tick times seconds: a tick of 2 over 3 seconds
                            // lets at most 6 fire through.
                            hit.m_damage.m_fire = Mathf.Min(fire, cap.Tick * seconds);
                            // The time, tick and seconds are packed into one vector for BurnPatch
                            // to read.
                            BelbetraBurnCap.Struck[__instance] = new Vector3(Time.time, cap.Tick, seconds);
                        }
                        if (attacker.GetComponent<BelbetraMildFrost>() != null)
                        {
                            // The time stamp tells FrostTimePatch that this victim's frost came
                            // from a mild-frost attacker.
                            BelbetraMildFrost.Struck[__instance] = Time.time;
                        }
                    }
                    // The rest applies only to pack creatures taking real damage.
                    bool belbetra = __instance.GetComponent<BelbetraCreature>() != null;
                    if (!belbetra || hit.GetTotalDamage() <= 0f)
                    {
                        return;
                    }
                    BelbetraPoise poise = __instance.GetComponent<BelbetraPoise>();
                    // While attacking, the creature takes no stagger from this hit.
                    if (poise != null && __instance.InAttack())
                    {
                        hit.m_staggerMultiplier = 0f;
                    }

                    BelbetraSidestep side = __instance.GetComponent<BelbetraSidestep>();
                    // The dodge is asked for only when the attacker is within 6 m; Trigger applies
                    // its own cooldown.
                    if (side != null && attacker != null
                        && Vector3.Distance(attacker.transform.position, __instance.transform.position) < 6f)
                    {
                        side.Trigger(attacker.transform.position);
                    }

                    BelbetraGuard guard = __instance.GetComponent<BelbetraGuard>();
                    // A guard needs its cooldown passed, the creature free to act, and the
                    // attacker within 70 degrees of where it faces.
                    if (guard != null && attacker != null && Time.time >= guard.nextBlock && !__instance.InAttack()
                        && !__instance.IsStaggering())
                    {
                        Vector3 toward = attacker.transform.position - __instance.transform.position;
                        toward.y = 0f;
                        if (toward.sqrMagnitude > 0.01f && Vector3.Angle(__instance.transform.forward, toward) < 70f)
                        {
                            guard.nextBlock = Time.time + 2.5f;
                            // A block cuts damage to a quarter and removes stagger and push, at
                            // most once every 2.5 s.
                            hit.ApplyModifier(0.25f);
                            hit.m_staggerMultiplier = 0f;
                            hit.m_pushForce = 0f;
                            if (DamageText.instance != null)
                            {
                                // The number shown is the damage left after the block.
                                DamageText.instance.ShowText(DamageText.TextType.Blocked, hit.m_point, hit.GetTotalDamage(), false);
                            }
                            // At most every 8 s, and only within 4.5 m, a block also staggers the
                            // attacker.
                            if (Time.time >= guard.nextRiposte && toward.magnitude < 4.5f)
                            {
                                guard.nextRiposte = Time.time + 8f;
                                // The direction passed is from the victim toward the attacker.
                                attacker.Stagger(toward.normalized);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    BelbetraPlugin.Log.LogWarning("BELBETRA damage patch: " + e.Message);
                }
            }

            /// <summary>
            /// Runs after the hit, so a dodged or near-zero hit can be told apart before the slow
            /// is added.
            /// </summary>
            private static void Postfix(Character __instance, HitData hit)
            {
                try
                {
                    if (__instance == null || hit == null)
                    {
                        return;
                    }
                    Character attacker = hit.GetAttacker();
                    if (attacker == null || attacker == __instance || attacker.GetComponent<BelbetraMildFrost>() == null)
                    {
                        return;
                    }
                    ZNetView view = __instance.GetComponent<ZNetView>();
                    if (view == null || !view.IsValid() || !view.IsOwner() || __instance.IsDead())
                    {
                        return;
                    }
                    if ((hit.m_dodgeable && __instance.IsDodgeInvincible()) || hit.GetTotalDamage() <= 0.1f)
                    {
                        return;
                    }
                    // When no slow effect is available, the hit proceeds without one.
                    StatusEffect slow = BelbetraMildFrost.SlowEffect();
                    if (slow != null)
                    {
                        __instance.GetSEMan().AddStatusEffect(slow, true, 0);
                    }
                }
                catch (Exception e)
                {
                    BelbetraPlugin.Log.LogWarning("BELBETRA frost slow: " + e.Message);
                }
            }
        }

        [HarmonyPatch(typeof(SE_Burning), "AddFireDamage")]
        internal static class BurnPatch
        {
            /// <summary>
            /// Private burn fields are reached by reflection; when either is missing the patch does
            /// nothing.
            /// </summary>
            private static readonly FieldInfo Left = AccessTools.Field(typeof(SE_Burning), "m_fireDamageLeft");
            private static readonly FieldInfo PerHit = AccessTools.Field(typeof(SE_Burning), "m_fireDamagePerHit");

            private static void Postfix(SE_Burning __instance)
            {
                try
                {
                    Character owner = __instance.m_character;
                    if (owner == null || Left == null || PerHit == null || !BelbetraBurnCap.Struck.TryGetValue(owner, out Vector3 shot))
                    {
                        return;
                    }
                    // Only a burn added within one second of a capped fire hit is rewritten.
                    if (Time.time - shot.x > 1f)
                    {
                        return;
                    }
                    // The burn lasts the cap's seconds minus 0.1, but never less than 0.5.
                    __instance.m_ttl = Mathf.Max(0.5f, shot.z - 0.1f);
                    // Ticks are rounded up: a ttl of 2.9 with an interval of 1 gives 3.
                    int ticks = Mathf.Max(1, Mathf.CeilToInt(__instance.m_ttl / Mathf.Max(0.1f, __instance.m_damageInterval)));
                    PerHit.SetValue(__instance, shot.y);
                    // The remaining fire is set to the tick times the tick count, so the burn
                    // deals exactly its capped amount.
                    Left.SetValue(__instance, shot.y * ticks);
                }
                catch (Exception e)
                {
                    BelbetraPlugin.Log.LogWarning("BELBETRA burn patch: " + e.Message);
                }
            }
        }

        [HarmonyPatch(typeof(SE_Frost), "AddDamage")]
        internal static class FrostTimePatch
        {
            private static void Postfix(SE_Frost __instance)
            {
                try
                {
                    Character owner = __instance.m_character;
                    // Only frost added within one second of a mild-frost hit counts.
                    if (owner != null && BelbetraMildFrost.Struck.TryGetValue(owner, out float when) && Time.time - when <= 1f)
                    {
                        // Longer frost is cut to the mild maximum.
                        if (__instance.m_ttl > BelbetraMildFrost.MaxSeconds)
                        {
                            __instance.m_ttl = BelbetraMildFrost.MaxSeconds;
                        }
                        // The effect is tagged once, so FrostSlowPatch will treat it as mild.
                        if (!BelbetraMildFrost.Mild.TryGetValue(__instance, out _))
                        {
                            BelbetraMildFrost.Mild.Add(__instance, new object());
                        }
                    }
                }
                catch (Exception e)
                {
                    BelbetraPlugin.Log.LogWarning("BELBETRA frost patch: " + e.Message);
                }
            }
        }

        /* A mild frost never lowers the speed below what it was before the effect. */
        [HarmonyPatch(typeof(SE_Frost), "ModifySpeed")]
        internal static class FrostSlowPatch
        {
            /// <summary>
            /// The speed before the frost's change is carried to the postfix.
            /// </summary>
            private static void Prefix(ref float speed, out float __state)
            {
                __state = speed;
            }

            private static void Postfix(SE_Frost __instance, ref float speed, float __state)
            {
                // Only a tagged mild frost that lowered the speed is undone.
                if (speed >= __state || !BelbetraMildFrost.Mild.TryGetValue(__instance, out _))
                {
                    return;
                }
                speed = __state;
            }
        }

        [HarmonyPatch(typeof(EnemyHud), "ShowHud")]
        internal static class HudPatch
        {
            /// <summary>
            /// ShowHud runs repeatedly, so the panel is added only when missing.
            /// </summary>
            private static void Postfix(EnemyHud __instance, Character c)
            {
                try
                {
                    if (c == null || Huds == null)
                    {
                        return;
                    }
                    BelbetraElite elite = c.GetComponent<BelbetraElite>();
                    if (elite == null)
                    {
                        return;
                    }
                    // Reads the HUD table as a plain dictionary keyed by character; with no entry
                    // for this character, nothing is added.
                    if (!(Huds.GetValue(__instance) is System.Collections.IDictionary table) || !table.Contains(c))
                    {
                        return;
                    }
                    // The entry's GUI object is read through its m_gui field by reflection.
                    object slot = table[c];
                    GameObject gui = AccessTools.Field(slot.GetType(), "m_gui").GetValue(slot) as GameObject;
                    // Finding an existing panel by name prevents duplicates.
                    if (gui == null || gui.transform.Find("BELBETRA_EliteHud") != null)
                    {
                        return;
                    }
                    GameObject panel = new GameObject("BELBETRA_EliteHud", typeof(RectTransform))
                    {
                        layer = gui.layer
                    };
                    panel.transform.SetParent(gui.transform, false);
                    ((RectTransform)panel.transform).sizeDelta = Vector2.zero;
                    // The panel's component is given the elite to display.
                    panel.AddComponent<BelbetraEliteHud>().Elite = elite;
                }
                catch (Exception e)
                {
                    BelbetraPlugin.Log.LogWarning("BELBETRA elite HUD: " + e.Message);
                }
            }
        }
    }
}
