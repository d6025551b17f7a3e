/*
 * Fills a chest once with treasure and keeps its state in the chest's ZDO, so every client agrees
 * on it. Start strips the beacons and then polls Fill every second. For chests that are not cargo,
 * it also polls Fit every second, starting after half a second. Fill picks a biome, marks the
 * chest as treasure, fills it with a fallback, and sets the filled flag. It refills a filled chest
 * found empty before its key roll. It destroys cargo once emptied. Fit sinks a buried chest below
 * the surrounding ground once. A Harmony prefix lets only player hits damage these chests.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ChildrenOfTheAncientHeart
{
    public sealed class BelbetraTreasureChest : MonoBehaviour
    {
        /// <summary>
        /// "cargo" chests skip Fit, always use the Ocean biome, keep polling Fill after filling and
        /// are destroyed once emptied; any other value is only passed on to the fill routines.
        /// </summary>
        public string Kind;

        /// <summary>
        /// Counts Fit calls; with the 1 s repeat, Fit gives up after about 40 seconds.
        /// </summary>
        private int fitTries;
        /// <summary>
        /// Consecutive Fill ticks on which a filled, unrolled chest was seen empty; any other
        /// outcome resets it.
        /// </summary>
        private int emptyTicks;

        /// <summary>
        /// ZDO flag set once Fit has finished, so a reload or a new owner never sinks the chest a
        /// second time.
        /// </summary>
        private const string FitKey = "belbetra_t_fit";

        private void Start()
        {
            ZNetView nview = GetComponent<ZNetView>();
            Container container = GetComponent<Container>();
            // Without a valid view or a container nothing is scheduled and the component stays
            // idle.
            if (nview == null || container == null || !nview.IsValid())
                return;
            ZDO zdo = nview.GetZDO();
            Beacons(zdo);
            // Fill runs once at once and then keeps repeating, because it returns early while this
            // client is not the owner or ObjectDB is not ready.
            Fill();
            InvokeRepeating("Fill", 1f, 1f);
            if (Kind != "cargo")
                InvokeRepeating("Fit", 0.5f, 1f);
        }

        // Sinks a buried chest until its top sits just below the ground around it.
        private void Fit()
        {
            ZNetView nview = GetComponent<ZNetView>();
            // Pre-increment: calls 1 to 40 do work, and the 41st cancels.
            if (nview == null || !nview.IsValid() || ++fitTries > 40)
            {
                CancelInvoke("Fit");
                return;
            }
            ZDO zdo = nview.GetZDO();
            int buried = zdo.GetInt("belbetra_t_buried", -1);
            // A stored 1 means buried and 0 means not buried. When the flag is unset (-1), a
            // treasure chest counts as buried unless Fill gave it biome -1.
            bool isBuried = buried == 1
                || (buried < 0 && zdo.GetInt("belbetra_treasure", 0) == 1 && zdo.GetInt("belbetra_t_biome", 0) != -1);
            // Chests above 3000 m are never fitted; Fill also gives them biome -1.
            if (!isBuried || zdo.GetInt(FitKey, 0) == 1 || transform.position.y > 3000f)
            {
                CancelInvoke("Fit");
                return;
            }
            // Non-owners keep polling without cancelling, so a client that gains ownership within
            // the 40 tries can still do the fit.
            if (!nview.IsOwner())
                return;

            Vector3 pos = transform.position;
            float ground = float.MinValue;
            float terrainRay = float.MinValue;
            int samples = 0;
            // Samples the centre and four points 0.9 m out along x and z.
            Vector3[] offsets =
            {
                Vector3.zero,
                new Vector3(0.9f, 0f, 0f),
                new Vector3(-0.9f, 0f, 0f),
                new Vector3(0f, 0f, 0.9f),
                new Vector3(0f, 0f, -0.9f)
            };
            foreach (Vector3 offset in offsets)
            {
                float height;
                // Only heightmap hits count as samples; ground keeps the highest height found.
                if (Heightmap.GetHeight(pos + offset, out height))
                {
                    ground = Mathf.Max(ground, height);
                    samples++;
                }
                // The ground ray starts at y -9999. That value also stands in when there is no
                // ZoneSystem, and the > -9000 check filters it out. A ray can raise ground but
                // never adds a sample.
                float rayHeight = ZoneSystem.instance != null
                    ? ZoneSystem.instance.GetGroundHeight(new Vector3(pos.x + offset.x, -9999f, pos.z + offset.z))
                    : -9999f;
                if (rayHeight > -9000f)
                {
                    terrainRay = Mathf.Max(terrainRay, rayHeight);
                    ground = Mathf.Max(ground, rayHeight);
                }
            }
            // All five heightmap samples are required; otherwise Fit retries next tick, and the
            // retry uses up one of the 40 tries.
            if (samples < 5)
                return;

            float top = pos.y + BelbetraTreasure.ChestHeight(Utils.GetPrefabName(gameObject));
            float limit = ground - 0.3f;
            BelbetraPlugin.Log.LogInfo("BELBETRA treasure: chest at y " + pos.y.ToString("F2") + ", top " + top.ToString("F2")
                + ", ground " + ground.ToString("F2")
                + (terrainRay > float.MinValue ? " (terrain ray " + terrainRay.ToString("F2") + ")" : " (no terrain ray)") + ".");
            if (top > limit)
            {
                // Sinks the chest at most 3 m. Example: y 10, chest height 1 and ground 10.5 give
                // top 11 and limit 10.2, so it sinks 0.8 m to y 9.2. A chest needing 5 m sinks
                // only 3 m and is then marked as fitted.
                float sink = Mathf.Min(top - limit, 3f);
                Vector3 sunk = new Vector3(pos.x, pos.y - sink, pos.z);
                // The ZDO and the transform are both moved, so other clients and this one agree on
                // the position.
                zdo.SetPosition(sunk);
                transform.position = sunk;
                BelbetraPlugin.Log.LogInfo("BELBETRA treasure: a buried chest stood " + (top - ground).ToString("F2")
                    + " m above the ground, sunk by " + sink.ToString("F2") + " m.");
            }
            // Marked as done even when no sinking was needed.
            zdo.Set(FitKey, 1);
            CancelInvoke("Fit");
        }

        // Only buried treasure keeps its beacons.
        private void Beacons(ZDO zdo)
        {
            int buried = zdo.GetInt("belbetra_t_buried", -1);
            // Cargo returns before any check, so cargo chests keep their beacons.
            if (Kind == "cargo")
                return;
            // This runs before Fill marks the chest as treasure. A new chest without belbetra_t_buried
            // = 1 loses its beacons.
            if (buried == 0
                || (buried < 0 && (zdo.GetInt("belbetra_treasure", 0) != 1 || zdo.GetInt("belbetra_t_biome", 0) == -1)))
            {
                // Removes every Beacon component on the chest.
                foreach (Beacon beacon in GetComponents<Beacon>())
                    Destroy(beacon);
            }
        }

        private void Fill()
        {
            ZNetView nview = GetComponent<ZNetView>();
            Container container = GetComponent<Container>();
            // A missing view or container stops the polling for good.
            if (nview == null || container == null || !nview.IsValid())
            {
                CancelInvoke("Fill");
                return;
            }
            ZDO zdo = nview.GetZDO();
            if (zdo.GetBool("belbetra_t_filled", false))
            {
                bool keyRolled = zdo.GetBool("belbetra_t_keyroll", false);
                Inventory contents = container.GetInventory();
                // A refill needs all of these: no key roll, an empty inventory, ownership and a
                // loaded ObjectDB.
                if (!keyRolled && contents != null && contents.NrOfItems() == 0 && nview.IsOwner() && ObjectDB.instance != null)
                {
                    // The chest must be seen empty on 4 ticks in a row. On the 4th tick the filled
                    // flag is cleared, and control falls through to the fill code below in the
                    // same call.
                    if (++emptyTicks < 4)
                        return;
                    BelbetraPlugin.Log.LogWarning("BELBETRA treasure: a " + Kind + " chest that was never opened was empty; it is filled again.");
                    zdo.Set("belbetra_t_filled", false);
                    emptyTicks = 0;
                }
                else
                {
                    emptyTicks = 0;
                    // Once filled, chests that are not cargo stop polling here on every client,
                    // owner or not.
                    if (Kind != "cargo")
                    {
                        CancelInvoke("Fill");
                        return;
                    }
                    // Emptied cargo disappears.
                    if (keyRolled && nview.IsOwner() && !container.IsInUse() && contents != null && contents.NrOfItems() == 0)
                    {
                        CancelInvoke("Fill");
                        nview.Destroy();
                    }
                    return;
                }
            }
            // The unfilled path leaves polling active, so a client that is not ready yet simply
            // retries next tick.
            if (!nview.IsOwner() || ObjectDB.instance == null)
                return;
            Inventory inventory = container.GetInventory();
            if (inventory == null)
                return;
            // Chests that are not cargo get exactly one fill attempt; cargo keeps polling so it
            // can detect being emptied.
            if (Kind != "cargo")
                CancelInvoke("Fill");

            int biome;
            if (zdo.GetInt("belbetra_treasure", 0) == 1)
            {
                // Reuses the stored biome, defaulting to Meadows.
                biome = zdo.GetInt("belbetra_t_biome", (int)Heightmap.Biome.Meadows);
            }
            else
            {
                // The biome is -1 above 3000 m. Otherwise it comes from the world generator, or is
                // Meadows when there is none. Both flags are written before filling, so Beacons
                // and Fit see a treasure chest on later loads.
                biome = transform.position.y > 3000f
                    ? -1
                    : WorldGenerator.instance != null
                        ? (int)WorldGenerator.instance.GetBiome(transform.position)
                        : (int)Heightmap.Biome.Meadows;
                if (Kind == "cargo")
                    biome = (int)Heightmap.Biome.Ocean;
                zdo.Set("belbetra_treasure", 1);
                zdo.Set("belbetra_t_biome", biome);
            }
            try
            {
                BelbetraTreasure.Fill(inventory, Kind, biome, zdo.GetInt("belbetra_t_key", -1));
            }
            catch (Exception e)
            {
                BelbetraPlugin.Log.LogError("BELBETRA treasure fill failed (" + Kind + "): " + e);
            }
            // If Fill threw or added nothing, the fallback fills the chest instead.
            if (inventory.NrOfItems() == 0)
                BelbetraTreasure.FillFallback(inventory, Kind, biome);
            // Set even if the fallback added nothing; the empty check above then triggers a refill
            // later.
            zdo.Set("belbetra_t_filled", true);
        }
    }

    internal static class TreasurePatches
    {
        // Treasure chests can only be broken by players.
        [HarmonyPatch(typeof(Destructible), "RPC_Damage")]
        internal static class DamagePatch
        {
            /// <summary>
            /// Returning false skips the original RPC_Damage, so hits without an attacker, or with
            /// one that is not a player, are dropped. Destructibles that are not treasure chests
            /// run unchanged.
            /// </summary>
            private static bool Prefix(Destructible __instance, HitData hit)
            {
                if (__instance.GetComponent<BelbetraTreasureChest>() == null)
                    return true;
                Character attacker = hit != null ? hit.GetAttacker() : null;
                return attacker != null && attacker.IsPlayer();
            }
        }
    }
}
