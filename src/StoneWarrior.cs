/*
 * Builds and registers the Stone Warrior creature prefab out of existing game prefabs. Register
 * clones JotunWarrior under the hidden storage object that StoneSoldier already set up, and throws
 * if that storage is null. It takes defence values from SeekerBrute and makes five attack items by
 * cloning Jotun's two-handed axe items and rescaling their damage. If Jotun has a ragdoll death
 * effect it clones that too, then reskins the body, adds behaviour components and registers each
 * new object with the scene and ObjectDB. A text summary is built along the way and stored for
 * Report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace ChildrenOfTheAncientHeart
{
    // Stone Warrior: a JotunWarrior clone with SeekerBrute's damage modifiers and stagger factor,
    // the Fenring Cultist faction, a stone skin and five cloned two-handed axe attacks.
    internal static class StoneWarrior
    {
        /// <summary>
        /// Name under which the finished creature prefab is registered with the scene.
        /// </summary>
        internal const string PrefabName = "BELBETRA_StoneWarrior";
        /// <summary>
        /// Equals the name the exec attack item gets ("BELBETRA_StoneWarrior_" + "exec"); it is
        /// handed to BelbetraComboDriver as ComboName, so the two must stay in step.
        /// </summary>
        internal const string ComboItemName = "BELBETRA_StoneWarrior_exec";
        /// <summary>
        /// Report returns this until Register completes; after that it returns the build summary.
        /// </summary>
        private static string report = "Stone Warrior nie jest zarejestrowany.";
        /// <summary>
        /// One row per cloned attack item. Only the part of Template after the colon is used to
        /// find the source axe; the family before it is ignored.
        /// </summary>
        private struct AttackSpec
        {
            public string Suffix;      // item is "BELBETRA_StoneWarrior_" + suffix, animation "belbetra_" + suffix
            public string Template;    // "<family>:<native axe item suffix>"
            public float Mult;         // base hit = baseHit * Mult
            /// <summary>
            /// AiRange and AiInterval are copied unchanged into the item's m_aiAttackRange and
            /// m_aiAttackInterval.
            /// </summary>
            public float AiRange;
            public float AiInterval;
        }

        internal static string Report() { return report; }

        internal static void Register(ZNetScene scene)
        {
            var jotun = StoneSoldier.Need(scene, "JotunWarrior");
            var seeker = StoneSoldier.Need(scene, "SeekerBrute");
            // Unlike the two Need lookups, these may be null; the Stone Golem effect copies and
            // the stone drop below are then skipped.
            var golem = scene.GetPrefab("StoneGolem");
            var stone = scene.GetPrefab("Stone");
            // Clones live under the Soldier's hidden storage object.
            var store = StoneSoldier.storage ?? throw new InvalidOperationException("BELBETRA storage missing (Soldier must register first).");
            var owned = StoneSoldier.owned;
            var jotunHumanoid = jotun.GetComponent<Humanoid>();

            var seekerCharacter = seeker.GetComponent<Character>();
            var seekerHumanoid = seeker.GetComponent<Humanoid>();
            // Collects the items from all of Jotun's random sets whose name contains "2HAxe". Find
            // picks the first one whose name ends with a template suffix and throws if none does,
            // so a missing source axe stops registration.
            var natives = jotunHumanoid.m_randomSets.SelectMany(s => s.m_items)
                .Where(i => i != null && i.name.Contains("2HAxe")).ToList();
            GameObject Find(List<GameObject> list, string suffix) =>
                list.FirstOrDefault(i => i.name.EndsWith(suffix))
                ?? throw new InvalidOperationException("Jotun axe item missing: " + suffix);
            var material = StoneSoldier.CreateMaterial(golem, jotun, "warrior5.jpg", "warrior5_n.jpg", true);

            // One empty mesh, tracked in owned, is handed to HideWeaponVisual for every attack
            // item.
            var emptyMesh = new Mesh { name = "BELBETRA empty" };
            owned.Add(emptyMesh);
            var data = StoneSoldier.MeshData.Read("warrior5_body.bin");
            StoneSoldier.AverageHit(seekerHumanoid.m_defaultItems.Where(i => i != null && !StoneSoldier.IsTaunt(i)));

            // Fixed values; baseHit is the blunt damage that each attack's multiplier scales.
            float baseHit = 100f, health = 350f;
            var sb = new StringBuilder();
            sb.AppendLine("Stone Warrior (base JotunWarrior, level reference SeekerBrute)");
            sb.AppendLine("Faction " + StoneSoldier.CultistFaction(scene) + " (Fenring Cultist)");
            sb.AppendLine("HP " + health.ToString("0") + ", base hit " + baseHit.ToString("0.0"));
            // SeekerBrute's ground slam item, matched by lower-cased name. If it is absent, slamFx
            // is null and the slam keeps the effects of the axe it was cloned from.
            var groundslam = seekerHumanoid.m_defaultItems.FirstOrDefault(i =>
                i != null && i.name.ToLowerInvariant().Contains("groundslam"));
            var slamFx = groundslam != null
                ? groundslam.GetComponent<ItemDrop>().m_itemData.m_shared : null;

            // Each attack is a clone of one of Jotun's two-handed axe items with its own
            // damage, AI range/interval and animation.
            var specs = new[]
            {
                new AttackSpec { Suffix = "auto", Template = "2HAxe:_attack_slash", Mult = 0.99f,
                    AiRange = 1.8f, AiInterval = 2.2f },
                new AttackSpec { Suffix = "sweep", Template = "2HAxe:_attack_cleave", Mult = 1.03f,
                    AiRange = 3.4f, AiInterval = 8f },
                new AttackSpec { Suffix = "heavy", Template = "2HAxe:_attack_charge", Mult = 1.04f,
                    AiRange = 10f, AiInterval = 20f },
                new AttackSpec { Suffix = "slam", Template = "2HAxe:_attack_slash", Mult = 1.02f,
                    AiRange = 3.8f, AiInterval = 15f },
                new AttackSpec { Suffix = "exec", Template = "2HAxe:_attack_slash", Mult = 1f,
                    AiRange = 2.4f, AiInterval = 11f }
            };
            var list = new List<GameObject>();
            foreach (var spec in specs)
            {
                // For "2HAxe:_attack_slash", parts[1] is "_attack_slash", which Find matches
                // against the end of the native item names.
                string[] parts = spec.Template.Split(':');
                var src = Find(natives, parts[1]);
                var go = UnityEngine.Object.Instantiate(src, store.transform, false);
                go.name = "BELBETRA_StoneWarrior_" + spec.Suffix;
                var itemHost = go.GetComponent<ItemDrop>();
                var srcItem = src.GetComponent<ItemDrop>();
                itemHost.m_itemData = srcItem.m_itemData.Clone();
                // SharedData is shallow-copied with object.MemberwiseClone through reflection,
                // because that method is protected. Its attack is then replaced by its own Clone,
                // so the edits below go to objects the clone owns and not to fields of the source
                // axe.
                var shared = (ItemDrop.ItemData.SharedData)typeof(object)
                    .GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance
                        | System.Reflection.BindingFlags.NonPublic).Invoke(
                    srcItem.m_itemData.m_shared, null);
                shared.m_attack = shared.m_attack.Clone();
                itemHost.m_itemData.m_shared = shared;
                // The cloned item's drop prefab points back at this clone instead of the source
                // axe.
                itemHost.m_itemData.m_dropPrefab = go;
                var native = shared.m_damages; float baseChar = StoneSoldier.CharacterDamage(native);
                // Example for sweep: target = 100 × 1.03 = 103. If the native axe's character
                // damage were 80, ratio = 103 / 80 = 1.2875, so chop and pickaxe grow by that
                // factor while character damage becomes pure blunt 103. Max(1, …) keeps the ratio
                // finite when native damage is below one. Only these three types are set; every
                // other type is zero.
                float target = baseHit * spec.Mult, ratio = target / Mathf.Max(1f, baseChar);
                shared.m_damages = new HitData.DamageTypes { m_blunt = target,
                    m_chop = native.m_chop * ratio, m_pickaxe = native.m_pickaxe * ratio };
                shared.m_damagesPerLevel = new HitData.DamageTypes();  // no damage gain per level
                shared.m_aiAttackRange = spec.AiRange;
                shared.m_aiAttackInterval = spec.AiInterval;
                var attack = shared.m_attack;
                attack.m_attackAnimation = "belbetra_" + spec.Suffix;
                // auto has no case, so it keeps the cloned axe's attack values and changes only
                // damage, AI values and animation name.
                switch (spec.Suffix)
                {
                    case "sweep":
                        attack.m_attackRange = 5.2f; attack.m_attackAngle = 150f;
                        attack.m_staggerMultiplier = 1.6f; attack.m_forceMultiplier = 1.5f;
                        shared.m_attackForce = 160f;
                        break;
                    case "slam":
                    {
                        // An area ground slam; takes the ground slam's effects when available.
                        attack.m_attackType = Attack.AttackType.Area;
                        attack.m_attackRange = 3.3f; attack.m_attackHeight = .2f;
                        attack.m_attackRayWidth = 3.1f; attack.m_attackRayWidthCharExtra = 0f;
                        attack.m_attackOffset = 0f; attack.m_hitTerrain = true;
                        attack.m_lowerDamagePerHit = false;
                        attack.m_staggerMultiplier = 3.5f; attack.m_forceMultiplier = 1.6f;
                        if (slamFx != null)
                        {
                            shared.m_triggerEffect = slamFx.m_triggerEffect;
                            attack.m_triggerEffect = slamFx.m_attack.m_triggerEffect;
                            attack.m_hitEffect = slamFx.m_attack.m_hitEffect;
                        }
                        break;
                    }
                    case "heavy":
                        attack.m_staggerMultiplier = 2.2f; attack.m_forceMultiplier = 2f;
                        break;
                    case "exec":
                        // exec becomes a three-hit chain whose last hit deals 1.7 times damage.
                        attack.m_attackChainLevels = 3;
                        attack.m_lastChainDamageMultiplier = 1.7f;
                        attack.m_staggerMultiplier = 1.2f;
                        break;
                }
                StoneSoldier.HideWeaponVisual(go, emptyMesh, 1.7f, 2.8f);
                list.Add(go);
                sb.AppendLine("  " + go.name + ": blunt " + target.ToString("0.0")
                    + " (x" + spec.Mult.ToString("0.00") + "), ai range " + spec.AiRange
                    + ", interval " + spec.AiInterval);
            }
            // The five attack items join StoneSoldier's shared item list next to the other
            // creatures' items.
            StoneSoldier.itemPrefabs.AddRange(list);

            // Picks the first Jotun death effect prefab that carries a Ragdoll. If none does,
            // primaryRagdoll stays null and no ragdoll is cloned, skinned or registered.
            var jotunDeath = jotunHumanoid.m_deathEffects.m_effectPrefabs.Select(e => e.m_prefab)
                .FirstOrDefault(p => p != null && p.GetComponent<Ragdoll>() != null);
            GameObject primaryRagdoll = null;

            if (jotunDeath != null)
            {
                primaryRagdoll = UnityEngine.Object.Instantiate(jotunDeath, store.transform, false);
                primaryRagdoll.name = "BELBETRA_StoneWarrior_Ragdoll";
                // ApplySkin's returned renderer becomes the ragdoll's main model, so the dead body
                // shows the stone skin.
                var ragRenderer = StoneSoldier.ApplySkin(primaryRagdoll, data, material, owned, null, null);
                var rag = primaryRagdoll.GetComponent<Ragdoll>(); rag.m_mainModel = ragRenderer;
                rag.m_dropItems = true;
            }

            var prefab = UnityEngine.Object.Instantiate(jotun, store.transform, false);
            prefab.name = PrefabName;
            var humanoid = prefab.GetComponent<Humanoid>();
            humanoid.m_name = "Stone Warrior";
            humanoid.m_faction = StoneSoldier.CultistFaction(scene);
            humanoid.m_health = health;
            // Defence comes from SeekerBrute rather than from the Jotun base.
            humanoid.m_damageModifiers = seekerCharacter.m_damageModifiers;
            humanoid.m_staggerDamageFactor = seekerCharacter.m_staggerDamageFactor;
            // Clears the defeat key inherited from JotunWarrior.
            humanoid.m_defeatSetGlobalKey = "";
            humanoid.m_tolerateFire = true;
            // Only our axes: one item set, no other default or random gear.
            humanoid.m_defaultItems = new GameObject[0];
            humanoid.m_randomWeapon = new GameObject[0];
            humanoid.m_randomArmor = new GameObject[0];
            humanoid.m_randomShield = new GameObject[0];
            humanoid.m_randomItems = new Humanoid.RandomItem[0];
            // One set that holds all five attack items.
            humanoid.m_randomSets = new[] { new Humanoid.ItemSet { m_name = "Stone Axe", m_items = list.ToArray() } };
            // Hit effects, alert effects and idle sound are taken from the Stone Golem.
            var golemCharacter = golem != null ? golem.GetComponent<Character>() : null;
            if (golemCharacter != null) humanoid.m_hitEffects = golemCharacter.m_hitEffects;
            var golemAi = golem != null ? golem.GetComponent<BaseAI>() : null;
            var warriorAi = prefab.GetComponent<BaseAI>();
            if (golemAi != null && warriorAi != null)
            {
                warriorAi.m_alertedEffects = golemAi.m_alertedEffects;
                warriorAi.m_idleSound = golemAi.m_idleSound;
            }
            humanoid.m_deathEffects = StoneSoldier.BuildDeathEffects(null, primaryRagdoll);
            var drops = prefab.GetComponent<CharacterDrop>();
            // Replaces the inherited drops with a certain 8 to 12 Stone. Without a Stone prefab
            // the drop list stays empty.
            if (drops != null) { drops.m_drops.Clear(); if (stone != null) drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = stone, m_amountMin = 8, m_amountMax = 12, m_chance = 1f }); }
            // Level effects and LOD groups from the Jotun clone are removed before ApplySkin puts
            // the new body on it.
            foreach (var level in prefab.GetComponentsInChildren<LevelEffects>(true)) UnityEngine.Object.DestroyImmediate(level);
            foreach (var group in prefab.GetComponentsInChildren<LODGroup>(true)) UnityEngine.Object.DestroyImmediate(group);
            StoneSoldier.ApplySkin(prefab, data, material, owned, null, null);
            // Keeps the animators updating while the creature is off screen.
            foreach (var animator in prefab.GetComponentsInChildren<Animator>(true))
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;

            // If the donor rig throws, the error is logged and registration goes on with the
            // prefab as it is.
            try
            {
                BelbetraDonorRig.Build(prefab, scene);
            }
            catch (Exception e)
            {
                BelbetraPlugin.Log.LogError("Donor rig failed (Krigen clips are used instead): " + e);
            }

            prefab.AddComponent<BelbetraComboDriver>().ComboName = ComboItemName;
            prefab.AddComponent<BelbetraCreature>();
            prefab.AddComponent<BelbetraPoise>();
            BelbetraHeadForward.Add(prefab);

            // Attack items and ragdoll are registered before the creature prefab that refers to
            // them. report is replaced only after every step succeeds, so an exception anywhere
            // above leaves the earlier text in place.
            foreach (var it in list) StoneSoldier.RegisterScene(scene, it);
            if (primaryRagdoll != null) StoneSoldier.RegisterScene(scene, primaryRagdoll);
            StoneSoldier.RegisterScene(scene, prefab);
            StoneSoldier.RegisterItems(ObjectDB.instance);
            report = sb.ToString().TrimEnd();
            BelbetraPlugin.Log.LogInfo(report);
        }
    }
}
