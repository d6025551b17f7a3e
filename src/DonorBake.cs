/*
 * Plays attack animations on a hidden, stripped copy of the player skeleton and blends that copy's
 * upper-body pose onto a warrior. Build runs once per warrior. It copies the player visual under
 * the warrior, removes everything but transforms and the animator, maps bones by name, records
 * rest rotations, and attaches both components. Each BELBETRA trigger goes through Begin, which
 * starts the donor trigger, speeds up the warrior's own clip and rotates the weapon. LateUpdate
 * then composites the pose every frame until the donor is back in idle or a deadline passes, and
 * then fades out. Donor animation events reach the owner through BelbetraDonorEvents, which raises
 * the shared static Forwarding flag only while an attack trigger is being passed on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ChildrenOfTheAncientHeart
{
    // A copy of the Player prefab's visual drives the warrior's upper body. Each frame, the
    // donor's bone rotations relative to their rest pose are blended onto the matching warrior
    // bones. The warrior stays parented to its own transform, so its controller never moves.
    public sealed class BelbetraDonorRig : MonoBehaviour
    {
        // BELBETRA trigger -> donor trigger, donor clip length, vanilla fallback.
        internal static readonly Dictionary<string, Spec> Specs = new Dictionary<string, Spec>
        {
            { "belbetra_auto",   new Spec { Trigger = "battleaxe_attack1",  Length = 1.27f, Fallback = VehicleTrigger } },
            { "belbetra_heavy",  new Spec { Trigger = "swing_sledge",       Length = 1.67f, Fallback = "attack_charge" } },
            { "belbetra_sweep",  new Spec { Trigger = "atgeir_secondary",   Length = 2.17f, Fallback = "attack_cleave" } },
            { "belbetra_slam",   new Spec { Trigger = "mace_secondary",     Length = 2.13f, Fallback = "attack_slashdw" } },
            { "belbetra_exec0",  new Spec { Trigger = "battleaxe_attack0",  Length = 2.13f, Fallback = VehicleTrigger } },
            { "belbetra_exec1",  new Spec { Trigger = "battleaxe_attack1",  Length = 1.27f, Fallback = "attack_slashdw" } },
            { "belbetra_pthrust",new Spec { Trigger = "atgeir_attack0",     Length = 1.00f, Fallback = VehicleTrigger } },
            { "belbetra_pcombo0",new Spec { Trigger = "atgeir_attack0",     Length = 1.00f, Fallback = VehicleTrigger } },
            { "belbetra_pcombo1",new Spec { Trigger = "atgeir_attack1",     Length = 1.00f, Fallback = "attack_slashdw" } },
            { "belbetra_pcombo2",new Spec { Trigger = "atgeir_attack2",     Length = 1.30f, Fallback = "attack_cleave" } },
            { "belbetra_pspin",  new Spec { Trigger = "atgeir_secondary",   Length = 2.17f, Fallback = "attack_cleave" } },
            { "belbetra_exec2",  new Spec { Trigger = "battleaxe_attack2",  Length = 0.80f, Fallback = "attack_cleave" } },
        };

        /// <summary>
        /// Trigger names a trigger on the donor's animator. Length, in seconds, sets both the
        /// deadline and the vehicle speed in Begin. Fallback is returned whenever the donor cannot
        /// play.
        /// </summary>
        internal struct Spec
        {
            public string Trigger;
            public float Length;
            public string Fallback;
        }

        /// <summary>
        /// Begin returns this on success. Several specs also use it as their fallback, so for those
        /// the warrior's own clip is the same whether or not the donor plays.
        /// </summary>
        internal const string VehicleTrigger = "attack_slash";
        // The vanilla clip fired underneath is sped so that it spans about as long as the donor clip.
        internal const float VehicleLength = 2.5f;

        /// <summary>
        /// Build maps these names. A name missing on either skeleton is logged and dropped, so
        /// Targets can be shorter than this list. The order here fixes the index order of the four
        /// parallel arrays.
        /// </summary>
        private static readonly string[] BoneNames =
        {
            "Spine", "Spine1", "Spine2", "Neck", "Head",
            "LeftShoulder", "LeftArm", "LeftForeArm", "LeftHand",
            "RightShoulder", "RightArm", "RightForeArm", "RightHand"
        };

        /// <summary>
        /// DonorObject is the holder object and is inactive whenever nothing plays. Targets,
        /// Donors, TargetRest and DonorRest are parallel arrays sharing one index. The rest
        /// rotations are taken relative to the warrior root at build time.
        /// </summary>
        public GameObject DonorObject;
        public Animator DonorAnimator;
        public Transform[] Targets;
        public Transform[] Donors;
        public Quaternion[] TargetRest;
        public Quaternion[] DonorRest;

        // True while a donor attack event is being forwarded to the owner.
        internal static bool Forwarding;
        /// <summary>
        /// A private VisEquipment field read by reflection on every ApplyGrip, so the current
        /// right-hand weapon is used even after re-equipping.
        /// </summary>
        private static readonly System.Reflection.FieldInfo RightItem =
            AccessTools.Field(typeof(VisEquipment), "m_rightItemInstance");
        private ZSyncAnimation zanim;
        private VisEquipment vis;
        private Humanoid humanoid;
        private bool active;
        private bool fading;
        /// <summary>
        /// Stays false until the donor has left idle, so an idle state seen right after the trigger
        /// is not taken as the end.
        /// </summary>
        private bool sawAttack;
        private float startTime;
        private float until;
        /// <summary>
        /// Starting at -10 keeps Busy false before the first attack, because Time.time is never
        /// negative.
        /// </summary>
        private float lastEnd = -10f;
        private float fadeStart;
        private int idleHash;
        private GameObject gripObject;
        private Quaternion gripOriginal;
        private Transform axeBone;

        // Weapon grip, bind pose.
        public Quaternion GripFix = Quaternion.identity;

        /// <summary>
        /// Busy stays true for half a second after Finish, so the warrior's own animation events
        /// remain skipped briefly. For example, finishing at 10.0 keeps Busy true until 10.5.
        /// </summary>
        internal bool Busy { get { return active || Time.time < lastEnd + 0.5f; } }

        private void Awake()
        {
            zanim = GetComponent<ZSyncAnimation>();
            vis = GetComponent<VisEquipment>();
            humanoid = GetComponent<Humanoid>();
            // The warrior's own axe bone, if it has one. ApplyGrip rotates it and RestoreGrip
            // resets it.
            axeBone = GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "BELBETRA_Axe");
            // Build also deactivates the holder once the rig is set up.
            if (DonorObject != null) DonorObject.SetActive(false);
        }

        // Starts the donor clip for a BELBETRA trigger and returns the trigger that vanilla's
        // controller should fire instead. It returns the fallback when the donor can't play.
        internal string Begin(string name)
        {
            Spec spec;
            // Names not in Specs pass through unchanged, so this is harmless for other triggers.
            if (!Specs.TryGetValue(name, out spec)) return name;
            if (DonorAnimator == null || DonorObject == null || Targets == null || Targets.Length == 0)
                return spec.Fallback;
            try
            {
                // The idle hash is recorded only on a fresh start. A retrigger mid-attack keeps
                // the first idle hash, because the current state at that point may be the attack
                // itself.
                if (!active)
                {
                    DonorObject.SetActive(true);
                    DonorAnimator.enabled = true;
                    DonorAnimator.speed = 1f;
                    idleHash = DonorAnimator.GetCurrentAnimatorStateInfo(0).shortNameHash;
                }
                // No character drives these donor bools, so they are set on every start. A name
                // absent from the donor's controller is skipped.
                SafeBool("onGround", true);
                SafeBool("inWater", false);
                DonorAnimator.ResetTrigger(spec.Trigger);
                DonorAnimator.SetTrigger(spec.Trigger);
                DonorAnimator.speed = 1f;
                // Resetting sawAttack and startTime restarts both the end detection and the
                // blend-in ramp, even on a retrigger.
                active = true;
                fading = false;
                sawAttack = false;
                startTime = Time.time;
                // Safety deadline well past the clip. For belbetra_heavy, 1.67 * 1.8 + 0.5 = about 3.5
                // seconds after the start.
                until = Time.time + spec.Length * 1.8f + 0.5f;
                // The vanilla clip is slowed or sped to cover the donor clip plus ten percent. For
                // belbetra_heavy, 2.5 / (1.67 * 1.1) = about 1.36; the clamp keeps very short or very
                // long clips within 0.6 to 3.5.
                float want = Mathf.Clamp(VehicleLength / (spec.Length * 1.1f), 0.6f, 3.5f);
                // The speed applies to the warrior's own animation. Finish sets it back to 1.
                if (zanim != null) zanim.SetSpeed(want);
                ApplyGrip();
                return VehicleTrigger;
            }
            catch (Exception e)
            {
                // On any exception, Finish(false) undoes the speed, grip and donor activation, and
                // the warrior plays the vanilla fallback instead.
                BelbetraPlugin.Log.LogWarning("Donor animation failed (" + name + "): " + e.Message);
                Finish(false);
                return spec.Fallback;
            }
        }

        // Only sets bools that exist on the donor's controller.
        private void SafeBool(string name, bool value)
        {
            // A linear scan of the controller parameters. A missing or non-bool parameter is left
            // untouched, so no warning is raised for it.
            foreach (var p in DonorAnimator.parameters)
                if (p.name == name && p.type == AnimatorControllerParameterType.Bool)
                {
                    DonorAnimator.SetBool(name, value);
                    return;
                }
        }

        private void ApplyGrip()
        {
            // The axe bone gets GripFix plus a half turn about Z. RestoreGrip sets it to identity,
            // not to whatever it held before.
            if (axeBone != null)
                axeBone.localRotation = GripFix * Quaternion.Euler(0f, 0f, 180f);
            // Right-hand item: rotated from its original local rotation, restored on finish.
            var item = RightItem != null && vis != null ? RightItem.GetValue(vis) as GameObject : null;
            if (item == null) return;
            // The original rotation is captured only when the item changes. Otherwise a retrigger
            // would store the already-rotated value as the original and never undo it.
            if (gripObject != item)
            {
                gripObject = item;
                gripOriginal = item.transform.localRotation;
            }
            item.transform.localRotation = GripFix * gripOriginal;
        }

        private void RestoreGrip()
        {
            if (axeBone != null) axeBone.localRotation = Quaternion.identity;
            if (gripObject != null) gripObject.transform.localRotation = gripOriginal;
            // Clearing gripObject makes the next ApplyGrip capture the original rotation again.
            gripObject = null;
        }

        private void Finish(bool fade)
        {
            active = false;
            // The end time drives Busy's half-second tail.
            lastEnd = Time.time;
            if (zanim != null) zanim.SetSpeed(1f);
            if (DonorAnimator != null) DonorAnimator.enabled = false;
            RestoreGrip();
            // With a fade, the donor stays active so its pose keeps feeding the blend-out. Without
            // one, the donor is hidden at once.
            if (fade) { fading = true; fadeStart = Time.time; }
            else if (DonorObject != null) DonorObject.SetActive(false);
        }

        // One composited pose per frame, applied after the warrior's own animator has run.
        private void LateUpdate()
        {
            if (!active && !fading) return;
            // A stagger cuts the donor off at once, with no fade, so the warrior's own stagger
            // animation shows immediately.
            if (active && humanoid != null && humanoid.IsStaggering())
            {
                Finish(false);
                fading = false;
                return;
            }
            // Blend weight ramps from 0 to 1 over the first 0.1 seconds. At 0.05 seconds it is
            // 0.5.
            float weight = 1f;
            if (active)
            {
                AnimatorStateInfo st = DonorAnimator.GetCurrentAnimatorStateInfo(0);
                bool inTransition = DonorAnimator.IsInTransition(0);
                // Because && binds tighter than ||, the deadline ends the attack on its own. The
                // idle check also needs the attack to have been seen and at least 0.2 seconds to
                // have passed.
                if (!sawAttack && (inTransition || st.shortNameHash != idleHash))
                    sawAttack = true;
                // Done once the donor is back in idle, or when the time limit runs out.
                if (sawAttack && !inTransition && st.shortNameHash == idleHash && Time.time - startTime > 0.2f ||
                    Time.time > until)
                    Finish(true);
                else
                    weight = Mathf.Clamp01((Time.time - startTime) / 0.1f);
            }
            if (fading)
            {
                // When Finish(true) runs this same frame, fadeStart is now, so the weight is still
                // 1. It reaches 0.5 after 0.1 seconds and 0 after 0.2 seconds, when the donor is
                // hidden.
                weight = 1f - Mathf.Clamp01((Time.time - fadeStart) / 0.2f);
                if (weight <= 0f)
                {
                    fading = false;
                    if (DonorObject != null) DonorObject.SetActive(false);
                    return;
                }
            }
            // Blend the donor's pose, relative to its rest pose, over what the animator wrote.
            var rootRotation = transform.rotation;
            // Working in warrior-root space lets the warrior turn freely. Both rest poses were
            // recorded in that same space.
            Quaternion toLocal = Quaternion.Inverse(rootRotation);
            for (int i = 0; i < Targets.Length; i++)
            {
                if (Targets[i] == null || Donors[i] == null) continue;
                // delta is how far the donor bone has turned from its rest. It is identity while
                // the donor is at rest, so the target then lands on its own rest rotation.
                Quaternion delta = toLocal * Donors[i].rotation * Quaternion.Inverse(DonorRest[i]);
                // World rotations are written. BoneNames lists each chain from the spine outward,
                // so bones lower in the list are written after the bones above them.
                Targets[i].rotation = Quaternion.Slerp(Targets[i].rotation, rootRotation * delta * TargetRest[i], weight);
            }
        }

        // Puts a stripped copy of the Player prefab's visual under the warrior and maps its bones.
        internal static void Build(GameObject warrior, ZNetScene scene)
        {
            // Without the player prefab no rig is added, and the trigger patch then uses the
            // fallback triggers.
            GameObject player = scene.GetPrefab("Player");
            if (player == null)
            {
                BelbetraPlugin.Log.LogWarning("Player prefab missing: donor animations disabled.");
                return;
            }
            Animator playerAnimator = player.GetComponentsInChildren<Animator>(true).FirstOrDefault();
            if (playerAnimator == null)
            {
                BelbetraPlugin.Log.LogWarning("Player Animator missing: donor animations disabled.");
                return;
            }
            // Topmost child of the prefab that holds the animator.
            Transform visual = playerAnimator.transform;
            // This climbs to the child directly under the prefab root. If the animator sits on the
            // root itself, the loop stops at once and the whole prefab is copied.
            while (visual.parent != null && visual.parent != player.transform)
                visual = visual.parent;

            var holder = new GameObject("BELBETRA donor");
            // Passing false keeps the holder at local identity under the warrior, which the
            // root-space rest math relies on.
            holder.transform.SetParent(warrior.transform, false);
            GameObject copy = UnityEngine.Object.Instantiate(visual.gameObject, holder.transform, false);
            copy.name = "Player";

            // Only the skeleton and its animator are kept.
            foreach (var behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
                UnityEngine.Object.DestroyImmediate(behaviour);
            // ToArray takes a snapshot before destroying anything. The null check skips components
            // already destroyed by the MonoBehaviour pass. Transforms and the Animator are not in
            // the list, so they survive.
            foreach (var component in copy.GetComponentsInChildren<Component>(true).ToArray())
            {
                if (component == null) continue;
                if (component is Renderer || component is Collider || component is ParticleSystem
                    || component is Rigidbody || component is Light || component is AudioSource
                    || component is LODGroup || component is Joint)
                    UnityEngine.Object.DestroyImmediate(component);
            }

            Animator donorAnimator = copy.GetComponentsInChildren<Animator>(true).FirstOrDefault();
            // If no animator survives, the holder is destroyed and no rig is added.
            if (donorAnimator == null)
            {
                UnityEngine.Object.DestroyImmediate(holder);
                return;
            }
            // With every renderer removed, renderer-based culling would stop the animation.
            // Disabling root motion keeps the copy at the holder's origin.
            donorAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            donorAnimator.applyRootMotion = false;
            donorAnimator.enabled = false;
            // Unity sends animation events to components on the Animator's own GameObject, so the
            // receiver goes there.
            donorAnimator.gameObject.AddComponent<BelbetraDonorEvents>().Setup(warrior.GetComponent<Humanoid>(), donorAnimator);

            // The holder's subtree is excluded so the donor's identically named bones do not
            // shadow the warrior's.
            var targetBones = Index(warrior.transform, holder.transform);
            var donorBones = Index(copy.transform, null);
            // Rest rotations are stored relative to the warrior's rotation at build time, matching
            // the space LateUpdate works in.
            Quaternion toLocal = Quaternion.Inverse(warrior.transform.rotation);
            var targets = new List<Transform>();
            var donors = new List<Transform>();
            var targetRest = new List<Quaternion>();
            var donorRest = new List<Quaternion>();
            var missing = new List<string>();
            foreach (string bone in BoneNames)
            {
                Transform target, donor;
                // Each bone needs a match on both skeletons. If either lookup fails, the bone is
                // logged as missing.
                if (!targetBones.TryGetValue(bone, out target) || !donorBones.TryGetValue(bone, out donor))
                {
                    missing.Add(bone);
                    continue;
                }
                targets.Add(target);
                donors.Add(donor);
                targetRest.Add(toLocal * target.rotation);
                donorRest.Add(toLocal * donor.rotation);
            }

            var rig = warrior.AddComponent<BelbetraDonorRig>();
            rig.DonorObject = holder;
            rig.DonorAnimator = donorAnimator;
            rig.Targets = targets.ToArray();
            rig.Donors = donors.ToArray();
            rig.TargetRest = targetRest.ToArray();
            rig.DonorRest = donorRest.ToArray();
            Transform targetHand, donorHand;
            // GripFix is the turn from the warrior's hand attach frame to the donor's, in root
            // space. It stays identity if either attach point is absent.
            if (targetBones.TryGetValue("RightHand_Attach", out targetHand)
                && donorBones.TryGetValue("RightHand_Attach", out donorHand))
                rig.GripFix = Quaternion.Inverse(toLocal * targetHand.rotation) * (toLocal * donorHand.rotation);
            // Hidden until Begin activates it.
            holder.SetActive(false);

            BelbetraPlugin.Log.LogInfo("Donor rig ready: " + targets.Count + " bones mapped"
                + (missing.Count > 0 ? ", missing: " + string.Join(",", missing.ToArray()) : "")
                + ", grip fix " + rig.GripFix.eulerAngles);
        }

        // Bone name -> first transform with that name, skipping the excluded subtree.
        private static Dictionary<string, Transform> Index(Transform root, Transform exclude)
        {
            var map = new Dictionary<string, Transform>();
            // GetComponentsInChildren includes root, and for duplicate names the first transform
            // it yields wins.
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
            {
                // IsChildOf is true for the excluded transform itself as well.
                if (exclude != null && (t == exclude || t.IsChildOf(exclude))) continue;
                if (!map.ContainsKey(t.name)) map[t.name] = t;
            }
            return map;
        }
    }

    // Receives the donor's animation events and forwards the combat ones to the owner.
    public sealed class BelbetraDonorEvents : MonoBehaviour
    {
        private Humanoid owner;
        private Animator animator;
        private VisEquipment vis;

        /// <summary>
        /// Build passes the owner in, but it may be null if the warrior has no Humanoid. Resolve
        /// then searches the parents.
        /// </summary>
        internal void Setup(Humanoid humanoid, Animator donorAnimator)
        {
            owner = humanoid;
            animator = donorAnimator;
        }

        /// <summary>
        /// Called lazily on every event, so a missing owner or VisEquipment is looked up again
        /// until it is found.
        /// </summary>
        private void Resolve()
        {
            if (owner == null) owner = GetComponentInParent<Humanoid>();
            if (vis == null && owner != null) vis = owner.GetComponent<VisEquipment>();
        }

        /// <summary>
        /// The donor's Hit event is handled the same as an attack trigger.
        /// </summary>
        public void Hit()
        {
            OnAttackTrigger();
        }

        public void OnAttackTrigger()
        {
            Resolve();
            if (owner == null) return;
            // Set inside try with a finally, so the flag is cleared even if the owner's handler
            // throws.
            BelbetraDonorRig.Forwarding = true;
            try
            {
                owner.OnAttackTrigger();
            }
            finally
            {
                BelbetraDonorRig.Forwarding = false;
            }
        }

        public void TrailOn()
        {
            Resolve();
            if (vis != null) vis.SetWeaponTrails(true);
            // Only the start of a trail is reported to the owner. TrailOff only changes the
            // visual.
            if (owner != null) owner.OnWeaponTrailStart();
        }

        public void TrailOff()
        {
            Resolve();
            if (vis != null) vis.SetWeaponTrails(false);
        }

        public void Speed(float speedScale)
        {
            // Clip events can change the donor's own speed. Begin resets it to 1 on every trigger.
            if (animator != null) animator.speed = speedScale;
        }

        public void Stop(AnimationEvent e)
        {
            Resolve();
            // Forwards the clip's stop event so the owner stops moving as the vanilla event would
            // make it.
            if (owner != null) owner.OnStopMoving();
        }

        // The donor's remaining clip events have a receiver here but do nothing.
        public void Chain() { }
        public void ResetChain() { }
        public void Effect(AnimationEvent e) { }
        public void Attach(AnimationEvent e) { }
        public void RemoveAttachments() { }
        public void FootStep(AnimationEvent e) { }
        public void Jump() { }
        public void Land() { }
        public void DodgeMortal() { }
        public void GPower() { }
        public void Sound(AnimationEvent e) { }
    }
}
