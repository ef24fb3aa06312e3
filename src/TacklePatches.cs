/*
 * Harmony patches that make tackle bags behave as containers. Using a bag opens the panel, and a
 * bag's weight includes its contents. Pickup and capacity checks may route items into bags, and
 * ammo checks, consumption and the current-ammo query use the bag's selected bait. Teleport checks
 * also consider bag contents, and some inventory UI actions are blocked while the panel is open.
 * Types lists all ten patch classes, and errors in the pickup and capacity patches are caught and
 * passed to Warn.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BetterAngling
{
    internal static class TacklePatches
    {
        internal static readonly Type[] Types=new[]{typeof(BagUsePatch),typeof(BagWeightPatch),typeof(BagAddPatch),typeof(BagCapacityPatch),typeof(BagHaveAmmoPatch),typeof(BagEquipAmmoPatch),typeof(BagUseAmmoPatch),typeof(BagCurrentAmmoPatch),typeof(BagTeleportPatch),typeof(BagInventoryClickPatch)};
        /// <summary>
        /// Warn prefixes the context with "tackle " and forwards it to WarnOnce; it does nothing
        /// when there is no plugin instance.
        /// </summary>
        internal static void Warn(string context,Exception exception) { Plugin.Instance?.WarnOnce("tackle "+context,exception); }
    }
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
    internal static class BagUsePatch
    {
        /// <summary>
        /// Returning false skips the game's UseItem for any bag used by the local player, whether
        /// it opens or is refused; other characters and items run normally.
        /// </summary>
        private static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
        {
            if(__instance!=Player.m_localPlayer||!TackleStorage.IsBag(item)) return true;
            if(__instance.GetInventory().ContainsItem(item)) TackleBag.Instance?.Open(item);
            else __instance.Message(MessageHud.MessageType.Center,"Carry the tackle bag before opening it.");
            return false;
        }
    }
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeight))]
    internal static class BagWeightPatch { private static void Postfix(ItemDrop.ItemData __instance,int stackOverride,ref float __result){ if(TackleStorage.IsBag(__instance)) __result+=TackleStorage.Weight(__instance)*Math.Max(0,stackOverride>=0?stackOverride:__instance.m_stack); } }
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new Type[]{typeof(ItemDrop.ItemData)})]
    internal static class BagAddPatch { private static bool Prefix(Inventory __instance,ItemDrop.ItemData item,ref bool __result){ try{ if(TackleBag.Instance!=null&&TackleBag.Instance.TryAutoStore(__instance,item)){__result=true;return false;} }catch(Exception e){TacklePatches.Warn("pickup",e);} return true; } }
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), new Type[]{typeof(ItemDrop.ItemData), typeof(int)})]
    internal static class BagCapacityPatch { private static void Postfix(Inventory __instance,ItemDrop.ItemData item,int stack,ref bool __result){ if(__result)return; try{__result=TackleBag.Instance!=null&&TackleBag.Instance.CanAutoStore(__instance,item,stack);}catch(Exception e){TacklePatches.Warn("capacity",e);} } }
    [HarmonyPatch(typeof(Attack), nameof(Attack.HaveAmmo))]
    internal static class BagHaveAmmoPatch { private static bool Prefix(Humanoid character,ItemDrop.ItemData weapon,ref bool __result){ if(TackleBag.Instance?.TrySelectedBait(character,weapon,out _,out _) != true) return true; __result=true; return false; } }
    [HarmonyPatch(typeof(Attack), nameof(Attack.EquipAmmoItem))]
    internal static class BagEquipAmmoPatch { private static bool Prefix(Humanoid character,ItemDrop.ItemData weapon,ref bool __result){ if(TackleBag.Instance?.TrySelectedBait(character,weapon,out _,out _) != true) return true; __result=true; return false; } }
    [HarmonyPatch(typeof(Attack), nameof(Attack.UseAmmo))]
    internal static class BagUseAmmoPatch { private static bool Prefix(Attack __instance,ref ItemDrop.ItemData ammoItem,ref bool __result){ if(TackleBag.Instance?.TrySelectedBait(__instance.m_character,__instance.m_weapon,out var rod,out _) != true) return true; __result=TackleBag.Instance.ConsumeSelected(__instance,out var consumed); ammoItem=consumed; return false; } }
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetAmmoItem))]
    internal static class BagCurrentAmmoPatch { private static void Postfix(Humanoid __instance,ref ItemDrop.ItemData __result){ if(TackleBag.Instance?.TrySelectedBait(__instance,__instance.GetCurrentWeapon(),out _,out var bait)==true) __result=bait; } }
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.IsTeleportable))]
    internal static class BagTeleportPatch { private static void Postfix(Inventory __instance,bool allowAllItems,ref bool __result){ if(!__result)return; bool all=allowAllItems||(ZoneSystem.instance!=null&&ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll)); foreach(var item in TackleBag.Carried(__instance)) if(TackleStorage.BlocksTeleport(item,all)){__result=false;return;} } }
    [HarmonyPatch]
    internal static class BagInventoryClickPatch
    {
        /// <summary>
        /// Three InventoryGui methods are resolved by name; the prefix skips them while the panel
        /// is open and lets them run otherwise.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods(){ yield return AccessTools.Method(typeof(InventoryGui),"OnSelectedItem"); yield return AccessTools.Method(typeof(InventoryGui),"OnRightClickItem"); yield return AccessTools.Method(typeof(InventoryGui),"OnCraftPressed"); }
        private static bool Prefix(){ return TackleBag.Instance==null||!TackleBag.Instance.IsOpen; }
    }
}
