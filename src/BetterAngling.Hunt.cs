/*
 * Adds a compass-and-flames instrument to a ship and repositions one rain follower. HuntArenaRain
 * intercepts FollowPlayer.LateUpdate so that, during BA_DrownedStorm, the follower in
 * HuntVoyageSky.RainFollower sits on the main camera near the arena centre. HuntVoyageRig.Create
 * builds a compass, a two-ended needle, a stopped particle system and an unlit light under the
 * ship. Show must then be called each frame with a day and a clock. Day 3 swings the needle to the
 * opposite heading, emits blue flames and flashes the light.
 */
using System;
using Newtonsoft.Json;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;

namespace BetterAngling
{
    [HarmonyPatch(typeof(FollowPlayer), "LateUpdate")]
    internal static class HuntArenaRain
    {
        private static bool Prefix(FollowPlayer __instance)
        {
            // Any other follower, or any other applied setting, falls through to the normal
            // LateUpdate.
            if (__instance != HuntVoyageSky.RainFollower || HuntVoyageSky.Applied != "BA_DrownedStorm")
                return true;
            Camera witness = Utils.GetMainCamera();
            // 90000 is 300 squared, so the override applies only within 300 m of
            // EternalHuntArena.Center; with no main camera the original code runs.
            if (witness == null || (witness.transform.position - EternalHuntArena.Center).sqrMagnitude >= 90000f)
                return true;
            __instance.transform.position = witness.transform.position;
            // Returning false makes Harmony skip the original LateUpdate for this frame.
            return false;
        }
    }

    internal sealed class HuntVoyageRig : MonoBehaviour
    {
        private Material brass;
        private Material iron;
        private Material glow;
        private Transform needle;
        private ParticleSystem flames;
        private Light sheetLightning;
        private bool burning;
        /// <summary>
        /// Carries unspent frame time so flames are emitted in fixed 0.045 s bursts regardless of
        /// frame rate.
        /// </summary>
        private float emissionTime;
        internal bool Burning => burning;
        internal Transform Needle => needle;
        internal static HuntVoyageRig Create(Ship ship)
        {
            GameObject instrument = new GameObject("The Pequod's weather glass");
            // Parenting with worldPositionStays false gives the instrument the ship's axes, which
            // Show relies on when it subtracts the ship's yaw.
            instrument.transform.SetParent(ship.transform, false);
            HuntVoyageRig rig = instrument.AddComponent<HuntVoyageRig>();
            rig.brass = MobyArenaVisual.Surface(new Color(0.54f, 0.38f, 0.16f));
            rig.iron = MobyArenaVisual.Surface(new Color(0.14f, 0.16f, 0.17f));
            Vector3 center = instrument.transform.TransformPoint(PequodShipArt.CompassPoint);
            rig.Part("Ship's compass", PrimitiveType.Cylinder, instrument.transform, new Vector3(0.41f, 0.025f, 0.41f), rig.brass).position = center;
            rig.needle = new GameObject("Lodestone pivot").transform;
            rig.needle.SetParent(instrument.transform, false);
            rig.needle.position = center + ship.transform.up * 0.045f;
            rig.Part("Dark end of needle", PrimitiveType.Cube, rig.needle, new Vector3(0.035f, 0.018f, 0.16f), rig.iron).localPosition = Vector3.forward * 0.072f;
            rig.Part("Brass end of needle", PrimitiveType.Cube, rig.needle, new Vector3(0.027f, 0.015f, 0.14f), rig.brass).localPosition = Vector3.back * 0.065f;
            GameObject fire = new GameObject("St Elmo's fire");
            fire.transform.SetParent(instrument.transform, false);
            rig.flames = fire.AddComponent<ParticleSystem>();
            // Emission and shape are disabled below, so the only particles are those Show emits by
            // hand; local simulation keeps them moving with the ship.
            rig.flames.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = rig.flames.main;
            main.playOnAwake = false;
            main.maxParticles = 80;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            ParticleSystem.EmissionModule emission = rig.flames.emission;
            emission.enabled = false;
            ParticleSystem.ShapeModule shape = rig.flames.shape;
            shape.enabled = false;
            ParticleSystem.ColorOverLifetimeModule colour = rig.flames.colorOverLifetime;
            colour.enabled = true;
            // Particles fade from white to deep blue and from 0.9 alpha to clear, while the size
            // curve shrinks them linearly to nothing.
            Gradient gradient = new Gradient();
            gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(0.16f, 0.31f, 1f), 1f) }, new[] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0f, 1f) });
            colour.color = gradient;
            ParticleSystem.SizeOverLifetimeModule size = rig.flames.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0f));
            // Shader.Find returns null for a missing shader, so the sprite shader is the fallback.
            rig.glow = new Material(Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Sprites/Default"));
            ParticleSystemRenderer renderer = fire.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = rig.glow;
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.lengthScale = 1.6f;
            renderer.velocityScale = 0.17f;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            rig.sheetLightning = fire.AddComponent<Light>();
            rig.sheetLightning.shadows = LightShadows.None;
            rig.sheetLightning.range = 30f;
            rig.sheetLightning.color = new Color(0.42f, 0.66f, 1f);
            rig.sheetLightning.intensity = 0f;
            return rig;
        }
        private Transform Part(string name, PrimitiveType type, Transform parent, Vector3 scale, Material material)
        {
            GameObject part = GameObject.CreatePrimitive(type);
            part.name = name;
            part.transform.SetParent(parent, false);
            part.transform.localScale = scale;
            Collider collider = part.GetComponent<Collider>();
            // Destroy is deferred to the end of the frame, so the collider is disabled first to
            // stop it acting until then.
            collider.enabled = false;
            UnityEngine.Object.Destroy(collider);
            part.GetComponent<Renderer>().sharedMaterial = material;
            return part.transform;
        }
        internal void Show(int day, float clock)
        {
            Transform ship = transform.parent;
            // The needle's parent shares the ship's rotation, so subtracting the ship's yaw holds
            // the needle at world yaw 0, or 180 on day 3, turning at most 95 degrees per second.
            float target = (day == 3 ? 180f : 0f) - ship.eulerAngles.y;
            needle.localRotation = Quaternion.RotateTowards(needle.localRotation, Quaternion.Euler(0f, target, 0f), Time.deltaTime * 95f);
            burning = day == 3;
            if (!burning)
            {
                sheetLightning.intensity = 0f;
                return;
            }
            if (!flames.isPlaying) flames.Play();
            // Capping frame time at 0.15 s means a long frame runs at most four bursts, counting
            // up to 0.045 s carried over.
            emissionTime += Mathf.Min(Time.deltaTime, 0.15f);
            while (emissionTime >= 0.045f)
            {
                emissionTime -= 0.045f;
                for (int side = -1; side <= 1; side += 2)
                {
                    // Each burst emits one particle per side; lift swings 0 to 1 with the sides
                    // out of phase, moving each source from the low outer point (±2.2, 1.2, 2) to
                    // the high inner point (±0.16, 4.5, 0).
                    float lift = 0.5f + 0.5f * Mathf.Sin(clock * 5.1f + side * 2.1f);
                    Vector3 source = Vector3.Lerp(new Vector3(side * 2.2f, 1.2f, 2f), new Vector3(side * 0.16f, 4.5f, 0f), lift);
                    ParticleSystem.EmitParams blue = new ParticleSystem.EmitParams { position = source, velocity = new Vector3(0.18f * side, 1.8f, 0.1f), startColor = (Color32)new Color(0.34f, 0.85f, 1f), startLifetime = 0.52f, startSize = 0.15f };
                    flames.Emit(blue, 1);
                }
            }
            float pulse = Mathf.Repeat(clock, 11f);
            // Every 11 s of clock the light flashes: 5.7 at pulse 0, 3.2 at 0.125 s, then a steady
            // 0.7 from 0.25 s on.
            sheetLightning.intensity = .7f + 5f * (1f - Mathf.Clamp01(pulse / 0.25f));
        }
        private void OnDestroy()
        {
            // Destroys the three materials whose references Create stored on the rig.
            UnityEngine.Object.Destroy(brass); UnityEngine.Object.Destroy(iron); UnityEngine.Object.Destroy(glow);
        }
    }
}
