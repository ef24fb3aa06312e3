using System.Linq;
using BetterAngling;
using UnityEngine;
using Xunit;

// Job 15 (expedition gear): the boat hook hooks and hauls a pot buoy under an ExpeditionAuthority lease.
public class JobGearExpeditionTests
{
    // A Karve 700 m out at sea with the local player on its deck and a baited pot lowered ahead of him.
    static LobsterPot PotFromAboard()
    {
        Player player = Player.m_localPlayer; Inventory pack = player.GetInventory();
        JobGearTests.Aboard();
        pack.AddItem(ObjectDB.instance.GetItemPrefab("FishRaw"), 1);
        player.UseItem(pack, pack.AddItem(ObjectDB.instance.GetItemPrefab("BA_DeepOceanPot"), 1), true);
        return LobsterPot.All.Single();
    }

    [Fact]
    public void BoatHookHooksAPotBuoyUnderALeaseAndHaulsItAboard()
    {
        Started.Run(_ =>
        {
            Player player = Player.m_localPlayer; Inventory pack = player.GetInventory();
            Assert.True(new[] { "BA_BoatHook", "BA_FishHoldKit", "BA_CatchJournal" }.All(n => ObjectDB.instance.m_recipes.Any(r => r.name == "Recipe_" + n && r.m_enabled)));
            LobsterPot pot = PotFromAboard();
            GameHost.RunSeconds(125f);
            player.UseItem(pack, pack.AddItem(ObjectDB.instance.GetItemPrefab("BA_BoatHook"), 1), false);
            Assert.Same(pot, ExpeditionGear.Instance.Hooked);
            Assert.Equal(player.GetZDOID(), pot.Data.GetZDOID(ExpeditionAuthority.UserKey));
            // Use is held to haul and let go while stamina comes back.
            for (int i = 0; i < 20 && pot != null; i++) { ZInput.PressButton("Use"); GameHost.RunSeconds(2f); ZInput.ReleaseButton("Use"); GameHost.RunSeconds(3f); }
            Assert.InRange(pack.GetAllItems().Where(i => i.m_dropPrefab.name == "BA_Lobster").Sum(i => i.m_stack), 1, 3);
            Assert.Null(ExpeditionGear.Instance.Hooked);
        }, "[Lobster pots]\nSoakDays = 0.1\n");
    }

    // Another crew member's lease request (the RPC BA_ExpeditionLeaseRequest) is refused while the hook's lease is live
    // and granted once the hook lets the buoy go.
    [Fact]
    public void PotLeaseIsRefusedToASecondHolderUntilTheHookReleasesIt()
    {
        Started.Run(_ =>
        {
            Player player = Player.m_localPlayer; Inventory pack = player.GetInventory();
            LobsterPot pot = PotFromAboard();
            ItemDrop.ItemData hook = pack.AddItem(ObjectDB.instance.GetItemPrefab("BA_BoatHook"), 1);
            player.UseItem(pack, hook, false);
            ZDOID crew = Object.Instantiate(Game.instance.m_playerPrefab, pot.transform.position + Vector3.up, Quaternion.identity).GetComponent<ZNetView>().GetZDO().m_uid;
            pot.GetComponent<ZNetView>().InvokeRPC("BA_ExpeditionLeaseRequest", crew, System.Guid.NewGuid().ToString("N"));
            Assert.Equal(player.GetZDOID(), pot.Data.GetZDOID(ExpeditionAuthority.UserKey));
            player.UseItem(pack, hook, false);
            pot.GetComponent<ZNetView>().InvokeRPC("BA_ExpeditionLeaseRequest", crew, System.Guid.NewGuid().ToString("N"));
            Assert.Equal(crew, pot.Data.GetZDOID(ExpeditionAuthority.UserKey));
        });
    }
}
