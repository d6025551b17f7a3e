/*
 * Registers the custom items: a Cogwheel item and one contract item per tier-0 entry of
 * CwanyContracts.Pool. Every item is a copy of the Flint prefab, built the same way. Flint's
 * renderers are hidden and a new model is attached. Flint's item data is cloned and the clone's
 * shared data is overwritten. The finished prefab is then added to StoneSoldier.itemPrefabs and
 * registered with the scene. Each contract is built inside its own try block, so one failing
 * contract is logged and the rest are still created.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ChildrenOfTheAncientHeart;

internal static class BelbetraItems
{
    /// <summary>
    /// Prefab id; prefab.name is set to this in Create and is the name the scene registers.
    /// </summary>
    internal const string Gear = "BELBETRA_Gear";
    /// <summary>
    /// Display name written into m_name; BelbetraMechanism.Interact counts and removes items by the
    /// literal "Cogwheel", so both must stay equal.
    /// </summary>
    internal const string GearName = "Cogwheel";

    internal static void Register(ZNetScene scene, GameObject storage)
    {
        Create(scene, storage, Gear, "gear", GearName,
            "A wooden cogwheel with an iron rim. No mechanism turns without one.", 5, 1);
        // Only tier 0 is built, since the loop bound is 1.
        for (int tier = 0; tier < 1; ++tier)
        {
            for (int index = 0; index < CwanyContracts.Pool[tier].Length; ++index)
            {
                try { CreateContract(scene, storage, tier, index); }
                catch (Exception exception) { BelbetraPlugin.Log.LogError("BELBETRA contract " + CwanyContracts.ItemName(tier, index) + " failed: " + exception); }
            }
        }
        // Runs only after the cogwheel and the contracts have been created; an exception from this
        // call reaches the caller instead of being logged here.
        StoneSoldier.RegisterItems(ObjectDB.instance);
    }

    static void CreateContract(ZNetScene scene, GameObject storage, int tier, int index)
    {
        _ = CwanyContracts.Pool[tier][index];
        GameObject body = StoneSoldier.Need(scene, "Flint");
        GameObject prefab = UnityEngine.Object.Instantiate(body, storage.transform, false);
        prefab.name = CwanyContracts.ItemName(tier, index);
        // Hides every renderer copied from Flint, inactive children included, so only the added
        // model shows.
        foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
        Sprite icon = BelbetraAssets.Icon("contract");
        GameObject model = new("BELBETRA model");
        model.transform.SetParent(prefab.transform, false);
        model.layer = prefab.layer;
        model.AddComponent<MeshFilter>().sharedMesh = BelbetraAssets.Sheet();
        // A new material per contract, copying the shared atlas material but using the contract
        // icon's texture as its main texture.
        Material contractMaterial = new(BelbetraAssets.Material()) { name = "BELBETRA contract", mainTexture = icon.texture };
        // The normal map is cleared because the atlas normal map would not match the icon texture.
        if (contractMaterial.HasProperty("_BumpMap"))
        {
            contractMaterial.SetTexture("_BumpMap", null);
            contractMaterial.DisableKeyword("_NORMALMAP");
        }

        StoneSoldier.owned.Add(contractMaterial);
        model.AddComponent<MeshRenderer>().sharedMaterial = contractMaterial;
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        ItemDrop flint = body.GetComponent<ItemDrop>();
        drop.m_itemData = flint.m_itemData.Clone();
        // MemberwiseClone gives a shallow copy of Flint's SharedData, so changing name, weight and
        // stack size here does not change Flint itself; reference fields that are not reassigned
        // are still shared with Flint.
        ItemDrop.ItemData.SharedData shared = (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(flint.m_itemData.m_shared, null);
        shared.m_name = "Cwanytyp's Contract";
        shared.m_description = "Trophy contract. Bring what it asks for to Cwanytyp, the old gremlin circling the altar.";
        // A new array is assigned, so Flint's own icon array is left as it is.
        shared.m_icons = new[] { icon };
        shared.m_weight = 0.1f;
        shared.m_maxStackSize = 1;
        shared.m_teleportable = true;
        shared.m_value = 0;
        drop.m_itemData.m_shared = shared;
        // The drop prefab is pointed at this copy; without this line, dropping the item would
        // spawn Flint.
        drop.m_itemData.m_dropPrefab = prefab;
        StoneSoldier.itemPrefabs.Add(prefab);
        StoneSoldier.RegisterScene(scene, prefab);
    }

    static void Create(ZNetScene scene, GameObject storage, string id, string model, string name, string description,
        float weight, int stack)
    {
        GameObject body = StoneSoldier.Need(scene, "Flint");
        GameObject prefab = UnityEngine.Object.Instantiate(body, storage.transform, false);
        prefab.name = id;
        foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
        BelbetraAssets.AddStatic(prefab.transform, model);
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        ItemDrop flint = body.GetComponent<ItemDrop>();
        drop.m_itemData = flint.m_itemData.Clone();
        ItemDrop.ItemData.SharedData shared = (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(flint.m_itemData.m_shared, null);
        // Kept so the Flint icon can be restored if the custom icon fails to load.
        Sprite[] original = shared.m_icons;
        shared.m_name = name;
        shared.m_description = description;
        shared.m_weight = weight;
        shared.m_maxStackSize = stack;
        shared.m_teleportable = true;
        shared.m_value = 0;
        drop.m_itemData.m_shared = shared;
        drop.m_itemData.m_dropPrefab = prefab;
        // If the icon cannot be loaded, the item is still registered, showing Flint's icon.
        try { shared.m_icons = new[] { BelbetraAssets.Icon(model) }; }
        catch (Exception exception) { shared.m_icons = original; BelbetraPlugin.Log.LogError("BELBETRA icon " + model + " failed, keeping Flint icon: " + exception.Message); }
        StoneSoldier.itemPrefabs.Add(prefab);
        StoneSoldier.RegisterScene(scene, prefab);
    }
}
