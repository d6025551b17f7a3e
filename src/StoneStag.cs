/*
 * Builds the Stone Stag creature prefab at registration time from an instantiated Moose. It takes
 * damage modifiers and stagger factor from Seeker, hit effects from StoneGolem when that prefab
 * exists, and its skin, mesh, ragdoll and storage parent from StoneSoldier helpers, so
 * StoneSoldier must have registered first. Register strips the Moose of breeding, taming, saddle,
 * level-effect and LOD parts, swaps each default attack for a renamed copy with fixed slash
 * damage, and scales the rig. It then adds the runtime components and registers everything with
 * the scene and ObjectDB. At runtime the neck driver layers a sculpted pose over the animation
 * each frame, and the level lock pins the owner's instance to level 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace ChildrenOfTheAncientHeart
{
    /// <summary>
    /// The Stone Stag: a Moose reskinned and scaled down, using Seeker's damage modifiers and
    /// stagger factor. It carries no random gear, its attacks deal fixed slash damage, and it
    /// walks with a sculpted neck pose.
    /// </summary>
    internal static class StoneStag
    {
        internal const string PrefabName = "BELBETRA_StoneStag";
        /// <summary>
        /// Holds a not-registered message until Register reaches its end and overwrites it with the
        /// built summary.
        /// </summary>
        private static string report = "Stone Stag nie jest zarejestrowany.";
        private const float DamageScale = 0.5462069f;

        /// <summary>
        /// Returns the summary from the last Register call that finished; a Register that threw
        /// leaves the previous text.
        /// </summary>
        internal static string Report()
        {
            return report;
        }

        internal static void Register(ZNetScene scene)
        {
            GameObject moose = StoneSoldier.Need(scene, "Moose");
            Character seeker = StoneSoldier.Need(scene, "Seeker").GetComponent<Character>()
                ?? throw new InvalidOperationException("Seeker is not a Character.");
            GameObject jotun = StoneSoldier.Need(scene, "JotunWarrior");
            GameObject golem = scene.GetPrefab("StoneGolem");
            GameObject storage = StoneSoldier.storage
                ?? throw new InvalidOperationException("BELBETRA storage missing (Soldier must register first).");
            List<UnityEngine.Object> assets = StoneSoldier.owned;

            Material skin = StoneSoldier.CreateMaterial(golem, jotun, "stag5.jpg", "stag5_n.jpg", true);
            StoneSoldier.MeshData mesh = StoneSoldier.MeshData.Read("stag5_body.bin");

            // Instantiating under the storage transform keeps the clone out of the world while it
            // is edited; every later change applies to this copy, not to the Moose prefab.
            GameObject stag = UnityEngine.Object.Instantiate(moose, storage.transform, false);
            stag.name = "BELBETRA_StoneStag";
            Humanoid stagCharacter = stag.GetComponent<Humanoid>()
                ?? throw new InvalidOperationException("Moose is not a Humanoid.");
            stagCharacter.m_name = "Stone Stag";
            stagCharacter.m_health = 100f;
            stagCharacter.m_damageModifiers = seeker.m_damageModifiers;
            stagCharacter.m_staggerDamageFactor = seeker.m_staggerDamageFactor;
            stagCharacter.m_tolerateFire = true;
            stagCharacter.m_faction = StoneSoldier.CultistFaction(scene);
            Character golemChar = golem != null ? golem.GetComponent<Character>() : null;
            if (golemChar != null)
            {
                stagCharacter.m_hitEffects = golemChar.m_hitEffects;
            }
            // Built once now without a ragdoll, then rebuilt further down once the ragdoll prefab
            // exists.
            stagCharacter.m_deathEffects = StoneSoldier.BuildDeathEffects(stagCharacter.m_deathEffects, null);
            BaseAI stagAi = stag.GetComponent<BaseAI>();
            if (stagAi != null)
            {
                stagAi.m_avoidFire = false;
                stagAi.m_afraidOfFire = false;
            }

            foreach (LevelEffects fx in stag.GetComponentsInChildren<LevelEffects>(true))
            {
                UnityEngine.Object.DestroyImmediate(fx);
            }
            foreach (Procreation procreation in stag.GetComponentsInChildren<Procreation>(true))
            {
                UnityEngine.Object.DestroyImmediate(procreation);
            }
            foreach (Tameable tameable in stag.GetComponentsInChildren<Tameable>(true))
            {
                UnityEngine.Object.DestroyImmediate(tameable);
            }
            // Components are matched by type name "Sadle". Their colliders on the same object are
            // disabled before the behaviour is destroyed, because DestroyImmediate removes only
            // the behaviour itself.
            foreach (MonoBehaviour behaviour in stag.GetComponentsInChildren<MonoBehaviour>(true)
                         .Where(m => m != null && m.GetType().Name == "Sadle").ToArray())
            {
                foreach (Collider collider in behaviour.GetComponents<Collider>())
                {
                    collider.enabled = false;
                }
                UnityEngine.Object.DestroyImmediate(behaviour);
            }
            foreach (LODGroup lod in stag.GetComponentsInChildren<LODGroup>(true))
            {
                UnityEngine.Object.DestroyImmediate(lod);
            }
            CharacterDrop drop = stag.GetComponent<CharacterDrop>();
            if (drop != null)
            {
                drop.m_drops.Clear();
            }

            // The summary is collected here and only published to report at the very end.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Stone Stag (base Moose, level reference Seeker)");
            sb.AppendLine("Faction " + stagCharacter.m_faction + " (Fenring Cultist)");
            sb.AppendLine("HP " + stagCharacter.m_health + ", attacks x"
                + DamageScale.ToString("0.000") + " as slash, always level 1");

            List<GameObject> scaled = new List<GameObject>();
            foreach (GameObject attack in stagCharacter.m_defaultItems)
            {
                if (attack == null)
                {
                    continue;
                }
                ItemDrop sourceItem = attack.GetComponent<ItemDrop>()
                    ?? throw new InvalidOperationException("Attack item missing ItemDrop: " + attack.name);
                // Each attack gets its own copy and ItemData so the Moose's attack items stay
                // unchanged.
                GameObject attackCopy = UnityEngine.Object.Instantiate(attack, storage.transform, false);
                attackCopy.name = "BELBETRA_StoneStag_" + attack.name;
                ItemDrop copyItem = attackCopy.GetComponent<ItemDrop>();
                copyItem.m_itemData = sourceItem.m_itemData.Clone();
                // MemberwiseClone makes a shallow copy of the shared data, so the Moose items keep
                // their own. Because the copy is shallow, the Attack object is still shared and
                // gets cloned separately below before its range is changed.
                ItemDrop.ItemData.SharedData shared = (ItemDrop.ItemData.SharedData)AccessTools
                    .Method(typeof(object), "MemberwiseClone")
                    .Invoke(sourceItem.m_itemData.m_shared, null);
                // Read before the damages are replaced so the summary can show the old total.
                float originalDamage = shared.m_damages.GetTotalDamage();
                shared.m_attack = shared.m_attack.Clone();
                // Reach is scaled by the same factor as the rig, so a smaller body attacks at a
                // matching distance.
                shared.m_attack.m_attackRange *= StagPose.RigScale;
                shared.m_aiAttackRange *= StagPose.RigScale;
                // Matching is case-sensitive on the source item name.
                if (attack.name.Contains("sweep"))
                {
                    shared.m_attackForce = 140f;
                    shared.m_attack.m_staggerMultiplier = 1.5f;
                }
                // Chosen by name: a name with "sweep" gets 72, otherwise one with "hooves" gets
                // 78, and any other gets 74. All other damage types are zero, and per-level damage
                // is cleared so the values never grow with level.
                shared.m_damages = new HitData.DamageTypes
                {
                    m_slash = attack.name.Contains("sweep") ? 72f : attack.name.Contains("hooves") ? 78f : 74f
                };
                shared.m_damagesPerLevel = default;
                copyItem.m_itemData.m_shared = shared;
                // Points the copied item back at its own prefab rather than the Moose's attack
                // prefab.
                copyItem.m_itemData.m_dropPrefab = attackCopy;
                scaled.Add(attackCopy);
                sb.AppendLine("  " + attackCopy.name + ": " + shared.m_attack.m_attackAnimation
                    + ", slash " + shared.m_damages.m_slash.ToString("0.0")
                    + " (was " + originalDamage.ToString("0") + ")");
            }
            StoneSoldier.itemPrefabs.AddRange(scaled);
            stagCharacter.m_defaultItems = scaled.ToArray();
            // Empty arrays leave the Humanoid no random gear to equip, only the scaled default
            // attacks.
            stagCharacter.m_randomWeapon = new GameObject[0];
            stagCharacter.m_randomArmor = new GameObject[0];
            stagCharacter.m_randomShield = new GameObject[0];
            stagCharacter.m_randomSets = new Humanoid.ItemSet[0];

            Animator animator = stag.GetComponentInChildren<Animator>(true)
                ?? throw new InvalidOperationException("Moose Animator missing.");
            // Scales the visible rig only; the root transform keeps its scale, so the collider is
            // set by hand below.
            animator.transform.localScale *= StagPose.RigScale;
            StoneSoldier.ApplySkin(stag, mesh, skin, assets, null, null);
            // AlwaysAnimate keeps the bones updating while off screen, so the neck driver always
            // builds on a current pose.
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;

            CapsuleCollider capsule = stag.GetComponent<CapsuleCollider>();
            if (capsule != null)
            {
                // Direction 1 is the Y axis. With height 2.15 and center 1.1, the capsule spans
                // from about 0.025 to 2.175 above the root.
                capsule.direction = 1;
                capsule.radius = 0.44f;
                capsule.height = 2.15f;
                capsule.center = new Vector3(0f, 1.1f, 0f);
            }

            // Neck pose: each chain bone gets its rest rotation (relative to the prefab root),
            // its sculpt rotation and its share of the head yaw.
            Dictionary<string, Transform> byName = new Dictionary<string, Transform>();
            // When bone names repeat, the first transform found in hierarchy order wins.
            foreach (Transform bone in stag.GetComponentsInChildren<Transform>(true))
            {
                if (!byName.ContainsKey(bone.name))
                {
                    byName[bone.name] = bone;
                }
            }
            BelbetraNeckDriver driver = stag.AddComponent<BelbetraNeckDriver>();
            Quaternion inverseRootRotation = Quaternion.Inverse(stag.transform.rotation);
            driver.Bones = new Transform[StagPose.Bones.Length];
            driver.Rest = new Quaternion[StagPose.Bones.Length];
            driver.Sculpt = new Quaternion[StagPose.Bones.Length];
            driver.Untwist = new float[StagPose.Bones.Length];
            for (int i = 0; i < StagPose.Bones.Length; i++)
            {
                if (!byName.TryGetValue(StagPose.Bones[i].Name, out driver.Bones[i]))
                {
                    throw new InvalidOperationException("Moose bone missing: " + StagPose.Bones[i].Name);
                }
                // Rest is stored relative to the root rotation, so the runtime driver can compare
                // it with the bone's root-relative rotation whatever way the creature faces.
                driver.Rest[i] = inverseRootRotation * driver.Bones[i].rotation;
                driver.Sculpt[i] = StagPose.Bones[i].Sculpt;
                driver.Untwist[i] = StagPose.Bones[i].Untwist;
            }
            driver.HeadYaw = StagPose.HeadYaw;

            stag.AddComponent<BelbetraCreature>();
            stag.AddComponent<BelbetraSidestep>();
            stag.AddComponent<BelbetraLevelLock>();
            foreach (GameObject attackCopy in scaled)
            {
                // Attack copies are registered before the stag that lists them as default items.
                StoneSoldier.RegisterScene(scene, attackCopy);
            }

            GameObject ragdoll = StoneSoldier.BuildRagdoll(scene, moose, stag, "BELBETRA_StoneStag_Ragdoll",
                mesh, skin, animator.transform.name,
                StagPose.RigScale, null);
            // The second build replaces the earlier death effects with a set that includes the new
            // ragdoll.
            stagCharacter.m_deathEffects = StoneSoldier.BuildDeathEffects(stagCharacter.m_deathEffects, ragdoll);

            StoneSoldier.RegisterScene(scene, stag);
            StoneSoldier.RegisterItems(ObjectDB.instance);
            report = sb.ToString().TrimEnd();
            BelbetraPlugin.Log.LogInfo(report);
        }
    }

    /// <summary>
    /// Applies the sculpted neck pose on top of the animated bones each frame, blending in a head
    /// yaw while the creature is alerted, attacking or moving. Does nothing once it is dead.
    /// </summary>
    public sealed class BelbetraNeckDriver : MonoBehaviour
    {
        /// <summary>
        /// These four arrays are parallel and filled by Register; index i in each refers to the
        /// same bone.
        /// </summary>
        public Transform[] Bones;
        public Quaternion[] Rest;
        public Quaternion[] Sculpt;
        public float[] Untwist;
        public float HeadYaw;

        private Character character;
        private BaseAI ai;
        private Quaternion[] delta;
        /// <summary>
        /// Eases between 0 (idle) and 1 (engaged) over time and drives the head-yaw blend.
        /// </summary>
        private float look;

        private void Awake()
        {
            this.character = this.GetComponent<Character>();
            this.ai = this.GetComponent<BaseAI>();
        }

        /// <summary>
        /// Runs in LateUpdate so it works on the pose the Animator has just written for this frame.
        /// </summary>
        private void LateUpdate()
        {
            if (this.Bones == null || this.Bones.Length == 0 || this.character == null
                || this.character.IsDead())
            {
                return;
            }
            if (this.delta == null || this.delta.Length != this.Bones.Length)
            {
                this.delta = new Quaternion[this.Bones.Length];
            }
            // Moving counts as engaged above a speed of 0.5, since 0.25 is the squared speed.
            bool engaged = (this.ai != null && this.ai.IsAlerted()) || this.character.InAttack()
                || this.character.GetVelocity().sqrMagnitude > 0.25f;
            // At 1.8 per second, going fully from 0 to 1 takes about 0.56 seconds.
            this.look = Mathf.MoveTowards(this.look, engaged ? 1f : 0f, Time.deltaTime * 1.8f);
            // A smoothstep curve: look 0.5 gives weight 0.5, and look 0.25 gives about 0.156, so
            // the yaw eases in and out.
            float yawWeight = this.look * this.look * (3f - 2f * this.look);
            Quaternion rootRotation = this.transform.rotation;
            Quaternion inverseRootRotation = Quaternion.Inverse(rootRotation);
            // All deltas are read before any bone is written. Writing a parent's rotation moves
            // its children's world rotation, so a single pass would read already-changed child
            // poses.
            for (int i = 0; i < this.Bones.Length; i++)
            {
                // Delta is how far the animation has turned the bone away from its rest pose,
                // measured in root space.
                this.delta[i] = this.Bones[i] != null
                    ? inverseRootRotation * this.Bones[i].rotation * Quaternion.Inverse(this.Rest[i])
                    : Quaternion.identity;
            }
            for (int i = 0; i < this.Bones.Length; i++)
            {
                if (this.Bones[i] == null)
                {
                    continue;
                }
                Quaternion yaw = Quaternion.AngleAxis(
                    -this.HeadYaw * this.Untwist[i] * yawWeight, Vector3.up);
                // With zero yaw weight and an identity sculpt, this reduces to root *
                // inverse(root) * animated * inverse(rest) * rest, which is the animated rotation.
                // Sculpt and yaw are inserted between the animated offset and the rest pose.
                this.Bones[i].rotation =
                    rootRotation * this.delta[i] * yaw * this.Sculpt[i] * this.Rest[i];
            }
        }
    }

    /// <summary>
    /// On the owning instance, forces the creature to level 1 and clamps its health to the new maximum.
    /// </summary>
    public sealed class BelbetraLevelLock : MonoBehaviour
    {
        /// <summary>
        /// Only the owner of the network view changes level and health, and a creature already at
        /// level 1 is left untouched.
        /// </summary>
        private void Start()
        {
            Character character = this.GetComponent<Character>();
            ZNetView view = this.GetComponent<ZNetView>();
            if (character == null || view == null || !view.IsValid() || !view.IsOwner()
                || character.GetLevel() == 1)
            {
                return;
            }
            // Health is read before SetLevel so it can be kept. If it exceeds the level-1 maximum
            // it is cut down to that maximum, and a lower value is kept as is.
            float health = character.GetHealth();
            character.SetLevel(1);
            character.SetHealth(Mathf.Min(health, character.GetMaxHealth()));
        }
    }
}
