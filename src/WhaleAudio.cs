/*
 * Strips the whale prefab of its native sounds and replaces them with clips rendered in code, cued
 * by networked timestamps. PreparePrefab runs once on the prefab: it saves a mixer group from the
 * native effects, empties or filters the sound-bearing effect lists, disables child audio sources
 * and pre-renders every cue outside batch mode. Each whale instance then polls its ZDO for one
 * stamp per channel each frame. When that channel's cursor accepts a new stamp, the channel and
 * the current attack choose a cue, which plays through a small pool of 3D sources. Clips and the
 * mixer are shared statically until DisposeClips clears them.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Audio;

namespace BetterAngling;

// Replaces the whale prefab's native sounds with locally rendered clips, played when the
// networked cue stamps change.
internal sealed class WhaleAudio : MonoBehaviour
{
    /// <summary>
    /// The index of each key is its channel number: Update maps channels 1 to 6 to cues by
    /// position, and Played uses the same indices.
    /// </summary>
    private static readonly string[] Keys =
    {
        "BA_whale_awareness", "BA_whale_attackStart", "BA_whale_impact", "BA_whale_blow",
        "BA_whale_dive", "BA_whale_hurt", "BA_marine_struggle"
    };
    private static readonly Dictionary<WhaleSound, AudioClip> Clips = new Dictionary<WhaleSound, AudioClip>();
    private static ConfigEntry<bool> _enabled;
    private static ConfigEntry<float> _volume;
    private static AudioMixerGroup _mixer;
    private MarineCreature _creature;
    private SquidSoundCursor[] _cursors;
    /// <summary>
    /// Six sources serve seven channels in round-robin, so a new sound can take over a source that
    /// is still playing.
    /// </summary>
    private readonly AudioSource[] _sources = new AudioSource[6];
    private int _voice;
    internal readonly int[] Played = new int[7];

    internal static float EffectVolume => _enabled?.Value == true ? _volume.Value : 0f;

    internal static void Configure(ConfigFile config)
    {
        _enabled = config.Bind("Whale audio", "Enabled", true, "Local original whale clicks, warning buzzes, contact foley and breath/water sounds.");
        _volume = config.Bind("Whale audio", "Volume", 0.85f, new ConfigDescription("Whale effect volume, also controlled by the native master and SFX sliders.", new AcceptableValueRange<float>(0f, 1f)));
    }

    internal static void PreparePrefab(GameObject prefab)
    {
        MonsterAI monster = prefab.GetComponent<MonsterAI>();
        // This must run before the three lists are replaced below, or no source is left to read
        // the group from. If none is found, Play falls back to the master mixer's SFX group.
        _mixer = new[] { monster.m_idleSound, monster.m_alertedEffects, monster.m_wakeupEffects }
            .Where(e => e?.m_effectPrefabs != null).SelectMany(e => e.m_effectPrefabs).Where(e => e.m_prefab != null)
            .SelectMany(e => e.m_prefab.GetComponentsInChildren<AudioSource>(true)).Select(s => s.outputAudioMixerGroup)
            .FirstOrDefault(m => m != null);
        monster.m_idleSound = new EffectList();
        monster.m_alertedEffects = new EffectList();
        monster.m_wakeupEffects = new EffectList();
        Character character = prefab.GetComponent<Character>();
        character.m_hitEffects = Silent(character.m_hitEffects);
        character.m_critHitEffects = Silent(character.m_critHitEffects);
        character.m_backstabHitEffects = Silent(character.m_backstabHitEffects);
        foreach (AudioSource source in prefab.GetComponentsInChildren<AudioSource>(true)) { source.playOnAwake = false; source.enabled = false; }
        if (!Application.isBatchMode)
            foreach (WhaleSound cue in System.Enum.GetValues(typeof(WhaleSound))) Clip(cue);
    }

    /// <summary>
    /// Keeps entries with no prefab or with no AudioSource in the prefab, so visual hit effects
    /// survive. A null list becomes an empty one.
    /// </summary>
    private static EffectList Silent(EffectList effects) => new EffectList
    {
        m_effectPrefabs = (effects?.m_effectPrefabs ?? new EffectList.EffectData[0])
            .Where(p => p.m_prefab == null || p.m_prefab.GetComponentsInChildren<AudioSource>(true).Length == 0).ToArray()
    };

    internal static AudioClip Clip(WhaleSound cue)
    {
        // The cast makes this Unity's destroyed-object check, so a destroyed clip is rendered
        // again.
        if (Clips.TryGetValue(cue, out AudioClip clip) && (Object)clip != (Object)null) return clip;
        float[] samples = WhaleSoundDesign.Render(cue);
        // Mono at 44100 Hz, one frame per rendered sample.
        clip = AudioClip.Create("BA_Whale_" + cue, samples.Length, 1, 44100, false);
        clip.SetData(samples, 0);
        Clips[cue] = clip;
        return clip;
    }

    private void Awake() { _creature = GetComponent<MarineCreature>(); Prime(); }

    private void Prime()
    {
        // With no ZDO yet, _cursors stays null and Update calls Prime again on every frame until
        // the data appears.
        if (_creature?.Data != null)
            _cursors = Keys.Select(k => new SquidSoundCursor(_creature.Data.GetLong(k, 0L))).ToArray();
    }

    private void Update()
    {
        if (Application.isBatchMode || _creature?.Data == null || ZNet.instance == null) return;
        if (_cursors == null) { Prime(); return; }
        ZDO zdo = _creature.Data;
        long now = ZNet.instance.GetTime().Ticks;
        for (int c = 0; c < Keys.Length; c++)
        {
            long stamp = zdo.GetLong(Keys[c], 0L);
            // The mute, death and 140 m range checks run only after Consume has seen the stamp.
            if (!_cursors[c].Consume(stamp, now)) continue;
            if (_enabled?.Value != true || _volume.Value <= 0f || _creature.Character.IsDead()
                || Player.m_localPlayer == null || Vector3.Distance(Player.m_localPlayer.transform.position, transform.position) > 140f) continue;
            WhaleAttack attack = _creature.WhaleAttackValue;
            // Channel 1 with a Tail attack gives TailLift, and channel 2 with a Ram gives
            // RamImpact. A Bite, or any other attack, gives JawOpen or BiteImpact, and channel 0
            // gives Awareness.
            WhaleSound cue = c == 1 ? (attack == WhaleAttack.Breach || attack == WhaleAttack.Ram ? WhaleSound.Charge : attack == WhaleAttack.Tail ? WhaleSound.TailLift : WhaleSound.JawOpen)
                : c == 2 ? (attack == WhaleAttack.Breach ? WhaleSound.BreachImpact : attack == WhaleAttack.Ram ? WhaleSound.RamImpact : attack == WhaleAttack.Tail ? WhaleSound.TailImpact : WhaleSound.BiteImpact)
                : c == 3 ? WhaleSound.Breath : c == 4 ? WhaleSound.Dive : c == 5 ? WhaleSound.Hurt : c == 6 ? WhaleSound.Struggle : WhaleSound.Awareness;
            // An impact plays at the networked impact point, defaulting to the whale's position.
            // Every other cue plays at the blowhole.
            Vector3 point = c == 2 ? zdo.GetVec3("BA_whale_impactPoint", transform.position) : _creature.WhaleBlowholeWorld;
            if (c == 3)
            {
                WaterVolume water = null;
                // A breath plays only when the blowhole is at least 8 cm above a finite water
                // level.
                if (!WhaleMotion.BreathAboveWater(point.y, Floating.GetWaterLevel(point, ref water))) continue;
            }
            Play(c, cue, point, stamp);
            if (c == 1 && attack == WhaleAttack.Breach) EncounterBells.Play(gameObject, point, _mixer, _volume.Value, stamp);
        }
    }

    private void Play(int channel, WhaleSound cue, Vector3 point, long stamp)
    {
        // For example, the seventh call, with _voice at 6, reuses slot 0.
        int slot = _voice++ % _sources.Length;
        AudioSource source = _sources[slot];
        if (source == null)
        {
            var holder = new GameObject("Whale sound");
            holder.transform.SetParent(transform, false);
            source = holder.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = false;
            source.spatialBlend = 1f;
            source.dopplerLevel = 0f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 22f;
            source.maxDistance = 150f;
            source.priority = 85;
            _sources[slot] = source;
        }
        if (_mixer == null && AudioMan.instance != null) _mixer = AudioMan.instance.m_masterMixer.FindMatchingGroups("SFX").FirstOrDefault();
        // A breach impact is heard from 55 to 200 m at priority 30, other impacts from 45 to 180 m
        // at priority 45, and all other cues from 22 to 150 m at priority 85.
        bool big = cue == WhaleSound.BreachImpact, impact = big || cue == WhaleSound.RamImpact || cue == WhaleSound.TailImpact;
        source.minDistance = big ? 55 : impact ? 45 : 22;
        source.maxDistance = big ? 200 : impact ? 180 : 150;
        source.spatialBlend = big ? 0.85f : impact ? 0.9f : 1f;
        source.priority = big ? 30 : impact ? 45 : 85;
        source.outputAudioMixerGroup = _mixer;
        source.transform.position = point;
        source.clip = Clip(cue);
        source.pitch = 1f;
        // Awareness is quieter: at the default volume 0.85 it plays at 0.85 × 0.85 ≈ 0.72.
        source.volume = _volume.Value * (channel == 0 ? 0.85f : 1f);
        source.Play();
        Played[channel]++;
    }

    internal static void DisposeClips()
    {
        // After this, the next Clip call renders a fresh clip, and Play finds the SFX group again.
        foreach (AudioClip clip in Clips.Values) if (clip != null) Destroy(clip);
        Clips.Clear();
        _mixer = null;
    }
}
