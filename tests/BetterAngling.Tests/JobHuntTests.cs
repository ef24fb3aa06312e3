/*
 * Exercises the White Whale hunt in the running game. Helpers move the local player to the shore
 * site that IshmaelQuest.Site reports, wait for the single shack, walk to its resident and talk to
 * him, and can then stand the player on a Karve at sea. Tests use the whalebone call and damage
 * the boss through its phases. They also take and remount the Pequod doubloon, check the story
 * clue and its per-world ledger across a restart, test Ishmael's damage-blocking refuge, and run
 * the Pequod passage out and back.
 */
using System.IO;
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
        // Site must report a location after two seconds of play, or the assert fails.
        GameHost.RunSeconds(2f);
        Assert.True(IshmaelQuest.Site(out Vector3 site, out _));
        // The player lands 3 m along +z from the site. Twenty seconds are then waited before
        // exactly one shack is required.
        Player.m_localPlayer.TeleportTo(site + Vector3.forward * 3f, Quaternion.identity, true);
        GameHost.RunSeconds(20f);
        return Object.FindObjectsByType<IshmaelShack>(FindObjectsSortMode.None).Single();
    }

    // Hears Ishmael's story (he hands over the whalebone call), then stands on a Karve 700 m out at sea (50 m deep).
    internal static Ship HearIshmaelThenSail()
    {
        IshmaelShack shack = VisitIshmael();
        Player player = Player.m_localPlayer;
        JobHuntDeepTests.Walk(player, () => shack.Resident.transform.position, 1.5f, 20f);
        player.Interact(shack.Resident.gameObject, false, false);
        // Returns the instantiated Ship directly; the player is put 1.3 m above it and one second
        // is run.
        var ship = Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"), new Vector3(0, 30, 700), Quaternion.identity).GetComponent<Ship>();
        player.transform.position = ship.transform.position + Vector3.up * 1.3f;
        GameHost.RunSeconds(1f);
        return ship;
    }

    [Fact]
    public void WhiteWhaleCallCarriesTheBoatIntoTheArenaWhereTheBossRamsItAndItSurvives()
    {
        Started.Run(folder =>
        {
            HearIshmaelThenSail();
            Player player = Player.m_localPlayer;
            // The call item comes from Ishmael's talk. Using it must set the realm to Opening, and
            // nine seconds later to Battle, with the boat at (0, 6000, -105) and the player above
            // y 5990.
            player.UseItem(player.GetInventory(), player.GetInventory().GetAllItems().Single(i => i.m_dropPrefab?.name == "BA_WhiteWhaleCall"), true);
            Assert.Equal(MobyRealmState.Opening, MobyRealm.Active.State);
            GameHost.RunSeconds(9f);
            Assert.Equal(MobyRealmState.Battle, MobyRealm.Active.State);
            Assert.Equal(new Vector3(0, 6000, -105), MobyRealm.Active.Boat.transform.position);
            Assert.True(player.transform.position.y > 5990f);
            Assert.NotNull(Object.FindObjectsByType<WhiteWhaleBoss>(FindObjectsSortMode.None).Single());
            // He circles out and charges the boat by himself; his ram breaks into the hull, which holds, and the boat stays afloat.
            Ship boat = MobyRealm.Active.Boat; WearNTear hull = boat.GetComponent<WearNTear>();
            // Waits in 0.1 s steps, at most 30 s, until the hull's health first falls below its
            // m_health maximum.
            for (int t = 0; t < 300 && hull.GetHealth() == hull.m_health; t++) GameHost.RunSeconds(0.1f);
            Assert.Contains(MessageHud.s_log, line => line.Contains("WHITE WAKE"));
            // The hull must have lost exactly one ram's damage, as MobyRealmRules.Damage gives for
            // Ram with argument 1.
            Assert.Equal(hull.m_health - MobyRealmRules.Damage(WhiteWhaleMove.Ram, 1), hull.GetHealth());
            GameHost.RunSeconds(5f);
            Assert.True(boat != null && boat.GetComponent<ZNetView>().IsValid() && hull.GetHealth() > 0f);
            Assert.Equal(6000f, boat.transform.position.y, 0.5f);
            Assert.Equal(MobyRealmState.Battle, MobyRealm.Active.State);
        });
    }

    [Fact]
    public void WhiteWhaleBossGoesThroughHisPhasesByHealthAndComesToBeBoarded()
    {
        Started.Run(folder =>
        {
            HearIshmaelThenSail();
            Player player = Player.m_localPlayer;
            player.UseItem(player.GetInventory(), player.GetInventory().GetAllItems().Single(i => i.m_dropPrefab?.name == "BA_WhiteWhaleCall"), true);
            GameHost.RunSeconds(9f);
            WhiteWhaleBoss boss = Object.FindObjectsByType<WhiteWhaleBoss>(FindObjectsSortMode.None).Single();
            // The boss starts in phase 1 at 30000 health. A 20000 pierce hit must leave 19500
            // rather than 10000 and move him to phase 2.
            Assert.Equal((1, 30000f), (boss.Phase, boss.Character.GetHealth()));
            var hit = new HitData { m_damage = new HitData.DamageTypes { m_pierce = 20000f }, m_point = boss.transform.position };
            hit.SetAttacker(player);
            boss.Character.Damage(hit);
            Assert.Equal((2, 19500f), (boss.Phase, boss.Character.GetHealth()));
            // A second hit plus one second must bring phase 3 and the BoardingApproach move.
            // Health must then equal BoardingRemaining(0) within 1.
            boss.Character.Damage(hit);
            GameHost.RunSeconds(1f);
            Assert.Equal((3, WhiteWhaleMove.BoardingApproach), (boss.Phase, boss.Move));
            Assert.Equal(MobyRealmRules.BoardingRemaining(0), boss.Character.GetHealth(), 1);
        });
    }

    [Fact]
    public void PequodDoubloonIsTakenFromTheMastAndPutBack()
    {
        Started.Run(folder =>
        {
            JobHuntDeepTests.Pequod();
            PequodDoubloon coin = Object.FindObjectsByType<PequodDoubloon>(FindObjectsSortMode.None).Single();
            Player player = Player.m_localPlayer;
            JobHuntDeepTests.Walk(player, () => coin.transform.position, 1f, 10f);
            // The first interaction takes the coin into the pack and unmounts it; the second puts
            // it back.
            player.Interact(coin.gameObject, false, false);
            GameHost.RunSeconds(1f);
            Assert.False(coin.Mounted);
            Assert.Equal(1, player.GetInventory().GetAllItems().Count(i => i.m_dropPrefab?.name == "BA_PequodDoubloon"));
            player.Interact(coin.gameObject, false, false);
            GameHost.RunSeconds(1f);
            Assert.True(coin.Mounted);
        });
    }

    /// <summary>
    /// Config used by the story tests: it turns on NarrativeTrial in the Eternal Hunt development
    /// section.
    /// </summary>
    const string Story = "[Eternal Hunt development]\nNarrativeTrial = true\n";
    static void TalkToIshmael()
    {
        IshmaelShack shack = VisitIshmael();
        JobHuntDeepTests.Walk(Player.m_localPlayer, () => shack.Resident.transform.position, 1.5f, 20f);
        Player.m_localPlayer.Interact(shack.Resident.gameObject, false, false);
        GameHost.RunSeconds(1f);
    }

    [Fact]
    public void HuntStoryRegistersItsRelicsAndIshmaelsTalkAdvancesTheClue()
    {
        Started.Run(folder =>
        {
            // The three relic items, the forge recipe for Ahab's harpoon and the Pequod prefab
            // must all be registered.
            foreach (string item in new[] { "BA_PequodDoubloon", "BA_AhabsBrokenHarpoon", "BA_AhabsHarpoon" }) Assert.NotNull(ObjectDB.instance.GetItemPrefab(item));
            Assert.Equal("forge", ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_BA_AhabsHarpoon").m_craftingStation.name);
            Assert.NotNull(ZNetScene.instance.GetPrefab("BA_Pequod"));
            TalkToIshmael();
            Assert.Equal(HuntClue.Warning, HuntStory.Instance.Local.Clue);
            // The text is cleared so the next check sees only what ba_hunt_story writes.
            TextViewer.instance.m_text = "";
            GameHost.Command("ba_hunt_story");
            GameHost.RunSeconds(1f);
            Assert.Contains("The tide left the Pequod on the beach", TextViewer.instance.m_text);
        }, Story);
    }

    [Fact]
    public void EternalHuntLedgerIsSavedPerWorldAndReloadedOnRestart()
    {
        Started.Run(folder =>
        {
            TalkToIshmael();
            // The ledger lives at SaveData/BetterAngling/EternalHunt/<world uid>.json under the
            // test folder, and after the talk it must store Clue as 1.
            string ledger = Path.Combine(folder, "SaveData", "BetterAngling", "EternalHunt", ZNet.instance.GetWorldUID() + ".json");
            Assert.Contains("\"Clue\": 1", File.ReadAllText(ledger));
            // The game is restarted on the same folder with the Jotunn and plugin assemblies. Six
            // seconds later the Warning clue must be read back from the ledger.
            GameHost.Stop();
            GameHost.Start(folder, typeof(Jotunn.Main).Assembly, typeof(Plugin).Assembly);
            GameHost.RunSeconds(6f);
            Assert.Equal(HuntClue.Warning, HuntStory.Instance.Local.Clue);
        }, Story);
    }

    [Fact]
    public void IshmaelsShackIsBuiltOnceAndHisRefugeBlocksDamage()
    {
        Started.Run(folder =>
        {
            IshmaelShack shack = VisitIshmael();
            // Building the shack must set the global key ba_ishmael_built.
            Assert.True(ZoneSystem.instance.GetGlobalKey("ba_ishmael_built"));
            Player player = Player.m_localPlayer;
            JobHuntDeepTests.Walk(player, () => shack.Resident.transform.position, 1.5f, 20f);
            player.Interact(shack.Resident.gameObject, false, false);
            Assert.Equal("hunt", player.m_customData[IshmaelQuest.QuestKey]);
            Assert.Contains(player.GetInventory().GetAllItems(), i => i.m_dropPrefab?.name == "BA_WhiteWhaleCall");
            Assert.Equal("Ishmael — The Last Harpoon", TextViewer.instance.m_topic);
            float health = player.GetHealth();
            // A 30-point blunt hit while the player stands by Ishmael must leave their health
            // unchanged.
            player.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 30f } });
            Assert.Equal(health, player.GetHealth());
        });
    }

    [Fact]
    public void PequodPassageTakesTheCrewToTheArenaAndHuntLeaveBringsThemHome()
    {
        Started.Run(folder =>
        {
            Player player = Player.m_localPlayer;
            Ship pequod = JobHuntDeepTests.Pequod();
            ZDO boat = pequod.GetComponent<ZNetView>().GetZDO();
            EternalHunt hunt = EternalHunt.Instance;
            // BeginPequod, given the crew found at the boat's ZDO id, must return non-null. Twelve
            // seconds later the recovery stage must be "arena" with the player above y 1000.
            Assert.NotNull(hunt.BeginPequod(hunt.CrewAt(boat.m_uid), boat));
            GameHost.RunSeconds(12f);
            Assert.Equal("arena", hunt.Recovery.Stage);
            Assert.True(player.transform.position.y > 1000f);
            // The log is cleared so the message checks below see only what ba_hunt_leave produces.
            MessageHud.s_log.Clear();
            GameHost.Command("ba_hunt_leave");
            Assert.Contains(MessageHud.s_log, line => line.Contains("The crew takes the safe return passage."));
            // Fourteen seconds are allowed for the return passage, after which the player must be
            // back below y 1000.
            GameHost.RunSeconds(14f);
            Assert.Contains(MessageHud.s_log, line => line.Contains("The sea returns you safely"));
            Assert.True(player.transform.position.y < 1000f);
        });
    }
}
