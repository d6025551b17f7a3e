/*
 * Spawns named effects, maps a creature's skeleton by bone names, and bends that skeleton into a
 * squat, an airborne tuck and a landing squat around a leap. BelbetraRigMap.Find runs once per
 * creature to fill pelvis, spine, head, legs and arms. BelbetraPose supplies the two bone
 * operations: a signed pitch and a two-bone leg solve. BelbetraJump's owner-side coroutines write
 * a jump state (0 idle, 1 wind-up, 2 airborne) and a speed to the ZDO. Update on every copy reads
 * that state and eases crouch, air and landing weights. Pose then adds those weights on top of the
 * bones' current animated pose.
 */
using System;
using UnityEngine;

namespace ChildrenOfTheAncientHeart
{
    /// <summary>Small shared pieces the creatures in this pack borrow from the game's own effect library.</summary>
    internal static class BelbetraFx
    {
        /// <summary>Puts a library effect at the given place, silently doing nothing when it is not in the
        /// scene.</summary>
        internal static void At(string prefab, Vector3 pos, float scale = 1f)
        {
            // Any exception from the lookup or the instantiation is logged as a warning and not
            // thrown, so a failed effect never stops the caller.
            try
            {
                ZNetScene scene = ZNetScene.instance;
                // With no scene instance or no prefab of that name, the method returns without
                // doing anything.
                GameObject thing = scene != null ? scene.GetPrefab(prefab) : null;
                if (thing == null)
                {
                    return;
                }
                // No reference to the instance is kept, so nothing here moves or destroys it
                // later.
                GameObject shown = UnityEngine.Object.Instantiate(thing, pos, Quaternion.identity);
                // A scale of exactly 1 keeps the prefab's own scale. Any other value multiplies
                // it: a prefab at (2,2,2) with scale 0.8 ends at (1.6,1.6,1.6).
                if (scale != 1f)
                {
                    shown.transform.localScale *= scale;
                }
            }
            catch (Exception e)
            {
                BelbetraPlugin.Log.LogWarning("BELBETRA effect " + prefab + ": " + e.Message);
            }
        }
    }

    /// <summary>Skeleton vocabularies: the pelvis, spine, head, legs and arms of a rig, found by known bone
    /// names.</summary>
    internal sealed class BelbetraRigMap
    {
        /// <summary>
        /// Each row holds ten names in a fixed slot order: left thigh, shin, foot, upper arm and
        /// forearm, then the same five on the right. Find reads slots side to side+4 with side 0 or
        /// 5, so every row must keep this length and order.
        /// </summary>
        private static readonly string[][] Families = new string[][]
        {
            new string[] { "LeftUpLeg", "LeftLeg", "LeftFoot", "LeftArm", "LeftForeArm", "RightUpLeg", "RightLeg", "RightFoot", "RightArm", "RightForeArm" },
            new string[] { "LeftUpLeg", "Leftmidleg", "LeftFoot", "LeftArm", "LeftForeArm", "RightUpLeg", "Rightmidleg", "RightFoot", "RightArm", "RightForeArm" },
            new string[] { "l.upperleg", "l.lowerleg", "l.foot", "l.upperarm", "l.lowerarm", "r.upperleg", "r.lowerleg", "r.foot", "r.upperarm", "r.lowerarm" },
            new string[] { "l_leg1", "l_leg2", "l_foot", "l_arm1", "l_arm2", "r_leg1", "r_leg2", "r_foot", "r_arm1", "r_arm2" },
            new string[] { "DEF-thigh.L", "DEF-lower_leg.L", "DEF-hind_foot.L", "DEF-upper_arm.L", "DEF-forearm.L", "DEF-thigh.R", "DEF-lower_leg.R", "DEF-hind_foot.R", "DEF-upper_arm.R", "DEF-forearm.R" }
        };

        /// <summary>
        /// Order is priority: when a rig has several of these names, the earlier one wins.
        /// </summary>
        private static readonly string[] PelvisNames = { "Hips", "hip", "Root", "root", "DEF-spine.001" };
        private static readonly string[] HeadNames = { "Head", "head", "DEF-head" };
        /// <summary>
        /// Apply treats each spine entry's next entry as its child, and the head as the child of
        /// the last one. Each row therefore lists bones going from the pelvis toward the head.
        /// </summary>
        private static readonly string[][] SpineNames = new string[][]
        {
            new string[] { "Spine", "Spine1", "Spine2" },
            new string[] { "spine1", "spine2", "spine3" },
            new string[] { "Spine0", "Spine1", "Spine2" }
        };

        /// <summary>
        /// Find stores a Leg only when all three fields are found and an Arm only when both are, so
        /// users can dereference them without null checks.
        /// </summary>
        internal struct Leg { public Transform Thigh, Shin, Foot; }
        internal struct Arm { public Transform Upper, Fore; }

        internal Transform Pelvis;
        /// <summary>
        /// These start as empty arrays, not null, so loops over them simply run zero times on a rig
        /// where nothing matched.
        /// </summary>
        internal Transform[] Spine = new Transform[0];
        internal Transform Head;
        internal Leg[] Legs = new Leg[0];
        internal Arm[] Arms = new Arm[0];

        /// <summary>
        /// BelbetraJump.Usable depends on this check before Apply moves the pelvis and divides by
        /// the leg count.
        /// </summary>
        internal bool Valid
        {
            get { return Pelvis != null && Legs.Length >= 2; }
        }

        /// <summary>
        /// Maps the rig under root: the first pelvis and head name present, the first spine row with
        /// any bone present, and the first family row whose legs are found, each leg only when its
        /// thigh, shin and foot are all there and each arm when both its bones are.
        /// </summary>
        internal static BelbetraRigMap Find(Transform root)
        {
            // One name-to-bone table is built for the whole hierarchy. Every later lookup in Find
            // reads only this table.
            System.Collections.Generic.Dictionary<string, Transform> map = new System.Collections.Generic.Dictionary<string, Transform>();
            Collect(root, map);
            BelbetraRigMap rig = new BelbetraRigMap();
            rig.Pelvis = First(map, PelvisNames);
            rig.Head = First(map, HeadNames);
            // Missing names are skipped, so a row with only its middle bone present still yields a
            // one-bone spine. Later rows are tried only when the earlier ones match nothing.
            foreach (string[] row in SpineNames)
            {
                System.Collections.Generic.List<Transform> spine = new System.Collections.Generic.List<Transform>();
                foreach (string name in row)
                {
                    if (map.TryGetValue(name, out Transform bone)) spine.Add(bone);
                }
                if (spine.Count > 0)
                {
                    rig.Spine = spine.ToArray();
                    break;
                }
            }
            // The first family with at least one complete leg wins, and its arms come with it even
            // when none are found. A later family is never tried once one has matched, even if it
            // would give more legs.
            foreach (string[] family in Families)
            {
                System.Collections.Generic.List<Leg> legs = new System.Collections.Generic.List<Leg>();
                System.Collections.Generic.List<Arm> arms = new System.Collections.Generic.List<Arm>();
                // side takes 0 for the left slots and then 5 for the right slots.
                for (int side = 0; side < 10; side += 5)
                {
                    Leg leg = new Leg { Thigh = First(map, family[side]), Shin = First(map, family[side + 1]), Foot = First(map, family[side + 2]) };
                    // A rig with all three left-leg bones but no right foot gets one leg, so Valid
                    // stays false.
                    if (leg.Thigh != null && leg.Shin != null && leg.Foot != null) legs.Add(leg);
                    Arm arm = new Arm { Upper = First(map, family[side + 3]), Fore = First(map, family[side + 4]) };
                    if (arm.Upper != null && arm.Fore != null) arms.Add(arm);
                }
                if (legs.Count > 0)
                {
                    rig.Legs = legs.ToArray();
                    rig.Arms = arms.ToArray();
                    break;
                }
            }
            // The map is returned even when it is not Valid, and callers check Valid themselves.
            return rig;
        }

        /// <summary>
        /// Returns the bone for the first listed name present in the table, or null when none is
        /// present.
        /// </summary>
        private static Transform First(System.Collections.Generic.Dictionary<string, Transform> map, params string[] names)
        {
            foreach (string name in names)
            {
                if (map.TryGetValue(name, out Transform bone)) return bone;
            }
            return null;
        }

        /// <summary>
        /// Walks depth-first through descendants only; the starting transform itself is never
        /// added.
        /// </summary>
        internal static void Collect(Transform t, System.Collections.Generic.Dictionary<string, Transform> map)
        {
            foreach (Transform c in t)
            {
                // Subtrees named "BELBETRA donor" are skipped so their bones cannot stand in for the
                // creature's own.
                if (c.name.StartsWith("BELBETRA donor", StringComparison.Ordinal))
                {
                    continue;
                }
                // Only the first bone reached under a name is kept, so duplicate names resolve to
                // the earliest one in traversal order.
                if (!map.ContainsKey(c.name))
                {
                    map[c.name] = c;
                }
                // Recursion continues below every kept child, including one whose name was already
                // taken.
                Collect(c, map);
            }
        }
    }

    /// <summary>
    /// Stateless helpers that pre-multiply world-space rotations onto the bones' current rotations,
    /// so they add to the animated pose rather than replacing it.
    /// </summary>
    internal static class BelbetraPose
    {
        /// <summary>Tips a bone about a world-space axis by the given angle, its sign chosen from which way a
        /// small turn about that axis moves the child joint along the forward direction.</summary>
        internal static void Tip(Transform bone, Transform child, float deg, Vector3 forward, Vector3 right)
        {
            // A null bone, or an angle under 0.01 degrees, is ignored, so callers can pass zero
            // weights without checking.
            if (bone == null || Mathf.Abs(deg) < 0.01f)
            {
                return;
            }
            // Without a child, as for the head, world up stands in for the bone's direction. The
            // same happens when the child sits on the bone.
            Vector3 along = child != null ? child.position - bone.position : Vector3.up;
            if (along.sqrMagnitude < 1e-8f)
            {
                along = Vector3.up;
            }
            // The direction is turned 10 degrees about right to test whether that moves the tip
            // along forward. That choice of sign makes a positive deg always swing the child
            // forward, whichever way the bone points. A bone hanging down gets the opposite sign
            // from one pointing up.
            float sign = Vector3.Dot(Quaternion.AngleAxis(10f, right) * along - along, forward) >= 0f ? 1f : -1f;
            // Pre-multiplying applies the turn about the world axis, not the bone's local one.
            bone.rotation = Quaternion.AngleAxis(sign * deg, right) * bone.rotation;
        }

        /// <summary>Two-bone IK preserving the current bone lengths; returns false when a bone is too short to
        /// solve, leaving the animated pose in place.</summary>
        internal static bool Solve(BelbetraRigMap.Leg leg, Vector3 target, Vector3 bend)
        {
            // Bone lengths are measured from the current pose on every call, so stretched or
            // rescaled rigs keep their own proportions.
            Vector3 root = leg.Thigh.position;
            float upper = (leg.Shin.position - root).magnitude;
            float lower = (leg.Foot.position - leg.Shin.position).magnitude;
            // Returning here leaves both bones untouched.
            if (upper < 1e-4f || lower < 1e-4f)
            {
                return false;
            }
            Vector3 to = target - root;
            // The reach is clamped so the leg never folds flat and never locks straight. With
            // upper 0.5 and lower 0.4, a target 1.2 away gives d = 0.8991.
            float d = Mathf.Clamp(to.magnitude, Mathf.Abs(upper - lower) + 0.01f, (upper + lower) * 0.999f);
            Vector3 dir = to.sqrMagnitude > 1e-8f ? to.normalized : Vector3.down;
            // By the law of cosines, a is how far along dir the knee sits and h is its offset
            // sideways. With upper 0.5, lower 0.4 and d 0.6: a = (0.25 - 0.16 + 0.36) / 1.2 =
            // 0.375, and h = sqrt(0.25 - 0.140625) ≈ 0.331.
            float a = (upper * upper - lower * lower + d * d) / (2f * d);
            // Clamping at zero guards against a tiny negative value from rounding near full reach.
            float h = Mathf.Sqrt(Mathf.Max(0f, upper * upper - a * a));
            // Only the part of bend across the reach line decides which side the knee goes. When
            // bend lies along that line, a cross product with world right takes its place.
            Vector3 side = Vector3.ProjectOnPlane(bend, dir);
            side = side.sqrMagnitude > 1e-6f ? side.normalized : Vector3.Cross(dir, Vector3.right).normalized;
            Vector3 newShin = root + dir * a + side * h;
            // Turning the thigh moves the shin, so the shin position is read again on the next
            // line before the shin is aimed.
            leg.Thigh.rotation = Quaternion.FromToRotation(leg.Shin.position - root, newShin - root) * leg.Thigh.rotation;
            Vector3 shin = leg.Shin.position;
            // The foot is aimed at the clamped point root + dir * d, which can fall short of the
            // requested target.
            leg.Shin.rotation = Quaternion.FromToRotation(leg.Foot.position - shin, root + dir * d - shin) * leg.Shin.rotation;
            return true;
        }
    }

    /// <summary>Full-body squat before a leap, full-body airborne tuck held in flight, release at the mark or time
    /// expiry.</summary>
    public sealed class BelbetraJump : MonoBehaviour
    {
        /// <summary>
        /// Both keys live on the ZDO and are seen by every copy. Only the owner writes them,
        /// through SetState and Run.
        /// </summary>
        private const string StateKey = "IT_BELBETRA_jump";
        private const string SpeedKey = "IT_BELBETRA_jump_speed";
        /// <summary>
        /// An outside crouch request; Update clamps it to 0..1 and uses it whenever no wind-up is
        /// running.
        /// </summary>
        internal float External;
        private Character character;
        private ZNetView nview;
        private Animator animator;
        private BelbetraRigMap rig;
        /// <summary>
        /// crouch, air and land are weights from 0 to 1 eased in Update. land jumps to 1 on
        /// touchdown and then fades.
        /// </summary>
        private float crouch;
        private float air;
        private float land;
        /// <summary>
        /// The last synced state this copy reacted to, so each transition's effects fire once.
        /// </summary>
        private int shown;
        /// <summary>
        /// Non-null while a coroutine runs, so Telegraph will not start a second one.
        /// </summary>
        private Coroutine routine;
        private static readonly int OnGround = ZSyncAnimation.GetHash("onGround");
        /// <summary>
        /// -1 means no standing foot height has been measured yet.
        /// </summary>
        private float restFoot = -1f;

        void Awake()
        {
            character = GetComponent<Character>();
            nview = GetComponent<ZNetView>();
            animator = GetComponentInChildren<Animator>();
            // The rig is mapped once here, so bones added to the hierarchy later are never seen.
            rig = BelbetraRigMap.Find(transform);
        }

        private bool Owner
        {
            get { return nview != null && nview.IsValid() && nview.IsOwner(); }
        }

        internal bool Usable
        {
            get { return rig != null && rig.Valid; }
        }

        /// <summary>
        /// Any of these ends a wind-up or flight wait early, including losing ownership.
        /// </summary>
        private bool Broken()
        {
            return character == null || character.IsDead() || character.IsStaggering() || !Owner;
        }

        private void SetState(int s)
        {
            if (Owner)
            {
                nview.GetZDO().Set(StateKey, s);
            }
        }

        /// <summary>
        /// When posing cannot run, launch is called at once, so the caller's leap still happens,
        /// only without the squat.
        /// </summary>
        internal void Telegraph(float windup, Action launch, float resumeSpeed = 1f, bool holdAnimation = true)
        {
            if (!Usable || !Owner || routine != null || character == null || character.IsDead())
            {
                launch();
                return;
            }
            // Otherwise launch is deferred until the wind-up has elapsed.
            routine = StartCoroutine(Run(windup, launch, resumeSpeed, holdAnimation));
        }

        /// <summary>
        /// Marks a leap started elsewhere as airborne, replacing any coroutine already running.
        /// </summary>
        internal void Airborne()
        {
            if (!Usable || !Owner)
            {
                return;
            }
            if (routine != null)
            {
                StopCoroutine(routine);
            }
            routine = StartCoroutine(AirWatch());
        }

        private System.Collections.IEnumerator Run(float windup, Action launch, float resume, bool hold)
        {
            /* A negative speed tells remote copies not to hold the animation during the wind-up. */
            nview.GetZDO().Set(SpeedKey, hold ? resume : -1f);
            // The speed has just been written to the ZDO, so copies that see state 1 can already
            // read it.
            SetState(1);
            float t0 = Time.time;
            // Waits the wind-up time frame by frame, or stops early as soon as Broken holds.
            while (Time.time - t0 < windup && !Broken())
            {
                yield return null;
            }
            // An interrupted wind-up skips launch entirely.
            bool leapt = !Broken();
            // The owner restores its own animator speed directly. It uses the resume speed when
            // leaping and normal speed when interrupted.
            if (animator != null && hold)
            {
                animator.speed = leapt ? resume : 1f;
            }
            if (leapt)
            {
                SetState(2);
                // A throwing launch is only logged, so the state still returns to 0 and routine is
                // cleared.
                try
                {
                    launch();
                }
                catch (Exception e)
                {
                    BelbetraPlugin.Log.LogWarning("BELBETRA jump: " + e.Message);
                }
                // The 0.3 s grace lets the creature leave the ground first. Otherwise IsOnGround
                // could end the airborne state on the first frame.
                yield return new WaitForSeconds(0.3f);
                t0 = Time.time;
                // Airborne holds until landing, breaking, or a 3 s cap.
                while (!Broken() && !character.IsOnGround() && Time.time - t0 < 3f)
                {
                    yield return null;
                }
            }
            // Every path out of the coroutine, interrupted or not, returns the state to idle and
            // frees routine.
            SetState(0);
            routine = null;
        }

        /// <summary>
        /// The flight half of Run, without a launch and with a 4 s cap.
        /// </summary>
        private System.Collections.IEnumerator AirWatch()
        {
            SetState(2);
            yield return new WaitForSeconds(0.3f);
            float t0 = Time.time;
            while (!Broken() && !character.IsOnGround() && Time.time - t0 < 4f)
            {
                yield return null;
            }
            SetState(0);
            routine = null;
        }

        /// <summary>
        /// Runs on every copy, owner or not, so remote creatures squat and tuck from the synced
        /// state alone.
        /// </summary>
        private void Update()
        {
            if (nview == null || !nview.IsValid() || character == null)
            {
                return;
            }
            // A missing key reads as 0, idle.
            int active = nview.GetZDO().GetInt(StateKey, 0);
            if (active != shown)
            {
                /* Leaving the wind-up hands the synced speed back to the animator. */
                float syncedSpeed = nview.GetZDO().GetFloat(SpeedKey, 1f);
                // Only when leaving the wind-up, and only when the animation was held (speed not
                // negative). With resumeSpeed 1.5, going 1→2 sets 1.5, while an interrupted 1→0
                // sets 1.
                if (shown == 1 && animator != null && syncedSpeed >= 0f)
                {
                    animator.speed = active == 0 ? 1f : syncedSpeed;
                }
                // Dust on takeoff.
                if (active == 2 && shown != 2)
                {
                    BelbetraFx.At("vfx_Place_digg", transform.position, 0.8f);
                }
                // Airborne to idle counts as a landing: a full landing squat plus impact effects.
                if (shown == 2 && active == 0)
                {
                    land = 1f;
                    BelbetraFx.At("fx_footstep_stone_land", transform.position, 1f);
                    BelbetraFx.At("vfx_Place_digg", transform.position, 0.7f);
                }
                shown = active;
            }
            // During the wind-up every copy nearly freezes the animation at 0.02. The 0.03
            // threshold skips rewriting a speed that is already that low.
            if (active == 1 && animator != null && animator.speed > 0.03f && nview.GetZDO().GetFloat(SpeedKey, 1f) >= 0f)
            {
                animator.speed = 0.02f;
            }
            // A wind-up forces a full squat; otherwise the outside request applies.
            float wantCrouch = active == 1 ? 1f : Mathf.Clamp01(External);
            // A rate of deltaTime / 0.20 covers the full 0→1 range in 0.20 s. Deepening the squat
            // therefore takes 0.20 s and releasing it takes 0.10 s.
            crouch = Mathf.MoveTowards(crouch, wantCrouch, Time.deltaTime / (wantCrouch > crouch ? 0.20f : 0.10f));
            // The tuck rises in 0.12 s and falls in 0.15 s; the landing weight fades over 0.35 s.
            air = Mathf.MoveTowards(air, active == 2 ? 1f : 0f, Time.deltaTime / (active == 2 ? 0.12f : 0.15f));
            land = Mathf.MoveTowards(land, 0f, Time.deltaTime / 0.35f);
        }

        internal void Pose()
        {
            if (character == null || character.IsDead() || !Usable)
            {
                return;
            }
            // The landing squat is 85% of the land weight: land 0.5 gives 0.425 unless crouch is
            // already deeper.
            float crouchWeight = Mathf.Max(crouch, land * 0.85f);
            // The rest height is measured only when no posing applies, so it sees the animated
            // pose without these changes.
            if (crouchWeight < 0.01f && air < 0.01f)
            {
                MeasureStand();
                return;
            }
            Apply(crouchWeight, air);
        }

        /* The rest height of the feet over the creature's origin, smoothed while it stands on the ground and is
        neither attacking nor staggering. */
        private void MeasureStand()
        {
            // Uses the animator's synced onGround flag rather than physics.
            if (animator == null || !animator.GetBool(OnGround) || character.InAttack() || character.IsStaggering())
            {
                return;
            }
            float lowest = float.MaxValue;
            foreach (BelbetraRigMap.Leg leg in rig.Legs)
            {
                lowest = Mathf.Min(lowest, leg.Foot.position.y);
            }
            // Feet below the origin give a negative value, and that sample is discarded.
            float foot = lowest - transform.position.y;
            if (foot < 0f)
            {
                return;
            }
            // The first sample is taken directly; later ones move it 5% per frame.
            restFoot = restFoot < 0f ? foot : Mathf.Lerp(restFoot, foot, 0.05f);
        }

        /// <summary>
        /// Assumes a Valid rig: pelvis present and at least two legs, as Pose checks through
        /// Usable.
        /// </summary>
        private void Apply(float crouchWeight, float airWeight)
        {
            Vector3 forward = transform.forward;
            Vector3 right = transform.right;
            BelbetraRigMap.Leg[] legs = rig.Legs;
            // Foot positions and rotations are cached before anything moves, because lowering the
            // pelvis and tipping the spine shift the feet.
            Vector3[] measured = new Vector3[legs.Length];
            Quaternion[] vanilla = new Quaternion[legs.Length];
            // Average leg length: two legs of 0.5 + 0.4 each give 0.9.
            float leg = 0f;
            for (int i = 0; i < legs.Length; i++)
            {
                measured[i] = legs[i].Foot.position;
                vanilla[i] = legs[i].Foot.rotation;
                leg += (legs[i].Shin.position - legs[i].Thigh.position).magnitude
                    + (legs[i].Foot.position - legs[i].Shin.position).magnitude;
            }
            leg /= legs.Length;

            // A full squat lowers the pelvis by 30% of leg length, 0.27 for a 0.9 leg.
            rig.Pelvis.position -= Vector3.up * (leg * 0.30f * crouchWeight);

            // Total forward pitch is 16 degrees at full squat plus 6 at full tuck, split evenly
            // over the spine bones.
            float roll = 16f * crouchWeight + 6f * airWeight;
            for (int i = 0; i < rig.Spine.Length; i++)
            {
                Transform child = i + 1 < rig.Spine.Length ? rig.Spine[i + 1] : rig.Head;
                BelbetraPose.Tip(rig.Spine[i], child, roll / rig.Spine.Length, forward, right);
            }
            // The head turns back by 80% of that pitch, keeping it closer to level.
            BelbetraPose.Tip(rig.Head, null, -roll * 0.8f, forward, right);

            foreach (BelbetraRigMap.Arm arm in rig.Arms)
            {
                // Arms swing the opposite way to the spine, 20 degrees at full squat.
                BelbetraPose.Tip(arm.Upper, arm.Fore, -20f * crouchWeight, forward, right);
            }

            // Without a measured rest height, 10% of leg length stands in for the feet's height
            // above the origin.
            float ground = character.transform.position.y + (restFoot >= 0f ? restFoot : leg * 0.10f);
            for (int i = 0; i < legs.Length; i++)
            {
                // Each foot blends toward the ground height directly below its cached position, so
                // the feet stay planted while the pelvis drops.
                Vector3 want = Vector3.Lerp(measured[i], new Vector3(measured[i].x, ground, measured[i].z), crouchWeight);
                if (airWeight > 0f)
                {
                    /* Tucked: lifted under the hip and a little forward. */
                    Vector3 want2 = legs[i].Thigh.position - Vector3.up * (leg * 0.6f) + forward * (leg * 0.2f);
                    want = Vector3.Lerp(want, want2, airWeight);
                }
                // Passing forward as the bend makes the knees bend forward.
                if (BelbetraPose.Solve(legs[i], want, forward))
                {
                    // On a successful solve the foot's animated rotation is restored by 75% on the
                    // ground, fading to none at full tuck.
                    legs[i].Foot.rotation = Quaternion.Slerp(legs[i].Foot.rotation, vanilla[i], 0.75f * (1f - airWeight));
                }
            }
        }
    }
}
