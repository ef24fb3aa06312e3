/*
 * Runs an in-game coroutine audit of marine combat. It fixes lighting, checks winch placement on
 * two ship prefabs and runs the reach and navigation audits. It then spawns creatures beside the
 * given ship and polls their networked data at fixed real-time intervals, writing CSV traces and
 * JPEG stills under root. Check throws on any failed condition, which ends the whole coroutine
 * chain. Run drives a whale fight, then Squid, which itself finishes by calling Breach. Nested
 * coroutines are driven by hand with MoveNext, forwarding each Current so Unity still honours
 * their waits, and the shared ship is repaired between stages.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
namespace BetterAngling
{
    internal static class FollowupCombatAudit
    {
        /// <summary>
        /// The exception is thrown before logging, so a CHECK line appears only for a condition
        /// that held. The throw escapes whichever MoveNext is running and stops every remaining
        /// stage.
        /// </summary>
        private static void Check(bool value, string label, ManualLogSource log)
        {
            if (!value) throw new System.Exception("Follow-up combat: " + label);
            log.LogInfo("[FOLLOWUP COMBAT CHECK] " + label);
        }
        /// <summary>
        /// Level is applied through InitializeSquidLevel for whales as well as squid. The labels
        /// below report GetLevel() - 1 as stars, so the default level 1 is no stars and level 3 is
        /// two stars.
        /// </summary>
        private static MarineCreature Spawn(MarineKind kind, Vector3 p, Vector3 facing, int level = 1)
        {
            var m = Object.Instantiate(PrefabManager.Instance.GetPrefab(MarineEncounters.Prefab(kind)), p, Quaternion.LookRotation(facing)).GetComponent<MarineCreature>();
            MarineEncounters.InitializeSquidLevel(m.Character, level);
            return m;
        }
        /// <summary>
        /// Reads the networked health and falls back to WearNTear's m_health when the ZDO holds
        /// none. Unity's null comparison makes a destroyed ship read 0 instead of throwing, which
        /// the destruction checks rely on.
        /// </summary>
        private static float Hull(Ship ship) => ship == null ? 0f : ship.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, ship.GetComponent<WearNTear>().m_health);
        internal static IEnumerator Run(string root, Player player, Ship ship, ManualLogSource log)
        {
            // Lighting must be settled before natural creature state is created.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = .5f;
            EnvMan.instance.m_debugEnv = "Clear";
            // Item art is validated and rendered before any ship or creature work begins.
            ItemArtAudit.Render(root, ItemArtAudit.Validate(log, root));
            foreach (var n in new[] { "Karve", "VikingShip" })
            {
                var prefab = PrefabManager.Cache.GetPrefab<GameObject>(n).GetComponent<Ship>();
                var winch = ShipFishingRig.LocalAnchorFor(prefab, RigStation.Net);
                var rudder = prefab.transform.InverseTransformPoint(prefab.m_rudderObject.transform.position);
                // Anchor and rudder are both in ship-local space, so opposite signs of x mean
                // opposite sides of the centreline. Example: winch x = -1.2 and rudder x = 0.8
                // give a product of -0.96 and a gap of 2.0, which passes.
                Check(winch.x * rudder.x < 0 && Mathf.Abs(winch.x - rudder.x) > 1f, "Final winch stays across stern from rudder: " + n + " / " + winch, log);
            }
            var rig = ship.GetComponent<ShipFishingRig>();
            // One frame passes between setting the holder and net flags and taking the still of
            // the rig.
            rig.Data.Set("BA_rig_holder", 1); rig.Data.Set("BA_rig_net", 1);
            yield return null;
            using (var finalRig = new SquidCapture(root, false, false)) finalRig.Still("opposite-stern-winch.jpg", ship.transform.position, new Vector3(10, 13, -18), 10f);
            var reach = WeaponReachAudit.Run(root, player, ship, log); while (reach.MoveNext()) yield return reach.Current;
            WhaleNavigationAudit.Courses(log);
            // Isolation-only switches let the high-cost creature checks be run
            // independently without masking the common audits above.
            if (System.Environment.GetCommandLineArgs().Contains("-followup-breach-only")) { var only = Breach(root, player, ship, log); while (only.MoveNext()) yield return only.Current; yield break; }
            if (System.Environment.GetCommandLineArgs().Contains("-followup-squid-only")) { var only = Squid(root, player, ship, log); while (only.MoveNext()) yield return only.Current; yield break; }
            // A normal-star fight proves the full ordered repertoire:
            // ram, tail, ram, tail, then resonance breach.
            var whale = Spawn(MarineKind.Whale, ship.transform.position - ship.transform.forward * 40f - Vector3.up, ship.transform.forward);
            whale.CommitWhaleTarget(ship.gameObject);
            // stamp remembers the last attackStart value, so each attack is recorded once however
            // many 0.1 s polls it spans. contacts holds each attack kind that was current when
            // hitCount rose.
            long stamp = 0; var attacks = new List<WhaleAttack>(); var contacts = new HashSet<WhaleAttack>();
            // The fight gets 210 real seconds. peak is the greatest height of the whale root above
            // its liquid level.
            int oldHits = 0; float peak = 0, deadline = Time.realtimeSinceStartup + 210f;
            // routeTravel and routeTurn accumulate only during Stalk. pivot adds the yaw change of
            // any poll whose horizontal move is under 0.025 units.
            float routeTravel = 0, routeTurn = 0, pivot = 0, divePitch = 0;
            var lastP = whale.transform.position; float lastYaw = whale.transform.eulerAngles.y;
            var trace = new List<string> { "time,stage,attack,age,hits,hull,contactGap,depth,x,z,yaw,speed,pitch,routeLeft,endX,endZ,endYaw,shipX,shipZ,shipSpeed,range,facing" };
            using (var capture = new SquidCapture(root, false, false))
            {
                // The loop ends at the deadline, when the ship is destroyed, or at the break after
                // the fifth attack.
                while (Time.realtimeSinceStartup < deadline && ship != null)
                {
                    long n = whale.Data.GetLong("BA_whale_attackStart"); if (whale.WhaleStageValue == WhaleStage.Attack && n != stamp) { stamp = n; attacks.Add(whale.WhaleAttackValue); log.LogInfo("[FOLLOWUP ATTACK] " + attacks.Count + " " + whale.WhaleAttackValue); }
                    int h = whale.Data.GetInt("BA_whale_hitCount");
                    if (h > oldHits) { contacts.Add(whale.WhaleAttackValue); oldHits = h; }
                    peak = Mathf.Max(peak, whale.transform.position.y - whale.Character.GetLiquidLevel());
                    Vector3 now = whale.transform.position;
                    Vector3 moved = now - lastP; moved.y = 0;
                    // DeltaAngle takes the shortest signed difference, so a yaw step from 359 to 1
                    // counts as 2 degrees, not 358.
                    float yaw = whale.transform.eulerAngles.y, turn = Mathf.Abs(Mathf.DeltaAngle(lastYaw, yaw));
                    if (whale.WhaleStageValue == WhaleStage.Stalk)
                    {
                        routeTravel += moved.magnitude; routeTurn += turn;
                        if (moved.magnitude < .025f) pivot += turn;
                    }
                    divePitch = Mathf.Max(divePitch, whale.TravelPitch);
                    lastP = now; lastYaw = yaw;
                    // last is the horizontal vector from the whale to its nearest hull point.
                    // range is its length, and facing is 1 when the whale heads straight at the
                    // hull.
                    Vector3 closest = MarineCreature.ClosestHull(ship, now), last = closest - now; last.y = 0;
                    trace.Add(Time.realtimeSinceStartup + "," + whale.WhaleStageValue + "," + whale.WhaleAttackValue + "," + whale.WhaleAge + "," + h + "," + Hull(ship) + "," + whale.WhaleContactGap + "," + (whale.Character.GetLiquidLevel()-now.y) + "," + now.x + "," + now.z + "," + yaw + "," +
                        whale.Character.GetVelocity().magnitude + "," + whale.TravelPitch + "," + whale.WhaleRouteRemaining + whale.WhaleCourseTrace + "," + ship.transform.position.x + "," + ship.transform.position.z + "," + ship.m_body.linearVelocity.magnitude + "," +
                        last.magnitude + "," + Vector3.Dot(whale.transform.forward,last.normalized));
                    // trace.Count includes the header row, so stills fall on every tenth poll and
                    // are numbered with four digits.
                    if (trace.Count % 10 == 0) capture.Still("whale-circling/" + trace.Count.ToString("D4") + ".jpg", ship.transform.position, new Vector3(45, 38, 42));
                    if (whale.WhaleAttackValue == WhaleAttack.Breach && whale.WhaleStageValue == WhaleStage.Attack) capture.Still("breach/" + trace.Count.ToString("D4") + ".jpg",ship.transform.position,new Vector3(34,16,30));
                    // Waiting for Recovery after the fifth attack lets the breach finish before
                    // the loop stops.
                    if (attacks.Count >= 5 && whale.WhaleStageValue == WhaleStage.Recovery) break;
                    // The trace is rewritten every 20 rows so that a failure still leaves a
                    // partial CSV.
                    if (trace.Count % 20 == 0) File.WriteAllLines(Path.Combine(root, "followup-whale.csv"), trace);
                    yield return new WaitForSecondsRealtime(.1f);
                }
            }
            File.WriteAllLines(Path.Combine(root, "followup-whale.csv"), trace);
            // Take(5) on fewer than five recorded attacks yields a shorter sequence, which fails
            // SequenceEqual.
            Check(attacks.Take(5).SequenceEqual(new[] { WhaleAttack.Ram, WhaleAttack.Tail, WhaleAttack.Ram, WhaleAttack.Tail, WhaleAttack.Breach }), "Autonomous longship attack order is ram, tail, ram, tail, breach", log);
            // peak > 5 requires the whale root to rise more than 5 units above the liquid level at
            // some poll.
            Check(contacts.Contains(WhaleAttack.Ram) && contacts.Contains(WhaleAttack.Tail) && contacts.Contains(WhaleAttack.Breach) && peak > 5, "Native ram, widened tail and airborne breach all contact the hull", log);
            Check(ship != null && Hull(ship) > 0, "Normal-star five-attack sequence leaves the longship afloat", log);
            log.LogInfo("[WHALE ARC TRACE] distance="+routeTravel+" turn="+routeTurn+" stationaryYaw="+pivot+" divePitch="+divePitch);
            // pivot < 15 bounds how much turning may happen almost in place during Stalk.
            Check(routeTravel>50 && routeTurn>150 && pivot<15, "Whale swims substantial turning arcs without stationary pivots",log);
            Check(divePitch>20,"Whale visibly pitches down while sounding between attacks",log);
            // The whale is destroyed and a frame passes before the ship is repaired for the squid
            // stage.
            whale.View.Destroy(); yield return null;
            ship.GetComponent<WearNTear>().Repair();
            // The whale is closed before the independent creature audit;
            // object destruction is QA housekeeping, not gameplay resolution.
            var squidTest = Squid(root, player, ship, log);
            while (squidTest.MoveNext()) yield return squidTest.Current;
        }
        private static IEnumerator Squid(string root, Player player, Ship ship, ManualLogSource log)
        {
            // Level-3 (two-star) squid, 24 units to starboard and facing the ship. visit is preset
            // to 4, so the check after the loop expects this approach to make it 5.
            var squid = Spawn(MarineKind.Squid, ship.transform.position + ship.transform.right * 24 - Vector3.up, -ship.transform.right, 3);
            var warnings = new HashSet<long>(); squid.Data.Set("BA_squid_visit", 4);
            float deadline = Time.realtimeSinceStartup + 100f;
            var trace = new List<string> { "time,stage,age,visit,gap,depth,pitch,verticalSpeed,crownAboveMantle" };
            // The loop stops on Grip or after 100 real seconds. A timeout reaches the Grip check
            // and fails it.
            while (Time.realtimeSinceStartup < deadline && squid.SquidStageValue != SquidStage.Grip)
            {
                // Each distinct nonzero warning stamp counts as one warned attempt, and the bell
                // check compares that count with the bells played.
                long w = squid.Data.GetLong("BA_squid_gripWarning"); if (w > 0) warnings.Add(w);
                // The last column is the vertical gap between two model points 6.8 units apart
                // along the squid's local z.
                trace.Add(Time.realtimeSinceStartup + "," + squid.SquidStageValue + "," + squid.SquidStageAge + "," + squid.Data.GetInt("BA_squid_visit") + "," + squid.LastContactDistance + "," +
                    (squid.Character.GetLiquidLevel() - squid.transform.position.y) + "," + squid.TravelPitch + "," + squid.Character.GetVelocity().y + "," + (squid.SquidModelPoint(new Vector3(0, 0, 2)) - squid.SquidModelPoint(new Vector3(0, 0, -4.8f))).y);
                if (trace.Count % 20 == 0) File.WriteAllLines(Path.Combine(root, "followup-squid.csv"), trace);
                yield return new WaitForSecondsRealtime(.1f);
            }
            File.WriteAllLines(Path.Combine(root, "followup-squid.csv"), trace);
            Check(squid.SquidStageValue == SquidStage.Grip && squid.Data.GetInt("BA_squid_visit") == 5, "Two-star squid dives, crosses, reaches hull and enters fifth-visit crushing grip", log);
            Check(Vector3.Distance(squid.Character.m_body.centerOfMass, squid.GetComponent<CapsuleCollider>().center) < .001f, "Moving arm hitboxes leave the squid mass centre fixed in its mantle", log);
            // The squid's pose and aim are saved relative to the ship, so later variants and the
            // crush fixture can reproduce the same latch on any hull.
            var latchedOffset = squid.transform.position - ship.transform.position;
            var latchedAim = squid.Data.GetVec3("BA_squid_aim", ship.transform.position) - ship.transform.position;
            var latchedRotation = squid.transform.rotation;
            yield return new WaitForSecondsRealtime(.3f);
            // The 0.3 s wait gives the grip audio time to start before these checks.
            Check(squid.GetComponent<SquidAudio>().Played[5] == 1 && squid.GetComponent<SquidAudio>().DspProducedAudio, "Crushing grip announces itself once with its supplied roar", log);
            Check(SquidAudio.Clip(SquidSound.CrushingGrip).length > 7f && squid.GetComponentsInChildren<AudioSource>().Any(s => s.clip == SquidAudio.Clip(SquidSound.CrushingGrip) && s.isPlaying), "Supplied T-rex recording, not synthesized squawk, plays at actual crushing latch", log);
            var bells = squid.GetComponentInChildren<EncounterBells>();
            // Treats both stamps as .NET ticks, so dividing by 10,000,000 gives seconds; the bell
            // check expects 3.8 ± 0.3.
            double latchDelay = (squid.Data.GetLong("BA_squid_gripCall") - squid.Data.GetLong("BA_squid_gripWarning")) / 10000000.0;
            log.LogInfo("[GRIP BELL TRACE] warnings=" + warnings.Count + " played=" + (bells?.Played ?? 0) + " audible=" + (bells?.Audible ?? false) + " latchDelay=" + latchDelay);
            Check(bells != null && bells.Played == warnings.Count && bells.StartedAt == squid.Data.GetLong("BA_squid_gripWarning") && bells.Audible && System.Math.Abs(latchDelay-3.8)<.3, "One supplied three-note excerpt per warned attempt; third note aligns with actual squid latch", log);
            var pike = EquipmentRecord.Create("BA_BoardingPike");
            player.GetInventory().AddItem(pike); player.EquipItem(pike, false); yield return new WaitForSecondsRealtime(.2f);
            // Fifteen hits are required for this two-star grip.
            var breaking = BreakGrip(squid, player, 15, log); while (breaking.MoveNext()) yield return breaking.Current;
            player.UnequipItem(pike, false);
            // For 4.5 s at 0.15 s steps (about 30 samples), plungePitch keeps the most negative
            // pitch, plungeDepth the greatest depth and backAway the greatest horizontal distance
            // from the release point.
            Vector3 release = squid.transform.position; float plungePitch = 0, plungeDepth = 0, backAway = 0;
            deadline = Time.realtimeSinceStartup + 4.5f; int plungeFrame = 0;
            var plungeTrace = new List<string> { "age,stage,x,y,z,horizontal,depth,vx,vy,vz" };
            using (var diveArt = new SquidCapture(root, false, false))
            while (Time.realtimeSinceStartup < deadline)
            {
                Vector3 delta = squid.transform.position - release; delta.y = 0; backAway = Mathf.Max(backAway, delta.magnitude);
                plungePitch = Mathf.Min(plungePitch, squid.TravelPitch); plungeDepth = Mathf.Max(plungeDepth, squid.Character.GetLiquidLevel() - squid.transform.position.y);
                Vector3 qv = squid.Character.GetVelocity(); plungeTrace.Add(squid.SquidStageAge + "," + squid.SquidStageValue + "," + squid.transform.position.x + "," + squid.transform.position.y + "," + squid.transform.position.z + "," + delta.magnitude + "," + (squid.Character.GetLiquidLevel()-squid.transform.position.y) + "," + qv.x + "," + qv.y + "," + qv.z);
                diveArt.Still("squid-plunge/"+(plungeFrame++).ToString("D3")+".jpg",squid.transform.position,new Vector3(23,6,18));
                yield return new WaitForSecondsRealtime(.15f);
            }
            File.WriteAllLines(Path.Combine(root, "squid-plunge.csv"), plungeTrace);
            log.LogInfo("[SQUID PLUNGE TRACE] pitch="+plungePitch+" depth="+plungeDepth+" horizontal="+backAway);
            // Requires pitch below -65, depth over 12 and under 3 units of horizontal drift.
            Check(plungePitch<-65 && plungeDepth>12 && backAway<3, "Squid leaves the hull with a near-vertical mantle-first plunge, not a slow backward swim",log);
            // Lower-star pike recovery: five hits at no stars, nine at one star.
            // Exercise the boundaries around those switches.
            for (int level = 1; level <= 2; level++)
            {
                var variant = Spawn(MarineKind.Squid, ship.transform.position + latchedOffset, latchedRotation * Vector3.forward, level);
                yield return null; // harmony stream-position harvest
                // Target and aim are written in the same form the latched squid had, placing the
                // latch at the recorded offset.
                variant.Data.Set("BA_squid_target", ship.GetComponent<ZNetView>().GetZDO().m_uid);
                variant.Data.Set("BA_squid_aim", ship.transform.position + latchedAim);
                // BeginSquidGrip is not public, so it is reached through Harmony's AccessTools
                // reflection.
                AccessTools.Method(typeof(MarineCreature), "BeginSquidGrip").Invoke(variant, new object[] { ship });
                player.EquipItem(pike, false); yield return new WaitForSecondsRealtime(.2f);
                var br = BreakGrip(variant, player, level == 1 ? 5 : 9, log); while (br.MoveNext()) yield return br.Current;
                variant.View.Destroy(); player.UnequipItem(pike, false); yield return null;
            }
            // Two-star destruction is minutes, not one resolver tick. Build an
            // independent full-health longship; never spend this proof on the
            // shared survival ship or its learned complement.
            var disposable = Object.Instantiate(PrefabManager.Instance.GetPrefab("VikingShip"), ship.transform.position + Vector3.right * 45, ship.transform.rotation).GetComponent<Ship>();
            yield return null;
            float healthBefore = disposable.GetComponent<WearNTear>().m_health;
            // A far-away Harmony stream harvest can defer the creature Awake.
            // Never start a second body: pin this sole encounter to the clean
            // fixture, add a brief settle frame, then test destruction.
            squid.transform.SetPositionAndRotation(disposable.transform.position + latchedOffset, latchedRotation); squid.Character.m_body.position = squid.transform.position; squid.Character.m_body.rotation = latchedRotation; squid.Character.m_body.linearVelocity = Vector3.zero;
            squid.Data.Set("BA_squid_aim", disposable.transform.position + latchedAim); squid.Data.Set("BA_squid_target", disposable.GetComponent<ZNetView>().GetZDO().m_uid);
            // TravelPitch is reset through reflection, since the plunge left it strongly negative.
            AccessTools.Property(typeof(MarineCreature), "TravelPitch").SetValue(squid, 0f, null);
            AccessTools.Method(typeof(MarineCreature), "BeginSquidGrip").Invoke(squid, new object[] { disposable });
            // Pushes the transform changes into the physics engine before the grip is ticked.
            Physics.SyncTransforms();
            Check(Hull(disposable) == healthBefore, "Crush fixture begins with full native longship health", log);
            // Back-dating stageStart by 10.1 s makes the single TickSquidGrip call below, with a
            // 0.02 step, see a grip that has already lasted that long.
            squid.Data.Set("BA_squid_stageStart", ZNet.instance.GetTime().AddSeconds(-10.1).Ticks);
            AccessTools.Method(typeof(MarineCreature), "TickSquidGrip").Invoke(squid, new object[] { disposable, .02f });
            yield return new WaitForSecondsRealtime(.2f);
            // A destroyed ship or a hull at 0 both count as destroyed.
            Check(disposable == null || Hull(disposable) <= 0, "Unanswered two-star grip destroys a full-health longship", log);
            squid.View.Destroy(); yield return null;
            // The shared ship is repaired and stopped so the breach stage starts from full health.
            ship.GetComponent<WearNTear>().Repair(); ship.m_body.linearVelocity = Vector3.zero;
            var breach = Breach(root, player, ship, log); while (breach.MoveNext()) yield return breach.Current;
            log.LogInfo("[FOLLOWUP COMBAT PASS]");
        }
        /// <summary>
        /// Lands required hits on a gripping squid. Each hit checks that the grip still holds, and
        /// the end checks both Retreat and the squid's own gripHits counter.
        /// </summary>
        private static IEnumerator BreakGrip(MarineCreature squid, Player player, int required, ManualLogSource log)
        {
            for (int i = 0; i < required; i++)
            {
                bool latched = squid.SquidStageValue == SquidStage.Grip; Check(latched, "Grip holds before hit " + (i + 1) + "/" + required + " at " + (squid.Character.GetLevel() - 1) + " stars", log);
                // Each hit is 5 pierce at the centre point, typed as a player hit with the player
                // as attacker, spaced 0.12 s apart.
                var hit = new HitData { m_point = squid.Character.GetCenterPoint(), m_hitType = HitData.HitType.PlayerHit };
                hit.m_damage.m_pierce = 5f; hit.SetAttacker(player);
                squid.Character.Damage(hit);
                yield return new WaitForSecondsRealtime(.12f);
            }
            bool broken = squid.SquidStageValue == SquidStage.Retreat && squid.Data.GetInt("BA_squid_gripHits") == required;
            Check(broken, "Exactly " + required + " real pike hits break a " + (squid.Character.GetLevel() - 1) + "-star grip", log);
        }
        internal static IEnumerator Breach(string root, Player player, Ship ship, ManualLogSource log)
        {
            // Mix capture starts before the whale spawns, so the whole breach is recorded. A null
            // result skips the audio export.
            var mix = GameMixCapture.Begin();
            // Away from any corpse, beside and within normal decoy reach, then
            // told what the player already knows.
            var whale = Spawn(MarineKind.Whale, ship.transform.position - ship.transform.forward * 22 - Vector3.up, ship.transform.forward, 3);
            yield return new WaitForSecondsRealtime(.3f);
            whale.CommitWhaleTarget(ship.gameObject);
            whale.BeginWhaleAttack(WhaleAttack.Breach, ship.gameObject);
            Check(Hull(ship) == ship.GetComponent<WearNTear>().m_health, "Breach fixture begins with full native longship health", log);
            float deadline = Time.realtimeSinceStartup + 10f;
            var trace = new List<string> { "time,stage,age,rootHeight,water,hull,gap,hits,crew" };
            // A value of -1 means the whale is not yet airborne. The first whale age past 3 at
            // which its root reaches the stored breach water height is recorded.
            double airborne = -1;
            int frame = 0;
            using (var art = new SquidCapture(root, false, false))
                while (ship != null && Time.realtimeSinceStartup < deadline)
                {
                    if (airborne < 0 && whale.WhaleAge > 3 && whale.transform.position.y >= whale.Data.GetFloat("BA_breach_water"))
                        airborne = whale.WhaleAge;
                    trace.Add(Time.realtimeSinceStartup + "," + whale.WhaleStageValue + "," + whale.WhaleAge + "," + whale.transform.position.y + "," + whale.Data.GetFloat("BA_breach_water") + "," + Hull(ship) + "," + whale.WhaleContactGap + "," + whale.Data.GetInt("BA_whale_hitCount") + "," + ship.m_players.Count);
                    art.Still("two-star-breach/" + (frame++).ToString("D4") + ".jpg", ship.transform.position, new Vector3(32, 14, 29));
                    yield return new WaitForSecondsRealtime(.1f);
                }
            File.WriteAllLines(Path.Combine(root, "two-star-breach.csv"), trace);
            // This stage accepts destruction of the shared ship itself.
            Check(ship == null || Hull(ship) <= 0, "Direct two-star breach destroys a full-health longship", log);
            // The 2.5 s wait lets the crash sound play out before the mix is finished and audio
            // events are read.
            yield return new WaitForSecondsRealtime(2.5f);
            mix?.Finish(Path.Combine(root, "breach-audio"));
            Check(whale.GetComponent<WhaleAudio>().Events.Any(e => e.Contains(",BreachImpact,")) && whale.GetComponent<WhaleAudio>().Audible, "Actual breach contact plays its dedicated thunderous crash through the game mixer", log);
            // One recorded excerpt has three notes; the third note must arrive
            // with the visually airborne whale.
            var bells = whale.GetComponentInChildren<EncounterBells>();
            // If the whale never emerged, airborne stays -1 and misses the 3.8 ± 0.25 window.
            Check(bells != null && bells.Played == 1 && bells.Audible && System.Math.Abs(airborne-3.8)<.25, "Third note of the one recorded excerpt aligns with the whale emerging into the air", log);
            whale.View.Destroy();
        }
    }
}
