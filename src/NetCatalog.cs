/*
 * Lists the craftable trawling nets with prefab name, display name, tier, forge level and cost
 * string, and resolves tiers and model names from that list. Lookups by prefab fall back to tier
 * 0. Lookups by tier pass the value through RigRules.Tier and index the first six entries in
 * order.
 */
using System;

namespace BetterAngling;

internal sealed class NetDefinition
{
    internal string Prefab;
    internal string Name;
    internal string Costs;
    internal int Tier;
    internal int ForgeLevel;

    internal NetDefinition(string prefab, string name, int tier, int forge, string costs)
    {
        Prefab = prefab; Name = name; Tier = tier; ForgeLevel = forge; Costs = costs;
    }
}

internal static class NetCatalog
{
    internal const string BrokenKey = "BA_NetBroken";

    /// <summary>
    /// Cost strings are comma-separated item:count pairs. The first six entries run in tier order 1
    /// to 6 and line up with Metals, and the salvage trawl sits outside that order.
    /// </summary>
    internal static readonly NetDefinition[] All = {
        new NetDefinition("BA_TrawlNetKit", "Copper trawling net", 1, forge: 1,
            costs: "Copper:4,LeatherScraps:10,DeerHide:6"),
        new NetDefinition("BA_TrawlNetBronze", "Bronze trawling net", 2, forge: 2,
            costs: "Bronze:4,LeatherScraps:12,FineWood:6"),
        new NetDefinition("BA_TrawlNetIron", "Iron trawling net", 3, forge: 3,
            costs: "Iron:6,LeatherScraps:16,ElderBark:8"),
        new NetDefinition("BA_TrawlNetBlackMetal", "Black-metal trawling net", 4, forge: 4,
            costs: "BlackMetal:8,LinenThread:12,FineWood:10"),
        new NetDefinition("BA_TrawlNetFlametal", "Flametal trawling net", 5, forge: 5,
            costs: "FlametalNew:10,LinenThread:16,AskHide:8"),
        new NetDefinition("BA_TrawlNetBloodgold", "Bloodgold trawling net", 6, forge: 6,
            costs: "Gold:12,LinenThread:20,SealHide:10"),
        new NetDefinition("BA_SalvageTrawl", "Salvage trawl", 3, forge: 2,
            costs: "Iron:8,BronzeNails:10,FineWood:10,LeatherScraps:8"),
    };
    private static readonly string[] Metals = { "copper", "bronze", "iron", "blackmetal", "flametal", "bloodgold" };

    internal static int Tier(string prefab)
    {
        var definition = Array.Find(All, n => n.Prefab == prefab);
        // An unknown prefab name yields 0, as does a null item or one without a drop prefab.
        return definition != null ? definition.Tier : 0;
    }

    internal static int Tier(ItemDrop.ItemData item)
    {
        return item != null && item.m_dropPrefab != null ? Tier(item.m_dropPrefab.name) : 0;
    }

    /// <summary>
    /// The value from RigRules.Tier is used as a 1-based index, so a result of 3 gives the iron net
    /// even though the salvage trawl is also tier 3.
    /// </summary>
    internal static string Prefab(int tier) { return All[RigRules.Tier(tier) - 1].Prefab; }

    internal static string Model(int tier, bool salvage, bool packed)
    {
        string material = salvage ? "salvage" : Metals[RigRules.Tier(tier) - 1];
        // If RigRules.Tier returns 2 and the net is packed, the name is "trawl-bronze-packed".
        // Salvage nets skip the metal table and use "salvage".
        return "trawl-" + material + (packed ? "-packed" : "-open");
    }
}
