/*
 * Spawns the whale prefab 35 units to the ship's right, just below the water, then disables its
 * behaviour and freezes its body. For 3.8 real seconds it drives the rig through a ram animation,
 * reads every particle system each frame to track the peak particle count and the highest particle
 * above the water, and saves a still every quarter second. It throws unless the spout reached 60
 * particles and 6 units of height. It then sinks the whale 10 units, animates it again and throws
 * if any particle exists.
 */
using BepInEx.Logging;
using Jotunn.Managers;
using System.Linq;
using UnityEngine;

namespace BetterAngling;

internal static class WhaleSpoutAudit
{
    internal static System.Collections.IEnumerator Run(string root, Ship ship, ManualLogSource log)
    {
        // Fixing the debug time and environment keeps the lighting the same in every captured
        // still.
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = .5f;
        EnvMan.instance.m_debugEnv = "Clear";
        var site = ship.transform.position + Vector3.right * 35;
        WaterVolume volume = null;
        float surface = Floating.GetWaterLevel(site, ref volume);
        // The first test spawns 0.9 units below the sampled water level, and the submerged test
        // later uses 10 units.
        site.y = surface - .9f;
        var whale = Object.Instantiate(PrefabManager.Instance.GetPrefab("BetterAngling_GiantWhale"), site, Quaternion.identity)
            .GetComponent<MarineCreature>();
        // Waiting one frame lets the spawned object initialise before its component is disabled
        // and its body constrained.
        yield return null;
        whale.enabled = false;
        whale.Character.m_body.constraints = RigidbodyConstraints.FreezeAll;
        var visual = whale.GetComponent<MarineVisual>();
        visual.AuditPose = true;
        var particles = whale.GetComponentsInChildren<ParticleSystem>();
        float start = Time.realtimeSinceStartup, peak = 0, nextFrame = 0;
        int frame = 0, maxCount = 0;
        // GetParticles copies at most 256 particles per system, so count and peak only cover that
        // many from each.
        var buffer = new ParticleSystem.Particle[256];
        using (var capture = new SquidCapture(root, false))
        {
            while (Time.realtimeSinceStartup - start < 3.8f)
            {
                float t = Time.realtimeSinceStartup - start;
                visual.WhaleRig.Animate(t, Time.deltaTime, WhaleAttack.Ram, -10, 0, 0, 0, -10, 0, t);
                int count = 0;
                foreach (var system in particles)
                {
                    int visible = system.GetParticles(buffer);
                    count += visible;
                    // Height is measured against the surface sampled at spawn, not against the
                    // water level at that moment.
                    for (int i = 0; i < visible; ++i) peak = Mathf.Max(peak, buffer[i].position.y - surface);
                }
                maxCount = Mathf.Max(maxCount, count);
                if (t >= nextFrame)
                {
                    nextFrame = t + .25f;
                    capture.Still($"whale-spout/{frame++:D3}.jpg", site + Vector3.up * 3,
                        new Vector3(23, 8, 20), 10);
                }
                yield return null;
            }
        }
        if (maxCount < 60 || peak < 6) throw new System.Exception($"Whale spout too small: count={maxCount} height={peak}");
        // Clearing first means any particle found after the submerged loop must come from new
        // emission.
        foreach (var system in particles) system.Clear();
        site.y = surface - 10;
        whale.transform.position = site;
        whale.Character.m_body.position = site;
        // Fifteen 0.1 second steps give 1.5 real seconds of ram animation underwater.
        for (int i = 0; i < 15; ++i)
        {
            visual.WhaleRig.Animate(i * .1f, .1f, WhaleAttack.Ram, -10, 0, 0, 0, -10, 0, i * .1f);
            yield return new WaitForSecondsRealtime(.1f);
        }
        if (particles.Any(p => p.particleCount > 0)) throw new System.Exception("Submerged whale emitted breath");
        log.LogInfo($"[SPOUT PASS] Soft jet/mist height={peak}m above water; peak particles={maxCount}; zero underwater emission");
        whale.View.Destroy();
    }
}
