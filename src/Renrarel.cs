/*
 * Builds and registers a boss prefab at scene setup by cloning the frost troll. It copies and
 * retunes the troll's attack items, makes a burning boulder projectile and a meteor copy, and
 * reworks a troll ragdoll. It then reshapes the troll clone with the sculpt skin and bone layout,
 * rebuilds its hit boxes, and adds lights and extra components before registering everything with
 * the scene. Register needs StoneSoldier's storage object to exist already, since every clone is
 * parented under it. Weapon and Skill append lines to one StringBuilder, whose text Report returns
 * once Register finishes. The two Rebind overloads move references off a visual that is about to
 * be destroyed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace ChildrenOfTheAncientHeart
{
    internal static class Renrarel
    {
        internal const string PrefabName = "BELBETRA_Renrarel";

        /// <summary>
        /// Only used in the report's height figure: 7.46 * 3.7533512 is about 28.0, printed as "28
        /// m".
        /// </summary>
        private const float RigHeight = 7.46f;

        /// <summary>
        /// Applied directly to the ragdoll, and reached by the boss through Build: 1.3 * 3.7533512
        /// is about 4.8793564, the boss's final root scale.
        /// </summary>
        private const float Scale = 3.7533512f;
        private const float Health = 10000f;

        internal const string MeteorName = "BELBETRA_Renrarel_meteor";
        internal const string BoulderName = "BELBETRA_Renrarel_boulder";

        /// <summary>
        /// The root scale used while bones, skin and hit boxes are laid out; several local offsets
        /// and sizes are divided by it so they land right at that scale.
        /// </summary>
        private const float Build = 1.3f;
        /// <summary>
        /// Equals the final root scale 4.8793564 divided by 4; every copied attack's ranges, height
        /// and ray width are multiplied by it.
        /// </summary>
        private const float Reach = 1.2198391f;

        internal static string Report()
        {
            // Holds the placeholder text until Register reaches its last step and replaces it with
            // the built report.
            return report;
        }

        private static GameObject Weapon(GameObject[] all, GameObject storage, StringBuilder sb,
            string source, string suffix, string animation, float blunt, float chop, float pickaxe, float fire,
            float pause)
        {
            // Matches item names exactly; a missing source is logged and returns null, and callers
            // drop null results.
            GameObject item = all.FirstOrDefault(i => i.name == source);
            if (item == null)
            {
                BelbetraPlugin.Log.LogWarning("Renrarel: Gamel Troll attack missing: " + source);
                return null;
            }

            // The copy is parented under storage and renamed, so the source item keeps its own
            // name and data.
            GameObject copy = UnityEngine.Object.Instantiate(item, storage.transform, false);
            copy.name = "BELBETRA_Renrarel_" + suffix;
            ItemDrop drop = copy.GetComponent<ItemDrop>();
            ItemDrop original = item.GetComponent<ItemDrop>()
                ?? throw new InvalidOperationException("Attack item missing ItemDrop: " + item.name);
            drop.m_itemData = original.m_itemData.Clone();
            // MemberwiseClone is a shallow copy, so the attack, a reference held by the shared
            // data, is cloned on its own before any edit to it.
            var shared = (ItemDrop.ItemData.SharedData)AccessTools
                .Method(typeof(object), "MemberwiseClone").Invoke(original.m_itemData.m_shared, null);
            shared.m_attack = shared.m_attack.Clone();
            drop.m_itemData.m_shared = shared;
            // The copy's item data points its drop prefab back at the copy, and the shared name
            // matches the object's name until Skill overrides it.
            drop.m_itemData.m_dropPrefab = copy;
            shared.m_name = copy.name;

            // The damage set is replaced whole, so only these four types carry values; for a punch
            // that means blunt 143, chop 100, pickaxe 40 and fire 0.
            shared.m_damages = new HitData.DamageTypes
            {
                m_blunt = blunt, m_chop = chop, m_pickaxe = pickaxe, m_fire = fire
            };
            // Zeroing the per-level damages means creature level adds no damage to these attacks.
            shared.m_damagesPerLevel = default(HitData.DamageTypes);
            shared.m_aiAttackInterval = pause;
            Attack attack = shared.m_attack;
            // A null animation keeps the source item's animation.
            if (animation != null)
            {
                attack.m_attackAnimation = animation;
            }

            // The AI range is scaled and then capped at 110, while the minimum range and the
            // attack geometry are scaled with no cap; a source AI range of 10 becomes about 12.2.
            shared.m_aiAttackRange = Mathf.Min(shared.m_aiAttackRange * Reach, 110f);
            shared.m_aiAttackRangeMin *= Reach;
            attack.m_attackRange *= Reach;
            attack.m_attackHeight *= Reach;
            attack.m_attackRayWidth *= Reach;

            // Only attacks with fire above zero get a fire part, so a punch's line reads blunt
            // 143, then its AI range and pause 5.
            sb.AppendLine("  " + copy.name + " (" + attack.m_attackAnimation + "): blunt " +
                blunt.ToString("0") +
                (fire > 0f ? ", fire " + fire.ToString("0") : "") + ", ai range " +
                shared.m_aiAttackRangeMin.ToString("0.0") + "-" + shared.m_aiAttackRange.ToString("0.0") +
                ", pause " + pause);
            return copy;
        }

        private static GameObject Skill(GameObject[] all, GameObject storage, StringBuilder sb,
            string itemName, string source, string suffix, float pause)
        {
            // Built through Weapon with all damages zero and no animation override, so it appends
            // its report line before the range override below; that line shows the Reach-scaled
            // range, not 0-250.
            GameObject skill = Weapon(all, storage, sb, source, suffix, null, 0f, 0f, 0f, 0f, pause);
            if (skill == null)
            {
                return null;
            }

            ItemDrop.ItemData.SharedData shared = skill.GetComponent<ItemDrop>().m_itemData.m_shared;
            // Unlike a plain weapon, the shared name becomes the given item name and no longer
            // matches the object's name.
            shared.m_name = itemName;
            shared.m_attack.m_attackType = Attack.AttackType.None;
            shared.m_aiAttackRange = 250f;
            shared.m_aiAttackRangeMin = 0f;
            return skill;
        }

        private static void Burning(ZNetScene scene, GameObject on, float size)
        {
            // The flames and light are copied from the meteor prefab; without that prefab the
            // target gets nothing.
            GameObject meteor = scene.GetPrefab("projectile_meteor");
            if (meteor == null)
            {
                return;
            }

            // Each child path is looked up separately, and a missing one is skipped without
            // stopping the others.
            foreach (string path in new[] { "visual/flames", "flames_world", "visual/Point light" })
            {
                Transform child = meteor.transform.Find(path);
                if (child == null)
                {
                    continue;
                }

                GameObject copy = UnityEngine.Object.Instantiate(child.gameObject, on.transform, false);
                copy.name = "BELBETRA " + child.name;
                copy.transform.localPosition = Vector3.zero;
                copy.transform.localScale = Vector3.one * size;
                // Hierarchy scaling lets the particles follow the size scale set on the copy and
                // any scale of its parents.
                foreach (ParticleSystem particle in copy.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule main = particle.main;
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                }

                BelbetraRedFire.Redden(copy);
            }
        }

        internal static void Register(ZNetScene scene)
        {
            GameObject frostTrollPrefab = StoneSoldier.Need(scene, "TrollFrost");
            GameObject trollPrefab = StoneSoldier.Need(scene, "Troll");
            GameObject jotunPrefab = StoneSoldier.Need(scene, "JotunWarrior");
            GameObject golemPrefab = scene.GetPrefab("StoneGolem");
            // Throws when storage is null, since every clone below is parented under it.
            GameObject storage = StoneSoldier.storage
                ?? throw new InvalidOperationException("BELBETRA storage missing (Soldier must register first).");
            List<UnityEngine.Object> owned = StoneSoldier.owned;

            var frostTroll = frostTrollPrefab.GetComponent<Humanoid>()
                ?? throw new InvalidOperationException("TrollFrost is not a Humanoid.");
            var troll = trollPrefab.GetComponent<Humanoid>()
                ?? throw new InvalidOperationException("Troll is not a Humanoid.");

            Material skin = StoneSoldier.CreateMaterial(golemPrefab, jotunPrefab,
                "renrarel5.jpg", "renrarel5_n.jpg", true);
            skin.name = "BELBETRA Renrarel";
            // The emission texture and colour are set only when the material has both properties;
            // the same flag is passed to the pulse component later.
            bool glows = skin.HasProperty("_EmissionMap") && skin.HasProperty("_EmissionColor");
            if (glows)
            {
                skin.SetTexture("_EmissionMap", BelbetraAltars.LoadTexture("renrarel5_e.jpg"));
                skin.SetColor("_EmissionColor", BelbetraRenrarelPulse.Red(BelbetraRenrarelPulse.Rest));
                skin.EnableKeyword("_EMISSION");
            }

            StoneSoldier.MeshData body = StoneSoldier.MeshData.Read("renrarel5_body.bin");
            // One rest pose, pairing each bone name with its rest vector, drives both the ragdoll
            // layout and the boss layout.
            var rest = RenrarelPose.Bones
                .Select(b => new KeyValuePair<string, Vector3>(b.Name, b.Rest)).ToArray();

            var report = new StringBuilder();
            report.AppendLine("Renrarel (base TrollFrost, the sculpt x" + Scale.ToString("0.00") +
                ", " + (RigHeight * Scale).ToString("0") + " m), HP " + Health.ToString("0"));

            // Candidates are the frost troll's default items plus the items of every random set;
            // null arrays count as empty and null entries are dropped.
            GameObject[] weapons = (frostTroll.m_defaultItems ??
                new GameObject[0]).Concat((frostTroll.m_randomSets ??
                new Humanoid.ItemSet[0]).SelectMany(s => s.m_items ?? new GameObject[0]))
                .Where(i => i != null).ToArray();

            // The throw is kept in its own variable so it can be recognised by reference later and
            // given the boulder projectile.
            GameObject throwItem = Weapon(weapons, storage, report, "trollsnow_throw", "throw", null,
                160f, 100f, 80f, 200f, 10f);
            // Each missing source yields null and is filtered out, so the boss proceeds with
            // whatever attacks exist; the fire skill is built from the groundslam item.
            var arms = new List<GameObject>
            {
                Weapon(weapons, storage, report, "trollsnow_punch", "punch", null, 143f, 100f, 40f, 0f, 5f),
                Weapon(weapons, storage, report, "trollsnow_punch_r", "punch_r", null, 143f, 100f, 40f, 0f, 5f),
                Weapon(weapons, storage, report, "trollsnow_groundslam", "groundslam", null, 156f, 100f, 40f, 0f, 16f),
                Weapon(weapons, storage, report, "trollsnow_groundslam_r", "groundslam_r", null, 156f, 100f, 40f, 0f, 16f),
                throwItem,
                Skill(weapons, storage, report, "BELBETRA_Renrarel_fire", "trollsnow_groundslam", "fire", BelbetraRenrarelSkills.FirePause)
            }.Where(w => w != null).ToList();
            // Only an empty list after filtering stops registration.
            if (arms.Count == 0)
            {
                throw new InvalidOperationException("No Gamel Troll attack found for Renrarel.");
            }

            // Gives the throw and both ground slams their own tool tier and skill type, which sets
            // them apart from the punches and the fire skill.
            foreach (GameObject arm in arms)
            {
                ItemDrop.ItemData.SharedData s = arm.GetComponent<ItemDrop>().m_itemData.m_shared;
                if (arm == throwItem)
                {
                    s.m_toolTier = 101;
                    s.m_skillType = Skills.SkillType.Fishing;
                }
                else if (arm.name == "BELBETRA_Renrarel_groundslam" ||
                    arm.name == "BELBETRA_Renrarel_groundslam_r")
                {
                    s.m_toolTier = 102;
                    s.m_skillType = Skills.SkillType.Cooking;
                }
            }
            // Added before RegisterItems runs at the end of Register.
            StoneSoldier.itemPrefabs.AddRange(arms);

            var props = new List<GameObject>();
            // When the throw is missing, throwAttack is null and no boulder is made.
            Attack throwAttack = throwItem != null ? throwItem.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack : null;
            GameObject trollBall = scene.GetPrefab("troll_throw_projectile");
            if (throwAttack != null && trollBall != null)
            {
                GameObject ball = UnityEngine.Object.Instantiate(trollBall, storage.transform, false);
                ball.name = BoulderName;
                // Enumerating a Transform visits only its direct children, so each child is scaled
                // by 2.2 while the root keeps its scale; the ray radius gets the same factor.
                foreach (Transform child in ball.transform)
                {
                    child.localScale *= 2.2f;
                }

                Burning(scene, ball, 1.6f);
                Projectile projectile = ball.GetComponent<Projectile>();
                if (projectile != null)
                {
                    projectile.m_aoe = 4f;
                    projectile.m_rayRadius *= 2.2f;
                    projectile.m_gravity = 2f;
                    projectile.m_ttl = 8f;
                }

                throwAttack.m_attackProjectile = ball;
                props.Add(ball);
            }

            // A second meteor lookup, separate from Burning's; when it is missing, registration
            // continues without this prop.
            GameObject meteor = scene.GetPrefab("projectile_meteor");
            if (meteor != null)
            {
                GameObject copy = UnityEngine.Object.Instantiate(meteor, storage.transform, false);
                copy.name = MeteorName;
                BelbetraRedFire.Redden(copy);
                props.Add(copy);
            }
            else
            {
                BelbetraPlugin.Log.LogWarning("Renrarel: projectile_meteor missing - no rain of fire.");
            }

            // Takes the first death effect prefab that carries a Ragdoll; if none does, death
            // stays null and the boss gets no ragdoll.
            GameObject trollRagdoll = troll.m_deathEffects.m_effectPrefabs
                .Select(e => e.m_prefab)
                .FirstOrDefault(p => p != null && p.GetComponent<Ragdoll>() != null);
            GameObject death = null;
            if (trollRagdoll != null)
            {
                try
                {
                    death = UnityEngine.Object.Instantiate(trollRagdoll, storage.transform, false);
                    death.name = "BELBETRA_Renrarel_Ragdoll";
                    // Removes LevelEffects and LODGroup components from the ragdoll copy, as is
                    // done again on the boss clone later.
                    foreach (LevelEffects old in death.GetComponentsInChildren<LevelEffects>(true))
                    {
                        UnityEngine.Object.DestroyImmediate(old);
                    }
                    foreach (LODGroup lod in death.GetComponentsInChildren<LODGroup>(true))
                    {
                        UnityEngine.Object.DestroyImmediate(lod);
                    }

                    // Uses a null frame, unlike the boss layout, which goes through the rotated
                    // sculpt frame.
                    BelbetraBoneLayout.Apply(death, rest, null);
                    // Joint anchors are local to a body; recomputed, they ride
                    // the moved bones so the joints hold.
                    foreach (Joint joint in death.GetComponentsInChildren<Joint>(true))
                    {
                        if (joint.connectedBody != null)
                        {
                            joint.autoConfigureConnectedAnchor = false;
                            joint.connectedAnchor = joint.connectedBody.transform.InverseTransformPoint(
                                joint.transform.TransformPoint(joint.anchor));
                        }
                    }

                    SkinnedMeshRenderer ragdollSkin = StoneSoldier.ApplySkin(death, body, skin, owned, null, null);
                    // The ragdoll is scaled straight to Scale, because it never takes the Build
                    // step that the boss root does.
                    death.GetComponent<Ragdoll>().m_mainModel = ragdollSkin;
                    death.transform.localScale = Vector3.one * Scale;
                }
                catch (Exception e)
                {
                    // Any failure destroys the half-built ragdoll and leaves death null, so the
                    // boss is still registered with no ragdoll.
                    BelbetraPlugin.Log.LogWarning("Renrarel ragdoll failed (he will vanish on death): " + e.Message);
                    if (death != null)
                    {
                        UnityEngine.Object.DestroyImmediate(death);
                    }
                    death = null;
                }
            }

            // All edits below are made on this clone; the frost troll prefab itself is only read
            // from.
            GameObject bossPrefab = UnityEngine.Object.Instantiate(frostTrollPrefab, storage.transform, false);
            bossPrefab.name = PrefabName;

            var boss = bossPrefab.GetComponent<Humanoid>();
            boss.m_name = "Renrarel";
            boss.m_boss = true;
            boss.m_faction = StoneSoldier.CultistFaction(scene);
            boss.m_health = Health;
            boss.m_defeatSetGlobalKey = "defeated_belbetra_renrarel";
            boss.m_tolerateFire = true;
            // Chop is ignored, pickaxe is weak, and fire, poison and spirit are immune; fields not
            // listed keep the enum's default value.
            boss.m_damageModifiers = new HitData.DamageModifiers
            {
                m_blunt = HitData.DamageModifier.Resistant, m_slash = HitData.DamageModifier.Resistant,
                m_pierce = HitData.DamageModifier.Resistant, m_chop = HitData.DamageModifier.Ignore,
                m_pickaxe = HitData.DamageModifier.Weak, m_fire = HitData.DamageModifier.Immune,
                m_poison = HitData.DamageModifier.Immune, m_spirit = HitData.DamageModifier.Immune
            };
            boss.m_deathAnimation = false;
            boss.m_walkSpeed = 3f;
            boss.m_speed = 5f;
            boss.m_runSpeed = 5.5f;
            boss.m_turnSpeed = 45f;
            boss.m_runTurnSpeed = 50f;

            // With every other item source emptied, the single random set holding the arms is the
            // boss's only gear.
            boss.m_defaultItems = new GameObject[0];
            boss.m_randomWeapon = new GameObject[0];
            boss.m_randomArmor = new GameObject[0];
            boss.m_randomShield = new GameObject[0];
            boss.m_randomItems = new Humanoid.RandomItem[0];
            boss.m_randomSets = new[] { new Humanoid.ItemSet { m_name = "Renrarel", m_items = arms.ToArray() } };

            // The golem's hit effects are borrowed only when the golem prefab and its Character
            // exist; otherwise the cloned troll's effects stay.
            Character golem = golemPrefab != null ? golemPrefab.GetComponent<Character>() : null;
            if (golem != null)
            {
                boss.m_hitEffects = golem.m_hitEffects;
            }

            boss.m_deathEffects = StoneSoldier.BuildDeathEffects(null, death);

            BaseAI baseAI = bossPrefab.GetComponent<BaseAI>();
            if (baseAI != null)
            {
                baseAI.m_avoidFire = false;
                baseAI.m_afraidOfFire = false;
            }
            var monsterAI = baseAI as MonsterAI;
            if (monsterAI != null)
            {
                monsterAI.m_minAttackInterval = 1.5f;
            }

            // Clearing the drop list leaves the CharacterDrop component in place but with nothing
            // to drop.
            CharacterDrop drop = bossPrefab.GetComponent<CharacterDrop>();
            if (drop != null)
            {
                drop.m_drops.Clear();
            }

            foreach (LevelEffects old in bossPrefab.GetComponentsInChildren<LevelEffects>(true))
            {
                UnityEngine.Object.DestroyImmediate(old);
            }
            foreach (LODGroup lod in bossPrefab.GetComponentsInChildren<LODGroup>(true))
            {
                UnityEngine.Object.DestroyImmediate(lod);
            }

            // When Visual_OLD exists, references into it are moved to Visual before it is
            // destroyed; if Visual is missing, it is destroyed with no rebinding.
            Transform oldVisual = bossPrefab.transform.Find("Visual_OLD");
            Transform newVisual = bossPrefab.transform.Find("Visual");
            if (oldVisual != null)
            {
                if (newVisual != null)
                {
                    Rebind(bossPrefab, oldVisual, newVisual);
                }

                UnityEngine.Object.DestroyImmediate(oldVisual.gameObject);
            }

            // The root is set to Build first so the frame, bone layout, skin and hit boxes are all
            // built at that scale; the final scale comes later.
            bossPrefab.transform.localScale = Vector3.one * Build;

            var frame = new GameObject("BELBETRA sculpt frame").transform;
            frame.SetParent(bossPrefab.transform, false);
            frame.localRotation = Quaternion.Euler(0f, 180f, 0f);
            // The frame's 1/Build scale cancels the root's Build, and it turns the sculpt 180
            // degrees; after the final rescale its world scale is 4.8793564 / 1.3, about Scale.
            frame.localScale = Vector3.one / Build;

            // The returned plan maps each moved bone to its local value and is stored on the
            // layout component below.
            Dictionary<Transform, Vector3> plan = BelbetraBoneLayout.Apply(bossPrefab, rest, frame);

            SkinnedMeshRenderer bodySkin = StoneSoldier.ApplySkin(bossPrefab, body, skin, owned, null, frame);
            // AlwaysAnimate keeps the animators running even when the renderers are off screen.
            foreach (Animator animator in bossPrefab.GetComponentsInChildren<Animator>(true))
            {
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }

            BelbetraBoneLayout layout = bossPrefab.AddComponent<BelbetraBoneLayout>();
            layout.Bones = plan.Keys.ToArray();
            layout.Local = plan.Values.ToArray();
            layout.Vanilla = plan.Keys.Select(BelbetraBoneLayout.VanillaOf).ToArray();
            layout.LegRatio = BelbetraBoneLayout.LastRatio;
            // The foot values are divided by Build, matching the root scale in use when the layout
            // was applied.
            layout.FootOld = BelbetraBoneLayout.LastFootOld / Build;
            layout.FootNew = BelbetraBoneLayout.LastFootNew / Build;
            try
            {
                // A failure here is logged and skipped, leaving the boss without rebuilt hit
                // boxes.
                HitBoxes(bossPrefab);
            }
            catch (Exception e)
            {
                BelbetraPlugin.Log.LogWarning("Renrarel hit boxes failed: " + e.Message);
            }

            // Weak spots are cleared along with the colliders that HitBoxes removed.
            boss.m_weakSpots = new WeakSpot[0];
            // Rebind sets references with no namesake to null, so eye and foot arrays are filtered
            // of null entries and of feet whose transform is null.
            foreach (CharacterAnimEvent anim in bossPrefab.GetComponentsInChildren<CharacterAnimEvent>(true))
            {
                if (anim.m_eyes != null)
                {
                    anim.m_eyes = anim.m_eyes.Where(e => e != null).ToArray();
                }
                if (anim.m_feets != null)
                {
                    anim.m_feets = anim.m_feets.Where(f => f != null && f.m_transform != null).ToArray();
                }
            }

            // In root-local units, the radius is 0.85 / Build and the height is RigHeight / Build,
            // with the centre at half height; at the final root scale the height is 5.738462 *
            // 4.8793564, about 28 m.
            CapsuleCollider capsule = bossPrefab.GetComponent<CapsuleCollider>();
            if (capsule != null)
            {
                capsule.radius = 0.6538462f;
                capsule.height = 5.738462f;
                capsule.center = new Vector3(0f, 2.869231f, 0f);
            }

            // The heart is the first transform named Spine2; without one, no heart light is made
            // and pulse.Heart stays unset.
            Transform heart = bossPrefab.GetComponentsInChildren<Transform>(true)
                .FirstOrDefault(t => t.name == "Spine2");
            var pulse = bossPrefab.AddComponent<BelbetraRenrarelPulse>();
            pulse.Body = bodySkin;
            pulse.Glows = glows;
            pulse.Owner = boss;

            if (heart != null)
            {
                var light = new GameObject("BELBETRA heart light").AddComponent<Light>();
                light.transform.SetParent(heart, false);
                // The position is set in world space through the frame while the root is still at
                // Build, so the light keeps that spot relative to the heart bone when the root is
                // rescaled.
                light.transform.position = frame.TransformPoint(new Vector3(0f, 5.2f, 1.1f));
                light.type = LightType.Point;
                light.color = new Color(1f, 0.1f, 0.05f);
                // 33.78016 is 9 * Scale, and the body light's 52.546917 is 14 * Scale.
                light.range = 33.78016f;
                light.intensity = 1.5f;
                light.shadows = LightShadows.None;
                pulse.Heart = light;
            }

            var bodyLight = new GameObject("BELBETRA body light").AddComponent<Light>();
            bodyLight.transform.SetParent(bossPrefab.transform, false);
            // The local offset is divided by Build, like the other values set while the root is at
            // Build scale.
            bodyLight.transform.localPosition = new Vector3(0f, 7.6f, 3.2f) / Build;
            bodyLight.type = LightType.Point;
            bodyLight.color = new Color(1f, 0.74f, 0.58f);
            bodyLight.range = 52.546917f;
            bodyLight.intensity = 1.7f;
            bodyLight.shadows = LightShadows.None;

            // The final root scale is Build * Scale, so everything built at Build grows by about
            // 3.75.
            bossPrefab.transform.localScale = Vector3.one * 4.8793564f;

            bossPrefab.AddComponent<BelbetraLevelLock>();
            bossPrefab.AddComponent<BelbetraRenrarelSkills>();

            // The arms, props, ragdoll and boss are registered in that order, and RegisterItems
            // runs after them.
            foreach (GameObject prefab in arms)
            {
                StoneSoldier.RegisterScene(scene, prefab);
            }
            foreach (GameObject prefab in props)
            {
                StoneSoldier.RegisterScene(scene, prefab);
            }
            if (death != null)
            {
                StoneSoldier.RegisterScene(scene, death);
            }

            StoneSoldier.RegisterScene(scene, bossPrefab);
            StoneSoldier.RegisterItems(ObjectDB.instance);

            // TrimEnd drops the last line break, so Report returns no trailing newline.
            Renrarel.report = report.ToString().TrimEnd();
            BelbetraPlugin.Log.LogInfo(Renrarel.report);
        }

        // Everything the clone references on the replaced visual moves to its
        // namesake in the kept skeleton.
        private static void Rebind(GameObject clone, Transform gone, Transform kept)
        {
            // Duplicate names keep the first transform found.
            var byName = new Dictionary<string, Transform>();
            foreach (Transform bone in kept.GetComponentsInChildren<Transform>(true))
            {
                if (!byName.ContainsKey(bone.name))
                {
                    byName[bone.name] = bone;
                }
            }

            // A null transform, or one outside the replaced visual, is returned unchanged; one
            // inside it maps to its namesake in the kept skeleton, or to null when there is none.
            Func<Transform, Transform> swap = t => t == null || !t.IsChildOf(gone) ? t :
                (byName.TryGetValue(t.name, out Transform match) ? match : null);

            // Behaviours on the replaced visual are skipped because that visual is destroyed right
            // after.
            foreach (MonoBehaviour behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour != null && !behaviour.transform.IsChildOf(gone))
                {
                    Rebind(behaviour, swap, 0);
                }
            }
        }

        private static void Rebind(object target, Func<Transform, Transform> swap, int depth)
        {
            // Walks declared fields class by class up to MonoBehaviour, so the engine base
            // classes' own fields are never touched.
            for (Type type = target.GetType(); type != null && type != typeof(MonoBehaviour) && type != typeof(object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    Type value = field.FieldType;
                    // Only fields typed exactly Transform, GameObject or Transform[] are
                    // rewritten, plus arrays of plain class objects; Lists and struct arrays are
                    // left alone.
                    if (value == typeof(Transform))
                    {
                        var t = field.GetValue(target) as Transform;
                        if (t != null)
                        {
                            field.SetValue(target, swap(t));
                        }
                    }
                    else if (value == typeof(GameObject))
                    {
                        var g = field.GetValue(target) as GameObject;
                        if (g != null)
                        {
                            Transform replacement = swap(g.transform);
                            // A GameObject field is written only when swap changes it; a null swap
                            // result clears the field.
                            if (replacement != g.transform)
                            {
                                field.SetValue(target, replacement != null ? replacement.gameObject : null);
                            }
                        }
                    }
                    else if (value == typeof(Transform[]))
                    {
                        var list = field.GetValue(target) as Transform[];
                        if (list != null)
                        {
                            // The array is edited in place, so the field keeps the same array
                            // object.
                            for (int i = 0; i < list.Length; i++)
                            {
                                if (list[i] != null)
                                {
                                    list[i] = swap(list[i]);
                                }
                            }
                        }
                    }
                    else if (depth == 0 && value.IsArray && value.GetElementType().IsClass &&
                        value.GetElementType() != typeof(string) && !typeof(UnityEngine.Object).IsAssignableFrom(value.GetElementType()))
                    {
                        var list = field.GetValue(target) as Array;
                        if (list != null)
                        {
                            foreach (object entry in list)
                            {
                                if (entry != null)
                                {
                                    Rebind(entry, swap, 1);
                                }
                            }
                        }
                    }
                }
            }
        }

        private static void HitBoxes(GameObject clone)
        {
            int layer = LayerMask.NameToLayer("hitbox");
            // The collider array is captured before any destroy, and destroying one object also
            // destroys its children, so later entries can already be gone; that is why own is
            // checked for null.
            foreach (Collider own in clone.GetComponentsInChildren<Collider>(true))
            {
                // The root collider and colliders with an Aoe stay; every other collider's whole
                // game object is destroyed.
                if (own != null && own.transform != clone.transform && own.GetComponent<Aoe>() == null)
                {
                    // An attack collider's layer replaces the hitbox layer lookup, and the last
                    // one found wins.
                    if (own.name.StartsWith("Attack collider", StringComparison.Ordinal))
                    {
                        layer = own.gameObject.layer;
                    }
                    UnityEngine.Object.DestroyImmediate(own.gameObject);
                }
            }

            // A negative layer means the hitbox layer was not found and no attack collider
            // supplied one; the colliders are already removed, and no new ones are built.
            if (layer < 0)
            {
                return;
            }

            // Duplicate bone names keep the first transform found, as in Rebind.
            var bones = new Dictionary<string, Transform>();
            foreach (Transform bone in clone.GetComponentsInChildren<Transform>(true))
            {
                if (!bones.ContainsKey(bone.name))
                {
                    bones[bone.name] = bone;
                }
            }

            RenrarelHitBoxes.Limb(bones, "Spine0", "Head", 1.25f, layer);
            foreach (string side in new[] { "Left", "Right" })
            {
                RenrarelHitBoxes.Limb(bones, side + "UpLeg", side + "Leg", 0.75f, layer);
                RenrarelHitBoxes.Limb(bones, side + "Leg", side + "Foot", 0.8f, layer);
                RenrarelHitBoxes.Limb(bones, side + "Arm", side + "ForeArm", 0.6f, layer);
                RenrarelHitBoxes.Limb(bones, side + "ForeArm", side + "Hand", 0.6f, layer);

                if (bones.TryGetValue(side + "Foot", out Transform foot))
                {
                    var hit = new GameObject("BELBETRA hitbox");
                    hit.layer = layer;
                    hit.transform.SetParent(foot, false);
                    // The offset is in world units, applied while the root is at Build scale.
                    hit.transform.position = foot.position +
                        new Vector3(0f, -0.15f, -0.2f);
                    hit.transform.rotation = clone.transform.rotation;
                    // Dividing by the lossy y scale, clamped away from zero, gives a radius of
                    // 1.05 world units at Build scale; the final rescale then grows it about 3.75
                    // times, to roughly 3.9.
                    float y = Mathf.Max(1e-4f, Mathf.Abs(hit.transform.lossyScale.y));
                    hit.AddComponent<SphereCollider>().radius = 1.05f / y;
                }
            }
        }

        /// <summary>
        /// Stays at this text until Register completes, so a failed or skipped registration leaves
        /// Report returning it.
        /// </summary>
        private static string report = "Renrarel is not registered.";
    }
}
