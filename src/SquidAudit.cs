/*
 * Runs an in-game audit of the giant squid as Unity coroutines: studio captures of the model, a
 * timing benchmark, a live ambush against the given ship, several scripted side tests, and a save
 * for a later restart check. Run chooses which parts execute from command-line flags. It drains
 * each nested enumerator inside its own loop, so the nested code's waits pause the outer coroutine
 * too. Every assertion goes through Check, which throws on the first failure and ends the
 * coroutine. Encounter ends by saving a wounded squid and writing its ZDO id to a file; Reload,
 * run in a later session, finds that squid by its survivor flag and checks what persisted.
 */
using BepInEx.Logging;
using Jotunn.Managers;
using System;
using System.Collections;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Random = UnityEngine.Random;

namespace BetterAngling
{
    internal static class SquidAudit
    {
        /// <summary>
        /// Output files go into root, the parent directory of saves. The player and ship must
        /// already exist in the world, because the ship's position and ZDO are read throughout.
        /// </summary>
        internal static IEnumerator Run(string saves, Player player, Ship ship, ManualLogSource log)
        {
            string root = Directory.GetParent(saves).FullName;
            // The baseline flag is read once. The tether-only flag is tested first and wins over
            // everything else, and runtime-only is ignored when baseline is set.
            bool baseline = Environment.GetCommandLineArgs().Contains("-squid-baseline");
            if (Environment.GetCommandLineArgs().Contains("-squid-tether-only"))
            {
                // Calling MoveNext by hand and re-yielding each Current passes the nested
                // coroutine's null and WaitForSecondsRealtime yields to Unity, so its pauses hold
                // this coroutine as well.
                IEnumerator tetherOnly = SquidTetherAudit.Run(player, ship, log);
                while (tetherOnly.MoveNext())
                    yield return tetherOnly.Current;
                yield break;
            }
            if (Environment.GetCommandLineArgs().Contains("-squid-runtime-only") && !baseline)
            {
                // Runtime-only skips the studio captures and the benchmark and goes straight to
                // the world ambush and the tests that follow it.
                IEnumerator runtimeOnly = Encounter(root, player, ship, log);
                while (runtimeOnly.MoveNext())
                    yield return runtimeOnly.Current;
                yield break;
            }
            // A baseline request is rejected with an exception before anything is spawned or
            // captured.
            if (baseline)
                throw new InvalidOperationException("Baseline capture requires the preserved original 0.6.0 model, not the refined build.");
            string label = baseline ? "before" : "after";
            // Logs each ship prefab's float-collider size converted to world units, plus any
            // capsule height, so boat sizes can be compared with the squid figures logged next. A
            // prefab without a Ship or CapsuleCollider logs n/a for that part.
            foreach (string prefab in new[] { "Karve", "VikingShip", "Serpent" })
            {
                GameObject shipPrefab = PrefabManager.Instance.GetPrefab(prefab);
                BoxCollider hull = shipPrefab.GetComponent<global::Ship>()?.m_floatCollider;
                CapsuleCollider old = shipPrefab.GetComponent<CapsuleCollider>();
                log.LogInfo("[SQUID SCALE] " + prefab + ": hull " + (hull == null ? "n/a" : hull.transform.TransformVector(hull.size).ToString())
                    + "; capsule length " + (old == null ? "n/a" : old.height.ToString()));
            }
            log.LogInfo("[SQUID SCALE] Colossal squid extended length approximately " + 26.985f.ToString()
                + "m; mantle length " + 12.075f.ToString() + "m; solid-body collider " + 14.1f.ToString() + "m.");

            // Species is set and Build runs while the object is inactive, so the component's
            // enable-time code only runs after the model exists. The fixture sits 5000 m above the
            // origin.
            GameObject studio = new GameObject("Squid studio fixture");
            studio.SetActive(false);
            studio.transform.position = Vector3.up * 5000f;
            MarineVisual studioVisual = studio.AddComponent<MarineVisual>();
            studioVisual.Species = 0;
            studioVisual.Build();
            studio.SetActive(true);
            // Passing true includes inactive children, so the whole built hierarchy moves to layer
            // 31.
            foreach (Transform child in studio.GetComponentsInChildren<Transform>(true))
                child.gameObject.layer = 31;
            // This capture stays open through the star renders, the animation clips and the
            // benchmark, and is disposed when the block ends.
            using (SquidCapture studioCapture = new SquidCapture(root, true, false))
            {
                // The three stills share a target 2 m forward of the squid root and differ only in
                // camera offset. The top view sits 25 m up with a 0.01 m sideways offset rather
                // than exactly overhead.
                studioCapture.Still(label + "-studio-three-quarter.png", studio.transform.position + new Vector3(0f, 0f, 2f),
                    new Vector3(14f, 9f, 19f), 10f);
                studioCapture.Still(label + "-studio-top.png", studio.transform.position + new Vector3(0f, 0f, 2f),
                    new Vector3(0.01f, 25f, 0f), 10f);
                studioCapture.Still(label + "-studio-underside.png", studio.transform.position + new Vector3(0f, 0f, 2f),
                    new Vector3(12f, -14f, 20f), 10f);
                // Levels 1 to 3 are saved as 0-, 1- and 2-star files, and the rig is set back to
                // level 1 before the animation captures.
                for (int level = 1; level <= 3; level++)
                {
                    studioVisual.SquidRig.SetLevel(level);
                    studioCapture.Still("after-studio-" + (level - 1) + "-stars.png",
                        studio.transform.position + Vector3.forward, new Vector3(16f, 8f, 22f), 11.5f);
                }
                studioVisual.SquidRig.SetLevel(1);
                if (!baseline)
                {
                    studioVisual.AuditPose = true;
                    // 160 frames at 20 per second cover 8 s, and the angle completes one 2π orbit
                    // at radius 23 m. For example, frame 40 gives 2 s and an angle of π/2, placing
                    // the camera at (23, 9, 0) from the target.
                    for (int frame = 0; frame < 160; frame++)
                    {
                        float seconds = frame / 20f;
                        float angle = seconds / 8f * Mathf.PI * 2f;
                        // The rig is posed directly with a fixed 0.05 s step that matches the
                        // 20-frames-per-second clock, instead of waiting on real frames. Both
                        // double timer arguments get -10, the same value the clip loop passes for
                        // timers that belong to other clips.
                        studioVisual.SquidRig.Animate(seconds, 0.05f, SquidPose.Hover, -10d, -10d, 0f, 0f, 0f,
                            new Vector3(0f, 0f, 8f), 0f, null, 0f, float.NegativeInfinity);
                        studioCapture.Still("studio-turntable/" + frame.ToString("D4") + ".png",
                            studio.transform.position + Vector3.forward, new Vector3(Mathf.Sin(angle) * 23f, 9f,
                            Mathf.Cos(angle) * 23f), 11.5f);
                        // Yielding after every tenth capture lets Unity finish a frame; the other
                        // captures in between render back to back.
                        if (frame % 10 == 0)
                            yield return null;
                    }
                    // Five clips of 100 frames each, 5 s at 20 frames per second, written into one
                    // folder per clip with four-digit frame numbers.
                    foreach (string clip in new[] { "hover", "swim-turn", "attack", "escape", "death" })
                        for (int frame = 0; frame < 100; frame++)
                        {
                            float seconds = frame / 20f;
                            // Four clips map to fixed poses. Attack, the only name not matched,
                            // takes its pose from SquidMotion.Pose at 100 s plus the clip time.
                            SquidPose pose = clip == "hover" ? SquidPose.Hover : clip == "swim-turn" ? SquidPose.TurnLeft
                                : clip == "escape" ? SquidPose.Escape : clip == "death" ? SquidPose.Death
                                : SquidMotion.Pose(100f + seconds, 100d, 0d, 0d, 0f);
                            // Each clip's own timer argument gets the running clip time, and the
                            // others get -10 or 0. Swim-turn also passes 3 and sin(1.1 × time);
                            // over the 5 s clip that input sweeps the full range from -1 to 1.
                            studioVisual.SquidRig.Animate(seconds, 0.05f, pose,
                                clip == "attack" ? seconds : -10f, clip == "escape" ? seconds : -10f,
                                clip == "death" ? seconds : 0f, clip == "swim-turn" ? 3 : 0,
                                clip == "swim-turn" ? Mathf.Sin(seconds * 1.1f) : 0f,
                                new Vector3(0f, 0f, 8f), 0f, null, 0f, float.NegativeInfinity);
                            studioCapture.Still("studio-" + clip + "/" + frame.ToString("D4") + ".png",
                                studio.transform.position + Vector3.forward,
                                new Vector3(16f, 8f, 22f), 11.5f);
                            if (frame % 10 == 0)
                                yield return null;
                        }
                    studioVisual.AuditPose = false;
                }

                List<string> report = new List<string> { "Native Unity runtime visual benchmark; 960x640 offscreen camera; capture encoding excluded.", "Build 0.18.0 " + label };
                List<GameObject> fixtures = new List<GameObject> { studio };
                // Benchmarks one squid and then four: count goes 1, then 4, and the loop stops at
                // 7. New fixtures are placed 5 m apart along x, so four span 0 to 15 m. The camera
                // target offset of (4 − 1) × 2.5 = 7.5 m centres on them, and the last capture
                // argument rises from 10 to 15.
                for (int count = 1; count <= 4; count += 3)
                {
                    while (fixtures.Count < count)
                    {
                        GameObject clone = new GameObject("Squid benchmark fixture");
                        clone.SetActive(false);
                        clone.transform.position = studio.transform.position + Vector3.right * (fixtures.Count * 5f);
                        MarineVisual visual = clone.AddComponent<MarineVisual>();
                        visual.Species = 0;
                        visual.Build();
                        clone.SetActive(true);
                        foreach (Transform child in clone.GetComponentsInChildren<Transform>(true))
                            child.gameObject.layer = 31;
                        fixtures.Add(clone);
                    }
                    List<double> cpu = new List<double>();
                    List<double> render = new List<double>();
                    List<double> frame = new List<double>();
                    // Each of the 90 samples starts after a yielded frame. The first 15 are
                    // dropped as warm-up, leaving 75 values in each list.
                    for (int sample = 0; sample < 90; sample++)
                    {
                        yield return null;
                        // CPU time covers only a direct SendMessage call to each visual's Update.
                        // The same stopwatch is restarted to time the camera render. Frame time is
                        // Unity's unscaled delta for the frame just yielded.
                        Stopwatch watch = Stopwatch.StartNew();
                        foreach (var item in fixtures)
                            item.GetComponent<MarineVisual>().SendMessage("Update");
                        watch.Stop();
                        if (sample >= 15) cpu.Add(watch.Elapsed.TotalMilliseconds);
                        watch.Restart();
                        studioCapture.Render(studio.transform.position + new Vector3((count - 1) * 2.5f, 0f, 2f),
                            new Vector3(14f, 9f, 23f), count == 1 ? 10f : 15f);
                        watch.Stop();
                        if (sample >= 15) { render.Add(watch.Elapsed.TotalMilliseconds); frame.Add(Time.unscaledDeltaTime * 1000f); }
                    }
                    // Mesh, vertex and triangle counts come from the studio squid alone and are
                    // reported per squid. Triangles are the index count divided by 3.
                    MeshFilter[] meshes = studio.GetComponentsInChildren<MeshFilter>();
                    report.Add(count + " squid: visual CPU median=" + Median(cpu).ToString("F3") + "ms; camera submission median=" + Median(render).ToString("F3")
                        + "ms; whole scene frame median=" + Median(frame).ToString("F2") + "ms; per squid meshes=" + meshes.Length
                        + "; vertices=" + meshes.Sum(f => f.sharedMesh.vertexCount) + "; triangles=" + meshes.Sum(f => f.sharedMesh.triangles.Length / 3));
                }
                // The report goes to root as label-performance.txt and is echoed to the log. Every
                // fixture, the studio squid included, is then deactivated and destroyed.
                File.WriteAllLines(Path.Combine(root, label + "-performance.txt"), report);
                foreach (string line in report) log.LogInfo("[SQUID BENCHMARK] " + line);
                foreach (GameObject fixture in fixtures) { fixture.SetActive(false); UnityEngine.Object.Destroy(fixture); }
            }
            // Without baseline, the run continues into Encounter and returns when Encounter
            // finishes.
            if (!baseline)
            {
                IEnumerator encounter = Encounter(root, player, ship, log);
                while (encounter.MoveNext())
                    yield return encounter.Current;
                yield break;
            }
            MarineCreature squid = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("BetterAngling_GiantSquid"),
                ship.transform.position + new Vector3(13f, -3f, 8f), Quaternion.Euler(0f, 180f, 0f)).GetComponent<MarineCreature>();
            yield return new WaitForSecondsRealtime(2f);
            using (SquidCapture capture = new SquidCapture(root, false, false))
            {
                capture.Still(label + "-world-surface.png", squid.transform.position + Vector3.forward * 2f, new Vector3(15f, 12f, 19f), 10f);
                capture.Still(label + "-world-underwater.png", squid.transform.position + Vector3.forward * 2f, new Vector3(11f, -1f, 16f), 10f);
            }
            log.LogInfo("[SQUID AUDIT PASS] " + label + " native model, world captures and benchmarks.");
        }

        /// <summary>
        /// Sorts the list in place and returns the element at Count/2, which is the upper of the
        /// two middle values for an even count. With the 75 samples kept per benchmark list, that
        /// is index 37, the exact median. An empty list throws.
        /// </summary>
        private static double Median(List<double> values)
        {
            values.Sort();
            return values[values.Count / 2];
        }

        /// <summary>
        /// A failing condition throws with the message, which aborts whichever coroutine is
        /// running. Only passing checks are logged, so the log lists every check reached before a
        /// failure.
        /// </summary>
        private static void Check(bool value, string message, ManualLogSource log)
        {
            if (!value) throw new Exception("Squid audit: " + message);
            log.LogInfo("[SQUID CHECK] " + message);
        }

        /// <summary>
        /// Reads the hull health stored in the ship's ZDO, and falls back to WearNTear's configured
        /// maximum when no value has been stored yet.
        /// </summary>
        private static float HullHealth(Ship ship)
        {
            return ship.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, ship.GetComponent<WearNTear>().m_health);
        }

        /// <summary>
        /// Spawns a level-3 squid 23 m to the ship's side and 3 m down, then samples it every 0.1 s
        /// of real time for up to 75 s, recording stage-dependent measurements before asserting on
        /// them. The ship is then reused for the evade, escape, variant, spawn, tether and save
        /// tests.
        /// </summary>
        private static IEnumerator Encounter(string root, Player player, Ship ship, ManualLogSource log)
        {
            // The time of day is locked at 0.5 under clear weather, so every capture gets the same
            // lighting until the night shot changes it.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;
            EnvMan.instance.m_debugEnv = "Clear";
            yield return new WaitForSecondsRealtime(3f);
            Vector3 start = ship.transform.position + Vector3.right * 23f - Vector3.up * 3f;
            MarineCreature squid = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("BetterAngling_GiantSquid"), start,
                Quaternion.LookRotation(Vector3.left)).GetComponent<MarineCreature>();
            // Level 3 is the two-star squid. The check expects maximum health at three times the
            // base value and current health equal to that maximum.
            MarineEncounters.InitializeSquidLevel(squid.Character, 3);
            Check(squid.Character.GetMaxHealth() == squid.Character.GetMaxHealthBase() * 3f && squid.Character.GetHealth() == squid.Character.GetMaxHealth(),
                "Two-star native squid begins at triple health", log);
            HashSet<SquidStage> phases = new HashSet<SquidStage>();
            List<string> trace = new List<string> { "seconds,stage,depth,hullHealth,hits,x,y,z,clubHullDistance,headingX,headingZ,mantleVelocityDot" };
            float begin = Time.realtimeSinceStartup, until = begin + 75f;
            float initialHealth = HullHealth(ship);
            // A value of -1 marks surfaceStart and surfaceEnd as not yet seen. Vector3.zero plays
            // the same role for firstSide, approachStart and turnStart, and 0 does so for
            // attackFacing.
            float surfaceStart = -1f, surfaceEnd = -1f;
            Vector3 firstSide = Vector3.zero;
            Vector3 exitSide = Vector3.zero;
            float deepest = 0f;
            bool hitPlayer = false, retreated = false, secondDive = false, passedUnder = false;
            Vector3 approachStart = Vector3.zero;
            Vector3 retreatStart = Vector3.zero;
            Vector3 retreatHeading = Vector3.zero;
            // backHeading and swimAlignment start at 1 because they only ever take minimums.
            // approachDepth starts at 99, so a run with no Approach stage fails its below-2 m
            // check.
            float approachDepth = 99f, advance = 0f, backAway = 0f, backDepth = 0f, backHeading = 1f, lateRetreatDepth = 0f;
            int swimmingSamples = 0;
            float swimAlignment = 1f, turnTravel = 0f, attackFacing = 0f;
            Vector3 turnStart = Vector3.zero;
            int captureFrame = 0;
            using (SquidCapture capture = new SquidCapture(root, false, false))
            {
                // minimumMouthHeight starts at float.MaxValue and the maxima start at 0, so the
                // first settled surface sample sets all three.
                float maxMouthGap = 0f, maxSpearDistance = 0f, minimumMouthHeight = float.MaxValue;
                // The reach limit is the attack range of the SpearBronze item's shared attack
                // data.
                float spearReach = ObjectDB.instance.GetItemPrefab("SpearBronze").GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackRange;
                // The loop ends after 75 s, when the squid object has been destroyed, when its ZDO
                // is gone, or through the break on the second dive.
                while (Time.realtimeSinceStartup < until && squid != null && squid.Data != null)
            {
                float seconds = Time.realtimeSinceStartup - begin;
                var stage = squid.SquidStageValue;
                phases.Add(stage);
                // Depth is positive below the surface. For example, a liquid level of 30 with the
                // squid at y 21 gives a depth of 9, which is enough for passedUnder.
                float depth = squid.Character.GetLiquidLevel() - squid.transform.position.y;
                deepest = Mathf.Max(deepest, depth);
                Vector3 lateral = squid.transform.position - ship.transform.position;
                lateral.y = 0f;
                Vector3 velocity = squid.Character.GetVelocity();
                velocity.y = 0f;
                // Only samples more than 1 s into Cross with a horizontal speed above 0.6 count.
                // The dot product of the squid's backward axis with its velocity keeps the worst
                // value, so a single forward-moving sample pulls swimAlignment below the 0.9 the
                // check needs.
                if (stage == SquidStage.Cross && squid.SquidStageAge > 1.0 && velocity.magnitude > 0.6f)
                {
                    swimmingSamples++;
                    swimAlignment = Mathf.Min(swimAlignment, Vector3.Dot(-squid.transform.forward, velocity.normalized));
                }
                if (stage == SquidStage.Turn)
                {
                    // turnStart is taken at the first Turn sample. turnTravel keeps the largest
                    // horizontal drift from that point, which the check later requires to stay
                    // under 1 m.
                    if (turnStart == Vector3.zero) turnStart = squid.transform.position;
                    Vector3 drift = squid.transform.position - turnStart;
                    drift.y = 0f;
                    turnTravel = Mathf.Max(turnTravel, drift.magnitude);
                }
                if (stage == SquidStage.Approach && attackFacing == 0f)
                {
                    // Sampled once, at the first Approach sample. The value is the dot product of
                    // the squid's forward axis with the horizontal direction to the ship, where 1
                    // means facing it squarely.
                    Vector3 toSquid = ship.transform.position - squid.transform.position;
                    toSquid.y = 0f;
                    attackFacing = Vector3.Dot(squid.transform.forward, toSquid.normalized);
                }
                // Counts as passing under when the squid is within 4 m of the ship horizontally
                // and at least 9 m deep during Cross.
                if (stage == SquidStage.Cross && lateral.magnitude < 4f && depth >= 9f) passedUnder = true;
                // The ship-relative offset at the first Dive sample is later compared with the
                // offset at the first Surface sample.
                if (stage == SquidStage.Dive && firstSide == Vector3.zero)
                    firstSide = squid.transform.position - ship.transform.position;
                if (stage == SquidStage.Approach && approachStart == Vector3.zero)
                {
                    approachStart = squid.transform.position;
                    approachDepth = depth;
                }
                // On the first Surface sample, records the window start time, the exit side, and
                // the horizontal distance covered since Approach began; the approach check needs
                // that distance to be at least 4 m.
                if (stage == SquidStage.Surface && surfaceStart < 0f)
                {
                    surfaceStart = seconds;
                    exitSide = squid.transform.position - ship.transform.position;
                    Vector3 inspectAdvance = squid.transform.position - approachStart;
                    inspectAdvance.y = 0f;
                    advance = inspectAdvance.magnitude;
                }
                // Measurements start 0.5 s into the surface window, so the rise into position is
                // excluded. The mouth is a model-space point converted through the squid's
                // transform.
                if (stage == SquidStage.Surface && seconds - surfaceStart > 0.5f)
                {
                    Vector3 mouth = squid.SquidModelPoint(new Vector3(0f, 0.1f, 2.6f));
                    Vector3 closestHull = MarineCreature.ClosestHull(ship, mouth);
                    Vector3 outward = ship.transform.position - closestHull;
                    outward.y = 0f;
                    // The club centre stands in for a crew hand: 0.5 m inward from the nearest
                    // hull point toward the ship's centre and 0.5 m up. The check compares its
                    // distance to the squid's capsule collider with the spear's reach.
                    Vector3 clubCenter = closestHull + outward.normalized * 0.5f + Vector3.up * 0.5f;
                    maxMouthGap = Mathf.Max(maxMouthGap, Vector3.Distance(mouth, closestHull));
                    minimumMouthHeight = Mathf.Min(minimumMouthHeight, mouth.y - squid.Character.GetLiquidLevel());
                    maxSpearDistance = Mathf.Max(maxSpearDistance, Vector3.Distance(clubCenter,
                        squid.GetComponent<CapsuleCollider>().ClosestPoint(clubCenter)));
                }
                // Only the first Retreat after a surface window closes it. That sample also
                // records where the retreat starts and the heading it starts with.
                if (surfaceStart >= 0f && stage == SquidStage.Retreat && surfaceEnd < 0f)
                {
                    surfaceEnd = seconds;
                    retreated = true;
                    retreatStart = squid.transform.position;
                    retreatHeading = squid.transform.forward;
                }
                if (stage == SquidStage.Retreat)
                {
                    // The first 3.9 s of Retreat measure how far the squid has backed away along
                    // the opposite of its starting heading, how deep it was, and how well it held
                    // that heading. Later samples only track depth, which the check needs above 10
                    // m.
                    if (squid.SquidStageAge < 3.9)
                    {
                        backAway = Mathf.Max(backAway, Vector3.Dot(squid.transform.position - retreatStart, -retreatHeading));
                        backDepth = Mathf.Max(backDepth, depth);
                        backHeading = Mathf.Min(backHeading, Vector3.Dot(squid.transform.forward, retreatHeading));
                    }
                    else lateRetreatDepth = Mathf.Max(lateRetreatDepth, depth);
                }
                // A Dive after a retreat proves the encounter repeats, and breaking here ends
                // sampling at once.
                if (retreated && stage == SquidStage.Dive)
                {
                    secondDive = true;
                    break;
                }
                // Exactly once, more than 4 s into the window, deals 30 pierce damage attributed
                // to the player. The later checks then confirm the squid took damage while the
                // window still ran its full length.
                if (stage == SquidStage.Surface && seconds - surfaceStart > 4f && !hitPlayer)
                {
                    HitData clubContact = new HitData { m_point = squid.Character.GetCenterPoint(), m_hitType = HitData.HitType.PlayerHit };
                    clubContact.m_damage.m_pierce = 30f;
                    clubContact.SetAttacker(player);
                    squid.Character.Damage(clubContact);
                    hitPlayer = true;
                }
                // Each row follows the header column order. The hit count is read from the squid's
                // ZDO.
                trace.Add(seconds.ToString("F3") + "," + stage + "," + depth.ToString("F2") + "," + HullHealth(ship).ToString("F2") + "," +
                    squid.Data.GetInt("BA_squid_hitCount", 0) + "," + squid.transform.position.x + "," + squid.transform.position.y + "," +
                    squid.transform.position.z + "," + squid.LastContactDistance + "," + squid.transform.forward.x + "," +
                    squid.transform.forward.z + "," + Vector3.Dot(-squid.transform.forward, velocity.normalized));
                // Every sample writes an ambush frame numbered by captureFrame. The stage-specific
                // folders below add extra views.
                capture.Still("world-ambush/" + (captureFrame++).ToString("D4") + ".png", ship.transform.position - Vector3.up * 2f,
                    new Vector3(27f, 12f, 30f), 10f);
                // Attack frames are named by tenths of a second since surfacing. For example, 3.46
                // s rounds to 35 and gives 00035.png.
                if (stage == SquidStage.Surface)
                    capture.Still("world-attack/" + ((int)Mathf.Round((seconds - surfaceStart) * 10f)).ToString("D5") + ".png",
                        (ship.transform.position + squid.transform.position) * 0.5f, new Vector3(14f, 7f, 18f),
                        10f);
                // Approach and retreat frames are named by stage age in tenths of a second, with
                // folders chosen by stage.
                if (stage == SquidStage.Approach || stage == SquidStage.Retreat)
                    capture.Still("world-" + (stage == SquidStage.Approach ? "approach" : "retreat") + "/" +
                        ((int)Mathf.Round((float)squid.SquidStageAge * 10f)).ToString("D5") + ".png",
                        (ship.transform.position + squid.transform.position) * 0.5f, new Vector3(21f, 7f, 26f),
                        10f);
                if (stage == SquidStage.Turn)
                    capture.Still("world-turn/" + captureFrame.ToString("D4") + ".png",
                        (ship.transform.position + squid.transform.position) * 0.5f, new Vector3(21f, 7f, 26f),
                        10f);
                if (stage == SquidStage.Cross)
                    capture.Still("world-swimming/" + captureFrame.ToString("D4") + ".png",
                        squid.transform.position + squid.transform.forward * 3f, new Vector3(16f, -2f, 22f),
                        10f);
                yield return new WaitForSecondsRealtime(0.1f);
            }
            // The trace is written after sampling ends, whether the loop timed out, lost the squid
            // or broke on the second dive.
            File.WriteAllLines(Path.Combine(root, "ambush-trace.csv"), trace);
            Check(phases.Contains(SquidStage.Dive) && phases.Contains(SquidStage.Cross) && phases.Contains(SquidStage.Rise) &&
                phases.Contains(SquidStage.Surface) && phases.Contains(SquidStage.Retreat), "Actual owner executes dive, crossing, rise, exposed attack and retreat", log);
            Check(deepest >= 9f, "Ambush passes at least 9m below surface", log);
            Check(passedUnder, "Crossing physically passes below the boat at safe depth", log);
            log.LogInfo("[SQUID SWIM] Moving samples=" + swimmingSamples + ", minimum mantle/velocity alignment=" + swimAlignment
                + ", stand-off turn drift=" + turnTravel + ", facing hull before attack advance=" + attackFacing);
            Check(swimmingSamples > 8 && swimAlignment > 0.9f, "Native crossing travels mantle-first with trailing arms", log);
            Check(phases.Contains(SquidStage.Turn) && turnTravel < 1f && attackFacing > 0.95f,
                "Squid stops clear of the hull and faces its target before the attack advance", log);
            exitSide.y = firstSide.y = 0f;
            // The heights are zeroed first, so the dot product compares horizontal sides only. A
            // value below -0.5 means the two sides are more than 120° apart; for example, (23, 0,
            // 0) against (-10, 0, 2) gives about -0.98.
            Check(Vector3.Dot(firstSide.normalized, exitSide.normalized) < -0.5f, "Squid emerges on the far side of the boat", log);
            log.LogInfo("[SQUID MOVEMENT] Surface approach=" + advance + "m at initial depth=" + approachDepth +
                "m; backward retreat=" + backAway + "m, maximum early depth=" + backDepth + "m, minimum heading dot=" + backHeading + ", later depth=" + lateRetreatDepth + "m.");
            // The squid must reach Approach, start it less than 2 m deep and then advance at least
            // 4 m before the window opens.
            Check(phases.Contains(SquidStage.Approach) && advance >= 4f && approachDepth < 2f,
                "Squid appears at the surface beside the boat before advancing toward its hull", log);
            Check(backAway >= 7f && backDepth < 2f && backHeading > 0.95f && lateRetreatDepth > 10f,
                "Squid backs away horizontally while facing the boat, then descends", log);
            // With 0.1 s sampling, a 12 s window can measure slightly over or under 12 s, hence
            // the bounds from 11.5 to 13 s.
            Check(surfaceEnd - surfaceStart >= 11.5f && surfaceEnd - surfaceStart <= 13f, "Exposed fighting window lasts 12 seconds", log);
            log.LogInfo("[SQUID REACH] Maximum mouth-hull gap=" + maxMouthGap + "m, minimum mouth height above water=" + minimumMouthHeight +
                "m, crew-hand to native hurt collider=" + maxSpearDistance + "m, bronze spear native reach=" + spearReach + "m.");
            Check(maxMouthGap < 1.8f && minimumMouthHeight > 0.25f, "Raised mouth stays at the hull above water throughout the settled attack window", log);
            Check(maxSpearDistance <= spearReach, "Crew at the rail can reach the native squid hurt collider with a bronze spear", log);
            Check(hitPlayer && squid.Character.GetHealth() < squid.Character.GetMaxHealth(), "Spear-type native damage works during exposed window without ending it", log);
            Check(squid.Data.GetInt("BA_squid_hitCount", 0) > 0 && HullHealth(ship) < initialHealth, "Extended tentacles apply native hull damage", log);
            Check(squid.Data.GetInt("BA_squid_hitCount", 0) <= 2, "At most two contact hits in one exposed window", log);
            // Each recorded hit must have taken 44 from hull health, within 1. For example, 2 hits
            // must lower the health by 87 to 89.
            Check(Mathf.Abs(initialHealth - HullHealth(ship) - squid.Data.GetInt("BA_squid_hitCount", 0) * 44) < 1f, "Two-star tentacle strikes apply double native hull damage", log);
            Check(secondDive, "Living squid dives and repeats after the exposed window", log);
            SquidAudio sounds = squid.GetComponent<SquidAudio>();
            // If sounds is null, this check fails before the next line reads from it. Tentacles
            // and Retreat need exact counts, Impact must equal the hit count, and Engage may be 1
            // or 2.
            Check(sounds != null && sounds.Played[(int)SquidAudioEvent.Engage] >= 1 && sounds.Played[(int)SquidAudioEvent.Engage] <= 2 &&
                sounds.Played[(int)SquidAudioEvent.Tentacles] == 2 &&
                sounds.Played[(int)SquidAudioEvent.Impact] == squid.Data.GetInt("BA_squid_hitCount", 0) &&
                sounds.Played[(int)SquidAudioEvent.Retreat] == 1, "Native engagement, arm sweeps, actual impacts and retreat each produce one local cue per event", log);
            Check(sounds.SourceStarted && sounds.MixerReady && sounds.DspProducedAudio, "Native spatial AudioSources feed non-silent samples through the installed sound-effects mixer", log);
            // The audio event log is written with its header line first.
            File.WriteAllLines(Path.Combine(root, "squid-audio-events.csv"), new[] { "worldTicks,channel,cue,x,y,z" }.Concat(sounds.AuditEvents));
            capture.Still("after-world-daylight.png", squid.transform.position + Vector3.forward * 2f, new Vector3(15f, 8f, 20f), 10f);
            capture.Still("after-world-underwater.png", squid.transform.position + Vector3.forward * 2f, new Vector3(12f, -2f, 18f), 10f);
            // A debug time of 0.02 gives the night shot, with 3 s waits before and after for the
            // lighting change. Midday is then restored for the death captures.
            EnvMan.instance.m_debugTime = 0.02f;
            yield return new WaitForSecondsRealtime(3f);
            capture.Still("after-world-night.png", squid.transform.position + Vector3.forward * 2f, new Vector3(15f, 8f, 20f), 10f);
            EnvMan.instance.m_debugTime = 0.5f;
            yield return new WaitForSecondsRealtime(3f);
            Vector3 deathPosition = squid.transform.position;
            HitData spearHit = new HitData { m_point = squid.Character.GetCenterPoint(), m_hitType = HitData.HitType.PlayerHit };
            // 10000 pierce damage from the player is used to kill the squid.
            spearHit.m_damage.m_pierce = 10000f;
            spearHit.SetAttacker(player);
            squid.Character.Damage(spearHit);
            // 48 frames at 0.1 s cover about 4.8 s. The last known position is kept, so captures
            // keep aiming there after the squid is destroyed.
            for (int frame = 0; frame < 48; frame++)
            {
                if (squid != null) deathPosition = squid.transform.position;
                capture.Still("world-death/" + frame.ToString("D4") + ".png", deathPosition, new Vector3(18f, -1f, 27f), 10f);
                yield return new WaitForSecondsRealtime(0.1f);
            }
            // Passes when the object is already destroyed or its ZDO is gone. The loot check then
            // searches every ItemDrop in the scene for the ink prefab.
            Check(squid == null || squid.Data == null, "Native death removes squid after relaxation animation", log);
            Check(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Any(x => x.m_itemData.m_dropPrefab?.name == "BA_SquidInk"), "Original squid loot is produced by native death", log);
            }
            // Evade test: a new squid is placed 20 m from the ship and 1.2 m down, then given half
            // a second before its ZDO is edited.
            Vector3 originalBoat = ship.transform.position;
            MarineCreature evade = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("BetterAngling_GiantSquid"),
                originalBoat + Vector3.right * 20f - Vector3.up * 1.2f, Quaternion.LookRotation(Vector3.left)).GetComponent<MarineCreature>();
            yield return new WaitForSecondsRealtime(0.5f);
            // Writes the target, anchor, stage 4, a stage start of now and a strike index of -1
            // straight into the ZDO, placing the squid mid-encounter without going through the
            // earlier stages.
            evade.Data.Set("BA_squid_target", ship.GetComponent<ZNetView>().GetZDO().m_uid);
            evade.Data.Set("BA_squid_anchor", ship.transform.position);
            evade.Data.Set("BA_squid_stage", 4);
            evade.Data.Set("BA_squid_stageStart", ZNet.instance.GetTime().Ticks);
            evade.Data.Set("BA_squid_strikeIndex", -1);
            long owner = evade.Data.GetOwner();
            long startAfterFirstStage = evade.Data.GetLong("BA_squid_stageStart", 0L);
            // Ownership is moved to a different id, so the 20 direct FixedUpdate calls run as if
            // on a non-owner. The stage start and attack fields must come out unchanged.
            evade.Data.SetOwner(owner + 777L);
            for (int physics = 0; physics < 20; physics++)
                evade.SendMessage("FixedUpdate");
            Check(evade.Data.GetLong("BA_squid_stageStart", 0L) == startAfterFirstStage && evade.Data.GetLong("BA_squid_attack", 0L) == 0L,
                "Simulated non-owner updates cannot advance or start attacks", log);
            evade.Data.SetOwner(owner);
            // After ownership is restored, 0.7 s of real updates must be enough for the owner to
            // start a strike.
            yield return new WaitForSecondsRealtime(0.7f);
            Check(evade.Data.GetLong("BA_squid_attack", 0L) > 0L, "Owner starts a telegraphed strike in the native fixture", log);
            // The ship is moved 25 m in its ZDO, its transform and its rigidbody together, so no
            // one of the three can pull it back before the strike resolves.
            Vector3 farShip = ship.transform.position + Vector3.forward * 25f;
            ship.GetComponent<ZNetView>().GetZDO().SetPosition(farShip);
            ship.transform.position = farShip;
            ship.m_body.position = farShip;
            yield return new WaitForSecondsRealtime(2.2f);
            // After 2.2 s the strike must be marked done with zero hits and no impact time or
            // impact sound.
            Check(evade.Data.GetBool("BA_squid_contactDone", false) && evade.Data.GetInt("BA_squid_hitCount", 0) == 0,
                "Moving the boat out of the locked tentacle reach evades contact", log);
            Check(evade.Data.GetLong("BA_squid_impact", 0L) == 0L &&
                evade.GetComponent<SquidAudio>().Played[(int)SquidAudioEvent.Impact] == 0,
                "A missed arm strike makes no false hull-impact sound", log);
            // Destroys the evade squid through its view, then puts the ship back at its saved
            // position by the same three routes.
            evade.View.Destroy();
            ship.GetComponent<ZNetView>().GetZDO().SetPosition(originalBoat);
            ship.transform.position = originalBoat;
            ship.m_body.position = originalBoat;
            // Escape test: 5 pierce damage on a fresh squid 50 m away. Over the first 11 frames
            // (about 1.1 s) it must move more than 1 m backward, show the Escape pose at least
            // once, and keep its heading within a 0.95 dot product on some frame after the fifth.
            MarineCreature escape = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("BetterAngling_GiantSquid"),
                originalBoat + Vector3.right * 50f - Vector3.up * 3f, Quaternion.identity).GetComponent<MarineCreature>();
            yield return new WaitForSecondsRealtime(0.5f);
            Vector3 escapeStart = escape.transform.position;
            Vector3 heading = escape.transform.forward;
            HitData small = new HitData { m_point = escape.Character.GetCenterPoint(), m_hitType = HitData.HitType.PlayerHit };
            small.m_damage.m_pierce = 5f;
            small.SetAttacker(player);
            escape.Character.Damage(small);
            float backwards = 0f;
            bool escapePose = false, headingHeld = false;
            using (SquidCapture capture = new SquidCapture(root, false, false))
            {
                for (int frame = 0; frame < 30; frame++)
                {
                if (frame < 11)
                {
                    backwards = Mathf.Max(backwards, Vector3.Dot(escape.transform.position - escapeStart, -heading));
                    escapePose |= escape.GetComponent<MarineVisual>().SquidRig.LastPose == SquidPose.Escape;
                    headingHeld |= frame > 5 && Vector3.Dot(heading, escape.transform.forward) > 0.95f;
                }
                capture.Still("world-escape/" + frame.ToString("D4") + ".png", escapeStart, new Vector3(18f, -2f, 23f), 10f);
                yield return new WaitForSecondsRealtime(0.1f);
                }
            }
            Check(backwards > 1f && escapePose && headingHeld, "Native hurt response jets backward with held heading and escape animation", log);
            escape.View.Destroy();
            // Levels 1 to 3 are star variants 0 to 2. After one frame, level, maximum health (base
            // × level) and rig colour level must all match.
            for (int level = 1; level <= 3; level++)
            {
                MarineCreature variant = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("BetterAngling_GiantSquid"),
                    originalBoat + Vector3.right * 60f - Vector3.up * 3f, Quaternion.identity).GetComponent<MarineCreature>();
                MarineEncounters.InitializeSquidLevel(variant.Character, level);
                yield return null;
                Check(variant.Character.GetLevel() == level && variant.Character.GetMaxHealth() == variant.Character.GetMaxHealthBase() * level &&
                    variant.GetComponent<MarineVisual>().SquidRig.ColorLevel == level, "Native health and visible palette match star variant " + (level - 1), log);
                variant.View.Destroy();
            }
            // The first call passes false and the second true. The night result may not be lower
            // than the day result, and the second call's out value must exceed the first's.
            float night, star;
            float day = MarineEncounters.Instance.SquidSpawnProbability(originalBoat, false, out night);
            float nightStar = MarineEncounters.Instance.SquidSpawnProbability(originalBoat, true, out star);
            Check(day > 0f && nightStar >= day && star > night, "Native generated-ocean sampler feeds higher night encounter and star risk", log);
            Vector3 offshoreTestPosition = originalBoat + Vector3.right * 60f;
            // A roll of 0.999 must be rejected and a roll of 0 accepted. The accepted squid must
            // be level 3 at full health, and it is destroyed straight after.
            Check(MarineEncounters.Instance.TrySpawnSquid(offshoreTestPosition, true, 0.999f, 0f) == null, "Native spawn path rejects a roll above the configured encounter cap", log);
            MarineCreature forced = MarineEncounters.Instance.TrySpawnSquid(offshoreTestPosition, true, 0f, 0f);
            Check(forced != null && forced.Character.GetLevel() == 3 &&
                forced.Character.GetHealth() == forced.Character.GetMaxHealth(), "Production habitat and spawn path creates a fully healthy two-star squid", log);
            forced.View.Destroy();
            // The tether audit runs here in full before the save setup, drained the same way as in
            // Run.
            IEnumerator tetherAudit = SquidTetherAudit.Run(player, ship, log);
            while (tetherAudit.MoveNext())
                yield return tetherAudit.Current;
            // The survivor is level 3 at 333 health, placed 14 m down. Its ZDO is filled with
            // stage 6 state, consumed contact, two hits, cue timestamps of now, a dive result, a
            // dive end 12 s ahead and a left retreat heading, so Reload can compare each after
            // restart.
            MarineCreature survivor = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("BetterAngling_GiantSquid"),
                ship.transform.position + Vector3.right * 26f - Vector3.up * 14f, Quaternion.LookRotation(Vector3.left)).GetComponent<MarineCreature>();
            MarineEncounters.InitializeSquidLevel(survivor.Character, 3);
            survivor.Character.SetHealth(333f);
            survivor.Data.Set("BA_squid_audit_survivor", true);
            survivor.Data.Set("BA_squid_target", ship.GetComponent<ZNetView>().GetZDO().m_uid);
            survivor.Data.Set("BA_squid_anchor", ship.transform.position);
            survivor.Data.Set("BA_squid_stage", 6);
            survivor.Data.Set("BA_squid_stageStart", ZNet.instance.GetTime().Ticks);
            survivor.Data.Set("BA_squid_contactDone", true);
            survivor.Data.Set("BA_squid_hitCount", 2);
            survivor.Data.Set("BA_squid_click", ZNet.instance.GetTime().Ticks);
            survivor.Data.Set("BA_squid_impact", ZNet.instance.GetTime().Ticks);
            survivor.Data.Set("BA_squid_jet", ZNet.instance.GetTime().Ticks);
            survivor.Data.Set("BA_squid_diveResult", 2);
            survivor.Data.Set("BA_squid_diveUntil", ZNet.instance.GetTime().AddSeconds(12d).Ticks);
            survivor.Data.Set("BA_squid_retreatDir", Vector3.left);
            // The player profile and world are saved, then the survivor's ZDO id is written under
            // "squid" to saves/audit-state.txt inside root.
            Game.instance.SavePlayerProfile(true, false);
            ZNet.instance.Save(true, false, false);
            File.WriteAllText(Path.Combine(Path.Combine(root, "saves"), "audit-state.txt"), "squid\n" + survivor.Data.m_uid);
            log.LogInfo("[SQUID AUDIT PASS] Native ambush, contact, exposed timing, repeat and death.");
        }

        /// <summary>
        /// Meant to run after a restart from the save made by Encounter. It polls every frame for
        /// up to 20 s until a MarineCreature whose ZDO carries the survivor flag appears.
        /// </summary>
        internal static IEnumerator Reload(string saves, Player player, ManualLogSource log)
        {
            float deadline = Time.realtimeSinceStartup + 20f;
            MarineCreature squid = null;
            while (Time.realtimeSinceStartup < deadline && (squid = UnityEngine.Object.FindObjectsByType<MarineCreature>(FindObjectsSortMode.None)
                .FirstOrDefault(c => c.Data?.GetBool("BA_squid_audit_survivor", false) == true)) == null)
                yield return null;
            // If polling timed out, squid is null and this first check fails before any later line
            // dereferences it.
            Check(squid != null && squid.Kind == SpeciesKind.GiantSquid && squid.Character.GetHealth() == 333f,
                "Native restart preserves wounded colossal squid under its original species identity", log);
            Check(squid.Character.GetLevel() == 3 && squid.Character.GetMaxHealth() == squid.Character.GetMaxHealthBase() * 3f &&
                squid.GetComponent<MarineVisual>().SquidRig.ColorLevel == 3, "Two-star level, maximum health and purple color survive native restart", log);
            Check(squid.GetComponent<MarineVisual>().SquidRig != null &&
                squid.GetComponent<MarineVisual>().SquidRig.Limbs.Count == 10, "Saved creature recreates all eight arms and two feeding tentacles", log);
            Check(squid.Data.GetInt("BA_squid_hitCount", 0) == 2 && squid.Data.GetBool("BA_squid_contactDone", false),
                "Consumed contact and hit count survive native restart", log);
            // Every entry in Played must still be zero, even though the saved ZDO holds click,
            // impact and jet timestamps.
            Check(squid.GetComponent<SquidAudio>() != null && squid.GetComponent<SquidAudio>().Played.All(n => n == 0),
                "Reload does not replay persisted engagement, impact or retreat sounds", log);
            // The saved left heading must read back exactly. No harpoon may exist, and a dive
            // attempt must return Allowed.
            Check(squid.Data.GetVec3("BA_squid_retreatDir", Vector3.zero) == Vector3.left && squid.SquidHarpoon() == null && squid.TrySquidDive() == SquidDiveResult.Allowed,
                "Saved retreat heading persists and stale brace state cannot recreate a harpoon after reload", log);
            Check(squid.SquidStageValue != SquidStage.Surface || squid.Data.GetLong("BA_squid_stageStart", 0L) > 0L,
                "Loaded ambush has persisted timing rather than an uninitialized attack", log);
            // Exactly one flagged squid may exist after loading.
            Check(UnityEngine.Object.FindObjectsByType<MarineCreature>(FindObjectsSortMode.None)
                .Count(c => c.Data?.GetBool("BA_squid_audit_survivor", false) == true) == 1, "Reload does not duplicate the saved squid", log);
            // The journal read from the player must be readable and still contain the squid
            // prefab's entry.
            JournalState journal = CatchJournal.Read(player);
            Check(journal.Readable && journal.Entries.ContainsKey("BetterAngling_GiantSquid"), "Squid journal record remains discoverable after reload", log);
            log.LogInfo("[SQUID AUDIT PASS] Native squid reload verified.");
        }
    }
}
