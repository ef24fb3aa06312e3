/*
 * Describes the fish hold variants, one per material, each with its prefab, slot count, station
 * value, cost string and tint, and offers lookups over that fixed catalog. Find and IsKit both
 * match by exact prefab name against All.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
namespace BetterAngling
{
    internal sealed class FishHoldDefinition
    {
        internal readonly string Prefab, Metal, Costs;
        internal readonly int Slots, Station;
        internal readonly Color Color;
        /// <summary>
        /// Removes spaces and lowercases the result, so Black metal gives fish-hold-blackmetal.
        /// </summary>
        internal string Model { get { return "fish-hold-" + Metal.Replace(" ", "").ToLowerInvariant(); } }
        internal FishHoldDefinition(string prefab, string metal, int slots, int station, string costs, Color color)
        { Prefab = prefab; Metal = metal; Slots = slots; Station = station; Costs = costs; Color = color; }
    }

    internal static class FishHoldCatalog
    {
        internal const string SavedCargo = "BA_hold_recoveredCargo";
        /// <summary>
        /// Seven holds whose slot counts rise by six, from 24 for Wood to 60 for Bloodgold; Costs
        /// are comma-separated Prefab:Amount pairs.
        /// </summary>
        internal static readonly FishHoldDefinition[] All =
        {
            new FishHoldDefinition("BA_FishHoldKit","Wood",24,2,"FineWood:20,BronzeNails:10,DeerHide:4",new Color(.55f,.37f,.16f)),
            new FishHoldDefinition("BA_FishHoldCopper","Copper",30,1,"FineWood:20,Copper:8,BronzeNails:10,DeerHide:4",new Color(.66f,.32f,.16f)),
            new FishHoldDefinition("BA_FishHoldBronze","Bronze",36,2,"FineWood:25,Bronze:8,BronzeNails:15,DeerHide:4",new Color(.65f,.49f,.2f)),
            new FishHoldDefinition("BA_FishHoldIron","Iron",42,3,"FineWood:30,Iron:12,IronNails:20,DeerHide:6",new Color(.43f,.48f,.52f)),
            new FishHoldDefinition("BA_FishHoldBlackMetal","Black metal",48,4,"FineWood:35,BlackMetal:12,IronNails:20,LinenThread:10",new Color(.13f,.24f,.2f)),
            new FishHoldDefinition("BA_FishHoldFlametal","Flametal",54,5,"FineWood:35,FlametalNew:12,IronNails:20,AskHide:8",new Color(.85f,.3f,.09f)),
            new FishHoldDefinition("BA_FishHoldBloodgold","Bloodgold",60,6,"FineWood:40,Gold:14,LinenThread:20,SealHide:10",new Color(.65f,.14f,.23f))
        };
        /// <summary>
        /// Returns the first definition whose Prefab matches exactly, or null when none does.
        /// </summary>
        internal static FishHoldDefinition Find(string prefab) { return All.FirstOrDefault(d => d.Prefab == prefab); }
        /// <summary>
        /// An item counts as a kit when its drop prefab's name is a catalog Prefab; a null item or
        /// a null drop prefab gives false.
        /// </summary>
        internal static bool IsKit(ItemDrop.ItemData item) { return item != null && item.m_dropPrefab != null && Find(item.m_dropPrefab.name) != null; }
    }
}
