/*
 * Runs in-game audit coroutines for two sea creatures and stops on failure by throwing. The
 * weapon-reach audit freezes a leveled squid beside the player's ship and checks that each
 * boarding pike's native melee sweep lowers the squid's health without changing the ship's stored
 * health. It then captures a close still of the whale blowhole. The whale audit dispatches on
 * command-line flags. By default it captures studio stills and animation frame sequences of a
 * built whale, benchmarks one and then four whales into a text report, and records a live whale
 * beside the ship with a CSV timing trace. It ends with optional combat audits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;
namespace BetterAngling
{
    /// <summary>
    /// Each pike test rebuilds the squid pose itself, so one failed assertion ends the whole
    /// coroutine with an exception instead of a logged result.
    /// </summary>
    internal static class WeaponReachAudit
    {
        internal static IEnumerator Run(string root, Player player, Ship ship, ManualLogSource log)
        {
            // The squid is spawned 50 units along world x from the ship and is moved into place
            // below once its rig has been posed.
            GameObject prefab = PrefabManager.Instance.GetPrefab("BetterAngling_GiantSquid");
            MarineCreature squid = UnityEngine.Object.Instantiate(prefab, ship.transform.position + Vector3.right * 50f,
                Quaternion.identity).GetComponent<MarineCreature>();
            MarineEncounters.InitializeSquidLevel(squid.Character, 3);
            // The short real-time wait runs before the creature's behaviour, physics and collider
            // are switched off, so it has frames to finish spawn setup; real time ignores a paused
            // or scaled game clock.
            yield return new WaitForSecondsRealtime(0.3f);
            squid.enabled = false;
            squid.Character.m_body.constraints = RigidbodyConstraints.FreezeAll;
            squid.GetComponent<CapsuleCollider>().enabled = false;
            MarineVisual visual = squid.GetComponent<MarineVisual>();
            visual.AuditPose = true;
            // Drives the rig into a fixed hover pose, so that the crown point measured next comes
            // from that pose.
            visual.SquidRig.Animate(0f, 0.02f, SquidPose.Hover, -10d, -10d, 0f, 0f, 0f,
                Vector3.forward * 8f, 0f, null, 0f, float.NegativeInfinity);
            Vector3 right = ship.transform.right;
            squid.transform.rotation = Quaternion.LookRotation(-right);
            squid.Character.m_body.rotation = squid.transform.rotation;
            // Crown offset is the rig-local point (0, 0, 2.2) in world space minus the creature
            // origin. Subtracting it below puts the crown at the target spot rather than the
            // origin.
            Vector3 crownOffset = visual.SquidRig.Root.TransformPoint(new Vector3(0f, 0f, 2.2f)) -
                squid.transform.position;
            // Target is 1.6 up and 4.4 toward the ship's right from the player. For example, a
            // player at (0, 0, 0) with right = (1, 0, 0) and crownOffset (0, 2, 3) puts the squid
            // origin at (4.4, -0.4, -3).
            squid.transform.position = player.transform.position + Vector3.up * 1.6f + right * 4.4f - crownOffset;
            squid.Character.m_body.position = squid.transform.position;
            // Hitboxes are refreshed and transforms synced so the teleported pose is visible to
            // physics queries in the same frame.
            squid.GetComponent<SquidHitboxes>().Refresh();
            Physics.SyncTransforms();
            // Hull health is read from the network object, falling back to the component's
            // configured health when the key is absent. It is the value each sweep must leave
            // exactly unchanged.
            float hull = ship.GetComponent<ZNetView>().GetZDO().GetFloat(
                ZDOVars.s_health, ship.GetComponent<WearNTear>().m_health);
            foreach (string pike in new[] { "BA_AbyssalBoardingPike", "BA_BoardingPike" })
            {
                // The placement is repeated for each pike because the ship may have drifted or
                // turned during the 1.2-second wait that ends the previous pass.
                right = ship.transform.right;
                squid.transform.rotation = Quaternion.LookRotation(-right);
                squid.Character.m_body.rotation = squid.transform.rotation;
                crownOffset = visual.SquidRig.Root.TransformPoint(new Vector3(0f, 0f, 2.2f)) -
                    squid.transform.position;
                squid.transform.position = player.transform.position + Vector3.up * 1.6f + right * 4.4f - crownOffset;
                squid.Character.m_body.position = squid.transform.position;
                squid.GetComponent<SquidHitboxes>().Refresh();
                Physics.SyncTransforms();
                ItemDrop.ItemData item = EquipmentRecord.Create(pike);
                player.GetInventory().AddItem(item);
                player.EquipItem(item, false);
                // The player's look direction, transform and rigidbody are all aimed along the
                // ship's right, so the sweep faces the squid's crown.
                player.SetLookDir(right);
                player.transform.rotation = Quaternion.LookRotation(right);
                player.m_body.rotation = player.transform.rotation;
                // Health before the swing; the test passes only if the swing strictly lowers it.
                var baseline = squid.Character.GetHealth();
                // The shared attack definition is cloned, so starting and stopping it does not
                // alter the item's stored attack.
                var attack = item.m_shared.m_attack.Clone();
                if (!attack.Start(player, player.m_body, player.m_zanim, player.m_animEvent,
                    player.m_visEquipment, item, null, 10f, 1f))
                    throw new Exception("Cannot start native pike sweep: " + pike);
                // The melee hit is resolved directly rather than waiting for animation events, so
                // the health comparison can run immediately after.
                attack.DoMeleeAttack();
                attack.Stop();
                if (squid.Character.GetHealth() >= baseline)
                    throw new Exception("Native boarding thrust missed squid crown: " + pike +
                        "; player=" + player.transform.position + "; crown=" +
                        visual.SquidRig.Root.TransformPoint(new Vector3(0f, 0f, 2.2f)) +
                        "; aboard=" + ship.IsPlayerInBoat(player));
                // Exact float inequality means any change to the stored hull value, however small,
                // fails the audit.
                if (ship.GetComponent<ZNetView>().GetZDO().GetFloat(
                    ZDOVars.s_health, ship.GetComponent<WearNTear>().m_health) != hull)
                    throw new Exception("Pike damaged its own boat");
                log.LogInfo("[WEAPON REACH PASS] Native " + pike + " sweep hits crown past own rail; hull unchanged");
                player.UnequipItem(item, false);
                yield return new WaitForSecondsRealtime(1.2f);
            }
            // The squid is removed through its network view before the whale is spawned for the
            // blowhole still.
            squid.View.Destroy();
            GameObject whaleFab = PrefabManager.Instance.GetPrefab("BetterAngling_GiantWhale");
            MarineCreature whale = UnityEngine.Object.Instantiate(whaleFab,
                ship.transform.position + Vector3.right * 60f, Quaternion.identity).GetComponent<MarineCreature>();
            // One frame lets the spawned whale initialise before its visual model is copied.
            yield return null;
            // A detached copy of the whale model is staged at (0, 40, 0) with no rotation, so the
            // blowhole's model-space point transforms predictably.
            GameObject stage = UnityEngine.Object.Instantiate(whale.GetComponent<MarineVisual>().Model);
            stage.transform.SetPositionAndRotation(new Vector3(0f, 40f, 0f), Quaternion.identity);
            // The second argument includes inactive children, so every object in the staged copy
            // ends up on layer 31.
            foreach (Transform t in stage.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = 31;
            using (var capture = new SquidCapture(root, true, true))
                capture.Still("whale-blowhole-detail.png", stage.transform.TransformPoint(WhaleShape.Blowhole),
                    new Vector3(3f, 4f, 2f), 1.1f);
            UnityEngine.Object.Destroy(stage);
            whale.View.Destroy();
        }
    }
    internal static class WhaleAudit
    {
        /// <summary>
        /// Any nested audit is driven by calling MoveNext and yielding Current, so its waits run
        /// inside this coroutine.
        /// </summary>
        internal static IEnumerator Run(string saves, Player player, Ship ship, ManualLogSource log)
        {
            // The baseline flag throws at once, so from here on baseline is false and label is
            // "after".
            bool baseline = Environment.GetCommandLineArgs().Contains("-whale-baseline");
            if (baseline)
                throw new InvalidOperationException("Preserve the original baseline; refined model cannot masquerade as before.");
            string root = Directory.GetParent(saves).FullName;
            string label = baseline ? "before" : "after";
            // The variants-only and runtime-only flags each run one combat audit and end the
            // coroutine, skipping all capture work below.
            if (Environment.GetCommandLineArgs().Contains("-whale-variants-only"))
            {
                IEnumerator nested = WhaleCombatAudit.Variants(root, ship, log);
                while (nested.MoveNext()) yield return nested.Current;
                yield break;
            }
            if (Environment.GetCommandLineArgs().Contains("-whale-runtime-only"))
            {
                IEnumerator nested = WhaleCombatAudit.Run(root, player, ship, log);
                while (nested.MoveNext()) yield return nested.Current;
                yield break;
            }
            List<GameObject> fixtures = new List<GameObject>();
            // The report starts with two header lines; one summary line is added per benchmarked
            // whale count.
            List<string> report = new List<string>
            {
                "Native Unity runtime whale benchmark; 960x640 camera; PNG encoding excluded.",
                "Build 0.18.0 " + label
            };
            using (var capture = new SquidCapture(root, true, true))
            {
                // Count takes the values 1 and 4: the first pass builds one fixture, and the
                // second adds three more to the same list.
                for (int count = 1; count <= 4; count += 3)
                {
                    while (fixtures.Count < count)
                    {
                        GameObject fixture = new GameObject("Whale review fixture");
                        fixture.SetActive(false);
                        // Fixtures are built inactive high above the world at y = 5000, spaced 5
                        // units apart on x, so four whales sit at x offsets 0, 5, 10 and 15.
                        fixture.transform.position = Vector3.up * 5000f + Vector3.right * (fixtures.Count * 5f);
                        MarineVisual visual = fixture.AddComponent<MarineVisual>();
                        visual.Species = 1;
                        visual.Build();
                        fixture.SetActive(true);
                        foreach (Transform t in fixture.GetComponentsInChildren<Transform>(true))
                            t.gameObject.layer = 31;
                        fixtures.Add(fixture);
                    }
                    GameObject first = fixtures[0];
                    MarineVisual view = first.GetComponent<MarineVisual>();
                    // All stills and frame sequences are captured only in the single-whale pass.
                    // The four-whale pass only benchmarks.
                    if (count == 1)
                    {
                        capture.Still(label + "-whale-three-quarter.png", first.transform.position,
                            new Vector3(18f, 9f, 22f), 11f);
                        capture.Still(label + "-whale-side.png", first.transform.position,
                            new Vector3(28f, 2f, 0f), 11f);
                        capture.Still(label + "-whale-underside.png", first.transform.position,
                            new Vector3(16f, -12f, 20f), 11f);
                        capture.Still(label + "-whale-front.png", first.transform.position + Vector3.forward * 5f,
                            new Vector3(0f, 0f, 27f), 6f);
                        capture.Still(label + "-whale-top.png", first.transform.position,
                            new Vector3(0f, 30f, 0.01f), 12f);
                        // Fill-from-below is on only for the mouth shots and is switched off
                        // straight after, so other captures keep the normal lighting.
                        capture.FillFromBelow(true);
                        capture.Still(label + "-whale-mouth.png", first.transform.position + new Vector3(0f, -1.5f, 6f),
                            new Vector3(12f, -5f, 10f), 5f);
                        capture.Still(label + "-whale-mouth-underside.png", first.transform.position + new Vector3(0f, -1.5f, 6f),
                            new Vector3(5f, -22f, 7f), 5.3f);
                        capture.FillFromBelow(false);
                        if (!baseline) view.AuditPose = true;
                        if (!baseline)
                            for (int level = 1; level <= 3; level++) {
                                view.WhaleRig.SetLevel(level);
                                capture.Still("after-whale-" + (level - 1) + "-stars.png", first.transform.position,
                                    new Vector3(18f, 9f, 22f), 11f);
                            }
                        if (!baseline) {
                            view.WhaleRig.SetLevel(1);
                            // Each attack kind gets 100 frames, with action time running from 0 to
                            // 4.95 in steps of 0.05, the same step passed as delta.
                            foreach (WhaleAttack kind in Enum.GetValues(typeof(WhaleAttack)))
                                for (int frame = 0; frame < 100; frame++) {
                                    float action = frame / 20f;
                                    view.WhaleRig.Animate(action, 0.05f, kind, action, 0f, 0f, 0f, -10f, 0f, -10f);
                                    capture.Still("studio-whale-" + kind.ToString().ToLowerInvariant() + "/" +
                                        frame.ToString("D4") + ".png", first.transform.position - Vector3.up * 2f,
                                        new Vector3(19f, -2f, 23f), 13f);
                                    // For the bite, two extra mouth views are saved per frame.
                                    // Frames 10 and 31 (action 0.5 and 1.55) are also saved as the
                                    // named small and full gape stills.
                                    if (kind == WhaleAttack.Bite) {
                                        capture.FillFromBelow(true);
                                        capture.Still("studio-whale-mouth/" + frame.ToString("D4") + ".png",
                                            first.transform.position + new Vector3(0f, -1f, 6f),
                                            new Vector3(14f, -4f, 9f), 6f);
                                        capture.Still("studio-whale-mouth-underside/" + frame.ToString("D4") + ".png",
                                            first.transform.position + new Vector3(0f, -1f, 5.5f),
                                            new Vector3(5f, -22f, 7f), 5.6f);
                                        if (frame == 10 || frame == 31) {
                                            capture.Still("after-whale-mouth-" + (frame == 10 ? "small-gape" : "full-gape") + ".png",
                                                first.transform.position + new Vector3(0f, -1f, 5.5f),
                                                new Vector3(5f, -22f, 7f), 5.6f);
                                        }
                                        capture.FillFromBelow(false);
                                    }
                                    // Yielding once every ten frames keeps the game responsive
                                    // during long capture loops without slowing each frame.
                                    if (frame % 10 == 0) yield return null;
                                }
                            // Swim sequence: 160 frames of action time 0 to 7.95, filmed from the
                            // side and from behind.
                            for (int frame = 0; frame < 160; frame += 1) {
                                float action = frame / 20f;
                                view.WhaleRig.Animate(action, 0.05f, WhaleAttack.Ram, -10d, 2.8f, 0f, 0f, -10f, 0f, -10f);
                                capture.Still("studio-whale-swim/" + frame.ToString("D4") + ".png",
                                    first.transform.position,
                                    new Vector3(28f, 2f, 4f), 11f);
                                capture.Still("studio-whale-swim-rear/" + frame.ToString("D4") + ".png",
                                    first.transform.position + Vector3.back * 3f,
                                    new Vector3(12f, 5f, -26f), 10f);
                                if (frame % 10 == 0) yield return null;
                            }
                            // Audit pose is turned off before the turntable and the benchmark, so
                            // those use the visual's normal update behaviour.
                            view.AuditPose = false;
                        }
                        for (int frame = 0; frame < 120; frame++) {
                            // The turntable camera circles at radius 25 and height 9. Frame 30
                            // gives angle π/2, so the offset is (25, 9, 0).
                            float angle = frame / 120f * Mathf.PI * 2f;
                            capture.Still("studio-whale-turntable/" + frame.ToString("D4") + ".png", first.transform.position,
                                new Vector3(Mathf.Sin(angle) * 25f, 9f, Mathf.Cos(angle) * 25f), 11f);
                            if (frame % 10 == 0) yield return null;
                        }
                    }
                    List<double> cpu = new List<double>(), render = new List<double>(), frames = new List<double>();
                    // Of 90 sampled frames, the first 15 are warm-up and are discarded, leaving 75
                    // samples per list.
                    for (int i = 0; i < 90; i++)
                    {
                        yield return null;
                        Stopwatch simulation = Stopwatch.StartNew();
                        foreach (GameObject fixture in fixtures)
                            fixture.GetComponent<MarineVisual>().SendMessage("Update");
                        simulation.Stop();
                        if (i >= 15) cpu.Add(simulation.Elapsed.TotalMilliseconds);
                        simulation.Restart();
                        // The camera target moves right by (count − 1) × 2.5, which is 7.5 for
                        // four whales: the middle of fixtures at x offsets 0 to 15.
                        capture.Render(first.transform.position + Vector3.right * (count - 1) * 2.5f,
                            new Vector3(18f, 9f, 25f), count == 1 ? 11 : 17);
                        simulation.Stop();
                        if (i >= 15) {
                            render.Add(simulation.Elapsed.TotalMilliseconds);
                            frames.Add(Time.unscaledDeltaTime * 1000f);
                        }
                    }
                    // Mesh, vertex and triangle totals come from the first fixture only, so they
                    // describe one whale.
                    MeshFilter[] meshes = first.GetComponentsInChildren<MeshFilter>();
                    report.Add(count + " whale: visual CPU median=" + Median(cpu).ToString("F3") +
                        "ms; camera submission median=" + Median(render).ToString("F3") +
                        "ms; whole scene frame median=" + Median(frames).ToString("F2") +
                        "ms; per whale meshes=" + meshes.Length +
                        "; vertices=" + meshes.Sum(f => f.sharedMesh.vertexCount) +
                        "; triangles=" + meshes.Sum(f => f.sharedMesh.triangles.Length / 3));
                }
            }
            // Fixtures are deactivated as well as destroyed, because Destroy takes effect only at
            // the end of the frame.
            foreach (GameObject fixture in fixtures) {
                fixture.SetActive(false);
                UnityEngine.Object.Destroy(fixture);
            }
            File.WriteAllLines(Path.Combine(root, label + "-whale-performance.txt"), report);
            foreach (string line in report)
                log.LogInfo("[WHALE BENCHMARK] " + line);
            // Fixed midday and clear weather give the world captures consistent lighting; the
            // three-second wait lets the environment settle.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;
            EnvMan.instance.m_debugEnv = "Clear";
            yield return new WaitForSecondsRealtime(3f);
            GameObject whaleFab = PrefabManager.Instance.GetPrefab("BetterAngling_GiantWhale");
            // The live whale spawns 16 units along world x from the ship and 1.5 units down, then
            // gets two seconds to start moving.
            MarineCreature whale = UnityEngine.Object.Instantiate(whaleFab,
                ship.transform.position + Vector3.right * 16f - Vector3.up * 1.5f, Quaternion.identity)
                .GetComponent<MarineCreature>();
            yield return new WaitForSecondsRealtime(2f);
            // The null-conditional call at the end allows Begin to return null.
            GameMixCapture audio = GameMixCapture.Begin();
            using (var capture = new SquidCapture(root, false, false))
            {
                // The capture object here is constructed with false, false, unlike the studio
                // captures.
                capture.Still(label + "-whale-longship.png", (whale.transform.position + ship.transform.position) * 0.5f,
                    new Vector3(28f, 17f, 25f), 10f);
                capture.Still(label + "-whale-underwater.png", whale.transform.position,
                    new Vector3(18f, -4f, 20f), 10f);
                // The CSV records real seconds since the loop began at the start of each frame.
                // With about 0.1 s of wait per frame, the values show how long the captures
                // themselves take.
                List<string> times = new List<string> { "frame,seconds" };
                float start = Time.realtimeSinceStartup;
                for (int frame = 0; frame < 60; frame++)
                {
                    times.Add(frame + "," + (Time.realtimeSinceStartup - start));
                    capture.Still("world-whale-baseline/" + frame.ToString("D4") + ".png",
                        (whale.transform.position + ship.transform.position) * 0.5f,
                        new Vector3(28f, 17f, 25f), 10f);
                    // The swim camera follows the whale from its right side and slightly ahead, so
                    // the view turns with the whale.
                    capture.Still("world-whale-swim/" + frame.ToString("D4") + ".png", whale.transform.position,
                        whale.transform.right * 27f + whale.transform.forward * 5f - Vector3.up * 0.7f, 10f);
                    yield return new WaitForSecondsRealtime(0.1f);
                }
                File.WriteAllLines(Path.Combine(root, "whale-baseline-trace.csv"), times);
            }
            audio?.Finish(root);
            whale.View.Destroy();
            yield return null;
            // The model-only flag runs the requested duel and mechanics audits and logs a model
            // pass instead of running the full combat audit.
            if (Environment.GetCommandLineArgs().Contains("-whale-model-only"))
            {
                if (Environment.GetCommandLineArgs().Contains("-whale-duel-audit"))
                {
                    IEnumerator nested = WhaleCombatAudit.Duel(root, player, ship, log);
                    while (nested.MoveNext()) yield return nested.Current;
                }
                if (Environment.GetCommandLineArgs().Contains("-whale-mechanics-audit"))
                {
                    IEnumerator nested = WhaleCombatAudit.Mechanics(root, player, ship, log);
                    while (nested.MoveNext()) yield return nested.Current;
                }
                log.LogInfo("[WHALE MODEL PASS] Model, native swim and benchmark capture complete.");
                yield break;
            }
            if (!baseline)
            {
                IEnumerator nested = WhaleCombatAudit.Run(root, player, ship, log);
                while (nested.MoveNext()) yield return nested.Current;
            }
            log.LogInfo("[WHALE AUDIT PASS] " + label + (baseline ? " original model capture and benchmark."
                : " refined model capture, benchmark and native combat integration."));
        }
        /// <summary>
        /// Sorts the caller's list in place and returns the element at index Count / 2, which is
        /// the upper middle for even counts. For the 75 benchmark samples this is index 37, the
        /// true median. An empty list throws.
        /// </summary>
        static double Median(List<double> values)
        {
            values.Sort();
            return values[values.Count / 2];
        }
    }
}
