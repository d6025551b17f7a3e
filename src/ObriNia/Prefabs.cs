// Prefabs.cs — puts prefabs made at run time into the scene's lookup

using UnityEngine;

namespace ObriNia
{
    /// <summary>Puts prefabs made at run time into the scene's lookup.</summary>
    internal static class Prefabs
    {
        /// <summary>Adds the prefab to the scene's list and to its name-hash index, so that
        /// GetPrefab finds it by name and by hash and the scene spawns it for its ZDOs.</summary>
        internal static void RegisterScene(ZNetScene scene, GameObject prefab)
        {
            if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
            scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }
}
