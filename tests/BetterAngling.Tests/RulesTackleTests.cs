/*
 * Builds a disposable item world for the storage tests, then tests TackleStorage. It covers
 * planning where fish go in a bag, depositing and withdrawing through the bag item's custom data,
 * the bag's weight and teleport flag, and read-only handling of damaged data. RulesItemWorld
 * resets the engine, installs a new ObjectDB as the instance, and registers a FishRaw prefab that
 * stacks to 20 at weight 1. Prefab, Item and Holding make more prefabs, items and inventories, and
 * Dispose clears the instance and resets again.
 */
using System;
using System.Linq;
using BetterAngling;
using UnityEngine;
using Xunit;

/// <summary>Item prefabs and an ObjectDB for the storage rules; everything is removed on Dispose.</summary>
public abstract class RulesItemWorld : IDisposable
{
    protected readonly ObjectDB Db;
    protected readonly GameObject Fish;

    protected RulesItemWorld()
    {
        Engine.Reset();
        Db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        ObjectDB.m_instance = Db;
        Fish = Prefab("FishRaw", new ItemDrop.ItemData.SharedData { m_name = "$item_fishraw", m_itemType = ItemDrop.ItemData.ItemType.Fish, m_maxStackSize = 20, m_weight = 1f });
    }

    /// <summary>
    /// Registered prefabs join Db.m_items and the hashes are rebuilt so that name lookups find
    /// them; unregistered ones exist only as objects the database doesn't know.
    /// </summary>
    protected GameObject Prefab(string name, ItemDrop.ItemData.SharedData shared, bool registered = true)
    {
        var go = new GameObject(name);
        go.AddComponent<ItemDrop>().m_itemData.m_shared = shared;
        if (registered) { Db.m_items.Add(go); Db.UpdateItemHashes(); }
        return go;
    }

    /// <summary>
    /// Nothing here checks that the cell or stack fits any inventory.
    /// </summary>
    protected static ItemDrop.ItemData Item(GameObject prefab, int stack, int x = 0, int y = 0)
    {
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab; item.m_stack = stack; item.m_gridPos = new Vector2i(x, y);
        return item;
    }

    /// <summary>
    /// Items go straight into the item list with no placement or stacking rules, then the weight is
    /// recomputed. This lets tests build layouts that storage would never write, such as two items
    /// in one cell.
    /// </summary>
    protected static Inventory Holding(int width, int height, params ItemDrop.ItemData[] items)
    {
        var inventory = new Inventory("test", null, width, height);
        inventory.GetAllItems().AddRange(items);
        inventory.UpdateTotalWeight();
        return inventory;
    }

    public void Dispose() { ObjectDB.m_instance = null; Engine.Reset(); }
}

// Job 11: tackle bag storage — planning, store/take, the bag's weight and teleport rule, damaged data.
public class RulesTackleTests : RulesItemWorld
{
    [Fact]
    public void PlanFillsMatchingStacksThenFreeCellsInRowOrder()
    {
        var partial = Item(Fish, 15, 0, 0);
        var tagged = Item(Fish, 5, 1, 0); tagged.m_customData["note"] = "x";
        var bag = Holding(3, 2, partial, tagged);

        // 30 fish go into this 3x2 bag. The untagged stack of 15 takes 5 to reach 20 and the
        // tagged stack takes none. Then 20 go to free cell (2,0) and the last 5 to (0,1), filling
        // row by row.
        var plan = TackleStorage.PlanInsert(bag, Item(Fish, 30), 30);

        Assert.Equal(30, plan.Amount);
        Assert.Equal(20, Assert.Single(plan.Stacks, s => s.Key == partial).Value); // the tagged stack is not a match
        Assert.Equal(new[] { (20, 2, 0), (5, 0, 1) }, plan.Added.Select(i => (i.m_stack, i.m_gridPos.x, i.m_gridPos.y)));
        Assert.Equal(15, partial.m_stack); // nothing changes before Apply
        plan.Apply(bag);
        // The original items come first, with the merged stack now at 20, then the two new stacks.
        Assert.Equal(new[] { 20, 5, 20, 5 }, bag.GetAllItems().Select(i => i.m_stack));
    }

    [Fact]
    public void PlanRefusesWhatDoesNotFitUnlessPartialIsAllowed()
    {
        var bag = Holding(1, 1, Item(Fish, 15));
        // One 1x1 cell holding 15 has room for 5, so a full request for 10 gets null.
        Assert.Null(TackleStorage.PlanInsert(bag, Item(Fish, 10), 10));
        var partial = TackleStorage.PlanInsert(bag, Item(Fish, 10), 10, allowPartial: true);
        // With partial allowed, the 5 merge into the existing stack and no new item is added.
        Assert.Equal(5, partial.Amount);
        Assert.Empty(partial.Added);
        // A full bag gives null even when partial is allowed, and so does a request for 0.
        Assert.Null(TackleStorage.PlanInsert(Holding(1, 1, Item(Fish, 20)), Item(Fish, 1), 1, allowPartial: true));
        Assert.Null(TackleStorage.PlanInsert(Holding(1, 1), Item(Fish, 1), 0));
        // A stack already over the limit takes nothing rather than a negative merge.
        var over = TackleStorage.PlanInsert(Holding(2, 1, Item(Fish, 25)), Item(Fish, 5), 5);
        Assert.Empty(over.Stacks);
        Assert.Equal(5, Assert.Single(over.Added).m_stack);
    }

    [Fact]
    public void DepositAndWithdrawMoveFishThroughTheBagData()
    {
        var bagPrefab = new GameObject("BA_TackleBagDeer");
        var bag = new ItemDrop.ItemData { m_dropPrefab = bagPrefab };
        var caught = Item(Fish, 10, 1, 0); caught.m_customData[LandedFish.CatchId] = "net:1";
        var player = Holding(8, 4, bag, caught);

        // 11 is more than the 10 in the stack, so the deposit fails.
        Assert.False(TackleStorage.Deposit(player, bag, caught, 11));
        Assert.True(TackleStorage.Deposit(player, bag, caught, 7));
        Assert.Equal(3, caught.m_stack);
        // A fresh copy of the bag decodes what was written: 7 fish, catch tag cleared.
        var copy = new ItemDrop.ItemData { m_dropPrefab = bagPrefab, m_customData = new(bag.m_customData) };
        var stored = Assert.Single(TackleStorage.Read(copy).Inventory.GetAllItems());
        Assert.Equal((7, "FishRaw", false), (stored.m_stack, stored.m_dropPrefab.name, stored.m_customData.ContainsKey(LandedFish.CatchId)));
        // The weight is the 7 stored fish at weight 1 each.
        Assert.Equal(7f, TackleStorage.Weight(bag));

        // Taking all 7 back empties the bag and restores the player's total of 10 fish.
        Assert.True(TackleStorage.Withdraw(player, bag, TackleStorage.Read(bag).Inventory.GetAllItems()[0], 7));
        Assert.Empty(TackleStorage.Read(bag).Inventory.GetAllItems());
        Assert.Equal(10, player.GetAllItems().Where(TackleStorage.IsFish).Sum(i => i.m_stack));
    }

    [Fact]
    public void BagBlocksTeleportByItsContents()
    {
        var bag = new ItemDrop.ItemData();
        Assert.False(TackleStorage.BlocksTeleport(bag, false)); // no data never blocks
        TackleStorage.Commit(bag, Holding(2, 1, Item(Fish, 2)), "data");
        // Teleportable fish alone don't block.
        Assert.False(TackleStorage.BlocksTeleport(bag, false));

        var ore = Prefab("FishOre", new ItemDrop.ItemData.SharedData { m_itemType = ItemDrop.ItemData.ItemType.Fish, m_maxStackSize = 5, m_teleportable = false });
        TackleStorage.Commit(bag, Holding(2, 1, Item(Fish, 2), Item(ore, 1, 1, 0)), "data");
        // A non-teleportable fish blocks unless the second argument is true.
        Assert.True(TackleStorage.BlocksTeleport(bag, false));
        Assert.False(TackleStorage.BlocksTeleport(bag, true));

        // Raising the shared tool tier to 1000 and committing again makes the bag block even with
        // that argument true.
        ore.GetComponent<ItemDrop>().m_itemData.m_shared.m_toolTier = 1000;
        TackleStorage.Commit(bag, Holding(2, 1, Item(ore, 1)), "data");
        Assert.True(TackleStorage.BlocksTeleport(bag, true));

        bag.m_customData.Remove("BetterAngling.TackleBag.Teleport");
        Assert.True(TackleStorage.BlocksTeleport(bag, true)); // data without a flag blocks

        // Weight strings that aren't a finite, non-negative number all read as 0.
        foreach (string bad in new[] { "NaN", "-3", "Infinity", "heavy" })
        {
            bag.m_customData[TackleStorage.WeightKey] = bad;
            Assert.Equal(0f, TackleStorage.Weight(bag));
        }
    }

    [Fact]
    public void DamagedBagIsReadOnlyAndKeepsItsData()
    {
        var bagPrefab = new GameObject("BA_TackleBagDeer");
        ItemDrop.ItemData Bag(string raw) => new() { m_dropPrefab = bagPrefab, m_customData = { [TackleStorage.DataKey] = raw } };
        string Error(string raw) => TackleStorage.Read(Bag(raw)).Error;

        Assert.StartsWith("Unsupported bag dimensions.", Error(TackleStorage.Encode(Holding(6, 4, Item(Fish, 1))))); // 6x4 data in a 3x2 bag
        // Two items both at (0,0) in a valid 3x2 bag are refused as a bad slot.
        Assert.StartsWith("Invalid stored item or slot.", Error(TackleStorage.Encode(Holding(3, 2, Item(Fish, 1), Item(Fish, 2)))));
        byte[] longer = Convert.FromBase64String(TackleStorage.Encode(Holding(3, 2, Item(Fish, 1)))).Append((byte)0).ToArray();
        Assert.StartsWith("Unexpected trailing bag data.", Error(Convert.ToBase64String(longer)));
        Assert.NotNull(Error("not base64!"));

        var wood = Prefab("Wood", new ItemDrop.ItemData.SharedData { m_itemType = ItemDrop.ItemData.ItemType.Material, m_maxStackSize = 50 });
        // Encode throws for a non-fish item instead of writing it.
        Assert.Throws<InvalidOperationException>(() => TackleStorage.Encode(Holding(3, 2, Item(wood, 1))));

        var damaged = Bag("not base64!");
        var fish = Item(Fish, 4, 1, 0);
        var player = Holding(8, 4, damaged, fish);
        Assert.False(TackleStorage.Read(damaged).Readable);
        // A bag that can't be read refuses deposits, leaving the fish stack and the raw data
        // unchanged.
        Assert.False(TackleStorage.Deposit(player, damaged, fish, 4));
        Assert.Equal(4, fish.m_stack);
        Assert.Equal("not base64!", damaged.m_customData[TackleStorage.DataKey]);
    }
}
