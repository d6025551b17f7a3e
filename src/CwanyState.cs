/*
 * Keeps one player's progress with the shaman as a comma-separated string in the player's custom
 * data, under a key that includes the world's ID so that each world has its own record. Load
 * parses the string and bounds each value, falling back to a fresh state on any malformed input.
 * Save writes the record back in version 2 form.
 */
using System.Globalization;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ChildrenOfTheAncientHeart;

// The shaman's books: per player, per world.  Tier = the contract tier; Since counts
// top-tier deliveries toward a castle key.
internal sealed class CwanyState
{
    public int Cycle;
    public int Tier;
    public int Contract = -1;
    public int Parts;
    public int Mask;
    public int Since;

    private static string Key
    {
        // Key needs ZNet.instance, so Load, Save and Reset work only while a world is running.
        get { return "belbetra.cwany." + ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture); }
    }

    internal static CwanyState Load(Player player)
    {
        CwanyState state = new CwanyState();
        string raw;
        if (!player.m_customData.TryGetValue(Key, out raw))
        {
            return state;
        }

        string[] bits = raw.Split(',');
        int[] values = new int[6];
        // A leading 1 or 2 followed by five or six numbers is accepted; anything else yields a
        // fresh state.
        if ((bits.Length != 6 && bits.Length != 7) || (bits[0] != "1" && bits[0] != "2"))
        {
            return state;
        }

        // A single non-integer field discards the whole record, not just that field.
        for (int i = 0; i < bits.Length - 1; i++)
        {
            if (!int.TryParse(bits[i + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out values[i]))
            {
                return state;
            }
        }

        state.Cycle = Mathf.Max(0, values[0]);
        state.Tier = Mathf.Clamp(values[1], 0, 2);
        // A stored index outside the tier's row drops the order rather than pointing past the
        // table.
        state.Contract = values[2] >= 0 && values[2] < CwanyContracts.Pool[state.Tier].Length ? values[2] : -1;
        state.Parts = Mathf.Max(0, values[3]);
        // Keeps only the low three bits.
        state.Mask = values[4] & 7;
        // Since is read only from version 2 records; older ones start it at 0.
        state.Since = bits[0] == "2" ? Mathf.Max(0, values[5]) : 0;
        return state;
    }

    internal void Save(Player player)
    {
        // Always writes version 2 with seven fields, in the order that Load reads them.
        player.m_customData[Key] = string.Join(",", "2",
            Cycle.ToString(CultureInfo.InvariantCulture), Tier.ToString(CultureInfo.InvariantCulture),
            Contract.ToString(CultureInfo.InvariantCulture), Parts.ToString(CultureInfo.InvariantCulture),
            Mask.ToString(CultureInfo.InvariantCulture), Since.ToString(CultureInfo.InvariantCulture));
    }

    internal static void Reset(Player player)
    {
        player.m_customData.Remove(Key);
    }
}
