/*
 * Builds the mod's workbench recipes from the live prefabs and hands them to the game. Build must
 * run with the ZNetScene before Register can add anything to an ObjectDB, and In counts how many
 * built recipes an ObjectDB holds, for comparison with Expected. Each recipe keeps trigger items,
 * and a Harmony postfix on Player.HaveRequirements makes a recipe discoverable once the player
 * knows any of its trigger materials. The backpack chain runs from level 1 to 4, each tier
 * consuming the one before plus powders. Different colour choices give several recipes for the
 * same backpack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ChildrenOfTheAncientHeart
{
    // BELBETRA's own workbench recipes: the powder colours and four levels of backpack.
    internal static class BelbetraRecipes
    {
        /// <summary>
        /// Every recipe from the last Build, in creation order. The order also numbers the recipe
        /// names.
        /// </summary>
        private static readonly List<Recipe> all = new List<Recipe>();
        /// <summary>
        /// Per recipe, the item prefabs whose discovery unlocks it.
        /// </summary>
        private static readonly Dictionary<Recipe, string[]> triggers = new Dictionary<Recipe, string[]>();

        // The number of recipes Build makes.
        internal const int Expected = 11;

        /// <summary>
        /// Counts built recipes present in db. After a full Build and Register this is 11: three
        /// powders, one, three, three and one backpacks.
        /// </summary>
        internal static int In(ObjectDB db)
        {
            return all.Count(r => r != null && db.m_recipes.Contains(r));
        }

        private static Tuple<string, int> Need(string prefab, int amount)
        {
            return Tuple.Create(prefab, amount);
        }

        /// <summary>
        /// Builds one recipe, or none if the result or any ingredient is not an item prefab in the
        /// scene. A skipped recipe is only logged, so all ends up shorter than Expected.
        /// </summary>
        private static void Make(ZNetScene scene, CraftingStation station, string result, int level, string[] trigger, params Tuple<string, int>[] needs)
        {
            var resultPrefab = scene.GetPrefab(result);
            var resultItem = resultPrefab != null ? resultPrefab.GetComponent<ItemDrop>() : null;
            if (resultItem == null) { BelbetraPlugin.Log.LogWarning("BELBETRA recipe: " + result + " does not exist, its recipe is left out."); return; }

            var resources = new List<Piece.Requirement>();
            foreach (var need in needs)
            {
                var prefab = scene.GetPrefab(need.Item1);
                var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // One missing ingredient drops the whole recipe; it is never made with fewer
                // inputs.
                if (item == null) { BelbetraPlugin.Log.LogWarning("BELBETRA recipe " + result + ": " + need.Item1 + " does not exist, the recipe is left out."); return; }
                resources.Add(new Piece.Requirement { m_resItem = item, m_amount = need.Item2, m_recover = false });
            }

            var recipe = ScriptableObject.CreateInstance<Recipe>();
            // The index keeps names unique, since several recipes share one result. With nothing
            // skipped, the three level-2 backpack recipes get indices 4, 5 and 6.
            recipe.name = "Recipe_" + result + "_" + all.Count;
            recipe.m_item = resultItem;
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            recipe.m_craftingStation = station;
            recipe.m_minStationLevel = level;
            recipe.m_resources = resources.ToArray();

            all.Add(recipe);
            triggers[recipe] = trigger;
        }

        // Built once the real prefabs are known, registered into ObjectDB whenever it is (re)initialised.
        internal static void Build(ZNetScene scene)
        {
            // Starts from empty so a repeated Build does not stack duplicates.
            all.Clear();
            triggers.Clear();

            var workbench = scene.GetPrefab("piece_workbench");
            var bench = workbench != null ? workbench.GetComponent<CraftingStation>() : null;
            if (bench == null) { BelbetraPlugin.Log.LogWarning("BELBETRA recipes: the workbench was not found, no recipes."); return; }

            var key = "BELBETRA_EmberforgeKey";
            var emerald = "BELBETRA_EmeraldCrystal";
            var aegis = "BELBETRA_FrostpeakAegis";
            var blue = "BELBETRA_PowderBlue";
            var green = "BELBETRA_PowderGreen";
            var red = "BELBETRA_PowderRed";
            var scraps = "BELBETRA_LeatherScraps";
            var thread = "BELBETRA_Thread";

            // Each powder takes five Crystal, one mod item that also unlocks it, and a third
            // ingredient, at workbench level 4.
            Make(scene, bench, green, 4, new[] { emerald },
                Need("Crystal", 5), Need(emerald, 1), Need("Guck", 5));

            Make(scene, bench, blue, 4, new[] { aegis },
                Need("Crystal", 5), Need(aegis, 1), Need("GreydwarfEye", 20));

            Make(scene, bench, red, 4, new[] { key },
                Need("Crystal", 5), Need(key, 1), Need("SurtlingCore", 10));

            var bag1 = "BELBETRA_Backpack1";
            var bag2 = "BELBETRA_Backpack2";
            var bag3 = "BELBETRA_Backpack3";
            var bag4 = "BELBETRA_Backpack4";

            Make(scene, bench, bag1, 3, new[] { thread, scraps },
                Need(scraps, 20), Need("DeerHide", 10),
                Need(thread, 10), Need("Thistle", 5));

            // One recipe per powder colour.
            foreach (var powder in new[] { blue, green, red })
            {
                Make(scene, bench, bag2, 4, new[] { bag1 },
                    Need(bag1, 1), Need(scraps, 15), Need(thread, 10), Need(powder, 1));
            }

            // One recipe per pair of colours.
            foreach (var pair in new[] { new[] { blue, red }, new[] { blue, green }, new[] { red, green } })
            {
                // The three unordered pairs cover every two-colour choice, so any two powders make
                // level 3.
                Make(scene, bench, bag3, 4, new[] { bag2 },
                    Need(bag2, 1), Need(scraps, 20), Need(thread, 15), Need(pair[0], 1), Need(pair[1], 1));
            }

            // Level 4 needs all three powders and workbench level 5.
            Make(scene, bench, bag4, 5, new[] { bag3 },
                Need(bag3, 1), Need(scraps, 25), Need(thread, 20),
                Need(blue, 1), Need(green, 1), Need(red, 1));

            BelbetraPlugin.Log.LogDebug("BELBETRA recipes: " + all.Count + " workbench recipes built.");
        }

        /// <summary>
        /// Safe to call again on a reinitialised ObjectDB; recipes already present are not added
        /// twice, and those of an earlier world (their item gone) not at all.
        /// </summary>
        internal static void Register(ObjectDB db)
        {
            // Does nothing before Build has produced recipes.
            if (db == null || db.m_recipes == null || all.Count == 0) return;
            foreach (var recipe in all)
            {
                if (recipe != null && recipe.m_item != null && !db.m_recipes.Contains(recipe)) db.m_recipes.Add(recipe);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) })]
        internal static class UnlockPatch
        {
            // Only turns a false result into true, only when discover is set, and only for recipes
            // this class built. The first trigger the player knows as a material is enough; for
            // example, knowing BELBETRA_Thread alone unlocks the level-1 backpack.
            private static void Postfix(Player __instance, Recipe recipe, bool discover, ref bool __result)
            {
                string[] trigger;
                if (__result || !discover || recipe == null || ObjectDB.instance == null || !triggers.TryGetValue(recipe, out trigger)) return;
                foreach (var prefab in trigger)
                {
                    var item = ObjectDB.instance.GetItemPrefab(prefab);
                    var drop = item != null ? item.GetComponent<ItemDrop>() : null;
                    if (drop != null && __instance.IsMaterialKnown(drop.m_itemData.m_shared.m_name)) { __result = true; return; }
                }
            }
        }
    }
}
