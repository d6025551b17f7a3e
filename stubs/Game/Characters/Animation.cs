// Stand-in for the game's ZSyncAnimation, VisEquipment and CharacterAnimEvent (own code, written from the plug-in's callers).
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
    public Animator m_animator;
    protected ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_animator = GetComponentInChildren<Animator>();
        if (m_nview != null) m_nview.Register<string>("SetTrigger", RPC_SetTrigger);
    }

    public static int GetHash(string name) => Animator.StringToHash(name);

    // Sent to every peer; the animator fires it in RPC_SetTrigger.
    public void SetTrigger(string name)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC(ZNetView.Everybody, "SetTrigger", name);
        else RPC_SetTrigger(0L, name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SetTrigger(long sender, string name)
    {
        if (m_animator != null) m_animator.SetTrigger(name);
    }

    public void SetBool(int hash, bool value) { if (m_animator != null) m_animator.SetBool(hash, value); }

    public void SetSpeed(float speed) { if (m_animator != null) m_animator.speed = speed; }

    public float GetSpeed() => m_animator != null ? m_animator.speed : 1f;
}

public class VisEquipment : MonoBehaviour
{
    public GameObject m_rightItemInstance;
    public GameObject m_leftItemInstance;
    public bool m_weaponTrails;

    /// <summary>
    /// This stub only records the flag, whereas the game's VisEquipment turns the trail components
    /// of the held weapon on or off.
    /// </summary>
    public void SetWeaponTrails(bool enabled) => m_weaponTrails = enabled;
}

// Receives the animation clips' events on the animator's object and passes them to the character.
public class CharacterAnimEvent : MonoBehaviour
{
    [System.Serializable]
    public class Foot
    {
        public Transform m_transform;
    }

    public Transform[] m_eyes = new Transform[0];
    public Foot[] m_feets = new Foot[0];
    protected Character m_character;

    private Character Owner => m_character != null ? m_character : (m_character = GetComponentInParent<Character>());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hit() { if (Owner != null) Owner.OnAttackTrigger(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger() { if (Owner != null) Owner.OnAttackTrigger(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TrailOn()
    {
        VisEquipment vis = Owner != null ? Owner.GetComponent<VisEquipment>() : null;
        if (vis != null) vis.SetWeaponTrails(true);
        if (Owner != null) Owner.OnWeaponTrailStart();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TrailOff()
    {
        VisEquipment vis = Owner != null ? Owner.GetComponent<VisEquipment>() : null;
        if (vis != null) vis.SetWeaponTrails(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Stop(AnimationEvent e) { if (Owner != null) Owner.OnStopMoving(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Speed(float speedScale)
    {
        Animator animator = GetComponent<Animator>();
        if (animator != null) animator.speed = speedScale;
    }
}
