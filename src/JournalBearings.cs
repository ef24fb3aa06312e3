/*
 * Turns a journal catch record into a short place description. It checks, in order, for the
 * special whale, closeness to Ishmael's site and the start location's Sacrificial Stones, and
 * finally gives a bearing from the world origin. The compass helper and the biome name table are
 * shared by every branch.
 */
using UnityEngine;

namespace BetterAngling;

internal static class JournalBearings
{
    static readonly string[] Compass =
        ["north", "northeast", "east", "southeast", "south", "southwest", "west", "northwest"];

    static string Bearing(Vector3 delta)
    {
        // Atan2(x, z) measures clockwise from +z, so north is 0 and east is 90 degrees.
        float degrees = Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg;
        // Adding 382.5 (360 plus half a sector) keeps the value positive and centres each
        // 45-degree sector on its direction. For example, -30 degrees gives 352.5 / 45 = 7.8,
        // floor 7, northwest; 10 degrees gives 8.7, floor 8, which wraps to north.
        return Compass[Mathf.FloorToInt((degrees + 382.5f) / 45f) % Compass.Length];
    }

    internal static string Describe(JournalEntry entry)
    {
        if (entry.Species == "BetterAngling_MobyDick") return "In the Heart of the Sea";
        string water = Waters(entry.Biome);
        // The landmark checks apply only when the entry was logged in the current world.
        if (ZNet.m_world != null && entry.World == ZNet.m_world.m_name)
        {
            if (IshmaelQuest.Site(out Vector3 ishmael, out _) &&
                Utils.DistanceXZ(entry.Position, ishmael) <= 90f)
                return water + ", within sight of Ishmael’s lantern.";
            if (ZoneSystem.instance != null && Game.instance != null &&
                ZoneSystem.instance.GetLocationIcon(Game.instance.m_StartLocation, out Vector3 stones))
            {
                float distance = Utils.DistanceXZ(entry.Position, stones);
                if (distance < 120f) return water + ", beside the Sacrificial Stones.";
                // Under 600 m reads as a little and 3000 m or more as far; anything between gets
                // no qualifier.
                string range = distance < 600f ? "a little " : distance >= 3_000f ? "far " : "";
                return water + ", " + range + Bearing(entry.Position - stones) + " of the Sacrificial Stones.";
            }
        }
        // Reached when the entry is from another world or neither landmark is available. Distance
        // is measured from the world origin, and under 160 m counts as central.
        string where = Utils.DistanceXZ(entry.Position, Vector3.zero) < 160f
            ? water + ", in the central reaches."
            : water + ", in the " + Bearing(entry.Position) + " reaches.";
        // Names the source world only for entries from a different, known world.
        if (!string.IsNullOrWhiteSpace(entry.World) && entry.World != "Unknown world" &&
            entry.World != ZNet.m_world?.m_name)
            where += "\nFrom the voyage to " + entry.World + ".";
        return where;
    }

    /// <summary>
    /// Accepts both spaced and unspaced spellings; any other name, including an empty one, becomes
    /// Uncharted waters.
    /// </summary>
    static string Waters(string biome) => biome switch
    {
        "Meadows" => "The Meadows",
        "BlackForest" or "Black Forest" => "The Black Forest",
        "Swamp" => "The Swamp",
        "Mountain" or "Mountains" => "The Mountains",
        "Plains" => "The Plains",
        "Mistlands" => "The Mistlands",
        "AshLands" or "Ashlands" => "The Ashlands",
        "DeepNorth" or "Deep North" => "The Deep North",
        "Ocean" => "Open sea",
        _ => "Uncharted waters"
    };
}
