/*
 * Drives the later hunt steps through the running game, one test each for the Pequod's workbench,
 * boarding and killing the White Whale, and the hunt story's voyage to the line station. Each test
 * builds its scene (a Pequod spawned at sea, the whale's realm, the story's clue sites), moves the
 * local player with Walk, Visit and Interact, and then checks the mod's state and
 * MessageHud.s_log. Walk steers him frame by frame, turning a world-space offset into the game's
 * move control relative to where he looks. Progress is read back from shared singletons such as
 * EternalHunt.Instance, HuntStory.Instance and MobyRealm.Active.
 */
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
        // The player is moved first and a second is run so the world there is around him before
        // the ship is spawned beneath him.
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
            // The first use of the bench installs it and takes all 10 wood, so the wood count must
            // reach 0.
            Walk(player, () => bench.transform.position, 1f, 10f);
            player.Interact(bench.gameObject, false, false);
            GameHost.RunSeconds(1f);
            Assert.True(bench.Installed);
            Assert.Equal(0, player.GetInventory().CountItems("$item_wood"));
            ZDO boat = pequod.GetComponent<ZNetView>().GetZDO();
            // Starting the Pequod hunt with the crew found at this boat leads, 12 seconds later,
            // to the recovery's "arena" stage.
            Assert.NotNull(EternalHunt.Instance.BeginPequod(EternalHunt.Instance.CrewAt(boat.m_uid), boat));
            GameHost.RunSeconds(12f);
            Assert.Equal("arena", EternalHunt.Instance.Recovery.Stage);
            WearNTear hull = pequod.GetComponent<WearNTear>();
            // Blunt damage of half the hull's maximum health; the patch is then expected to leave
            // 0.7 of the maximum, so it restores a fifth. With 1000 health the hull would go 1000
            // → 500 → 700. The check is to one decimal place.
            hull.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = hull.m_health * 0.5f } });
            player.EquipItem(JobGearTests.Give("Hammer"));
            Walk(player, () => bench.transform.position, 1f, 10f);
            // The log is cleared so the Contains check can only match a line written by this
            // second use.
            MessageHud.s_log.Clear();
            player.Interact(bench.gameObject, false, false);
            GameHost.RunSeconds(1f);
            Assert.Contains(MessageHud.s_log, line => line.Contains("You patched the Pequod's hull."));
            Assert.Equal(hull.m_health * 0.7f, hull.GetHealth(), 1);
        });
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
            // Two 20000-pierce hits from the player, then up to 90 seconds are allowed for the
            // whale to switch to its Boarding move.
            var harpoon = new HitData { m_damage = new HitData.DamageTypes { m_pierce = 20000f }, m_point = boss.transform.position };
            harpoon.SetAttacker(player);
            boss.Character.Damage(harpoon); boss.Character.Damage(harpoon);
            for (int t = 0; t < 90 && boss.Move != WhiteWhaleMove.Boarding; t++) GameHost.RunSeconds(1f);
            // He climbs the whale's rope on the side toward him.
            MobyBoardRope rope = boss.GetComponentsInChildren<MobyBoardRope>().OrderBy(r => Vector3.Distance(r.Boarding.RopePoint(r.Side), player.transform.position)).First();
            player.Interact(rope.gameObject, false, false);
            GameHost.RunSeconds(2f);
            Assert.True(player.EquipItem(JobGearTests.Give("SpearChitin")));
            // On the back he keeps his footing just behind the wound, crouched, stepping back to it when the whale's roll slides him off it
            // (off the back, he stands still).
            Vector3 Behind(int wound) => rope.Boarding.WoundWorld(wound) - boss.transform.forward * 1.5f;
            // Hold keeps Walk running for the whole time instead of stopping on arrival. Returning
            // his own position gives a zero offset and so no movement.
            void Brace(int wound, float seconds) => Walk(player, () => rope.Boarding.WithinBack(player) ? Behind(wound) : player.transform.position, 0.3f, seconds, true, true);
            for (int round = 0; round < 3; round++)
            {
                for (int stab = 0; stab < 9; stab++)
                {
                    // Three stabs go to each wound in turn: stabs 0-2 hit wound 0, 3-5 wound 1 and
                    // 6-8 wound 2. That makes 27 stabs over the three rounds.
                    int wound = stab / 3;
                    Walk(player, () => Behind(wound), 0.3f, 8f, false, true);
                    // Up to 20 half-second braces (10 s) are spent waiting until he has the 21
                    // stamina the check asks for before the thrust.
                    for (int rest = 0; rest < 20 && !player.HaveStamina(21f); rest++) Brace(wound, 0.5f);
                    // Looks at the wound from the eyes and thrusts the spear down at it.
                    player.SetLookDir(rope.Boarding.WoundWorld(wound) - player.GetEyePoint());
                    Assert.True(player.StartAttack(null, false));
                    Brace(wound, 0.8f);
                }
                // After the third round the whale is expected to be gone, so there is nothing left
                // to brace on.
                if (round < 2) Brace(2, 10.5f); else GameHost.RunSeconds(10.5f);   // he holds on through the roll between rounds
            }
            // Unity's == reports a destroyed object as null, which Assert.Null on the C# reference
            // would not.
            Assert.True(boss == null);
            Assert.Contains(MessageHud.s_log, line => line.Contains("ROUND 3"));
            Assert.Equal(MobyRealmState.Victory, realm.State);
            Assert.Equal("victory", player.m_customData[IshmaelQuest.QuestKey]);
            Assert.Contains(player.GetInventory().GetAllItems().Concat(realm.Boat.GetComponentsInChildren<Container>().SelectMany(c => c.GetInventory().GetAllItems())), i => i.m_dropPrefab?.name == "BA_MobyTrophy");
            // The golden return current lies astern: he backs the boat onto it.
            realm.Boat.Backward();
            // Waits up to 60 seconds to come within 8 m of the exit, then taps Use for two frames
            // to take the current home.
            for (int t = 0; t < 60 && Vector3.Distance(player.transform.position, realm.Arena.ExitPoint) > 8f; t++) GameHost.RunSeconds(1f);
            ZInput.PressButton("Use"); GameHost.RunFrames(2); ZInput.ReleaseButton("Use");
            GameHost.RunSeconds(6f);
            Assert.Null(MobyRealm.Active);
            // He must land within 3 m of where he stood before the call was used.
            Assert.True(Vector3.Distance(home, player.transform.position) < 3f);
        });
    }

    // The player walks toward a point that may move (the game's move control, taken relative to where he looks, crouched if asked)
    // while he is farther than the reach from it, for the seconds given; unless he holds the spot, he stops on reaching it.
    internal static void Walk(Player player, System.Func<Vector3> to, float reach, float seconds, bool hold = false, bool crouch = false)
    {
        // The loop runs for the given seconds in whole frames. A 0.02 s frame time would give 500
        // frames for 10 seconds.
        for (int frame = 0; frame < seconds / GameHost.FrameTime; frame++)
        {
            // Both vectors are flattened, so a height difference never counts against the reach
            // and looking up or down does not shorten the move.
            Vector3 off = Vector3.ProjectOnPlane(to() - player.transform.position, Vector3.up), look = Vector3.ProjectOnPlane(player.GetLookDir(), Vector3.up).normalized;
            // A look straight up or down flattens to zero, so his body's facing is used instead.
            if (look == Vector3.zero) look = player.transform.forward;
            if (off.magnitude <= reach && !hold) break;
            Vector3 move = off.magnitude > reach ? off.normalized : Vector3.zero;
            // The move is split into its right component (Cross(up, look)) and its forward one.
            // With look = +z and the target along +x, Cross gives (1,0,0), so the control is
            // (1,0,0), a pure step right. Crouch is sent only until IsCrouching reports true.
            player.SetControls(new Vector3(Vector3.Dot(move, Vector3.Cross(Vector3.up, look)), 0f, Vector3.Dot(move, look)), false, false, false, false, false, false, false, crouch && !player.IsCrouching(), false, false, false);
            GameHost.RunFrames(1);
        }
        // Zeroed controls stop the last move from carrying on after Walk returns.
        player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
    }

    // Stands the local player at the point and lets the world there load.
    static void Visit(Vector3 point) { Player.m_localPlayer.transform.position = point; GameHost.RunSeconds(2f); }
    /// <summary>
    /// Single throws unless exactly one clue scene's hover name contains the text.
    /// </summary>
    static HuntClueScene Scene(string name) => Object.FindObjectsByType<HuntClueScene>(FindObjectsSortMode.None).Single(s => s.GetHoverName().Contains(name));
    static void TalkToIshmael()
    {
        IshmaelShack shack = JobHuntTests.VisitIshmael();
        Walk(Player.m_localPlayer, () => shack.Resident.transform.position, 1.5f, 20f);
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
            // Both lookups throw unless the ledger holds exactly one spout site and one coffin
            // site.
            HuntSite spout = HuntStory.Instance.State.Ledger.Sites.Single(s => s.Kind == "spout"), coffin = HuntStory.Instance.State.Ledger.Sites.Single(s => s.Kind == "coffin");
            EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.9f;
            // The first visit loads the sea at the spout so the Karve can be spawned there; the
            // second stands him on its deck.
            Visit(new Vector3(spout.X, 32, spout.Z));
            Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"), new Vector3(spout.X, 30, spout.Z), Quaternion.identity);
            Visit(new Vector3(spout.X, 31.3f, spout.Z));
            GameHost.RunSeconds(4f);
            Assert.Equal(HuntClue.SpiritSpout, HuntStory.Instance.Local.Clue);
            Visit(new Vector3(coffin.X, coffin.Y + 1.5f, coffin.Z));
            player.Interact(Scene("coffin").gameObject, false, false);
            player.EquipItem(player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("BA_AhabsHarpoon"), 1));
            // Talking to Ishmael again after the coffin, with the harpoon drawn, is what moves the
            // clue on to Harpoon.
            TalkToIshmael();
            Assert.Equal(HuntClue.Harpoon, HuntStory.Instance.Local.Clue);
            Visit(new Vector3(spout.X + 30, 32, spout.Z));
            Ship pequod = Object.Instantiate(ZNetScene.instance.GetPrefab("BA_Pequod"), new Vector3(spout.X + 30, 30, spout.Z), Quaternion.identity).GetComponent<Ship>();
            Visit(pequod.transform.position + Vector3.up * 1.3f);
            player.EquipItem(player.GetInventory().GetAllItems().Single(i => i.m_dropPrefab?.name == "BA_AhabsHarpoon"));   // the drop into the sea at the last visit put it away: he draws it again
            // Using the drawn harpoon on the chart starts the voyage: Sighting after 2 seconds,
            // FirstCast after 10 more.
            pequod.GetComponentInChildren<PequodChart>().UseItem(player, player.GetCurrentWeapon());
            GameHost.RunSeconds(2f);
            Assert.Equal(Pursuit.Sighting, HuntStory.Instance.Local.Voyage.Stage);
            GameHost.RunSeconds(10f);
            Assert.Equal(Pursuit.FirstCast, HuntStory.Instance.Local.Voyage.Stage);
            // Ahab's harpoon is thrown at the whale's flank, leading it as it swims.
            CapsuleCollider flank = Object.FindObjectsByType<PursuitShot>(FindObjectsSortMode.None).First().GetComponent<CapsuleCollider>();
            Vector3 was = flank.transform.TransformPoint(flank.center);
            GameHost.RunSeconds(0.5f);
            // The flank's horizontal speed is taken from its movement over 0.5 seconds.
            Vector3 now = flank.transform.TransformPoint(flank.center), aim = now, swim = Vector3.ProjectOnPlane(now - was, Vector3.up) / 0.5f;
            float throwSpeed = player.GetCurrentWeapon().m_shared.m_secondaryAttack.m_projectileVel;
            // Four rounds of lead: aim = now + speed × flight time to the current aim. A flank 40
            // m away moving 5 m/s, thrown at 40 m/s, is led by about 5 m. Gravity is not allowed
            // for.
            for (int i = 0; i < 4; i++) aim = now + swim * Vector3.Distance(aim, player.GetEyePoint()) / throwSpeed;
            player.SetLookDir(aim - player.GetEyePoint());
            // The secondary attack is the throw whose projectile speed was used for the lead.
            player.StartAttack(null, true);
            GameHost.RunSeconds(4f);
            Assert.Equal(Pursuit.FirstTow, HuntStory.Instance.Local.Voyage.Stage);
            // The towed line strains; the player pays it out at the Pequod's line station.
            for (int t = 0; t < 60 && !HuntStory.Instance.Local.Voyage.LineStraining; t++) GameHost.RunSeconds(1f);
            PequodLineStation station = pequod.GetComponentInChildren<PequodLineStation>();
            Walk(player, () => station.transform.position, 0.8f, 10f);
            MessageHud.s_log.Clear();
            player.Interact(station.gameObject, false, false);
            GameHost.RunSeconds(1f);
            Assert.Contains(MessageHud.s_log, line => line.Contains("Line paid out. The strain eases."));
            // One use of the station counts exactly one payout.
            Assert.Equal(1, HuntStory.Instance.Local.Voyage.Payouts);
        }, "[Eternal Hunt development]\nNarrativeTrial = true\n");
    }
}
