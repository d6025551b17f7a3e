/*
 * Builds and registers a stone pikeman creature from game prefabs that StoneSoldier has already
 * set up. Register clones JotunWarrior under StoneSoldier's storage object and gives it three
 * attack items made from the Jotun 2H axes. It reskins the clone and its optional ragdoll with the
 * pikeman5 mesh and material, then registers the items, the ragdoll and the creature with the
 * ZNetScene and the ObjectDB. StoneSoldier must register first, because this code needs its
 * storage object, owned list and itemPrefabs list. A text summary is built along the way and
 * returned by Report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ChildrenOfTheAncientHeart {
    static class StonePikeman {
        // Clones JotunWarrior (with SeekerBrute as level reference) into a stone
        // pikeman with pikeman5 textures, pierce damage and three attack items
        // built from the Jotun 2H axes.
        internal const string PrefabName = "BELBETRA_StonePikeman";
        internal const string ComboItemName = "BELBETRA_StonePikeman_combo";

        /// <summary>
        /// Only the part of Template after the colon is used, to match a donor item name; Mult
        /// appears only in the report text.
        /// </summary>
        struct AttackSpec { public string Suffix, Template; public float Mult, Hit, AiRange, AiInterval; }
        /// <summary>
        /// Report returns this text until Register reaches its last lines.
        /// </summary>
        static string report = "Stone Pikeman nie jest zarejestrowany.";
        internal static string Report() { return report; }

        internal static void Register(ZNetScene scene) {
            GameObject jotun = StoneSoldier.Need(scene, "JotunWarrior");
            GameObject seeker = StoneSoldier.Need(scene, "SeekerBrute");
            GameObject golem = scene.GetPrefab("StoneGolem");
            GameObject stone = scene.GetPrefab("Stone");
            // Throws if StoneSoldier has not created its storage object yet.
            GameObject storage = StoneSoldier.storage ?? throw new InvalidOperationException("BELBETRA storage missing (Soldier must register first).");
            List<Object> owned = StoneSoldier.owned;

            Humanoid jotunH = jotun.GetComponent<Humanoid>();
            Character seekerC = seeker.GetComponent<Character>();
            Humanoid seekerH = seeker.GetComponent<Humanoid>();

            // Gathers every non-null item whose name contains "2HAxe" from all of the Jotun's
            // random item sets.
            List<GameObject> axes = jotunH.m_randomSets.SelectMany(s => s.m_items).Where(i => i != null && i.name.Contains("2HAxe")).ToList();
            // Returns the first axe whose name ends with the suffix, and throws if there is none,
            // which stops registration.
            GameObject Find(List<GameObject> list, string suffix) {
                return list.FirstOrDefault(i => i.name.EndsWith(suffix)) ?? throw new InvalidOperationException("Jotun axe item missing: " + suffix);
            }

            Material material = StoneSoldier.CreateMaterial(golem, jotun, "pikeman5.jpg", "pikeman5_n.jpg", true);
            // Placeholder mesh that HideWeaponVisual swaps into the weapon clones; it goes into
            // owned like the other created objects.
            Mesh emptyMesh = new Mesh { name = "BELBETRA empty" };
            owned.Add(emptyMesh);
            StoneSoldier.MeshData bodyData = StoneSoldier.MeshData.Read("pikeman5_body.bin");
            // Averages the SeekerBrute default items, leaving out taunt items; the value appears
            // only in the report.
            float seekerHit = StoneSoldier.AverageHit(seekerH.m_defaultItems.Where(i => i != null && !StoneSoldier.IsTaunt(i)));
            float hp = 350f;

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Stone Pikeman (base JotunWarrior, level reference SeekerBrute)");
            sb.AppendLine("Faction " + StoneSoldier.CultistFaction(scene) + " (Fenring Cultist)");
            sb.AppendLine("HP " + hp.ToString("0") + ", base hit " + seekerHit.ToString("0.0") + " (Seeker Soldier), pierce");
            AttackSpec[] specs = {
                new AttackSpec { Suffix = "thrust", Template = "2HAxe:_attack_slash", Mult = 1.0f, Hit = 98f, AiRange = 3.6f, AiInterval = 4f },
                new AttackSpec { Suffix = "combo", Template = "2HAxe:_attack_slash", Mult = 1.05f, Hit = 100f, AiRange = 3.2f, AiInterval = 15f },
                new AttackSpec { Suffix = "spin", Template = "2HAxe:_attack_cleave", Mult = 1.2f, Hit = 104f, AiRange = 3.4f, AiInterval = 16f }
            };
            List<GameObject> items = new List<GameObject>();
            foreach (AttackSpec spec in specs) {
                // For example, "2HAxe:_attack_slash" gives parts[1] = "_attack_slash", which Find
                // matches against the end of an axe name.
                string[] parts = spec.Template.Split(':');
                GameObject donor = Find(axes, parts[1]);
                GameObject clone = Object.Instantiate(donor, storage.transform, false);
                clone.name = "BELBETRA_StonePikeman_" + spec.Suffix;
                ItemDrop drop = clone.GetComponent<ItemDrop>();
                ItemDrop templateDrop = donor.GetComponent<ItemDrop>();
                // The item data is cloned, then the shared data is copied memberwise, then the
                // attack is cloned. Because of this, the edits below change only the clone and
                // leave the donor axe's shared data and attack alone.
                drop.m_itemData = templateDrop.m_itemData.Clone();
                ItemDrop.ItemData.SharedData shared = (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(templateDrop.m_itemData.m_shared, null);
                shared.m_attack = shared.m_attack.Clone();
                drop.m_itemData.m_shared = shared;
                // Points the item's drop prefab at the clone rather than at the donor axe.
                drop.m_itemData.m_dropPrefab = clone;
                HitData.DamageTypes original = shared.m_damages;
                float characterDamage = StoneSoldier.CharacterDamage(original);
                float hit = spec.Hit;
                // Keeps chop and pickaxe in proportion to the new hit. For example, a character
                // damage of 140 and a hit of 98 give a scale of 0.7, so a chop of 100 becomes 70.
                // Max(1) prevents division by zero when the donor deals no character damage.
                float scale = hit / Mathf.Max(1f, characterDamage);
                // The new damage has pierce, chop and pickaxe only; every other damage type from
                // the donor is dropped.
                shared.m_damages = new HitData.DamageTypes { m_pierce = hit, m_chop = original.m_chop * scale, m_pickaxe = original.m_pickaxe * scale };
                // Per-level damage is cleared, so the item deals the same damage at every level.
                shared.m_damagesPerLevel = default(HitData.DamageTypes);
                shared.m_aiAttackRange = spec.AiRange;
                shared.m_aiAttackInterval = spec.AiInterval;
                Attack attack = shared.m_attack;
                // For example, the "thrust" spec gets the animation "belbetra_pthrust".
                attack.m_attackAnimation = "belbetra_p" + spec.Suffix;
                // Broad attack volume for any player hit registration.
                attack.m_attackRange = 5.6f;
                attack.m_attackHeight = 1.6f;
                // The range of 5.6 set above stays in place except for "spin", which lowers it to
                // 5.
                switch (spec.Suffix) {
                    case "thrust":
                        attack.m_attackAngle = 40f;
                        attack.m_staggerMultiplier = 1.3f;
                        break;
                    case "combo":
                        // 3-hit chain with a stronger final hit.
                        attack.m_attackAngle = 40f;
                        attack.m_attackChainLevels = 3;
                        attack.m_lastChainDamageMultiplier = 1.6f;
                        break;
                    case "spin":
                        // Wide sweep (nearly a full turn) with extra stagger and force.
                        attack.m_attackRange = 5f;
                        attack.m_attackAngle = 300f;
                        attack.m_staggerMultiplier = 1.6f;
                        attack.m_forceMultiplier = 1.5f;
                        break;
                }
                StoneSoldier.HideWeaponVisual(clone, emptyMesh, 2.6f, 3.7f);
                items.Add(clone);
                // The report line shows the final pierce value and the spec's Mult.
                sb.AppendLine("  " + clone.name + ": pierce " + hit.ToString("0.0") + " (x" + spec.Mult.ToString("0.00") + "), ai range " + spec.AiRange + ", interval " + spec.AiInterval);
            }
            // Added here so that RegisterItems at the end puts these items in the ObjectDB.
            StoneSoldier.itemPrefabs.AddRange(items);

            // Takes the first Jotun death-effect prefab that has a Ragdoll component; if there is
            // none, the creature gets death effects without a ragdoll.
            GameObject jotunRagdoll = jotunH.m_deathEffects.m_effectPrefabs.Select(e => e.m_prefab).FirstOrDefault(p => p != null && p.GetComponent<Ragdoll>() != null);
            GameObject ragdoll = null;
            if (jotunRagdoll != null) {
                ragdoll = Object.Instantiate(jotunRagdoll, storage.transform, false);
                ragdoll.name = "BELBETRA_StonePikeman_Ragdoll";
                // The renderer that ApplySkin returns becomes the ragdoll's main model.
                SkinnedMeshRenderer ragdollRenderer = StoneSoldier.ApplySkin(ragdoll, bodyData, material, owned, null, null);
                Ragdoll ragdollComponent = ragdoll.GetComponent<Ragdoll>();
                ragdollComponent.m_mainModel = ragdollRenderer;
                ragdollComponent.m_dropItems = true;
            }

            GameObject prefab = Object.Instantiate(jotun, storage.transform, false);
            prefab.name = PrefabName;
            Humanoid humanoid = prefab.GetComponent<Humanoid>();
            humanoid.m_name = "Stone Pikeman";
            humanoid.m_faction = StoneSoldier.CultistFaction(scene);
            humanoid.m_health = hp;
            humanoid.m_damageModifiers = seekerC.m_damageModifiers;
            humanoid.m_staggerDamageFactor = seekerC.m_staggerDamageFactor;
            humanoid.m_defeatSetGlobalKey = "";
            humanoid.m_tolerateFire = true;
            // Every item source is emptied, so the single set below with the three attack items is
            // the only equipment.
            humanoid.m_defaultItems = new GameObject[0];
            humanoid.m_randomWeapon = new GameObject[0];
            humanoid.m_randomArmor = new GameObject[0];
            humanoid.m_randomShield = new GameObject[0];
            humanoid.m_randomItems = new Humanoid.RandomItem[0];
            humanoid.m_randomSets = new[] { new Humanoid.ItemSet { m_name = "Stone Pike", m_items = items.ToArray() } };

            // StoneGolem is optional: the hit, alert and idle effects are replaced only when it
            // and its components exist.
            Character golemC = golem != null ? golem.GetComponent<Character>() : null;
            if (golemC != null) {
                humanoid.m_hitEffects = golemC.m_hitEffects;
            }
            BaseAI golemAi = golem != null ? golem.GetComponent<BaseAI>() : null;
            BaseAI prefabAi = prefab.GetComponent<BaseAI>();
            if (golemAi != null && prefabAi != null) {
                prefabAi.m_alertedEffects = golemAi.m_alertedEffects;
                prefabAi.m_idleSound = golemAi.m_idleSound;
            }
            humanoid.m_deathEffects = StoneSoldier.BuildDeathEffects(null, ragdoll);
            CharacterDrop drops = prefab.GetComponent<CharacterDrop>();
            if (drops != null) {
                // Existing drops are removed; when the Stone prefab exists, the creature always
                // drops 8 to 12 stones.
                drops.m_drops.Clear();
                if (stone != null) {
                    drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = stone, m_amountMin = 8, m_amountMax = 12, m_chance = 1f });
                }
            }

            // Removes every LevelEffects component from the cloned Jotun.
            foreach (LevelEffects effect in prefab.GetComponentsInChildren<LevelEffects>(true)) {
                Object.DestroyImmediate(effect);
            }
            // Keep full-quality visuals: LODGroup culling would hide the pikeman.
            foreach (LODGroup lod in prefab.GetComponentsInChildren<LODGroup>(true)) {
                Object.DestroyImmediate(lod);
            }
            StoneSoldier.ApplySkin(prefab, bodyData, material, owned, null, null);
            // Always animate, also when off screen.
            foreach (Animator animator in prefab.GetComponentsInChildren<Animator>(true)) {
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }
            // A failure here is logged and does not stop registration.
            try {
                BelbetraDonorRig.Build(prefab, scene);
            } catch (Exception e) {
                BelbetraPlugin.Log.LogError("Donor rig failed (Krigen clips are used instead): " + e);
            }
            // ComboItemName equals the name given to the "combo" clone above, so the driver refers
            // to that item.
            prefab.AddComponent<BelbetraComboDriver>().ComboName = ComboItemName;
            prefab.AddComponent<BelbetraCreature>();
            prefab.AddComponent<BelbetraBackstep>();
            BelbetraHeadForward.Add(prefab);

            // Items and the ragdoll are registered before the creature that refers to them.
            foreach (GameObject item in items) {
                StoneSoldier.RegisterScene(scene, item);
            }
            if (ragdoll != null) {
                StoneSoldier.RegisterScene(scene, ragdoll);
            }
            StoneSoldier.RegisterScene(scene, prefab);
            StoneSoldier.RegisterItems(ObjectDB.instance);
            // Set only after every step above succeeds; if any step throws, Report keeps its
            // earlier text.
            report = sb.ToString().TrimEnd();
            BelbetraPlugin.Log.LogInfo(report);
        }
    }
}
