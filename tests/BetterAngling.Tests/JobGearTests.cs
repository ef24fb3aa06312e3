/*
 * Drives the mod's fishing gear through the running game the way a player would. Each test runs
 * its body inside Started.Run, optionally with config text. The body puts the player on a Karve
 * through Aboard when open water is needed and hands out items with Give. It then advances game
 * time through GameHost and checks inventories, ZDO values, UI panels, minimap pins and the catch
 * journal.
 */
using System.Linq;
using BetterAngling;
using UnityEngine;
using Xunit;

// Jobs 9-12 and 16 (pots, buoys, tackle bags, fish holds, catch journal), driven as a player does in the started game.
public class JobGearTests
{
    // A Karve on open water 700 m out (50 m deep) with the local player standing on its deck (the ship is unloaded while the
    // player is ashore and loaded again from its ZDO when the player arrives).
    internal static Ship Aboard()
    {
        Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"), new Vector3(0, 30, 700), Quaternion.identity);
        Player.m_localPlayer.transform.position = new Vector3(0, 31.3f, 700);
        // One simulated second lets the player settle on the deck, so GetLocalShip can report the
        // ship they stand on.
        GameHost.RunSeconds(1f);
        return Ship.GetLocalShip();
    }
    /// <summary>
    /// Returns the ItemData that AddItem created, so callers can pass it straight to UseItem,
    /// EquipItem or the inventory right-click handler.
    /// </summary>
    internal static ItemDrop.ItemData Give(string name, int amount = 1) => Player.m_localPlayer.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(name), amount);

    [Fact]
    public void LobsterPotDeploysSoaksAndHaulsLobsters()
    {
        Started.Run(_ =>
        {
            Player player = Player.m_localPlayer; Aboard();
            Give("FishRaw", 2);
            // Using the pot with two raw fish in the pack uses one fish as bait, checked next, and
            // leaves exactly one deployed pot whose ZDO depth must lie between 15 and 80 m.
            player.UseItem(player.GetInventory(), Give("BA_DeepOceanPot"), true);
            LobsterPot pot = LobsterPot.All.Single();
            Assert.Equal(1, player.GetInventory().CountItems("$item_fishraw"));
            Assert.InRange(pot.Data.GetFloat(LobsterPot.DepthKey), 15f, 80f);
            // The config passed to Run sets SoakDays to 0.1, and 125 simulated seconds are waited
            // before hauling starts.
            GameHost.RunSeconds(125f);
            // Each 40-step cycle interacts on steps 0-14 and then idles for 25 steps. Step 0
            // passes hold false and steps 1-14 pass hold true; for example i = 41 gives 1, a held
            // press, while i = 55 gives 15, no press. Every step runs 7 frames, and the loop stops
            // once the pot object is gone or after 10 cycles.
            for (int i = 0; i < 400 && pot != null; i++) { if (i % 40 < 15) player.Interact(pot.gameObject, i % 40 > 0, false); GameHost.RunFrames(7); }
            int lobsters = player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab?.name == "BA_Lobster").Sum(i => i.m_stack);
            Assert.InRange(lobsters, 1, 3);
            // Exactly one pot item must be back in the pack after the haul.
            Assert.Equal(1, player.GetInventory().GetAllItems().Count(LobsterFishing.IsPot));
            Skills.Skill fishing = player.GetSkills().GetSkill(Skills.SkillType.Fishing);
            Assert.True(fishing.m_level + fishing.m_accumulator > 0);
            // Each of the seven lobster foods needs a recipe named "Recipe_" plus its prefab,
            // crafted at the cauldron.
            Assert.Equal(7, LobsterFoodCatalog.All.Count(f => ObjectDB.instance.m_recipes.Any(r => r.name == "Recipe_" + f.Prefab && r.m_craftingStation.name == "piece_cauldron")));
            Assert.Contains("Pot", CatchJournal.Read(player).Entries["BA_Lobster"].Methods);
        }, "[Lobster pots]\nSoakDays = 0.1\n");
    }

    [Fact]
    public void HideBuoysPlaceMarkersSelectForPotsRefitAndPinTheMap()
    {
        Started.Run(_ =>
        {
            Player player = Player.m_localPlayer; Aboard();
            ZInput.PressButton("AltPlace");
            player.UseItem(player.GetInventory(), Give("BA_BuoyTroll"), true);
            ZInput.ReleaseButton("AltPlace");
            Assert.True(LobsterPot.All.Single().Marker);
            Give("FishRaw"); Give("BA_DeepOceanPot"); ItemDrop.ItemData wolf = Give("BA_BuoyWolf");
            InventoryGui.instance.Show(null);
            InventoryGui.instance.OnRightClickItem(InventoryGui.instance.m_playerGrid, wolf, wolf.m_gridPos);
            Assert.Equal(wolf.m_customData[BuoySelection.IdKey], player.m_customData[BuoySelection.SelectedKey]);
            // Picking the only pot not flagged as a marker excludes the Troll marker placed above.
            LobsterPot pot = LobsterPot.All.Single(p => !p.Marker);
            Assert.Equal("Wolf", pot.Data.GetString("BA_buoy_type"));
            ItemDrop.ItemData deer = Assert.Single(player.GetInventory().GetAllItems(), i => i.m_dropPrefab.name == "BA_BuoyDeer");
            // One frame lets the inventory grid refresh before the deer buoy's equipped highlight
            // is checked.
            GameHost.RunFrames(1);
            Assert.True(InventoryGui.instance.m_playerGrid.GetElement(deer.m_gridPos.x, deer.m_gridPos.y, player.GetInventory().GetWidth()).m_equiped.enabled);
            InventoryGui.instance.Hide();
            // Setting m_hovering to the pot makes the next buoy use refit that pot, changing its
            // BA_buoy_type from Wolf to Lox.
            player.m_hovering = pot.gameObject;
            player.UseItem(player.GetInventory(), Give("BA_BuoyLox"), true);
            Assert.Equal("Lox", pot.Data.GetString("BA_buoy_type"));
            // After three seconds, BuoyMarkers must hold two records and the minimap two "[BA Pot
            // " pins: one labelled as the Troll marker and one as the soaking pot.
            GameHost.RunSeconds(3f);
            Assert.True(BuoyMarkers.Read(player, out var records) && records.Count == 2);
            var pins = Minimap.instance.m_pins.Where(p => p.m_name.StartsWith("[BA Pot ")).ToList();
            Assert.Equal(2, pins.Count);
            Assert.Contains(pins, p => p.m_NamePinData.PinNameText.text.StartsWith("Sea marker — Troll hide"));
            Assert.Contains(pins, p => p.m_NamePinData.PinNameText.text.StartsWith("Lobster pot — Soaking"));
        });
    }

    [Fact]
    public void TackleBagOpensOnF8StoresAutoStoresFishGivesBaitAndFishingBonus()
    {
        Started.Run(_ =>
        {
            Player player = Player.m_localPlayer; Inventory pack = player.GetInventory();
            // Nine tackle bag recipes must be registered at the workbench.
            Assert.Equal(9, ObjectDB.instance.m_recipes.Count(r => r.name.StartsWith("Recipe_BA_TackleBag") && r.m_craftingStation.name == "piece_workbench"));
            ItemDrop.ItemData bag = Give("BA_TackleBagDeer"); Give("FishingBait", 10);
            // F8 opens the tackle bag panel, and two frames run before the search so it exists;
            // the local Button helper finds a button by its GameObject name.
            Input.Press(KeyCode.F8); GameHost.RunFrames(2);
            TackleBagPanel panel = Object.FindObjectsByType<TackleBagPanel>(FindObjectsSortMode.None).Single();
            UnityEngine.UI.Button Button(string name) => panel.GetComponentsInChildren<UnityEngine.UI.Button>().Single(b => b.name == name);
            // Storing must take all 10 bait out of the pack, and wearing the bag must give a
            // Fishing level of exactly 1.
            Button("Store fish & bait").Press(); Button("Wear bag").Press();
            Assert.Equal(0, pack.CountItems("$item_fishingbait"));
            Assert.Equal(1f, player.GetSkillLevel(Skills.SkillType.Fishing));
            Button("Close").Press(); GameHost.RunFrames(1);
            // A raw fish dropped 1 m above the player must go into the worn bag, not the pack,
            // within one second.
            Object.Instantiate(ZNetScene.instance.GetPrefab("FishRaw"), player.transform.position + Vector3.up, Quaternion.identity);
            GameHost.RunSeconds(1f);
            Assert.Equal(0, pack.CountItems("$item_fishraw"));
            // The cast draws its bait from the bag, so 10 stored baits become 9.
            player.EquipItem(Give("FishingRod")); player.StartAttack(null, false); GameHost.RunSeconds(1f);
            var stored = TackleStorage.Read(bag).Inventory;
            Assert.Equal(9, stored.CountItems("$item_fishingbait"));
            Assert.Equal(1, stored.CountItems("$item_fishraw"));
        });
    }

    [Fact]
    public void FishHoldInstallsUpgradesStoresWeighsTheShipAndDropsWhenTheShipBreaks()
    {
        Started.Run(_ =>
        {
            Player player = Player.m_localPlayer; Inventory pack = player.GetInventory();
            Ship ship = Aboard(); BoatFishHold hold = ship.GetComponent<BoatFishHold>();
            // After the kit and then the copper upgrade are used, capacity must be 30 and exactly
            // one kit item must be in the pack.
            player.UseItem(pack, Give("BA_FishHoldKit"), true);
            player.UseItem(pack, Give("BA_FishHoldCopper"), true);
            
            Assert.Equal(30, hold.Capacity);
            Assert.Single(pack.GetAllItems(), i => i.m_dropPrefab.name == "BA_FishHoldKit");
            Give("Fish1"); Give("Fish2"); float mass = ship.m_body.mass;
            GameHost.RunFrames(1);
            player.Interact(ship.GetComponentInChildren<FishHoldControl>().gameObject, false, false);
            FishHoldPanel panel = Object.FindObjectsByType<FishHoldPanel>(FindObjectsSortMode.None).Single();
            panel.GetComponentsInChildren<UnityEngine.UI.Button>().Single(b => b.name == "Store carried fish").Press();
            Assert.Equal(2, hold.Read().Inventory.NrOfItems());
            // The first unnamed button is treated as a cargo row; pressing it moves one fish back,
            // leaving one in the hold and one in the pack.
            panel.GetComponentsInChildren<UnityEngine.UI.Button>().First(b => b.name == "").Press();
            Assert.Equal(1, hold.Read().Inventory.NrOfItems());
            Assert.Equal(1, pack.GetAllItems().Count(TackleStorage.IsFish));
            GameHost.RunSeconds(1.5f);
            Assert.Equal(mass + hold.Weight, ship.m_body.mass, 3);
            // 100000 blunt damage breaks the ship. The copper upgrade must then drop as an item
            // whose BA_hold_recoveredCargo data, read with capacity 30, still holds the one fish.
            ship.GetComponent<WearNTear>().Damage(new HitData { m_damage = { m_blunt = 100000f } });
            GameHost.RunFrames(2);
            ItemDrop kit = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Single(d => d.m_itemData.m_dropPrefab?.name == "BA_FishHoldCopper");
            Assert.Equal(1, FishHoldStorage.Read(kit.m_itemData.m_customData["BA_hold_recoveredCargo"], 30).Inventory.NrOfItems());
        });
    }

    [Fact]
    public void CatchJournalRecordsARodCatchAndItsPanelFiltersIt()
    {
        Started.Run(_ =>
        {
            Player player = Player.m_localPlayer; Aboard();
            // Five bait are given so the rod can cast; two seconds later exactly one float must
            // exist.
            Give("FishingBait", 5); player.EquipItem(Give("FishingRod")); player.StartAttack(null, false);
            GameHost.RunSeconds(2f);
            FishingFloat line = FishingFloat.m_allInstances.Single();
            // A Fish1 is spawned 1 m under the float and made to nibble while attack is held to
            // reel it in. Up to 3600 frames run until the fish object is gone.
            Fish fish = Object.Instantiate(ZNetScene.instance.GetPrefab("Fish1"), line.transform.position + Vector3.down, Quaternion.identity).GetComponent<Fish>();
            GameHost.RunFrames(1);
            line.Nibble(fish, true); JobFishingTests.HoldAttack(true);   // the player reels the nibbling fish in
            for (int i = 0; i < 3600 && fish != null; i++) GameHost.RunFrames(1);
            JobFishingTests.HoldAttack(false);
            Assert.Contains("Rod", CatchJournal.Read(player).Entries["Fish1"].Methods);
            ItemDrop.ItemData book = Give("BA_CatchJournal");
            InventoryGui.instance.Show(null);
            InventoryGui.instance.OnRightClickItem(InventoryGui.instance.m_playerGrid, book, book.m_gridPos);
            CatchJournalPanel panel = Object.FindObjectsByType<CatchJournalPanel>(FindObjectsSortMode.None).Single();
            // Passing true includes inactive buttons, so Row still finds the entry after a filter
            // hides it.
            UnityEngine.UI.Button Row() => panel.GetComponentsInChildren<UnityEngine.UI.Button>(true).First(b => b.name == "");
            // The Wildlife filter must hide the rod-caught Fish1 row, and Catches must show it
            // again.
            panel.GetComponentsInChildren<UnityEngine.UI.Button>().Single(b => b.name == "Wildlife").Press();
            Assert.False(Row().gameObject.activeSelf);
            panel.GetComponentsInChildren<UnityEngine.UI.Button>().Single(b => b.name == "Catches").Press();
            Assert.True(Row().gameObject.activeSelf);
        });
    }
}
