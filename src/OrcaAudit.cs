/*
 * Runs an in-game audit coroutine for the orca creature. It writes each orca sound to a WAV file
 * and, unless told otherwise, renders studio stills and a 480-frame animation sweep of the model.
 * It then finds a broad northern sea site, moves the player there and stages a hunt of a native
 * seal by a three-member pod. Every check goes through a local delegate that throws on failure and
 * logs on success. Command-line flags select the mechanics-only, visual-only or skip-hunt paths,
 * and most paths end by stepping OrcaMechanicsAudit.Run inside this coroutine.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;

namespace BetterAngling;

static class OrcaAudit
{
    /// <summary>
    /// Searches an 80-unit grid at height 30, lowest z row first, and returns the first point that
    /// is habitat at 14 and whose 24 rays of 160 units each pass the corridor test at 8 and end in
    /// habitat at 10.
    /// </summary>
    internal static Vector3 FindSite()
    {
        for (int z = 8200; z < 9900; z += 80)
        {
            for (int x = -3600; x <= 3600; x += 80)
            {
                var point = new Vector3(x, 30f, z);
                if (!OrcaWildlife.Habitat(point, 14f)) continue;
                bool enough = true;
                for (int i = 0; i < 24; ++i)
                {
                    // Steps by 15 degrees; at i = 6 the ray points along +z, since cos is 0 and
                    // sin is 1 there.
                    float angle = i * Mathf.PI * 2f / 24f;
                    var end = point + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 160f;
                    if (!OrcaWildlife.Corridor(point, end, 8f) || !OrcaWildlife.Habitat(end, 10f)) { enough = false; break; }
                }
                if (enough) return point;
            }
        }
        // Throwing here stops the audit before the player is moved.
        throw new Exception("No broad northern marine fixture found in generated world");
    }

    internal static IEnumerator Run(string saves, Player player, ManualLogSource log)
    {
        // Every output file is written under the parent directory of the saves path.
        var root = Path.GetDirectoryName(saves);
        var args = Environment.GetCommandLineArgs();
        // The first failed condition throws and ends the coroutine; a passing check only logs its
        // label.
        Action<bool, string> check = (ok, label) => { if (!ok) throw new Exception("Orca audit: " + label); log.LogInfo("[ORCA CHECK] " + label); };
        // Pins the time of day and the "Clear" environment so that the captures below are lit the
        // same way on every run.
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = 0.5f;
        EnvMan.instance.m_debugEnv = "Clear";
        foreach (OrcaSound kind in Enum.GetValues(typeof(OrcaSound))) {
            float[] samples = OrcaSoundDesign.Render(kind);
            var directory = Path.Combine(root, "orca-audio");
            Directory.CreateDirectory(directory);
            // The `using` declaration closes each file at the end of its own loop pass, before the
            // next sound is rendered.
            using var wav = new BinaryWriter(File.Create(Path.Combine(directory, kind.ToString().ToLowerInvariant() + ".wav")));
            // The RIFF size is 36 header bytes plus 2 bytes per sample, so 24000 samples give
            // 48036.
            wav.Write(System.Text.Encoding.ASCII.GetBytes("RIFF")); wav.Write(36 + samples.Length * 2);
            // The fmt chunk is 16 bytes long with format 1 (PCM); the next line sets mono, 24000
            // Hz, a byte rate of 24000 × 2 = 48000, a block align of 2 and 16 bits per sample.
            wav.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt ")); wav.Write(16); wav.Write((short)1);
            wav.Write((short)1); wav.Write(24000); wav.Write(48000); wav.Write((short)2); wav.Write((short)16);
            wav.Write(System.Text.Encoding.ASCII.GetBytes("data")); wav.Write(samples.Length * 2);
            // Scales each sample to 16 bits, so 0.5 becomes 16383 after truncation.
            foreach (float sample in samples) wav.Write((short)(sample * 32767f));
        }

        // The whole visual section is skipped when "-orca-mechanics-only" is passed.
        if (!args.Contains("-orca-mechanics-only")) {
        var studio = new GameObject("Northern orca animation studio");
        studio.transform.position = Vector3.up * 5000f;
        var visual = studio.AddComponent<OrcaVisual>();
        visual.Build();
        visual.ManualPose = true;
        // The layer is set after Build so that the children Build created are included.
        foreach (var child in studio.GetComponentsInChildren<Transform>()) child.gameObject.layer = 31;
        var capture = new SquidCapture(root, true, true);
        try {
            capture.StudioLighting(1.15f, 0.7f, 0.55f);
            visual.Pose(0f, 6f, 0f, 0f, 0f, -1f); capture.Still("orca-three-quarter.png", studio.transform.position, new Vector3(10, 5, 11), 5.6f);
            capture.Still("orca-side.png", studio.transform.position, new Vector3(12, 1, 0), 5.1f);
            capture.Still("orca-front.png", studio.transform.position + Vector3.forward * 1.5f, new Vector3(0, 1, 12), 3.4f);
            visual.Pose(0.02f, 6f, 0f, 1f, 0f, -1f); capture.Still("orca-jaw.png", studio.transform.position + Vector3.forward * 2.3f, new Vector3(6, .3f, 8), 2.3f);
            // Poses slots 1 to 3 and writes them as orca-star-0 to orca-star-2.
            for (int slot = 1; slot <= 3; ++slot) { visual.Pose(0.03f, 6f, 0f, 0f, 0f, -1f, slot, -1f); capture.Still("orca-star-" + (slot - 1) + ".png", studio.transform.position, new Vector3(10, 5, 11), 5.6f); }
            float minimumTail = 100f, maximumTail = -100f, minimumJaw = 100f, maximumJaw = -100f, jaw = 0f;
            float minimumNose = 100f, maximumNose = -100f;
            // 480 steps at 30 per second cover 16 seconds of model time. Speed is 12 from 2 to 8
            // and 6 otherwise. The stroke, bite, tail lift, the last pose argument and the shake
            // run in turn from second 4 onward.
            for (int step = 0; step < 480; ++step)
            {
                float age = step / 30f;
                // Covers half a sine over 4 seconds, rising from 0 to a peak of 1 at age 6 and
                // falling back to 0 at age 8.
                float stroke = age >= 4f && age < 8f ? Mathf.Sin((age - 4f) * Mathf.PI / 4f) : 0f;
                jaw = age >= 8f && age < 10f ? OrcaRules.Jaw(age - 8f, OrcaAttack.Bite) : 0f;
                float lift = age >= 10f && age < 12f ? OrcaRules.TailLift(age - 10f) : 0f;
                float shake = age >= 13f ? age - 13f : -1f;
                visual.Pose(age, age >= 2f && age < 8f ? 12f : 6f, stroke, jaw, lift, shake, 1, age >= 12f && age < 13f ? age - 12f : -1f);
                // Turns the model 90 degrees per second during the stroke, a full turn by age 8.
                studio.transform.rotation = Quaternion.Euler(0f, age >= 4f && age < 8f ? (age - 4f) * 90f : 0f, 0f);
                capture.Still("orca-animation/" + step.ToString("D4") + ".png", studio.transform.position, new Vector3(11, 4, 7), 5.3f);
                // Extremes are sampled only before age 4, when stroke, jaw and lift are all zero,
                // so they measure the swim motion alone.
                if (age < 4f) { minimumTail = Mathf.Min(minimumTail, visual.TailRise); maximumTail = Mathf.Max(maximumTail, visual.TailRise); minimumNose = Mathf.Min(minimumNose, visual.NoseRise); maximumNose = Mathf.Max(maximumNose, visual.NoseRise); }
                // Yields once every 12 steps, 40 times in all, so that rendering does not stall a
                // single frame.
                if (step % 12 == 0) yield return null;
            }
            // Requires a tail range above 0.7 and a nose range between 0.05 and 0.4.
            check(maximumTail - minimumTail > .7f && maximumNose - minimumNose > .05f && maximumNose - minimumNose < .4f, "Continuous rear-powered stroke with restrained head response");
        } finally { capture?.Dispose(); }
        UnityEngine.Object.Destroy(studio);
        if (args.Contains("-orca-visual-only")) { log.LogInfo("[ORCA VISUAL PASS] Actual game model captured"); yield break; }
        }

        check(OrcaWildlife.SealNames.Count > 0, "Native seal character prefabs identified: " + string.Join(", ", OrcaWildlife.SealNames));
        var site = FindSite();
        // Depth is 30 minus the terrain height, the same water level FindSite probes at.
        log.LogInfo("[ORCA SITE] " + site + " biome=" + WorldGenerator.instance.GetBiome(site) + " depth=" + (30f - WorldGenerator.instance.GetHeight(site)));
        player.transform.position = site + Vector3.up * 5f;
        player.m_body.position = player.transform.position;
        // Waits 20 real seconds for the area to load before habitat is checked again on live
        // terrain.
        yield return new WaitForSecondsRealtime(20f);
        check(OrcaWildlife.Habitat(site, 10f), "Loaded native northern water meets spawning depth");
        if (args.Contains("-orca-skip-hunt")) {
            var mechanics = OrcaMechanicsAudit.Run(root, player, site, log);
            while (mechanics.MoveNext()) yield return mechanics.Current;
            yield break;
        }
        var pod = OrcaWildlife.SpawnPod(site + Vector3.right * 35f, 3, 1);
        check(pod.Length == 3, "Server creates three spaced members of one northern pod");
        // The hold stays on while the setup checks run and is released just before the hunt
        // starts.
        foreach (var orca in pod) orca.AuditHold = true;
        // Prefers a prefab named "Seal" and otherwise takes the first one; the list was checked
        // non-empty above.
        string sealName = OrcaWildlife.SealNames.FirstOrDefault(name => name == "Seal") ?? OrcaWildlife.SealNames[0];
        var seal = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab(sealName),
            site + Vector3.right * 35f + Vector3.forward * 35f, Quaternion.identity).GetComponent<Character>();
        yield return new WaitForSecondsRealtime(2f);
        check(pod.All(orca => orca.Data != null && orca.View.IsOwner() && orca.Pod != null), "Native actors and shared server lease initialize");
        check(pod.All(orca => orca.Character.GetHealth() == 850f), "Ordinary orcas have the intended native health");
        check(BaseAI.IsEnemy(pod[0].Character, seal) && pod[0].ValidTarget(seal.gameObject), "Native seal is recognized as reachable prey");
        foreach (var orca in pod) orca.AuditHold = false;
        float began = Time.realtimeSinceStartup, initial = seal.GetHealth(), nearest = 999f;
        int maxConcurrent = 0;
        var trace = new System.Collections.Generic.List<string> { "seconds,slot,x,y,z,speed,attack,age,hits,preyHealth" };
        var frames = new System.Collections.Generic.List<string> { "file,seconds" };
        int frame = 0;
        using (var capture = new SquidCapture(root))
        while (Time.realtimeSinceStartup - began < 65f) {
            // Counts the members attacking in each tick and keeps the largest count, which the
            // check below needs to be at most 1.
            maxConcurrent = Mathf.Max(maxConcurrent, pod.Count(orca => orca != null && orca.Attacking));
            foreach (var orca in pod) if (orca != null) {
                var position = orca.transform.position;
                nearest = Mathf.Min(nearest, seal != null ? OrcaCreature.Distance(position, seal.transform.position) : 999f);
                // Invariant culture keeps dots as decimal points so commas stay column separators.
                // A member that is not attacking is logged as "Swim".
                trace.Add(string.Join(",", (Time.realtimeSinceStartup - began).ToString("F3", CultureInfo.InvariantCulture), orca.Data.GetInt("BA_orca_slot"), position.x.ToString("F3", CultureInfo.InvariantCulture), position.y.ToString("F3", CultureInfo.InvariantCulture), position.z.ToString("F3", CultureInfo.InvariantCulture), orca.Speed.ToString("F3", CultureInfo.InvariantCulture), orca.Attacking ? orca.Attack.ToString() : "Swim", orca.AttackAge.ToString("F3", CultureInfo.InvariantCulture), orca.Hits, seal != null ? seal.GetHealth() : 0f));
            }
            // Because frame is incremented after the parity test, every other tick is captured
            // with odd names: 0001, 0003 and so on. When the seal is gone the camera follows
            // pod[0].
            if (frame++ % 2 == 0) { var subject = seal != null ? seal.transform.position : pod[0].transform.position; var capturedFrame = "orca-hunt/" + frame.ToString("D4") + ".jpg"; frames.Add(capturedFrame + "," + (Time.realtimeSinceStartup - began).ToString("F4", CultureInfo.InvariantCulture)); capture.Still(capturedFrame, subject, new Vector3(16, 7, 18), 10f); }
            // Ends early once the seal is destroyed, dead or has no health left.
            if (seal == null || seal.IsDead() || seal.GetHealth() <= 0f) break;
            yield return new WaitForSecondsRealtime(0.15f);
        }
        File.WriteAllLines(Path.Combine(root, "orca-hunt-trace.csv"), trace);
        File.WriteAllLines(Path.Combine(root, "orca-hunt-frames.csv"), frames);
        log.LogInfo("[ORCA HUNT RESULT] hits=" + pod.Sum(o => o.Hits) + " initial=" + initial + " final=" + (seal != null ? seal.GetHealth() : 0f) + " nearest=" + nearest + " concurrent=" + maxConcurrent);
        // Passes if the pod landed any hit and the seal either vanished or lost health.
        check(pod.Sum(o => o.Hits) > 0 && (seal == null || seal.GetHealth() < initial), "Unscripted pod pursues and damages a moving native seal");
        check(maxConcurrent <= 1, "Only one member enters a damaging attack at a time");
        foreach (var orca in pod) if (orca != null) orca.View.Destroy();
        if (seal != null) seal.m_nview.Destroy();
        // Gives the destroy calls one frame to take effect before the mechanics audit starts at
        // this site.
        yield return null;
        log.LogInfo("[ORCA AUDIT PASS] Initial native hunt verified");
        var combat = OrcaMechanicsAudit.Run(root, player, site, log);
        while (combat.MoveNext()) yield return combat.Current;
    }
}
