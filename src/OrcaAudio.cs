/*
 * Plays orca cues and spray effects from values in each orca's synced data. Update polls six long
 * keys and treats a rise in any of them as a new event. It sprays particles for breath, impact and
 * splash, then plays the cue through a pool of four spatial sources. Clips are rendered once per
 * cue into a static cache. Configure must bind the volume before anything plays. Prepare strips
 * the prefab's native sounds. DisposeClips frees the shared clips.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Audio;

namespace BetterAngling
{
    public sealed class OrcaAudio : MonoBehaviour
    {
        /// <summary>
        /// Stays null until Configure runs, and Update plays nothing while it is null.
        /// </summary>
        static ConfigEntry<float> volume;
        /// <summary>
        /// Shared by all orcas: set by Prepare from the prefab's own sounds, else from the SFX
        /// group when a cue plays, and cleared by DisposeClips.
        /// </summary>
        static AudioMixerGroup mixer;
        /// <summary>
        /// Cache of rendered clips shared by every orca; a destroyed clip is rendered again on its
        /// next use.
        /// </summary>
        static readonly Dictionary<OrcaSound, AudioClip> clips = new Dictionary<OrcaSound, AudioClip>();
        /// <summary>
        /// Sources are created when first needed and reused in turn, so one orca has at most four
        /// cues sounding at once.
        /// </summary>
        readonly AudioSource[] sources = new AudioSource[4];
        /// <summary>
        /// A key's index is also its OrcaSound value and its Played slot; index 1 is impact, 2
        /// breath and 5 splash, and Update treats these specially.
        /// </summary>
        static readonly string[] keys = { "BA_orca_warning", "BA_orca_impact", "BA_orca_breath", "BA_orca_hurt", "BA_orca_death", "BA_orca_splash" };
        /// <summary>
        /// The last value read for each key; null until the creature's data exists.
        /// </summary>
        long[] seen;
        OrcaCreature creature;
        int voice;
        internal readonly int[] Played = new int[6];
        internal int BreathParticles;
        ParticleSystem mist;
        Material material;
        Texture2D texture;
        internal static void Configure(ConfigFile c)
        {
            volume = c.Bind("Orca audio", "Volume", .85f, new ConfigDescription("Original northern orca clicks, whistles, breath and impact effects. Native SFX and master sliders also apply.", new AcceptableValueRange<float>(0, 1)));
        }
        internal static void Prepare(GameObject prefab)
        {
            var ai = prefab.GetComponent<MonsterAI>();
            // Takes the first non-null mixer group found on audio sources of the idle, alerted and
            // wakeup effects, before those lists are replaced below.
            mixer = new[] { ai.m_idleSound, ai.m_alertedEffects, ai.m_wakeupEffects }.Where(e => e?.m_effectPrefabs != null)
                .SelectMany(e => e.m_effectPrefabs).Where(e => e.m_prefab)
                .SelectMany(e => e.m_prefab.GetComponentsInChildren<AudioSource>(true)).Select(s => s.outputAudioMixerGroup).FirstOrDefault(x => x);
            ai.m_idleSound = new EffectList();
            ai.m_alertedEffects = new EffectList();
            ai.m_wakeupEffects = new EffectList();
            foreach (var source in prefab.GetComponentsInChildren<AudioSource>(true)) { source.playOnAwake = false; source.enabled = false; }
            var character = prefab.GetComponent<Character>();
            character.m_critHitEffects = new EffectList();
            character.m_backstabHitEffects = new EffectList();
        }
        internal static AudioClip Clip(OrcaSound cue)
        {
            if (clips.TryGetValue(cue, out var clip) && clip) return clip;
            var audio = OrcaSoundDesign.Render(cue);
            // Mono and not streamed, at 24000 samples a second, so a 48000-sample render lasts two
            // seconds.
            clip = AudioClip.Create("Original orca " + cue, audio.Length, 1, 24000, false);
            clip.SetData(audio, 0);
            clips[cue] = clip;
            return clip;
        }
        void Start() { creature = GetComponent<OrcaCreature>(); Prime(); }
        /// <summary>
        /// Records the current values so that events already stored when the orca loads are not
        /// played.
        /// </summary>
        void Prime() { if (creature?.Data != null) seen = keys.Select(k => creature.Data.GetLong(k)).ToArray(); }

        void Update()
        {
            if (Application.isBatchMode || creature?.Data == null) return;
            // If the data was not ready at Start, the first frame with data only primes and plays
            // nothing.
            if (seen == null) { Prime(); return; }
            for (int i = 0; i < keys.Length; i++) {
                long v = creature.Data.GetLong(keys[i]);
                if (v <= seen[i]) continue;
                seen[i] = v;
                // An event more than 20000000 behind OrcaCreature.Stamp is marked seen but not
                // played.
                if (OrcaCreature.Stamp - v > 20000000L) continue;
                var breath = GetComponent<OrcaVisual>()?.Blowhole;
                var at = i == 2 && breath ? breath.position : i == 1 ? creature.Data.GetVec3("BA_orca_impactPoint", transform.position) : transform.position;
                // A breath is skipped when the blowhole is below the water height plus 0.03.
                if (i == 2 && at.y < OrcaWildlife.Water(at) + .03f) continue;
                if (i == 2) Spray(at, true);
                if (i == 1 || i == 5) { at.y = OrcaWildlife.Water(at); Spray(at, false); }
                // Spray has already been shown at this point, so only the sound depends on volume,
                // on a local player existing and on a distance of 150 or less.
                if (volume == null || volume.Value <= 0 || Player.m_localPlayer == null || Vector3.Distance(Player.m_localPlayer.transform.position, at) > 150) continue;
                // The counter cycles through 0 to 3, so a fifth cue reuses source 0 and cuts off
                // its clip.
                int j = voice++ % sources.Length;
                var source = sources[j];
                if (!source) {
                    var sync = new GameObject("Orca spatial sound");
                    sync.transform.SetParent(transform, false);
                    source = sync.AddComponent<AudioSource>();
                    source.playOnAwake = false;
                    source.loop = false;
                    source.dopplerLevel = 0;
                    source.rolloffMode = AudioRolloffMode.Linear;
                    sources[j] = source;
                }
                if (!mixer && AudioMan.instance) mixer = AudioMan.instance.m_masterMixer.FindMatchingGroups("SFX").FirstOrDefault();
                source.outputAudioMixerGroup = mixer;
                source.transform.position = at;
                // Impact and splash keep full volume out to 35 instead of 18, and with linear
                // rolloff every cue fades to silence at 150.
                source.minDistance = i == 1 || i == 5 ? 35 : 18;
                source.maxDistance = 150;
                source.spatialBlend = .95f;
                // Impact has a lower number than the other cues, which Unity treats as a higher
                // priority.
                source.priority = i == 1 ? 45 : 75;
                source.pitch = 1;
                source.volume = volume.Value;
                source.clip = Clip((OrcaSound)i);
                source.Play();
                Played[i]++;
            }
        }
        void Spray(Vector3 origin, bool breath)
        {
            if (!mist) {
                var sync = new GameObject("Original orca spray"); sync.transform.SetParent(transform, false);
                mist = sync.AddComponent<ParticleSystem>(); mist.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = mist.main; main.playOnAwake = false; main.simulationSpace = ParticleSystemSimulationSpace.World; main.maxParticles = 300; main.gravityModifier = .3f;
                // Emission is turned off, so particles appear only from the Emit calls below.
                var emission = mist.emission; emission.enabled = false; var shape = mist.shape; shape.enabled = false;
                texture = new Texture2D(32, 32); var pixels = new Color[1024];
                // Alpha falls off from the centre of a soft disc: the middle pixels have d near
                // 0.04 and alpha near 1, and pixels at d of 1 or more have alpha 0.
                for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++) { var v = new Vector2((x - 15.5f) / 16f, (y - 15.5f) / 16f); float d = v.magnitude; pixels[y * 32 + x] = new Color(.85f, .93f, 1f, Mathf.Pow(Mathf.Clamp01(1 - d * d), 2)); }
                texture.SetPixels(pixels); texture.Apply();
                material = new Material(Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Sprites/Default")) { mainTexture = texture };
                var render = mist.GetComponent<ParticleSystemRenderer>(); render.sharedMaterial = material; render.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; render.receiveShadows = false;
                var color = mist.colorOverLifetime; color.enabled = true;
                var gradient = new Gradient(); gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                    new[] { new GradientAlphaKey(.7f, 0), new GradientAlphaKey(0, 1) }); color.color = gradient;
            }
            int count = breath ? 35 : 90;
            for (int i = 0; i < count; i++) {
                // Steps of about 137.5 degrees (the golden angle) spread the particles evenly
                // around the origin.
                float angle = i * 2.39996f;
                var side = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
                // Breath is a narrow column rising at 4.5. Splash is a ring of radius 0.8 thrown
                // outward at 3.5, with upward speed 2.5 plus 0.5 times i mod 5; for example, i = 3
                // gives 4.0.
                var emit = new ParticleSystem.EmitParams { position = origin + side * (breath ? .08f : .8f), velocity = Vector3.up * (breath ? 4.5f : 2.5f + i % 5 * .5f) + side * (breath ? .45f : 3.5f), startLifetime = breath ? 1.15f : 1.3f, startSize = breath ? .22f : .38f, startColor = Color.white };
                mist.Emit(emit, 1);
                if (breath) BreathParticles++;
            }
        }
        /// <summary>
        /// Only this instance's material and texture are freed here; the shared clips remain until
        /// DisposeClips.
        /// </summary>
        void OnDestroy() { if (material) Destroy(material); if (texture) Destroy(texture); }
        internal static void DisposeClips() { foreach (var clip in clips.Values) if (clip) Destroy(clip); clips.Clear(); mixer = null; }
    }
}
