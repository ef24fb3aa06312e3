/*
 * Runs the plugin inside the started game host and checks four things: bait recipes follow config
 * changes, fish dishes and feasts register with configured values, and the ship fishing rig and
 * the deck lamp work aboard a Karve at sea. Each test body runs through Started.Run, which can
 * also take config text, and GameHost advances frames or seconds so that changes take effect. The
 * rig and lamp tests both start with AtSea, so the player counts as aboard before any kit is used.
 */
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
            // Config edits are picked up on the next frame. Forest gets a new amount and a single
            // Resin cost, while an unknown item in the Meadows cost disables that recipe.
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
            // Nineteen enabled cauldron recipes must yield catalog dishes. The stew's 77 health
            // and amount of 3 come from the config text passed to Started.Run below.
            Assert.Equal(19, dishes.Length);
            ItemDrop.ItemData.SharedData stew = db.GetItemPrefab("BA_PerchStew").GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal(77f, stew.m_food);
            Assert.Equal("Berry Perch Stew", Localization.instance.Localize(stew.m_name));
            Assert.Equal(3, dishes.Single(r => r.m_item.name == "BA_PerchStew").m_amount);
            Recipe[] materials = db.m_recipes.Where(r => r.m_craftingStation?.name == "piece_preptable" && r.m_item.name.StartsWith("BA_")).ToArray();
            Assert.Equal(4, materials.Length);
            Assert.All(materials, r => Assert.True(r.m_enabled));
            // The Feaster item's build table must list the smoke board piece so that it can be
            // placed from there.
            PieceTable tray = db.GetItemPrefab("Feaster").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            Assert.Equal("_FeasterPieceTable", tray.name);
            Assert.Contains(tray.m_pieces, p => p.name == "BA_ReedbankSmokeBoard");
        }, "[Food - PerchStew]\nHealth = 77\nAmount = 3\n");
    }

    // The local player travels out to sea (the game's teleport), a ship is placed on the water there and the player steps aboard.
    static Ship AtSea(string prefab)
    {
        Player player = Player.m_localPlayer;
        Vector3 sea = new Vector3(0f, 30f, 700f);
        player.TeleportTo(sea + Vector3.up, Quaternion.identity, true);
        // Teleporting takes frames to finish, so the loop allows up to 600 frames before the ship
        // is spawned.
        for (int i = 0; i < 600 && player.IsTeleporting(); i++) GameHost.RunFrames(1);
        Ship ship = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), sea, Quaternion.identity).GetComponent<Ship>();
        // Standing at the top of the hull's box collider is what lets IsPlayerInBoat count the
        // player aboard.
        player.transform.position = new Vector3(sea.x, ship.GetComponent<BoxCollider>().bounds.max.y, sea.z);   // on its deck
        GameHost.RunFrames(2);
        Assert.True(ship.IsPlayerInBoat(player));
        return ship;
    }

    [Fact]
    public void ShipRigInstallsWithF9CatchesFishInTheNetAndHaulsThemAboard()
    {
        Started.Run(folder =>
        {
            Ship ship = AtSea("Karve");
            Player player = Player.m_localPlayer;
            var rig = ship.GetComponent<BetterAngling.ShipFishingRig>();
            player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("BA_HarpoonHolderKit"), 1);
            player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("BA_TrawlNetKit"), 1);
            // Each F9 press installs one kit: the first press fits the harpoon holder and the
            // second the trawl net. Each install is recorded as 1 in the rig's data.
            Input.Press(KeyCode.F9); GameHost.RunFrames(2);
            Assert.Equal(1, rig.Data.GetInt("BA_rig_holder"));
            Input.Press(KeyCode.F9); GameHost.RunFrames(2);
            Assert.Equal(1, rig.Data.GetInt("BA_rig_net"));
            GameObject winch = ship.transform.Find("BA_NetAnchor").gameObject;
            // A plain interact with the winch spreads the net and sets rig state 1.
            player.Interact(winch, false, false);
            Assert.Equal(1, rig.Data.GetInt("BA_rig_state"));
            ship.Forward();   // trawling under a Slow sail: the net's safe speed is 3 m/s
            GameHost.RunSeconds(2);
            Assert.True(rig.HaulHudVisible);
            // Fish swim through the spread net (one every 0.7 s).
            for (int i = 0; i < 20 && rig.NetCatchStatus == "Fish: 0 / 6"; i++)
            { Object.Instantiate(ZNetScene.instance.GetPrefab("Fish1"), rig.NetCenter + Vector3.down * 0.5f, Quaternion.identity); GameHost.RunSeconds(0.7f); }
            // The fish loop stops as soon as the status leaves 0 of 6, and by then the catch is
            // held in the rig's cargo string.
            Assert.NotEmpty(rig.Data.GetString("BA_rig_cargo_v1"));
            Assert.Equal("Fish: 1 / 6", rig.NetCatchStatus);
            // Holding interact (second argument true) hauls the net for up to 300 frames, until
            // the state returns to 0 and the fish lands in the inventory.
            for (int i = 0; i < 300 && rig.State == 1; i++) { player.Interact(winch, true, false); GameHost.RunFrames(1); }
            Assert.Equal(0, rig.State);
            Assert.Equal(1, player.GetInventory().CountItems("$item_fish1"));
            Assert.Contains(MessageHud.s_log, line => line.Contains("Landed"));
        });
    }

    [Fact]
    public void DeckLampInstallsFromTheKitBurnsBlubberAndPacksWhenEmpty()
    {
        Started.Run(folder =>
        {
            Ship ship = AtSea("Karve");
            Player player = Player.m_localPlayer;
            Inventory pack = player.GetInventory();
            // Using the lamp kit aboard installs the lamp on the ship and takes the kit out of the
            // pack.
            player.UseItem(pack, pack.AddItem(ObjectDB.instance.GetItemPrefab("BA_BlubberLamp"), 1), false);
            var lamp = ship.GetComponent<BetterAngling.BoatLamp>();
            Assert.True(lamp.Installed);
            Assert.Empty(pack.GetAllItems());
            GameHost.RunFrames(2);
            GameObject deckLamp = ship.transform.Find("BA_DeckLamp").gameObject;
            pack.AddItem(ObjectDB.instance.GetItemPrefab("BA_WhaleBlubber"), 1);
            player.Interact(deckLamp, false, false);
            Assert.Empty(pack.GetAllItems());
            // One blubber gives about 1200 s of burning. The range allows for the time that passes
            // before the read.
            Assert.InRange(lamp.Seconds, 1190, 1200);
            // The third argument set to true asks to pack the lamp. While fuel remains the lamp
            // stays installed, and the player is told to let it burn empty.
            player.Interact(deckLamp, false, true);
            Assert.True(lamp.Installed);
            Assert.Contains(MessageHud.s_log, line => line.Contains("burn empty"));
            // Moving net time 1300 s ahead runs past the fuel, so the next pack request removes
            // the lamp and returns the kit.
            ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 1300);
            player.Interact(deckLamp, false, true);
            Assert.False(lamp.Installed);
            Assert.Equal("BA_BlubberLamp", pack.GetAllItems().Single().m_dropPrefab.name);
        });
    }
}
