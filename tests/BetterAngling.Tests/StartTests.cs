using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// Starts the plug-in as the mod loader does (GameHost: chainloader, main menu, world, local player) and checks what it registered.
public class StartTests
{
    [Fact]
    public void StartRegistersItemsRecipesAndPiecesWithConfiguredValues()
    {
        string folder = Path.Combine(Path.GetTempPath(), "ba-start-" + System.Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(folder, "BepInEx", "config", BetterAngling.Plugin.Guid + ".cfg"), "[Bait - Meadows]\nAmount = 7\n");
        try
        {
            GameHost.Start(folder, typeof(Jotunn.Main).Assembly, typeof(BetterAngling.Plugin).Assembly);
            GameHost.RunSeconds(1f);
            ObjectDB db = ObjectDB.instance;
            foreach (string item in new[] { "BA_SilverHerring", "BA_HerringChum", "BA_HeavySeaRod", "BA_TackleBagDeer", "BA_Lobster" })
                Assert.NotNull(db.GetItemPrefab(item)?.GetComponent<ItemDrop>());
            Recipe bait = db.m_recipes.Single(r => r.name == "Recipe_BetterAngling_FishingBait");
            Assert.Equal(7, bait.m_amount);
            Assert.Equal("piece_workbench", bait.m_craftingStation.name);
            Assert.Equal(9, db.m_recipes.Count(r => r.name.StartsWith("Recipe_BetterAngling_")));
            PieceTable hammer = db.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            Assert.Contains(hammer.m_pieces, p => p.name == "BA_Pequod");
            Assert.NotNull(ZNetScene.instance.GetPrefab("BA_Pequod"));
            Assert.Equal(4, db.GetItemPrefab("Feaster").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Count(p => p.name.StartsWith("BA_")));
            Assert.NotNull(Player.m_localPlayer);
            Assert.Contains("Amount = 7", File.ReadAllText(Path.Combine(folder, "BepInEx", "config", BetterAngling.Plugin.Guid + ".cfg")));
        }
        finally { GameHost.Stop(); Directory.Delete(folder, true); }
    }
}
