// Stand-in for the game's EffectList, TimedDestruction, Ragdoll, CharacterDrop and the small character parts kept as data (own code, written from the plug-in's callers).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[System.Serializable]
public class EffectList
{
    [System.Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_follow;
        public bool m_inheritParentRotation;
        public bool m_inheritParentScale;
        public bool m_multiplyParentVisualScale;
        public bool m_randomRotation;
        public bool m_scale;
        public string m_childTransform = "";
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    // Instantiates every enabled prefab (of the variant, when one is asked for) and returns the instances.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID targetParentID = default)
    {
        List<GameObject> made = new List<GameObject>();
        if (m_effectPrefabs == null) return made.ToArray();
        foreach (EffectData e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || e.m_prefab == null || (variant >= 0 && e.m_variant >= 0 && e.m_variant != variant)) continue;
            Transform parent = baseParent;
            if (parent != null && !string.IsNullOrEmpty(e.m_childTransform))
            {
                Transform child = FindChild(parent, e.m_childTransform);
                if (child != null) parent = child;
            }
            Vector3 pos = basePos;
            Quaternion rot = e.m_randomRotation ? Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) : baseRot;
            if (parent != null && !string.IsNullOrEmpty(e.m_childTransform)) pos = parent.position;
            GameObject go = Object.Instantiate(e.m_prefab, pos, rot);
            if (e.m_scale) go.transform.localScale *= scale;
            if (e.m_attach && parent != null) go.transform.SetParent(parent, true);
            made.Add(go);
        }
        return made.ToArray();
    }

    private static Transform FindChild(Transform t, string name)
    {
        foreach (Transform c in t)
        {
            if (c.name == name) return c;
            Transform f = FindChild(c, name);
            if (f != null) return f;
        }
        return null;
    }

    // Stand-in helper: removes a networked object through the scene (owner only), a plain one at once.
    public static void DestroyObject(GameObject go)
    {
        if (go == null) return;
        ZNetView nview = go.GetComponent<ZNetView>();
        if (nview != null && nview.IsValid())
        {
            if (nview.IsOwner() && ZNetScene.instance != null) ZNetScene.instance.Destroy(go);
        }
        else Object.Destroy(go);
    }
}

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake = true;
    private float m_start = -1f;

    private void Awake() { if (m_triggerOnAwake) Trigger(); }

    public void Trigger() => m_start = Time.time;

    private void Update()
    {
        if (m_start >= 0f && Time.time - m_start >= m_timeout)
        {
            m_start = -1f;
            EffectList.DestroyObject(gameObject);
        }
    }
}

public class Ragdoll : MonoBehaviour
{
    public Renderer m_mainModel;
    /// <summary>
    /// This stub never reads m_dropItems; the ragdoll only removes itself after m_ttl, whereas the
    /// game's ragdoll can drop the dead character's loot when it goes.
    /// </summary>
    public bool m_dropItems = true;
    public float m_ttl = 8f;
    private float m_start;

    private void Awake() => m_start = Time.time;

    private void Update()
    {
        if (m_ttl > 0f && Time.time - m_start >= m_ttl)
        {
            m_ttl = 0f;
            EffectList.DestroyObject(gameObject);
        }
    }
}

public class CharacterDrop : MonoBehaviour
{
    [System.Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new List<Drop>();
    public Vector3 m_spawnOffset = Vector3.zero;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> list = new List<KeyValuePair<GameObject, int>>();
        foreach (Drop d in m_drops)
        {
            if (d == null || d.m_prefab == null || Random.value > d.m_chance) continue;
            int amount = Random.Range(d.m_amountMin, Mathf.Max(d.m_amountMin, d.m_amountMax) + 1);
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(d.m_prefab, amount));
        }
        return list;
    }

    public void OnDeath() => DropItems(GenerateDropList(), transform.position + m_spawnOffset + Vector3.up * 0.5f, 0.5f);

    // Each entry is spawned as item objects in stacks of at most the item's stack size.
    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (KeyValuePair<GameObject, int> d in drops)
        {
            if (d.Key == null) continue;
            ItemDrop template = d.Key.GetComponent<ItemDrop>();
            int max = template != null && template.m_itemData != null && template.m_itemData.m_shared != null ? Mathf.Max(1, template.m_itemData.m_shared.m_maxStackSize) : 1;
            for (int left = d.Value; left > 0;)
            {
                Vector2 r = Random.insideUnitCircle * dropArea;
                GameObject go = Object.Instantiate(d.Key, centerPos + new Vector3(r.x, 0f, r.y), Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
                int stack = Mathf.Min(left, max);
                ItemDrop item = go.GetComponent<ItemDrop>();
                if (item != null && stack > 1) item.SetStack(stack);
                left -= item != null ? stack : 1;
            }
        }
    }
}

public class WeakSpot : MonoBehaviour
{
    public HitData.DamageModifiers m_damageModifiers;
}

/// <summary>
/// These classes are empty in this stub, so none of the fields or behaviour of the game's versions
/// exists here.
/// </summary>
public class LevelEffects : MonoBehaviour { }

public class AnimationEffect : MonoBehaviour { }

public class Procreation : MonoBehaviour { }

public class Tameable : MonoBehaviour { }

public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
}

public class MineRock : MonoBehaviour { }

public class MineRock5 : MonoBehaviour { }

public class TreeBase : MonoBehaviour { }

public class TreeLog : MonoBehaviour { }

public class Pickable : MonoBehaviour { }
