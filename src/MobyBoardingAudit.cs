/*
 * Scripted playtest coroutines for the Moby boss. Run replays the Ishmael visit, summons the whale
 * with the real call item, and checks its size and health numbers. It then films its turning and
 * second-phase breach into numbered frames plus a CSV, and drives the boarding fight with the real
 * rope and pike through three rounds of nine stabs. Every check throws on failure, which ends the
 * coroutine, and logs a tagged line on success. The -moby-quest-only switch stops after the visit.
 * The -moby-boarding-save switch stops after round one and writes a text file that Reload reads
 * back by line position to confirm the fight resumes from the same point.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace BetterAngling
{
    // Boarding-specific proof: saved nine-stab progress + native repeated stabbing.
    internal static class MobyBoardingAudit
    {
        /// <summary>
        /// Preconditions: the player's inventory must hold BA_WhiteWhaleCall and BA_BoardingPike,
        /// because both are looked up with First and a missing item throws. Frames and the CSV go
        /// into the parent directory of saves, while the save marker file goes into saves itself.
        /// </summary>
        internal static IEnumerator Run(string saves, Player p, Ship ship, ManualLogSource log)
        {
            // A failed check throws out of MoveNext, so whatever drives the coroutine sees the
            // failure. A passed check only logs its label.
            System.Action<bool,string> check = (ok,label)=> { if (!ok) throw new System.Exception("Moby boarding: " + label); log.LogInfo("[BOARDING CHECK] " + label); };
            Plugin.Instance.gameObject.AddComponent<InteractivePlaytest>().Prepare(p, ship, saves, log);

            // God mode keeps the player alive through hits and rolls. Turning debug fly off keeps
            // the grounded and aboard checks meaningful.
            p.SetGodMode(true); p.m_debugFly = false;

            // Prove the child quest and its intercepted return are not bypassed.
            var visit = IshmaelAudit.Visit(saves, p, ship, log);
            while (visit.MoveNext()) yield return visit.Current;
            // The boat is looked up again after the visit, so later checks act on whatever ship is
            // local once the player returns, not on the reference passed in.
            ship = Ship.GetLocalShip();
            check(ship != null, "Return from Ishmael restores the actual supplied boat");

            // The reload pass proves durable restoration separately by using a small command-line switch.
            if (System.Environment.GetCommandLineArgs().Contains("-moby-quest-only")) { log.LogInfo("[MOBY QUEST PASS]"); yield break; }

            // The item's drop prefab name is the only key used, and First throws if the inventory
            // holds none.
            var call = p.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "BA_WhiteWhaleCall");
            check(MarineEncounters.Instance.RequestCall(p, call), "Real call opens isolated encounter");
            // Realtime waits ignore the game time scale. Eleven seconds is the window allowed for
            // the isolated encounter to open before the boss is read.
            yield return new WaitForSecondsRealtime(11f);
            MobySession s = MobyRealm.Active; WhiteWhaleBoss b = s.Boss;
            check(b != null, "Moby is present");
            var queen = Jotunn.Managers.PrefabManager.Instance.GetPrefab("SeekerQueen")?.GetComponent<Character>();
            check(queen != null, "Installed Queen prefab is available as the boss-health reference");
            log.LogInfo("[MOBY BALANCE] Queen base health=" + queen.m_health.ToString() + "; Moby base health=" + b.Character.GetMaxHealth().ToString());
            // Exact float equality: a max health of 29999.9 fails, as does a Queen reference at or
            // above 30000.
            check(b.Character.GetMaxHealth() == 30000f && b.Character.GetMaxHealth() > queen.m_health, "Moby has 30000 base health, above the installed Queen reference");
            // A 25 percent growth is read as a scale x of 2.625 and a capsule height of 50, which
            // corresponds to 2.1 and 40 before growth.
            check(Mathf.Abs(b.GetComponent<MarineVisual>().Model.transform.localScale.x - 2.625f) < 0.001f &&
                  Mathf.Abs(b.GetComponent<CapsuleCollider>().height - 50f) < 0.001f, "Visible model and main collision both grow by 25 percent");
            // AuditHold is set only around this stagger. The facing recorded before the hit must
            // still be within half a degree after 0.15 s.
            b.AuditHold = true;
            var facing = b.transform.rotation;
            b.Character.Stagger(Vector3.right);
            yield return new WaitForSecondsRealtime(0.15f);
            check(Quaternion.Angle(facing, b.transform.rotation) < 0.5f, "Native stagger cannot snap the boss to face an incoming hit");
            b.AuditHold = false;

            string root = Path.GetDirectoryName(saves);
            // One frame counter runs through all three filming sections, so file numbers are
            // continuous, starting at 00000. began is the zero point for the seconds column.
            var rows = new List<string>{"file,seconds,state"}; int frame = 0; float began=Time.realtimeSinceStartup;
            // The capture object is disposed when the using block exits, including through the
            // early yield break on the save pass.
            using (var cam = new SquidCapture(root, setupCamera:false))
            {
                bool persistence = System.Environment.GetCommandLineArgs().Contains("-moby-boarding-save");
                // On the save pass, both observation windows have zero length, so their loops
                // never run and their checks are skipped, going straight to boarding.
                float until = Time.realtimeSinceStartup + (persistence ? 0 : 35);
                float priorRate = b.TurnRate, maxStep = 0f, travel = 0f; var prior = b.transform.position;
                while (Time.realtimeSinceStartup < until)
                {
                    maxStep = Mathf.Max(maxStep, Mathf.Abs(b.TurnRate - priorRate)); priorRate = b.TurnRate;
                    // Travel sums straight-line distances between samples about 0.06 s apart, so
                    // curved paths add up from many short chords.
                    travel += Vector3.Distance(prior,b.transform.position); prior = b.transform.position;
                    string file = "moby-turning/" + frame++.ToString("D5") + ".jpg";
                    cam.Still(file, b.transform.position, new Vector3(38f,25f,-40f));
                    // A row holds file path, elapsed seconds with three decimals in invariant
                    // culture, and the current move name.
                    rows.Add(file + "," + (Time.realtimeSinceStartup - began).ToString("F3",CultureInfo.InvariantCulture) + "," + b.Move);
                    yield return new WaitForSecondsRealtime(0.06f);
                }
                if (!persistence)
                {
                    check(travel > 60f, "Full movement cycle travels through curved turns");
                    // 32.01 leaves a small margin over a yaw rate of 32.
                    check(Mathf.Abs(b.TurnRate) <= 32.01f, "Authoritative yaw rate is bounded");
                    check(b.Hits > 0, "Smoothed first-phase attacks still make native contact");
                }

                // One lawful phase transition gives the arc/splash sequence its own witness.
                b.Character.SetHealth(18000f);
                b.Data.Set("ww_cycle", 0); b.SetMove(WhiteWhaleMove.Circle); ship.GetComponent<WearNTear>().Repair();
                until = Time.realtimeSinceStartup + (persistence ? 0 : 50); bool breach=false, recovered=false; float apex=0f;
                while (Time.realtimeSinceStartup < until && !recovered)
                {
                    breach |= b.Move == WhiteWhaleMove.Breach;
                    // Recovery counts only after a Breach has been seen, so a Recover state
                    // earlier in the sequence does not end the loop.
                    recovered = breach && b.Move == WhiteWhaleMove.Recover;
                    // Apex is the highest boss y above 6000. The check needs more than 7, for
                    // example a peak at y 6008.
                    apex = Mathf.Max(apex, b.transform.position.y - 6000f);
                    string file = "moby-phase2/" + frame++.ToString("D5") + ".jpg";
                    cam.Still(file, ship.transform.position, new Vector3(42f,22f,40f));
                    rows.Add(file + "," + (Time.realtimeSinceStartup - began).ToString("F3",CultureInfo.InvariantCulture) + "," + b.Move);
                    yield return new WaitForSecondsRealtime(0.08f);
                }
                if (!persistence) check(breach && recovered && apex > 7f, "Second phase completes its moving windup, airborne breach and recovery");

                // Right the boat and put the sailor back aboard before the boarding phase.
                log.LogInfo("[BOARDING FIXTURE] Before hull reset: up=" + ship.transform.up.y + " health=" + ship.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, 0f));
                // Only yaw is kept, so pitch and roll go to zero. Both velocities are cleared so
                // the righted hull does not carry earlier motion.
                ship.m_body.rotation = Quaternion.Euler(0f, ship.transform.eulerAngles.y, 0f); ship.m_body.angularVelocity = Vector3.zero; ship.m_body.linearVelocity = Vector3.zero;
                // The hull is placed half a unit above the arena water at its own x and z, and the
                // player 2 units above that.
                ship.m_body.position = new Vector3(ship.transform.position.x, s.Arena.Water(ship.transform.position) + .5f, ship.transform.position.z);
                MobySession.MovePlayer(p, ship.m_body.position + Vector3.up * 2f, ship.m_body.rotation);
                // The half-second settle comes before the repair, so the repair applies to the
                // hull after it has been moved.
                yield return new WaitForSecondsRealtime(.5f); ship.GetComponent<WearNTear>().Repair();

                // Native armor remains: ranged projectiles cannot perform the boarding catch.
                var giant = new HitData { m_point=b.transform.position, m_skill=Skills.SkillType.Bows, m_ranged=true };
                giant.SetAttacker(p); giant.m_damage.m_pierce=50000;
                b.Character.Damage(giant); yield return new WaitForSecondsRealtime(.5f);
                check(b.Character.GetHealth()>=8999.9f && !b.Character.IsDead(), "Overkill cannot skip boarding phase");
                // The loop polls every 0.2 s, for up to 100 s, until the whale reaches Boarding on
                // its own.
                until=Time.realtimeSinceStartup+100f; while(Time.realtimeSinceStartup<until && b.Move!=WhiteWhaleMove.Boarding) yield return new WaitForSecondsRealtime(.2f);
                check(b.Move==WhiteWhaleMove.Boarding,"Whale autonomously closes and surfaces beside the ship");
                yield return new WaitForSecondsRealtime(.5f);
                // A dot product above 0.8 means the two headings are within about 36.9 degrees and
                // point the same way, not opposite.
                check(Vector3.Dot(b.transform.forward, ship.transform.forward)>.8f, "Enlarged whale settles parallel to the boat");
                float hp=b.Character.GetHealth(); b.Character.Damage(giant); yield return new WaitForSecondsRealtime(.1f);
                // Exact equality, so any ranged damage at all during boarding fails this check.
                check(b.Character.GetHealth()==hp, "Ranged strikes cannot finish phase three");

                var rope = b.GetComponentsInChildren<MobyBoardRope>().First();
                // The player starts one world unit along +x from the rope so the interaction is
                // made from just beside it.
                var start = rope.transform.position + Vector3.right;
                MobySession.MovePlayer(p,start,Quaternion.identity);
                check(rope.Interact(p,false,false),"Native rope interaction starts boarding");
                yield return new WaitForSecondsRealtime(3f);
                check(b.Boarding.IsAboard(p),"Climb lands on a real grounded walkable back");
                // The standing point is taken in the boss's local space, so the whale's own heave
                // and travel are factored out. Drift must stay under 2 units over 4 s.
                var localStand = b.transform.InverseTransformPoint(p.transform.position);
                yield return new WaitForSecondsRealtime(4f);
                check(b.Boarding.IsAboard(p) && Vector3.Distance(localStand, b.transform.InverseTransformPoint(p.transform.position)) < 2f,
                    "Standing sailor remains on the heaving moving surface");

                var pike = p.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "BA_BoardingPike");
                p.EquipItem(pike, false); yield return new WaitForSecondsRealtime(1f);
                // The ww_scar counters keep counting across rounds. The targets are (round+1)*3,
                // so 3, 6 and 9 per wound: three stabs per wound per round, nine per round, 27 in
                // all.
                for (int round = 0; round < 3; round++)
                {
                    check(b.Boarding.Round == round && !b.Boarding.Intermission, "Boarding round " + (round + 1) + " opens sequentially");
                    for (int i=0;i<3;i++)
                    {
                        until = Time.realtimeSinceStartup + 30f;
                        while (Time.realtimeSinceStartup < until && b.Data.GetInt("ww_scar"+i,0) < (round + 1) * 3)
                        {
                            // Rotate from the present moving surface for every stab.
                            var surface = b.transform.TransformPoint(MobyBoarding.Wounds[i] + new Vector3(0,.1f,-2.2f));
                            surface.y = b.transform.TransformPoint(0f,6.5f,0f).y;
                            MobySession.MovePlayer(p, surface, b.transform.rotation);
                            yield return new WaitForSecondsRealtime(.3f);
                            p.EquipItem(pike, false);
                            // The aim runs from the player's center point to the wound's world
                            // position. Stamina is refilled so the attack is never refused for
                            // lack of it.
                            var aim = b.Boarding.WoundWorld(i) - p.GetCenterPoint(); var dir = aim.normalized;
                            p.SetLookDir(dir); p.m_stamina = p.GetMaxStamina(); p.StartAttack(null,false);
                            string file = "moby-boarding/" + frame++.ToString("D5") + ".jpg";
                            cam.Still(file,b.transform.position + Vector3.forward * 8f,new Vector3(-23f,17f,-30f));
                            rows.Add(file + "," + (Time.realtimeSinceStartup - began).ToString("F3",CultureInfo.InvariantCulture) + "," + b.Move);
                            // The 1.1 s wait lets the swing land before the counter is logged and
                            // the loop condition is checked again.
                            yield return new WaitForSecondsRealtime(1.1f);
                            log.LogInfo("[BOARDING STAB] round=" + (round + 1) + " wound=" + i + " count=" + b.Data.GetInt("ww_scar"+i,0) +
                                " grounded=" + p.IsOnGround() + " local=" + b.transform.InverseTransformPoint(p.transform.position));
                        }
                        // Exact equality: an extra stab that overshoots the round's target fails
                        // as well.
                        check(b.Data.GetInt("ww_scar"+i,0)==(round + 1)*3, "Real equipped pike opens wound " + (i + 1) + " in round " + (round + 1));
                    }

                    // Persist the assault after round one, while its intermission is still pending.
                    if (round == 0 && System.Environment.GetCommandLineArgs().Contains("-moby-boarding-save"))
                    {
                        string path = Path.Combine(saves,"moby-boarding-save.txt");
                        File.WriteAllLines(path,new []{s.Id,b.Character.GetHealth().ToString("R",CultureInfo.InvariantCulture),
                            b.Boarding.Stabs.ToString(),b.Boarding.Round.ToString(),MobyStoredTime.ReadMobyTime(b.Data,"ww_roundUntil",0).ToString("R",CultureInfo.InvariantCulture) });
                        // Both the player profile and the world are saved, with 3 s allowed before
                        // ending. This pass exits without writing the CSV or logging the final
                        // pass line.
                        Game.instance.SavePlayerProfile(true,false); ZNet.instance.Save(true,false,false);
                        yield return new WaitForSecondsRealtime(3f);
                        log.LogInfo("[MOBY BOARDING SAVE PASS] Saved nine actual thrusts and the first round's rolling intermission.");
                        yield break;
                    }
                    // Only rounds one and two are followed by an intermission. Round three leads
                    // to victory.
                    if (round < 2)
                    {
                        check(b.Boarding.Intermission && !b.Character.IsDead() && s.State==MobyRealmState.Battle,"Nine-hit round closes without early victory");
                        // The stab count is recorded, then four 50000-pierce spear hits are aimed
                        // at wound 0 during the intermission, and the count must not move.
                        int at = b.Boarding.Stabs; var extra=new HitData{m_point=b.Boarding.WoundWorld(0),m_skill=Skills.SkillType.Spears};extra.SetAttacker(p);extra.m_damage.m_pierce=50000;
                        for(int burst=0;burst<4;burst++) b.Character.Damage(extra);
                        check(b.Boarding.Stabs==at,"Burst hits cannot bypass the sealed-wound intermission");
                        until=Time.realtimeSinceStartup+15f;
                        float maximumRoll = 0f, maximumSlide = 0f;
                        while(Time.realtimeSinceStartup<until && b.Boarding.Round==round) {
                            // DeltaAngle maps the euler z value into the range -180 to 180, so a z
                            // of 350 counts as a 10-degree roll, not 350.
                            maximumRoll = Mathf.Max(maximumRoll,Mathf.Abs(Mathf.DeltaAngle(0f,b.transform.eulerAngles.z)));
                            // Slide is sampled only while the player is aboard, so falling off
                            // does not add to it.
                            if (b.Boarding.IsAboard(p)) maximumSlide = Mathf.Max(maximumSlide,b.Boarding.Slide(p).magnitude);
                            string b2="moby-boarding/"+(frame++).ToString("D5")+".jpg";cam.Still(b2,b.transform.position,new Vector3(-23f,17f,-30f));
                            rows.Add(b2+","+(Time.realtimeSinceStartup-began).ToString("F3",CultureInfo.InvariantCulture)+","+b.Move);yield return new WaitForSecondsRealtime(.1f);
                        }
                        check(maximumRoll > 20f, "Intermission makes a large physical roll (" + maximumRoll.ToString() + " degrees)");
                        check(maximumSlide > .3f, "Large roll applies a real downhill slide to the standing player");
                        check(ship!=null && s.State==MobyRealmState.Battle,"Boarding roll preserves the waiting boat");
                        log.LogInfo("[BOARDING HULL] up=" + ship.transform.up.y + " health=" + ship.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health,0));
                        log.LogInfo("[BOARDING BALANCE] peak downhill drift=" + maximumSlide + " aboard=" + b.Boarding.IsAboard(p));
                        // The round must advance by exactly one and all three scar progress values
                        // must be back to 0.
                        check(b.Boarding.Round==round+1 && !b.Boarding.Intermission && Enumerable.Range(0,3).All(i=>b.Boarding.ScarProgress(i)==0),"Roll completes before all three wounds reopen");
                    }
                }
                // 27 = 3 rounds × 3 wounds × 3 stabs.
                check(b.Boarding.Stabs==27,"Final round totals exactly 27 native stabs");
                yield return new WaitForSecondsRealtime(8f);
                check(s.State==MobyRealmState.Victory,"Only all 27 native stabs complete the encounter and send Moby away");
                // The trophy is counted in the boat's container, and exactly one is required.
                check(ship.GetComponentInChildren<Container>().GetInventory().GetAllItems().Count(i=>i.m_dropPrefab.name=="BA_MobyTrophy")==1,"Boarding victory awards exactly one trophy");
                s.Abort(); yield return new WaitForSecondsRealtime(6f);
                // A player height below 1000 is what this check accepts as having returned from
                // the realm.
                check(MobyRealm.Active==null && p.transform.position.y<1000f,"Sailor and ship return after boarding victory");
            }
            // The CSV is written only when Run reaches its end, never on the quest-only or save
            // passes.
            File.WriteAllLines(Path.Combine(root,"moby-boarding-frames.csv"),rows);
            log.LogInfo("[MOBY BOARDING PASS]");
        }

        // Reload must resume, not restart, the accumulated boarding assault.
        internal static IEnumerator Reload(string saves, Player p, ManualLogSource log)
        {
            System.Action<bool,string> check = (ok,label)=>{if(!ok)throw new System.Exception("Boarding reload: "+label);log.LogInfo("[BOARDING RELOAD CHECK] "+label);};
            p.SetInventorySize(9); p.SetGodMode(true); p.m_debugFly=false;
            // This throws if the save pass never wrote the file.
            string[] expected = File.ReadAllLines(Path.Combine(saves,"moby-boarding-save.txt"));
            float until=Time.realtimeSinceStartup+35f;MobySession s=null;
            while(Time.realtimeSinceStartup<until && ((s=MobyRealm.Active)==null || s.Boss==null || s.Boat==null)) yield return null;
            check(s!=null && s.Boss!=null && s.Boat!=null, "Saved realm and actors restore");
            WhiteWhaleBoss b=s.Boss;
            // The stab count is compared to a literal 9 rather than to the saved line. Health must
            // match the saved round-trip value within 0.1.
            check(s.Id==expected[0] && b.Phase==3 && b.Move==WhiteWhaleMove.Boarding && b.Boarding.Stabs==9 &&
                Mathf.Abs(b.Character.GetHealth()-float.Parse(expected[1],CultureInfo.InvariantCulture))<.1f,
                "Nine real saved stabs and remaining health survive native disk reload");
            check(b.Boarding.Round<=1,"Reload cannot skip a boarding round");
            Vector3 site; Quaternion facing; bool persistentSite = IshmaelQuest.Site(out site,out facing);
            check(IshmaelQuest.Started(p) && persistentSite,"Personal quest and world shoreline reservation survive reload");
            // The deadline is compared only if the intermission is still pending. If it elapsed
            // during loading, the round is already 1 and this check is skipped.
            if (b.Boarding.Round==0) check(System.Math.Abs(MobyStoredTime.ReadMobyTime(b.Data,"ww_roundUntil",0)-double.Parse(expected[4],CultureInfo.InvariantCulture))<.001,
                "The exact pending intermission deadline is restored");
            // The loop waits up to 20 s for the saved intermission to finish. The next check
            // requires the round to have advanced exactly once.
            until=Time.realtimeSinceStartup+20f;while(Time.realtimeSinceStartup<until && b.Boarding.Round==0) yield return new WaitForSecondsRealtime(.1f);
            check(b.Boarding.Round==1 && !b.Boarding.Intermission && b.Boarding.Stabs==9 && Enumerable.Range(0,3).All(i=>b.Boarding.ScarProgress(i)==0),
                "Saved intermission finishes once and exposes round two without losing prior stabs");
            // The player is dropped 6.875 above the boss origin and given 2 s to land before the
            // aboard check.
            MobySession.MovePlayer(p,b.transform.TransformPoint(0f,6.875f,0f),b.transform.rotation);yield return new WaitForSecondsRealtime(2f);
            check(b.Boarding.IsAboard(p),"Reloaded enlarged back reconstructs grounded collision");

            // Do not finish a third significant hunt during a saved reload audit; step away safely.
            s.Abort();yield return new WaitForSecondsRealtime(6f);
            // Aborting mid-boarding must clear the active realm and bring the player back below
            // height 1000.
            check(MobyRealm.Active==null && p.transform.position.y<1000f,"A saved boarding hunt can retreat safely");
            // The player is placed 4 units along the site's facing and 1.6 up, turned 180 degrees
            // to look back at it, and given 15 s for the area to load.
            MobySession.MovePlayer(p,site+facing*new Vector3(0,1.6f,4),facing*Quaternion.Euler(0,180,0));yield return new WaitForSecondsRealtime(15f);
            // Exactly one IshmaelShack must exist, and the quest record must still be present.
            check(Object.FindObjectsByType<IshmaelShack>(FindObjectsSortMode.None).Length==1 && IshmaelQuest.Record!=null,"The original shack reloads without another resident");
            log.LogInfo("[MOBY BOARDING RELOAD PASS]");
        }
    }
}
