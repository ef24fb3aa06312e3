/*
 * Describes hide-buoy types and reads buoy data from items. Each definition pairs an id with a
 * hide material and two integers, and derives a prefab name from the id. BuoyCatalog holds the
 * eight definitions, the key-name constants, and helpers that identify a buoy item, read its wear
 * and resolve its type.
 */
using System;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace BetterAngling
{
    internal sealed class HideBuoyDefinition
    {
        internal readonly string Id, Material;
        internal readonly int Days, Station;

        internal string Prefab => "BA_Buoy" + Id;

        internal HideBuoyDefinition(string id, string material, int days, int station)
        {
            Id = id;
            Material = material;
            Days = days;
            Station = station;
        }
    }

    internal static class BuoyCatalog
    {
        internal const string WhaleHide = "BA_WhaleHide";
        internal const string TypeKey = "BA_buoy_type", WearKey = "BA_buoy_wear", MarkerKey = "BA_buoy_marker";
        internal const string SunkenKey = "BA_buoy_sunken", StartKey = "BA_buoy_started", AgeKey = "BA_buoy_age";
        internal const string CatchKey = "BA_pot_savedCatch", LevelKey = "BA_pot_savedLevel";
        internal static readonly HideBuoyDefinition[] All =
        {
            new HideBuoyDefinition("Deer", "DeerHide", 5, 1),
            new HideBuoyDefinition("Troll", "TrollHide", 10, 2),
            new HideBuoyDefinition("Wolf", "WolfPelt", 15, 3),
            new HideBuoyDefinition("Lox", "LoxPelt", 30, 3),
            new HideBuoyDefinition("Gjall", "Bilebag", 60, 4),
            new HideBuoyDefinition("Asksvin", "AskHide", 90, 4),
            new HideBuoyDefinition("Seal", "SealHide", 0, 4),
            new HideBuoyDefinition("Whale", WhaleHide, 0, 3)
        };

        /// <summary>
        /// Matches by id or prefab name; any other name falls back to the first entry, Deer.
        /// </summary>
        internal static HideBuoyDefinition Find(string name) => All.FirstOrDefault(b => b.Id == name || b.Prefab == name) ?? All[0];
        internal static bool IsBuoy(ItemDrop.ItemData item) => item?.m_dropPrefab != null && All.Any(b => b.Prefab == item.m_dropPrefab.name);
        /// <summary>
        /// Wear is parsed with the invariant culture; a missing, unparsable, NaN or infinite value
        /// gives 0, and negative values clamp to 0.
        /// </summary>
        internal static double Wear(ItemDrop.ItemData item) => item.m_customData.TryGetValue(WearKey, out string v) && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double n) && !double.IsNaN(n) && !double.IsInfinity(n) ? Math.Max(0, n) : 0;
        /// <summary>
        /// A buoy item's own prefab decides its type. Other items resolve the stored type value
        /// through Find, so an unknown value becomes Deer, and items with no stored type also
        /// report Deer.
        /// </summary>
        internal static string Type(ItemDrop.ItemData item) => IsBuoy(item) ? Find(item.m_dropPrefab.name).Id : item.m_customData.TryGetValue(TypeKey, out string v) ? Find(v).Id : "Deer";
    }
}
