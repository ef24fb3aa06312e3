using System.Linq;
using BetterAngling;
using UnityEngine;
using Xunit;

// Jobs 9-12 and 16 (pots, buoys, tackle bags, fish holds, catch journal), driven as a player does in the started game.
public class JobGearTests
{
    // A Karve on open water 700 m out (50 m deep) with the local player standing on its deck.
    static Ship Aboard()
    {
        var ship = Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"), new Vector3(0, 30, 700), Quaternion.identity).GetComponent<Ship>();
        Player.m_localPlayer.transform.position = ship.transform.position + Vector3.up * 1.3f;
        GameHost.RunSeconds(1f);
        return ship;
    }
    static ItemDrop.ItemData Give(string name, int amount = 1) => Player.m_localPlayer.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(name), amount);

    [Fact]
    public void LobsterPotDeploysSoaksAndHaulsLobsters()
    {
        Started.Run(_ =>
        {
            Player player = Player.m_localPlayer; Aboard();
            Give("FishRaw", 2);
            player.UseItem(player.GetInventory(), Give("BA_DeepOceanPot"), true);
            LobsterPot pot = LobsterPot.All.Single();
            Assert.Equal(1, player.GetInventory().CountItems("$item_fishraw"));
            Assert.InRange(pot.Data.GetFloat(LobsterPot.DepthKey), 15f, 80f);
            GameHost.RunSeconds(125f);
            for (int i = 0; i < 400 && pot != null; i++) { if (i % 40 < 15) player.Interact(pot.gameObject, i % 40 > 0, false); GameHost.RunFrames(7); }
            int lobsters = player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab?.name == "BA_Lobster").Sum(i => i.m_stack);
            Assert.InRange(lobsters, 1, 3);
            Assert.Equal(1, player.GetInventory().GetAllItems().Count(LobsterFishing.IsPot));
            Assert.True(player.GetSkillLevel(Skills.SkillType.Fishing) > 0);
            Assert.Equal(7, LobsterFoodCatalog.All.Count(f => ObjectDB.instance.m_recipes.Any(r => r.name == "Recipe_" + f.Prefab && r.m_craftingStation.name == "piece_cauldron")));
            Assert.Contains("Pot", CatchJournal.Read(player).Entries["BA_Lobster"].Methods);
        }, "[Lobster pots]\nSoakDays = 0.1\n");
    }
}
