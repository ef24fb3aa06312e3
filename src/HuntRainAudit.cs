/*
 * Coroutine that checks the hunt storm's rain follower puts rain drops in front of the deck
 * camera, then checks that a return home puts the ordinary follower back. It first confirms the
 * follower exists while the "BA_DrownedStorm" sky is applied. It then counts near drops in view
 * and saves two comparison stills, one with the rain renderer and one without. Next it requests
 * the return and waits for EternalHunt's Recovery to clear. Any failed condition throws
 * InvalidOperationException; success ends with a single pass log line.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace BetterAngling;

internal static class HuntRainAudit
{
    internal static IEnumerator Run(string saves, ManualLogSource log)
    {
        // The real-time wait is not scaled by Time.timeScale; the end-of-frame yield lets the
        // camera and particles finish updating before they are read.
        yield return new WaitForSecondsRealtime(4f);
        yield return new WaitForEndOfFrame();
        Camera c = GameCamera.instance.m_camera;
        FollowPlayer rain = HuntVoyageSky.RainFollower;
        if (
            rain == null
            || HuntVoyageSky.Applied != "BA_DrownedStorm"
        )
        {
            throw new InvalidOperationException(
                "No native rain follower in the hunt storm."
            );
        }
        // Single throws unless exactly one child particle system renders with a material named
        // "rain_drops".
        ParticleSystem rays = rain
            .GetComponentsInChildren<ParticleSystem>()
            .Single(ps =>
                ps.GetComponent<ParticleSystemRenderer>()
                    .sharedMaterial?.name == "rain_drops"
            );
        // The buffer is sized to maxParticles so GetParticles can copy every live drop; only the
        // first count entries are filled.
        var drops = new ParticleSystem.Particle[rays.main.maxParticles];
        int count = rays.GetParticles(drops);
        int visible = 0;
        ParticleSystem.MainModule main = rays.main;
        // Local space maps through the system's own transform; otherwise customSimulationSpace is
        // used, and when it is null the positions are taken as world coordinates.
        Transform space = main.simulationSpace == ParticleSystemSimulationSpace.Local
            ? rays.transform
            : main.customSimulationSpace;
        for (int i = 0; i < count; i++)
        {
            Vector3 p = space != null
                ? space.TransformPoint(drops[i].position)
                : drops[i].position;
            // Viewport x and y run 0 to 1 across the frame and z is the distance in front of the
            // camera, so a drop 10 units straight ahead reads (0.5, 0.5, 10) and counts, while one
            // 40 units away does not.
            Vector3 view = c.WorldToViewportPoint(p);
            if (
                view.z > c.nearClipPlane
                && view.z < 35f
                && view.x > 0f
                && view.x < 1f
                && view.y > 0f
                && view.y < 1f
            )
            {
                visible++;
            }
        }
        log.LogInfo(
            $"[HUNT RAIN] deck camera Y={c.transform.position.y}, emitter Y={rays.transform.position.y}, native ceiling={rain.m_maxYPos}, near drops in view={visible}/{count}"
        );
        // Passing needs at least 5 near drops and the follower within 2 units of camera height;
        // camera Y 32 with follower Y 29.5 differs by 2.5 and fails.
        if (
            visible < 5
            || Mathf.Abs(c.transform.position.y - rain.transform.position.y) > 2f
        )
        {
            throw new InvalidOperationException(
                "Native rain has not reached the deck camera."
            );
        }
        Vector3 forward = c.transform.forward;
        using (
            var side = new SquidCapture(
                Path.GetDirectoryName(saves),
                false,
                false
            )
        )
        {
            // Both stills use the same point 10 units ahead, offset and value 10, so the two
            // images differ only in whether the rain renderer draws.
            Vector3 mark = c.transform.position + forward * 10f;
            side.Still("rain-on-deck.png", mark, -forward * 10f, 10f);
            ParticleSystemRenderer r = rays.GetComponent<ParticleSystemRenderer>();
            bool enabled = r.enabled;
            // The finally block restores the renderer's previous enabled state even if the second
            // capture throws.
            try
            {
                r.enabled = false;
                side.Still(
                    "without-near-rain.png",
                    mark,
                    -forward * 10f,
                    10f
                );
            }
            finally
            {
                r.enabled = enabled;
            }
        }
        EternalHunt.Instance.RequestReturn();
        // Each frame is polled for up to 75 real seconds; on timeout the loop just ends and the
        // check below reports the failure.
        float deadline = Time.realtimeSinceStartup + 75f;
        while (
            EternalHunt.Instance.Recovery is not null
            && Time.realtimeSinceStartup < deadline
        )
        {
            yield return null;
        }
        yield return new WaitForEndOfFrame();
        // Restoration requires recovery to have finished, the storm sky to be gone, and the
        // follower at or below its native ceiling, allowing 0.1 units of slack.
        if (
            EternalHunt.Instance.Recovery is not null
            || HuntVoyageSky.Applied == "BA_DrownedStorm"
            || rain.transform.position.y > rain.m_maxYPos + 0.1f
        )
        {
            throw new InvalidOperationException(
                "Home return did not restore the ordinary rain follower."
            );
        }
        log.LogInfo(
            "[HUNT RAIN PASS] Deck precipitation and ordinary follower after return verified."
        );
    }
}
