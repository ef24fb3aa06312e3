/*
 * Keeps fish and fishing bait inside a tackle bag item by serializing a small inventory to Base64
 * text in the item's custom data, and caches the decoded inventory per item object. Reads decode
 * and validate that text, and any failure leaves an empty, read-only inventory carrying an error
 * message. TryAdd, Withdraw and ConsumeBait each work on a Copy of the cached inventory, plan the
 * change, then Encode before Commit, so a rejected item throws before the bag's data is touched.
 * Commit writes weight, teleport class and contents together and installs the new inventory in the
 * cache, which later Weight and BlocksTeleport read without decoding.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace BetterAngling;

internal static class TackleStorage
{
    internal const string Prefab = "BA_TackleBag";
    /// <summary>
    /// Holds the encoded contents, and an item that carries this key is refused by Accepts, so one
    /// bag record cannot be stored inside another.
    /// </summary>
    internal const string DataKey = "BetterAngling.TackleBag.Data";
    internal const string WeightKey = "BetterAngling.TackleBag.Weight";
    internal const string SelectedKey = "BetterAngling.TackleBag.Bait";
    internal const string ActiveKey = "BetterAngling.TackleBag.Active";
    /// <summary>
    /// Takes the values "hard", "blocked" or "allowed", written by Commit and read by
    /// BlocksTeleport.
    /// </summary>
    const string TeleportKey = "BetterAngling.TackleBag.Teleport";
    /// <summary>
    /// Written into every header and passed to ItemDrop.ItemData.Load as the item version, and any
    /// stored value other than this one makes the bag unreadable.
    /// </summary>
    const int ItemFormat = 110;
    /// <summary>
    /// Width and Height size only legacy cargo records, because catalog bags take their size from
    /// their catalog definition.
    /// </summary>
    internal const int Width = 6, Height = 4, Magic = 0x42414731, Schema = 1;
    /// <summary>
    /// While this is null or empty IsBait is false for every item, so only fish can be stored.
    /// </summary>
    internal static string FishingAmmoType;

    /// <summary>
    /// Keyed by item object identity, so an entry lives only as long as its item.
    /// </summary>
    static readonly ConditionalWeakTable<ItemDrop.ItemData, State> Cache = new();
    /// <summary>
    /// Raw is the exact text the cached Inventory came from, and the cache is reused only while the
    /// item still holds that same text.
    /// </summary>
    internal sealed class State { internal string Raw; internal string Error; internal Inventory Inventory; internal bool Readable => Error == null; }

    internal static bool IsBag(ItemDrop.ItemData item) => item?.m_dropPrefab && TackleBagCatalog.Find(item.m_dropPrefab.name) != null;
    internal static bool IsBait(ItemDrop.ItemData item) => item?.m_shared is not null && !string.IsNullOrEmpty(FishingAmmoType) && item.m_shared.m_ammoType == FishingAmmoType && (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable);
    internal static bool IsFish(ItemDrop.ItemData item) => item?.m_shared is not null && (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Fish || item.m_dropPrefab && (item.m_dropPrefab.name == "FishRaw" || item.m_dropPrefab.name == "FishAnglerRaw"));
    internal static bool Accepts(ItemDrop.ItemData item) => item?.m_dropPrefab && item.m_shared is not null && !item.m_shared.m_questItem && !IsBag(item) && !item.m_customData.ContainsKey(DataKey) && (IsFish(item) || IsBait(item));
    /// <summary>
    /// Throws for an item whose prefab is not in the catalog, so callers check IsBag first.
    /// </summary>
    internal static State Read(ItemDrop.ItemData bag) { var definition = TackleBagCatalog.Find(bag.m_dropPrefab.name) ?? throw new InvalidOperationException("Unknown tackle bag."); return ReadSized(bag, definition.Width, definition.Height); }
    internal static State ReadLegacyCargo(ItemDrop.ItemData record) => ReadSized(record, Width, Height);

    static State ReadSized(ItemDrop.ItemData bag, int width, int height)
    {
        var state = Cache.GetOrCreateValue(bag);
        bag.m_customData.TryGetValue(DataKey, out var raw);
        // A change in the stored text or in the requested size forces a fresh decode, while an
        // earlier failure stays cached with its error until the text changes.
        if (state.Inventory is not null && state.Raw == raw && state.Inventory.GetWidth() == width && state.Inventory.GetHeight() == height) return state;
        // Resets the state before decoding so a failure cannot leave items from an earlier read
        // behind.
        state.Raw = raw; state.Inventory = new("Tackle bag", null, width, height); state.Error = null;
        // With no data key the bag is empty and readable, while a key holding null carries on into
        // the try block and fails there as unreadable.
        if (raw == null && !bag.m_customData.ContainsKey(DataKey)) return state;
        try
        {
            // Caps the Base64 text at 2 MiB before decoding it.
            if (raw.Length > 2 * 1024 * 1024) throw new InvalidOperationException("Bag data is too large.");
            var package = new ZPackage(Convert.FromBase64String(raw));
            // Header order is magic, schema, item format, width, height and item count, the same
            // order Encode writes.
            if (package.ReadInt() != Magic || package.ReadInt() != Schema) throw new InvalidOperationException("Unrecognized bag format.");
            if (package.ReadInt() != ItemFormat) throw new InvalidOperationException("Bag was saved with a different game inventory format.");
            if (package.ReadInt() != width || package.ReadInt() != height) throw new InvalidOperationException("Unsupported bag dimensions.");
            int count = package.ReadInt();
            // The count can be at most one item per slot, so a 6 by 4 bag allows 0 to 24.
            if (count < 0 || count > width * height) throw new InvalidOperationException("Invalid bag item count.");
            var slots = new HashSet<int>();
            for (int i = 0; i < count; i++)
            {
                string prefab = package.ReadString();
                // With no ObjectDB loaded every lookup fails and the whole bag reads as
                // unreadable.
                var source = ObjectDB.instance?.GetItemPrefab(prefab);
                var drop = source ? source.GetComponent<ItemDrop>() : null;
                if (drop == null) throw new InvalidOperationException("Missing stored item: " + prefab);
                var loaded = ItemDrop.ItemData.Load(package, (Version.Item)ItemFormat);
                // Load returns a hash along with the item, and it must equal the stable hash of
                // the prefab name stored just before it.
                if (loaded.Item1 != StringExtensionMethods.GetStableHashCode(prefab)) throw new InvalidOperationException("Stored item identifier mismatch.");
                // Shared data and prefab come from the live prefab, not from the stored bytes.
                var item = loaded.Item2; item.m_shared = drop.m_itemData.m_shared; item.m_dropPrefab = source;
                // Slots are numbered row by row, so (2,1) in a width of 6 is slot 8, and a second
                // item in the same slot fails the HashSet add.
                if (!Accepts(item) || item.m_stack < 1 || item.m_stack > item.m_shared.m_maxStackSize || item.m_quality < 1 || item.m_gridPos.x < 0 || item.m_gridPos.x >= width || item.m_gridPos.y < 0 || item.m_gridPos.y >= height || !slots.Add(item.m_gridPos.y * width + item.m_gridPos.x)) throw new InvalidOperationException("Invalid stored item or slot.");
                state.Inventory.GetAllItems().Add(item);
            }
            if (package.GetPos() != package.Size()) throw new InvalidOperationException("Unexpected trailing bag data.");
            // Fish stacks are merged only when the item is a catalog bag.
            if (IsBag(bag)) LandedFish.Consolidate(state.Inventory);
            state.Inventory.UpdateTotalWeight();
        }
        catch (Exception ex) { state.Error = ex.Message + " Original contents are preserved; this bag is read-only."; state.Inventory = new("Unreadable tackle bag", null, width, height); }
        return state;
    }

    /// <summary>
    /// Cloning every item lets callers edit the copy without touching the cached inventory until
    /// Commit.
    /// </summary>
    internal static Inventory Copy(Inventory source)
    {
        var result = new Inventory(source.GetName(), null, source.GetWidth(), source.GetHeight());
        foreach (var item in source.GetAllItems()) result.GetAllItems().Add(item.Clone());
        result.UpdateTotalWeight();
        return result;
    }
    /// <summary>
    /// Two items stack only when prefab, quality, variant, world level, crafter, durability, flags
    /// and every custom data pair all match.
    /// </summary>
    internal static bool SameStack(ItemDrop.ItemData a, ItemDrop.ItemData b) => a.m_dropPrefab && b.m_dropPrefab && a.m_dropPrefab.name == b.m_dropPrefab.name && a.m_quality == b.m_quality && a.m_variant == b.m_variant && a.m_worldLevel == b.m_worldLevel && a.m_crafterID == b.m_crafterID && a.m_crafterName == b.m_crafterName && a.m_durability == b.m_durability && a.m_pickedUp == b.m_pickedUp && a.m_cheated == b.m_cheated && a.m_customData.Count == b.m_customData.Count && a.m_customData.All(pair => b.m_customData.TryGetValue(pair.Key, out var value) && value == pair.Value);
    /// <summary>
    /// Stacks holds new stack sizes for existing items and Added holds new items for empty slots,
    /// and nothing changes until Apply runs.
    /// </summary>
    internal sealed class InsertPlan { internal int Amount; internal readonly List<KeyValuePair<ItemDrop.ItemData, int>> Stacks = []; internal readonly List<ItemDrop.ItemData> Added = []; internal void Apply(Inventory inventory) { foreach (var merge in Stacks) merge.Key.m_stack = merge.Value; inventory.GetAllItems().AddRange(Added); inventory.UpdateTotalWeight(); } }
    /// <summary>
    /// Tops up matching stacks in list order, then fills empty slots in row-major order, and
    /// returns null unless the whole amount fits or allowPartial is set and some of it fits. With a
    /// max stack of 20, an existing stack of 15 and 30 incoming, 5 merge, then one free slot gets
    /// 20 and the next gets 5.
    /// </summary>
    internal static InsertPlan PlanInsert(Inventory target, ItemDrop.ItemData incoming, int amount, bool allowPartial = false)
    {
        if (amount <= 0 || incoming?.m_shared is null || incoming.m_shared.m_maxStackSize < 1) return null;
        var result = new InsertPlan(); int remaining = amount;
        foreach (var item in target.GetAllItems()) if (SameStack(item, incoming)) { int merge = Math.Min(remaining, Math.Max(0, item.m_shared.m_maxStackSize - item.m_stack)); if (merge > 0) result.Stacks.Add(new(item, item.m_stack + merge)); remaining -= merge; if (remaining == 0) break; }
        // Occupied slots use the same row-major numbering that the loop below walks.
        var occupied = new HashSet<int>(target.GetAllItems().Select(item => item.m_gridPos.y * target.GetWidth() + item.m_gridPos.x));
        // New items are clones of incoming, so the caller's item is never changed here.
        for (int slot = 0; remaining > 0 && slot < target.GetWidth() * target.GetHeight(); slot++) if (occupied.Contains(slot)) continue; else { var item = incoming.Clone(); item.m_stack = Math.Min(remaining, incoming.m_shared.m_maxStackSize); item.m_gridPos = new(slot % target.GetWidth(), slot / target.GetWidth()); item.m_equipped = false; result.Added.Add(item); remaining -= item.m_stack; }
        result.Amount = amount - remaining; return remaining == 0 || allowPartial && result.Amount > 0 ? result : null;
    }
    internal static string Encode(Inventory contents)
    {
        var write = new ZPackage(); write.Write(Magic); write.Write(Schema); write.Write(ItemFormat); write.Write(contents.GetWidth()); write.Write(contents.GetHeight()); write.Write(contents.GetAllItems().Count);
        // Throws on any item Accepts refuses, which aborts the whole change before Commit.
        foreach (var item in contents.GetAllItems()) { if (!Accepts(item)) throw new InvalidOperationException("Only fish and fishing bait may be stored."); write.Write(item.m_dropPrefab.name); item.Save(write); }
        return Convert.ToBase64String(write.GetArray());
    }
    /// <summary>
    /// Expects encoded to come from contents, and contents itself becomes the cached inventory.
    /// </summary>
    internal static void Commit(ItemDrop.ItemData bag, Inventory contents, string encoded)
    {
        contents.UpdateTotalWeight();
        // Round-trip format with the invariant culture lets Weight parse the exact value back.
        string weight = contents.GetTotalWeight().ToString("R", CultureInfo.InvariantCulture);
        // Any item with a tool tier of 1000 or more makes the class "hard", otherwise any
        // non-teleportable item makes it "blocked".
        string block = contents.GetAllItems().Any(item => item.m_shared.m_toolTier >= 1000) ? "hard" : contents.GetAllItems().Any(item => !item.m_shared.m_teleportable) ? "blocked" : "allowed";
        bag.m_customData[WeightKey] = weight; bag.m_customData[TeleportKey] = block; bag.m_customData[DataKey] = encoded;
        // Marks the bag as cheated when any stored item is, and this never clears the flag.
        if (contents.GetAllItems().Any(item => item.m_cheated)) bag.m_cheated = true;
        var state = Cache.GetOrCreateValue(bag); state.Raw = encoded; state.Inventory = contents; state.Error = null;
    }
    /// <summary>
    /// Returns 0 when the value is missing, unparsable, NaN, infinite or negative.
    /// </summary>
    internal static float Weight(ItemDrop.ItemData bag) => bag.m_customData.TryGetValue(WeightKey, out var raw) && float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float weight) && !float.IsNaN(weight) && !float.IsInfinity(weight) && weight >= 0 ? weight : 0;
    /// <summary>
    /// An empty or missing data key never blocks, while a missing class or "hard" always blocks. A
    /// "blocked" bag blocks only when allowAll is false.
    /// </summary>
    internal static bool BlocksTeleport(ItemDrop.ItemData bag, bool allowAll) => bag.m_customData.TryGetValue(DataKey, out var raw) && !string.IsNullOrEmpty(raw) && (!bag.m_customData.TryGetValue(TeleportKey, out var block) || block == "hard" || (!allowAll && block != "allowed"));

    /// <summary>
    /// Stores the storage form that LandedFish.ForStorage returns, and leaves removing the amount
    /// from the source to the caller.
    /// </summary>
    internal static bool TryAdd(ItemDrop.ItemData bag, ItemDrop.ItemData incoming, int amount)
    {
        if (!IsBag(bag) || !Accepts(incoming)) return false;
        var state = Read(bag); if (!state.Readable) return false;
        var next = Copy(state.Inventory); var plan = PlanInsert(next, LandedFish.ForStorage(incoming), amount); if (plan == null) return false;
        plan.Apply(next); string encoded = Encode(next); Commit(bag, next, encoded); return true;
    }
    /// <summary>
    /// Runs the same checks and plan on the cached inventory without changing anything, since
    /// PlanInsert only reads it.
    /// </summary>
    internal static bool CanStore(ItemDrop.ItemData bag, ItemDrop.ItemData incoming, int amount) => IsBag(bag) && Accepts(incoming) && Read(bag) is { Readable: true } state && PlanInsert(state.Inventory, LandedFish.ForStorage(incoming), amount) != null;

    internal static bool Deposit(Inventory playerInventory, ItemDrop.ItemData bag, ItemDrop.ItemData source, int amount)
    {
        // The source stack shrinks only after TryAdd has already committed the bag.
        if (!playerInventory.ContainsItem(bag) || !playerInventory.ContainsItem(source) || amount < 1 || amount > source.m_stack || !TryAdd(bag, source, amount)) return false;
        if (amount == source.m_stack) playerInventory.GetAllItems().Remove(source); else source.m_stack -= amount;
        playerInventory.Changed(false, false); return true;
    }
    internal static bool Withdraw(Inventory playerInventory, ItemDrop.ItemData bag, ItemDrop.ItemData source, int amount)
    {
        // The source must be an item from the cached bag inventory, and the copy below finds its
        // clone by grid position.
        var state = Read(bag); if (!playerInventory.ContainsItem(bag) || !state.Readable || !state.Inventory.ContainsItem(source) || amount < 1 || amount > source.m_stack) return false;
        // Merges the player's fish first so the plan can top up the merged stacks.
        if (IsFish(source) && LandedFish.Consolidate(playerInventory)) playerInventory.Changed(false, false);
        var inventoryPlan = PlanInsert(playerInventory, source, amount);
        if (inventoryPlan is null) return false;
        var nextBag = Copy(state.Inventory); var nextSource = nextBag.GetAllItems().First(item => item.m_gridPos == source.m_gridPos); if (nextSource.m_stack == amount) nextBag.GetAllItems().Remove(nextSource); else nextSource.m_stack -= amount;
        string encoded = Encode(nextBag);
        // Grows the list before Commit so the AddRange in Apply needs no further reallocation once
        // the bag has been rewritten.
        var items = playerInventory.GetAllItems(); if (items.Capacity < items.Count + inventoryPlan.Added.Count) items.Capacity = items.Count + inventoryPlan.Added.Count;
        Commit(bag, nextBag, encoded); inventoryPlan.Apply(playerInventory); playerInventory.Changed(false, false); return true;
    }
    internal static bool ConsumeBait(ItemDrop.ItemData bag, ItemDrop.ItemData source, out ItemDrop.ItemData consumed)
    {
        // Removes exactly one bait and hands back a one-item clone of the source.
        consumed = null; var state = Read(bag); if (!state.Readable || !state.Inventory.ContainsItem(source) || !IsBait(source) || source.m_stack < 1) return false;
        var next = Copy(state.Inventory); var stored = next.GetAllItems().First(item => item.m_gridPos == source.m_gridPos); if (stored.m_stack == 1) next.GetAllItems().Remove(stored); else stored.m_stack--;
        string encoded = Encode(next); consumed = source.Clone(); consumed.m_stack = 1; Commit(bag, next, encoded); return true;
    }
}
