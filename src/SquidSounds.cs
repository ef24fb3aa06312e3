/*
 * Renders each squid sound variant as a mono float array at 44100 samples per second by adding
 * noise bursts, filtered resonances and squawks into one private double buffer, then Finish
 * removes DC offset, fades the edges and scales the result to a per-variant peak. The noise
 * generator is seeded from the enum value, so each variant renders the same samples every time.
 * SquidSoundCursor screens timestamped sound events so each one plays at most once and only while
 * fresh. SquidTetherRules holds tether constants, a tier-based capacity and a semicolon-separated
 * receipt ledger that keeps at most 32 entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BetterAngling
{
    // Procedural cephalopod signals. Each signal names an ecological message rather than
    // borrowing a bird, mammal or mythic cry.
    internal static class SquidSoundDesign
    {
        internal const int SampleRate = 44100;

        internal static float[] Render(SquidSound sound)
        {
            // ImpactA, ImpactB, Struggle and any other value share the 1.45 second default, which
            // gives 63945 samples.
            double duration = sound == SquidSound.Engage ? 2.4
                : sound == SquidSound.ArmSweep ? 1.25
                : sound == SquidSound.CrushingGrip ? 2.7
                : sound == SquidSound.Retreat ? 2.6 : 1.45;
            // Enum value n gives seed 8173 + 7919n, so value 1 seeds with 16092 and each variant
            // gets its own noise sequence.
            Signal signal = new Signal(duration, 8173u + (uint)sound * 7919u);
            switch (sound)
            {
                case SquidSound.Engage:
                    signal.BeakKnock(0.04, 0.27, 1.12);
                    signal.BeakKnock(0.22, 1.00, 0.82);
                    signal.BeakKnock(0.49, 0.78, 0.94);
                    signal.BeakKnock(0.88, 0.30, 0.76);
                    signal.Water(0.20, 1.60, 0.45, 230.0, 0.06);
                    signal.Water(0.48, 1.35, 0.25, 470.0, 0.04);
                    // ThickenEngagement reshapes the whole buffer, so it must run after every
                    // layer; a layer added later would bypass the saturation and smoothing.
                    signal.ThickenEngagement();
                    break;
                case SquidSound.ArmSweep:
                    signal.Water(0.02, 1.18, 0.65, 1800.0, 0.65);
                    signal.Water(0.32, 0.8, 0.28, 420.0, 0.35);
                    break;
                case SquidSound.ImpactA:
                case SquidSound.ImpactB:
                    // ImpactB lowers resonances and cracks by the 0.86 factor, so the 71 Hz
                    // partial becomes about 61 Hz.
                    double pitch = sound == SquidSound.ImpactA ? 1.0 : 0.86;
                    signal.Water(0.015, 0.9, 0.75, 2400.0, 0.008);
                    signal.Resonate(0.015, 0.62, 0.65, 71.0 * pitch, 113.0 * pitch, 187.0 * pitch);
                    signal.Crack(0.024, 0.26, 0.50 * pitch);
                    signal.Crack(0.13, 0.09, 0.90 * pitch);
                    signal.Water(0.17, 1.1, 0.3, 700.0, 0.12);
                    break;
                case SquidSound.Struggle:
                    signal.BeakKnock(0.02, 0.8, 0.78);
                    signal.BeakKnock(0.31, 0.6, 0.66);
                    signal.BeakKnock(0.69, 0.9, 0.82);
                    signal.Water(0.03, 1.38, 1.0, 750.0, 0.02);
                    signal.Water(0.42, 0.94, 0.8, 1650.0, 0.03);
                    signal.ThickenEngagement();
                    break;
                case SquidSound.CrushingGrip:
                    signal.Squawk(0.02, 1.45, 1.1);
                    signal.Squawk(1.45, 0.95, 0.8);
                    // Knocks fall every 0.15 s from 0.02 s to 1.22 s, with gain cycling 0.65,
                    // 0.77, 0.89 and pitch alternating 0.8 and 0.93; for i = 4 that is start 0.62,
                    // gain 0.77, pitch 0.8.
                    for (int i = 0; i < 9; i++)
                    {
                        signal.BeakKnock(0.02 + i * 0.15, 0.65 + i % 3 * 0.12, 0.8 + i % 2 * 0.13);
                    }
                    signal.Water(0.12, 2.45, 0.8, 900.0, 0.03);
                    break;
                case SquidSound.Retreat:
                    signal.Crack(0.025, 0.22, 0.71);
                    signal.Crack(0.11, 0.12, 0.91);
                    signal.Water(0.05, 2.45, 0.8, 1300.0, 0.20);
                    signal.Water(0.15, 1.65, 0.35, 200.0, 0.35);
                    for (int i = 0; i < 9; i++)
                    {
                        // Each later ring is quieter and higher: i = 8 starts at 1.75 s with gain
                        // 0.055 × 0.44 ≈ 0.024 at 378 and 466 Hz.
                        signal.Resonate(0.55 + i * 0.15, 0.17, 0.055 * (1.0 - i * 0.07), 210 + i * 21, 330 + i * 17);
                    }
                    break;
            }
            return signal.Finish(sound == SquidSound.Engage || sound == SquidSound.CrushingGrip ? 0.88
                : sound == SquidSound.Struggle ? 0.82 : sound == SquidSound.ArmSweep ? 0.68 : 0.78);
        }

        private sealed class Signal
        {
            private readonly double[] _data;
            private uint _random;

            internal Signal(double duration, uint seed)
            {
                // Length is truncated to whole samples, e.g. 2.4 s gives 105840.
                _data = new double[(int)(duration * SampleRate)];
                _random = seed;
            }

            private double Noise()
            {
                // Xorshift step with shifts 13, 17 and 5; the state is then mapped linearly from
                // 0..2^32−1 onto −1..1.
                _random ^= _random << 13;
                _random ^= _random >> 17;
                _random ^= _random << 5;
                return _random / 4294967295.0 * 2.0 - 1.0;
            }

            internal void Resonate(double start, double duration, double gain, params double[] frequencies)
            {
                int begin = (int)(start * SampleRate);
                int count = (int)(duration * SampleRate);
                // Writes stop at the buffer end, so a layer that runs past the signal's duration
                // is cut off rather than overflowing.
                for (int i = 0; i < count && i + begin < _data.Length; i++)
                {
                    double time = i / (double)SampleRate;
                    // Rises linearly over 2 ms, then decays exponentially to e^−7, about 0.0009,
                    // by the end of the duration.
                    double envelope = Math.Min(1.0, time / 0.002) * Math.Exp(-time * 7.0 / duration);
                    double sum = 0.0;
                    foreach (double frequency in frequencies)
                    {
                        sum += Math.Sin(Math.PI * 2.0 * frequency * time);
                    }
                    // Dividing by the number of frequencies keeps the level set by gain regardless
                    // of how many partials are passed.
                    _data[begin + i] += sum / frequencies.Length * gain * envelope;
                }
            }

            internal void Crack(double start, double gain, double pitch)
            {
                // Combines a very short bright noise click with two detuned ringing clusters, the
                // second starting 12 ms later.
                Water(start, 0.12, gain, 6200.0 * pitch, 0.0008);
                Resonate(start, 0.28, gain * 0.6, 391.0 * pitch, 823.0 * pitch, 1379.0 * pitch, 2187.0 * pitch);
                Resonate(start + 0.012, 0.19, gain * 0.24, 173.0 * pitch, 279.0 * pitch);
            }

            internal void BeakKnock(double start, double gain, double pitch)
            {
                // Three band-passed noise bursts start 0, 7 and 13 ms apart at rising centre
                // frequencies and falling gains.
                Cavity(start, 0.62, gain * 2.5, 86.0 * pitch, 0.85);       // mantle cavity
                Cavity(start + 0.007, 0.43, gain * 1.35, 163.0 * pitch, 1.05);
                Cavity(start + 0.013, 0.30, gain * 0.55, 307.0 * pitch, 1.20);
                Water(start, 0.105, gain * 0.55, 1450.0, 0.003);           // beak crack
                Water(start + 0.015, 0.48, gain * 0.65, 380.0, 0.012);     // displaced water
            }

            internal void Squawk(double start, double duration, double gain)
            {
                int begin = (int)(start * SampleRate);
                int count = (int)(duration * SampleRate);
                double phase = 0.0;
                double flutter = 0.0;
                double grit = 0.0;
                for (int i = 0; i < count && begin + i < _data.Length; i++)
                {
                    double time = i / (double)SampleRate;
                    double life = time / duration;
                    flutter += 0.006 * (Noise() - flutter);
                    grit += 0.19 * (Noise() - grit);
                    // Pitch starts at 185 Hz, peaks near life ≈ 0.33 at about 407 Hz before
                    // flutter, and sinks back as the squawk ends.
                    double frequency = 185.0 + 260.0 * Math.Sin(Math.PI * Math.Pow(life, 0.62)) * (1.0 - life * 0.45) + flutter * 75.0;
                    // Accumulating phase instead of using frequency × time keeps the waveform
                    // continuous while the pitch moves.
                    phase += Math.PI * 2.0 * frequency / SampleRate;
                    double fluid = Math.Sin(phase) + 0.48 * Math.Sin(phase * 2.0 + 0.7) + 0.26 * Math.Sin(phase * 3.0 + flutter * 5.0);
                    double respiration = 0.62 + 0.38 * Math.Abs(Math.Sin(time * Math.PI * 2.0 * (34.0 + 9.0 * life)));
                    double envelope = Math.Min(1.0, time / 0.035) * Math.Pow(Math.Max(0.0, 1.0 - life), 0.55);
                    // Tanh soft-clips the mixed tone and grit, bounding each contribution to gain
                    // before the envelope.
                    _data[begin + i] += Math.Tanh((fluid * 0.55 + grit * 0.75) * 1.8) * respiration * envelope * gain;
                }
            }

            private void Cavity(double start, double duration, double gain, double frequency, double q)
            {
                int begin = (int)(start * SampleRate);
                int count = (int)(duration * SampleRate);
                // Biquad band-pass centred on frequency whose width shrinks as q grows; b1 and b2
                // are pre-divided by a0.
                double w = Math.PI * 2.0 * frequency / SampleRate, alpha = Math.Sin(w) / (2.0 * q), a0 = 1.0 + alpha;
                double b1 = -2.0 * Math.Cos(w) / a0, b2 = (1.0 - alpha) / a0, x1 = 0.0, x2 = 0.0, y1 = 0.0, y2 = 0.0;
                for (int i = 0; i < count && begin + i < _data.Length; i++)
                {
                    double time = i / (double)SampleRate;
                    // Excitation is noise with a 2 ms attack decaying to e^−9 by the end of
                    // duration.
                    double input = Noise() * Math.Min(1.0, time / 0.002) * Math.Exp(-time * 9.0 / duration);
                    double output = alpha / a0 * (input - x2) - b1 * y1 - b2 * y2;
                    x2 = x1; x1 = input; y2 = y1; y1 = output;
                    _data[begin + i] += output * gain;
                }
            }

            internal void ThickenEngagement()
            {
                double peak = 0.0;
                // Peak is measured before any sample changes so the drive into tanh is relative:
                // the loudest sample enters at ×2.4; the 0.001 floor avoids dividing by zero on
                // silence.
                foreach (double sample in _data) peak = Math.Max(peak, Math.Abs(sample));
                // A one-pole low-pass around 1100 Hz smooths the saturated signal, and its output
                // replaces the buffer rather than adding to it.
                double state = 0.0, alpha = 1.0 - Math.Exp(-2.0 * Math.PI * 1100.0 / SampleRate);
                for (int i = 0; i < _data.Length; i++)
                {
                    double driven = Math.Tanh(_data[i] * 2.4 / Math.Max(0.001, peak));
                    state += alpha * (driven - state);
                    _data[i] = state;
                }
            }

            internal void Water(double start, double duration, double gain, double cutoff, double rise)
            {
                int begin = (int)(start * SampleRate);
                int count = (int)(duration * SampleRate);
                // Noise passes a one-pole low-pass, so a higher cutoff gives brighter hiss and a
                // lower one a duller rumble.
                double state = 0.0, alpha = 1.0 - Math.Exp(-2.0 * Math.PI * cutoff / SampleRate);
                for (int i = 0; i < count && begin + i < _data.Length; i++)
                {
                    double time = i / (double)SampleRate;
                    state += alpha * (Noise() - state);
                    // Linear rise over rise seconds, then a quadratic fall that reaches zero
                    // exactly at duration.
                    double envelope = Math.Min(1.0, time / rise) * Math.Pow(1.0 - time / duration, 2.0);
                    // The wobble multiplier stays between 0.5 and 1.0.
                    double wobble = 0.75 + 0.15 * Math.Sin(time * 39.0) + 0.1 * Math.Sin(time * 67.0);
                    _data[begin + i] += state * envelope * wobble * gain;
                }
            }

            internal float[] Finish(double peak)
            {
                double state = 0.0, previous = 0.0, strongest = 0.0;
                for (int i = 0; i < _data.Length; i++)
                {
                    double raw = _data[i];
                    // One-pole high-pass with pole 0.997 that strips the offset left by summed
                    // layers and the low-pass smoothing.
                    state = raw - previous + 0.997 * state;      // remove the DC step
                    previous = raw;
                    // Fades in over 132.3 samples (3 ms) and out over 1764 samples (40 ms), so the
                    // last sample is zero.
                    double edge = Math.Min(1.0, i / 132.3) * Math.Min(1.0, (_data.Length - 1 - i) / 1764.0);
                    _data[i] = state * edge;
                    strongest = Math.Max(strongest, Math.Abs(_data[i]));
                }
                float[] output = new float[_data.Length];
                for (int i = 0; i < output.Length; i++)
                {
                    // Scales so the strongest sample equals peak; a silent buffer uses the 0.001
                    // floor and stays zero.
                    output[i] = (float)(_data[i] * peak / Math.Max(0.001, strongest));
                }
                return output;
            }
        }
    }

    // Local event cursor. It accepts only stamps newer than the last one seen, and plays
    // them only while they are recent.
    internal sealed class SquidSoundCursor
    {
        private long _last;
        internal SquidSoundCursor(long stamp) { _last = stamp; }
        internal bool Consume(long stamp, long now)
        {
            // Equal or older stamps are refused without moving _last, so a repeated event never
            // plays twice.
            if (stamp <= _last) return false;
            _last = stamp;
            // The tick difference is divided by 10,000,000 to give seconds; a gap of 5,000,000 is
            // 0.5 s and still plays.
            double age = (now - stamp) / 10000000.0;
            // _last has already advanced, so a stale or non-positive stamp is consumed silently;
            // up to 0.15 s in the future is accepted.
            return stamp > 0 && age >= -0.15 && age <= 1.5;
        }
    }

    // Pure rules for the squid's tether and its bounded receipt ledger.
    internal static class SquidTetherRules
    {
        internal const float Stamina = 75f;
        internal const float RetrySeconds = 12f;
        internal const float HullDamage = 30f;

        /// <summary>
        /// Tier is clamped to 1..4, giving 2, 3.5, 5 or 6.5; tier 0 yields 2 and tier 9 yields 6.5.
        /// </summary>
        internal static float Capacity(int tier) { return 2f + 1.5f * (Math.Max(1, Math.Min(4, tier)) - 1); }
        /// <summary>
        /// Token "abc" and attempt 7 give "abc.7".
        /// </summary>
        internal static string ReceiptKey(string token, long attempt) { return token + "." + attempt; }
        internal static bool TryReceipt(string ledger, string key, out bool held)
        {
            // Matching "key=" rather than "key" keeps "abc.7" from matching "abc.70=1"; a null
            // ledger is treated as empty.
            string value = (ledger ?? "").Split(';').FirstOrDefault(x => x.StartsWith(key + "=", StringComparison.Ordinal));
            // Only an entry ending in "=1" counts as held; any other value found reports false
            // while still returning true.
            held = value != null && value.EndsWith("=1", StringComparison.Ordinal);
            return value != null;
        }
        internal static string Receipt(string ledger, string key, bool held)
        {
            // Drops empty segments and any earlier entry for this key, so each key appears once
            // and the newest answer wins.
            List<string> parts = (ledger ?? "").Split(new[]{';'}, StringSplitOptions.RemoveEmptyEntries).Where(x => !x.StartsWith(key + "=", StringComparison.Ordinal)).ToList();
            parts.Add(key + "=" + (held ? "1" : "0"));
            // Only the last 32 entries survive; the new entry is appended last, so with 33 entries
            // the oldest is dropped.
            return string.Join(";", parts.Skip(Math.Max(0, parts.Count - 32)));
        }
    }
}
