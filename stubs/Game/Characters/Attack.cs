// Stand-in for the game's Attack (own code, written from the plug-in's callers).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[System.Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area }

    // Stand-in timing: the attack's end, in seconds at animation speed 1 (its trigger event comes from the animator).
    public const float Duration = 1.5f;

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public int m_attackChainLevels;
    public float m_lastChainDamageMultiplier = 1f;
    public float m_speedFactor = 0.2f;
    public float m_speedFactorRotation = 0.2f;
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 0.6f;
    public float m_attackOffset;
    public float m_attackAngle = 90f;
    public float m_attackRayWidth;
    public float m_attackRayWidthCharExtra;
    public bool m_hitTerrain = true;
    public bool m_lowerDamagePerHit = true;
    public float m_forceMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    public string m_attackOriginJoint = "";
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_triggerEffect = new EffectList();
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_projectileVelMin = 2f;
    public int m_projectiles = 1;
    public int m_projectileBursts = 1;
    public float m_launchAngle;
    public GameObject m_spawnOnTrigger;

    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public Character m_target;
    public int m_currentAttackChainLevel;
    public int m_nextAttackChainLevel;
    internal float m_time;
    internal bool m_triggered;

    public Attack Clone() => (Attack)MemberwiseClone();

    public ItemDrop.ItemData GetWeapon() => m_weapon;

    // A chained weapon continues the previous swing's chain when started again within half a second;
    // the trigger gets the chain level appended.
    public bool Start(Humanoid character, ItemDrop.ItemData weapon, Attack previousAttack, float timeSincePrevious, Character target)
    {
        m_character = character;
        m_weapon = weapon;
        m_target = target;
        if (m_attackChainLevels > 1)
        {
            m_currentAttackChainLevel = previousAttack != null && previousAttack.m_weapon == weapon && timeSincePrevious < 0.5f ? previousAttack.m_nextAttackChainLevel : 0;
            m_nextAttackChainLevel = m_currentAttackChainLevel + 1 >= m_attackChainLevels ? 0 : m_currentAttackChainLevel + 1;
        }
        string anim = m_attackChainLevels > 1 ? m_attackAnimation + m_currentAttackChainLevel : m_attackAnimation;
        ZSyncAnimation zanim = character.GetComponent<ZSyncAnimation>();
        if (zanim != null && !string.IsNullOrEmpty(anim)) zanim.SetTrigger(anim);
        if (weapon.m_shared.m_startEffect != null) weapon.m_shared.m_startEffect.Create(character.transform.position, character.transform.rotation, character.transform);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        if (m_character == null || m_weapon == null) return;
        Transform t = m_character.transform;
        if (m_weapon.m_shared.m_triggerEffect != null) m_weapon.m_shared.m_triggerEffect.Create(t.position, t.rotation, t);
        if (m_triggerEffect != null) m_triggerEffect.Create(t.position, t.rotation, t);
        if (m_spawnOnTrigger != null) SetupProjectile(Object.Instantiate(m_spawnOnTrigger, t.position, t.rotation), Vector3.zero);
        switch (m_attackType)
        {
            case AttackType.Projectile: ProjectileAttack(); break;
            case AttackType.None: NonAttack(); break;
            case AttackType.Area: AreaAttack(); break;
            default: MeleeAttack(); break;
        }
    }

    public HitData GetHitData()
    {
        ItemDrop.ItemData.SharedData shared = m_weapon.m_shared;
        HitData hit = new HitData();
        hit.m_damage = shared.m_damages;
        // Per-level damage scales with the attacker's creature level in this stub, whereas in the
        // game it scales with the item's quality.
        hit.m_damage.Add(shared.m_damagesPerLevel, Mathf.Max(0, m_character.GetLevel() - 1));
        if (m_attackChainLevels > 1 && m_currentAttackChainLevel == m_attackChainLevels - 1) hit.m_damage.Modify(m_lastChainDamageMultiplier);
        hit.m_pushForce = shared.m_attackForce * m_forceMultiplier;
        hit.m_staggerMultiplier = m_staggerMultiplier;
        hit.m_dodgeable = shared.m_dodgeable;
        hit.m_blockable = shared.m_blockable;
        hit.m_toolTier = (short)shared.m_toolTier;
        hit.m_skill = shared.m_skillType;
        hit.m_ranged = m_attackType == AttackType.Projectile;
        if (shared.m_attackStatusEffect != null && Random.value < shared.m_attackStatusEffectChance) hit.m_statusEffectHash = shared.m_attackStatusEffect.NameHash();
        hit.SetAttacker(m_character);
        return hit;
    }

    private void Hit(Character target)
    {
        Vector3 point = target.GetCenterPoint();
        HitData hit = GetHitData();
        hit.m_point = point;
        hit.m_dir = (point - m_character.transform.position).normalized;
        target.Damage(hit);
        if (m_weapon.m_shared.m_hitEffect != null) m_weapon.m_shared.m_hitEffect.Create(point, Quaternion.identity);
        if (m_hitEffect != null) m_hitEffect.Create(point, Quaternion.identity);
    }

    private List<Character> Targets()
    {
        List<Character> list = new List<Character>();
        foreach (Character c in Character.GetAllCharacters())
            if (c != null && c != m_character && !c.IsDead() && BaseAI.IsEnemy(m_character, c)) list.Add(c);
        return list;
    }

    // Characters within the attack's range and angle in front of the attacker.
    private void MeleeAttack()
    {
        Transform t = m_character.transform;
        foreach (Character c in Targets())
        {
            Vector3 to = c.transform.position - t.position;
            float dy = to.y;
            to.y = 0f;
            if (to.magnitude > m_attackRange + 0.5f || Mathf.Abs(dy) > m_attackHeight + 2f) continue;
            if (to.sqrMagnitude > 0.01f && Vector3.Angle(t.forward, to) > m_attackAngle * 0.5f) continue;
            Hit(c);
        }
    }

    // Characters within m_attackRayWidth of the point m_attackRange ahead.
    private void AreaAttack()
    {
        Transform t = m_character.transform;
        Vector3 center = t.position + t.forward * m_attackRange;
        float radius = m_attackRayWidth + m_attackRayWidthCharExtra + 0.5f;
        foreach (Character c in Targets())
        {
            Vector3 to = c.transform.position - center;
            float dy = to.y;
            to.y = 0f;
            if (to.magnitude <= radius && Mathf.Abs(dy) <= radius + 2f) Hit(c);
        }
    }

    private void ProjectileAttack()
    {
        if (m_attackProjectile == null) return;
        Transform t = m_character.transform;
        Vector3 spawn = t.position + Vector3.up * m_attackHeight + t.forward * m_attackOffset;
        Vector3 dir = m_target != null && !m_target.IsDead() ? (m_target.GetCenterPoint() - spawn).normalized : t.forward;
        if (m_launchAngle != 0f) dir = Quaternion.AngleAxis(-m_launchAngle, t.right) * dir;
        float speed = m_projectileVelMin > 0f && m_projectileVelMin < m_projectileVel ? Random.Range(m_projectileVelMin, m_projectileVel) : m_projectileVel;
        // All bursts leave in the same frame in this stub, with no spread, whereas the game spaces
        // bursts by a burst interval and scatters projectiles by the attack's accuracy settings.
        int count = Mathf.Max(1, m_projectiles) * Mathf.Max(1, m_projectileBursts);
        for (int i = 0; i < count; i++)
        {
            GameObject go = Object.Instantiate(m_attackProjectile, spawn, dir.sqrMagnitude > 0f ? Quaternion.LookRotation(dir) : t.rotation);
            SetupProjectile(go, dir * speed);
        }
    }

    private void SetupProjectile(GameObject go, Vector3 velocity)
    {
        foreach (MonoBehaviour mb in go.GetComponents<MonoBehaviour>())
            if (mb is IProjectile projectile) projectile.Setup(m_character, velocity, 10f, GetHitData(), m_weapon, null);
    }

    // An attack of type None casts the weapon's consume status effect on the attacker.
    private void NonAttack()
    {
        StatusEffect se = m_weapon.m_shared.m_consumeStatusEffect;
        if (se != null) m_character.GetSEMan().AddStatusEffect(se, true);
    }
}
