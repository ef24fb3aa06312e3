using System.Linq;
using BetterAngling;
using UnityEngine;
using Xunit;

// Jobs 20-25: the White Whale realm, its boss, the hunt story, the Eternal Hunt, Ishmael and the Pequod fittings.
public class JobHuntTests
{
    // Takes the local player to Ishmael's reserved shore site and waits until the shack is built.
    internal static IshmaelShack VisitIshmael()
    {
        GameHost.RunSeconds(2f);
        Assert.True(IshmaelQuest.Site(out Vector3 site, out _));
        Player.m_localPlayer.TeleportTo(site + Vector3.forward * 3f, Quaternion.identity, true);
        GameHost.RunSeconds(20f);
        return Object.FindObjectsByType<IshmaelShack>(FindObjectsSortMode.None).Single();
    }

    // Hears Ishmael's story (he hands over the whalebone call), then stands on a Karve 700 m out at sea (50 m deep).
    internal static Ship HearIshmaelThenSail()
    {
        IshmaelShack shack = VisitIshmael();
        Player player = Player.m_localPlayer;
        player.transform.position = shack.Resident.transform.position + Vector3.forward;
        player.Interact(shack.Resident.gameObject, false, false);
        var ship = Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"), new Vector3(0, 30, 700), Quaternion.identity).GetComponent<Ship>();
        player.transform.position = ship.transform.position + Vector3.up * 1.3f;
        GameHost.RunSeconds(1f);
        return ship;
    }

    [Fact]
    public void WhiteWhaleCallCarriesTheBoatIntoTheArenaAndSpawnsTheBoss()
    {
        Started.Run(folder =>
        {
            Ship ship = HearIshmaelThenSail();
            Player player = Player.m_localPlayer;
            player.UseItem(player.GetInventory(), player.GetInventory().GetAllItems().Single(i => i.m_dropPrefab?.name == "BA_WhiteWhaleCall"), true);
            Assert.Equal(MobyRealmState.Opening, MobyRealm.Active.State);
            GameHost.RunSeconds(9f);
            Assert.Equal(MobyRealmState.Battle, MobyRealm.Active.State);
            Assert.Equal(new Vector3(0, 6000, -105), MobyRealm.Active.Boat.transform.position);
            Assert.True(player.transform.position.y > 5990f);
            Assert.NotNull(Object.FindObjectsByType<WhiteWhaleBoss>(FindObjectsSortMode.None).Single());
        });
    }

    [Fact]
    public void IshmaelsShackIsBuiltOnceAndHisRefugeBlocksDamage()
    {
        Started.Run(folder =>
        {
            IshmaelShack shack = VisitIshmael();
            Assert.True(ZoneSystem.instance.GetGlobalKey("ba_ishmael_built"));
            Player player = Player.m_localPlayer;
            player.transform.position = shack.Resident.transform.position + Vector3.forward;
            player.Interact(shack.Resident.gameObject, false, false);
            Assert.Equal("hunt", player.m_customData[IshmaelQuest.QuestKey]);
            Assert.Contains(player.GetInventory().GetAllItems(), i => i.m_dropPrefab?.name == "BA_WhiteWhaleCall");
            Assert.Equal("Ishmael — The Last Harpoon", TextViewer.instance.m_topic);
            float health = player.GetHealth();
            player.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 30f } });
            Assert.Equal(health, player.GetHealth());
        });
    }
}
