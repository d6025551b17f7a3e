using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ChildrenOfTheAncientHeart;

/// <summary>Renrarel's two spells, on his own intervals.
///
/// "Meteor rain" is a roaring windup followed by meteors dropped onto the
/// players one after another.
///
/// "Flame floor" is burning patches laid out around the players, worked out
/// by the owner and built on every peer.</summary>
[DefaultExecutionOrder(1000)]
public sealed class BelbetraRenrarelSkills : MonoBehaviour
{
    internal const string RainItem = "BELBETRA_Renrarel_rain";
    internal const string FireItem = "BELBETRA_Renrarel_fire";
    internal const float RainPause = 30f;
    internal const float FirePause = 60f;

    // his rest cools with his bar: a low boss is a faster boss
    private const float RainPauseRage = 22f;
    private const float FirePauseRage = 45f;
    private const int RainCount = 12;
    private const int RainCountRage = 16;
    // when every player is far off, both spells come round sooner still
    private const float RainPauseFar = 12f;
    private const float FirePauseFar = 25f;
    private const float FarRange = 70f;
    private const float RainStep = 0.22f;
    // how far the roar pose bends him
    private const float HeadBack = 52f;
    private const float ChestBack = 14f;
    private const float ArmOut = 0.28f;
    private const float RainHeight = 34f;
    private const float RainSpread = 11f;
    private const float PlayerRange = 250f;
    // the roar's timing
    private const float RoarRaise = 1.3f;    // reach the raised pose
    private const float RoarWait = 0.8f;     // hold it before the meteors fall
    private const float RoarHold = 0.6f;     // and after, before falling away
    private const float RoarLower = 1.1f;    // and to come back down

    /// <summary>
    /// Maps each AI to its skills so Channelling can be answered from the AI side; dead keys are
    /// pruned on destroy.
    /// </summary>
    private static readonly Dictionary<BaseAI, BelbetraRenrarelSkills> byAI = new();

    /// <summary>
    /// Stable hashes so every peer reads the same ZDO keys.
    /// </summary>
    private static readonly int ChannelHash = "belbetra_astro_channel".GetStableHashCode();
    // when the roar began and how long it lasts
    private static readonly int RoarHash = "belbetra_astro_roar".GetStableHashCode();
    private static readonly int RoarLengthHash = "belbetra_astro_roar_len".GetStableHashCode();

    private ZNetView nview = null!;
    private Humanoid character = null!;
    private float nextLook;
    private float nextRain;
    private bool started;
    private float rainPause = RainPause;
    private bool roaring;

    // --- the windup --------------------------------------------------------
    // the roar pose's bones, found once, and each bone's rotation before and
    // after posing, so the pose can be taken back out again
    private Transform[] posed = null!;
    private Quaternion[] before = null!;
    private Quaternion[] applied = null!;
    private bool[] touched = null!;
    private bool bonesLooked;
    private bool roared;
    private long seenRoar;
    private Transform? head, chest, armR, foreR, handR, armL, foreL, handL;

    // whether the boss is in a windup or a spell's hold, as synced on his ZDO
    internal static bool Channelling(BaseAI ai) =>
        byAI.Count > 0 &&
        byAI.TryGetValue(ai, out var skills) && skills != null && skills.nview != null && skills.nview.IsValid() &&
        ZNet.instance != null && skills.nview.GetZDO().GetLong(ChannelHash, 0L) > ZNet.instance.GetTime().Ticks;

    private void Awake()
    {
        nview = GetComponent<ZNetView>();
        character = GetComponent<Humanoid>();
        // Without a ZDO no RPC is registered and the AI is not listed, so this boss never casts or
        // reports channelling.
        if (nview == null || nview.GetZDO() == null) return;

        nview.Register<ZPackage>("BELBETRA_AstroFire", RPC_Fire);

        var ai = GetComponent<BaseAI>();
        if (ai != null) byAI[ai] = this;
    }

    private void OnDestroy()
    {
        foreach (var ai in byAI.Where(p => p.Value == this || p.Key == null).Select(p => p.Key).ToList())
            byAI.Remove(ai);
    }

    /// <summary>
    /// Only the living owner runs spells; other peers only pose and build floors from RPCs.
    /// </summary>
    private bool Mine => nview != null && nview.IsValid() && nview.IsOwner() && character != null && !character.IsDead();

    private List<Vector3> Players()
    {
        var list = new List<Vector3>();
        foreach (var player in Player.GetAllPlayers())
        {
            if (player == null || player.IsDead()) continue;
            // Players at 250 or more units are ignored for every spell decision.
            if (Vector3.Distance(player.transform.position, transform.position) >= PlayerRange) continue;
            list.Add(player.transform.position);
        }

        return list;
    }

    // called when one of his attack items fires; only the fire item has work here
    internal void Triggered(string item)
    {
        if (!Mine || character.IsStaggering()) return;
        if (item == FireItem) CastFire();
    }

    private IEnumerator RainCast(int count)
    {
        roaring = true;
        // With 12 meteors the windup lasts 1.3 + 0.8 + 2.64 + 0.6 + 1.1 = 6.44 s; with 16 it is
        // 7.32 s.
        var total = RoarRaise + RoarWait + count * RainStep + RoarHold + RoarLower;

        // the windup is synced through the ZDO: when it began, how long it
        // lasts, and a channel mark the AI reads until it is over
        var now = ZNet.instance.GetTime().Ticks;
        var zdo = nview.GetZDO();
        zdo.Set(RoarLengthHash, total);
        zdo.Set(RoarHash, now);
        // The length is set before the start so a peer never reads a new start with an old length.
        zdo.Set(ChannelHash, now + System.TimeSpan.FromSeconds(total).Ticks);

        // the fire spell can't come due until well after the windup ends
        var began = Time.time;
        // Pushes the fire spell to at least 4 s past the whole windup.
        Hold(FireItem, total + 4f);

        yield return new WaitForSeconds(RoarRaise + RoarWait);
        // Ownership can change during the wait; a new owner skips the meteors but the pose still
        // plays out from the ZDO.
        if (Mine) yield return StartCoroutine(Rain(count));

        // wait out the rest of the windup
        var elapsed = Time.time - began;
        // Time spent raining is subtracted so the total matches the synced length the pose uses.
        if (elapsed < total) yield return new WaitForSeconds(total - elapsed);
        roaring = false;
        // The next rain is timed from the end of the windup, not its start.
        nextRain = Time.time + rainPause;
    }

    // one meteor per step at a random player, dropped from above with some scatter
    private IEnumerator Rain(int count)
    {
        var meteorPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("BELBETRA_Renrarel_meteor") : null;
        if (meteorPrefab == null) yield break;

        for (var i = 0; i < count; i++)
        {
            if (!Mine) yield break;
            var playerPositions = Players();
            // With nobody in range, meteors fall 20 units ahead of him.
            var target = playerPositions.Count > 0 ? playerPositions[Random.Range(0, playerPositions.Count)] : transform.position + transform.forward * 20f;
            var spread = Random.insideUnitCircle * RainSpread;
            var aim = new Vector3(target.x + spread.x, target.y, target.z + spread.y);
            // The start gets its own ±5 scatter so meteors come in at a slant rather than straight
            // down.
            var start = aim + Vector3.up * RainHeight + new Vector3(Random.Range(-5f, 5f), 0f, Random.Range(-5f, 5f));

            var meteor = Instantiate(meteorPrefab, start, Quaternion.identity);
            var hit = new HitData();
            hit.m_damage.m_blunt = FirePause;
            hit.m_damage.m_fire = 200f;
            hit.m_damage.m_chop = 50f;
            hit.m_damage.m_pickaxe = 50f;
            hit.m_pushForce = 100f;
            hit.m_blockable = true;
            hit.m_dodgeable = true;
            hit.m_toolTier = 103;
            hit.m_skill = Skills.SkillType.Farming;
            hit.SetAttacker(character);

            var projectile = meteor.GetComponent<Projectile>();
            if (projectile != null) projectile.Setup(character, (aim - start).normalized * RainPause, 50f, hit, null, null);

            yield return new WaitForSeconds(RainStep);
        }
    }

    // --- the roar ----------------------------------------------------------

    private static Transform? Bone(Transform[] all, string name)
    {
        foreach (var bone in all) if (bone != null && bone.name == name) return bone;
        return null;
    }

    private void LateUpdate()
    {
        if (nview == null || !nview.IsValid() || character == null || character.IsDead() || ZNet.instance == null) return;

        var zdo = nview.GetZDO();
        var began = zdo.GetLong(RoarHash, 0L);
        var length = began == 0 ? 0f : zdo.GetFloat(RoarLengthHash, 0f);
        // Elapsed comes from network time, so every peer poses the same part of the roar.
        var elapsed = began == 0 ? -1f : (float)(ZNet.instance.GetTime() - new System.DateTime(began)).TotalSeconds;
        // Before any roar, or once it is over, the bones are handed back and nothing is posed.
        if (elapsed < 0f || elapsed > length)
        {
            Release();
            return;
        }

        if (!bonesLooked)
        {
            bonesLooked = true;
            var transforms = GetComponentsInChildren<Transform>(true);
            head = Bone(transforms, "Head");
            chest = Bone(transforms, "Spine2");
            armR = Bone(transforms, "RightArm");
            foreR = Bone(transforms, "RightForeArm");
            handR = Bone(transforms, "RightHand");
            armL = Bone(transforms, "LeftArm");
            foreL = Bone(transforms, "LeftForeArm");
            handL = Bone(transforms, "LeftHand");
            // Hands are not posed; they follow the forearm.
            posed = new[] { chest, armR, foreR, armL, foreL, head };
            before = new Quaternion[posed.Length];
            applied = new Quaternion[posed.Length];
            touched = new bool[posed.Length];
        }

        // A new start time re-arms the roar sound for that windup.
        if (began != seenRoar) { seenRoar = began; roared = false; }
        var w = elapsed < RoarRaise
            ? Mathf.SmoothStep(0f, 1f, elapsed / RoarRaise)
            : elapsed < length - RoarLower
                ? 1f
                : Mathf.SmoothStep(0f, 1f, (length - elapsed) / RoarLower);

        if (!roared && elapsed >= 1.04f)
        {
            roared = true;
            Roar();
        }

        // where nothing has rewritten a bone since the last frame's pose, take
        // that pose back out first, so it isn't stacked on itself; then push
        // from whatever is there, layering the pose on what the game wants.
        for (var i = 0; i < posed.Length; i++)
        {
            if (posed[i] == null) continue;
            // The pose is removed only if the bone still holds exactly what was set last frame; if
            // the animator rewrote it, its value stands.
            if (touched[i] && posed[i].localRotation == applied[i]) posed[i].localRotation = before[i];
            before[i] = posed[i].localRotation;
        }

        // tipped back at the chest
        if (chest != null) chest.rotation = Quaternion.AngleAxis(-ChestBack * w, transform.right) * chest.rotation;

        // both arms up and a little out to the side
        Raise(armR, foreR, handR, w);
        Raise(armL, foreL, handL, w);

        if (head != null) head.rotation = Quaternion.AngleAxis(-HeadBack * w, transform.right) * head.rotation;

        for (var i = 0; i < posed.Length; i++)
        {
            if (posed[i] == null) continue;
            // Recorded after posing, so next frame can tell whether anything else has changed the
            // bone since.
            applied[i] = posed[i].localRotation;
            touched[i] = true;
        }
    }

    // hand the bones back when the windup ends, whatever is in force by then
    private void Release()
    {
        if (posed == null) return;
        for (var i = 0; i < posed.Length; i++)
        {
            if (posed[i] == null || !touched[i]) continue;
            // A bone changed by something else since the last pose keeps that change.
            if (posed[i].localRotation == applied[i]) posed[i].localRotation = before[i];
            touched[i] = false;
        }
    }

    // swing the upper arm so the forearm points up and a little out to the
    // side, then turn the forearm so the hand follows the same line, both by
    // the pose's weight
    private void Raise(Transform arm, Transform fore, Transform? hand, float w)
    {
        if (arm == null || fore == null) return;
        var along = fore.position - arm.position;
        if (along.sqrMagnitude < 1e-6f) return;

        // The outward direction is the arm's horizontal part; an arm pointing straight up falls
        // back to his right.
        var outward = Vector3.ProjectOnPlane(along, Vector3.up);
        outward = outward.sqrMagnitude > 1e-6f ? outward.normalized : transform.right;
        // With ArmOut 0.28 the target leans about 16 degrees from vertical.
        var to = (Vector3.up + outward * ArmOut).normalized;

        var lift = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(along, to), w);
        arm.rotation = lift * arm.rotation;

        if (hand == null) return;
        var wrist = hand.position - fore.position;
        // The forearm turns after the upper arm, so the wrist direction is measured after the
        // lift.
        if (wrist.sqrMagnitude > 1e-6f) fore.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(wrist, to), w) * fore.rotation;
    }

    // the roar itself: the ground slam's start effect and his alert sound, at
    // his head.  Only the owner yells, and once (see LateUpdate).
    private void Roar()
    {
        // Non-owners reach this too but return, so only one peer creates the effects.
        if (nview == null || !nview.IsOwner()) return;

        // Without a head bone the sound comes from 20 units above his origin.
        var mouth = head != null ? head.position : transform.position + Vector3.up * 20f;

        // the ground slam item's start effect carries the stomp and its sound
        var slam = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("BELBETRA_Renrarel_groundslam") : null;
        var stomp = slam != null ? slam.GetComponent<ItemDrop>() : null;
        if (stomp != null) stomp.m_itemData.m_shared.m_startEffect.Create(mouth, transform.rotation, null, 1f, -1, character.GetZDOID());

        BaseAI? ai = character.GetBaseAI();
        if (ai != null) ai.m_alertedEffects.Create(mouth, Quaternion.identity, null, 1f, -1);
        BelbetraPlugin.Log.LogInfo($"BELBETRA Renrarel roars ({(stomp != null ? "stomp sound" : "no stomp item")}" + $"{(ai != null ? ", alert sound" : "")}).");
    }

    // --- meteor floor --------------------------------------------------------

    // worked out by the owner and sent to everyone, so all peers build the same floor
    private void CastFire()
    {
        var self = transform.position;
        var lead = self;

        // hold the channel and the rain off while the floor burns
        nview.GetZDO().Set(ChannelHash, ZNet.instance.GetTime().Ticks + System.TimeSpan.FromSeconds(11.0).Ticks);
        nextRain = Mathf.Max(nextRain, Time.time + BelbetraFireFloor.Warn + BelbetraFireFloor.Burn + 6f);

        var playerPositions = Players();
        if (playerPositions.Count > 0)
        {
            // If the nearest player is more than 24 units off, the floor's lead point moves to
            // them, dropped onto the ground when found.
            var nearest = playerPositions.OrderBy(p => Utils.DistanceXZ(p, self)).First();
            if (Utils.DistanceXZ(nearest, self) > 24f)
                lead = Physics.Raycast(nearest + Vector3.up * 2f, Vector3.down, out var floor, 12f, BelbetraLeash.FloorMask)
                    ? floor.point : nearest;
        }

        var tiles = new List<Vector3>();
        foreach (var player in playerPositions.Take(8))
        {
            // Up to 2 tiles per player, at most 8 players, so at most 16 tiles; tries widen the
            // ring by 0.1 each.
            for (int made = 0, tries = 0; tries < 60 && made < BelbetraFireFloor.RocksEach; tries++)
            {
                var angle = Random.value * Mathf.PI * 2f;
                var range = Random.Range(3.5f, 7f + tries * 0.1f);
                var site = player + new Vector3(Mathf.Sin(angle) * range, 0f, Mathf.Cos(angle) * range);
                // Tiles must sit 9+ from him, 4.5+ from each other, 2.6+ from any player, and on
                // ground no steeper than about 32 degrees.
                if (Utils.DistanceXZ(site, self) < 9f) continue;
                if (tiles.Any(t => Utils.DistanceXZ(t, site) < 4.5f)) continue;
                if (playerPositions.Any(p => Utils.DistanceXZ(p, site) < 2.6f)) continue;
                if (!Physics.Raycast(site + Vector3.up * 4f, Vector3.down, out var floor, 12f, BelbetraLeash.FloorMask) || floor.normal.y < 0.85f) continue;
                tiles.Add(floor.point);
                made++;
            }
        }

        var package = new ZPackage();
        package.Write(lead);
        package.Write(tiles.Count);
        foreach (var tile in tiles) package.Write(tile);
        nview.InvokeRPC(ZNetView.Everybody, "BELBETRA_AstroFire", package);
    }

    // every peer builds the floor from the sites the owner sent
    private void RPC_Fire(long sender, ZPackage package)
    {
        var lead = package.ReadVector3();
        // The count is capped at 16 on read, matching the most the owner can make.
        var count = Mathf.Clamp(package.ReadInt(), 0, RainCountRage);
        var tiles = new List<Vector3>();
        for (int i = 0; i < count; i++) tiles.Add(package.ReadVector3());

        var floor = new GameObject("BELBETRA fire floor");
        // Each peer builds its own floor; only the owner's is told it owns it.
        floor.AddComponent<BelbetraFireFloor>().Begin(lead, tiles, character, nview.IsOwner());
    }

    private void Update()
    {
        if (!Mine) return;
        var ai = character.GetBaseAI();
        // Checks run at most once a second and only while alerted.
        if (ai == null || !ai.IsAlerted() || Time.time < nextLook) return;
        nextLook = Time.time + 1f;

        var fireItem = Item(FireItem);
        if (fireItem == null) return;

        // on first alert the rain waits 15 seconds and the fire comes due
        // after the rain's pause rather than its own
        if (!started)
        {
            started = true;
            nextRain = Time.time + 15f;
            // Backdating the last use makes the fire due 30 s after first alert instead of 60.
            fireItem.m_lastAttackTime = Time.time - FirePause + RainPause;
        }

        // both spells come sooner below half his health, and sooner still
        // when every player is far off — see the constants up top
        var low = character.GetHealthPercentage() < 0.5f;
        var playerPositions = Players();
        var far = playerPositions.Count > 0 && playerPositions.All(p => Vector3.Distance(p, transform.position) > FarRange);
        rainPause = far ? RainPauseFar : low ? RainPauseRage : RainPause;
        // The fire interval is written onto the item's shared data, so it applies wherever that
        // shared data is used.
        fireItem.m_shared.m_aiAttackInterval = far ? FirePauseFar : low ? FirePauseRage : FirePause;

        // Rain waits for any attack, stagger or running channel to finish, and needs a player
        // within range.
        if (!roaring && Time.time >= nextRain && playerPositions.Count > 0 && !character.InAttack() && !character.IsStaggering() && !Channelling(ai))
            StartCoroutine(RainCast(low ? RainCountRage : RainCount));
    }

    private ItemDrop.ItemData? Item(string name)
    {
        var items = character.GetInventory();
        return items == null ? null : items.GetAllItems().FirstOrDefault(i => i != null && i.m_shared != null && i.m_shared.m_name == name);
    }

    // push the item's last use forward so it can't come due for the given seconds
    private void Hold(string name, float seconds)
    {
        var item = Item(name);
        if (item == null) return;
        // Sets the last use so that adding the interval gives now plus the given seconds; an
        // already later time is kept.
        var until = Time.time + seconds - item.m_shared.m_aiAttackInterval;
        if (item.m_lastAttackTime < until) item.m_lastAttackTime = until;
    }
}
