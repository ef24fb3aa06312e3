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
