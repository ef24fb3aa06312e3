using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

// Jobs 4, 5, 13, 14, 15: bait recipes, fish dishes and feasts, ship fishing rig, deck lamp, expedition gear.
public class JobBoatsTests
{
    [Fact]
    public void BaitConfigChangeReappliesAndInvalidCostsDisable()
    {
        Started.Run(folder =>
        {
            ConfigFile config = BetterAngling.Plugin.Instance.Config;
            Recipe forest = ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_BetterAngling_FishingBaitForest");
            Recipe meadows = ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_BetterAngling_FishingBait");
            Assert.True(forest.m_enabled);
            config["Bait - Black Forest", "Amount"].BoxedValue = 5;
            config["Bait - Black Forest", "Ingredients"].BoxedValue = "Resin:3";
            config["Bait - Meadows", "Ingredients"].BoxedValue = "NoSuchItem:2";
            GameHost.RunFrames(1);
            Assert.Equal(5, forest.m_amount);
            Assert.Equal("Resin", forest.m_resources.Single().m_resItem.name);
            Assert.Equal(3, forest.m_resources.Single().m_amount);
            Assert.True(forest.m_enabled);
            Assert.False(meadows.m_enabled);
        });
    }

    [Fact]
    public void FishDishesAndFeastsRegisterWithConfigValues()
    {
        Started.Run(folder =>
        {
            ObjectDB db = ObjectDB.instance;
            string[] ids = BetterAngling.FoodCatalog.All.Select(d => d.Prefab).ToArray();
            Recipe[] dishes = db.m_recipes.Where(r => r.m_craftingStation?.name == "piece_cauldron" && ids.Contains(r.m_item.name) && r.m_enabled).ToArray();
            Assert.Equal(19, dishes.Length);
            ItemDrop.ItemData.SharedData stew = db.GetItemPrefab("BA_PerchStew").GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal(77f, stew.m_food);
            Assert.Equal("Berry Perch Stew", Localization.instance.Localize(stew.m_name));
            Assert.Equal(3, dishes.Single(r => r.m_item.name == "BA_PerchStew").m_amount);
            Recipe[] materials = db.m_recipes.Where(r => r.m_craftingStation?.name == "piece_preptable" && r.m_item.name.StartsWith("BA_")).ToArray();
            Assert.Equal(4, materials.Length);
            Assert.All(materials, r => Assert.True(r.m_enabled));
            PieceTable tray = db.GetItemPrefab("Feaster").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            Assert.Equal("_FeasterPieceTable", tray.name);
            Assert.Contains(tray.m_pieces, p => p.name == "BA_ReedbankSmokeBoard");
        }, "[Food - PerchStew]\nHealth = 77\nAmount = 3\n");
    }
}
