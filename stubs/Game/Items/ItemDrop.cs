// Stand-in for the game's ItemDrop, ItemData and SharedData (own code, written from the plug-in's callers).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Wraps one ItemData for a world object. Pickup adds the item to a character's inventory and
/// removes the object only when that succeeds. DropItem spawns a copy of the prefab holding a
/// cloned item with the given amount. Clone copies the item shallowly but gives the copy its own
/// custom-data dictionary.
/// </summary>
public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    public ItemData m_itemData = new ItemData();

    // A world copy's item points at its prefab, not at the copy (which would save and match as "X(Clone)").
    public void Awake()
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab != null) m_itemData.m_dropPrefab = prefab;
    }

    public void SetStack(int stack) { m_itemData.m_stack = stack; }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject go = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        return drop;
    }

    public bool Pickup(Humanoid character)
    {
        if (character == null || !character.GetInventory().AddItem(m_itemData)) return false;
        if (character is Player player) player.AddKnownItem(m_itemData);
        ZNetView nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsValid()) nview.Destroy();
        else Destroy(gameObject);
        return true;
    }

    public string GetHoverText() => m_itemData.m_shared.m_name + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "");
    public string GetHoverName() => m_itemData.m_shared.m_name;
    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && Pickup(user);
    public bool UseItem(Humanoid user, ItemData item) => false;

    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands,
            Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft,
            AmmoNonEquipable, Trinket
        }

        public enum AiTarget { Enemy, FriendHurt, Friend }

        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public Vector2i m_gridPos;
        public bool m_equipped;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public long m_crafterID;
        public string m_crafterName = "";
        public float m_lastAttackTime;

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = m_customData != null ? new Dictionary<string, string>(m_customData) : new Dictionary<string, string>();
            return copy;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetWeight(int stackOverride = -1) => m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);

        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool compact = false)
        {
            // The tooltip here is only the description plus weight, while the game's tooltip lists
            // many more stats.
            string text = item.m_shared.m_description;
            if (!compact) text += "\nWeight: " + item.GetWeight(stackOverride).ToString("0.0");
            return text;
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public float m_weight = 1f;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public float m_equipDuration = 1f;
            public float m_armor;
            public PieceTable m_buildPieces;
            public int m_toolTier;
            public Skills.SkillType m_skillType;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public bool m_blockable = true;
            public bool m_dodgeable = true;
            public Attack m_attack = new Attack();
            public StatusEffect m_attackStatusEffect;
            public float m_attackStatusEffectChance = 1f;
            public StatusEffect m_consumeStatusEffect;
            public float m_aiAttackRange = 2f;
            public float m_aiAttackRangeMin;
            public float m_aiAttackInterval = 2f;
            public float m_aiAttackMaxAngle = 5f;
            public bool m_aiWhenWalking = true;
            public bool m_aiPrioritized;
            public bool m_aiInDungeonOnly;
            public float m_aiMaxHealthPercentage = 1f;
            public float m_aiMinHealthPercentage;
            public AiTarget m_aiTargetType = AiTarget.Enemy;
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_startEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
            public EffectList m_trailStartEffect = new EffectList();
        }
    }
}
