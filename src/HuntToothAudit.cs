/*
 * Runs an in-game audit of the trophy item as a coroutine. It first checks how the prefab is set
 * up, then drives native receipt, drop, pickup, chest and item-stand actions in sequence. Each
 * stage relies on the trophy count left in the player's inventory by the one before: two after the
 * receipts, still two after drop and pickup, and one while a copy sits in the chest. The first
 * failed check throws and ends the coroutine. Each stand pass also logs placement data and
 * captures a still image.
 */
using System;
using System.Collections;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace BetterAngling
{
    internal static class HuntToothAudit
    {
        /// <summary>
        /// Throws before logging, so only passing checks reach the log, and an exception thrown
        /// inside the coroutine stops every later stage.
        /// </summary>
        static void Check(bool pass, string message, ManualLogSource log) { if (!pass) throw new InvalidOperationException("Tooth audit: " + message); log.LogInfo("[TOOTH CHECK] " + message); }

        internal static IEnumerator Run(string root, Player player, ManualLogSource log)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab("BA_MobyTrophy");
            var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            var pixels = shared.m_icons.Single().texture.GetPixels32();
            // The icon must contain both fully transparent and fully opaque pixels. The collider
            // search includes inactive children, but only an enabled, non-trigger collider counts.
            Check(shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy && shared.m_maxStackSize == 1 && pixels.Any(p => p.a == 0) && pixels.Any(p => p.a == 255) && prefab.GetComponent<ZNetView>() && prefab.GetComponent<Rigidbody>() && prefab.GetComponentsInChildren<Collider>(true).Any(c => c.enabled && !c.isTrigger), "Networked pickup, solid collider, trophy type and transparent icon", log);
            // Passes only if no recipe produces the trophy and no registered prefab's
            // CharacterDrop table lists it.
            Check(!ObjectDB.instance.m_recipes.Any(r => r != null && r.m_item?.gameObject == prefab) && !ZNetScene.instance.m_prefabs.Where(p => p).Select(p => p.GetComponent<CharacterDrop>()).Any(d => d && d.m_drops.Any(entry => entry.m_prefab == prefab)), "No recipe or ordinary creature drop for the trophy", log);

            player.SetGodMode(true);
            var inventory = player.GetInventory();
            long world = ZNet.instance.GetWorldUID();
            string first = "tooth-audit-first";
            string second = "tooth-audit-second";
            // Re-queries the inventory on every call, so each check sees the current trophy count
            // rather than a snapshot.
            Func<ItemDrop.ItemData[]> owned = () => inventory.GetAllItems().Where(i => i.m_dropPrefab == prefab).ToArray();
            // All three calls must return true, including the replay of `first`. Because three
            // successful calls leave only two trophies, the replay added nothing. The && order
            // also stops at the first false result.
            Check(HuntToothReward.Receive(world, first) && HuntToothReward.Receive(world, first) && HuntToothReward.Receive(world, second) && owned().Length == 2, "Two different hunt receipts award two teeth. Replaying one receipt awards none", log);

            // Each trophy is told apart by its receipt id, which the code matches as the suffix of
            // the BA_eternal_hunt custom data value.
            var carried = owned().First(i => i.m_customData["BA_eternal_hunt"].EndsWith(first));
            Check(player.DropItem(inventory, carried, 1), "Drop from the player's inventory", log);
            // Single fails unless exactly one world drop carries this receipt.
            var dropped = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Single(d => d.m_itemData.m_shared == shared && d.m_itemData.m_customData["BA_eternal_hunt"].EndsWith(first));
            // The count returns to two only if the pickup put the same item back into the
            // inventory.
            Check(dropped.GetComponent<ZNetView>().IsValid() && player.Pickup(dropped.gameObject, false, false) && owned().Length == 2, "Pick up the dropped item through the native player action", log);

            Vector3 origin = player.transform.position + Vector3.up;
            var chestObject = UnityEngine.Object.Instantiate(Jotunn.Managers.PrefabManager.Instance.GetPrefab("piece_chest_wood"), origin + Vector3.right, Quaternion.identity);
            var chest = chestObject.GetComponent<Container>();
            var chestInventory = chest.GetInventory();
            chestInventory.MoveItemToThis(inventory, owned()[0]);
            chest.Save();
            var package = new ZPackage();
            chestInventory.Save(package);
            chestInventory.RemoveAll();
            // Reloads from a copy of the saved bytes into the cleared inventory, so the item read
            // back next is a deserialized one.
            chestInventory.Load(new ZPackage(package.GetArray()));
            var stored = chestInventory.GetAllItems().Single();
            // One remaining owned trophy confirms the move took the item out of the player's
            // inventory.
            Check(stored.m_dropPrefab == prefab && stored.m_customData.ContainsKey("BA_eternal_hunt") && owned().Length == 1, "Chest storage survives a native inventory save/load", log);
            inventory.MoveItemToThis(chestInventory, stored);

            string[] stands = { "itemstand", "itemstandh" };
            foreach (string name in stands)
            {
                var standObject = UnityEngine.Object.Instantiate(Jotunn.Managers.PrefabManager.Instance.GetPrefab(name), origin + Vector3.forward * 2f, Quaternion.identity);
                var stand = standObject.GetComponent<ItemStand>();
                var trophy = owned()[0];
                Check(stand.CanAttach(trophy) && stand.UseItem(player, trophy), name + " accepts the trophy", log);
                // Waits up to six seconds of real time, one frame per loop, for the stand to spawn
                // its visual item.
                float seen = Time.realtimeSinceStartup + 6f;
                while (!stand.m_visualItem && Time.realtimeSinceStartup < seen) yield return null;
                Check(stand.HaveAttachment() && stand.m_visualItem, name + " mounted via native interaction", log);
                var visiblePieces = stand.m_visualItem.GetComponentsInChildren<MeshFilter>().Where(m => m.GetComponent<MeshRenderer>()?.enabled == true).ToArray();
                // Needs exactly four enabled renderers, each with a mesh and a texture named
                // tooth-patina. The sorted piece names must match the fixed list.
                Check(visiblePieces.Length == 4 && visiblePieces.All(m => m.sharedMesh && m.GetComponent<Renderer>().sharedMaterial.mainTexture?.name == "tooth-patina") && visiblePieces.Select(m => m.name).OrderBy(n => n).SequenceEqual(new[] { "Hanging_Loop", "Leather_Wrap", "Rope_Binding", "Tooth_Main" }), name + " displays all four original textured components", log);

                // Seeds the union with the first piece's bounds, then grows it to cover every
                // visible piece.
                Bounds bounds = visiblePieces[0].GetComponent<Renderer>().bounds;
                foreach (var piece in visiblePieces) bounds.Encapsulate(piece.GetComponent<Renderer>().bounds);
                string orientation = stand.m_orientationType.ToString();
                Vector3 anchor = stand.transform.InverseTransformPoint(stand.m_attachOther.position);
                Vector3 anchorRotation = stand.m_attachOther.eulerAngles;
                Vector3 itemRotation = stand.m_visualItem.transform.eulerAngles;
                log.LogInfo("[TOOTH PLACEMENT] " + name + " " + orientation + " local anchor " + anchor + " rotation " + anchorRotation + " item " + itemRotation + " bounds relative to stand " + (bounds.center - stand.transform.position) + " size " + bounds.size);
                foreach (var transform in stand.GetComponentsInChildren<Transform>(true)) transform.gameObject.layer = 31;
                using (var capture = new SquidCapture(root, true, true))
                {
                    capture.StudioLighting(1f, .45f, .58f);
                    // Each stand type uses its own camera direction toward the bounds centre.
                    Vector3 direction = name == "itemstand" ? new Vector3(.45f, .14f, 1.9f) : new Vector3(.42f, 1.45f, 1.6f);
                    capture.Still("moby-tooth-" + name + ".png", bounds.center, direction, .37f);
                }

                // After the capture, the stand must end up with no attachment, and it is then
                // destroyed through its network view.
                stand.DropItem();
                Check(!stand.HaveAttachment(), name + " releases its trophy", log);
                stand.GetComponent<ZNetView>().Destroy();
            }
            log.LogInfo("[TOOTH PASS] Original mesh, pickup/drop, chest, repeat receipts and both native stands.");
        }
    }
}
