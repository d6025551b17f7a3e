// Stand-in for the game's navigation (Pathfinding): every path is the straight line; own code, written from the plug-in's callers.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Pathfinding : MonoBehaviour
{
    public enum AgentType { None, Humanoid, TrollSize, HugeSize, HorseSize, HumanoidNoSwim, HumanoidAvoidWater, Fish, HumanoidBig, BigFish, GoblinBruteSize, HumanoidBigNoSwim, Abomination, SeekerQueen }

    public static Pathfinding instance;
    public float m_tileSize = 64f;

    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }

    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath = false, bool cleanup = true, bool havePath = false)
    {
        path.Clear();
        path.Add(from);
        path.Add(to);
        return true;
    }

    // The centre of the navigation tile holding a point.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetTilePos(AgentType type, Vector3 point)
        => new Vector3((Mathf.Floor(point.x / m_tileSize) + 0.5f) * m_tileSize, point.y, (Mathf.Floor(point.z / m_tileSize) + 0.5f) * m_tileSize);
}
