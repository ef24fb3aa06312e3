using System;
using UnityEngine;

namespace BetterAngling;

/// <summary>What the sea remembers: one Moby's Tooth per realized world per voyage, once.</summary>
internal static class HuntToothReward
{
    internal const string Description =
        "A weathered ivory tooth from the White Whale. A testament to a battle survived, " +
        "but never won.\n\nThe sea remembers.";
    private static string warned;

    /// <summary>
    /// One receipt per world and voyage id, stored on the player.
    /// </summary>
    internal static string Receipt(long world, string id) => "BA_hunt_tooth_" + world + "_" + id;

    /// <summary>
    /// True once the tooth is held or was already granted. False means try again later, with
    /// nothing changed.
    /// </summary>
    internal static bool Receive(long world, string id)
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead() || player.IsTeleporting() || player.transform.position.y > 1000)
        {
            return false;
        }

        string receipt = Receipt(world, id);
        if (player.m_customData.ContainsKey(receipt))
        {
            return true;
        }

        ItemDrop.ItemData tooth = EquipmentRecord.Create("BA_MobyTrophy");
        if (tooth == null)
        {
            return false;
        }

        tooth.m_customData["BA_eternal_hunt"] = world + "/" + id;
        // Warns once per receipt, not every retry.
        if (!player.GetInventory().CanAddItem(tooth) || !player.GetInventory().AddItem(tooth))
        {
            if (warned != receipt)
            {
                warned = receipt;
                player.Message(MessageHud.MessageType.Center, "Moby Dick's Tooth awaits you. Make room in your inventory.");
            }

            return false;
        }

        // The tooth and its receipt must live and die together. InventoryGui may save moments after
        // AddItem; if that save loses, the unwritten world still awards the tooth on the next login.
        player.m_customData[receipt] = "received";
        try
        {
            HuntProfileSavePatch.Save();
        }
        catch (Exception exception)
        {
            // Rolls back both the item and the receipt, so a failed save neither loses nor
            // duplicates the tooth.
            player.GetInventory().RemoveItem(tooth);
            player.m_customData.Remove(receipt);
            UnityEngine.Debug.LogWarning("[ETERNAL TOOTH] Grant remains pending: " + exception.Message);
            return false;
        }

        player.Message(MessageHud.MessageType.Center, "Moby Dick's Tooth\nThe sea remembers.");
        return true;
    }
}
