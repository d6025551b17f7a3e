/*
 * Decides, on the server, whether a chest of the game in the Swamp, the Mountains, the Plains or
 * the Mistlands yields a cogwheel, and keeps the world's progress in one global key whose value is
 * "found:opened". Chest advances the count of chests opened before the first cogwheel and rolls
 * GearChance, with a certain cogwheel once that count reaches GearCertainChest. Read decodes the
 * stored value, falling back to a bit of the older key, and Report and Reset read or clear the
 * same keys. Init must run before Chest or Report, which read its config entries.
 */
using System;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ChildrenOfTheAncientHeart
{
  internal static class BelbetraGearClock
  {
    private const string Key = "belbetra_gearclock";    // "found:opened"
    private const string OldKey = "belbetra_partclock"; // earlier builds: derived from the held parts

    private static ConfigEntry<float> chance;
    private static ConfigEntry<int> certain;

    internal static void Init(ConfigFile config)
    {
      chance = config.Bind("Treasure.Parts", "GearChance", 5f, "Chance [%] that a chest of the game in the Swamp, the Mountains, the Plains or the Mistlands holds a cogwheel when first opened or smashed.");
      certain = config.Bind("Treasure.Parts", "GearCertainChest", 20, "Until the world has found its first cogwheel, this many-th such chest holds it for certain.");
    }

    private static void Read(out bool found, out int opened)
    {
      // With no zone system, or a key that does not split into exactly two fields, the world
      // counts as not found with zero chests opened.
      found = false; opened = 0;
      if (ZoneSystem.instance == null) return;
      string raw;
      int parts;
      if (ZoneSystem.instance.GetGlobalKey(Key, out raw) && !string.IsNullOrEmpty(raw))
      {
        var f = raw.Split(':');
        // A first field of "1" means found; the count stays 0 if it does not parse.
        if (f.Length == 2) { found = f[0] == "1"; Int32.TryParse(f[1], out opened); }
      }
      else if (ZoneSystem.instance.GetGlobalKey(OldKey, out raw) && !string.IsNullOrEmpty(raw)
        && Int32.TryParse(raw.Split(':')[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out parts))
        found = (parts & 2) != 0;
    }

    internal static string Chest(Vector3 at)
    {
      if (WorldGenerator.instance == null) return null;
      var biome = WorldGenerator.instance.GetBiome(at);
      if (biome != Heightmap.Biome.Swamp && biome != Heightmap.Biome.Mountain
        && biome != Heightmap.Biome.Plains && biome != Heightmap.Biome.Mistlands) return null;
      bool found; int opened;
      Read(out found, out opened);
      // The count only grows until the first cogwheel; after that it stays where it stopped and
      // the flat chance alone applies.
      if (!found) opened++;
      // With GearCertainChest 20, the 20th qualifying chest sees opened 19 become 20, so gear is
      // true even if the roll failed.
      bool gear = UnityEngine.Random.value * 100f < chance.Value || (!found && opened >= certain.Value);
      // Written before the result is returned, so a chest without a cogwheel still advances the
      // count; a chest that gives the first one stores "1:20".
      ZoneSystem.instance.SetGlobalKey(Key + " " + (found || gear ? "1" : "0") + ":" + opened);
      if (!gear) return null;
      BelbetraPlugin.Log.LogInfo("BELBETRA gear clock: a cogwheel in a chest of the game (" + biome + ")"
        + (found ? "." : ", the first one, in chest " + opened + "."));
      return "BELBETRA_Gear";
    }

    internal static string Report()
    {
      bool found; int opened;
      Read(out found, out opened);
      // Before the first cogwheel the count is shown; after it, only the flat chance.
      return "Cogwheel: " + (found
        ? "the world has found its first; every chest of the game in Swamp, Mountains, Plains, Mistlands has " + chance.Value + "%."
        : "not found yet; chests of the game opened in Swamp, Mountains, Plains, Mistlands: " + opened + " (certain in number " + certain.Value + ", " + chance.Value + "% each).");
    }

    internal static void Reset()
    {
      if (ZoneSystem.instance != null) { ZoneSystem.instance.RemoveGlobalKey(Key); ZoneSystem.instance.RemoveGlobalKey(OldKey); }
    }
  }
}
