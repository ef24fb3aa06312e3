/*
 * Records the audio reaching the active AudioListener and saves it as a 16-bit PCM WAV file with a
 * text report. Begin attaches the component to the first active listener, but only when
 * WorldAudit.Requested is set. Unity's audio thread then calls OnAudioFilterRead, which copies
 * each block under the lock. Finish stops recording, snapshots the blocks, writes the report and
 * writes the WAV only if the audio was nonzero. It then destroys the component, and OnDestroy
 * restores any music volume that AuditionMusic changed.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BetterAngling;

// Listener-side actual game-output recording: isolated Valheim/Unity audio only, no desktop/microphone.
internal sealed class GameMixCapture : MonoBehaviour
{
    private readonly object _gate = new();
    private readonly List<float[]> _blocks = [];
    private bool _recording;
    private float? savedMusicGain;
    private int _rate, _channels, _samples;
    internal float StartRealtime;
    /// <summary>
    /// Seconds equal interleaved samples divided by channels times rate. For example, 96000 samples
    /// in stereo at 48000 Hz gives 1.0. Returns 0 before any block arrives.
    /// </summary>
    internal double RecordedSeconds { get { lock (_gate) return _channels == 0 ? 0.0 : (double)_samples / (_channels * _rate); } }
    internal void AuditionMusic()
    {
        // The previous gain is kept so OnDestroy can put it back.
        savedMusicGain = MusicMan.m_masterMusicVolume;
        MusicMan.m_masterMusicVolume = PlatformPrefs.GetFloat("MasterVolume", 1f);
    }
    private void OnDestroy() { if (savedMusicGain.HasValue) MusicMan.m_masterMusicVolume = savedMusicGain.Value; }
    internal static GameMixCapture Begin()
    {
        if (!WorldAudit.Requested) return null;
        AudioListener l = Object.FindObjectsByType<AudioListener>(FindObjectsSortMode.None).FirstOrDefault(a => a.isActiveAndEnabled);
        if (l == null) return null;
        GameMixCapture c = l.gameObject.AddComponent<GameMixCapture>();
        c._rate = AudioSettings.outputSampleRate; c.StartRealtime = Time.realtimeSinceStartup; c._recording = true;
        return c;
    }
    private void OnAudioFilterRead(float[] samples, int channels)
    {
        // The cap is checked before each block is added, so about 300 seconds are kept. At 48000
        // Hz stereo the cap is 28,800,000 samples.
        lock (_gate) if (_recording && _samples <= _rate * channels * 300)
        {
            _channels = channels; _blocks.Add((float[])samples.Clone()); _samples += samples.Length;
        }
    }
    internal void Finish(string folder)
    {
        float[][] b; int channels; lock (_gate) { _recording = false; b = _blocks.ToArray(); channels = _channels; }
        Directory.CreateDirectory(folder);
        float peak = 0; int clips = 0; foreach (var x in b) foreach (var v in x) { peak = Mathf.Max(peak, Mathf.Abs(v)); if (Mathf.Abs(v) > 1) clips++; }
        List<string> report = ["Actual isolated Valheim listener audio, unmodified PCM16 capture. No desktop or microphone audio.", "Start realtime=" + StartRealtime + "; sample rate=" + _rate + "; channels=" + channels + "; samples=" + _samples + "; peak=" + peak + "; samples exceeding PCM range=" + clips];
        if (_samples == 0 || peak < .00001f) report.Add("UNAVAILABLE: listener did not supply audible output. Do not present this as an audible game recording.");
        else using (var f = File.Create(Path.Combine(folder, "game-mix.wav"))) using (var w = new BinaryWriter(f))
        {
            w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size is the 36 header bytes after this field plus 2 bytes per sample.
            w.Write(36 + _samples * 2);
            w.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16);
            w.Write((short)1);
            w.Write((short)channels);
            w.Write(_rate);
            // Byte rate, for example 48000 × 2 × 2 = 192000.
            w.Write(_rate * channels * 2);
            w.Write((short)(channels * 2));
            w.Write((short)16);
            w.Write(System.Text.Encoding.ASCII.GetBytes("data"));
            w.Write(_samples * 2);
            // Each value is clamped to [-1, 1] and then scaled, so 0.5 becomes 16383.
            foreach (var x in b) foreach (var v in x) w.Write((short)(Mathf.Max(-1, Mathf.Min(1, v)) * short.MaxValue));
        }
        File.WriteAllLines(Path.Combine(folder, "game-audio-capture.txt"), report); _blocks.Clear(); Destroy(this);
    }
}
