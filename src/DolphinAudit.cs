/*
 * Runs a staged self-test of the dolphin creature as a coroutine, throwing on the first failed
 * check and logging each check that passes. Unless a command-line flag skips it, the first stage
 * builds the dolphin model far above the world and poses it frame by frame through swim, breach
 * and turn phases, capturing stills and measuring bone travel. A second flag stops the test there.
 * Otherwise it spawns the real prefab beside the ship and tests friendliness toward other
 * creatures, a live breach, a player melee hit and the flee that follows, and fish play with its
 * probability boundary and cooldown. The dolphin's AuditHold is set while the audit moves it by
 * hand and cleared while its own behaviour is watched.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BetterAngling
{
    internal static class DolphinAudit
    {
        /// <summary>
        /// Yields across frames, so it has to be stepped as a coroutine. Every capture and the
        /// final trace CSV are written under root.
        /// </summary>
        internal static IEnumerator Run(string root, Player player, Ship ship, BepInEx.Logging.ManualLogSource log)
        {
            // check throws before it logs. A failing check therefore ends the coroutine, no later
            // stage runs, and passed labels appear in the log in order.
            Action<bool, string> check = (ok, label) => { if (!ok) throw new Exception("Dolphin audit: " + label); log.LogInfo("[DOLPHIN CHECK] " + label); };
            // Pins time of day and environment through EnvMan's debug overrides so every capture
            // shares the same lighting.
            EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f; EnvMan.instance.m_debugEnv = "Clear";
            // The -dolphin-mechanics-only flag skips the whole visual stage.
            if (!Environment.GetCommandLineArgs().Contains("-dolphin-mechanics-only"))
            {
                var studio = new GameObject("Isolated dolphin animation review");
                studio.transform.position = Vector3.up * 5000f;
                // Build must run before any bone lookup below. ManualPose lets the explicit Pose
                // calls in the loop drive the rig.
                var visual = studio.AddComponent<DolphinVisual>(); visual.Build(); visual.ManualPose = true;
                // Moves every child onto layer 31, the layer the skeleton lines in CaptureSkeleton
                // also use.
                foreach (var tr in studio.GetComponentsInChildren<Transform>()) tr.gameObject.layer = 31;
                using (var capture = new SquidCapture(root, true, true))
                {
                    capture.StudioLighting(1.1f, 0.6f, 0.50f);
                    capture.Still("dolphin-model.png", studio.transform.position, new Vector3(6f, 4f, 7f), 2.3f);
                    CaptureSkeleton(studio, capture);
                    // The extremes start inverted, at 100 and -100, so the first sample replaces
                    // both of them.
                    float low = 100f, high = -100f, noseLow = 100f, noseHigh = -100f;
                    var flukes = visual.Model.Find("Swept horizontal flukes").GetComponent<SkinnedMeshRenderer>();
                    var rightLobe = flukes.bones.Single(b => b.name == "Starboard fluke");
                    var stock = flukes.bones.Single(b => b.name == "Tail stock");
                    var portFin = flukes.bones.Single(b => b.name == "Port pectoral");
                    var starboardFin = flukes.bones.Single(b => b.name == "Starboard pectoral");
                    // The starboard lobe's starting rotation is the reference. lobeTravel keeps
                    // the largest angle away from it during the swim phase.
                    var firstLobe = rightLobe.localRotation;
                    float lobeTravel = 0f, turnBend = 0f, finDifference = 0f;
                    // 360 frames at 30 per second make a 12 s timeline: swim from 0 to 4 s, jump
                    // from 4 to 6.34 s, turn from 7 to 9.5 s, then a turn-phase value until 10.75
                    // s.
                    for (int frame = 0; frame < 360; frame++)
                    {
                        float t = frame / 30f;
                        // -10 is the sentinel for "phase inactive", tested with >= 0. For example,
                        // frame 150 gives t = 5 and jumpT = 1.
                        double jumpT = t >= 4f && t < 6.34 ? t - 4f : -10;
                        double turnT = t >= 9.5f && t < 10.75f ? t - 9.5f : -10;
                        Vector3 target = Vector3.up * 5000f; Quaternion orientation = Quaternion.identity;
                        if (jumpT >= 0)
                        {
                            target += Vector3.up * ((float)DolphinMotion.Height(jumpT) + 0.8f);
                            orientation = Quaternion.Euler((float)DolphinMotion.BreachPitch(jumpT), 0f, 0f);
                        }
                        // One full sine period over 2.5 s. At t = 7.625 the angle is pi/2, so turn
                        // = 1, which passes the |turn| > 0.9 gate below.
                        float turn = t >= 7f && t < 9.5f ? Mathf.Sin((t - 7f) * 2f * Mathf.PI / 2.5f) : 0f;
                        if (t >= 7f && t < 9.5f)
                            orientation = Quaternion.Euler(0f, 30f * (1f - Mathf.Cos((t - 7f) * 2f * Mathf.PI / 2.5f)), 0f);
                        // Movement is capped at 20/60 units and 320/60 degrees per frame, so the
                        // model eases toward each target instead of snapping.
                        studio.transform.position = Vector3.MoveTowards(studio.transform.position, target, 20f / 60f);
                        studio.transform.rotation = Quaternion.RotateTowards(studio.transform.rotation, orientation, 320f / 60f);
                        visual.Pose(t, t >= 7f && t < 9f ? 13 : 7, turn, jumpT, turnT);
                        if (t < 4f) lobeTravel = Mathf.Max(lobeTravel, Quaternion.Angle(firstLobe, rightLobe.localRotation));
                        if (Mathf.Abs(turn) > 0.9f)
                        {
                            // Sideways offset of the tail stock in model space. It is sampled only
                            // near the peaks of the turn.
                            turnBend = Mathf.Max(turnBend, Mathf.Abs(visual.Model.InverseTransformPoint(stock.position).x));
                            finDifference = Mathf.Max(finDifference, Quaternion.Angle(portFin.localRotation, starboardFin.localRotation));
                        }
                        // Tail and nose ranges come only from the swim phase, before the jump
                        // moves the body.
                        if (t < 4f) { low = Mathf.Min(low, visual.TailRise); high = Mathf.Max(high, visual.TailRise); noseLow = Mathf.Min(noseLow, visual.NoseRise); noseHigh = Mathf.Max(noseHigh, visual.NoseRise); }
                        bool airborne = t >= 4f && t < 7f;
                        // Between 4 and 7 s the aim point is raised by 1.7 and the last argument
                        // enlarged, covering the jump and its settling.
                        capture.Still($"dolphin-animation/{frame:D4}.png", Vector3.up * 5000f + (airborne ? Vector3.up * 1.7f : Vector3.zero), new Vector3(9, 3, 6), airborne ? 4.2f : 2.4f);
                        if (t < 4f)
                            capture.Still($"dolphin-swim-side/{frame:D4}.png", Vector3.up * 5000f + Vector3.up * 0.12f, new Vector3(9f, 0.15f, 0.6f), 1.75f);
                        // The close fin view is captured every 15th swim frame, which gives 8
                        // stills.
                        if (t < 4f && frame % 15 == 0)
                            capture.Still($"dolphin-fin-detail/{frame:D4}.png", Vector3.up * 5000f + new Vector3(0f, 0.42f, -0.3f), new Vector3(4f, 0.15f, 0f), 0.7f);
                        // Yields every 12th frame, 30 times in all, so the capture loop does not
                        // block the game for the whole sequence.
                        if (frame % 12 == 0) yield return null;
                    }
                    check((high - low) > 0.45f, "Rear-body deformation produces visible vertical tail travel");
                    check(noseHigh - noseLow > 0.05f && noseHigh - noseLow < 0.35f, "Head follows a subtle continuous swimming stroke without a rigid front half");
                    // All three measurements must clear their thresholds together: lobe angle
                    // above 12 degrees, stock offset above 0.3 and fin angle difference above 9
                    // degrees.
                    check(lobeTravel > 12f && turnBend > 0.3f && finDifference > 9f, "Flexible flukes reverse load, the spine curves into a turn and the pectorals steer independently");
                }
                // Runs after the capture is disposed at the end of the using block.
                UnityEngine.Object.Destroy(studio);
            }
            // The -dolphin-visual-only flag ends the audit after the visual stage.
            if (Environment.GetCommandLineArgs().Contains("-dolphin-visual-only"))
            {
                log.LogInfo("[DOLPHIN VISUAL PASS] Body, dorsal attachment and reference swimming review captured.");
                yield break;
            }
            // Spawn point is 30 units to the ship's right and 0.8 below the water surface there.
            var point = ship.transform.position + ship.transform.right * 30f;
            point.y = DolphinCreature.Water(point) - 0.8f;
            var batch = UnityEngine.Object.Instantiate(Jotunn.Managers.PrefabManager.Instance.GetPrefab("BetterAngling_Dolphin"), point, Quaternion.identity);
            var dolphin = batch.GetComponent<DolphinCreature>(); dolphin.AuditHold = true;
            yield return new WaitForSecondsRealtime(2f);
            // Pushes the next jump and next fish times 180 s ahead in the creature's data, so
            // neither behaviour starts on its own during the checks below.
            dolphin.Data.Set("BA_dolphin_nextJump", ZNet.instance.GetTime().AddSeconds(180).Ticks);
            dolphin.Data.Set("BA_dolphin_nextFish", ZNet.instance.GetTime().AddSeconds(180).Ticks);
            check(dolphin.View.IsOwner() && dolphin.Character.GetHealth() > 0f, "Dolphin prefab initializes as owned native wildlife");
            check(!BaseAI.IsEnemy(player, dolphin.Character) && !BaseAI.IsEnemy(dolphin.Character, player), "Dolphin and player are friendly through native AI checks");
            // Each listed creature spawns 40 units away. The checks test the hostility relation in
            // both directions, and test direct targeting when the creature has a MonsterAI.
            foreach (string id in new[] { "Serpent", "Wolf", "Boar", "BetterAngling_GiantSquid", "BetterAngling_GiantWhale" })
            {
                var creature = UnityEngine.Object.Instantiate(Jotunn.Managers.PrefabManager.Instance.GetPrefab(id), point + Vector3.forward * 40f, Quaternion.identity);
                var character = creature.GetComponent<Character>();
                check(!BaseAI.IsEnemy(character, dolphin.Character) && !BaseAI.IsEnemy(dolphin.Character, character), $"{id} cannot acquire dolphin as an enemy");
                var monster = creature.GetComponent<MonsterAI>();
                if (monster != null)
                {
                    // The target is cleared first, so a non-null value afterwards can only come
                    // from SetTarget accepting the dolphin.
                    monster.m_targetCreature = null; monster.SetTarget(dolphin.Character);
                    check(monster.m_targetCreature == null, $"{id} direct retaliation target rejects dolphin");
                }
                var previousHealth = dolphin.Character.GetHealth();
                // A 30 blunt hit attributed to the creature. One frame later health must be
                // unchanged and the dolphin must not be fleeing.
                var harmless = new HitData { m_point = point }; harmless.SetAttacker(character); harmless.m_damage.m_blunt = 30f;
                dolphin.Character.Damage(harmless);
                yield return null;
                check(Mathf.Approximately(previousHealth, dolphin.Character.GetHealth()) && !dolphin.Fleeing, $"{id} incidental attack does not hurt or provoke dolphin");
                // Each spawned creature is removed through its ZNetView before the next one
                // spawns.
                creature.GetComponent<ZNetView>().Destroy();
            }
            dolphin.AuditHold = false;
            // BreachBlocker is appended to the label so a failure message carries the blocking
            // reason.
            check(dolphin.BeginBreach(), "Clear-water breach starts: " + dolphin.BreachBlocker);
            // Over 4 real seconds, roughly every 0.04 s, this records the highest point above the
            // water and a trace row for each still.
            float maxHeight = -20f; double start = Time.realtimeSinceStartup;
            var trace = new System.Collections.Generic.List<string> { "file,seconds" }; int shot = 0;
            using (var capture = new SquidCapture(root, false, false))
                while (Time.realtimeSinceStartup - start < 4)
                {
                    maxHeight = Mathf.Max(maxHeight, dolphin.transform.position.y - DolphinCreature.Water(dolphin.transform.position));
                    string file = $"dolphin-world/{shot++:D4}.png";
                    // Invariant culture keeps a dot as the decimal separator, so the CSV's comma
                    // columns stay parseable in any locale.
                    trace.Add(file + "," + (Time.realtimeSinceStartup - start).ToString("F4", System.Globalization.CultureInfo.InvariantCulture));
                    capture.Still(file, dolphin.transform.position, new Vector3(7, 2.5f, 9), 10f);
                    yield return new WaitForSecondsRealtime(0.04f);
                }
            // The dolphin must have risen more than 2.5 above the water and no longer be breaching
            // when the window ends.
            check(maxHeight > 2.5f && !dolphin.Breaching, "Native physics breach clears water and ends on schedule");
            dolphin.AuditHold = true;
            // Saved so the dolphin can be returned here after the melee test.
            var swimming = dolphin.transform.position;
            var eye = ship.transform.right;
            // The player faces the ship's right. The dolphin is placed 2.8 ahead and 1.25 up,
            // facing back toward the player.
            player.SetLookDir(eye, 0f); player.transform.rotation = Quaternion.LookRotation(eye); player.m_body.rotation = player.transform.rotation;
            dolphin.transform.position = player.transform.position + Vector3.up * 1.25f + eye * 2.8f;
            dolphin.Character.m_body.position = dolphin.transform.position;
            dolphin.transform.rotation = Quaternion.LookRotation(-eye);
            dolphin.Character.m_body.rotation = dolphin.transform.rotation;
            // Pushes the moved transforms into physics so casts and hits see the new positions.
            Physics.SyncTransforms();
            float initial = dolphin.Character.GetHealth();
            var club = EquipmentRecord.Create("Club");
            player.GetInventory().AddItem(club); player.EquipItem(club, false);
            yield return new WaitForSecondsRealtime(0.3f);
            // The player is raised 20 units for the swing and put back at original straight after
            // it.
            var original = player.transform.position; player.transform.position += Vector3.up * 20f; player.m_body.position = player.transform.position;
            var attack = club.m_shared.m_attack.Clone();
            check(attack.Start(player, player.m_body, player.m_zanim, player.m_animEvent, player.m_visEquipment, club, null, 10f, 1f), "Native player melee attack starts");
            check(dolphin.Character.GetBaseAI().IsAggravatable(), "Neutral dolphin remains hittable by ordinary player weapons");
            // The dolphin is placed at 85% of the weapon's range along the swing, side-on to the
            // swing direction, from a centre built with the attack's height and offset.
            attack.GetMeleeAttackDir(out var center, out var attackDirection);
            var attackCenter = center.position + Vector3.up * attack.m_attackHeight + player.transform.right * attack.m_attackOffset;
            dolphin.transform.position = attackCenter + attackDirection * (attack.m_attackRange * 0.85f);
            dolphin.Character.m_body.position = dolphin.transform.position;
            dolphin.transform.rotation = Quaternion.LookRotation(Vector3.Cross(Vector3.up, attackDirection));
            dolphin.Character.m_body.rotation = dolphin.transform.rotation;
            Physics.SyncTransforms();
            var capsule = dolphin.GetComponent<CapsuleCollider>();
            // Diagnostic only: logs what a sphere cast along the swing with the attack mask would
            // touch.
            log.LogInfo($"[DOLPHIN MELEE] range={attack.m_attackRange} width={attack.m_attackRayWidth} collider={capsule.enabled} layer={dolphin.gameObject.layer} mask={Attack.m_attackMask} contacts={string.Join(",", Physics.SphereCastAll(attackCenter, Mathf.Max(0.01f, attack.m_attackRayWidth), attackDirection, attack.m_attackRange, Attack.m_attackMask, QueryTriggerInteraction.Ignore).Select(h => h.collider.name))}");
            // The melee hit is run directly and then stopped. The player's transform and body are
            // restored together.
            attack.DoMeleeAttack(); attack.Stop(); player.transform.position = original; player.m_body.position = original;
            yield return null;
            // One frame later health must have dropped and Fleeing must be set.
            check(dolphin.Character.GetHealth() < initial && dolphin.Fleeing, $"Native player weapon with friendly AI causes injury and immediate escape (health {initial} -> {dolphin.Character.GetHealth()}, fleeing={dolphin.Fleeing})");
            player.UnequipItem(club, false);
            dolphin.transform.position = swimming; dolphin.Character.m_body.position = swimming;
            dolphin.AuditHold = false;
            // Released from AuditHold, the dolphin must get more than 10 units farther from the
            // player within 3 s and report a TravelSpeed above 11.
            var before = Vector3.Distance(dolphin.transform.position, player.transform.position);
            yield return new WaitForSecondsRealtime(3f);
            check(Vector3.Distance(dolphin.transform.position, player.transform.position) > before + 10f && dolphin.TravelSpeed > 11f, "Hurt dolphin accelerates away instead of retaliating");
            // Clears the flee and breach state keys and resets the dolphin to the spawn point for
            // the fish test.
            dolphin.AuditHold = true; dolphin.Data.Set("BA_dolphin_flee", 0L); dolphin.Data.Set("BA_dolphin_breach", 0L);
            dolphin.Character.m_body.position = point; dolphin.transform.position = point; dolphin.Character.m_body.rotation = Quaternion.identity; dolphin.transform.rotation = Quaternion.identity;
            var origin = UnityEngine.Object.Instantiate(Jotunn.Managers.PrefabManager.Instance.GetPrefab("Fish1"), point + Vector3.back * 1.9f, Quaternion.identity);
            // Zeroing jump chance, avoid range and speed keeps the fish in place beside the
            // dolphin.
            var fish = origin.GetComponent<Fish>(); fish.m_jumpChance = 0f; fish.m_avoidRange = 0f; fish.m_speed = 0f;
            yield return new WaitForSecondsRealtime(2f);
            // Both depths are recomputed after the wait, and the fish goes 1.9 units behind the
            // dolphin at the same depth below its own surface point.
            point.y = DolphinCreature.Water(point) - 0.8f;
            dolphin.transform.position = point; dolphin.Character.m_body.position = point;
            var fishPoint = point + Vector3.back * 1.9f; fishPoint.y = DolphinCreature.Water(fishPoint) - 0.8f;
            fish.transform.position = fishPoint; fish.m_body.position = fishPoint; fish.m_body.linearVelocity = Vector3.zero;
            fish.m_waypoint = fishPoint + Vector3.forward * 10; fish.m_haveWaypoint = true; fish.m_swimTimer = 99;
            Physics.SyncTransforms();
            // With the hooked flag set, Eligible must reject the fish. The flag is cleared again
            // right after.
            fish.m_nview.GetZDO().Set(ZDOVars.s_hooked, 1); check(!dolphin.Eligible(fish), "Hooked fish are protected from play");
            fish.m_nview.GetZDO().Set(ZDOVars.s_hooked, 0);
            log.LogInfo($"[DOLPHIN FISH] eligible={dolphin.Eligible(fish)} owner={fish.m_nview.IsOwner()} hooked={fish.IsHooked()} float={FishingFloat.FindFloat(fish) != null} jumping={fish.m_isJumping} out={fish.IsOutOfWater()} picked={fish.m_itemDrop.m_itemData.m_pickedUp} surfaceDelta={fish.transform.position.y - DolphinCreature.Water(fish.transform.position)} distance={Vector3.Distance(fish.transform.position, dolphin.transform.position)} fleeing={dolphin.Fleeing} breach={dolphin.Breaching} slap={dolphin.Slapping}");
            // The fish cooldown is reset before each roll so that only the probability decides.
            // 0.05 must fail and 0.049 must pass, which makes the cutoff strictly below 0.05.
            dolphin.Data.Set("BA_dolphin_nextFish", 0L);
            check(!dolphin.TryPlanPlay(0.05), "Runtime rejects 5 percent probability boundary");
            dolphin.Data.Set("BA_dolphin_nextFish", 0L);
            check(dolphin.TryPlanPlay(0.049), "Eligible native fish passes a below-5-percent roll");
            // Identity and population are recorded so the later check can show the slap moved this
            // fish rather than replacing it.
            var fishId = fish.m_nview.GetZDO().m_uid;
            var fishCount = Fish.Instances.Count;
            dolphin.AuditHold = false;
            // Over 6 real seconds, this tracks the fish's highest point above water and whether
            // the slap-done flag was ever set.
            start = Time.realtimeSinceStartup; float fishPeak = -10f; bool launched = false;
            using (var capture = new SquidCapture(root, false, false))
                while (Time.realtimeSinceStartup - start < 6)
                {
                    fishPeak = Mathf.Max(fishPeak, fish.transform.position.y - DolphinCreature.Water(fish.transform.position));
                    launched |= dolphin.Data.GetBool("BA_dolphin_slapDone");
                    // Frame names are the elapsed milliseconds, zero-padded to 6 digits.
                    capture.Still($"dolphin-fish-play/{(int)((Time.realtimeSinceStartup - start) * 1000):D6}.png", point, new Vector3(7, 2.5f, 8), 10f);
                    yield return new WaitForSecondsRealtime(0.06f);
                }
            check(launched && fishPeak > 0.5f, "Timed tail contact tosses native fish above the surface");
            check(Fish.Instances.Count == fishCount && fish.m_nview.GetZDO().m_uid == fishId, "Fish slap preserves the original fish identity and population");
            // After a successful slap, ticking must not slap again, and even a roll of 0 must be
            // refused.
            check(!dolphin.TickSlap() && !dolphin.TryPlanPlay(0), "Slap cannot repeat or bypass the success cooldown");
            // The trace is written only at this point, because any failing check has already
            // thrown.
            File.WriteAllLines(Path.Combine(root, "dolphin-world-trace.csv"), trace);
            fish.m_nview.Destroy();
            dolphin.View.Destroy();
            log.LogInfo("[DOLPHIN AUDIT PASS] Model animation, native breach, friendly AI, flee, hooked-fish safety, probability and fish identity verified.");
        }

        /// <summary>
        /// Hides every renderer, draws a line from each bone's parent to the bone while skipping
        /// bones parented directly to the root bone, and captures one still. The finally block
        /// restores the renderers and disposes of the lines and material even if the capture
        /// throws.
        /// </summary>
        private static void CaptureSkeleton(GameObject studio, SquidCapture capture)
        {
            var rig = studio.GetComponentInChildren<SkinnedMeshRenderer>();
            var renderers = studio.GetComponentsInChildren<Renderer>();
            var lines = new GameObject("Dolphin skeleton review").transform;
            var material = new Material(Shader.Find("Sprites/Default"));
            lines.SetParent(studio.transform, false);
            try
            {
                foreach (var renderer in renderers) renderer.enabled = false;
                foreach (var bone in rig.bones)
                {
                    if (bone.parent == rig.rootBone) continue;
                    var line = new GameObject(bone.name).AddComponent<LineRenderer>();
                    line.transform.SetParent(lines, false); line.gameObject.layer = 31;
                    line.sharedMaterial = material;
                    // The substrings "ectoral" and "luke" match either capitalisation of pectoral
                    // and fluke bones, which get one colour. All other bones get the second
                    // colour.
                    Color color = bone.name.Contains("ectoral") || bone.name.Contains("luke") ? new Color(0.36f, 0.76f, 0.89f) : new Color(0.95f, 0.79f, 0.47f);
                    line.startColor = line.endColor = color;
                    line.startWidth = 0.05f; line.endWidth = 0.017f;
                    line.positionCount = 2; line.SetPosition(0, bone.parent.position); line.SetPosition(1, bone.position);
                }
                capture.Still("dolphin-skeleton.png", studio.transform.position + Vector3.back * 0.36f, new Vector3(5, 6, -2), 1.68f);
            }
            finally
            {
                foreach (var renderer in renderers) renderer.enabled = true;
                // Deactivated first because Destroy takes effect only at the end of the frame, and
                // the lines must not appear in anything rendered before then.
                lines.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(lines.gameObject); UnityEngine.Object.Destroy(material);
            }
        }
    }
}
