/*
 * Converts single equipment items to and from a Base64 text record and rebuilds them from their
 * prefab. Encode writes a fixed header, the prefab name and the item's own save data. TryDecode
 * checks every part of that layout before returning an item. Any failure comes back as false with
 * a message, not as an exception.
 */
using System;
using UnityEngine;

namespace BetterAngling
{
    /// <summary>
    /// Durable equipment records for Eternal Hunt inventories.
    /// </summary>
    internal static class EquipmentRecord
    {
        private const int Magic = 0x42414531; // "BAE1"
        private const int ItemVersion = 110;

        /// <summary>
        /// Builds a fresh copy from the prefab's ItemDrop data, with a stack of one and not
        /// equipped. It throws for an unknown prefab name, and TryDecode relies on that throw to
        /// reject unknown records.
        /// </summary>
        internal static ItemDrop.ItemData Create(string prefab)
        {
            GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
            if (go == null) throw new InvalidOperationException("Missing equipment: " + prefab);
            ItemDrop.ItemData item = go.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = go;
            item.m_stack = 1;
            item.m_equipped = false;
            return item;
        }

        internal static string Encode(ItemDrop.ItemData source)
        {
            if (source?.m_dropPrefab == null)
                throw new InvalidOperationException("Equipment has no prefab.");
            // Encodes a clone, so the caller's item keeps its real stack size and equipped flag.
            ItemDrop.ItemData item = source.Clone();
            item.m_stack = 1;
            item.m_equipped = false;
            ZPackage package = new ZPackage();
            package.Write(Magic);
            package.Write(1);
            package.Write(ItemVersion);
            package.Write(item.m_dropPrefab.name);
            item.Save(package);
            return Convert.ToBase64String(package.GetArray());
        }

        internal static bool TryDecode(string raw, Func<ItemDrop.ItemData, bool> accepts,
            out ItemDrop.ItemData item, out string error)
        {
            item = null;
            error = null;
            try
            {
                // Rejects empty input or input longer than 0x200000 characters before the Base64
                // is decoded.
                if (string.IsNullOrEmpty(raw) || raw.Length > 0x200000)
                    throw new InvalidOperationException("Invalid equipment record size.");
                ZPackage package = new ZPackage(Convert.FromBase64String(raw));
                if (package.ReadInt() != Magic || package.ReadInt() != 1 ||
                    package.ReadInt() != ItemVersion)
                    throw new InvalidOperationException("Unsupported equipment save version.");
                string prefab = package.ReadString();
                // Called before Load so an unknown prefab fails early; its result also supplies
                // the trusted prefab and shared data below.
                ItemDrop.ItemData expected = Create(prefab);
                (int hash, ItemDrop.ItemData loaded) = ItemDrop.ItemData.Load(package, (Version.Item)ItemVersion);
                // The saved id must hash to the prefab name from the header, and the package must
                // be read to its end, so no trailing bytes are accepted.
                if (hash != prefab.GetStableHashCode() || package.GetPos() != package.Size())
                    throw new InvalidOperationException("Invalid equipment identifier/data.");
                item = loaded;
                // Prefab and shared data come from the current prefab, not from the record.
                item.m_dropPrefab = expected.m_dropPrefab;
                item.m_shared = expected.m_shared;
                if (item.m_stack != 1 || item.m_quality < 1 || !accepts(item))
                    throw new InvalidOperationException("Unexpected equipment type.");
                return true;
            }
            catch (Exception e)
            {
                item = null;
                error = e.Message + " Original equipment data is preserved.";
                return false;
            }
        }
    }
}
