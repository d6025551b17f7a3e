// Stand-in for the game's BaseAI and MonsterAI: senses, alert, targets, moving and attacking (own code, written from the plug-in's callers).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    private static readonly List<BaseAI> s_instances = new List<BaseAI>();

    public float m_viewRange = 50f;
    public float m_viewAngle = 90f;
    public float m_hearRange = 5f;
    public bool m_aggravatable;
    public bool m_avoidFire;
    public bool m_afraidOfFire;
    public float m_randomMoveRange = 5f;
    public EffectList m_alertedEffects = new EffectList();
    public EffectList m_idleSound = new EffectList();
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    public List<Vector3> m_path = new List<Vector3>();
    public bool m_lastFindPathResult;

    protected Character m_character;
    protected ZNetView m_nview;
    protected bool m_alerted;
    protected bool m_patrol;
    protected Vector3 m_patrolPoint;
    protected Vector3 m_spawnPoint;
    protected Vector3 m_pathTarget;
    protected float m_lastFindPathTime = -1000f;

    public static List<BaseAI> GetAllInstances() => s_instances;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_spawnPoint = transform.position;
        s_instances.Add(this);
    }

    protected virtual void OnDestroy() => s_instances.Remove(this);

    protected virtual void Update()
    {
        if (m_nview != null && (!m_nview.IsValid() || !m_nview.IsOwner())) return;
        if (m_character == null || m_character.IsDead()) return;
        UpdateAI(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool UpdateAI(float dt)
    {
        IdleMovement(dt);
        return true;
    }

    /// <summary>
    /// In this stub any two different factions are enemies, whereas the game's BaseAI.IsEnemy also
    /// weighs taming and player-versus-player settings.
    /// </summary>
    public static bool IsEnemy(Character a, Character b) => a != null && b != null && a != b && a.m_faction != b.m_faction;

    /// <summary>
    /// Nothing blocks the view in this stub and seesInMist, passive and tamed are ignored, whereas
    /// the game's check also needs a clear line of sight and bases hearing on the target's noise.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CanSenseTarget(Transform me, Vector3 eye, float hearRange, float viewRange, float viewAngle, bool alerted, bool seesInMist, Character target, bool passive, bool tamed)
    {
        if (me == null || target == null || target.IsDead()) return false;
        Vector3 to = target.GetCenterPoint() - eye;
        float distance = to.magnitude;
        if (distance <= hearRange) return true;
        if (distance > viewRange) return false;
        to.y = 0f;
        return alerted || to.sqrMagnitude < 0.01f || Vector3.Angle(me.forward, to) <= viewAngle * 0.5f;
    }

    protected bool CanSense(Character target) =>
        CanSenseTarget(transform, m_character.GetCenterPoint() + Vector3.up * 0.5f, m_hearRange, m_viewRange, m_viewAngle, IsAlerted(), false, target, false, false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveAlertedCreatureInRange(float range)
    {
        foreach (BaseAI ai in s_instances)
            if (ai != null && ai != this && ai.IsAlerted() && Vector3.Distance(ai.transform.position, transform.position) < range) return true;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void RPC_OnNearProjectileHit(long sender, Vector3 center, float range, ZDOID attacker)
    {
        if (Vector3.Distance(center, transform.position) <= range) Alert();
    }

    public virtual void OnDamaged(float damage, Character attacker) => Alert();

    public void Alert() => SetAlerted(true);

    /// <summary>
    /// The alert lives only in a local field in this stub, whereas the game's BaseAI keeps it in
    /// the ZDO so that every peer sees it.
    /// </summary>
    public void SetAlerted(bool alert)
    {
        if (alert && !m_alerted && m_alertedEffects != null) m_alertedEffects.Create(transform.position, transform.rotation, transform);
        m_alerted = alert;
    }

    public bool IsAlerted() => m_alerted;

    public virtual Character GetTargetCreature() => null;

    public void SetPatrolPoint()
    {
        m_patrolPoint = transform.position;
        m_patrol = true;
    }

    public void StopMoving()
    {
        if (m_character != null) m_character.SetMoveDir(Vector3.zero);
    }

    // With nothing to do the creature walks back to its patrol (or spawn) point.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IdleMovement(float dt)
    {
        Vector3 home = m_patrol ? m_patrolPoint : m_spawnPoint;
        Vector3 off = home - transform.position;
        off.y = 0f;
        if (off.magnitude > m_randomMoveRange) MoveTo(dt, home, 1f, false);
        else StopMoving();
    }

    // Walks towards the point along the found path (straight when none); true once within dist.
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 here = transform.position;
        Vector3 off = point - here;
        off.y = 0f;
        if (off.magnitude <= dist)
        {
            StopMoving();
            return true;
        }
        if (Time.time - m_lastFindPathTime > 1f || Vector3.Distance(m_pathTarget, point) > 1f) FindPath(point);
        Vector3 next = point;
        if (m_lastFindPathResult)
        {
            while (m_path.Count > 1 && Utils.DistanceXZ(m_path[0], here) < 0.5f) m_path.RemoveAt(0);
            if (m_path.Count > 0) next = m_path[0];
        }
        Vector3 dir = next - here;
        dir.y = 0f;
        if (dir.sqrMagnitude < 0.0001f) dir = off;
        dir.Normalize();
        m_character.SetRun(run);
        m_character.SetMoveDir(dir);
        m_character.SetLookDir(dir);
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool FindPath(Vector3 target)
    {
        m_lastFindPathTime = Time.time;
        m_pathTarget = target;
        m_lastFindPathResult = Pathfinding.instance != null && Pathfinding.instance.GetPath(transform.position, target, m_path, m_pathAgentType, false, true, false);
        return m_lastFindPathResult;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HavePath(Vector3 target) => Pathfinding.instance == null || FindPath(target);

    // Whether the item's AI settings allow it now: its health window and its interval.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanUseAttack(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null) return false;
        ItemDrop.ItemData.SharedData s = item.m_shared;
        float health = m_character.GetHealthPercentage();
        if (health < s.m_aiMinHealthPercentage || (s.m_aiMaxHealthPercentage > 0f && health > s.m_aiMaxHealthPercentage)) return false;
        return Time.time - item.m_lastAttackTime >= s.m_aiAttackInterval;
    }
}

public class MonsterAI : BaseAI
{
    public float m_alertRange = 10f;
    public bool m_circulateWhileCharging = true;
    public float m_circleTargetInterval;
    public float m_minAttackInterval;
    public float m_fleeIfLowHealth;
    public float m_fleeTimeSinceHurt = 20f;
    public bool m_fleeIfHurtWhenTargetCantBeReached = true;
    public Character m_targetCreature;

    protected float m_lastAttackTime = -1000f;
    protected float m_updateTargetTimer;
    protected float m_unreachableSince = -1f;

    public override Character GetTargetCreature() => m_targetCreature;

    /// <summary>
    /// The fields for fleeing and for circling while charging go unused in this stub, whereas the
    /// game's MonsterAI flees when hurt or unable to reach its target and circles it while waiting
    /// to attack.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        UpdateTarget(dt);
        Character target = m_targetCreature;
        if (target == null)
        {
            IdleMovement(dt);
            return true;
        }
        Humanoid humanoid = m_character as Humanoid;
        Vector3 flat = target.transform.position - transform.position;
        flat.y = 0f;
        if (humanoid == null)
        {
            MoveTo(dt, target.transform.position, 1.5f, true);
            return true;
        }
        // The frame an attack ended still counts as in it: the next one starts a frame later at the earliest.
        if (humanoid.InAttack() || humanoid.m_lastAttackEnd == Time.time)
        {
            StopMoving();
            m_character.SetLookDir(flat);
            return true;
        }
        float distance = Mathf.Max(0f, flat.magnitude - 0.3f);
        ItemDrop.ItemData weapon = SelectWeapon(humanoid, distance);
        if (weapon != null)
        {
            if (humanoid.GetCurrentWeapon() != weapon) humanoid.EquipItem(weapon, false);
            StopMoving();
            m_character.SetLookDir(flat);
            float maxAngle = Mathf.Max(weapon.m_shared.m_aiAttackMaxAngle, 10f);
            if ((flat.sqrMagnitude < 0.01f || Vector3.Angle(transform.forward, flat) <= maxAngle) && Time.time - m_lastAttackTime >= m_minAttackInterval
                && humanoid.StartAttack(target, false))
                m_lastAttackTime = Time.time;
            return true;
        }
        // Closes in to the shortest reach among its weapons; the longer ones fire on the way when ready.
        float reach = float.MaxValue;
        foreach (ItemDrop.ItemData item in humanoid.GetInventory().GetAllItems())
            if (Humanoid.IsWeapon(item) && item.m_shared.m_aiAttackRange > 0f) reach = Mathf.Min(reach, item.m_shared.m_aiAttackRange);
        reach = reach < float.MaxValue ? Mathf.Max(1f, reach * 0.8f) : 1.5f;
        if (MoveTo(dt, target.transform.position, reach, true)) m_character.SetLookDir(flat);
        return true;
    }

    // One of the inventory's weapons whose range covers the distance and whose AI settings allow it; prioritised ones first.
    private ItemDrop.ItemData SelectWeapon(Humanoid humanoid, float distance)
    {
        List<ItemDrop.ItemData> usable = new List<ItemDrop.ItemData>();
        bool prioritized = false;
        foreach (ItemDrop.ItemData item in humanoid.GetInventory().GetAllItems())
        {
            if (!Humanoid.IsWeapon(item) || item.m_shared.m_attack == null) continue;
            if (distance < item.m_shared.m_aiAttackRangeMin || distance > item.m_shared.m_aiAttackRange || !CanUseAttack(item)) continue;
            if (item.m_shared.m_aiPrioritized && !prioritized)
            {
                usable.Clear();
                prioritized = true;
            }
            if (item.m_shared.m_aiPrioritized == prioritized) usable.Add(item);
        }
        return usable.Count > 0 ? usable[Random.Range(0, usable.Count)] : null;
    }

    private void UpdateTarget(float dt)
    {
        if (m_targetCreature != null && m_targetCreature.IsDead()) m_targetCreature = null;
        if (m_targetCreature == null) m_targetCreature = null; // a destroyed target becomes a real null
        m_updateTargetTimer -= dt;
        if (m_updateTargetTimer > 0f) return;
        m_updateTargetTimer = 1f;
        if (!IsAlerted() && HaveAlertedCreatureInRange(m_alertRange)) Alert();
        if (m_targetCreature == null)
        {
            Character best = null;
            float bestDistance = float.MaxValue;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || !IsEnemy(m_character, c) || !CanSense(c)) continue;
                float d = Vector3.Distance(c.transform.position, transform.position);
                if (d < bestDistance)
                {
                    best = c;
                    bestDistance = d;
                }
            }
            if (best != null)
            {
                m_targetCreature = best;
                m_unreachableSince = -1f;
                Alert();
            }
            return;
        }
        if (Vector3.Distance(m_targetCreature.transform.position, transform.position) > m_viewRange * 1.5f) m_targetCreature = null;
        else if (!HavePath(m_targetCreature.transform.position))
        {
            if (m_unreachableSince < 0f) m_unreachableSince = Time.time;
            else if (Time.time - m_unreachableSince > 10f) m_targetCreature = null;
        }
        else m_unreachableSince = -1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void RPC_OnNearProjectileHit(long sender, Vector3 center, float range, ZDOID attacker)
    {
        base.RPC_OnNearProjectileHit(sender, center, range, attacker);
        if (m_targetCreature != null || ZNetScene.instance == null || attacker.IsNone()) return;
        GameObject go = ZNetScene.instance.FindInstance(attacker);
        Character c = go != null ? go.GetComponent<Character>() : null;
        if (IsEnemy(m_character, c)) m_targetCreature = c;
    }

    public override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        if (m_targetCreature == null && IsEnemy(m_character, attacker)) m_targetCreature = attacker;
    }
}
