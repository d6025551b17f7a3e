using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ChildrenOfTheAncientHeart;

// Keeps the BELBETRA creatures near their post: with no target they stroll in a small area round it,
// and one that strayed is walked back, or put back if the walk takes too long.
// Inside the dungeon they also neither sense, nor are alarmed by, nor hear hits on another floor.
internal static class BelbetraLeash
{
	/// <summary>
	/// Both keys are read and written on the creature's ZDO, so the home and the post flag travel
	/// with it to whichever peer owns it.
	/// </summary>
	private static readonly int HomeHash = "belbetra_home".GetStableHashCode();
	private static readonly int PostHash = "belbetra_home_post".GetStableHashCode();

	internal static ConfigEntry<float> WanderRadius = null!;
	internal static ConfigEntry<float> StuckSeconds = null!;
	internal static ConfigEntry<float> FloorSense = null!;

	internal static void Init(ConfigFile config)
	{
		WanderRadius = config.Bind("Creatures", "WanderRadius", 2.5f,
			"Radius [m] round its post (belbetra castle add) in which a BELBETRA creature strolls while it has no target. 0 = it stands still.");
		FloorSense = config.Bind("Creatures", "DungeonFloorSense", 6f,
			"In the dungeon: how far up or down [m] a creature hears, sees and is alarmed by others (floors are 10 m apart). 0 = as the game does it, through the floors.");
		StuckSeconds = config.Bind("Creatures", "ReturnStuckSeconds", 30f,
			"Seconds of failing to walk back to its post (with no target) after which a creature is put back there.");
	}

	internal static void SetHome(GameObject creature, Vector3 post)
	{
		ZNetView? view = creature != null ? creature.GetComponent<ZNetView>() : null;
		if (view == null || view.GetZDO() == null)
		{
			return;
		}

		view.GetZDO().Set(HomeHash, post);
		// PostHash set to 1 tells HomePatch the home is a spawner's post, so the search for the
		// spawner stops.
		view.GetZDO().Set(PostHash, 1);
	}

	// Whether the two are further apart in height than FloorSense allows. Only ever true inside
	// the dungeon, so the ground and a cliff are unaffected.
	internal static bool OtherFloor(Vector3 me, Vector3 other)
	{
		// The cheap config and height tests run first; BelbetraDungeon.Inside is only asked when the
		// gap already exceeds FloorSense.
		return FloorSense != null && FloorSense.Value > 0f
			&& Mathf.Abs(me.y - other.y) > FloorSense.Value && BelbetraDungeon.Exists && BelbetraDungeon.Inside(me);
	}

	// The layers a floor is looked for on.
	internal static int FloorMask
	{
		get
		{
			// The mask is built on first use and cached; -1 marks it as not yet built.
			if (floorMask < 0)
			{
				floorMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
			}

			return floorMask;
		}
	}

	private static int floorMask = -1;

	// Whether there is a floor within 3.5 m under the spot.
	private static bool FloorUnder(Vector3 p)
	{
		// The ray starts 1 m above the spot, so a floor up to 2.5 m below it still counts, as does
		// one the spot is slightly sunk into.
		return Physics.Raycast(p + Vector3.up, Vector3.down, 3.5f, FloorMask);
	}

	/// <summary>
	/// Keyed weakly on the AI, so a creature's state goes away with it and needs no cleanup.
	/// </summary>
	private static readonly ConditionalWeakTable<BaseAI, State> states = new();

	private sealed class State
	{
		public bool Belbetra;
		public float NextStep;
		public float NextPostLook;
		public float NextFloorLook;
		public int PostLooks;
		/// <summary>
		/// Below zero means it is not away from its post; otherwise the time it left.
		/// </summary>
		public float AwaySince = -1f;
		public Vector3 Step;
		public Vector3 Held;
		public bool Stepping;
		public bool Holding;    // over no floor: it is being held where it was
		public float Born = Time.time;
	}

	private static State Get(BaseAI ai)
	{
		return states.GetValue(ai, a => new State { Belbetra = a.GetComponent<BelbetraCreature>() != null });
	}

	// During its first 20 seconds, a creature with no floor under it is held where it was until
	// a floor is found under it again.
	private static void Hold(BaseAI ai, State state, Vector3 home)
	{
		Rigidbody? body = ai.GetComponent<Rigidbody>();
		if (body == null)
		{
			return;
		}

		// After 20 seconds it is never held again, even if it is still over nothing.
		if (Time.time - state.Born > 20f)
		{
			state.Holding = false;
			return;
		}

		// Looked at once a second, and every frame while it is being held.
		if (state.Holding || Time.time >= state.NextFloorLook)
		{
			state.NextFloorLook = Time.time + 1f;
			bool over = FloorUnder(ai.transform.position);
			if (!over && !state.Holding)
			{
				state.Holding = true;
				state.Held = ai.transform.position;
			}
			else if (over && state.Holding)
			{
				// Released as soon as a floor is under it; while held the ray is cast every frame.
				state.Holding = false;
			}
		}

		if (!state.Holding)
		{
			return;
		}

		// Both position and velocity are set, or gravity would keep pulling it down between
		// frames.
		body.position = state.Held;
		body.linearVelocity = Vector3.zero;
	}

	// A target on another floor is not sensed.
	[HarmonyPatch(typeof(BaseAI), "CanSenseTarget",
		typeof(Transform), typeof(Vector3), typeof(float), typeof(float), typeof(float),
		typeof(bool), typeof(bool), typeof(Character), typeof(bool), typeof(bool))]
	internal static class SensePatch
	{
		private static void Postfix(Transform me, Character target, ref bool __result)
		{
			if (__result && me != null && target != null && OtherFloor(me.position, target.transform.position))
			{
				__result = false;
			}
		}
	}

	// Whether another creature is alerted in range: only if one is within FloorSense of the
	// alarmer's height - a shout is not heard a floor away.
	[HarmonyPatch(typeof(BaseAI), "HaveAlertedCreatureInRange")]
	internal static class AlarmPatch
	{
		private static void Postfix(BaseAI __instance, float range, ref bool __result)
		{
			if (!__result || FloorSense == null || FloorSense.Value <= 0f || !BelbetraDungeon.Exists)
			{
				return;
			}

			Vector3 me = __instance.transform.position;
			if (!BelbetraDungeon.Inside(me))
			{
				return;
			}

			foreach (BaseAI other in BaseAI.GetAllInstances())
			{
				if (other == null || !other.IsAlerted() || Vector3.Distance(me, other.transform.position) >= range)
				{
					continue;
				}

				// One alerted creature on the alarmer's floor is enough to keep the original
				// result.
				if (Mathf.Abs(me.y - other.transform.position.y) <= FloorSense.Value)
				{
					return;
				}
			}

			// Every alerted creature in range is on another floor, so none counts.
			__result = false;
		}
	}

	// A projectile hit nearby is heard only if it landed on the same floor.
	[HarmonyPatch(typeof(BaseAI), "RPC_OnNearProjectileHit")]
	internal static class HitNoisePatch
	{
		private static bool Prefix(BaseAI __instance, Vector3 center)
		{
			// Returning false skips the original, so the noise is not heard at all.
			return !OtherFloor(__instance.transform.position, center);
		}
	}

	// The same for MonsterAI's own RPC_OnNearProjectileHit.
	[HarmonyPatch(typeof(MonsterAI), "RPC_OnNearProjectileHit")]
	internal static class HitNoiseMonsterPatch
	{
		private static bool Prefix(MonsterAI __instance, Vector3 center)
		{
			return !OtherFloor(__instance.transform.position, center);
		}
	}

	// On whoever owns it: a BELBETRA creature's home is where it first is, until the castle spawner
	// that spawned it is found (looked for every 5 seconds, up to 12 times) - then it is that
	// spawner's post.
	[HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
	internal static class HomePatch
	{
		private static void Prefix(MonsterAI __instance)
		{
			State state = Get(__instance);
			if (!state.Belbetra)
			{
				return;
			}

			ZNetView? view = __instance.GetComponent<ZNetView>();
			if (view == null || !view.IsValid() || !view.IsOwner())
			{
				return;
			}

			ZDO zdo = view.GetZDO();
			// Vector3.zero stands for "no home yet"; a home exactly at the origin would be taken
			// as unset and overwritten.
			if (zdo.GetVec3(HomeHash, Vector3.zero) == Vector3.zero)
			{
				zdo.Set(HomeHash, __instance.transform.position);
			}

			Hold(__instance, state, zdo.GetVec3(HomeHash, Vector3.zero));

			// At most 12 looks 5 seconds apart, so a creature that no spawner claims gives up
			// after about a minute.
			if (zdo.GetInt(PostHash, 0) == 0 && state.PostLooks < 12 && Time.time >= state.NextPostLook)
			{
				state.NextPostLook = Time.time + 5f;
				state.PostLooks++;
				BelbetraCastleSpawner? spawner = BelbetraCastleSpawner.All.FirstOrDefault(s => s != null && s.Spawned == zdo.m_uid);
				if (spawner != null)
				{
					SetHome(__instance.gameObject, spawner.Post);
					// The home has just moved, so any time spent away from the old one no longer
					// counts.
					state.AwaySince = -1f;
				}
			}
		}
	}

	// Stroll with no target: a random point within WanderRadius of its post, walked to, then a
	// pause of 6 to 14 seconds, then the next point. A creature too far off its post is walked
	// back to it instead.
	[HarmonyPatch(typeof(BaseAI), "IdleMovement")]
	internal static class IdlePatch
	{
		private static bool Prefix(BaseAI __instance, object[] __args)
		{
			// The frame time comes from the original call where there is one; otherwise this
			// frame's delta is used.
			float dt = __args.Length > 0 && __args[0] is float f ? f : Time.deltaTime;
			State state = Get(__instance);
			if (!state.Belbetra)
			{
				return true;
			}

			ZNetView? view = __instance.GetComponent<ZNetView>();
			if (view == null || !view.IsValid())
			{
				return true;
			}

			Vector3 post = view.GetZDO().GetVec3(HomeHash, Vector3.zero);
			if (post == Vector3.zero)
			{
				return true;
			}

			Vector3 here = __instance.transform.position;
			Vector3 offset = here - post;
			float up = Mathf.Abs(offset.y);
			offset.y = 0f;
			float radius = Mathf.Max(0f, WanderRadius.Value);

			// It counts as strayed 1.5 m beyond the wander radius, or 2.5 m off the post's height.
			// With a radius of 2.5 that is 4 m across the ground.
			if (offset.magnitude > radius + 1.5f || up > 2.5f)
			{
				if (state.AwaySince < 0f)
				{
					state.AwaySince = Time.time;
				}

				// Put back on the post: one more than 4 m off its height with a floor at the post,
				// or one whose walk back has taken longer than StuckSeconds.
				if ((up > 4f && FloorUnder(post)) || UnityEngine.Time.time - state.AwaySince > StuckSeconds.Value)
				{
					// The creature is set 0.3 m above the post, so it does not land inside the
					// floor.
					__instance.transform.position = post + Vector3.up * 0.3f;
					Rigidbody? body = __instance.GetComponent<Rigidbody>();
					if (body != null)
					{
						body.position = post + Vector3.up * 0.3f;
						body.linearVelocity = Vector3.zero;
					}
					state.AwaySince = -1f;
					return false;
				}

				// The last argument runs it when it is off in height or more than 10 m away.
				MoveTo.Invoke(__instance, new object[] { dt, post, 0.5f, up > 2.5f || offset.magnitude > 10f });
				// A stroll in progress is dropped, so a new point is picked once it is back.
				state.Stepping = false;
				return false;
			}

			state.AwaySince = -1f;
			if (radius <= 0.01f)
			{
				__instance.StopMoving();
				return false;
			}

			if (!state.Stepping && Time.time >= state.NextStep)
			{
				Vector2 ring = UnityEngine.Random.insideUnitCircle * radius;
				// The point is at the post's height; only x and z vary.
				state.Step = post + new Vector3(ring.x, 0f, ring.y);
				state.Stepping = true;
			}

			if (state.Stepping)
			{
				bool arrived = (bool)MoveTo.Invoke(__instance, new object[] { dt, state.Step, 0.4f, false });
				Vector3 left = state.Step - here;
				left.y = 0f;
				// It also counts as arrived within 0.6 m on the ground, in case MoveTo never
				// reports true.
				if (arrived || left.magnitude < 0.6f)
				{
					state.Stepping = false;
					state.NextStep = Time.time + UnityEngine.Random.Range(6f, 14f);
					__instance.StopMoving();
				}
			}
			else
			{
				__instance.StopMoving();
			}

			return false;
		}

		private static readonly MethodInfo MoveTo = AccessTools.Method(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });
	}
}
