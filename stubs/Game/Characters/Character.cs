// Stand-in for the game's Character: health, level, damage pipeline, movement and death (own code, written from the plug-in's callers).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss }

    public static readonly int s_healthHash = "health".GetStableHashCode();
    public static readonly int s_maxHealthHash = "max_health".GetStableHashCode();
    public static readonly int s_levelHash = "level".GetStableHashCode();
    public static readonly int s_onGround = ZSyncAnimation.GetHash("onGround");
    private static readonly List<Character> s_characters = new List<Character>();
    private static int s_groundMask = -1;

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public string m_defeatSetGlobalKey = "";
    public float m_health = 10f;
    public HitData.DamageModifiers m_damageModifiers;
    public float m_staggerDamageFactor;
    public bool m_tolerateFire;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    public bool m_deathAnimation;
    public float m_walkSpeed = 1.6f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_turnSpeed = 300f;
    public float m_runTurnSpeed = 300f;
    public WeakSpot[] m_weakSpots = new WeakSpot[0];
    public float m_maxAirAltitude = -10000f;

    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected ZSyncAnimation m_zanim;
    protected BaseAI m_baseAI;
    protected SEMan m_seman;
    protected Vector3 m_moveDir;
    protected Vector3 m_lookDir;
    protected bool m_run;
    protected bool m_onGround;
    protected bool m_dead;
    protected Vector3 m_velocity;
    protected float m_staggerUntil;
    protected float m_staggerDamage;
    protected float m_lastStaggerHit;
    private float m_localHealth = -1f, m_localMaxHealth = -1f;
    private int m_localLevel = 1;

    public static List<Character> GetAllCharacters() => s_characters;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this);
        m_lookDir = transform.forward;
        s_characters.Add(this);
        if (m_nview != null) m_nview.Register<HitData>("Damage", RPC_Damage);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    protected virtual void Update() { }

    protected virtual void FixedUpdate()
    {
        if (!IsOwnerHere()) return;
        float dt = Time.fixedDeltaTime;
        m_seman.Update(dt);
        if (m_dead) return;
        UpdateMotion(dt);
    }

    protected bool IsOwnerHere() => m_nview == null || (m_nview.IsValid() && m_nview.IsOwner());

    // ---- health and level

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    private ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;

    public int GetLevel() => Zdo != null ? Zdo.GetInt(s_levelHash, 1) : m_localLevel;

    public void SetLevel(int level)
    {
        if (level < 1) return;
        if (Zdo != null) Zdo.Set(s_levelHash, level); else m_localLevel = level;
        SetMaxHealth(m_health * level);
        SetHealth(GetMaxHealth());
    }

    public float GetMaxHealth()
    {
        float def = m_health * GetLevel();
        return Zdo != null ? Zdo.GetFloat(s_maxHealthHash, def) : (m_localMaxHealth < 0f ? def : m_localMaxHealth);
    }

    public void SetMaxHealth(float health)
    {
        if (Zdo != null) Zdo.Set(s_maxHealthHash, health); else m_localMaxHealth = health;
    }

    public float GetHealth()
    {
        return Zdo != null ? Zdo.GetFloat(s_healthHash, GetMaxHealth()) : (m_localHealth < 0f ? GetMaxHealth() : m_localHealth);
    }

    public void SetHealth(float health)
    {
        health = Mathf.Max(0f, health);
        if (Zdo != null) Zdo.Set(s_healthHash, health); else m_localHealth = health;
    }

    public float GetHealthPercentage() => GetHealth() / Mathf.Max(0.0001f, GetMaxHealth());

    /// <summary>
    /// The showText argument is ignored in this stub, so healing never shows floating text, whereas
    /// the game's Character can show the healed amount.
    /// </summary>
    public void Heal(float hp, bool showText = true)
    {
        if (m_dead || hp <= 0f) return;
        SetHealth(Mathf.Min(GetMaxHealth(), GetHealth() + hp));
    }

    public bool IsDead() => m_dead;

    public virtual bool IsPlayer() => false;

    public virtual bool IsTeleporting() => false;

    public virtual bool InAttack() => false;

    public bool IsDodgeInvincible() => false;

    public BaseAI GetBaseAI() => m_baseAI;

    public SEMan GetSEMan() => m_seman;

    public HitData.DamageModifiers GetDamageModifiers(WeakSpot weakspot = null) => weakspot != null ? weakspot.m_damageModifiers : m_damageModifiers;

    public Vector3 GetCenterPoint()
    {
        CapsuleCollider capsule = GetComponent<CapsuleCollider>();
        return capsule != null ? transform.TransformPoint(capsule.center) : transform.position + Vector3.up;
    }

    public Vector3 GetVelocity() => m_body != null && !m_body.isKinematic ? m_body.linearVelocity : m_velocity;

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool highlight = false) { }

    public virtual void OnAttackTrigger() { }

    public virtual void OnWeaponTrailStart() { }

    public virtual void OnStopMoving() { }

    // ---- damage

    public void Damage(HitData hit)
    {
        if (hit == null) return;
        if (m_nview == null) RPC_Damage(0L, hit);
        else m_nview.InvokeRPC("Damage", hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!IsOwnerHere() || m_dead || hit == null || IsTeleporting()) return;
        if (hit.m_dodgeable && IsDodgeInvincible()) return;
        Character attacker = hit.GetAttacker();
        // Resistance always uses the body's own modifiers here, so m_weakSpots has no effect in
        // this stub, whereas the game's Character uses the modifiers of the weak spot that was
        // struck.
        hit.m_damage.ApplyResistance(GetDamageModifiers());
        ApplyDamage(hit, true, true);
        if (m_dead) return;
        AddStaggerDamage(hit.GetTotalDamage() * hit.m_staggerMultiplier, hit.m_dir);
        if (hit.m_statusEffectHash != 0) m_seman.AddStatusEffect(hit.m_statusEffectHash, true);
        if (m_baseAI != null) m_baseAI.OnDamaged(hit.GetTotalDamage(), attacker);
    }

    // Lowers health by the direct part of the hit; fire, frost and poison go to their status effects.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (m_dead || hit == null || (m_nview != null && !m_nview.IsValid())) return;
        m_seman.OnDamaged(hit, hit.GetAttacker());
        float total = hit.GetTotalDamage();
        float fire = hit.m_damage.m_fire, frost = hit.m_damage.m_frost, poison = hit.m_damage.m_poison;
        float direct = total - fire - poison;
        if (direct > 0f) SetHealth(GetHealth() - direct);
        if (showDamageText && total > 0f && DamageText.instance != null)
            DamageText.instance.ShowText(DamageText.TextType.Normal, hit.m_point, total, IsPlayer());
        if (triggerEffects && total > 0f && m_hitEffects != null) m_hitEffects.Create(hit.m_point, Quaternion.identity, transform);
        if (fire > 0f && m_seman.AddStatusEffect(SEMan.s_statusEffectBurning) is SE_Burning burning) burning.AddFireDamage(fire);
        if (frost > 0f && m_seman.AddStatusEffect(SEMan.s_statusEffectFrost) is SE_Frost cold) cold.AddDamage(frost);
        if (poison > 0f && m_seman.AddStatusEffect(SEMan.s_statusEffectPoison) is SE_Poison venom) venom.AddDamage(poison);
        if (GetHealth() <= 0f) OnDeath();
    }

    protected void AddStaggerDamage(float damage, Vector3 dir)
    {
        if (m_staggerDamageFactor <= 0f || damage <= 0f) return;
        if (Time.time - m_lastStaggerHit > 5f) m_staggerDamage = 0f;
        m_lastStaggerHit = Time.time;
        m_staggerDamage += damage;
        if (m_staggerDamage >= GetMaxHealth() * m_staggerDamageFactor)
        {
            m_staggerDamage = 0f;
            Stagger(dir);
        }
    }

    public virtual void Stagger(Vector3 forceDirection)
    {
        m_staggerUntil = Time.time + 1f;
        if (m_zanim != null) m_zanim.SetTrigger("stagger");
    }

    public bool IsStaggering() => Time.time < m_staggerUntil;

    // Death: the death effects (the ragdoll among them), the drops, the defeat key, and the object is removed.
    protected virtual void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        if (m_deathEffects != null) m_deathEffects.Create(transform.position, transform.rotation, transform);
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop != null) drop.OnDeath();
        if (!string.IsNullOrEmpty(m_defeatSetGlobalKey) && ZoneSystem.instance != null) ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
        EffectList.DestroyObject(gameObject);
    }

    // ---- movement

    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;

    public void SetLookDir(Vector3 dir) => m_lookDir = dir;

    public void SetRun(bool run) => m_run = run;

    public bool IsOnGround() => m_onGround;

    public void ForceJump(Vector3 force, bool effects = true)
    {
        m_onGround = false;
        if (m_body != null && !m_body.isKinematic) m_body.linearVelocity = force; else m_velocity = force;
    }

    protected virtual float GetAttackSpeedFactor() => 1f;

    protected virtual float GetAttackRotationFactor() => 1f;

    public float GetMoveSpeed()
    {
        float baseSpeed = m_run ? m_runSpeed : m_speed;
        float speed = baseSpeed;
        m_seman.ModifySpeed(baseSpeed, ref speed);
        return Mathf.Max(0f, speed * GetAttackSpeedFactor());
    }

    protected void UpdateMotion(float dt)
    {
        Vector3 pos = transform.position;
        Vector3 vel = GetVelocity();
        bool wasOnGround = m_onGround;
        m_onGround = false;
        if (vel.y <= 0.01f && GetGroundHeight(pos, out float ground) && pos.y <= ground + (wasOnGround ? 0.3f : 0.05f))
        {
            m_onGround = true;
            pos.y = ground;
            vel.y = 0f;
            transform.position = pos;
            if (m_body != null) m_body.position = pos;
        }
        if (m_onGround)
        {
            Vector3 dir = IsStaggering() ? Vector3.zero : new Vector3(m_moveDir.x, 0f, m_moveDir.z);
            if (dir.sqrMagnitude > 1f) dir.Normalize();
            float speed = GetMoveSpeed();
            vel.x = dir.x * speed;
            vel.z = dir.z * speed;
            m_maxAirAltitude = pos.y;
        }
        else
        {
            vel += Physics.gravity * dt;
            m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, pos.y);
        }
        Vector3 face = m_lookDir.sqrMagnitude > 0.0001f ? m_lookDir : m_moveDir;
        face.y = 0f;
        if (face.sqrMagnitude > 0.0001f && !IsStaggering())
        {
            float turn = (m_run ? m_runTurnSpeed : m_turnSpeed) * GetAttackRotationFactor();
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(face.normalized), turn * dt);
        }
        if (m_body != null && !m_body.isKinematic) m_body.linearVelocity = vel;
        else
        {
            m_velocity = vel;
            transform.position = pos + vel * dt;
        }
        if (m_zanim != null) m_zanim.SetBool(s_onGround, m_onGround);
    }

    // The highest solid surface under the spot (reached from 1 m above), the world's ground where no collider answers.
    public bool GetGroundHeight(Vector3 pos, out float height)
    {
        if (s_groundMask == -1) s_groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        height = float.NegativeInfinity;
        foreach (RaycastHit hit in Physics.RaycastAll(pos + Vector3.up, Vector3.down, 5000f, s_groundMask))
        {
            Collider c = hit.collider;
            if (c == null || c.isTrigger || c.transform.IsChildOf(transform) || c.GetComponentInParent<Character>() != null) continue;
            if (hit.point.y > height) height = hit.point.y;
        }
        if (!float.IsNegativeInfinity(height)) return true;
        if (ZoneSystem.instance == null) return false;
        height = ZoneSystem.instance.GetGroundHeight(pos);
        return true;
    }
}
