/*
 * Runs a doubloon nail on a ship that players can take the coin from or return it to. A use or
 * interaction only queues one request for six seconds. `Update` retries the expedition gate until
 * the request runs `Take` or `Mount`, then releases the gate. `Take` marks the nail empty and
 * inserts the stored item. `Mount` encodes and removes the carried coin. `DropOnDestruction` lets
 * the owner spill a mounted coin.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace BetterAngling;

// The ZDO flag is authoritative; visuals only follow it. Taking it returns a
// real doubloon item to the inventory. Returning saves the exact record.
public sealed class PequodDoubloon : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// A missing flag reads as false, so a new ship starts with the coin mounted.
    /// </summary>
    internal const string RemovedKey = "BA_doubloon_removed";
    /// <summary>
    /// An empty record stands for a fresh, unmodified doubloon.
    /// </summary>
    internal const string ItemKey = "BA_doubloon_item";
    private ZNetView view;
    private Ship ship;
    private GameObject coin;
    private bool pending, take;
    private float deadline;
    private ItemDrop.ItemData offered;
    private ZDO Data => view && view.IsValid() ? view.GetZDO() : null;
    internal bool Mounted => Data != null && !Data.GetBool(RemovedKey);
    /// <summary>
    /// This must run before use, since `Data` stays null until a valid `ZNetView` is found in the
    /// parents.
    /// </summary>
    internal void Initialize(GameObject model) { coin = model; view = GetComponentInParent<ZNetView>(); ship = GetComponentInParent<Ship>(); }

    private void Update()
    {
        if (coin != null) coin.SetActive(Mounted);
        if (!pending) return;
        var player = Player.m_localPlayer;
        // A request is abandoned after its deadline or once the player leaves the nail.
        if (Time.unscaledTime > deadline || !Near(player)) { pending = false; return; }
        var gate = ExpeditionAuthority.For(view.gameObject);
        // Without the gate the request stays pending and is retried on the next frame.
        if (!gate.TryAcquire(player)) return;
        pending = false;
        // The gate is released and the offered item cleared even if the action throws.
        try { if (take) Take(player); else Mount(player, offered); }
        finally { gate.Release(player); offered = null; }
    }

    /// <summary>
    /// This holds only for the living, non-teleporting local player aboard this ship within 3.5
    /// metres.
    /// </summary>
    private bool Near(Player p) => Data != null && p != null && p == Player.m_localPlayer && !p.IsDead() && !p.IsTeleporting() &&
        ship != null && ship.IsPlayerInBoat(p) && Vector3.Distance(p.transform.position, transform.position) < 3.5f;

    private bool Queue(Player p, ItemDrop.ItemData item = null)
    {
        if (!Near(p) || pending) return false;
        // Whether to take or mount is fixed here, from the state at the moment of the request.
        take = Mounted; offered = item; deadline = Time.unscaledTime + 6; pending = true; return true;
    }

    private ItemDrop.ItemData Read()
    {
        var record = Data.GetString(ItemKey);
        if (string.IsNullOrEmpty(record)) return EquipmentRecord.Create("BA_PequodDoubloon");
        // A record that fails to decode or is not a doubloon yields null, which aborts taking and
        // dropping.
        return EquipmentRecord.TryDecode(record, i => i.m_dropPrefab.name == "BA_PequodDoubloon", out var item, out _) ? item : null;
    }

    internal bool Take(Player p)
    {
        if (!Mounted || !Near(p) || !ExpeditionAuthority.For(view.gameObject).ReadyToWrite) return false;
        var item = Read(); if (item == null) return false;
        var inventory = p.GetInventory();
        // Room is planned before anything changes; a null plan leaves the ZDO and inventory
        // untouched.
        var plan = TackleStorage.PlanInsert(inventory, item, 1, false);
        if (plan == null) { p.Message(MessageHud.MessageType.Center, "Make room for the gold doubloon."); return false; }
        var items = inventory.GetAllItems();
        if (items.Capacity < items.Count + plan.Added.Count) items.Capacity = items.Count + plan.Added.Count;
        // Both keys are written before the inventory is filled, marking the nail empty and
        // clearing its record.
        Data.Set(RemovedKey, true); Data.Set(ItemKey, ""); plan.Apply(inventory); inventory.Changed(false, false);
        p.Message(MessageHud.MessageType.Center, "You pull the gold doubloon from its nail.");
        return true;
    }

    private bool Mount(Player p, ItemDrop.ItemData item)
    {
        if (Mounted) return false;
        var inventory = p.GetInventory();
        // A plain interaction offers no item, so the coin is found by the doubloon prefab's shared
        // name.
        if (item == null) item = inventory.GetItem(ObjectDB.instance.GetItemPrefab("BA_PequodDoubloon").GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        // The coin may have moved during the wait, so it must still be in the inventory.
        if (item?.m_dropPrefab?.name != "BA_PequodDoubloon" || !inventory.ContainsItem(item)) {
            p.Message(MessageHud.MessageType.Center, "Carry the Pequod's gold doubloon to put it back."); return false; }
        // The record is encoded before removal; if removal fails, the ZDO keeps its empty state.
        var record = EquipmentRecord.Encode(item);
        if (!inventory.RemoveItem(item, 1)) return false;
        Data.Set(ItemKey, record); Data.Set(RemovedKey, false); return true;
    }

    internal void DropOnDestruction()
    {
        // Only the owner drops the coin; a failed drop leaves the nail marked mounted.
        if (!Mounted || !view.IsOwner()) return;
        var item = Read(); if (item == null) return;
        if (ItemDrop.DropItem(item, 1, transform.position, Quaternion.identity) == null) return;
        Data.Set(RemovedKey, true); Data.Set(ItemKey, "");
    }

    public string GetHoverName() => Mounted ? "The Pequod's gold doubloon" : "Empty doubloon nail";
    public float GetHoverOffset() => .1f;
    public string GetHoverText() => Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>]" + (Mounted ? " Take doubloon" : " Put doubloon back"));
    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && Queue(user as Player);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => !Mounted && item?.m_dropPrefab?.name == "BA_PequodDoubloon" && Queue(user as Player, item);
}
