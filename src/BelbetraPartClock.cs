/*
 * Decides, each time an ancient chest or ocean cargo is opened, whether it yields the lever, the
 * cogwheel, oil or nothing, and keeps each world's progress in one global key. Init must run
 * first, since every other method reads the bound settings. Ancient and Cargo get the saved state
 * from Read, then go through TooEarly and Missing, which picks the lacking part and saves it
 * through Write. Only Cargo applies the boss key, the rising chance per miss and the oil roll.
 */
using System;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace ChildrenOfTheAncientHeart;

// The mechanism's parts are the lever and the cogwheel, found one after the other in random order. Ancient chests
// and cargo crates or barrels from the ocean's wrecks can hold the part the world still lacks; once both are found
// they hold oil instead. The state is saved as a global key: the parts found (mask 1 = lever found, 2 = cogwheel,
// 3 = everything), the misses in a row, the day of the last find.
internal static class BelbetraPartClock {
    // "mask:misses:lastFoundDay" - kept in the world's global keys.
    private const string Key = "belbetra_partclock";

    private static ConfigEntry<string> boss;
    private static ConfigEntry<string> steps;
    private static ConfigEntry<float> oilChance;
    private static ConfigEntry<int> firstPartDay;
    private static ConfigEntry<int> partGapDays;

    /// <summary>
    /// Falls back to day 0 when there is no environment manager, so a world with no part yet stays
    /// too early while FirstPartDay is above 0.
    /// </summary>
    private static int Today => EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;

    internal static void Init(ConfigFile config) {
        firstPartDay = config.Bind("Treasure.Parts", "FirstPartDay", 24, "No chest or cargo holds the lever or the cogwheel before this world day.");
        partGapDays = config.Bind("Treasure.Parts", "PartGapDays", 8, "After the first part has been found the second is not to be had before this many days have passed: with 24 and 8, day 24 and day 32 at the earliest.");
        boss = config.Bind("Treasure.Parts", "PartBoss", "defeated_bonemass", "World key (boss) the ocean's cargo waits for before it holds parts of the mechanism. Empty = none.");
        steps = config.Bind("Treasure.Parts", "PartChanceSteps", "25,50,75,100", "Chance [%] that a cargo crate or barrel holds the lever or cogwheel the world still lacks: first one opened, second, ...");
        oilChance = config.Bind("Treasure.Parts", "CargoOilChance", 25f, "Chance [%] of oil in a cargo crate or barrel once the world has both lever and cogwheel.");
    }

    private static void Read(out int mask, out int misses, out int lastDay) {
        mask = 0;
        misses = 0;
        lastDay = 0;
        // A missing manager, an absent key or an empty value all read as a fresh world: no parts,
        // no misses, day 0.
        if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(Key, out string v) || string.IsNullOrEmpty(v)) {
            return;
        }
        string[] p = v.Split(':');
        // Only two or three fields are accepted; with two, the day of the last find stays 0.
        if (p.Length != 2 && p.Length != 3) {
            return;
        }
        // A field that fails to parse stays 0, and the mask is then cut to its two low bits.
        int.TryParse(p[0], out mask);
        int.TryParse(p[1], out misses);
        if (p.Length == 3) {
            int.TryParse(p[2], out lastDay);
        }
        mask &= 3;
    }

    private static void Write(int mask, int misses, int lastDay) {
        ZoneSystem.instance.SetGlobalKey(Key + " " + mask + ":" + misses + ":" + lastDay);
    }

    private static bool TooEarly(int mask, int lastDay) {
        // With nothing found, the gate is FirstPartDay; with one part found, it is the last find
        // plus PartGapDays. For example, a lever found on day 27 with a gap of 8 makes the
        // cogwheel available from day 35.
        return mask != 3 && Today < (mask == 0 ? firstPartDay.Value : lastDay + partGapDays.Value);
    }

    private static string Missing(int mask, int misses, int lastDay, string from) {
        if (mask == 3 || TooEarly(mask, lastDay)) {
            return null;
        }

        // With mask 1 this always gives the cogwheel, with mask 2 the lever, and with mask 0 a
        // coin flip decides.
        bool lever = (mask & 1) == 0 && ((mask & 2) != 0 || UnityEngine.Random.value < 0.5f);
        // Saving here resets the miss streak and stamps today, which starts the gap before the
        // second part.
        Write(mask | (lever ? 1 : 2), 0, Today);
        string prefab = lever ? "BELBETRA_Lever" : "BELBETRA_Gear";
        BelbetraPlugin.Log.LogInfo("BELBETRA part clock: " + prefab + " found in " + from + ".");
        return prefab;
    }

    internal static string Ancient() {
        Read(out int mask, out int misses, out int lastDay);
        // Ancient chests skip the boss gate and the chance steps, so once past the day gate they
        // always hold the missing part.
        return mask == 3 ? "BELBETRA_Oil" : Missing(mask, misses, lastDay, "an ancient chest");
    }

    // null = nothing here; otherwise what the cargo item holds.
    internal static string Cargo() {
        string b = boss.Value.Trim();
        // An unmet boss key blocks both parts and oil, and leaves the saved misses untouched.
        if (b.Length > 0 && !ZoneSystem.instance.GetGlobalKey(b)) {
            return null;
        }

        Read(out int mask, out int misses, out int lastDay);
        if (mask == 3) {
            return UnityEngine.Random.value * 100f < oilChance.Value ? "BELBETRA_Oil" : null;
        }

        if (TooEarly(mask, lastDay)) {
            return null;
        }

        // Entries that don't parse count as 100 percent.
        float[] stepChances = steps.Value.Split(',').Select(p => float.TryParse(p.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : 100f).ToArray();
        // The miss count picks the step and is clamped to the last one. With 25,50,75,100, the
        // first cargo after a find has a 25 percent chance, and the fourth and every later one has
        // 100. A failed roll stores one more miss.
        if (stepChances.Length > 0 && UnityEngine.Random.value * 100f >= stepChances[Mathf.Min(misses, stepChances.Length - 1)]) {
            Write(mask, misses + 1, lastDay);
            return null;
        }

        return Missing(mask, misses, lastDay, "lost cargo");
    }

    internal static string Report() {
        Read(out int mask, out int misses, out _);
        return "Mechanism parts found in this world: lever " + ((mask & 1) != 0 ? "yes" : "no") + ", cogwheel " + ((mask & 2) != 0 ? "yes" : "no") + " (cargo opened without one since: " + misses + ").";
    }

    /// <summary>
    /// Removing the key makes the next Read see a fresh world.
    /// </summary>
    internal static void Reset() {
        if (ZoneSystem.instance != null) {
            ZoneSystem.instance.RemoveGlobalKey(Key);
        }
    }
}
