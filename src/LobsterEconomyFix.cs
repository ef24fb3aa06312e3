/*
 * Strips catch and net tags from fish so they stack like ordinary landed fish. It also takes over
 * Take All from a ship chest, so fish are merged into existing stacks or sent to the Tackle Bag. A
 * second patch sends a local player's use of a lobster pot to the pot deployer instead of the
 * normal item use.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace BetterAngling;

internal static class LandedFish
{
    internal const string CatchId = "BA_catch_id", Netted = "BA_net_caught";

    /// <summary>
    /// Only fish are touched; when either tag is removed, m_pickedUp is set and true is returned.
    /// </summary>
    internal static bool ClearNetTags(ItemDrop.ItemData item)
    {
        if (!TackleStorage.IsFish(item)) return false;
        bool removedCatch = item.m_customData.Remove(CatchId), removedNet = item.m_customData.Remove(Netted);
        if (removedCatch || removedNet) item.m_pickedUp = true;
        return removedCatch || removedNet;
    }

    internal static ItemDrop.ItemData ForStorage(ItemDrop.ItemData item)
    {
        // Untagged fish and non-fish are returned as they are; tagged fish are cleared on a clone
        // rather than on the item passed in.
        if (!TackleStorage.IsFish(item) ||
            (!item.m_customData.ContainsKey(CatchId) && !item.m_customData.ContainsKey(Netted))) return item;
        var landed = item.Clone();
        ClearNetTags(landed);
        return landed;
    }

    /// <summary>
    /// Works on the list that GetAllItems returns, clearing tags from each fish and pouring it into
    /// earlier compatible stacks that have room. For example, a stack at 18 of 20 takes 2 from a
    /// later stack of 5, leaving 3.
    /// </summary>
    internal static bool Consolidate(Inventory inventory)
    {
        bool changed = false;
        var items = inventory.GetAllItems();
        for (int index = 0; index < items.Count; index++)
        {
            var item = items[index];
            if (!TackleStorage.IsFish(item)) continue;
            changed |= ClearNetTags(item);
            for (int target = 0; target < index && item.m_stack > 0; target++)
            {
                var candidate = items[target];
                int room = candidate.m_shared.m_maxStackSize - candidate.m_stack;
                if (room <= 0 || !TackleStorage.SameStack(candidate, item)) continue;
                int amount = System.Math.Min(room, item.m_stack);
                candidate.m_stack += amount;
                item.m_stack -= amount;
                changed = true;
            }
            // Empty stacks are removed and the index is stepped back, so the next item is not
            // skipped.
            if (item.m_stack == 0) items.RemoveAt(index--);
        }
        return changed;
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveAll))]
internal static class ShipChestTakeAllPatch
{
    static bool Prefix(Inventory __instance, Inventory fromInventory)
    {
        // Intercepts only moves into the local player's inventory from a source that holds fish.
        if (__instance != Player.m_localPlayer?.GetInventory() ||
            !fromInventory.GetAllItems().Any(TackleStorage.IsFish)) return true;
        var ship = InventoryGui.instance?.m_currentContainer;
        // The source must be the open container of a ship, or else the local ship's container;
        // anything else runs the vanilla MoveAll.
        if (ship == null || ship.GetInventory() != fromInventory || ship.GetComponentInParent<Ship>() == null)
        {
            var local = Ship.GetLocalShip();
            if (local == null || local.GetComponentInChildren<Container>()?.GetInventory() != fromInventory)
                return true;
        }
        LandedFish.Consolidate(fromInventory);
        LandedFish.Consolidate(__instance);
        var overflow = new List<ItemDrop.ItemData>();
        // Iterate a snapshot while removing.
        foreach (var item in fromInventory.GetAllItems().ToArray())
        {
            if (!TackleStorage.IsFish(item))
            {
                // Non-fish keep their grid position; any that do not fit are retried afterwards
                // without a position.
                if (!__instance.MoveItemToThis(fromInventory, item, item.m_stack, item.m_gridPos.x, item.m_gridPos.y))
                    overflow.Add(item);
                continue;
            }
            if (TackleStorage.PlanInsert(__instance, item, item.m_stack, true) is { } plan)
            {
                plan.Apply(__instance);
                item.m_stack -= plan.Amount;
            }
            // Whatever is left over goes to the Tackle Bag.
            if (item.m_stack != 0 && !(TackleBag.Instance?.TryAutoStore(__instance, item) ?? false)) continue;
            fromInventory.RemoveItem(item);
        }
        foreach (var item in overflow) __instance.MoveItemToThis(fromInventory, item);
        __instance.Changed(false, false);
        fromInventory.Changed(false, false);
        // Returning false skips the vanilla MoveAll, since this prefix has already handled every
        // item.
        return false;
    }
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
internal static class PotUsePatch
{
    static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
    {
        // Only the local player's pots are redirected, and the original UseItem does not run for
        // them.
        if (__instance != Player.m_localPlayer || !LobsterFishing.IsPot(item)) return true;
        LobsterFishing.Instance?.Deploy(Player.m_localPlayer!, item);
        return false;
    }
}
