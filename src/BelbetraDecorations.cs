using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ChildrenOfTheAncientHeart
{
    /// <summary>
    /// Stone carvings of the dungeon's soldiers, built with the hammer and paid for in
    /// stone. They become known once the letter item is known.
    /// </summary>
    internal static class BelbetraDecorations
    {
        /// <summary>Stone a carving costs.</summary>
        private const int StoneCost = 50;
        /// <summary>Prefab prefix, unique to the mod so the unlock can tell them from other pieces.</summary>
        private const string Prefix = "BELBETRA_Deco_";

        /// <summary>Prefab name for a carving's key, with the key's first letter capitalised (BELBETRA_Deco_Claw).</summary>
        internal static string PrefabName(string key) => Prefix + char.ToUpperInvariant(key[0]) + key.Substring(1);

        /// <summary>
        /// One carving's identity and display: the key also names its mesh, its
        /// texture files and its prefab (via PrefabName), so nothing else has to
        /// repeat the spellings.
        /// </summary>
        private struct Kind
        {
            public string Key, Name;
            public Kind(string key, string name) { Key = key; Name = name; }
        }

        /// <summary>Claw, warden, viking, titan, sentinel - one carving each.</summary>
        private static readonly Kind[] Kinds =
        {
            new Kind("claw", "Stoneclaw Colossus"),
            new Kind("warden", "Fallen Stone Warden"),
            new Kind("viking", "Stonebound Viking"),
            new Kind("titan", "Fallen Stone Titan"),
            new Kind("sentinel", "Silent Sentinel"),
        };

        /// <summary>A carving is known exactly when the letter item is known.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Piece), typeof(Player.RequirementMode))]
        internal static class UnlockPatch
        {
            private static void Postfix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
            {
                // Only the known check is changed, and only for this mod's carvings; other pieces
                // and modes keep the game's own answer.
                if (mode != Player.RequirementMode.IsKnown || piece == null || ObjectDB.instance == null) return;
                if (!piece.gameObject.name.StartsWith(Prefix, StringComparison.Ordinal)) return;
                GameObject letter = ObjectDB.instance.GetItemPrefab("BELBETRA_Letter");
                ItemDrop letterItem = letter != null ? letter.GetComponent<ItemDrop>() : null;
                // If the letter prefab is absent the carvings stay unknown.
                __result = letterItem != null && __instance.IsMaterialKnown(letterItem.m_itemData.m_shared.m_name);
            }
        }

        /// <summary>Registers every carving as a hammer piece, made from the soldiers' materials and paid for in stone.</summary>
        internal static void Register(ZNetScene scene, GameObject storage, GameObject source, int layer, PieceTable table)
        {
            GameObject golem = scene.GetPrefab("StoneGolem"), jotun = StoneSoldier.Need(scene, "JotunWarrior");
            GameObject stone = scene.GetPrefab("Stone");
            ItemDrop stoneItem = stone != null ? stone.GetComponent<ItemDrop>() : null;
            // Drop carvings already in the table, and empty entries, before adding them again.
            if (table != null) table.m_pieces.RemoveAll(p => p == null || p.name.StartsWith(Prefix, StringComparison.Ordinal));
            foreach (Kind kind in Kinds)
            {
                Material material = StoneSoldier.CreateMaterial(golem, jotun, "deco_" + kind.Key + ".jpg", "deco_" + kind.Key + "_n.jpg", true);
                material.name = "BELBETRA carving " + kind.Key;
                BelbetraAltars.AddPiece(scene, storage, source, layer, table, PrefabName(kind.Key), kind.Name,
                    "deco_" + kind.Key + ".bin", "deco_" + kind.Key + "_icon.png", material, false, true);
                GameObject prefab = scene.GetPrefab(PrefabName(kind.Key));
                // This relies on AddPiece having registered the prefab with a Piece component
                // under this name.
                Piece piece = prefab.GetComponent<Piece>();
                piece.m_description = "A carving from the cave of Renrarel.";
                // Without the stone prefab the carving is free to build, with no requirements.
                piece.m_resources = stoneItem != null ? new[] { new Piece.Requirement { m_resItem = stoneItem, m_amount = StoneCost, m_recover = true } } : new Piece.Requirement[0];
            }
            BelbetraPlugin.Log.LogDebug("BELBETRA carvings registered: " + string.Join(", ", Kinds.Select(k => PrefabName(k.Key))) + (table != null ? " (hammer, Misc tab, after the letter)." : " (no hammer table found)."));
        }
    }
}
