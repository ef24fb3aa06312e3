/*
 * Two coroutine audits drive live game objects through scripted scenes, request camera stills
 * through SquidCapture, log measurements and throw as soon as a check fails. LongshipHaulAudit
 * stands the player at a longship's net anchor and mounts and deploys a trawl net. It then places
 * one fish in the rig's cargo and holds, releases and resumes Use over a fixed 165-frame loop
 * while it tracks drum rotation, net travel and hand distances. MarinePolishAudit first runs four
 * other audits in turn, then spawns a whale and a squid and sets the whale on the squid. It
 * samples their duel every quarter second for up to 80 seconds, then checks hits, audio counters,
 * dive pitch and time above water. Both audits force midday and "Clear" weather through EnvMan's
 * debug fields.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace BetterAngling
{
    internal static class LongshipHaulAudit
    {
        /// <summary>
        /// Must be stepped as a coroutine, and failures surface as exceptions from MoveNext. A
        /// missing anchor or child transform makes Find return null, and the next member access
        /// then throws.
        /// </summary>
        internal static IEnumerator Run(string root, Ship ship, Player player, ManualLogSource log)
        {
            ShipFishingRig rig = ship.GetComponent<ShipFishingRig>(); Transform anchor = ship.transform.Find("BA_NetAnchor"); RigControl anchorControl = anchor.GetComponent<RigControl>();
            Transform net = ship.transform.Find("BA_TrawlNet"); Transform drum = anchor.Find("Hauling spindle").Find("Handle"); Transform brace = anchor.Find("Brace grip");
            // Freezing the ship keeps every anchor-relative point still for the whole run, so the
            // distances compared from frame to frame stay meaningful.
            EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = .50f; EnvMan.instance.m_debugEnv = "Clear"; ship.m_body.constraints = RigidbodyConstraints.FreezeAll;
            player.m_debugFly = false; Vector3 anchorPoint = anchor.TransformPoint(new Vector3(.82f, -.36f, -.11f)); Ray ray = new Ray(anchorPoint + ship.transform.up * 1.4f, -ship.transform.up);
            // The ray starts 1.4 m above the stern point and reaches 2 m down, so it finds deck
            // colliders up to 0.6 m below that point. The float collider and triggers are ignored,
            // and the nearest hit wins.
            RaycastHit? hit = ship.GetComponentsInChildren<Collider>().Where(c => c.enabled && !c.isTrigger && c != ship.m_floatCollider).Select(c => c.Raycast(ray, out RaycastHit h, 2) ? new RaycastHit?(h) : null).Where(h => h.HasValue).OrderBy(h => h.Value.distance).FirstOrDefault();
            // With no hit, the player stands at the raw anchor point. With a hit, the player
            // stands 1.5 cm above the surface.
            if (hit.HasValue) anchorPoint = hit.Value.point + ship.transform.up * .015f; Vector3 look = -anchor.right; player.SetLookDir(look); player.transform.SetPositionAndRotation(anchorPoint, Quaternion.LookRotation(look, Vector3.up));
            // SyncTransforms pushes the moved transforms into physics before the 1.2 s real-time
            // settle.
            player.m_body.position = anchorPoint; player.m_body.rotation = player.transform.rotation; player.m_body.constraints = RigidbodyConstraints.FreezeAll; Physics.SyncTransforms(); yield return new WaitForSecondsRealtime(1.2f);

            ItemDrop.ItemData netTool = EquipmentRecord.Create("BA_TrawlNetKit"); player.GetInventory().AddItem(netTool);
            // Because of short-circuiting, Interact only runs when UseItem succeeded.
            Assert(anchorControl.UseItem(player, netTool) && anchorControl.Interact(player, false, false), "Could not mount/deploy from the longship stern.");
            ItemDrop.ItemData test = EquipmentRecord.Create("Fish1"); test.m_quality = 1; test.m_customData["BA_catch_id"] = "longship-haul-review";
            // The final check needs this cargo to be empty, so the haul itself must take out the
            // seeded fish.
            Inventory cargo = new Inventory("Audit catch", null, 6, 4); cargo.AddItem(test); rig.Data.Set("BA_rig_cargo_v1", TackleStorage.Encode(cargo));
            // The minima start at float.MaxValue so the first sample replaces them. priorAngle
            // starts at the current drum angle, so the first delta is measured from the angle
            // before the loop.
            float skill = player.GetSkillLevel(Skills.SkillType.Fishing); Vector3 baseCenter = rig.NetCenter; float cumulativeCrank = 0, maxWinch = 0, priorAngle = rig.DrumAngle, minRight = float.MaxValue, maxRight = 0, minLeft = float.MaxValue, releaseAngle = 0; int contact = 0, sampled = 0;
            Animator animator = player.m_animator; Transform rightHand = Bone(animator, HumanBodyBones.RightHand), leftHand = Bone(animator, HumanBodyBones.LeftHand);
            // captureFramerate fixes game time at 1/24 s per frame whatever the real speed. The
            // finally block restores it even when an Assert throws.
            Time.captureFramerate = 24;
            using (SquidCapture capture = new SquidCapture(root))
            {
                try
                {
                    for (int frame = 0; frame < 165; frame++)
                    {
                        // The Use schedule is: frames 0–9 idle, 10–47 held, 48–73 released, and
                        // from 74 held again. Use is only sent while State is 1.
                        if (frame >= 10 && (frame < 48 || frame >= 74) && rig.State == 1) anchorControl.Interact(player, true, false);
                        yield return new WaitForEndOfFrame();
                        // DeltaAngle takes the shortest way round, so a move from 350 to 10 adds
                        // 20 degrees, not 340.
                        cumulativeCrank += Mathf.Abs(Mathf.DeltaAngle(priorAngle, rig.DrumAngle)); priorAngle = rig.DrumAngle;
                        // Frame 65 is 17 frames after release. Frame 73 then requires the drum to
                        // have moved no more than 0.01 degrees over the next 8 frames, about 0.33
                        // s, and the hauling pose to have ended.
                        if (frame == 65) releaseAngle = rig.DrumAngle;
                        if (frame == 73)
                        {
                            Assert(Mathf.Abs(Mathf.DeltaAngle(releaseAngle, rig.DrumAngle)) <= 0.01f && !HaulingAnimation.Active(player), "Drum or pose continued after releasing Use");
                        }
                        // Grip sampling covers frames 20–47 and 84 onward, which leaves the first
                        // 10 frames after each press starts unsampled.
                        if ((frame >= 20 && frame < 48) || frame >= 84) if (rig.State == 1 && HaulingAnimation.Active(player))
                        {
                            sampled++; float right = Vector3.Distance(rightHand.position, drum.position); minRight = Mathf.Min(right, minRight); maxRight = Mathf.Max(right, maxRight); minLeft = Mathf.Min(minLeft, Vector3.Distance(leftHand.position, brace.position));
                            // A contact needs both hands within 8 cm in the same frame. The min
                            // and max values are only logged.
                            if (right < .08f && Vector3.Distance(leftHand.position, brace.position) < .08f) contact++;
                        }
                        // Records the farthest the net has moved from where it started, and only
                        // while State is 1.
                        if (rig.State == 1) maxWinch = Mathf.Max(maxWinch, Vector3.Distance(baseCenter, net.position));
                        // Until frame 82 the camera point follows the drum in anchor space. After
                        // that it frames the area between the net anchor and the gathering mouth.
                        if (frame < 82) capture.Still("haul/" + frame.ToString("D3") + ".jpg", anchor.TransformPoint(new Vector3(.44f, .24f, -.06f)), anchor.TransformVector(new Vector3(.85f, 1.12f, 1.9f)), 10);
                        else capture.Still("haul/" + frame.ToString("D3") + ".jpg", Vector3.Lerp(rig.NetAnchor, rig.GatheringMouth(.45f), .6f), anchor.TransformVector(new Vector3(-4.7f, 4.2f, 2.8f)), 10);
                        if (frame == 110) capture.Still("haul-wide.png", Vector3.Lerp(rig.NetAnchor, net.position, .45f) + Vector3.up * .28f, anchor.TransformVector(new Vector3(-4.7f, 4.2f, 2.8f)), 10);
                    }
                    log.LogInfo($"[HAUL] crank={cumulativeCrank} degrees; net={maxWinch} m; right hand distance={minRight}..{maxRight} m, {contact}/{sampled} grip samples; left best={minLeft} m; state={rig.State} skill={player.GetSkillLevel(Skills.SkillType.Fishing)}");
                    // A pass needs at least 360 degrees of crank, at least 2 m of net travel,
                    // State back at 0, the net hidden, the cargo empty, and fishing skill gain or
                    // accumulated progress. Hand contact must also hold in at least 90% of samples
                    // and at least 10 of them. For example, 40 samples need 36 contacts.
                    Assert(cumulativeCrank >= 360 && maxWinch >= 2 && rig.State == 0 && !net.gameObject.activeSelf && rig.ReadCargo().Inventory.NrOfItems() == 0 && (player.GetSkillLevel(Skills.SkillType.Fishing) > skill || player.GetSkills().GetSkill(Skills.SkillType.Fishing).m_accumulator > 0) && contact >= sampled * .9f && contact >= 10, "Incomplete haul or poor hand contact; see measurements.");
                    log.LogInfo("[HAUL PASS] Held Use, released, resumed, landed fish and stowed a real longship net.");
                }
                finally
                {
                    Time.captureFramerate = 0;
                }
            }
        }
        /// <summary>
        /// Humanoid avatars use Unity's bone mapping, and other rigs go through
        /// Utils.GetBoneTransform.
        /// </summary>
        static Transform Bone(Animator animator, HumanBodyBones id) { return animator.isHuman ? animator.GetBoneTransform(id) : Utils.GetBoneTransform(animator, id); }
        /// <summary>
        /// Throwing inside the coroutine ends the enumerator where it stands.
        /// </summary>
        static void Assert(bool ok, string message) { if (!ok) throw new Exception(message); }
    }

    internal static class MarinePolishAudit
    {
        /// <summary>
        /// Each sub-audit is stepped by hand and its Current is yielded again, so its waits take
        /// effect in the caller's runner. Any exception from a sub-audit ends this run too.
        /// </summary>
        internal static IEnumerator Run(string root, Player player, Ship ship, ManualLogSource log, bool checkSpout = true)
        {
            IEnumerator tail = WhaleTailJointAudit.Run(root, ship, log); while (tail.MoveNext()) yield return tail.Current;
            IEnumerator posture = SquidRestPoseAudit.Run(root, ship, log); while (posture.MoveNext()) yield return posture.Current;
            IEnumerator surface = SquidSurfaceAudit.Run(root, player, ship, log); while (surface.MoveNext()) yield return surface.Current;
            if (checkSpout) { IEnumerator spout = WhaleSpoutAudit.Run(root, ship, log); while (spout.MoveNext()) yield return spout.Current; }
            player.transform.position = ship.transform.position + Vector3.up * 4; player.m_body.position = player.transform.position; player.m_debugFly = true;
            EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = .50f; EnvMan.instance.m_debugEnv = "Clear";
            // The whale spawns 40 m along +x from the ship. The squid spawns 29 m further along
            // +z, turned to face -z toward the whale.
            Vector3 spawn = (ship.transform.position + Vector3.right * 40);
            MarineCreature whale = Object.Instantiate(PrefabManager.Instance.GetPrefab("BetterAngling_GiantWhale"), spawn, Quaternion.identity).GetComponent<MarineCreature>(); MarineCreature squid = Object.Instantiate(PrefabManager.Instance.GetPrefab("BetterAngling_GiantSquid"), spawn + Vector3.forward * 29, Quaternion.LookRotation(Vector3.back)).GetComponent<MarineCreature>();
            // Both creatures go through InitializeSquidLevel at level 3, then wait one real second
            // before targeting starts.
            MarineEncounters.InitializeSquidLevel(whale.Character, 3); MarineEncounters.InitializeSquidLevel(squid.Character, 3); yield return new WaitForSecondsRealtime(1);
            whale.CommitWhaleTarget(squid.gameObject);
            // The null test short-circuits, so a missing blowhole throws here before GetComponent
            // is reached.
            MarineVisual whaleVisual = whale.GetComponent<MarineVisual>(); Transform visibleBlowhole = whaleVisual.WhaleRig.Root.Find("Left offset blowhole"); if (visibleBlowhole == null || visibleBlowhole.GetComponent<MeshRenderer>().shadowCastingMode != ShadowCastingMode.Off) throw new Exception("Blowhole patch not attached/shadowless");
            // Every vertex must have a local z within 0.20 of 9.1: 9.25 passes, while 9.35 throws.
            Vector3[] blowVertices = visibleBlowhole.GetComponent<MeshFilter>().sharedMesh.vertices; for (int i = 0; i < blowVertices.Length; i++) if (Mathf.Abs(blowVertices[i].z - 9.1f) > .20f) throw new Exception("Blowhole outside brow patch");
            // An airSince of -1 means the squid is not above the water at present.
            GameMixCapture mix = GameMixCapture.Begin(); float end = Time.realtimeSinceStartup + 80; bool whaleHit = false, squidHit = false, dived = false; int frame = 0; float squidPitch = 0, airSince = -1, longestAir = 0, peakAir = 0;
            List<string> trace = new List<string> { "time,whaleStage,whaleAge,whaleHits,whaleX,whaleZ,squidX,squidZ,routeLeft,breakAge,squidPitch,squidDepth,squidVy,whaleHealth,squidHealth" };
            using (SquidCapture capture = new SquidCapture(root))
            {
                // Unity's overloaded null comparison ends the loop once either creature has been
                // destroyed.
                while (Time.realtimeSinceStartup < end && whale != null && squid != null && whale.Data != null && squid.Data != null)
                {
                    // The flags are sticky through |=. The squid counts as having dived once its
                    // root is more than 7 m below the liquid level.
                    whaleHit |= whale.Data.GetInt("BA_whale_hitCount") > 0; squidHit |= squid.Data.GetInt("BA_squid_hitCount") > 0; dived |= squid.Character.GetLiquidLevel() - squid.transform.position.y > 7;
                    squidPitch = Mathf.Max(squidPitch, Mathf.Abs(squid.TravelPitch)); float squidAir = squid.transform.position.y - squid.Character.GetLiquidLevel(); peakAir = Mathf.Max(peakAir, squidAir);
                    // Air time runs while the root is more than 0.8 m above the surface and resets
                    // when it drops back. longestAir is therefore measured only at the
                    // quarter-second sample points.
                    if (squidAir > .8f) { if (airSince < 0) airSince = Time.realtimeSinceStartup; longestAir = Mathf.Max(longestAir, Time.realtimeSinceStartup - airSince); } else airSince = -1;
                    player.transform.position = (whale.transform.position + squid.transform.position) * .5f + Vector3.up * 20; player.m_body.position = player.transform.position;
                    // The column order must match the header row above.
                    trace.Add(Time.realtimeSinceStartup + "," + whale.WhaleStageValue + "," + whale.WhaleAge + "," + whale.Data.GetInt("BA_whale_hitCount") + "," + whale.transform.position.x + "," + whale.transform.position.z + "," + squid.transform.position.x + "," + squid.transform.position.z + "," + whale.WhaleRouteRemaining + "," + whale.DuelBreakAge + "," + squid.TravelPitch + "," + (squid.Character.GetLiquidLevel() - squid.transform.position.y) + "," + squid.Character.GetVelocity().y + "," + whale.Character.GetHealth() + "," + squid.Character.GetHealth());
                    // Every 20 samples, about 5 s, the whole trace is rewritten, so rows collected
                    // so far stay on disk if the run aborts.
                    if (frame % 20 == 0) File.WriteAllLines(Path.Combine(root, "polish-duel-trace.csv"), trace);
                    if (frame % 4 == 0) capture.Still("polish-duel/" + frame.ToString("D3") + ".jpg", (whale.transform.position + squid.transform.position) * .5f, new Vector3(27, 12, 23), 10);
                    if (frame == 10) capture.Still("whale-blowhole.png", whaleVisual.WhaleRig.BlowholeWorld, new Vector3(5, 5, 4), 10);
                    // Waiting 0.25 s of real time bounds the loop to about 320 samples within the
                    // 80 s.
                    frame++; yield return new WaitForSecondsRealtime(.25f);
                }
            }
            // Begin may return null, and the null-conditional call then skips Finish.
            mix?.Finish(Path.Combine(root, "polish-audio"));
            File.WriteAllLines(Path.Combine(root, "polish-duel-trace.csv"), trace);
            Assert(whaleHit && squidHit, "Polish duel did not exchange real hits: whale=" + whaleHit + " squid=" + squidHit);
            // The bite count is read after the loop and must reach 4 across the whole duel.
            int bites = whale.Data.GetInt("BA_whale_hitCount"); log.LogInfo("[WHALE DUEL CADENCE] actual bites in 80s=" + bites); Assert(bites >= 4, "Whale did not sustain repeat bites across duel breaks: " + bites);
            // The counters at these fixed indices must each reach 2.
            Assert(whale.GetComponent<WhaleAudio>().Played[6] >= 2 && squid.GetComponent<SquidAudio>().Played[4] >= 2, "Missing repeated live struggle audio");
            Assert(dived && squidPitch >= 20, "Squid failed to pitch into its duel dive: " + squidPitch);
            // The squid may stay above the water for at most 2.5 s in one continuous stretch.
            log.LogInfo("[SQUID AIR TRACE] peakRootHeight=" + peakAir + "m; longestAboveWater=" + longestAir + "s"); Assert(longestAir <= 2.5f, "Squid stayed above the water too long during its duel");
            log.LogInfo("[SQUID DIVE PITCH PASS] Mantle-led tilt=" + squidPitch);
            log.LogInfo("[MARINE POLISH PASS] Attached blowhole; mutual damage; repeated spatial struggle sounds; squid dive=" + dived + "; whale DSP=" + whale.GetComponent<WhaleAudio>().Audible + "; squid DSP=" + squid.GetComponent<SquidAudio>().DspProducedAudio);
            // Destroying both creatures through their views removes them from the scene once the
            // checks have passed.
            whale.View.Destroy(); squid.View.Destroy();
        }
        static void Assert(bool ok, string message) { if (!ok) throw new Exception(message); }
    }
}
