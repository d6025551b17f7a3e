// Stand-in for the game's Recipe, Piece, PieceTable and CraftingStation data (own code, written from the plug-in's callers).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, All }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public static List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category = PieceCategory.Misc;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public bool m_allowedInDungeons;
    public bool m_groundOnly;
    public bool m_groundPiece;
    public bool m_cultivatedGroundOnly;
    public bool m_waterPiece;
    public bool m_notOnWood;
    public bool m_notOnTiltingSurface;
    public bool m_inCeilingOnly;
    public bool m_notOnFloor;
    public bool m_onlyInTeleportArea;
    public Heightmap.Biome m_onlyInBiome;
    public bool m_clipGround;
    public bool m_clipEverything;
    public bool m_noClipping;
    public int m_comfort;
    public bool m_canBeRemoved = true;
    public bool m_primaryTarget;
    public bool m_randomTarget = true;

    public void Awake() { s_allPieces.Add(this); }
    public void OnDestroy() { s_allPieces.Remove(this); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsPriorityTarget() => m_primaryTarget;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsRandomTarget() => m_randomTarget;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBeRemoved() => m_canBeRemoved;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public float m_rangeBuild = 10f;
    public int m_level = 1;

    /// <summary>
    /// Returns the stored level alone. In the game, a crafting station's level also rises with each
    /// extension connected to it.
    /// </summary>
    public int GetLevel() => m_level;

    // The station of that name within its build range of point, if any.
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation station in UnityEngine.Object.FindObjectsByType<CraftingStation>(FindObjectsSortMode.None))
        {
            if (station.m_name == name && Vector3.Distance(station.transform.position, point) <= station.m_rangeBuild) return station;
        }
        return null;
    }
}
