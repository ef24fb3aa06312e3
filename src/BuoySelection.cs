/*
 * Chooses which carried hide buoy a lobster pot deployment uses and shows that choice in the
 * inventory. Selecting a buoy tags it with a random id that the player's custom data stores;
 * Resolve matches the id back to a usable buoy, or drops a stale selection and falls back to the
 * top-left usable one. Right-clicking a buoy in the player's own grid places a marker or selects
 * it and deploys a pot, and each grid refresh highlights the buoy Resolve returns.
 */
using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;
namespace BetterAngling
{
    internal static class BuoySelection
    {
        internal const string SelectedKey = "BetterAngling.SelectedBuoy", IdKey = "BA_buoy_itemId";
        /// <summary>
        /// A buoy is usable when it has stock and either its catalog lifetime is zero days, meaning
        /// no wear limit, or its wear is below that many days of seconds; with 2 days and a 1200 s
        /// day it stays usable while wear is under 2400.
        /// </summary>
        internal static bool Usable(ItemDrop.ItemData item) => BuoyCatalog.IsBuoy(item) && item.m_stack > 0 &&
            (BuoyCatalog.Find(item.m_dropPrefab.name).Days == 0 ||
             BuoyCatalog.Wear(item) < BuoyCatalog.Find(item.m_dropPrefab.name).Days * (EnvMan.instance?.m_dayLengthSec ?? 1200L));
        internal static ItemDrop.ItemData Resolve(Player player)
        {
            if (player == null) return null;
            // Sorting by row and then column makes the automatic fallback the top-left usable
            // buoy.
            var buoys = player.GetInventory().GetAllItems().Where(Usable).OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).ToArray();
            if (player.m_customData.TryGetValue(SelectedKey, out string id))
            {
                var selected = buoys.FirstOrDefault(i => i.m_customData.TryGetValue(IdKey, out string value) && value == id);
                if (selected != null) return selected;
                // A selection whose buoy is gone or worn out is forgotten here, so Status reports
                // Automatic afterwards.
                player.m_customData.Remove(SelectedKey);
            }
            return buoys.FirstOrDefault();
        }
        internal static void Select(Player player, ItemDrop.ItemData item)
        {
            if (player == null || !player.GetInventory().ContainsItem(item)) return;
            if (!Usable(item)) { LobsterFishing.Say(player, "That buoy is worn out."); return; }
            // The id is created only once and stays on the item, so selecting the same buoy again
            // reuses it.
            if (!item.m_customData.TryGetValue(IdKey, out string id)) item.m_customData[IdKey] = id = Guid.NewGuid().ToString("N");
            player.m_customData[SelectedKey] = id; player.GetInventory().Changed(false, false);
        }
        internal static bool DeployPot(Player player, ItemDrop.ItemData buoy)
        {
            if (player == null || !player.GetInventory().ContainsItem(buoy) || !Usable(buoy)) return false;
            Select(player, buoy);
            var pot = player.GetInventory().GetAllItems().Where(LobsterFishing.IsPot).OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).FirstOrDefault();
            if (pot == null) { LobsterFishing.Say(player, "You need a lobster pot in your inventory to deploy this buoy. Nothing was used."); return false; }
            return LobsterFishing.Instance.Deploy(player, pot);
        }
        internal static string Status(Player player)
        {
            var buoy = Resolve(player); if (buoy == null) return "No spare buoy — use the pot's fitted float";
            return (player.m_customData.ContainsKey(SelectedKey) ? "Selected: " : "Automatic: ") + BuoyCatalog.Type(buoy) + " hide buoy";
        }
    }
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnRightClickItem))]
    internal static class BuoyInventorySelectPatch
    {
        private static bool Prefix(InventoryGrid grid, ItemDrop.ItemData item)
        {
            if (!BuoyCatalog.IsBuoy(item)) return true;
            Player player = Player.m_localPlayer;
            // Every buoy click is swallowed, because returning false skips the game's handler,
            // even when these checks refuse the action, for example while dragging or with another
            // panel open.
            if (player == null || player.IsDead() || player.IsTeleporting() || TackleBag.Instance?.IsOpen == true || ExpeditionGear.Instance?.IsOpen == true ||
                grid.GetInventory() != player.GetInventory() || !player.GetInventory().ContainsItem(item) || InventoryGui.instance.m_dragItem != null) return false;
            if (ZInput.GetButton("AltPlace")) HideBuoyUse.PlaceMarker(player, item);
            else BuoySelection.DeployPot(player, item);
            return false;
        }
    }
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
    internal static class BuoySelectionBadgePatch
    {
        private static void Postfix(InventoryGrid __instance, Player player)
        {
            if (player == null || player != Player.m_localPlayer || __instance.GetInventory() != player.GetInventory()) return;
            var selected = BuoySelection.Resolve(player);
            foreach (var item in player.GetInventory().GetAllItems().Where(BuoyCatalog.IsBuoy))
            {
                var element = __instance.GetElement(item.m_gridPos.x, item.m_gridPos.y, player.GetInventory().GetWidth());
                // The equipped highlight marks the buoy Resolve would use and is cleared on every
                // other buoy.
                if (element != null) element.m_equiped.enabled = item == selected;
            }
        }
    }
}
