/*
 * Runs the plug-in once through Started.Run, which writes the given config text into a fresh game
 * folder before the host starts. It then checks ObjectDB, the Hammer and Feaster piece tables,
 * ZNetScene and the saved config file.
 */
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
        Started.Run(folder =>
        {
            ObjectDB db = ObjectDB.instance;
            foreach (string item in new[] { "BA_SilverHerring", "BA_HerringChum", "BA_HeavySeaRod", "BA_TackleBagDeer", "BA_Lobster" })
                Assert.NotNull(db.GetItemPrefab(item)?.GetComponent<ItemDrop>());
            Recipe bait = db.m_recipes.Single(r => r.name == "Recipe_BetterAngling_FishingBait");
            // The 7 comes from the config text passed to Run, so the configured value, not a
            // default, reached the recipe.
            Assert.Equal(7, bait.m_amount);
            Assert.Equal("piece_workbench", bait.m_craftingStation.name);
            // Exactly nine; an added or dropped recipe with this prefix fails here.
            Assert.Equal(9, db.m_recipes.Count(r => r.name.StartsWith("Recipe_BetterAngling_")));
            PieceTable hammer = db.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            Assert.Contains(hammer.m_pieces, p => p.name == "BA_Pequod");
            Assert.NotNull(ZNetScene.instance.GetPrefab("BA_Pequod"));
            Assert.Equal(4, db.GetItemPrefab("Feaster").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Count(p => p.name.StartsWith("BA_")));
            Assert.NotNull(Player.m_localPlayer);
            // The config file started with only the bait amount, so this key was written by the
            // plug-in during start.
            Assert.Contains("BiteSound = Splash_Water_Small2", File.ReadAllText(Started.ConfigPath(folder)));
        }, "[Bait - Meadows]\nAmount = 7\n");
    }
}
