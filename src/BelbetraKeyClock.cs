/*
 * Tracks which of three altar keys a world has found, as a three-bit mask stored with the day of
 * the last find and the cargo crates opened without a key, in global keys. Opening a container
 * (when granted) or its owner smashing it calls RequestRoll, which marks the container's ZDO as
 * rolled and sends BELBETRA_Roll; OnRoll acts only on the server and draws by kind: chests of the
 * game go to BelbetraGearClock, cargo to Cargo, dungeon chests to Dungeon, others to Land.
 * OnRollReply puts the drawn items into the container or drops them. Cwanytyp uses its own request
 * and reply pair ending in the local player's inventory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ChildrenOfTheAncientHeart
{
  internal static class BelbetraKeyClock
  {
    private const string Key = "belbetra_keyclock";                       // "mask:lastDay:misses"
    private const string DungeonKeyGiven = "belbetra_dungeon_key";
    private const string DungeonMisses = "belbetra_dungeon_keymiss";
    internal const string RolledKey = "belbetra_t_keyroll";
    private const string GearRolledKey = "belbetra_t_gearroll";
    private const string GameChest = "game";

    private static ConfigEntry<string> landChances;
    private static ConfigEntry<string> cargoSteps;
    private static ConfigEntry<string> firstKeyBoss;
    private static ConfigEntry<string> nextKeyBoss;
    private static ConfigEntry<float> spareKeyFactor;
    private static ConfigEntry<float> earlyBiomeFactor;
    private static ConfigEntry<int> dungeonEvery;

    internal static void Init(ConfigFile config)
    {
      // Read by Land only once all three keys are found; 0 leaves no chance for a spare key from
      // land.
      spareKeyFactor = config.Bind("Treasure.Keys", "SpareKeyFactor", 0.6f, "Once the world has all three keys, a chest still has a key for the chances of LandKeyChances multiplied by this (0.6 = three in five as often); the key is any of the three. 0 = no more keys.");
      landChances = config.Bind("Treasure.Keys", "LandKeyChances", "wood:3,cult:5,reliquary:8,ancient:75", "Chance [%] that a chest on land (buried, in the castle, in the dungeon) holds an altar key when first opened - one the world does not have yet, whatever the day. (Until build 0.131: wood:3,cult:6,reliquary:9,ancient:100. These: with the chests of the open world alone, three keys take 61 chests in half the worlds and 120 in the unluckiest tenth.)");
      // Builds that already stored a tuning of the old default - sometimes only one step of it.
      string landNow = landChances.Value.Replace(" ", "");
      // A stored value equal to either of these strings, spaces removed, is replaced by the
      // current default.
      if (landNow == "wood:3,cult:6,reliquary:9,ancient:100"
        || landNow == "wood:1.5,cult:3,reliquary:5,ancient:52")
      {
        landChances.Value = (string)landChances.DefaultValue;
      }
      firstKeyBoss = config.Bind("Treasure.Keys", "FirstKeyBoss", "defeated_gdking", "World key (boss) that cargo and chests on land wait for before they hold the first altar key. Empty = none. (Not the dungeon's chests, not Cwanytyp.)");
      nextKeyBoss = config.Bind("Treasure.Keys", "NextKeyBoss", "defeated_bonemass", "World key (boss) that cargo and chests on land wait for before they hold the second and the third altar key. Empty = none.");
      cargoSteps = config.Bind("Treasure.Keys", "CargoKeyChanceSteps", "25,50,75,100", "Chance [%] that a cargo crate or barrel holds an altar key the world still lacks: the first one opened since the last key, the second, ...");
      dungeonEvery = config.Bind("Treasure.Keys", "DungeonKeyEvery", 3, "While the world lacks a key, a chest of the dungeon holds one at the latest when it is this many-th one opened without (3 = every third at the latest). Otherwise it has the chance of LandKeyChances.");
      earlyBiomeFactor = config.Bind("Treasure.Keys", "EarlyBiomeFactor", 0.4f, "A chest in the Meadows, the Black Forest or the Swamp has the chance of LandKeyChances multiplied by this (the Mountains, the Plains, the Mistlands, the Deep North and the dungeon have it whole).");
      BelbetraGearClock.Init(config);
    }

    /// <summary>
    /// Index i of this array is bit i of the mask, so the order must not change once worlds store
    /// masks.
    /// </summary>
    private static string[] Keys { get { return new[] { "BELBETRA_EmberforgeKey", "BELBETRA_EmeraldCrystal", "BELBETRA_FrostpeakAegis" }; } }

    /// <summary>
    /// Any value that does not split into three fields leaves all three at zero; the mask is cut to
    /// its low three bits so Count never exceeds 3.
    /// </summary>
    private static void Read(out int mask, out int lastDay, out int misses)
    {
      mask = 0; lastDay = 0; misses = 0;
      string raw;
      if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(Key, out raw) || string.IsNullOrEmpty(raw)) return;
      string[] parts = raw.Split(':');
      if (parts.Length != 3) return;
      int.TryParse(parts[0], out mask);
      int.TryParse(parts[1], out lastDay);
      int.TryParse(parts[2], out misses);
      mask = mask & 7;
    }

    private static void Write(int mask, int lastDay, int misses)
    {
      // The stored value follows a space after the key name, in the form "mask:lastDay:misses".
      ZoneSystem.instance.SetGlobalKey(Key + " " + mask + ":" + lastDay + ":" + misses);
    }

    /// <summary>
    /// Counts the set bits among the three; mask 5 (bits 0 and 2) gives 2.
    /// </summary>
    private static int Count(int mask) { return ((mask >> 0) & 1) + ((mask >> 1) & 1) + ((mask >> 2) & 1); }
    private static int Today { get { return EnvMan.instance != null ? EnvMan.instance.GetDay() : 0; } }

    /// <summary>
    /// Before the first key the FirstKeyBoss gate applies, for the second and third the NextKeyBoss
    /// one.
    /// </summary>
    private static string Gate(int found) { var gate = found == 0 ? firstKeyBoss.Value : nextKeyBoss.Value; return gate.Trim(); }
    /// <summary>
    /// An empty gate always counts as open; otherwise the named global key must be set.
    /// </summary>
    private static bool Open(int found) { var gate = Gate(found); return gate.Length == 0 || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(gate)); }

    /// <summary>
    /// Looks up kind in LandKeyChances; the last matching entry wins, a kind not listed gives 0 and
    /// so never a key, and a value that fails to parse also leaves 0.
    /// </summary>
    private static float ChanceOf(string kind)
    {
      float c = 0;
      foreach (var pair in landChances.Value.Split(','))
      {
        var kv = pair.Split(':');
        if (kv.Length == 2 && kv[0].Trim().ToLowerInvariant() == kind) float.TryParse(kv[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out c);
      }
      return c;
    }

    /// <summary>
    /// Needs at least one missing bit, which its callers ensure by checking that fewer than three
    /// keys are found. It picks uniformly among the missing keys, sets that bit, stamps today as
    /// the last day and clears the cargo misses.
    /// </summary>
    private static string Find(int mask, string from)
    {
      var keys = Keys;
      var missing = Enumerable.Range(0, 3).Where(i => (mask & (1 << i)) == 0).ToList();
      int pick = missing[UnityEngine.Random.Range(0, missing.Count)];
      Write(mask | (1 << pick), Today, 0);
      BelbetraPlugin.Log.LogInfo("BELBETRA key clock: key " + (Count(mask) + 1) + "/3 (" + keys[pick] + ") from " + from + " on day " + Today + ".");
      return keys[pick];
    }

    /// <summary>
    /// Serves chests on land and, after completion, spare keys for the dungeon.
    /// </summary>
    internal static string Land(string kind, Heightmap.Biome biome)
    {
      int mask, lastDay, misses;
      Read(out mask, out lastDay, out misses);
      int found = Count(mask);
      var keys = Keys;
      // The boss gate only holds back the three keys themselves; spare keys skip it.
      if (found < 3 && !Open(found)) return null;
      float chance = ChanceOf(kind);
      if (found >= 3) chance *= spareKeyFactor.Value;
      if (biome == Heightmap.Biome.Meadows || biome == Heightmap.Biome.BlackForest || biome == Heightmap.Biome.Swamp)
        chance *= earlyBiomeFactor.Value;
      if (UnityEngine.Random.value * 100f >= chance) return null;
      if (found >= 3)
      {
        // World already has all three keys: the chances ran to the spare one.
        int pick = UnityEngine.Random.Range(0, 3);
        BelbetraPlugin.Log.LogInfo("BELBETRA key clock: a spare key (" + keys[pick] + ") from a " + kind + " chest on day " + Today + ".");
        return keys[pick];
      }
      return Find(mask, "a " + kind + " chest");
    }

    internal static string Cargo()
    {
      int mask, lastDay, misses;
      Read(out mask, out lastDay, out misses);
      int found = Count(mask);
      // Cargo gives no spare keys once all three are found, and waits on the same boss gate as
      // land.
      if (found >= 3 || !Open(found)) return null;
      if (UnityEngine.Random.value * 100f >= CargoChance(misses))
      {
        // A miss only raises the miss count, keeping the mask and the last day.
        Write(mask, lastDay, misses + 1);
        return null;
      }
      return Find(mask, "lost cargo");
    }

    /// <summary>
    /// With "25,50,75,100": misses 0 gives 25%, misses 2 gives 75%, and misses 5 is clamped to
    /// index 3, giving 100%. An entry that fails to parse counts as 100.
    /// </summary>
    private static float CargoChance(int misses)
    {
      var steps = (cargoSteps.Value ?? "").Split(',').Select(p => { float v; return float.TryParse(p.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 100f; }).ToArray();
      if (steps.Length == 0) return 100f;
      return steps[Mathf.Clamp(misses, 0, steps.Length - 1)];
    }

    /// <summary>
    /// A missing or unparsable value counts as zero misses.
    /// </summary>
    private static int ReadDungeonMisses()
    {
      string raw;
      int misses = 0;
      if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(DungeonMisses, out raw)) Int32.TryParse(raw, out misses);
      return misses;
    }

    /// <summary>
    /// Dungeon chests skip the boss gate.
    /// </summary>
    internal static string Dungeon(string kind)
    {
      int mask, lastDay, misses;
      Read(out mask, out lastDay, out misses);
      if (Count(mask) >= 3)
      {
        // Once complete, the dungeon yields a spare key only while DungeonKeyGiven is unset; Land
        // is called with the Mountains so the early-biome factor does not shrink it, and a spare
        // sets the flag.
        if (ZoneSystem.instance.GetGlobalKey(DungeonKeyGiven)) return null;
        string spare = Land(kind, Heightmap.Biome.Mountain);
        if (spare != null) ZoneSystem.instance.SetGlobalKey(DungeonKeyGiven);
        return spare;
      }
      int miss = ReadDungeonMisses();
      // With DungeonKeyEvery 3 and two misses stored, 2 + 1 < 3 fails, so the chance is skipped
      // and a key is certain; with fewer misses a failed roll stores one more miss.
      if (miss + 1 < dungeonEvery.Value && UnityEngine.Random.value * 100f >= ChanceOf(kind))
      {
        ZoneSystem.instance.SetGlobalKey(DungeonMisses + " " + (miss + 1));
        return null;
      }
      // A key from the dungeon resets the miss count and sets the flag checked once the world is
      // complete.
      ZoneSystem.instance.SetGlobalKey(DungeonMisses + " 0");
      ZoneSystem.instance.SetGlobalKey(DungeonKeyGiven);
      return Find(mask, "a " + kind + " chest of the dungeon");
    }

    internal static int Found { get { int mask, lastDay, misses; Read(out mask, out lastDay, out misses); return Count(mask); } }

    /// <summary>
    /// Gives a key without chance or gate: a new one while any is missing, else a random spare.
    /// </summary>
    internal static string Give(string from)
    {
      int mask, lastDay, misses;
      Read(out mask, out lastDay, out misses);
      int found = Count(mask);
      var keys = Keys;
      if (found >= 3)
      {
        int pick = UnityEngine.Random.Range(0, 3);
        BelbetraPlugin.Log.LogInfo("BELBETRA key clock: a spare key (" + keys[pick] + ") from " + from + " on day " + Today + ".");
        return keys[pick];
      }
      return Find(mask, from);
    }

    internal static string Report()
    {
      int mask, lastDay, misses;
      Read(out mask, out lastDay, out misses);
      int found = Count(mask);
      // The chest count is DungeonKeyEvery minus stored misses, at least 1; with 3 and 1 miss it
      // reads 2.
      return "Altar keys found in this world: " + found + "/3" + (found > 0 ? " (last on day " + lastDay + ")" : "") + ". "
        + "Day " + Today + ". "
        + (found >= 3 ? ("Complete; more keys still come from chests on land (SpareKeyFactor " + spareKeyFactor.Value + " of LandKeyChances: " + landChances.Value + "), the dungeon gives at most one.")
          : ("Cargo and chests on land: " + (Open(found) ? "open" : "waiting for " + Gate(found)) + "; the next cargo " + CargoChance(misses).ToString("0") + "% (" + misses + " opened without since the last key); chests on land by LandKeyChances: " + landChances.Value + ", early biomes x" + earlyBiomeFactor.Value + ". Dungeon: certain at the latest in chest " + Mathf.Max(1, dungeonEvery.Value - ReadDungeonMisses()) + " from now. Cwanytyp once Moder is dead."));
    }

    internal static void Reset()
    {
      // Clears the key mask and both dungeon keys; the gear clock's keys are cleared by its own
      // Reset.
      if (ZoneSystem.instance == null) return;
      ZoneSystem.instance.RemoveGlobalKey(Key);
      ZoneSystem.instance.RemoveGlobalKey(DungeonKeyGiven);
      ZoneSystem.instance.RemoveGlobalKey(DungeonMisses);
    }

    /// <summary>
    /// A container counts as a chest of the game when it has at least one default drop.
    /// </summary>
    private static bool OfTheGame(Container container)
    {
      return container.m_defaultItems != null && container.m_defaultItems.m_drops != null && container.m_defaultItems.m_drops.Count > 0;
    }

    private static void RequestRoll(Container container)
    {
      if (container == null) return;
      var dungeonChest = container.GetComponent<BelbetraTreasureChest>();
      // A dungeon chest needs a kind; any other container must be a chest of the game, or nothing
      // is rolled.
      if (dungeonChest != null ? string.IsNullOrEmpty(dungeonChest.Kind) : !OfTheGame(container)) return;
      string draw = dungeonChest != null ? dungeonChest.Kind : GameChest;
      // Separate rolled flags let dungeon chests and chests of the game be marked apart on the
      // ZDO.
      string rolled = dungeonChest != null ? RolledKey : GearRolledKey;
      ZNetView view = container.GetComponent<ZNetView>();
      if (view == null || !view.IsValid() || ZRoutedRpc.instance == null) return;
      ZDO zdo = view.GetZDO();
      // The flag lives on the shared ZDO, so a container asks once across opening and smashing and
      // across players; ownership is claimed so this peer may set it.
      if (zdo.GetBool(rolled)) return;
      view.ClaimOwnership();
      zdo.Set(rolled, true);
      // Cargo is never treated as inside the dungeon, so it always goes to Cargo on the server.
      bool inDungeon = dungeonChest != null && draw != "cargo"
        && BelbetraDungeon.Exists && BelbetraDungeon.Inside(container.transform.position);
      var pkg = new ZPackage();
      pkg.Write(zdo.m_uid);
      pkg.Write(draw);
      pkg.Write(inDungeon);
      pkg.Write(container.transform.position);
      ZRoutedRpc.instance.InvokeRoutedRPC("BELBETRA_Roll", pkg);
    }

    /// <summary>
    /// Only the server draws; a reply is always sent to the asker, holding an empty list when the
    /// uid was already drawn or the draw threw.
    /// </summary>
    internal static void OnRoll(long sender, ZPackage pkg)
    {
      if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
      ZDOID uid = pkg.ReadZDOID();
      string kind = pkg.ReadString();
      bool inDungeon = pkg.ReadBool();
      Vector3 at = pkg.ReadVector3();
      var picked = new List<string>();
      try
      {
        // Two landings in one instant can ask twice; what was drawn for this crate stands.
        if (drawn.Add(uid))
        {
          if (kind == GameChest) picked.Add(BelbetraGearClock.Chest(at));
          else if (kind == "cargo") picked.Add(Cargo());
          else picked.Add(inDungeon ? Dungeon(kind) : Land(kind, Heightmap.FindBiome(at)));
        }
      }
      catch (Exception e) { BelbetraPlugin.Log.LogError("BELBETRA key clock (draw) failed: " + e); }
      var reply = new ZPackage();
      reply.Write(uid);
      reply.Write(at);
      // Null draws are dropped, so a miss arrives as an empty string.
      reply.Write(String.Join(",", picked.Where(k => !string.IsNullOrEmpty(k)).ToArray()));
      ZRoutedRpc.instance.InvokeRoutedRPC(sender, "BELBETRA_RollReply", reply);
    }

    internal static void OnRollReply(long sender, ZPackage pkg)
    {
      ZDOID uid = pkg.ReadZDOID();
      Vector3 at = pkg.ReadVector3();
      string prefab = pkg.ReadString();
      // An empty reply means nothing was drawn.
      if (prefab.Length == 0 || ObjectDB.instance == null) return;
      GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(uid) : null;
      ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
      Container container = view != null && view.IsValid() ? view.GetComponent<Container>() : null;
      foreach (string one in prefab.Split(','))
      {
      GameObject item = ObjectDB.instance.GetItemPrefab(one);
      if (item == null) continue;
      var inventory = container != null ? container.GetInventory() : null;
      // Items go into the container when it is loaded here and has room; otherwise they are
      // spawned one unit above the stored position.
      if (inventory != null && inventory.CanAddItem(item, 1))
      {
        view.ClaimOwnership();
        inventory.AddItem(item, 1);
      }
      else UnityEngine.Object.Instantiate(item, at + Vector3.up, Quaternion.identity);
      }
    }

    /// <summary>
    /// owed is compared on the server with the keys already found.
    /// </summary>
    internal static void AskCwanyKey(int owed)
    {
      if (ZRoutedRpc.instance == null) return;
      var pkg = new ZPackage();
      pkg.Write(owed);
      pkg.Write(UnityEngine.Random.value);
      ZRoutedRpc.instance.InvokeRoutedRPC("BELBETRA_CwanyKey", pkg);
    }

    internal static void OnCwanyKey(long sender, ZPackage pkg)
    {
      if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
      int owed = pkg.ReadInt();
      pkg.ReadSingle();
      float roll = UnityEngine.Random.value;
      string key = null;
      try
      {
        // The player gets a key when the world has fewer keys than owed, or otherwise by
        // KeyChance3 percent; Give then hands out a missing key or a spare.
        if (Found < owed || roll < BelbetraBunch.KeyChance3.Value / 100f) key = Give("Cwanytyp");
      }
      catch (Exception e) { BelbetraPlugin.Log.LogError("BELBETRA key clock (Cwanytyp) failed: " + e); }
      var reply = new ZPackage();
      // An empty string tells the asker nothing was given.
      reply.Write(key ?? "");
      ZRoutedRpc.instance.InvokeRoutedRPC(sender, "BELBETRA_CwanyKeyReply", reply);
    }

    internal static void OnCwanyKeyReply(long sender, ZPackage pkg)
    {
      string prefab = pkg.ReadString();
      Player player = Player.m_localPlayer;
      if (prefab.Length == 0 || player == null || ObjectDB.instance == null) return;
      GameObject item = ObjectDB.instance.GetItemPrefab(prefab);
      if (item == null) return;
      Inventory inventory = player.GetInventory();
      // A full inventory drops the key one unit ahead and above the player.
      if (inventory.CanAddItem(item, 1)) inventory.AddItem(item, 1);
      else UnityEngine.Object.Instantiate(item, player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity);
      player.Message(MessageHud.MessageType.TopLeft, "Cwanytyp: " + Localization.instance.Localize(item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name), 0, null, false);
    }

    /// <summary>
    /// Uids of containers already drawn on this server, used by OnRoll.
    /// </summary>
    private static readonly HashSet<ZDOID> drawn = new HashSet<ZDOID>();

    [HarmonyPatch(typeof(Container), "RPC_OpenResponse")]
    internal static class OpenPatch
    {
      private static void Prefix(Container __instance, bool granted)
      {
        // Only a granted open asks for a roll, before the game handles the response.
        if (granted) try { BelbetraKeyClock.RequestRoll(__instance); } catch (Exception e) { BelbetraPlugin.Log.LogError("BELBETRA key clock (open) failed: " + e); }
      }
    }

    [HarmonyPatch(typeof(Container), "OnDestroyed")]
    internal static class DestroyedPatch
    {
      private static void Prefix(Container __instance)
      {
        ZNetView view = __instance.GetComponent<ZNetView>();
        // Only the owner of a valid view asks for a roll when a container is destroyed.
        if (view == null || !view.IsValid() || !view.IsOwner()) return;
        try { BelbetraKeyClock.RequestRoll(__instance); } catch (Exception e) { BelbetraPlugin.Log.LogError("BELBETRA key clock (smashed) failed: " + e); }
      }
    }
  }
}
