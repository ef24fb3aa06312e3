using UnityEngine;
using Xunit;

// Job 26: combat tweaks — a boarding pike spares the ship its wielder stands in; a knife works while swimming.
public class JobCombatTests
{

    // The player stands on the deck of a Karve out at sea and thrusts the weapon down at the deck; returns the hull's health after.
    static float HullAfterThrust(string weapon)
    {
        Player player = Player.m_localPlayer;
        Vector3 sea = new Vector3(0f, 30f, 700f);
        player.TeleportTo(sea + Vector3.up, Quaternion.identity, true);
        for (int i = 0; i < 600 && player.IsTeleporting(); i++) GameHost.RunFrames(1);
        WearNTear hull = Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"), sea, Quaternion.identity).GetComponent<WearNTear>();
        player.transform.position = sea + Vector3.up * 1.3f; GameHost.RunFrames(2);
        float before = hull.GetHealth();
        Assert.True(player.EquipItem(JobGearTests.Give(weapon)));
        player.SetLookDir(new Vector3(0f, -1f, 1f)); GameHost.RunFrames(1);   // down at the deck ahead
        Assert.True(player.StartAttack(null, false));
        GameHost.RunSeconds(1f);
        return before - hull.GetHealth();
    }

    [Fact]
    public void BoardingPikeThrustSparesTheShipItsWielderStandsIn()
    {
        Started.Run(folder => Assert.Equal(0f, HullAfterThrust("BA_BoardingPike")));
    }

    // The same thrust with a plain atgeir does hit the hull: only pikes spare the ship.
    [Fact]
    public void OtherWeaponsStillStrikeTheShipUnderfoot()
    {
        Started.Run(folder => Assert.True(HullAfterThrust("AtgeirBlackmetal") > 0f));
    }

    // Off the ground in deep water: a knife equips, stays in hand and stabs; its secondary attack and an atgeir are refused.
    [Fact]
    public void KnifeEquipsAndStabsWhileSwimmingButAnAtgeirDoesNot()
    {
        Started.Run(folder =>
        {
            Player player = Player.m_localPlayer;
            player.TeleportTo(new Vector3(0f, 26f, 700f), Quaternion.identity, true);
            for (int i = 0; i < 600 && player.IsTeleporting(); i++) GameHost.RunFrames(1);
            GameHost.RunFrames(2);
            Assert.True(player.IsSwimming() && !player.IsOnGround());
            ItemDrop.ItemData knife = JobGearTests.Give("KnifeFlint");
            Assert.False(player.EquipItem(JobGearTests.Give("AtgeirBlackmetal")));
            Assert.True(player.EquipItem(knife));
            GameHost.RunFrames(5);
            Assert.Same(knife, player.GetRightItem());
            Assert.False(player.StartAttack(null, true));
            Assert.True(player.StartAttack(null, false));
        });
    }
}
