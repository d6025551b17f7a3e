// Stand-in for the game's Destructible and WearNTear (own code, written from the plug-in's callers).
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Destructible : MonoBehaviour
{
    public float m_health = 1f;
    public HitData.DamageModifiers m_damages;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public GameObject m_spawnWhenDestroyed;
    public Action m_onDestroyed;

    protected ZNetView m_nview;
    protected bool m_destroyed;
    private float m_localHealth = float.NaN;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null) m_nview.Register<HitData>("Damage", RPC_Damage);
    }

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(Character.s_healthHash, m_health) : (float.IsNaN(m_localHealth) ? m_health : m_localHealth);

    private void SetHealth(float health)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(Character.s_healthHash, health);
        else m_localHealth = health;
    }

    public void Damage(HitData hit)
    {
        if (hit == null) return;
        if (m_nview == null) RPC_Damage(0L, hit);
        else m_nview.InvokeRPC("Damage", hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        // No minimum tool tier is checked in this stub, unlike the game's Destructible, which
        // refuses hits from too weak a tool.
        if (m_destroyed || hit == null || (m_nview != null && (!m_nview.IsValid() || !m_nview.IsOwner()))) return;
        HitData.DamageTypes damage = hit.m_damage;
        damage.ApplyResistance(m_damages);
        float total = damage.GetTotalDamage() + damage.m_chop + damage.m_pickaxe;
        if (total <= 0f) return;
        SetHealth(GetHealth() - total);
        if (m_hitEffect != null) m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
        if (GetHealth() <= 0f) DestroyNow();
    }

    // Broken: effects, the listeners told (a Container drops its contents), the spawned remains, and the object removed.
    public void DestroyNow()
    {
        if (m_destroyed) return;
        m_destroyed = true;
        if (m_destroyedEffect != null) m_destroyedEffect.Create(transform.position, transform.rotation, transform);
        m_onDestroyed?.Invoke();
        if (m_spawnWhenDestroyed != null) Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        EffectList.DestroyObject(gameObject);
    }
}

public class WearNTear : MonoBehaviour
{
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_snow;
    public GameObject m_snowWorn;
    public GameObject m_snowBroken;
    public GameObject[] m_fragmentRoots = new GameObject[0];
    public bool m_autoCreateFragments = true;
    public float m_health = 100f;
    public HitData.DamageModifiers m_damages;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public Action m_onDestroyed;

    private ZNetView m_nview;
    private bool m_destroyed;
    private float m_wearTimer;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null) m_nview.Register<HitData>("WNTDamage", RPC_Damage);
    }

    /// <summary>
    /// This stub only swaps the look once a second; the game's WearNTear also tracks structural
    /// support, which is absent here.
    /// </summary>
    private void Update()
    {
        m_wearTimer -= Time.deltaTime;
        if (m_wearTimer > 0f) return;
        m_wearTimer = 1f;
        UpdateWear();
    }

    public float GetHealthPercentage()
    {
        float health = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(Character.s_healthHash, m_health) : m_health;
        return m_health > 0f ? Mathf.Clamp01(health / m_health) : 1f;
    }

    // Shows the new, worn or broken look for the health left.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWear()
    {
        float p = GetHealthPercentage();
        if (m_new != null) m_new.SetActive(p > 0.75f || (m_worn == null && p > 0.25f) || (m_worn == null && m_broken == null));
        if (m_worn != null) m_worn.SetActive(p <= 0.75f && (p > 0.25f || m_broken == null));
        if (m_broken != null) m_broken.SetActive(p <= 0.25f);
    }

    public void Damage(HitData hit)
    {
        if (hit == null) return;
        if (m_nview == null) RPC_Damage(0L, hit);
        else m_nview.InvokeRPC("WNTDamage", hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (m_destroyed || hit == null || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        HitData.DamageTypes damage = hit.m_damage;
        damage.ApplyResistance(m_damages);
        float total = damage.GetTotalDamage() + damage.m_chop + damage.m_pickaxe;
        if (total <= 0f) return;
        float health = m_nview.GetZDO().GetFloat(Character.s_healthHash, m_health) - total;
        m_nview.GetZDO().Set(Character.s_healthHash, health);
        if (m_hitEffect != null) m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
        if (health <= 0f) Remove();
    }

    public void Remove()
    {
        if (m_destroyed) return;
        m_destroyed = true;
        if (m_destroyedEffect != null) m_destroyedEffect.Create(transform.position, transform.rotation, transform);
        m_onDestroyed?.Invoke();
        EffectList.DestroyObject(gameObject);
    }
}
