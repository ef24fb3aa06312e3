using System.Linq;
using UnityEngine;
using Xunit;
using BetterAngling;
public class ScratchTests
{
    [Fact]
    public void Explore()
    {
        var log = new System.Text.StringBuilder();
        Started.Run(_ =>
        {
            Player player = Player.m_localPlayer;
            log.AppendLine("c0 " + Player.s_players.Count);
            player.TeleportTo(new Vector3(800, 30.5f, 6000), Quaternion.identity, false); GameHost.RunSeconds(3);
            log.AppendLine("cT " + Player.s_players.Count + " " + player.transform.position + " " + player.IsTeleporting());
            var ship = Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"), new Vector3(800, 30, 6000), Quaternion.identity).GetComponent<Ship>();
            log.AppendLine("c1 " + Player.s_players.Count);
            GameHost.RunFrames(1); log.AppendLine("c2 " + Player.s_players.Count + " " + player + " " + (player == null));
            GameHost.RunFrames(2);
            var rig = ship.GetComponent<ShipFishingRig>();
            log.AppendLine($"players {Player.GetAllPlayers().Count} fc {ship.m_floatCollider?.name} {ship.m_floatCollider?.transform.position} en {ship.enabled} {ship.gameObject.activeInHierarchy} ships {Ship.s_currentShips.Count}");
            ship.UpdateOnboard(); log.AppendLine("manual " + ship.IsPlayerInBoat(player));
            log.AppendLine($"rig {rig != null} inboat {ship.IsPlayerInBoat(player)} pos {player.transform.position} ship {ship.transform.position} ground {HeavySeaFishing.FishingGround(ship.transform.position)}");
            player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("BA_HarpoonHolderKit").GetComponent<ItemDrop>().m_itemData.Clone());
            Input.Press(KeyCode.F9); GameHost.RunFrames(2);
            log.AppendLine($"tier {rig.HolderTier} anchor {rig.HarpoonAnchor} ");
            foreach (var t in ship.GetComponentsInChildren<Transform>()) if (t.name.StartsWith("BA")) log.AppendLine(" child " + t.name + " " + t.position + " ctrl " + (t.GetComponent<RigControl>() != null));
            GameHost.RunSeconds(70);
            log.AppendLine($"after 70s pos {player.transform.position} ship {ship.transform.position} inboat {ship.IsPlayerInBoat(player)} herring {Fish.Instances.OfType<Fish>().Count(f => f.m_name == "Silver herring")}");
            log.AppendLine(string.Join("\n", MessageHud.s_log.TakeLast(15)));
        });
        System.IO.File.WriteAllText("/tmp/jf-explore.txt", log.ToString());
    }
}
public class Scratch2Tests
{
    [Fact]
    public void Players()
    {
        string s = "";
        Started.Run(_ => { s = $"count {Player.s_players.Count} local {Player.m_localPlayer != null} chars {Character.s_characters.Count}"; });
        Assert.Fail(s);
    }
}
