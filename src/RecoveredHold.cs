/*
 * Harmony postfixes that make a fish-hold kit with recovered cargo stored in its custom data count
 * that cargo. The cargo's weight is added to the kit's weight, and the cargo's contents can block
 * teleporting.
 */
using System;using System.Collections.Generic;using System.Linq;using HarmonyLib;using UnityEngine;
namespace BetterAngling {
    [HarmonyPatch(typeof(ItemDrop.ItemData),"GetWeight")]
    internal static class RecoveredHoldWeightPatch {
        /// <summary>
        /// Cargo weight is multiplied by stackOverride when it is 0 or more, and otherwise by the
        /// kit's stack. Cargo weighing 40 on a stack of 2 adds 80.
        /// </summary>
        static void Postfix(ItemDrop.ItemData __instance,int stackOverride,ref float __result){string data;if(!FishHoldCatalog.IsKit(__instance)||!__instance.m_customData.TryGetValue("BA_hold_recoveredCargo",out data))return;TackleStorage.State read=FishHoldStorage.Read(data,FishHoldCatalog.Find(__instance.m_dropPrefab.name).Slots);if(read.Readable)__result+=read.Inventory.GetTotalWeight()*Math.Max(0,stackOverride>=0?stackOverride:__instance.m_stack);}
    }
    [HarmonyPatch(typeof(Inventory),"IsTeleportable")]
    internal static class RecoveredHoldTeleportPatch {
        /// <summary>
        /// This can only change true to false. A kit whose cargo cannot be read blocks teleporting,
        /// and so does an item with toolTier 1000 or above, even when all items are allowed. A
        /// non-teleportable item blocks it unless allowAllItems or the TeleportAll key is set.
        /// </summary>
        static void Postfix(Inventory __instance,bool allowAllItems,ref bool __result){if(!__result)return;bool allow=allowAllItems||(ZoneSystem.instance!=null&&ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll));var all=__instance.GetAllItems();foreach(ItemDrop.ItemData kit in all){if(!FishHoldCatalog.IsKit(kit))continue;string data;if(kit.m_customData.TryGetValue("BA_hold_recoveredCargo",out data)){TackleStorage.State read=FishHoldStorage.Read(data,FishHoldCatalog.Find(kit.m_dropPrefab.name).Slots);if(read.Readable){if(!Enumerable.Any(read.Inventory.GetAllItems(),i=>i.m_shared.m_toolTier>=1000||(!allow&&!i.m_shared.m_teleportable)))continue;}__result=false;return;}}}
    }
}
