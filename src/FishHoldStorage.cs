/*
 * Converts a fish hold between a stored string and a six-column Inventory. Read accepts two kinds
 * of input. Strings with the prefix are a base64 ZPackage holding a version, a capacity, an item
 * count and then each item's prefab name and saved data. Any other non-empty string goes through
 * the legacy tackle reader. Either path ends in Validate and consolidation, and then Resize fits
 * the result to the requested slot count. Encode writes the prefixed format, and Resize is also
 * available to callers on its own.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace BetterAngling;

internal static class FishHoldStorage
{
    private const string Prefix = "BAH2:";

    internal static TackleStorage.State Read(string raw, int slots)
    {
        var result = new TackleStorage.State
            { Raw = raw, Inventory = new("Fish hold", null, 6, slots / 6) };
        // An empty or null string yields an empty grid of slots / 6 rows with no error.
        if (string.IsNullOrEmpty(raw)) return result;
        try
        {
            // 2097152 characters is 2 MiB. Larger strings are rejected before any decoding.
            if (raw.Length > 2097152) throw new Exception("Hold data is too large.");
            if (!raw.StartsWith(Prefix, StringComparison.Ordinal))
            {
                // Wraps the raw string in a temporary item's custom data so the legacy tackle
                // reader can parse it. The items are cloned into the new grid.
                var legacy = TackleStorage.ReadLegacyCargo(new()
                    { m_customData = { ["BetterAngling.TackleBag.Data"] = raw } });
                if (!legacy.Readable) throw new Exception(legacy.Error);
                foreach (var item in legacy.Inventory.GetAllItems()) result.Inventory.GetAllItems().Add(item.Clone());
            }
            else
            {
                var p = new ZPackage(Convert.FromBase64String(raw.Substring(Prefix.Length)));
                var version = p.ReadInt();
                if (version != 110) throw new Exception("Unsupported saved item version.");
                var capacity = p.ReadInt();
                var count = p.ReadInt();
                // Only 24 to 60 cells in whole rows of six are accepted, which is 4 to 10 rows,
                // and the count may not exceed the capacity.
                if (capacity < 24 || capacity > 60 || capacity % 6 != 0 || count < 0 || count > capacity)
                    throw new Exception("Unsupported hold capacity.");
                result.Inventory = new("Fish hold", null, 6, capacity / 6);
                for (var i = 0; i < count; ++i)
                {
                    var id = p.ReadString();
                    var prefab = ObjectDB.instance.GetItemPrefab(id);
                    if (prefab == null) throw new Exception("Missing fish: " + id);
                    var (key, item) = ItemDrop.ItemData.Load(p, (Version.Item)version);
                    // The key saved with each item must equal the stable hash of the prefab name
                    // written before it. Shared data is then taken from the current prefab, not
                    // from the save.
                    if (key != id.GetStableHashCode()) throw new Exception("Fish identifier mismatch.");
                    (item.m_dropPrefab, item.m_shared) = (prefab, prefab.GetComponent<ItemDrop>().m_itemData.m_shared);
                    result.Inventory.GetAllItems().Add(item);
                }
                // Leftover bytes after the last item mean the data does not match this layout, so
                // the read fails.
                if (p.GetPos() != p.Size()) throw new Exception("Unexpected trailing hold data.");
            }
            Validate(result.Inventory);
            LandedFish.Consolidate(result.Inventory);
            result.Inventory = Resize(result.Inventory, slots);
        }
        catch (Exception error)
        {
            // Any failure gives an empty read-only grid and an error message. Raw still holds the
            // untouched input string.
            result.Error = error.Message + " Original contents preserved; storage is read-only.";
            result.Inventory = new("Unreadable hold", null, 6, slots / 6);
        }
        return result;
    }

    /// <summary>
    /// Every item must be a fish with a stack of 1 up to its max and a quality of at least 1. It
    /// must also lie inside the six columns and the grid height, and no two items may share a cell
    /// index y * 6 + x.
    /// </summary>
    private static void Validate(Inventory inventory)
    {
        var occupied = new System.Collections.Generic.HashSet<int>();
        foreach (var item in inventory.GetAllItems())
            if (!TackleStorage.IsFish(item) || item.m_stack < 1 || item.m_stack > item.m_shared.m_maxStackSize ||
                item.m_quality < 1 || item.m_gridPos.x is < 0 or >= 6 ||
                item.m_gridPos.y < 0 || item.m_gridPos.y >= inventory.GetHeight() ||
                !occupied.Add(item.m_gridPos.y * 6 + item.m_gridPos.x))
                throw new Exception("Invalid fish or slot.");
    }

    /// <summary>
    /// Validate throws before anything is written, so an invalid grid produces no string. The
    /// capacity written is the grid's current height times six.
    /// </summary>
    internal static string Encode(Inventory inventory)
    {
        Validate(inventory);
        var p = new ZPackage();
        p.Write(110);
        p.Write(6 * inventory.GetHeight());
        p.Write(inventory.NrOfItems());
        foreach (var item in inventory.GetAllItems())
        {
            p.Write(item.m_dropPrefab.name);
            item.Save(p);
        }
        return Prefix + Convert.ToBase64String(p.GetArray());
    }

    internal static Inventory Resize(Inventory old, int slots)
    {
        // The grid keeps at least enough rows for every item. With 24 slots and 30 items, rows =
        // max(4, (30 + 5) / 6) = max(4, 5) = 5.
        var rows = Math.Max(slots / 6, (old.NrOfItems() + 5) / 6);
        var resized = new Inventory("Fish hold", null, 6, rows);
        // Only items that stay inside the new height reserve their cells. Items below the cut take
        // the free cells that remain.
        var occupied = new System.Collections.Generic.HashSet<int>(old.GetAllItems()
            .Where(i => i.m_gridPos.y < rows)
            .Select(i => i.m_gridPos.y * 6 + i.m_gridPos.x));
        var next = 0;
        foreach (var original in old.GetAllItems())
        {
            var item = original.Clone();
            // Displaced items fill the lowest free cell in row-major order. The row count
            // guarantees one exists for each of them.
            if (item.m_gridPos.y >= rows)
            {
                while (occupied.Contains(next)) ++next;
                item.m_gridPos = new Vector2i(next % 6, next / 6);
                occupied.Add(next++);
            }
            resized.GetAllItems().Add(item);
        }
        Validate(resized);
        // Works on clones, so the old inventory is left unchanged. The total weight is recomputed
        // for the new grid.
        resized.UpdateTotalWeight();
        return resized;
    }
}
