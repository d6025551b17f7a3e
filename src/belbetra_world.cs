/*
 * Registers the mechanism prefab, its items and Renrarel with the scene, each in its own try
 * block. Runs BelbetraMechanism, a networked broken machine whose repaired state is a ZDO bool.
 * The bool is set or cleared only by the ZDO owner through the BELBETRA_Install RPC. The machine's
 * spot is stored in the castle's local frame, either in a config file or in an embedded resource.
 * On the server, ServerTick spawns the machine once per world from that spot and records this with
 * a global key. Only after that key is set does the server stop checking.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ChildrenOfTheAncientHeart;

internal static class BelbetraWorld
{
    internal static void Register(ZNetScene scene)
    {
        // Registration cannot go on without the shared storage object, so this throws instead of
        // logging.
        GameObject storage = StoneSoldier.storage ?? throw new InvalidOperationException("BELBETRA storage missing.");
        try
        {
            BelbetraItems.Register(scene, storage);
        }
        catch (Exception exception) { BelbetraPlugin.Log.LogError("BELBETRA repair item registration failed: " + exception); }
        try
        {
            Mechanism(scene, storage.transform);
        }
        catch (Exception exception) { BelbetraPlugin.Log.LogError("BELBETRA mechanism registration failed: " + exception); }
        try
        {
            Renrarel.Register(scene);
        }
        catch (Exception exception)
        {
            BelbetraPlugin.Log.LogError("BELBETRA Renrarel registration failed: " + exception);
        }
    }

    /// <summary>
    /// The prefab name must equal BelbetraMechanism.PrefabName, because ServerTick looks the prefab
    /// up and hashes it under that name.
    /// </summary>
    static void Mechanism(ZNetScene scene, Transform root)
    {
        GameObject prefab = new("BELBETRA_Mechanism");
        prefab.transform.SetParent(root, false);
        prefab.layer = LayerMask.NameToLayer("piece");
        ZNetView view = prefab.AddComponent<ZNetView>();
        // Persistent, so the placed machine and its repaired flag are kept with the world.
        view.m_persistent = true;
        view.m_type = ZDO.ObjectType.Default;
        BelbetraAssets.AddStatic(prefab.transform, "mechanism");
        BoxCollider collider = prefab.AddComponent<BoxCollider>();
        // A 1.6 by 1.7 by 1.2 box, centred 0.85 up so it reaches from the ground to a height of
        // 1.7.
        collider.center = new Vector3(0, 0.85f, 0);
        collider.size = new Vector3(1.6f, 1.7f, 1.2f);
        prefab.AddComponent<BelbetraMechanism>();
        StoneSoldier.RegisterScene(scene, prefab);
    }
}

/// <summary>
/// Broken machine fixed by a single cogwheel. The repaired state is stored in the ZDO key
/// "belbetra_gear", so every client sees it.
/// </summary>
public sealed class BelbetraMechanism : MonoBehaviour, Hoverable, Interactable
{
    internal const string PrefabName = "BELBETRA_Mechanism";
    const string GearKey = "belbetra_gear";
    /// <summary>
    /// World global key that stops ServerTick from placing another machine.
    /// </summary>
    const string PlacedKey = "belbetra_mechanism_placed";
    internal const int InstallGear = 1;
    /// <summary>
    /// RPC codes; RPC_Install ignores every other value.
    /// </summary>
    internal const int TestReset = 3;
    static readonly Color Rust = new(0.62f, 0.42f, 0.30f);

    ZNetView view;
    Renderer visual;
    MaterialPropertyBlock block;
    float nextVisual;

    void Awake()
    {
        view = GetComponent<ZNetView>();
        // On an invalid view, the RPC and renderer are never set up, and Update then returns
        // early.
        if (view == null || !view.IsValid()) return;
        view.Register<int>("BELBETRA_Install", RPC_Install);
        visual = GetComponentInChildren<MeshRenderer>();
        block = new MaterialPropertyBlock();
    }

    bool Valid => view != null && view.IsValid();
    public bool IsWorking => Valid && view.GetZDO().GetBool(GearKey);

    void Update()
    {
        // The tint is refreshed at most once per second; Install and Test set nextVisual to 0 to
        // force an earlier refresh.
        if (!Valid || visual == null || Time.time < nextVisual) return;
        nextVisual = Time.time + 1f;
        visual.GetPropertyBlock(block);
        block.SetColor("_Color", IsWorking ? Color.white : Rust);
        visual.SetPropertyBlock(block);
    }

    public string GetHoverName() => "Old Mechanism";

    public float GetHoverOffset() => 0;

    public string GetHoverText()
    {
        if (!Valid) return "";
        string text = "Old Mechanism";
        if (!IsWorking) text += "\n<color=orange>Broken</color>\nCogwheel: <color=red>missing</color>\n[<color=yellow><b>$KEY_Use</b></color>] Install the part";
        else text += "\n<color=#80ff80>Working</color>";
        return Localization.instance.Localize(text);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !Valid || user == null) return false;
        if (IsWorking) { user.Message(MessageHud.MessageType.Center, "The mechanism works."); return true; }
        // The item is taken out of the local inventory before the RPC is sent.
        if (Take(user.GetInventory(), "Cogwheel")) Install(user, InstallGear, "Cogwheel installed.");
        else user.Message(MessageHud.MessageType.Center, "Missing part: Cogwheel");
        return true;
    }

    static bool Take(Inventory inventory, string name)
    {
        // Counts by item display name, so this matches BelbetraItems.GearName.
        if (inventory.CountItems(name) < 1) return false;
        inventory.RemoveItem(name, 1);
        return true;
    }

    void Install(Humanoid user, int part, string message)
    {
        view.InvokeRPC("BELBETRA_Install", part);
        nextVisual = 0;
        user.Message(MessageHud.MessageType.Center, message);
        GameObject fx = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("vfx_Place_workbench") : null;
        if (fx != null) UnityEngine.Object.Instantiate(fx, transform.position + Vector3.up * 0.8f, Quaternion.identity);
    }

    internal void Test(int action)
    {
        if (Valid) view.InvokeRPC("BELBETRA_Install", action);
        nextVisual = 0;
    }

    void RPC_Install(long sender, int part)
    {
        // Only the ZDO owner writes the flag, and every client then reads it from the ZDO.
        if (!Valid || !view.IsOwner()) return;
        ZDO zdo = view.GetZDO();
        if (part == InstallGear) zdo.Set(GearKey, true);
        else if (part == TestReset) zdo.Set(GearKey, false);
    }

    internal static BelbetraMechanism Nearest(Vector3 point, float range)
    {
        BelbetraMechanism nearest = null;
        // Range is used as the starting bound, and only mechanisms strictly closer are accepted.
        // If none lies within range, the result is null.
        float nearestDistance = range;
        foreach (BelbetraMechanism mechanism in UnityEngine.Object.FindObjectsByType<BelbetraMechanism>(FindObjectsSortMode.None))
        {
            float distance = Vector3.Distance(mechanism.transform.position, point);
            if (distance >= nearestDistance || !mechanism.Valid) continue;
            nearestDistance = distance;
            nearest = mechanism;
        }
        return nearest;
    }

    internal void Remove()
    {
        if (!Valid) return;
        // Takes ownership before destroying it through the view.
        view.ClaimOwnership();
        view.Destroy();
    }

    static string SpotFile => System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "belbetra-mechanism.txt");

    /// <summary>
    /// A file in the BepInEx config folder takes precedence over the embedded mechanism.txt. The
    /// first line that splits on ';' into exactly four invariant-culture floats is used. The header
    /// written by SaveSpot also splits into four parts, but its first part does not parse and is
    /// skipped.
    /// </summary>
    static bool ReadSpot(out Vector3 local, out float yaw)
    {
        local = Vector3.zero;
        yaw = 0;
        string text = null;
        try
        {
            if (File.Exists(SpotFile)) text = File.ReadAllText(SpotFile);
            else using (StreamReader reader = new(StoneSoldier.Resource("mechanism.txt"))) text = reader.ReadToEnd();
        }
        catch (Exception exception)
        {
            BelbetraPlugin.Log.LogWarning("BELBETRA mechanism: its saved place cannot be read: " + exception.Message);
            return false;
        }

        foreach (string line in text.Split('\n'))
        {
            string[] part = line.Trim().Split(';');
            if (part.Length == 4
                && float.TryParse(part[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float x)
                && float.TryParse(part[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float y)
                && float.TryParse(part[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float z)
                && float.TryParse(part[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out yaw))
            {
                local = new Vector3(x, y, z);
                return true;
            }
        }

        return false;
    }

    internal string SaveSpot()
    {
        // Positions are stored relative to the castle, so without a castle there is nothing to
        // save.
        if (!BelbetraCastle.HasSite) return "This world has no castle: the place is kept relative to the castle.";
        Vector3 local = BelbetraCastle.ToLocal(transform.position);
        // Yaw is relative to the castle and wrapped into 0..360. Example: a world yaw of 30 with a
        // SiteYaw of 300 gives -270, which is stored as 90.
        float yaw = Mathf.Repeat(transform.eulerAngles.y - BelbetraCastle.SiteYaw, 360f);
        // The round-trip "R" format keeps each float exact when ReadSpot parses it again.
        string line = local.x.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + ";" +
            local.y.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + ";" +
            local.z.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + ";" +
            yaw.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        File.WriteAllText(SpotFile,
            "# place of the Old Mechanism in the castle's frame: x;y;z;yaw (belbetra mechanism save)\n" + line + "\n");
        // Prevents ServerTick from spawning a second machine in this world after one has been
        // placed by hand.
        if (ZoneSystem.instance != null) ZoneSystem.instance.SetGlobalKey(PlacedKey);
        return "Saved to " + SpotFile + " (castle frame " + local.ToString("F1") + ", yaw " + yaw.ToString("0") +
            "). New worlds on this machine get the mechanism there; to ship it in the mod, copy the file to " +
            "Resources/mechanism.txt and rebuild.";
    }

    static float nextPlace;

    internal static void ServerTick()
    {
        // Checks at most every 5 seconds.
        if (Time.unscaledTime < nextPlace) return;
        nextPlace = Time.unscaledTime + 5f;
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null ||
            ZNetScene.instance == null || !BelbetraCastle.HasSite || ZoneSystem.instance.GetGlobalKey(PlacedKey)) return;
        try
        {
            // If no spot can be read, the next attempt waits 120 s instead of 5.
            if (!ReadSpot(out Vector3 local, out float yaw)) { nextPlace = Time.unscaledTime + 120f; return; }
            GameObject prefab = ZNetScene.instance.GetPrefab(PrefabName);
            // Returns without setting the key, so placing is tried again on a later tick.
            if (prefab == null) return;
            int hash = StringExtensionMethods.GetStableHashCode(PrefabName);
            // An existing mechanism ZDO anywhere counts as placed, so nothing new is created, but
            // the key is still set below.
            bool placed = BelbetraHeartChamber.AllZdos().Any(z => z.GetPrefab() == hash);
            if (!placed)
            {
                Vector3 at = BelbetraCastle.ToWorld(local);
                ZDO zdo = ZDOMan.instance.CreateNewZDO(at, hash);
                ZNetView view = prefab.GetComponent<ZNetView>();
                zdo.Persistent = true;
                zdo.Type = view.m_type;
                zdo.Distant = view.m_distant;
                zdo.SetPrefab(hash);
                // Undoes the relative yaw from SaveSpot by adding the castle's current yaw back.
                zdo.SetRotation(Quaternion.Euler(0, BelbetraCastle.SiteYaw + yaw, 0));
                // This marks the ZDO with the dungeon flag used by BelbetraDungeon.
                zdo.Set(BelbetraDungeon.FlagHash, 1, false);
                BelbetraPlugin.Log.LogInfo("BELBETRA mechanism: placed at its saved place " + at.ToString("F0") + ".");
            }

            ZoneSystem.instance.SetGlobalKey(PlacedKey);
        }
        catch (Exception exception)
        {
            BelbetraPlugin.Log.LogError("BELBETRA mechanism placing failed: " + exception);
            // After an error, the next attempt waits 60 seconds.
            nextPlace = Time.unscaledTime + 60f;
        }
    }
}
