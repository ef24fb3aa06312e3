/*
 * Runs in-game audits of the White Whale realm as coroutines, checking each result with a local
 * check delegate that logs on success and throws on the first failure, which ends the coroutine.
 * Run takes a real call aboard a ship through entry, three boss phases, a deck pike hit, victory,
 * reward, return and a retry. It then saves the world and profile and writes a ready file under
 * the saves folder. Reload reads that file, so it depends on Run having finished and saved; it
 * then checks the restored session, a retreat, another call and defeat by ship loss. PlayerDeath
 * checks that a lethal hit inside the realm respawns the sailor outside it.
 */
using BepInEx.Logging;
using System.Linq;
using UnityEngine;

namespace BetterAngling;

internal static class MobyRealmAudit
{
    /// <summary>
    /// Enters the realm through the real call, then kills the player with native damage and polls
    /// for the respawned local player to confirm the passage ended, the tombstone kept the pike and
    /// the boat's record came back below the realm.
    /// </summary>
    internal static System.Collections.IEnumerator PlayerDeath(string saves, Player p, Ship ship, ManualLogSource log)
    {
        // Throwing rather than returning false stops the coroutine at the first failed condition,
        // so later steps never run on a broken state.
        System.Action<bool, string> check = (ok, label) => { if (!ok) throw new System.Exception("Moby player death: " + label); log.LogInfo("[MOBY CHECK] " + label); };
        var playtest = Plugin.Instance.gameObject.AddComponent<InteractivePlaytest>(); playtest.Prepare(p, ship, saves, log);
        // Origin and the ship's ZDO id are taken before transfer: the tombstone is searched within
        // 25 units of the origin, and the boat's record is looked up by this id at the end.
        Vector3 origin = ship.transform.position; ZDOID shipId = ship.GetComponent<ZNetView>().GetZDO().m_uid;
        IshmaelQuest.Talk(p, false);
        ItemDrop.ItemData call = p.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "BA_WhiteWhaleCall");
        check(MarineEncounters.Instance.RequestCall(p, call), "Death fixture uses the real call");
        // Entry takes about ten seconds in Run's recording, so eleven seconds leaves the session
        // in place with its boss before the boss is read.
        yield return new WaitForSecondsRealtime(11f);
        MobySession session = MobyRealm.Active;
        check(session?.Boss != null, "Death fixture enters the actual realm");
        // God mode is cleared here so the 10000 damage hit can kill the player.
        session.Boss.AuditHold = true; p.SetGodMode(false);
        HitData deadly = new HitData { m_point = p.GetCenterPoint(), m_hitType = HitData.HitType.EnemyHit }; deadly.m_damage.m_damage = 10000f;
        p.Damage(deadly);
        yield return new WaitForSecondsRealtime(1f);
        check(p.IsDead(), "Native lethal damage starts player death and tombstone creation");
        // Respawn yields a new Player object, so returned != p tells the new sailor from the dead
        // one; y below 1000 means out of the realm, which sits near 6000. The loop samples every
        // 0.25s for up to 90s.
        float until = Time.realtimeSinceStartup + 90f; Player returned = null;
        while (Time.realtimeSinceStartup < until)
        {
            returned = Player.m_localPlayer;
            if (returned != null && !returned.IsDead() && returned != p && returned.transform.position.y < 1000f && MobyRealm.Active == null) break;
            yield return new WaitForSecondsRealtime(.25f);
        }
        // The loop can also end on timeout, so every exit condition is checked again here.
        check(returned != null && returned != p && !returned.IsDead() && MobyRealm.Active == null, "Native respawn finishes the failed passage without trapping the sailor");
        check(!returned.m_customData.ContainsKey("BA_whiteRealm"), "Respawn clears the passage from character data");
        TombStone tomb = Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).FirstOrDefault(t => Vector3.Distance(t.transform.position, origin) < 25f);
        check(tomb != null && tomb.GetComponent<Container>().GetInventory().GetAllItems().Any(i => i.m_dropPrefab.name == "BA_BoardingPike"), "Tombstone and real carried equipment return to the ordinary sea");
        // The ship is read from ZDOMan by its saved id instead of the component, because the
        // record must exist and sit below 1000 even if the object is not loaded.
        check(ZDOMan.instance.m_objectsByID.TryGetValue(shipId, out ZDO shipZdo) && shipZdo.GetPosition().y < 1000f, "Player death preserves and returns the original boat");
        log.LogInfo("[MOBY DEATH PASS]");
    }

    /// <summary>
    /// Drives the full hunt with frame captures recorded to a CSV, then leaves a wounded boss saved
    /// to disk for Reload to verify.
    /// </summary>
    internal static System.Collections.IEnumerator Run(string saves, Player p, Ship ship, ManualLogSource log)
    {
        // Captures and the frames CSV go to the parent of the saves folder, not into it.
        string root = System.IO.Path.GetDirectoryName(saves);
        System.Action<bool, string> check = (ok, label) => { if (!ok) throw new System.Exception("Moby realm: " + label); log.LogInfo("[MOBY CHECK] " + label); };
        var playtest = Plugin.Instance.gameObject.AddComponent<InteractivePlaytest>(); playtest.Prepare(p, ship, saves, log);
        p.SetGodMode(true); p.m_debugFly = false;
        // Fixes noon and Clear weather so frames are comparable; the Clear setting is checked
        // again after return to confirm the realm restores the weather controls.
        EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = .5f; EnvMan.instance.m_debugEnv = "Clear"; EnvMan.instance.ForceInstantEnvironmentSwitch();
        Vector3 origin = ship.transform.position; ZDOID shipId = ship.GetComponent<ZNetView>().GetZDO().m_uid;
        // Count before summoning; after entry exactly one item fewer must remain, the consumed
        // call.
        int inventory = p.GetInventory().NrOfItems();
        ItemDrop.ItemData call = p.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "BA_WhiteWhaleCall");
        check(MarineEncounters.Instance.RequestCall(p, call), "Actual crafted call accepts aboard a native longship in deep Ocean");
        MobySession session = MobyRealm.Active;
        check(session != null && session.State == MobyRealmState.Opening, "Summoning opens a saved passage before transfer");
        // Each CSV row is file, seconds since began, then the session state during entry or the
        // boss move later.
        var frames = new System.Collections.Generic.List<string> { "file,seconds,state" };
        float began = Time.realtimeSinceStartup; int frame = 0;
        using (SquidCapture capture = new SquidCapture(root, false, false))
        {
            while (Time.realtimeSinceStartup - began < 10f)
            {
                // Once the player is above 5000 the transfer has happened, so the camera follows
                // the ship; until then it frames the summon site.
                Vector3 focus = p.transform.position.y > 5000f ? ship.transform.position : origin;
                // The frame counter is shared by every sequence, so numbers keep rising across
                // folders; frame 7 becomes 00007.jpg.
                string file = "moby-entry/" + (frame++).ToString("D5") + ".jpg";
                capture.Still(file, focus, new Vector3(36, 28, 25), 10f);
                // InvariantCulture keeps a dot as decimal separator whatever the locale, e.g.
                // 1.234, so the comma-separated columns stay intact.
                frames.Add(file + "," + (Time.realtimeSinceStartup - began).ToString("F3", System.Globalization.CultureInfo.InvariantCulture) + "," + session.State);
                yield return new WaitForSecondsRealtime(.1f);
            }
            check(session != null && session.State == MobyRealmState.Battle, "Maelstrom completes entry into the arena (session=" + (session != null ? session.State + " age=" + session.Age : "unloaded") + ")");
            // The ZDO uid must equal the one read before entry, proving the same boat moved rather
            // than a copy.
            check(ship.transform.position.y > 5900 && p.transform.position.y > 5900 && ship.GetComponent<ZNetView>().GetZDO().m_uid == shipId, "The original ship and player transfer together without replacing the boat");
            check(p.GetInventory().NrOfItems() == inventory - 1, "Only the single call is consumed; carried equipment is preserved");
            // Floating.GetWaterLevel is what boat buoyancy uses, so a level between 5990 and 6010
            // shows the ship floats on the realm's own water.
            WaterVolume water = null; float depth = Floating.GetWaterLevel(ship.transform.position, ref water);
            check(depth > 5990 && depth < 6010, "Native boat flotation samples the instance water at 6000m");
            check(session.Boss != null && session.Boss.Character.GetMaxHealth() == 30000f, "Huge White Whale boss has native health and HUD identity");
            check(EnvMan.instance.GetCurrentEnvironment().m_name == "BA_DrownedStorm", "Native storm weather is active inside the realm");
            capture.Still("moby-arena-wide.png", session.Center, new Vector3(145, 120, 145), 10f);
            capture.Still("moby-from-deck.png", session.Boss.transform.position, new Vector3(-35, 8, -25), 10f);

            // Autonomous observation: the whale chooses and performs its own attacks while the ship remains at the summon point.
            WhiteWhaleBoss boss = session.Boss;
            // Baselines for the observation: travel is measured from this start point and hits are
            // counted above the current total.
            Vector3 start = boss.transform.position; int firstHits = boss.Hits; float maxTravel = 0;
            float combat = Time.realtimeSinceStartup;
            while (Time.realtimeSinceStartup - combat < 38f)
            {
                // Unity's null check on the ship is true once the object is destroyed, so sinking
                // fails the audit instead of throwing later.
                if (!ship) throw new System.Exception("Moby initial prototype sank the fixture before observation completed");
                maxTravel = Mathf.Max(maxTravel, Vector3.Distance(start, boss.transform.position));
                string file = "moby-battle/" + (frame++).ToString("D5") + ".jpg";
                capture.Still(file, ship.transform.position + new Vector3(0, 2, 15), new Vector3(60, 32, 55), 10f);
                frames.Add(file + "," + (Time.realtimeSinceStartup - began).ToString("F3", System.Globalization.CultureInfo.InvariantCulture) + "," + boss.Move);
                yield return new WaitForSecondsRealtime(.15f);
            }
            log.LogInfo("[MOBY OBSERVATION] hits=" + (boss.Hits - firstHits) + " state=" + boss.Move + " phase=" + boss.Phase + " boat=" + ship.transform.position + " health=" + ship.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, 0f));
            check(maxTravel > 20, "Boss moves through the arena under its own encounter logic");
            check(boss.Hits > firstHits, "Autonomous first-phase attacks reach the boat or sailor");

            // Phases 2 and 3 are forced by setting health to 60% (18000) or 25% (7500) of 30000,
            // after repairing the ship and resetting the move to Circle.
            for (int phase = 2; phase <= 3; phase++)
            {
                ship.GetComponent<WearNTear>().Repair();
                boss.Character.SetHealth(30000f * (phase == 2 ? .6f : .25f));
                boss.Data.Set("ww_cycle", phase == 2 ? 0 : 1); boss.SetMove(WhiteWhaleMove.Circle);
                check(boss.Phase == phase, $"Health threshold enters phase {phase}");
                // A set of every sampled move; after 40s phase 2 must have shown PierWhip and
                // phase 3 TorpedoWash, and both must have shown Recover.
                var moves = new System.Collections.Generic.HashSet<WhiteWhaleMove>();
                float end = Time.realtimeSinceStartup + 40f; int hits = boss.Hits;
                while (Time.realtimeSinceStartup < end)
                {
                    if (!ship) throw new System.Exception("Phase fixture lost its ship");
                    moves.Add(boss.Move);
                    string file = $"moby-phase{phase}/{(frame++):D5}.jpg";
                    capture.Still(file, ship.transform.position + Vector3.up * 3, new Vector3(42, 24, 32), 10f);
                    frames.Add(file + "," + (Time.realtimeSinceStartup - began).ToString("F3", System.Globalization.CultureInfo.InvariantCulture) + "," + boss.Move);
                    yield return new WaitForSecondsRealtime(.18f);
                }
                check(moves.Contains(phase == 2 ? WhiteWhaleMove.PierWhip : WhiteWhaleMove.TorpedoWash) && moves.Contains(WhiteWhaleMove.Recover), $"Phase {phase} autonomously telegraphs its special move and returns to a punish window");
                check(boss.Hits > hits, $"Phase {phase} lands native damage on its stationary test target");
            }

            // Hold the boss beside the ship before the weapon hit check.
            boss.AuditHold = true; ship.GetComponent<WearNTear>().Repair();
            // Velocity is zeroed and the body is moved along with the transform so physics does
            // not carry the boss away from the placed point.
            boss.Character.m_body.linearVelocity = Vector3.zero;
            // The point is 8 units off the ship's right side and one unit below the arena's water
            // surface there.
            Vector3 hitPoint = ship.transform.position + ship.transform.right * 8f; hitPoint.y = session.Arena.Water(hitPoint) - 1f;
            boss.transform.SetPositionAndRotation(hitPoint, ship.transform.rotation);
            boss.Character.m_body.position = hitPoint; boss.Character.m_body.rotation = ship.transform.rotation; boss.SetMove(WhiteWhaleMove.Recover);
            // Pushes the new transforms into the physics scene at once so the first swing sees the
            // boss at its new place.
            Physics.SyncTransforms();

            ItemDrop.ItemData pike = p.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "BA_BoardingPike"); p.EquipItem(pike, false);
            yield return new WaitForSecondsRealtime(1f);
            // Swings every 1.2s for up to 9s and stops once health falls more than 20 below the
            // starting value; swings counts only attacks StartAttack accepted.
            float hp = boss.Character.GetHealth(); int swings = 0; float until = Time.realtimeSinceStartup + 9f;
            while (Time.realtimeSinceStartup < until && boss.Character.GetHealth() > hp - 20f)
            {
                // The player is put back each time on the deck at ship-local (2, 1.5, 0) facing
                // the ship's right, where the boss was placed, with stamina refilled so every
                // attempt can start.
                MobySession.MovePlayer(p, ship.transform.TransformPoint(2, 1.5f, 0), Quaternion.LookRotation(ship.transform.right));
                p.SetLookDir(ship.transform.right, 0f); p.m_stamina = p.GetMaxStamina();
                if (p.StartAttack(null, false)) swings++;
                yield return new WaitForSecondsRealtime(1.2f);
            }
            log.LogInfo("[MOBY PIKE] swings=" + swings + " damage=" + (hp - boss.Character.GetHealth()));
            check(swings > 0 && boss.Character.GetHealth() < hp - 20f, "A real equipped boarding-pike thrust hits the exposed flank from the deck");
            capture.Still("moby-pike-opening.png", p.transform.position + Vector3.up, new Vector3(-10, 8, -12), 10f);
            // With 1 health left, attacks go on up to 20s until the session leaves Battle; once
            // the boss is dead only frames are captured.
            boss.Character.SetHealth(1f); until = Time.realtimeSinceStartup + 20f;
            while (Time.realtimeSinceStartup < until && session.State == MobyRealmState.Battle)
            {
                if (boss != null && !boss.Character.IsDead()) { MobySession.MovePlayer(p, ship.transform.TransformPoint(2, 1.5f, 0), Quaternion.LookRotation(ship.transform.right)); p.m_stamina = p.GetMaxStamina(); p.StartAttack(null, false); }
                capture.Still("moby-victory/" + (frame++).ToString("D5") + ".jpg", ship.transform.position, new Vector3(35, 20, 30), 10f); yield return new WaitForSecondsRealtime(.25f);
            }
            check(session.State == MobyRealmState.Victory, "Native weapon hit sends Moby diving and awards survival");
            var cargo = ship.GetComponentInChildren<Container>().GetInventory();
            check(cargo.GetAllItems().Count(i => i.m_dropPrefab.name == "BA_MobyTrophy") == 1, "Exactly one victory trophy is placed into actual boat storage");
            // Calling Win again after victory must leave one trophy, so the reward is not granted
            // twice.
            session.Win();
            check(cargo.GetAllItems().Count(i => i.m_dropPrefab.name == "BA_MobyTrophy") == 1, "Repeated victory notification cannot duplicate the reward");
            // Six seconds lets the return transfer finish before position and distance to the
            // origin are checked.
            session.Abort(); yield return new WaitForSecondsRealtime(6);
            check(MobyRealm.Active == null && p.transform.position.y < 1000 && Vector3.Distance(ship.transform.position, origin) < 15, "Retreat returns the actual boat and player to the summon site");
            check(!p.m_customData.ContainsKey("BA_whiteRealm"), "Return clears the saved character passage marker");
            capture.Still("moby-returned.png", ship.transform.position, new Vector3(24, 14, 20), 10f);
            check(EnvMan.instance.m_debugEnv == "Clear" && EnvMan.instance.m_forceEnv == "", "Return restores the previous weather controls");

            // A completed hunt immediately permits a retry.
            var retry = EquipmentRecord.Create("BA_WhiteWhaleCall"); p.GetInventory().AddItem(retry);
            yield return new WaitForSecondsRealtime(2);
            check(MarineEncounters.Instance.RequestCall(p, retry), "A completed hunt allows a new call and passage");
            yield return new WaitForSecondsRealtime(10); session = MobyRealm.Active;
            check(session?.Boss != null && session.State == MobyRealmState.Battle, "Retry creates one fresh boss");
            // Fixed health, move and hit count are stored so Reload can compare them after the
            // disk round trip.
            session.Boss.AuditHold = true; session.Boss.Data.Set("ww_auditHold", true);
            session.Boss.Character.SetHealth(6789); session.Boss.SetMove(WhiteWhaleMove.Recover); session.Boss.Data.Set("ww_hits", 7);
            // Session id, ship id and boss ZDO id are written one per line; Reload reads the first
            // line.
            string[] ready = { session.Id, shipId.ToString(), session.Boss.Data.m_uid.ToString() };
            System.IO.File.WriteAllLines(System.IO.Path.Combine(saves, "moby-reload-ready.txt"), ready);
            // The profile and world are both saved so the realm, boat and boss exist on disk for
            // Reload.
            Game.instance.SavePlayerProfile(true, false); ZNet.instance.Save(true, false, false); yield return new WaitForSecondsRealtime(2);
        }
        // Written after the using block, so the capture has been disposed before the CSV is saved.
        System.IO.File.WriteAllLines(System.IO.Path.Combine(root, "moby-frames.csv"), frames);
        log.LogInfo("[MOBY FOUNDATION PASS] Entry, phase attacks, real pike hit, victory, reward, return and retry. Reload fixture saved.");
    }

    /// <summary>
    /// Verifies the session saved by Run after a reload, then retreats, calls again and destroys
    /// the ship to check defeat recovery and cleanup.
    /// </summary>
    internal static System.Collections.IEnumerator Reload(string saves, Player p, ManualLogSource log)
    {
        p.SetInventorySize(9); p.m_debugFly = false; p.SetGodMode(true);
        System.Action<bool, string> check = (ok, label) => { if (!ok) throw new System.Exception("Moby reload: " + label); log.LogInfo("[MOBY CHECK] " + label); };
        // Reading the ready file throws if Run never wrote it, ending this audit before any
        // waiting.
        string[] expected = System.IO.File.ReadAllLines(System.IO.Path.Combine(saves, "moby-reload-ready.txt"));
        float until = Time.realtimeSinceStartup + 25f; MobySession session = null;
        while (Time.realtimeSinceStartup < until && ((session = MobyRealm.Active) == null || session.Boat == null || session.Boss == null)) yield return null;
        check(session != null && session.Boat != null && session.Boss != null, "Disk reload restores realm, boat and boss");
        WhiteWhaleBoss boss = session.Boss; boss.AuditHold = true;
        // Native ids can change on reload, so identity is checked through the stored realm id on
        // the session, the boat's ZDO and the boss data.
        check(session.Id == expected[0] && session.Boat.GetComponent<ZNetView>().GetZDO().GetString("BA_whiteRealm", "") == session.Id && boss.Data.GetString("BA_whiteRealm", "") == session.Id, "Disk reload retains stable realm and actor identities across native ID remapping");
        check(session.Boat.GetComponentInChildren<Container>().GetInventory().GetAllItems().Count(i => i.m_dropPrefab.name == "BA_MobyTrophy") == 1, "Original boat cargo survives the saved hunt");
        // These are the values Run stored before saving: health 6789 and 7 hits.
        check(boss.Character.GetHealth() == 6789f && boss.Phase == 2 && boss.Hits == 7, "Saved wounded health, phase and contact count survive reload");
        WaterVolume water = null; check(Floating.GetWaterLevel(session.Boat.transform.position, ref water) > 5990, "Reload reconstructs native instance water");
        check(Object.FindObjectsByType<WhiteWhaleBoss>(FindObjectsSortMode.None).Length == 1, "Reload never creates a second boss");
        CraftingStation station = CraftingStation.HaveBuildStationInRange("$piece_workbench", session.Arena.ExitPoint);
        check(station != null, "Native workbench repair range covers the return refuge");
        // Exercise player retreat from the restored session before the destructive-ship branch.
        Ship ship = session.Boat; Vector3 origin = session.Data.GetVec3("return", Vector3.zero);
        session.Abort(); yield return new WaitForSecondsRealtime(6);
        check(MobyRealm.Active == null && p.transform.position.y < 1000 && Vector3.Distance(ship.transform.position, origin) < 15, "Reloaded hunt can retreat safely");
        var call = EquipmentRecord.Create("BA_WhiteWhaleCall"); check(p.GetInventory().AddItem(call), "Reload fixture has space for its next call");
        yield return new WaitForSecondsRealtime(4); check(MarineEncounters.Instance.RequestCall(p, call), "Retreat supports another attempt");
        yield return new WaitForSecondsRealtime(10); session = MobyRealm.Active; session.Boss.AuditHold = true;
        // 100000 blunt damage is applied through WearNTear so the ship is lost by the game's own
        // damage path.
        HitData destroy = new HitData(); destroy.m_damage.m_blunt = 100000f;
        ship.GetComponent<WearNTear>().Damage(destroy);
        yield return new WaitForSecondsRealtime(12);
        check(MobyRealm.Active == null && p.transform.position.y < 1000 && !p.m_customData.ContainsKey("BA_whiteRealm"), "Destroyed ship triggers a safe defeat return and clears the passage");
        // Defeat must leave a Raft within 20 units of the origin instead of restoring the
        // longship.
        check(Object.FindObjectsByType<Ship>(FindObjectsSortMode.None).Any(x => Utils.GetPrefabName(x.gameObject) == "Raft" && Vector3.Distance(x.transform.position, origin) < 20), "Defeat supplies a wreck raft rather than duplicating the destroyed longship");
        // Every ZDO is scanned; prefab hashes are compared with GetStableHashCode of the realm and
        // boss prefab names.
        check(ZDOMan.instance.m_objectsByID.Values.All(z => z.GetPrefab() != "BetterAngling_DrownedCourt".GetStableHashCode() && z.GetPrefab() != "BetterAngling_MobyDick".GetStableHashCode()), "Defeat cleans persistent realm and boss records");
        log.LogInfo("[MOBY RELOAD PASS] Save persistence, retreat, retry and ship-loss recovery.");
    }
}
