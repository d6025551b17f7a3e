// Stand-in for the game's IProjectile, Projectile, Aoe and SpawnAbility (own code, written from the plug-in's callers).
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);

    string GetTooltipString(int itemQuality);
}

public class Projectile : MonoBehaviour, IProjectile
{
    private static int s_solidMask = -1;

    public HitData.DamageTypes m_damage;
    public float m_aoe;
    public float m_attackForce;
    public bool m_dodgeable = true;
    public bool m_blockable = true;
    public string m_statusEffect = "";
    public float m_ttl = 4f;
    public GameObject m_visual;
    public float m_rayRadius;
    public float m_gravity;
    public GameObject m_spawnOnHit;
    public EffectList m_hitEffects = new EffectList();

    protected Character m_owner;
    protected Vector3 m_vel;
    protected float m_hitNoise;
    protected HitData m_originalHitData;
    protected float m_age;
    protected bool m_didHit;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_hitNoise = hitNoise;
        m_originalHitData = hitData;
    }

    public string GetTooltipString(int itemQuality) => "";

    // Flies with its gravity; the first character near its path or solid surface it meets is hit.
    private void FixedUpdate()
    {
        ZNetView nview = GetComponent<ZNetView>();
        if (m_didHit || (nview != null && nview.IsValid() && !nview.IsOwner())) return;
        float dt = Time.fixedDeltaTime;
        m_age += dt;
        if (m_ttl > 0f && m_age > m_ttl)
        {
            m_didHit = true;
            EffectList.DestroyObject(gameObject);
            return;
        }
        m_vel += Vector3.down * m_gravity * dt;
        Vector3 from = transform.position, step = m_vel * dt, to = from + step;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c == m_owner || c.IsDead() || (m_owner != null && !BaseAI.IsEnemy(m_owner, c))) continue;
            Vector3 center = c.GetCenterPoint();
            float along = step.sqrMagnitude > 1e-8f ? Mathf.Clamp01(Vector3.Dot(center - from, step) / step.sqrMagnitude) : 0f;
            Vector3 closest = from + step * along;
            // A character counts as hit when its center point lies within m_rayRadius plus 0.8 of
            // this step's segment. The game's Projectile instead casts against colliders.
            if (Vector3.Distance(closest, center) <= m_rayRadius + 0.8f)
            {
                OnHit(c, closest);
                return;
            }
        }
        if (step.sqrMagnitude > 0f && SolidHit(from, step, out Vector3 point))
        {
            OnHit(null, point);
            return;
        }
        transform.position = to;
        if (m_vel.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(m_vel);
    }

    private bool SolidHit(Vector3 from, Vector3 step, out Vector3 point)
    {
        if (s_solidMask == -1) s_solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        point = from + step;
        float best = float.MaxValue;
        foreach (RaycastHit hit in Physics.RaycastAll(from, step.normalized, step.magnitude + m_rayRadius, s_solidMask))
        {
            Collider c = hit.collider;
            if (c == null || c.isTrigger || c.transform.IsChildOf(transform) || c.GetComponentInParent<Character>() != null || hit.distance >= best) continue;
            best = hit.distance;
            point = hit.point;
        }
        return best < float.MaxValue;
    }

    private HitData MakeHit(Character target, Vector3 point)
    {
        HitData hit = m_originalHitData != null ? m_originalHitData.Clone() : new HitData();
        if (m_originalHitData == null)
        {
            hit.m_damage = m_damage;
            hit.m_pushForce = m_attackForce;
            hit.m_dodgeable = m_dodgeable;
            hit.m_blockable = m_blockable;
            hit.m_ranged = true;
            if (!string.IsNullOrEmpty(m_statusEffect)) hit.m_statusEffectHash = m_statusEffect.GetStableHashCode();
            hit.SetAttacker(m_owner);
        }
        hit.m_point = point;
        hit.m_dir = m_vel.sqrMagnitude > 0f ? m_vel.normalized : (target.GetCenterPoint() - point).normalized;
        return hit;
    }

    private void OnHit(Character character, Vector3 point)
    {
        m_didHit = true;
        if (character != null) character.Damage(MakeHit(character, point));
        if (m_aoe > 0f)
            foreach (Character c in Character.GetAllCharacters().ToArray())
                if (c != null && c != character && c != m_owner && !c.IsDead() && (m_owner == null || BaseAI.IsEnemy(m_owner, c))
                    && Vector3.Distance(c.GetCenterPoint(), point) <= m_aoe + 0.5f)
                    c.Damage(MakeHit(c, point));
        if (m_hitEffects != null) m_hitEffects.Create(point, Quaternion.identity);
        if (m_spawnOnHit != null)
        {
            GameObject spawned = Instantiate(m_spawnOnHit, point, Quaternion.identity);
            foreach (MonoBehaviour mb in spawned.GetComponents<MonoBehaviour>())
                if (mb is IProjectile p) p.Setup(m_owner, Vector3.zero, m_hitNoise, m_originalHitData, null, null);
        }
        if (m_hitNoise > 0f)
        {
            ZDOID attacker = m_owner != null ? m_owner.GetZDOID() : ZDOID.None;
            foreach (BaseAI ai in BaseAI.GetAllInstances().ToArray())
            {
                ZNetView nview = ai.GetComponent<ZNetView>();
                if (Vector3.Distance(ai.transform.position, point) <= m_hitNoise && (nview == null || nview.IsOwner()))
                    ai.RPC_OnNearProjectileHit(0L, point, m_hitNoise, attacker);
            }
        }
        EffectList.DestroyObject(gameObject);
    }
}

public class Aoe : MonoBehaviour, IProjectile
{
    public bool m_useAttackSettings = true;
    public HitData.DamageTypes m_damage;
    public float m_attackForce;
    public bool m_dodgeable;
    public bool m_blockable;
    public string m_statusEffect = "";
    public int m_toolTier;
    public float m_radius = 4f;
    public float m_activationDelay;
    public float m_hitInterval = 1f;
    public float m_ttl = 4f;
    public bool m_hitOwner;
    public bool m_hitSame;
    public bool m_hitFriendly = true;
    public bool m_hitProps = true;
    public bool m_hitTerrain;
    public bool m_launchCharacters;
    public EffectList m_hitEffects = new EffectList();

    protected Character m_owner;
    protected HitData m_hitData;
    protected float m_age;
    protected float m_hitTimer;
    protected bool m_hitOnce;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        if (m_useAttackSettings && hitData != null) m_hitData = hitData;
    }

    public string GetTooltipString(int itemQuality) => "";

    // After its delay it hits the characters in its radius once, or every m_hitInterval, until its time is up.
    private void FixedUpdate()
    {
        ZNetView nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsValid() && !nview.IsOwner()) return;
        float dt = Time.fixedDeltaTime;
        m_age += dt;
        if (m_ttl > 0f && m_age > m_ttl)
        {
            m_ttl = 0f;
            EffectList.DestroyObject(gameObject);
            return;
        }
        if (m_age < m_activationDelay) return;
        if (m_hitInterval <= 0f)
        {
            if (m_hitOnce) return;
            m_hitOnce = true;
            HitAll();
            return;
        }
        m_hitTimer -= dt;
        if (m_hitTimer > 0f) return;
        m_hitTimer = m_hitInterval;
        HitAll();
    }

    /// <summary>
    /// Only characters are hit here, because m_hitProps, m_hitTerrain, m_hitSame and
    /// m_launchCharacters are never read. The game's Aoe also damages other hittable objects and
    /// can launch characters.
    /// </summary>
    private void HitAll()
    {
        Vector3 pos = transform.position;
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            if (c == null || c.IsDead()) continue;
            if (c == m_owner ? !m_hitOwner : (!m_hitFriendly && m_owner != null && !BaseAI.IsEnemy(m_owner, c))) continue;
            Vector3 center = c.GetCenterPoint();
            Vector3 off = center - pos;
            float dy = off.y;
            off.y = 0f;
            if (off.magnitude > m_radius || Mathf.Abs(dy) > m_radius + 1.5f) continue;
            HitData hit = m_hitData != null ? m_hitData.Clone() : new HitData();
            if (m_hitData == null)
            {
                hit.m_damage = m_damage;
                hit.m_pushForce = m_attackForce;
                hit.m_dodgeable = m_dodgeable;
                hit.m_blockable = m_blockable;
                hit.m_toolTier = (short)m_toolTier;
                if (!string.IsNullOrEmpty(m_statusEffect)) hit.m_statusEffectHash = m_statusEffect.GetStableHashCode();
                hit.SetAttacker(m_owner);
            }
            hit.m_point = center;
            hit.m_dir = off.sqrMagnitude > 0f ? off.normalized : Vector3.up;
            c.Damage(hit);
            if (m_hitEffects != null) m_hitEffects.Create(center, Quaternion.identity);
        }
    }
}

public class SpawnAbility : MonoBehaviour, IProjectile
{
    public enum TargetType { ClosestEnemy, RandomEnemy, Caster, Position }

    public GameObject[] m_spawnPrefab = new GameObject[0];
    public int m_minToSpawn = 1;
    public int m_maxToSpawn = 1;
    public int m_maxSpawned;
    public TargetType m_targetType;
    public float m_maxTargetRange = 40f;
    public bool m_spawnAtTarget = true;
    public float m_spawnRadius = 3f;
    public bool m_circleSpawn;
    public bool m_snapToTerrain = true;
    public float m_spawnGroundOffset;
    public float m_initialSpawnDelay;
    public float m_spawnDelay;
    public float m_projectileVelocity = 10f;
    public float m_projectileVelocityMax;
    public float m_projectileAccuracy = 10f;
    public bool m_randomDirection;
    public EffectList m_preSpawnEffects = new EffectList();
    public EffectList m_spawnEffects = new EffectList();

    protected Character m_owner;
    protected HitData m_hitData;
    protected ItemDrop.ItemData m_weapon;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_hitData = hitData;
        m_weapon = item;
        StartCoroutine(Spawn());
    }

    public string GetTooltipString(int itemQuality) => "";

    private Character FindTarget()
    {
        List<Character> enemies = new List<Character>();
        foreach (Character c in Character.GetAllCharacters())
            if (c != null && !c.IsDead() && (m_owner == null ? c.IsPlayer() : BaseAI.IsEnemy(m_owner, c))
                && Vector3.Distance(c.transform.position, transform.position) <= m_maxTargetRange) enemies.Add(c);
        if (enemies.Count == 0) return null;
        if (m_targetType == TargetType.RandomEnemy) return enemies[Random.Range(0, enemies.Count)];
        enemies.Sort((a, b) => Vector3.Distance(a.transform.position, transform.position).CompareTo(Vector3.Distance(b.transform.position, transform.position)));
        return enemies[0];
    }

    // Spawns its prefabs round the target (or itself), each launched at the target when it is a projectile, then goes.
    private IEnumerator Spawn()
    {
        Character target = m_targetType == TargetType.ClosestEnemy || m_targetType == TargetType.RandomEnemy ? FindTarget() : null;
        Vector3 center = m_spawnAtTarget && target != null ? target.transform.position : transform.position;
        if (m_preSpawnEffects != null) m_preSpawnEffects.Create(center, Quaternion.identity);
        if (m_initialSpawnDelay > 0f) yield return new WaitForSeconds(m_initialSpawnDelay);
        int count = Random.Range(m_minToSpawn, Mathf.Max(m_minToSpawn, m_maxToSpawn) + 1);
        for (int i = 0; i < count && m_spawnPrefab != null && m_spawnPrefab.Length > 0; i++)
        {
            Vector2 r = m_circleSpawn ? new Vector2(Mathf.Cos(i * Mathf.PI * 2f / count), Mathf.Sin(i * Mathf.PI * 2f / count)) * m_spawnRadius : Random.insideUnitCircle * m_spawnRadius;
            Vector3 p = center + new Vector3(r.x, 0f, r.y);
            if (m_snapToTerrain && ZoneSystem.instance != null) p.y = ZoneSystem.instance.GetGroundHeight(p);
            p.y += m_spawnGroundOffset;
            if (m_spawnEffects != null) m_spawnEffects.Create(p, Quaternion.identity);
            GameObject prefab = m_spawnPrefab[Random.Range(0, m_spawnPrefab.Length)];
            if (prefab != null)
            {
                GameObject go = Instantiate(prefab, p, Quaternion.identity);
                Vector3 dir = m_randomDirection ? new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), Random.Range(-1f, 1f)).normalized : target != null ? (target.GetCenterPoint() - p).normalized : Vector3.down;
                dir = Quaternion.Euler(Random.Range(-m_projectileAccuracy, m_projectileAccuracy), Random.Range(-m_projectileAccuracy, m_projectileAccuracy), 0f) * dir;
                float speed = m_projectileVelocityMax > m_projectileVelocity ? Random.Range(m_projectileVelocity, m_projectileVelocityMax) : m_projectileVelocity;
                foreach (MonoBehaviour mb in go.GetComponents<MonoBehaviour>())
                    if (mb is IProjectile projectile) projectile.Setup(m_owner, dir * speed, -1f, m_hitData, m_weapon, null);
            }
            if (m_spawnDelay > 0f) yield return new WaitForSeconds(m_spawnDelay);
        }
        EffectList.DestroyObject(gameObject);
    }
}
