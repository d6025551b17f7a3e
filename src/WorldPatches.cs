/*
 * Harmony patches that route terrain, building, targeting, dungeon generation, the location title
 * and the forced environment through BelbetraCastle and BelbetraDungeon. The castle patches
 * reshape heights before terrain modifiers run and mark castle ground as clear or unbuildable.
 * They also stop wear, damage and removal of protected pieces, and hide scenery from enemy
 * targeting. The dungeon patches can replace room placement, lift nav tiles, fix the seed, keep
 * one title on a single line, override the forced environment and hand new ZNetViews over while
 * capturing. Most postfixes move a boolean in one direction only.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace ChildrenOfTheAncientHeart
{
    internal static class CastlePatches
    {
        [HarmonyPatch(typeof(Heightmap), "ApplyModifiers")]
        internal static class HeightPatch
        {
            /// <summary>
            /// Runs before the vanilla modifiers, so Shape edits the raw height list and paint
            /// mask. An exception goes to ShapeFailed instead of stopping terrain generation.
            /// </summary>
            private static void Prefix(Heightmap __instance, List<float> ___m_heights, Texture2D ___m_paintMask)
            {
                try
                {
                    BelbetraCastle.Shape(__instance, ___m_heights, ___m_paintMask);
                }
                catch (Exception e)
                {
                    BelbetraCastle.ShapeFailed(e);
                }
            }
        }

        [HarmonyPatch(typeof(ZoneSystem), "InsideClearArea")]
        internal static class ClearAreaPatch
        {
            /// <summary>
            /// Only turns false into true; a true result is never cleared.
            /// </summary>
            private static void Postfix(Vector3 point, ref bool __result)
            {
                if (!__result && BelbetraCastle.Blocks(point))
                    __result = true;
            }
        }

        [HarmonyPatch(typeof(ZoneSystem), "GenerateLocationsIfNeeded")]
        internal static class NewWorldPatch
        {
            /// <summary>
            /// Called before each run of location generation.
            /// </summary>
            private static void Prefix(ZoneSystem __instance)
            {
                BelbetraCastle.WorldLoading(__instance);
            }
        }

        [HarmonyPatch(typeof(WearNTear), "UpdateWear")]
        internal static class WearPatch
        {
            /// <summary>
            /// Returning false skips UpdateWear entirely for castle pieces.
            /// </summary>
            private static bool Prefix(ZNetView ___m_nview)
            {
                return !BelbetraCastle.IsCastlePiece(___m_nview);
            }
        }

        [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
        internal static class DamagePatch
        {
            /// <summary>
            /// Protected pieces ignore the damage RPC from any source, players included.
            /// </summary>
            private static bool Prefix(ZNetView ___m_nview)
            {
                return !BelbetraCastle.Protected(___m_nview);
            }
        }

        [HarmonyPatch(typeof(Piece), "IsPriorityTarget")]
        internal static class PriorityTargetPatch
        {
            private static void Postfix(Piece __instance, ref bool __result)
            {
                // Scenery may still be hit, but is never chosen as a priority target or, below, a
                // random one.
                if (__result && BelbetraCastle.IsScenery(__instance))
                    __result = false;
            }
        }

        [HarmonyPatch(typeof(Piece), "IsRandomTarget")]
        internal static class RandomTargetPatch
        {
            private static void Postfix(Piece __instance, ref bool __result)
            {
                if (__result && BelbetraCastle.IsScenery(__instance))
                    __result = false;
            }
        }

        [HarmonyPatch(typeof(Location), "IsInsideNoBuildLocation")]
        internal static class NoBuildPatch
        {
            private static void Postfix(Vector3 point, ref bool __result)
            {
                // Only adds no-build areas; it never lifts existing ones.
                if (!__result && BelbetraCastle.NoBuild(point))
                    __result = true;
            }
        }

        [HarmonyPatch(typeof(Piece), "CanBeRemoved")]
        internal static class RemovePatch
        {
            private static void Postfix(Piece __instance, ref bool __result)
            {
                // Can only veto removal, never allow it.
                if (__result && BelbetraCastle.Protected(__instance.GetComponent<ZNetView>()))
                    __result = false;
            }
        }
    }

    internal static class DungeonPatches
    {
        [HarmonyPatch(typeof(DungeonGenerator), "GenerateRooms")]
        internal static class RoomsPatch
        {
            private static bool Prefix(DungeonGenerator __instance, ZoneSystem.SpawnMode mode)
            {
                // PlaceRooms decides whether the vanilla GenerateRooms runs: true lets it run,
                // false skips it.
                return BelbetraDungeon.PlaceRooms(__instance, mode);
            }
        }

        [HarmonyPatch(typeof(Pathfinding), "GetTilePos")]
        internal static class NavTilePatch
        {
            private static void Postfix(ref Vector3 __result)
            {
                // Applied to every tile position; NavLift alone decides how much, if any, each one
                // is raised.
                __result.y += BelbetraDungeon.NavLift(__result);
            }
        }

        // Our dungeon always builds the same layout.
        [HarmonyPatch(typeof(DungeonGenerator), "GetSeed")]
        internal static class SeedPatch
        {
            /// <summary>
            /// Dungeons that are not the mod's keep their vanilla seed.
            /// </summary>
            private static bool Prefix(DungeonGenerator __instance, ref int __result)
            {
                if (!BelbetraDungeon.IsOurs(__instance))
                    return true;
                __result = BelbetraDungeon.DesignSeed;
                return false;
            }
        }

        // Keeps the long location title on one line.
        [HarmonyPatch(typeof(MessageHud), "UpdateBiomeFound")]
        internal static class NamePatch
        {
            /// <summary>
            /// Remembers the last message instance handled, so each new biome message is adjusted
            /// once.
            /// </summary>
            private static GameObject lastMessage;

            private static void Postfix(GameObject ___m_biomeMsgInstance)
            {
                if (___m_biomeMsgInstance == null || ___m_biomeMsgInstance == lastMessage)
                    return;
                lastMessage = ___m_biomeMsgInstance;
                Transform title = Utils.FindChild(___m_biomeMsgInstance.transform, "Title", Utils.IterativeSearchType.DepthFirst);
                TMP_Text text = title != null ? title.GetComponent<TMP_Text>() : null;
                // Only this exact title is changed; other titles keep their wrapping.
                if (text == null || text.text != "Old Cultist Guildhall")
                    return;
                text.textWrappingMode = TextWrappingModes.NoWrap;
                text.overflowMode = TextOverflowModes.Overflow;
            }
        }

        [HarmonyPatch(typeof(EnvMan), "SetForceEnvironment")]
        internal static class EnvPatch
        {
            private static void Prefix(ref string env)
            {
                // While a forced environment is set, it replaces whatever name the caller passes.
                string forced = BelbetraDungeon.ForcedEnvironment;
                if (forced != null)
                    env = forced;
            }
        }

        [HarmonyPatch(typeof(ZNetView), "Awake")]
        internal static class CapturePatch
        {
            /// <summary>
            /// Every ZNetView that wakes while Capturing is reported.
            /// </summary>
            private static void Postfix(ZNetView __instance)
            {
                if (BelbetraDungeon.Capturing)
                    BelbetraDungeon.Captured(__instance);
            }
        }
    }
}
