// Stand-in for the game's Humanoid: inventory, default items, equipment and attacks (own code, written from the plug-in's callers).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Humanoid : Character
{
    [System.Serializable]
    public class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    [System.Serializable]
    public class RandomItem
    {
        public GameObject m_prefab;
        public float m_chance = 0.5f;
    }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public RandomItem[] m_randomItems = new RandomItem[0];
    public ItemSet[] m_randomSets = new ItemSet[0];

    public Inventory m_inventory;
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_utilityItem;
    public Attack m_currentAttack;
    public Attack m_previousAttack;
    protected internal float m_lastAttackEnd = -1000f;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    protected virtual void Start()
    {
        if (!IsPlayer() && IsOwnerHere()) GiveDefaultItems();
    }

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        if (IsOwnerHere() && !m_dead) UpdateAttack(Time.fixedDeltaTime);
    }

    public Inventory GetInventory() => m_inventory;

    // ---- items

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GiveDefaultItems()
    {
        foreach (GameObject prefab in m_defaultItems) GiveDefaultItem(prefab);
        GiveRandom(m_randomWeapon);
        GiveRandom(m_randomArmor);
        GiveRandom(m_randomShield);
        foreach (RandomItem r in m_randomItems)
            if (r != null && r.m_prefab != null && Random.value <= r.m_chance) GiveDefaultItem(r.m_prefab);
        if (m_randomSets != null && m_randomSets.Length > 0)
        {
            ItemSet set = m_randomSets[Random.Range(0, m_randomSets.Length)];
            if (set != null && set.m_items != null)
                foreach (GameObject prefab in set.m_items) GiveDefaultItem(prefab);
        }
        if (GetCurrentWeapon() == null)
            foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
                if (IsWeapon(item)) { EquipItem(item, false); break; }
    }

    private void GiveRandom(GameObject[] prefabs)
    {
        if (prefabs != null && prefabs.Length > 0) GiveDefaultItem(prefabs[Random.Range(0, prefabs.Length)]);
    }

    public ItemDrop.ItemData GiveDefaultItem(GameObject prefab)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || drop.m_itemData == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        if (!m_inventory.AddItem(item)) return null;
        if (!IsWeapon(item)) EquipItem(item, false);
        return item;
    }

    public static bool IsWeapon(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Hands:
            case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                return true;
            default:
                return false;
        }
    }

    private static bool IsEquipable(ItemDrop.ItemData item) =>
        IsWeapon(item) || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility;

    /// <summary>
    /// The triggerEquipEffects argument is ignored here, and nothing visible changes on the
    /// character. In the game, equipping also plays the equip effects when asked and updates the
    /// character's visible equipment.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || (m_inventory != null && !m_inventory.ContainsItem(item))) return false;
        if (item.m_equipped) return true;
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        if (IsWeapon(item))
        {
            UnequipItem(m_rightItem, false);
            if (type == ItemDrop.ItemData.ItemType.TwoHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || type == ItemDrop.ItemData.ItemType.Bow)
                UnequipItem(m_leftItem, false);
            m_rightItem = item;
        }
        else if (type == ItemDrop.ItemData.ItemType.Shield)
        {
            UnequipItem(m_leftItem, false);
            m_leftItem = item;
        }
        else if (type == ItemDrop.ItemData.ItemType.Utility)
        {
            UnequipItem(m_utilityItem, false);
            m_utilityItem = item;
        }
        item.m_equipped = true;
        return true;
    }

    /// <summary>
    /// The triggerEquipEffects argument is ignored here, as in EquipItem, and no visible equipment
    /// is removed, unlike the game.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        item.m_equipped = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item == null) return;
        if (inventory == null) inventory = m_inventory;
        if (IsEquipable(item))
        {
            if (item.m_equipped) UnequipItem(item);
            else EquipItem(item);
            return;
        }
        if (item.m_shared.m_consumeStatusEffect != null)
        {
            m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
            inventory.RemoveOneItem(item);
        }
    }

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;

    // ---- attacks

    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (m_dead || InAttack() || IsStaggering()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || weapon.m_shared.m_attack == null) return false;
        Attack attack = weapon.m_shared.m_attack.Clone();
        if (!attack.Start(this, weapon, m_previousAttack, Time.time - m_lastAttackEnd, target)) return false;
        m_currentAttack = attack;
        weapon.m_lastAttackTime = Time.time;
        return true;
    }

    public override bool InAttack() => m_currentAttack != null;

    // The attack's trigger event comes from its animation state, half way through it, on the receivers of the animator
    // that plays it (GameBoot sets Animator.stateEvent); the attack ends after its duration.
    private void UpdateAttack(float dt)
    {
        Attack attack = m_currentAttack;
        if (attack == null) return;
        if (IsStaggering())
        {
            EndAttack();
            return;
        }
        attack.m_time += dt * (m_zanim != null ? m_zanim.GetSpeed() : 1f);
        if (attack.m_time >= Attack.Duration) EndAttack();
    }

    private void EndAttack()
    {
        m_previousAttack = m_currentAttack;
        m_currentAttack = null;
        m_lastAttackEnd = Time.time;
    }

    public override void OnAttackTrigger()
    {
        if (m_currentAttack == null || m_currentAttack.m_triggered) return;
        m_currentAttack.m_triggered = true;
        m_currentAttack.OnAttackTrigger();
    }

    public override void Stagger(Vector3 forceDirection)
    {
        base.Stagger(forceDirection);
        if (m_currentAttack != null) EndAttack();
    }

    protected override float GetAttackSpeedFactor() => m_currentAttack != null ? m_currentAttack.m_speedFactor : 1f;

    protected override float GetAttackRotationFactor() => m_currentAttack != null ? m_currentAttack.m_speedFactorRotation : 1f;
}
