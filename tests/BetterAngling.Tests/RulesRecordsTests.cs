/*
 * Tests two saved-item codecs on the item database that RulesItemWorld sets up. EquipmentRecord
 * turns one item into a string and back, and FishHoldStorage reads and writes a ship hold's fish
 * as an inventory of a given slot count. Round trips check what survives and what is reset.
 * Refusals feed foreign, extended, unregistered or unreadable data and expect a failure with a
 * message and nothing decoded.
 */
using System;
using System.Linq;
using BetterAngling;
using UnityEngine;
using Xunit;

// Saved item records: the heavy rod / Eternal Hunt equipment record (jobs 7, 23) and the ship's fish hold (job 12).
public class RulesRecordsTests : RulesItemWorld
{
    /// <summary>
    /// Registered in the constructor, so Create and TryDecode can resolve BA_HeavySeaRod by name.
    /// </summary>
    readonly GameObject rod;

    public RulesRecordsTests()
    {
        rod = Prefab("BA_HeavySeaRod", new ItemDrop.ItemData.SharedData { m_name = "$item_ba_heavysearod", m_itemType = ItemDrop.ItemData.ItemType.Tool });
    }

    /// <summary>
    /// Acceptance check passed to TryDecode; it matches on the drop prefab's name alone.
    /// </summary>
    static bool IsRod(ItemDrop.ItemData item) => item.m_dropPrefab.name == "BA_HeavySeaRod";

    [Fact]
    public void EquipmentRecordRoundTripsOneItemWithLiveSharedData()
    {
        var item = EquipmentRecord.Create("BA_HeavySeaRod");
        item.m_durability = 42f; item.m_crafterName = "Ahab"; item.m_quality = 2; item.m_customData["k"] = "v";
        item.m_stack = 3; item.m_equipped = true;

        string raw = EquipmentRecord.Encode(item);

        Assert.Equal((3, true), (item.m_stack, item.m_equipped)); // the caller's item is untouched
        Assert.True(EquipmentRecord.TryDecode(raw, IsRod, out var back, out string error), error);
        // Durability, crafter, quality and custom data survive, while stack 3 comes back as 1 and
        // equipped comes back as false.
        Assert.Equal((42f, "Ahab", 2, "v", 1, false), (back.m_durability, back.m_crafterName, back.m_quality, back.m_customData["k"], back.m_stack, back.m_equipped));
        // The decoded item holds the registered prefab's own shared data object.
        Assert.Same(rod.GetComponent<ItemDrop>().m_itemData.m_shared, back.m_shared);
        Assert.Throws<InvalidOperationException>(() => EquipmentRecord.Create("BA_NoSuchRod"));
    }

    [Fact]
    public void EquipmentRecordRefusesForeignOrCorruptedData()
    {
        string raw = EquipmentRecord.Encode(EquipmentRecord.Create("BA_HeavySeaRod"));
        // Not registered, so the database can't resolve this prefab when the record is decoded.
        var ghost = Prefab("BA_RemovedRod", new ItemDrop.ItemData.SharedData(), registered: false);
        // Every refusal must return false, a null item and an error ending in the preservation
        // notice; the error is returned so each caller can check its opening words.
        string Refusal(string record, Func<ItemDrop.ItemData, bool> accepts = null)
        {
            Assert.False(EquipmentRecord.TryDecode(record, accepts ?? IsRod, out var item, out string error));
            Assert.Null(item);
            Assert.EndsWith("Original equipment data is preserved.", error);
            return error;
        }

        Assert.StartsWith("Unexpected equipment type.", Refusal(raw, i => false));
        Assert.StartsWith("Invalid equipment record size.", Refusal(""));
        Assert.StartsWith("Unsupported equipment save version.", Refusal(TackleStorage.Encode(Holding(3, 2, Item(Fish, 1)))));
        // A valid record plus one extra byte fails the identifier/data check.
        Assert.StartsWith("Invalid equipment identifier/data.", Refusal(Convert.ToBase64String(Convert.FromBase64String(raw).Append((byte)1).ToArray())));
        Assert.StartsWith("Missing equipment: BA_RemovedRod", Refusal(EquipmentRecord.Encode(Item(ghost, 1))));
        Refusal("#corrupt#");
    }

    [Fact]
    public void FishHoldRoundTripsAndMovesFishOutOfRemovedRows()
    {
        var small = Item(Fish, 5, 0, 0); small.m_quality = 2;
        string raw = FishHoldStorage.Encode(Holding(6, 6, small, Item(Fish, 7, 0, 5)));

        var same = FishHoldStorage.Read(raw, 36);
        Assert.True(same.Readable, same.Error);
        Assert.Equal(new[] { (5, 0, 0), (7, 0, 5) }, same.Inventory.GetAllItems().Select(i => (i.m_stack, i.m_gridPos.x, i.m_gridPos.y)));

        // 24 slots give 4 rows of 6, so the stack of 7 at row 5 moves to the first free cell,
        // (1,0), beside the stack of 5.
        var shrunk = FishHoldStorage.Read(raw, 24); // a smaller kit: 4 rows
        Assert.Equal(4, shrunk.Inventory.GetHeight());
        Assert.Equal(new[] { (5, 0, 0), (7, 1, 0) }, shrunk.Inventory.GetAllItems().Select(i => (i.m_stack, i.m_gridPos.x, i.m_gridPos.y)));
        // 12 is the 5 and 7 fish at weight 1 each.
        Assert.Equal(12f, shrunk.Inventory.GetTotalWeight());
    }

    [Fact]
    public void FishHoldReadsOldBagFormattedCargo()
    {
        // An empty string reads as an empty hold, not an error.
        var empty = FishHoldStorage.Read("", 24);
        Assert.True(empty.Readable);
        Assert.Empty(empty.Inventory.GetAllItems());

        var legacy = FishHoldStorage.Read(TackleStorage.Encode(Holding(6, 4, Item(Fish, 9, 2, 1))), 24);
        Assert.True(legacy.Readable, legacy.Error);
        var fish = Assert.Single(legacy.Inventory.GetAllItems());
        Assert.Equal((9, 2, 1), (fish.m_stack, fish.m_gridPos.x, fish.m_gridPos.y));
    }

    [Fact]
    public void FishHoldRefusesDamagedDataAndKeepsIt()
    {
        string Refusal(string raw)
        {
            var state = FishHoldStorage.Read(raw, 24);
            Assert.False(state.Readable);
            Assert.Equal(raw, state.Raw);
            Assert.Empty(state.Inventory.GetAllItems());
            return state.Error;
        }

        // Encode writes a 6x3 hold, but Read refuses that capacity.
        Assert.StartsWith("Unsupported hold capacity.", Refusal(FishHoldStorage.Encode(Holding(6, 3, Item(Fish, 1)))));
        var eel = Prefab("BA_GoneEel", new ItemDrop.ItemData.SharedData { m_itemType = ItemDrop.ItemData.ItemType.Fish, m_maxStackSize = 5 }, registered: false);
        Assert.StartsWith("Missing fish: BA_GoneEel", Refusal(FishHoldStorage.Encode(Holding(6, 4, Item(eel, 1)))));
        Assert.NotNull(Refusal("BAH2:###"));

        var wood = Prefab("Wood", new ItemDrop.ItemData.SharedData { m_itemType = ItemDrop.ItemData.ItemType.Material, m_maxStackSize = 50 });
        // Encode refuses a non-fish item and a stack of 21, which is above FishRaw's maximum of
        // 20.
        Assert.ThrowsAny<Exception>(() => FishHoldStorage.Encode(Holding(6, 4, Item(wood, 1))));
        Assert.ThrowsAny<Exception>(() => FishHoldStorage.Encode(Holding(6, 4, Item(Fish, 21))));
    }
}
