using System.Linq;
using BetterAngling;
using UnityEngine;
using Xunit;

// Jobs 21-25, the deeper steps: the Pequod's bench in the arena, the White Whale boarded to his death, the hunt
// story voyage and the line station.
public class JobHuntDeepTests
{

    // A Pequod 700 m out at sea with the local player aboard.
    internal static Ship Pequod()
    {
        Player player = Player.m_localPlayer;
        player.transform.position = new Vector3(0, 32, 700);
        GameHost.RunSeconds(1f);
        Ship pequod = Object.Instantiate(ZNetScene.instance.GetPrefab("BA_Pequod"), new Vector3(0, 30, 700), Quaternion.identity).GetComponent<Ship>();
        player.transform.position = pequod.transform.position + Vector3.up * 1.3f;
        GameHost.RunSeconds(1f);
        return pequod;
    }

    [Fact]
    public void PequodWorkbenchIsInstalledAndPatchesTheHullInTheArena()
    {
        Started.Run(folder =>
        {
            Player player = Player.m_localPlayer;
            Ship pequod = Pequod();
            PequodWorkbench bench = pequod.GetComponentInChildren<PequodWorkbench>();
            JobGearTests.Give("Wood", 10);
            player.transform.position = bench.transform.position + Vector3.forward;
            player.Interact(bench.gameObject, false, false);
            GameHost.RunSeconds(1f);
            Assert.True(bench.Installed);
            Assert.Equal(0, player.GetInventory().CountItems("$item_wood"));
            ZDO boat = pequod.GetComponent<ZNetView>().GetZDO();
            Assert.NotNull(EternalHunt.Instance.BeginPequod(EternalHunt.Instance.CrewAt(boat.m_uid), boat));
            GameHost.RunSeconds(12f);
            Assert.Equal("arena", EternalHunt.Instance.Recovery.Stage);
            WearNTear hull = pequod.GetComponent<WearNTear>();
            hull.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = hull.m_health * 0.5f } });
            player.EquipItem(JobGearTests.Give("Hammer"));
            player.transform.position = bench.transform.position + Vector3.forward;
            MessageHud.s_log.Clear();
            player.Interact(bench.gameObject, false, false);
            GameHost.RunSeconds(1f);
            Assert.Contains(MessageHud.s_log, line => line.Contains("You patched the Pequod's hull."));
            Assert.Equal(hull.m_health * 0.7f, hull.GetHealth(), 1);
        });
    }

    // The stand-in's bodies do not fall: the player drops onto what lies beneath his feet, as gravity would.
    static void Land(Player player)
    {
        RaycastHit floor = Physics.RaycastAll(player.transform.position + Vector3.up, Vector3.down, 4f)
            .Where(h => !h.collider.transform.IsChildOf(player.transform)).OrderBy(h => h.distance).First();
        player.m_body.position = player.transform.position = floor.point;
        GameHost.RunFrames(1);
    }

    [Fact]
    public void WhiteWhaleIsBoardedStabbedThroughThreeRoundsAndSinksForTheTrophy()
    {
        Started.Run(folder =>
        {
            JobHuntTests.HearIshmaelThenSail();
            Player player = Player.m_localPlayer;
            Vector3 home = player.transform.position;
            player.UseItem(player.GetInventory(), player.GetInventory().GetAllItems().Single(i => i.m_dropPrefab?.name == "BA_WhiteWhaleCall"), true);
            GameHost.RunSeconds(9f);
            MobySession realm = MobyRealm.Active;
            WhiteWhaleBoss boss = Object.FindObjectsByType<WhiteWhaleBoss>(FindObjectsSortMode.None).Single();
            var harpoon = new HitData { m_damage = new HitData.DamageTypes { m_pierce = 20000f }, m_point = boss.transform.position };
            harpoon.SetAttacker(player);
            boss.Character.Damage(harpoon); boss.Character.Damage(harpoon);
            for (int t = 0; t < 90 && boss.Move != WhiteWhaleMove.Boarding; t++) GameHost.RunSeconds(1f);
            MobyBoardRope rope = boss.GetComponentsInChildren<MobyBoardRope>().First();
            player.transform.position = rope.Boarding.RopePoint(rope.Side);
            player.Interact(rope.gameObject, false, false);
            GameHost.RunSeconds(2f);
            Assert.True(player.EquipItem(JobGearTests.Give("SpearChitin")));
            for (int round = 0; round < 3; round++, GameHost.RunSeconds(10.5f))
                for (int stab = 0; stab < 9; stab++, GameHost.RunSeconds(0.8f))
                {
                    for (int rest = 0; rest < 20 && !player.HaveStamina(21f); rest++) GameHost.RunSeconds(0.5f);
                    // Stands on the back just behind the wound, looks at it from the eyes and thrusts the spear down at it.
                    player.transform.position = rope.Boarding.WoundWorld(stab / 3) - boss.transform.forward * 1.5f; Land(player);
                    player.SetLookDir(rope.Boarding.WoundWorld(stab / 3) - player.GetEyePoint());
                    Assert.True(player.StartAttack(null, false));
                }
            Assert.True(boss == null);
            Assert.Contains(MessageHud.s_log, line => line.Contains("ROUND 3"));
            Assert.Equal(MobyRealmState.Victory, realm.State);
            Assert.Equal("victory", player.m_customData[IshmaelQuest.QuestKey]);
            Assert.Contains(player.GetInventory().GetAllItems().Concat(realm.Boat.GetComponentsInChildren<Container>().SelectMany(c => c.GetInventory().GetAllItems())), i => i.m_dropPrefab?.name == "BA_MobyTrophy");
            player.transform.position = realm.Arena.ExitPoint + Vector3.up * 2f;
            ZInput.PressButton("Use"); GameHost.RunFrames(2); ZInput.ReleaseButton("Use");
            GameHost.RunSeconds(6f);
            Assert.Null(MobyRealm.Active);
            Assert.True(Vector3.Distance(home, player.transform.position) < 3f);
        });
    }

    // Stands the local player at the point and lets the world there load.
    static void Visit(Vector3 point) { Player.m_localPlayer.transform.position = point; GameHost.RunSeconds(2f); }
    static HuntClueScene Scene(string name) => Object.FindObjectsByType<HuntClueScene>(FindObjectsSortMode.None).Single(s => s.GetHoverName().Contains(name));
    static void TalkToIshmael()
    {
        IshmaelShack shack = JobHuntTests.VisitIshmael();
        Visit(shack.Resident.transform.position + Vector3.forward);
        Player.m_localPlayer.Interact(shack.Resident.gameObject, false, false);
        GameHost.RunSeconds(2f);
    }

    [Fact]
    public void HuntStoryCluesLeadToTheWatchWhereAhabsHarpoonFastensTheWhaleAndTheLineIsPaidOut()
    {
        Started.Run(folder =>
        {
            Player player = Player.m_localPlayer;
            TalkToIshmael();
            Visit(Scene("Pequod").transform.position + Vector3.up * 2f);
            player.Interact(Scene("Pequod").gameObject, false, false);
            HuntSite spout = HuntStory.Instance.State.Ledger.Sites.Single(s => s.Kind == "spout"), coffin = HuntStory.Instance.State.Ledger.Sites.Single(s => s.Kind == "coffin");
            EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.9f;
            Visit(new Vector3(spout.X, 32, spout.Z));
            Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"), new Vector3(spout.X, 30, spout.Z), Quaternion.identity);
            Visit(new Vector3(spout.X, 31.3f, spout.Z));
            GameHost.RunSeconds(4f);
            Assert.Equal(HuntClue.SpiritSpout, HuntStory.Instance.Local.Clue);
            Visit(new Vector3(coffin.X, coffin.Y + 1.5f, coffin.Z));
            player.Interact(Scene("coffin").gameObject, false, false);
            player.EquipItem(player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("BA_AhabsHarpoon"), 1));
            TalkToIshmael();
            Assert.Equal(HuntClue.Harpoon, HuntStory.Instance.Local.Clue);
            Visit(new Vector3(spout.X + 30, 32, spout.Z));
            Ship pequod = Object.Instantiate(ZNetScene.instance.GetPrefab("BA_Pequod"), new Vector3(spout.X + 30, 30, spout.Z), Quaternion.identity).GetComponent<Ship>();
            Visit(pequod.transform.position + Vector3.up * 1.3f);
            pequod.GetComponentInChildren<PequodChart>().UseItem(player, player.GetCurrentWeapon());
            GameHost.RunSeconds(2f);
            Assert.Equal(Pursuit.Sighting, HuntStory.Instance.Local.Voyage.Stage);
            GameHost.RunSeconds(10f);
            Assert.Equal(Pursuit.FirstCast, HuntStory.Instance.Local.Voyage.Stage);
            // Ahab's harpoon is thrown at the whale's flank, leading it as it swims.
            CapsuleCollider flank = Object.FindObjectsByType<PursuitShot>(FindObjectsSortMode.None).First().GetComponent<CapsuleCollider>();
            Vector3 was = flank.transform.TransformPoint(flank.center);
            GameHost.RunSeconds(0.5f);
            Vector3 now = flank.transform.TransformPoint(flank.center), aim = now, swim = Vector3.ProjectOnPlane(now - was, Vector3.up) / 0.5f;
            float throwSpeed = player.GetCurrentWeapon().m_shared.m_secondaryAttack.m_projectileVel;
            for (int i = 0; i < 4; i++) aim = now + swim * Vector3.Distance(aim, player.GetEyePoint()) / throwSpeed;
            player.SetLookDir(aim - player.GetEyePoint());
            player.StartAttack(null, true);
            GameHost.RunSeconds(4f);
            Assert.Equal(Pursuit.FirstTow, HuntStory.Instance.Local.Voyage.Stage);
            // The towed line strains; the player pays it out at the Pequod's line station.
            for (int t = 0; t < 60 && !HuntStory.Instance.Local.Voyage.LineStraining; t++) GameHost.RunSeconds(1f);
            PequodLineStation station = pequod.GetComponentInChildren<PequodLineStation>();
            player.transform.position = station.transform.position;
            GameHost.RunFrames(2);
            MessageHud.s_log.Clear();
            player.Interact(station.gameObject, false, false);
            GameHost.RunSeconds(1f);
            Assert.Contains(MessageHud.s_log, line => line.Contains("Line paid out. The strain eases."));
            Assert.Equal(1, HuntStory.Instance.Local.Voyage.Payouts);
        }, "[Eternal Hunt development]\nNarrativeTrial = true\n");
    }
}
