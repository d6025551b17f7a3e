// Stand-in for the game's status effects: SEMan, StatusEffect, SE_Stats, SE_Burning, SE_Frost, SE_Poison, SE_Shield (own code, written from the plug-in's callers).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectFrost = "Frost".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();

    public Character m_character;
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) { m_character = character; }

    // The asset is cloned, as the game does; an effect already running is returned (and its time reset on request).
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        // itemLevel and skillLevel are never read in this stub, and the int overload only passes
        // them on to this one, so no added or refreshed effect gets a level; the game's SEMan
        // hands both to the effect's level setup.
        if (statusEffect == null) return null;
        StatusEffect have = GetStatusEffect(statusEffect.NameHash());
        if (have != null)
        {
            if (resetTime) have.ResetTime();
            return have;
        }
        StatusEffect clone = statusEffect.Clone();
        m_statusEffects.Add(clone);
        clone.Setup(m_character);
        return clone;
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect have = GetStatusEffect(nameHash);
        if (have != null)
        {
            if (resetTime) have.ResetTime();
            return have;
        }
        StatusEffect asset = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return asset != null ? AddStatusEffect(asset, resetTime, itemLevel, skillLevel) : null;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        if (se == null) return false;
        se.Stop();
        m_statusEffects.Remove(se);
        return true;
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_statusEffects)
            if (se != null && se.NameHash() == nameHash) return se;
        return null;
    }

    public void ModifySpeed(float baseSpeed, ref float speed)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifySpeed(baseSpeed, ref speed);
    }

    public void OnDamaged(HitData hit, Character attacker)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray()) se.OnDamaged(hit, attacker);
    }

    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone())
            {
                se.Stop();
                m_statusEffects.Remove(se);
            }
        }
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public EffectList m_startEffects = new EffectList();
    public Character m_character;
    public float m_time;
    public GameObject[] m_startEffectInstances;

    public int NameHash() => name.GetStableHashCode();

    public StatusEffect Clone()
    {
        StatusEffect clone = Object.Instantiate(this);
        clone.name = name;
        return clone;
    }

    public virtual void Setup(Character character)
    {
        m_character = character;
        m_time = 0f;
        if (m_startEffects != null && character != null)
            m_startEffectInstances = m_startEffects.Create(character.GetCenterPoint(), character.transform.rotation, character.transform);
    }

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;

    public virtual bool IsDone() => m_ttl > 0f && m_time >= m_ttl;

    public void ResetTime() => m_time = 0f;

    public virtual void ModifySpeed(float baseSpeed, ref float speed) { }

    public virtual void OnDamaged(HitData hit, Character attacker) { }

    public virtual void Stop()
    {
        if (m_startEffectInstances == null) return;
        foreach (GameObject go in m_startEffectInstances)
            if (go != null) Object.Destroy(go);
        m_startEffectInstances = null;
    }

    // Stand-in helper for the damage-over-time effects: every interval (and once at the end) a tick of at most the
    // damage per hit lands as plain damage, so it is not handed back to an effect.
    private float m_tickTimer;

    protected void TickDamage(float dt, float interval, ref float left, float perHit)
    {
        m_tickTimer += dt;
        bool last = IsDone();
        if (m_tickTimer < interval && !last) return;
        m_tickTimer -= interval;
        float d = Mathf.Min(perHit, left);
        left -= d;
        Tick(d);
    }

    private void Tick(float damage)
    {
        if (m_character == null || damage <= 0f) return;
        HitData hit = new HitData();
        hit.m_damage.m_damage = damage;
        hit.m_point = m_character.GetCenterPoint();
        hit.m_dodgeable = hit.m_blockable = false;
        m_character.ApplyDamage(hit, true, false);
    }
}

public class SE_Stats : StatusEffect
{
    public float m_speedModifier;

    public override void ModifySpeed(float baseSpeed, ref float speed) => speed += baseSpeed * m_speedModifier;
}

// Deals the fire handed to it in ticks of m_damageInterval over its time.
public class SE_Burning : StatusEffect
{
    public float m_damageInterval = 1f;
    private float m_fireDamageLeft;
    private float m_fireDamagePerHit;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddFireDamage(float damage)
    {
        int ticks = Mathf.Max(1, Mathf.CeilToInt(m_ttl / Mathf.Max(0.1f, m_damageInterval)));
        if (damage < m_fireDamageLeft) return false;
        m_fireDamageLeft = damage;
        m_fireDamagePerHit = damage / ticks;
        ResetTime();
        return true;
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        TickDamage(dt, m_damageInterval, ref m_fireDamageLeft, m_fireDamagePerHit);
    }
}

public class SE_Frost : StatusEffect
{
    public float m_slow = 0.5f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddDamage(float damage) => ResetTime();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ModifySpeed(float baseSpeed, ref float speed) => speed -= baseSpeed * m_slow;
}

public class SE_Poison : StatusEffect
{
    public float m_damageInterval = 1f;
    private float m_damageLeft;
    private float m_damagePerHit;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddDamage(float damage)
    {
        if (damage < m_damageLeft) return;
        int ticks = Mathf.Max(1, Mathf.CeilToInt(m_ttl / Mathf.Max(0.1f, m_damageInterval)));
        m_damageLeft = damage;
        m_damagePerHit = damage / ticks;
        ResetTime();
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        TickDamage(dt, m_damageInterval, ref m_damageLeft, m_damagePerHit);
    }
}

public class SE_Shield : StatusEffect
{
    public float m_absorbDamage = 100f;
    public float m_absorbDamageWorldLevel;
    private float m_damage;

    // Takes hits until the absorbed total reaches m_absorbDamage; the excess of the last hit gets through.
    public override void OnDamaged(HitData hit, Character attacker)
    {
        float total = hit.GetTotalDamage();
        if (total <= 0f || IsDone()) return;
        float left = m_absorbDamage - m_damage;
        m_damage += total;
        if (total <= left)
        {
            hit.ApplyModifier(0f);
            return;
        }
        hit.ApplyModifier((total - left) / total);
        m_time = m_ttl > 0f ? m_ttl : 0f;
        m_ttl = Mathf.Max(m_ttl, 0.001f);
    }
}
