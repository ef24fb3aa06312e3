/*
 * Runs a scripted in-game check of the whale boss encounter, from the start of combat through
 * three boarding rounds to the protected finale handoff. Run is a coroutine that drives the
 * player, ship and boss through each step. It reports every expectation through the supplied check
 * callback and writes diagnostics to the log. Run shares the static Walking, WalkDirection and
 * WalkTicks fields with the Harmony prefix below, which injects a walk direction into native
 * locomotion only while Walking is set. The steps must run in order, because each check relies on
 * the boss phase, the round and the player position left by the steps before it.
 */
namespace BetterAngling
{
    using BepInEx.Logging;
    using HarmonyLib;
    using System;
    using System.Collections;
    using System.IO;
    using System.Linq;
    using UnityEngine;

    internal static class EternalBoardingAudit
    {
        /// <summary>
        /// While true, the UpdateWalking prefix overrides the local player's move direction. Only
        /// Run sets and clears it.
        /// </summary>
        internal static bool Walking;
        internal static Vector3 WalkDirection;
        /// <summary>
        /// Counts prefix calls during the walk test, so the walk log shows whether injected input
        /// actually reached the locomotion update.
        /// </summary>
        internal static int WalkTicks;

        internal static IEnumerator Run(string saves, Player p, Ship ship, string id, Action<bool, string> check, ManualLogSource log)
        {
            EternalHunt.Instance.RequestCombat();
            yield return new WaitForSecondsRealtime(2f);
            // Single throws unless exactly one boss has a data id equal to id, so a missing or
            // duplicated actor stops the audit here.
            var boss = UnityEngine.Object.FindObjectsByType<WhiteWhaleBoss>(FindObjectsSortMode.None).Single(b => EternalHuntCombat.Id(b.Data) == id);
            var adapter = boss.GetComponent<EternalBoarding>();
            var music = boss.GetComponent<HuntBattleMusic>();
            var environment = EnvMan.instance.GetEnv("ThunderStorm");
            // Compares the current particle systems to the storm's array by reference, so a copied
            // array with the same contents would fail this check.
            check(HuntVoyageSky.Applied == "BA_DrownedStorm" && environment.m_psystems.Length > 0 && EnvMan.instance.m_currentPSystems == environment.m_psystems,
                "Encounter applies the native thunderstorm rain to the crew");
            check(music != null && music.Playing && music.Starts == 1, "The crew hears one battle score when combat starts");
            check(adapter != null && boss.Boarding != null, "Shared actor has common boarding geometry and authenticated progression adapter");
            check(Harmony.GetPatchInfo(AccessTools.Method(typeof(Character), "UpdateWalking")).Prefixes.Any(patch => patch.PatchMethod.DeclaringType == typeof(EternalBoardingAuditInput)),
                "Native locomotion test input is registered with Harmony");

            // Saves the forced player count, the stored crew count and the health so the finally
            // block can restore all three even if the damage step throws.
            int forcedPlayers = Game.instance.m_forcePlayers, previousCrew = boss.Data.GetInt("eh_crew", 1);
            float healthBeforeScaling = boss.Character.GetHealth();
            ItemDrop.ItemData weapon;
            Attack swing;
            try {
                Game.instance.m_forcePlayers = 7;
                boss.Data.Set("eh_crew", 4);
                var crewHit = new HitData { m_point = boss.Character.GetCenterPoint() };
                crewHit.SetAttacker(p);
                crewHit.m_damage.m_pierce = 265f;
                boss.Character.ApplyDamage(crewHit, false, false, HitData.DamageModifier.Normal);
                // 265 pierce against a four-crew scale of 2.65 should remove 100 points,
                // multiplied by the global player damage rate, within a tolerance of 0.15. The
                // seven forced players must not change this.
                check(Mathf.Abs((healthBeforeScaling - boss.Character.GetHealth()) - 100f * Game.m_playerDamageRate) < 0.15f,
                    "Four-crew damage uses 2.65x endurance despite seven nearby difficulty bodies");
            } finally {
                boss.Data.Set("eh_crew", previousCrew);
                Game.instance.m_forcePlayers = forcedPlayers;
                boss.Character.SetHealth(healthBeforeScaling);
            }
            // First throws if the inventory has no item whose drop prefab is named
            // BA_BoardingPike.
            weapon = p.GetInventory().GetAllItems().First(item => item.m_dropPrefab.name == "BA_BoardingPike");

            // AuditHold stays set while the player is placed at the boss origin, inside its
            // collider. It is cleared only after the player has been moved away.
            boss.AuditHold = true;
            MobySession.MovePlayer(p, boss.transform.position, boss.transform.rotation);
            p.SetLookDir(boss.transform.forward);
            p.EquipItem(weapon, false);
            Physics.SyncTransforms();
            swing = weapon.m_shared.m_attack.Clone();
            // Runs a cloned attack by hand with Start, DoMeleeAttack and Stop, rather than through
            // the animation-driven attack path.
            check(swing.Start(p, p.m_body, p.m_zanim, p.m_animEvent, p.m_visEquipment, weapon, null, 10f, 1f),
                "Native boarding pike starts while clipped into the whale");
            float insideHp = boss.Character.GetHealth();
            swing.DoMeleeAttack();
            swing.Stop();
            // Waits one frame before comparing health against the value read just before the
            // thrust.
            yield return null;
            check(boss.Character.GetHealth() < insideHp, "Real pike thrust inside the capsule damages Moby in phase one");

            MobySession.MovePlayer(p, ship.transform.position + ship.transform.right * 14f, ship.transform.rotation);
            // Waits for a physics step so the move away is applied before AuditHold is released.
            yield return new WaitForFixedUpdate();
            boss.AuditHold = false;
            var overkill = new HitData { m_point = boss.Character.GetCenterPoint(), m_skill = Skills.SkillType.Bows, m_ranged = true };
            overkill.SetAttacker(p);
            overkill.m_damage.m_pierce = 100000f;
            // A ranged 100000-pierce hit far exceeds the remaining health, so the phase-two
            // checkpoint has to stop the overkill.
            boss.Character.Damage(overkill);
            yield return new WaitForSecondsRealtime(.5f);
            check(boss.Phase == 2, "Native overkill still reaches the phase-II checkpoint");
            // The same overkill hit, reused, must advance only one more phase, to phase three.
            boss.Character.Damage(overkill);
            yield return new WaitForSecondsRealtime(.5f);
            check(boss.Phase == 3, "Native second threshold enters shared boarding approach");
            var hold = boss.transform.position;
            var berthFrom = ship.m_body.position;
            yield return new WaitForSecondsRealtime(1f);
            // With no one aboard, the ship body must drift less than 0.2 units in one second, and
            // no boarding progress may exist yet.
            check(boss.Move == WhiteWhaleMove.BoardingApproach && Vector3.Distance(berthFrom, ship.m_body.position) < .2f && adapter.Progress == null,
                "Spent whale waits for crew; empty Pequod does not sail off");
            MobySession.MovePlayer(p, ship.transform.TransformPoint(0f, 1.6f, -2f), ship.transform.rotation);
            var aboardAt = MobySession.Now;
            float end = Time.realtimeSinceStartup + 15f;
            // Polls every frame for up to 15 real seconds. The check below also requires that the
            // change happen within 10 seconds of MobySession.Now.
            while (Time.realtimeSinceStartup < end && boss.Move != WhiteWhaleMove.Boarding)
            {
                yield return null;
            }
            // The ship must have moved more than 3 units toward the boss. The boss may drift under
            // 0.5 units horizontally; vertical motion is dropped by the projection, so bobbing
            // does not count.
            check(boss.Move == WhiteWhaleMove.Boarding && MobySession.Now - aboardAt < 10 && Vector3.Distance(berthFrom, ship.m_body.position) > 3f &&
                Vector3.ProjectOnPlane(boss.transform.position - hold, Vector3.up).magnitude < .5f,
                "Pequod closes on stationary Moby in " + (MobySession.Now - aboardAt).ToString("F2") + " seconds");
            yield return new WaitForSecondsRealtime(.5f);
            check(ship.IsPlayerInBoat(p) && ship.transform.InverseTransformPoint(p.transform.position).magnitude < 9f,
                "Native moving deck carries the sailor alongside");
            check(boss.Character.m_body.isKinematic && boss.GetComponent<ZSyncTransform>().m_isKinematicBody,
                "Boarding replicas use native kinematic sync and ground-body carry");
            check(Mathf.Abs(Vector3.Dot(boss.transform.forward, ship.transform.forward)) > .96f, "Walkable back lies parallel to the ship at its new berth");

            // Single requires exactly one child rope marked Rail. Its Side is the valid climb side
            // used below.
            var rope = boss.GetComponentsInChildren<MobyBoardRope>().Single(r => r.Rail);
            check(!adapter.RequestPassage(p, 5), "Invalid climb side cannot issue a passage request");
            // Places the player 30 units from the rope point before the passage request, so the
            // request comes from out of range.
            MobySession.MovePlayer(p, boss.Boarding.RopePoint(rope.Side) + Vector3.right * 30f, ship.transform.rotation);
            adapter.RequestPassage(p, rope.Side);
            yield return new WaitForSecondsRealtime(1.5f);
            check(!boss.Boarding.WithinBack(p) && adapter.Progress == null, "A remote request cannot make fast the line or start the round");
            // Returns the player to the ship deck and waits four seconds. Standing idle at the
            // berth must not fasten the lines or create progress.
            MobySession.MovePlayer(p, ship.transform.TransformPoint(0f, 2.2f, 0f), ship.transform.rotation);
            yield return new WaitForSecondsRealtime(4f);
            check(adapter.Progress == null && !boss.Data.GetBool("eh_linesFast", false), "Idle berth does not spend any of the first roll cycle");
            check(rope.Interact(p, false, false), "Boarding line is usable from the native ship deck");
            yield return new WaitForSecondsRealtime(3f);
            check(boss.Boarding.IsAboard(p) && adapter.Progress != null && boss.Data.GetBool("eh_linesFast", false), "Making fast starts round one and lands the sailor on the grounded back");
            // Measures in the boss's local space, so the boss's own motion cancels out. Only
            // sliding relative to the back counts as movement.
            Vector3 before = boss.transform.InverseTransformPoint(p.transform.position);
            yield return new WaitForSecondsRealtime(3f);
            log.LogInfo("[ETERNAL FOOTING] before=" + before + " after=" + boss.transform.InverseTransformPoint(p.transform.position) +
                " ground=" + p.IsOnGround() + " body=" + p.m_lastGroundBody?.name);
            check(boss.Boarding.IsAboard(p) && Vector3.Distance(before, boss.transform.InverseTransformPoint(p.transform.position)) < 2f,
                "Standing sailor is carried by the moving physical back without being parented");
            before = boss.transform.InverseTransformPoint(p.transform.position);
            p.SetLookDir(boss.transform.forward);
            log.LogInfo("[ETERNAL WALK SETUP] canMove=" + p.CanMove() + " stamina=" + p.GetStamina() +
                " encumbered=" + p.IsEncumbered() + " teleport=" + p.IsTeleporting());
            // Refills stamina so the walk cannot be blocked by exhaustion.
            p.m_stamina = p.GetMaxStamina();
            Walking = true;
            WalkDirection = boss.transform.forward * .7f;
            WalkTicks = 0;
            try
            {
                end = Time.realtimeSinceStartup + 1.2f;
                while (Time.realtimeSinceStartup < end)
                {
                    // Feeds forward input at 0.7 on every physics step for 1.2 seconds, while the
                    // prefix forces the same scaled forward direction in world space.
                    p.SetControls(Vector3.forward * .7f, false, false, false, false, false, false, false, false, false, false, false);
                    yield return new WaitForFixedUpdate();
                }
            }
            finally
            {
                // The finally block clears the flag and zeroes movement when the loop ends or the
                // iterator is disposed, so the prefix stops steering the player.
                Walking = false;
                p.SetMoveDir(Vector3.zero);
            }
            log.LogInfo("[ETERNAL WALK] before=" + before + " after=" + boss.transform.InverseTransformPoint(p.transform.position) +
                " ground=" + p.IsOnGround() + " ticks=" + WalkTicks + " velocity=" + p.m_body.linearVelocity + " kinematic=" + p.m_body.isKinematic);
            // The walk result is kept here and checked later, so a failed walk does not stop the
            // wound rounds.
            bool walked = Vector3.Distance(before, boss.transform.InverseTransformPoint(p.transform.position)) > .3f;
            var hit = new HitData { m_point = boss.Boarding.WoundWorld(0), m_skill = Skills.SkillType.Spears };
            hit.SetAttacker(p);
            hit.m_damage.m_pierce = 100000f;
            // Sends the damage RPC directly with a made-up sender value, then repeats the hit as a
            // ranged Damage call. Neither path may count a stab or alter health.
            boss.Character.RPC_Damage(42424242, hit);
            hit.m_ranged = true;
            boss.Character.Damage(hit);
            yield return null;
            check(boss.Boarding.Stabs == 0 && boss.Character.GetHealth() == 9000f, "Forged sender and ranged damage cannot score a boarding wound or change the health bar");
            hit.m_ranged = false;
            MobySession.MovePlayer(p, ship.transform.position + Vector3.up * 2f, ship.transform.rotation);
            boss.Character.Damage(hit);
            yield return null;
            check(boss.Boarding.Stabs == 0, "A sailor on the ship cannot stab a remote wound");
            var boardingWeapon = p.GetInventory().GetAllItems().First(item => item.m_dropPrefab.name == "BA_BoardingPike");
            float peakRoll = 0f, peakSlide = 0f;
            // The capture writes its stills into the folder that contains the saves path. It is
            // disposed after the three rounds.
            using (var capture = new SquidCapture(Path.GetDirectoryName(saves)))
            {
                for (int round = 0; round < 3; round++)
                {
                    check(boss.Boarding.Round == round && !boss.Boarding.Intermission, "Shared round " + (round + 1) + " opens sequentially");
                    for (int wound = 0; wound < 3; wound++)
                    {
                        end = Time.realtimeSinceStartup + 40f;
                        // Each round raises every wound's scar count by three. In round index 1,
                        // for example, the loop runs until ww_scar reaches 6, or until 40 seconds
                        // pass.
                        while (Time.realtimeSinceStartup < end && boss.Data.GetInt("ww_scar" + wound, 0) < (round + 1) * 3)
                        {
                            var target = boss.transform.TransformPoint(MobyBoarding.Wounds[wound] + new Vector3(0f, .1f, -2.2f));
                            // Stands the player 2.2 units behind the wound in boss space, at the
                            // boss's height of 6.5 local units, and then aims at the wound from
                            // the player's centre point.
                            target.y = boss.transform.TransformPoint(0f, 6.5f, 0f).y;
                            MobySession.MovePlayer(p, target, boss.transform.rotation);
                            yield return new WaitForSecondsRealtime(.3f);
                            p.EquipItem(boardingWeapon, false);
                            p.SetLookDir((boss.Boarding.WoundWorld(wound) - p.GetCenterPoint()).normalized);
                            int previousHits = boss.Boarding.Stabs;
                            p.m_stamina = p.GetMaxStamina();
                            p.StartAttack(null, false);
                            yield return new WaitForSecondsRealtime(1.1f);
                            if (boss.Boarding.Stabs > previousHits)
                            {
                                // Max keeps the expected health at 1 or more, even after the last
                                // stab leaves none remaining.
                                float expected = Mathf.Max(1f, MobyRealmRules.BoardingRemaining(boss.Boarding.Stabs));
                                check(Mathf.Approximately(boss.Character.GetHealthPercentage(), expected / 30000f),
                                    "Native boss bar tracks wound hit " + boss.Boarding.Stabs + " at " + expected.ToString("F0") + " HP");
                            }
                            log.LogInfo("[ETERNAL STAB] round=" + round + " wound=" + wound + " count=" + boss.Data.GetInt("ww_scar" + wound) + " grounded=" + p.IsOnGround());
                        }
                        check(boss.Data.GetInt("ww_scar" + wound, 0) == (round + 1) * 3, "Native pike thrusts open wound " + (wound + 1) + " in shared round " + (round + 1));
                    }
                    capture.Still("eternal-boarding-round-" + (round + 1) + ".jpg", boss.transform.position + boss.transform.forward * 7f,
                        new Vector3(-24f, 18f, -28f), 10f);
                    // The last round has no intermission, so the loop ends after its still image.
                    if (round == 2) break;
                    int hits = boss.Boarding.Stabs;
                    check(boss.Boarding.Intermission && !adapter.Progress.FinaleReady, "Completed shared round seals wounds for the large roll");
                    // Reuses the last melee hit during the intermission. The stab count taken
                    // before it must not change.
                    boss.Character.Damage(hit);
                    yield return null;
                    check(boss.Boarding.Stabs == hits, "Extra hit cannot skip the rolling barrier");
                    end = Time.realtimeSinceStartup + 15f;
                    while (Time.realtimeSinceStartup < end && boss.Boarding.Intermission)
                    {
                        // DeltaAngle maps the 0 to 360 Euler angle to a signed value. For example,
                        // 340 becomes -20, so the recorded peak is 20 degrees.
                        peakRoll = Mathf.Max(peakRoll, Mathf.Abs(Mathf.DeltaAngle(0f, boss.transform.eulerAngles.z)));
                        peakSlide = Mathf.Max(peakSlide, boss.Boarding.Slide(p).magnitude);
                        yield return null;
                    }
                    check(boss.Boarding.Round == round + 1, "Server reopens wounds after the synchronized roll deadline");
            // Only after the first roll, the player is dropped into the water 14 units off the
            // ship's side. The test then waits up to 18 seconds for the player to swim and reach
            // the deck.
            if (round == 0)
            {
                MobySession.MovePlayer(p, ship.transform.position + ship.transform.right * 14f - Vector3.up * .5f, Quaternion.identity);
                end = Time.realtimeSinceStartup + 18f;
                bool swam = false;
                while (Time.realtimeSinceStartup < end)
                {
                    // The or-assignment latches swimming, so a recovery that ends on deck still
                    // counts the earlier swim.
                    swam |= p.IsSwimming();
                    if (swam && Vector3.Distance(p.transform.position, ship.transform.TransformPoint(0f, 2.2f, 0f)) < 4f && p.IsOnGround()) break;
                    yield return null;
                }
                check(swam && p.IsOnGround() && Vector3.Distance(p.transform.position, ship.transform.position) < 6f,
                    "Fallen sailor swims, then is recovered onto the waiting ship by the authenticated passage");
                check(boss.Boarding.Stabs == hits, "Fall recovery preserves shared wound progress");
            }
                }
            }

            check(peakRoll > 19f, "Intermission executes the larger physical roll (peak " + peakRoll.ToString("F1") + " degrees)");
            check(walked, "Native walking can reposition the sailor on the shared back");
            log.LogInfo("[ETERNAL BOARDING BALANCE] peakSlide=" + peakSlide);
            // Three rounds times three wounds times three stabs gives 27 stabs, so each of the
            // three wound counters must read 9.
            check(adapter.Progress.FinaleReady && boss.Boarding.Stabs == 27 && adapter.Progress.Wounds.All(n => n == 9),
                "All 27 native hits commit the shared finale-ready checkpoint");
            check(music.Starts == 1 && music.Repeats >= 1, "Battle score wrapped its native audio playhead without restarting at either phase change");
            // Stores the ledger revision first, so the later check can show that the final hit and
            // the forced death added no reward entry.
            long revision = EternalHunt.Instance.State.Ledger.Revision;
            boss.Character.Damage(hit);
            boss.Character.SetHealth(0f);
            boss.Character.OnDeath();
            // In the finale audit the test waits only a frame, and it skips the ledger-revision
            // comparison below.
            if (EternalFinale.Audit) yield return null;
            else yield return new WaitForSecondsRealtime(2f);
            check(!boss.Character.IsDead() && boss.Character.GetHealth() == 1f &&
                (EternalFinale.Audit || EternalHunt.Instance.State.Ledger.Revision == revision),
                "27th hit and forced death cannot kill Moby, replay the finish or award rewards");
            // Records the boss id in eternal-boarding.txt inside the saves folder.
            File.WriteAllText(Path.Combine(saves, "eternal-boarding.txt"), id);
            if (!EternalFinale.Audit)
                MobySession.MovePlayer(p, ship.transform.TransformPoint(0f, 2.2f, 0f), ship.transform.rotation);
            p.EquipItem(boardingWeapon, false);
            yield return null;
            log.LogInfo("[ETERNAL BOARDING PASS] Native local-host climb, walk, 27 thrusts, rolls, recovery and protected handoff; two-client validation deferred.");
        }
    }

    [HarmonyPatch(typeof(Character), "UpdateWalking")]
    internal static class EternalBoardingAuditInput
    {
        /// <summary>
        /// Runs before every Character.UpdateWalking call. It acts only on the local player, while
        /// a world audit is requested and Run has set Walking. In that case it replaces the move
        /// direction and counts the tick.
        /// </summary>
        private static void Prefix(Character __instance)
        {
            if (WorldAudit.Requested && EternalBoardingAudit.Walking && __instance == Player.m_localPlayer)
            {
                __instance.SetMoveDir(EternalBoardingAudit.WalkDirection);
                EternalBoardingAudit.WalkTicks++;
            }
        }
    }
}
