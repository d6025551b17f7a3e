/*
 * BelbetraComboDriver reads the humanoid's current attack and its next chain level through
 * reflection each frame on the owner. When a combo-weapon swing with a chain level above zero
 * ends, it starts another attack on the AI target if that target is within 4.2 units.
 * BelbetraPoseDriver runs after animation and turns the arm toward PoseData directions carried by
 * the spine's rotation.
 */
using HarmonyLib;
using System.Linq;
using UnityEngine;

namespace ChildrenOfTheAncientHeart
{
    /// <summary>
    /// After a combo weapon swing with a further chain level ends, starts the next swing
    /// against a nearby target.
    /// </summary>
    public sealed class BelbetraComboDriver : MonoBehaviour
    {
        /// <summary>
        /// Matched against the drop prefab name of the weapon in use and of inventory items.
        /// </summary>
        public string ComboName;

        private Humanoid humanoid;
        private MonsterAI ai;
        private ZSyncAnimation zanim;
        private ZNetView nview;
        private bool wasInAttack;
        /// <summary>
        /// Held over from the last attacking frame, because the values are needed on the frame the
        /// attack has already ended.
        /// </summary>
        private bool lastWasCombo;
        private int lastNextLevel;
        private float chainUntil;

        /// <summary>
        /// Private game fields read through reflection.
        /// </summary>
        private static readonly System.Reflection.FieldInfo CurrentAttack = AccessTools.Field(typeof(Humanoid), "m_currentAttack");
        private static readonly System.Reflection.FieldInfo NextLevel = AccessTools.Field(typeof(Attack), "m_nextAttackChainLevel");

        private void Awake()
        {
            humanoid = GetComponent<Humanoid>();
            ai = GetComponent<MonsterAI>();
            zanim = GetComponent<ZSyncAnimation>();
            nview = GetComponent<ZNetView>();
        }

        private bool IsCombo(Attack attack)
        {
            var weapon = attack?.GetWeapon();
            return weapon != null && weapon.m_dropPrefab != null && weapon.m_dropPrefab.name == ComboName;
        }

        private void Update()
        {
            // Only the living owner drives combos.
            if (humanoid == null || humanoid.IsDead() || nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            bool inAttack = humanoid.InAttack();
            Attack current = CurrentAttack.GetValue(humanoid) as Attack;
            bool isCombo = inAttack && IsCombo(current);

            if (inAttack)
            {
                // Refreshed every frame of a combo swing, so the value seen last is the one kept.
                if (isCombo && NextLevel != null) lastNextLevel = (int)NextLevel.GetValue(current);
                lastWasCombo = isCombo;
            }

            // A finished combo swing opens a short chain window; only the owner continues it.
            if (wasInAttack && !inAttack && lastWasCombo && lastNextLevel > 0)
                chainUntil = Time.time + 0.18f;
            wasInAttack = inAttack;

            if (!inAttack && chainUntil > Time.time && ai != null)
            {
                // Cleared first, so each window starts at most one attack.
                chainUntil = 0f;
                var target = ai.GetTargetCreature();
                // Nearby targets only.
                if (target == null || target.IsDead() || Vector3.Distance(target.transform.position, transform.position) > 4.2f) return;
                var weapon = humanoid.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == ComboName);
                if (weapon == null) return;
                // Equips the combo weapon only if it isn't already the current weapon.
                if (humanoid.GetCurrentWeapon() != weapon) humanoid.EquipItem(weapon, false);
                humanoid.StartAttack(target, false);
            }
        }
    }

    /// <summary>
    /// After the animation each frame, turns the arm, forearm and hand so the arm follows the
    /// pose directions relative to the spine.
    /// </summary>
    public sealed class BelbetraPoseDriver : MonoBehaviour
    {
        public Character Owner;
        public Transform Spine, Arm, Fore, Hand;
        public Quaternion RestSpine, RestArm, RestFore, RestHand;
        public Vector3 RestDirArm, RestDirFore;

        private void LateUpdate()
        {
            if (Owner == null || Spine == null || Arm == null || Fore == null || Hand == null || Owner.IsDead()) return;
            Quaternion model = transform.rotation;
            // How far the spine has turned from its rest pose, expressed in model space.
            Quaternion spine = Quaternion.Inverse(model) * Spine.rotation * Quaternion.Inverse(RestSpine);
            // Turns the arm's rest direction onto PoseData.ArmDir after it is carried by the
            // spine.
            Quaternion armLift = Quaternion.FromToRotation(RestDirArm, spine * PoseData.ArmDir);
            // The forearm's rest direction, already moved by the arm lift, is turned onto the
            // spine-carried ForeDir; the two rotations are combined.
            Quaternion foreLift = Quaternion.FromToRotation(armLift * RestDirFore, spine * PoseData.ForeDir) * armLift;
            Arm.rotation = model * armLift * RestArm;
            Fore.rotation = model * foreLift * RestFore;
            // The hand takes the forearm's rotation, keeping its rest offset from the forearm.
            Hand.rotation = model * foreLift * RestHand;
        }
    }
}
