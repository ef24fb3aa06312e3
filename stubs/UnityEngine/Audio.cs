// Stand-in for UnityEngine's audio: AudioClip holds its samples for real; AudioSource keeps its settings and a play clock (nothing is heard).
using System;
using System.Collections.Generic;
using UnityEngine.Audio;
namespace UnityEngine
{
public enum AudioRolloffMode { Logarithmic, Linear, Custom }
public static class AudioSettings
{
    // The audio clock follows the engine's unscaled time.
    public static double dspTime => Time.unscaledTime;
    public static int outputSampleRate { get; set; } = 48000;
}
public sealed class AudioClip : Object
{
    float[] data = new float[0];
    public int samples { get; private set; }
    public int channels { get; private set; }
    public int frequency { get; private set; }
    public float length => frequency > 0 ? samples / (float)frequency : 0f;
    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
    {
        if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
        if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
        if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
        return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
    }
    // Interleaved samples; offsetSamples counts frames, and data past the clip's end wraps to its start, as in Unity.
    public bool SetData(float[] data, int offsetSamples)
    {
        if (data == null || offsetSamples < 0 || offsetSamples >= samples) return false;
        int start = offsetSamples * channels;
        for (int i = 0; i < data.Length; i++) this.data[(start + i) % this.data.Length] = data[i];
        return true;
    }
}
public sealed class AudioSource : Behaviour
{
    public AudioClip clip { get; set; }
    public AudioMixerGroup outputAudioMixerGroup { get; set; }
    public float volume { get; set; } = 1f;
    public float pitch { get; set; } = 1f;
    public bool loop { get; set; }
    public bool mute { get; set; }
    public bool playOnAwake { get; set; } = true;
    public float spatialBlend { get; set; }
    public float spread { get; set; }
    public float dopplerLevel { get; set; } = 1f;
    public float minDistance { get; set; } = 1f;
    public float maxDistance { get; set; } = 500f;
    public AudioRolloffMode rolloffMode { get; set; }
    public int priority { get; set; } = 128;
    public bool bypassReverbZones { get; set; }
    // The play clock: playing from clip time `offset` since dspTime `start` (a later start is a scheduled play).
    bool playing, paused; double start; float offset, pausedAt;
    [NonSerialized] public readonly List<(AudioClip clip, float volumeScale, double start)> oneShots = new List<(AudioClip, float, double)>();
    float Elapsed => paused ? pausedAt : offset + (float)Math.Max(0.0, AudioSettings.dspTime - start) * Math.Abs(pitch);
    bool Running => playing && clip != null && (loop || Elapsed < clip.length);
    public bool isPlaying
    {
        get
        {
            if (!enabled || !gameObject.activeInHierarchy) return false;
            double now = AudioSettings.dspTime; oneShots.RemoveAll(s => s.clip == null || now - s.start >= s.clip.length / Math.Max(Math.Abs(pitch), 1e-6f));
            return (Running && !paused) || oneShots.Count > 0;
        }
    }
    public float time
    {
        get { if (!Running) return paused && clip != null ? pausedAt % Math.Max(clip.length, 1e-6f) : offset; float e = Elapsed; return loop && clip.length > 0f ? e % clip.length : e; }
        set { offset = Math.Max(0f, value); pausedAt = offset; start = AudioSettings.dspTime; }
    }
    public int timeSamples { get => clip != null ? (int)(time * clip.frequency) : 0; set => time = clip != null && clip.frequency > 0 ? value / (float)clip.frequency : 0f; }
    public void Play() { if (playing) offset = 0f; Start(AudioSettings.dspTime); }
    void Start(double at) { playing = true; paused = false; start = at; if (clip != null && offset >= clip.length) offset = 0f; }
    public void Play(ulong delay) => PlayDelayed(delay / 44100f);
    public void PlayDelayed(float delay) { if (playing) offset = 0f; Start(AudioSettings.dspTime + Math.Max(0f, delay)); }
    public void PlayScheduled(double time) => Start(Math.Max(time, AudioSettings.dspTime));
    public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
    public void PlayOneShot(AudioClip clip, float volumeScale) { if (clip != null) oneShots.Add((clip, volumeScale, AudioSettings.dspTime)); }
    public void Stop() { playing = paused = false; offset = pausedAt = 0f; oneShots.Clear(); }
    public void Pause() { if (!Running) return; pausedAt = Elapsed; paused = true; }
    public static void PlayClipAtPoint(AudioClip clip, Vector3 position) => PlayClipAtPoint(clip, position, 1f);
    // As Unity does: a temporary "One shot audio" object that plays the clip in 3D and is destroyed when it ends.
    public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
    {
        if (clip == null) return;
        var go = new GameObject("One shot audio"); go.transform.position = position;
        var s = go.AddComponent<AudioSource>(); s.clip = clip; s.spatialBlend = 1f; s.volume = volume; s.Play();
        // The object is destroyed after clip.length seconds whatever Time.timeScale is; Unity
        // multiplies that delay by Time.timeScale, using at least 0.01.
        Object.Destroy(go, clip.length);
    }
}
}
