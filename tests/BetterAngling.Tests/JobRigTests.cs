using System.Linq;
using UnityEngine;
using Xunit;

// Job 13, the deeper steps of the ship fishing rig: a harpooned creature secured and towed, the salvage trawl's haul.
public class JobRigTests
{
    // The local player travels out to sea, a Karve is placed on the water there, the player steps aboard and F9 fits the kit.
    static BetterAngling.ShipFishingRig RigAtSea(string kit)
    {
        Player player = Player.m_localPlayer;
        Vector3 sea = new Vector3(0f, 30f, 700f);
        player.TeleportTo(sea + Vector3.up, Quaternion.identity, true);
        for (int i = 0; i < 600 && player.IsTeleporting(); i++) GameHost.RunFrames(1);
        Ship ship = Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"), sea, Quaternion.identity).GetComponent<Ship>();
        player.transform.position = sea + Vector3.up * 1.3f;   // on its deck
        GameHost.RunFrames(2);
        player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(kit), 1);
        Input.Press(KeyCode.F9); GameHost.RunFrames(2);
        return ship.GetComponent<BetterAngling.ShipFishingRig>();
    }

    [Fact]
    public void HarpoonedCreatureIsSecuredAtTheHolderAndTowedByTheRig()
    {
        Started.Run(folder =>
        {
            var rig = RigAtSea("BA_HarpoonHolderKit");
            Player player = Player.m_localPlayer;
            Assert.Equal(1, rig.HolderTier);
            Character serpent = Object.Instantiate(ZNetScene.instance.GetPrefab("Serpent"), rig.HarpoonAnchor + new Vector3(0f, -1f, 12f), Quaternion.identity).GetComponent<Character>();
            serpent.SetHealth(serpent.GetMaxHealth() * 0.4f);   // a serpent the crew has already worn down
            GameHost.RunFrames(2);
            // The player's thrown harpoon strikes it: the projectile's hit carries the Harpooned status effect.
            var hit = new HitData { m_damage = { m_pierce = 30f }, m_point = serpent.transform.position, m_statusEffectHash = "Harpooned".GetStableHashCode() };
            hit.SetAttacker(player);
            serpent.Damage(hit);
            GameHost.RunFrames(2);
            player.Interact(rig.transform.Find("BA_HarpoonAnchor").gameObject, false, false);
            Assert.Equal(serpent.GetZDOID(), rig.Target);
            // The wounded creature swims off past the taut line: the rig takes over the harpoon and the line tows the boat after it.
            GameHost.RunSeconds(1.5f);
            Assert.Equal(rig.Data.m_uid, serpent.GetComponent<ZNetView>().GetZDO().GetZDOID("BA_harpoon_mounted"));
            Assert.InRange(rig.Data.GetFloat("BA_rig_towTension"), 0.5f, 1f);
            Assert.True(rig.Ship.m_body.linearVelocity.z > 0.01f);
        });
    }

    [Fact]
    public void SalvageTrawlReelsUpASunkenItemWhileTheSoundingLineRunsOut()
    {
        Started.Run(folder =>
        {
            var rig = RigAtSea("BA_SalvageTrawl");
            Player player = Player.m_localPlayer;
            Assert.True(rig.IsSalvage);
            GameObject winch = rig.transform.Find("BA_NetAnchor").gameObject;
            player.Interact(winch, false, false);
            Assert.Equal(1, rig.State);
            var sounding = rig.GetComponentInChildren<BetterAngling.BowSoundingLine>();
            player.Interact(sounding.gameObject, false, false);
            // The basket lowers at 4 m/s until it hangs just above the seabed.
            for (float depth = -1f; depth != rig.SalvageDepth;) { depth = rig.SalvageDepth; GameHost.RunSeconds(1f); }
            Assert.InRange(rig.SalvageDepth, 30f, 120f);
            // An iron bar lies sunk by the basket; the trawl takes it into its cargo on the next scan.
            Object.Instantiate(ZNetScene.instance.GetPrefab("Iron"), rig.NetCenter, Quaternion.identity);
            GameHost.RunSeconds(2f);
            Assert.Equal("$item_iron", rig.ReadCargo().Inventory.GetAllItems().Single().m_shared.m_name);
            // The player holds Use at the winch to reel, resting whenever stamina runs out, until the basket is aboard.
            for (int i = 0; i < 3000 && rig.State == 1; i++)
            { if (player.HaveStamina(5f)) player.Interact(winch, true, false); GameHost.RunFrames(1); }
            Assert.Equal(0, rig.State);
            Assert.Equal(1, player.GetInventory().CountItems("$item_iron"));
            Assert.Contains(MessageHud.s_log, line => line.Contains("Recovered 1"));
            // Meanwhile the bow sounding line ran out all its 38 m without finding the bottom (the basket hangs deeper).
            Assert.Equal(38f, sounding.Paid);
            Assert.Contains("No bottom", sounding.GetHoverText());
        });
    }
}
