/*
 * Synthesizes each WhaleSound cue from seeded noise at 44.1 kHz. Render sizes a Signal buffer for
 * the cue and adds layers into it: filtered noise bursts, resonant thumps, clicks or a pitched
 * groan. Finish then high-passes, fades, normalizes and optionally soft-clips the buffer into a
 * float array. The noise seed depends only on the cue, so the same cue always renders the same
 * samples.
 */
using System;

namespace BetterAngling;

/// <summary>
/// Render builds the noise seed from each member's integer value. Reordering or inserting members
/// therefore changes the audio of every cue whose value shifts.
/// </summary>
internal enum WhaleSound
{
    Awareness, Charge, TailLift, JawOpen, RamImpact, TailImpact, BreachImpact, BiteImpact,
    Breath, Dive, Struggle, HullGroan, Hurt, WoundCry
}

/// <summary>Procedural whale sound cues rendered as mono sample buffers.</summary>
internal static class WhaleSoundDesign
{
    internal const int SampleRate = 44100;

    /// <summary>
    /// A double buffer that every layer method adds into. All layers share one noise generator,
    /// each continuing the same random sequence, so the order of layer calls affects the result.
    /// </summary>
    private sealed class Signal
    {
        private readonly double[] _s;
        private uint _seed;

        internal Signal(double seconds, uint seed)
        {
            // The length truncates seconds·SampleRate, so 2.0 s gives 88200 samples.
            _s = new double[(int)(seconds * SampleRate)];
            _seed = seed;
        }

        // 32-bit xorshift mapped to [-1, 1].
        private double Noise()
        {
            _seed = (_seed ^ (_seed << 13)) & 0xffffffffu;
            _seed ^= _seed >> 17;
            _seed = (_seed ^ (_seed << 5)) & 0xffffffffu;
            return _seed / 4294967295.0 * 2 - 1;
        }

        /// <summary>
        /// A short transient made of a bright and a darker noise burst plus two resonances,
        /// staggered by 9 and 14 ms.
        /// </summary>
        internal void Click(double start, double gain)
        {
            Water(start, 0.045, gain * 1.2, 2300, 0.0006);
            Water(start + 0.014, 0.1, gain * 0.7, 650, 0.0015);
            Cavity(start, 0.16, gain * 2.0, 175);
            Cavity(start + 0.009, 0.1, gain * 0.65, 485);
        }

        internal void Water(double start, double seconds, double gain, double cutoff, double rise)
        {
            int from = (int)(start * SampleRate);
            int length = (int)(seconds * SampleRate);
            double lowPassed = 0;
            // One-pole low-pass coefficient. For a 650 Hz cutoff, 2π·650/44100 ≈ 0.0926, so alpha
            // ≈ 0.088.
            double alpha = 1 - Math.Exp(-2 * Math.PI * cutoff / SampleRate);
            for (int i = 0; i < length && from + i < _s.Length; i++)
            {
                double u = (double)i / SampleRate;
                lowPassed += alpha * (Noise() - lowPassed);
                // The envelope rises linearly over rise seconds and falls as (1 − u/seconds)^1.8
                // to zero at the burst's end. Samples past the buffer end are dropped by the loop
                // condition.
                _s[from + i] += lowPassed * gain * Math.Min(1, u / rise) * Math.Pow(1 - u / seconds, 1.8);
            }
        }

        internal void Cavity(double start, double seconds, double gain, double frequency)
        {
            int from = (int)(start * SampleRate);
            int length = (int)(seconds * SampleRate);
            double omega = 2 * Math.PI * frequency / SampleRate;
            double cosine = Math.Cos(omega);
            // A band-pass biquad centred on frequency with Q 0.85, its coefficients divided by 1 +
            // a. It is driven by noise whose level decays by a factor of e^-8 over the burst,
            // after a 2 ms linear attack.
            double a = Math.Sin(omega) / (2 * 0.85);
            double b0 = a / (1 + a);
            double b2 = -b0;
            double a1 = -2 * cosine / (1 + a);
            double a2 = (1 - a) / (1 + a);
            double x1 = 0, x2 = 0, y1 = 0, y2 = 0;
            for (int i = 0; i < length && from + i < _s.Length; i++)
            {
                double u = (double)i / SampleRate;
                double x = Noise() * Math.Exp(-u * 8 / seconds);
                // Direct form I: x1, x2, y1 and y2 hold the previous two inputs and outputs.
                double y = b0 * x + b2 * x2 - a1 * y1 - a2 * y2;
                x2 = x1; x1 = x; y2 = y1; y1 = y;
                _s[from + i] += y * gain * Math.Min(1, u / 0.002);
            }
        }

        /// <summary>
        /// Unlike the other layers, this one spans the whole buffer. Frequency is integrated into
        /// phase so the pitch glides without jumps. arch peaks at v ≈ 0.29 and is zero from v ≈
        /// 0.59 on, so the hurt version climbs from about 70 Hz to about 114 Hz early and then
        /// settles.
        /// </summary>
        internal void Groan(bool hurt)
        {
            double phase = 0;
            double texture = 0;
            for (int i = 0; i < _s.Length; i++)
            {
                double u = (double)i / SampleRate; double v = (double)i / _s.Length;
                texture += 0.035 * (Noise() - texture);
                double arch = Math.Sin(Math.PI * Math.Min(1, v * 1.7));
                double frequency = (hurt ? 70 : 55) + (hurt ? 48 : 13) * arch - 15 * v + 2 * Math.Sin(9 * u) + texture * 3;
                phase += 2 * Math.PI * frequency / SampleRate;
                // The attack is 65 ms when hurt and 280 ms otherwise. The sin(πv)^0.6 factor
                // brings the level to zero at both ends of the buffer.
                double envelope = Math.Min(1, u / (hurt ? 0.065 : 0.28)) * Math.Pow(Math.Sin(Math.PI * v), 0.6);
                // Three harmonics, plus a partial at 0.51 times the base phase that sits just
                // below half the pitch.
                double tone = Math.Sin(phase) + 0.53 * Math.Sin(2 * phase + 0.3)
                    + 0.28 * Math.Sin(3 * phase) + 0.17 * Math.Sin(0.51 * phase);
                if (hurt) tone += 0.32 * arch * Math.Sin(5 * phase + 0.6 * Math.Sin(phase)) + 0.28 * texture;
                _s[i] += envelope * tone * (0.87 + 0.11 * Math.Sin(27 * u) + 0.12 * texture);
            }
        }

        internal float[] Finish(double peak, double compression = 0)
        {
            double maximum = 0, low = 0, previous = 0;
            for (int i = 0; i < _s.Length; i++)
            {
                double x = _s[i];
                // DC blocker: y = x − previous x + 0.998·previous y removes the offset that the
                // summed layers leave.
                low = x - previous + 0.998 * low;
                previous = x;
                // Linear fades over the first 88.2 samples (2 ms) and the last 1764 samples (40
                // ms) bring both ends of the buffer to zero.
                _s[i] = low * Math.Min(1, i / 88.2) * Math.Min(1, (_s.Length - 1 - i) / 1764.0);
                maximum = Math.Max(maximum, Math.Abs(_s[i]));
            }

            var output = new float[_s.Length];
            for (int i = 0; i < output.Length; i++)
            {
                // Normalizes to the peak. The 0.0001 floor keeps a silent buffer from dividing by
                // zero.
                double sample = _s[i] / Math.Max(0.0001, maximum);
                // Dividing by tanh(compression) keeps full scale at peak while lifting quieter
                // samples. With compression 3.6, a sample at 0.5 becomes tanh(1.8)/tanh(3.6) ≈
                // 0.95 of peak.
                output[i] = (float)(peak * (compression > 0 ? Math.Tanh(sample * compression) / Math.Tanh(compression) : sample));
            }
            return output;
        }
    }

    internal static float[] Render(WhaleSound cue)
    {
        // Awareness, breach impact and dive get 3.0 s, charge 2.4 s, tail lift 2.2 s and all other
        // cues 2.0 s. The seed steps by 6311 per cue value.
        var signal = new Signal(
            cue == WhaleSound.Awareness || cue == WhaleSound.BreachImpact || cue == WhaleSound.Dive ? 3.0 :
            cue == WhaleSound.Charge ? 2.4 :
            cue == WhaleSound.TailLift ? 2.2 : 2.0,
            unchecked((uint)(91237 + (int)cue * 6311)));
        switch (cue)
        {
            case WhaleSound.Awareness:
                foreach (double t in new double[] { 0.04, 0.73, 1.48, 2.28 }) signal.Click(t, 0.8);
                signal.Water(0.05, 2.6, .18, 150, .2);
                break;
            case WhaleSound.Charge:
                // The click spacing shrinks from 0.32 s toward 0.045 s as t nears 2.15, while the
                // gain grows from 0.48. The clicks therefore speed up and get louder through the
                // cue.
                for (double t = 0.03; t < 2.28; t += 0.32 - 0.275 * Math.Min(1, t / 2.15))
                    signal.Click(t, 0.48 + 0.3 * t / 2.4);
                signal.Water(0.65, 1.7, .4, 350, .8);
                break;
            case WhaleSound.TailLift:
                signal.Water(0.02, 2.1, 0.85, 1100, 0.65);
                signal.Cavity(0.25, 0.7, 0.4, 105);
                break;
            case WhaleSound.JawOpen:
                signal.Click(0.03, 0.40);
                signal.Click(0.50, 0.45);
                signal.Click(0.88, 0.50);
                signal.Water(0.38, 1.5, 0.7, 750, 0.22);
                break;
            case WhaleSound.RamImpact:
                signal.Cavity(0.005, 1.25, 3.5, 62);
                signal.Cavity(0.015, 0.65, 2.4, 129);
                signal.Water(0.008, 0.75, 1.4, 1700, 0.002);
                signal.Cavity(0.008, 0.75, 2.5, 260);
                signal.Water(0.04, 1.5, 1.3, 800, 0.01);
                // Seven follow-up bursts 47 ms apart, each resonance 21 Hz above the previous one
                // (210 to 336 Hz).
                for (int i = 0; i < 7; i++)
                {
                    signal.Cavity(0.080 + i * 0.047, 0.23, 0.7, 210 + i * 21);
                    signal.Water(0.080 + i * 0.047, 0.1, 0.24, 3400, 0.001);
                }
                break;
            case WhaleSound.TailImpact:
                signal.Water(0.005, 1.8, 2.7, 2600, 0.004);
                signal.Cavity(0.010, 0.85, 2.5, 86);
                signal.Cavity(0.015, 0.65, 2.8, 220);
                signal.Water(0.24, 1.4, 1.8, 650, 0.06);
                break;
            case WhaleSound.BreachImpact:
                signal.Cavity(0.003, 2.5, 9.0, 48);
                signal.Cavity(0.008, 1.8, 7.0, 92);
                signal.Cavity(0.012, 1.1, 5.0, 185);
                signal.Water(0.005, 2.7, 5.00, 2700, 0.002);
                signal.Water(0.08, 2.85, 3.0, 450, 0.015);
                // Nine bursts 48 ms apart, with resonances stepping by 37 Hz from 230 to 526 Hz.
                for (int i = 0; i < 9; i++)
                {
                    double start = 0.035 + i * 0.048;
                    signal.Cavity(start, 0.42, 2.2, 230 + i * 37);
                    signal.Water(start, 0.16, 0.9, 4200, 0.001);
                }
                break;
            case WhaleSound.BiteImpact:
                signal.Water(0.008, 0.9, 1.4, 1400, 0.002);
                signal.Cavity(0.010, 0.48, 2.0, 117);
                signal.Cavity(0.090, 0.35, 0.8, 257);
                signal.Water(0.18, 1.4, 0.75, 650, 0.13);
                break;
            case WhaleSound.Breath:
                signal.Water(0.015, 1.85, 1.7, 1900, .035);
                signal.Water(0.01, 0.65, 1.0, 180, .02);
                break;
            case WhaleSound.Dive:
                signal.Water(0.02, 2.9, 1.7, 900, .35);
                signal.Cavity(0.12, 1.5, .65, 75);
                break;
            case WhaleSound.Hurt:
                signal.Click(0.02, 0.7); signal.Click(0.25, 0.5); signal.Water(0.02, 1.4, 1.1, 800, .01);
                signal.Cavity(0.03, 0.8, 1.1, 90);
                break;
            case WhaleSound.HullGroan:
            case WhaleSound.WoundCry:
                signal.Groan(cue == WhaleSound.WoundCry);
                break;
            case WhaleSound.Struggle:
                foreach (double t in new double[] { 0.02, 0.15, 0.38, 0.47, 0.78, 1.05, 1.23 }) signal.Click(t, .8);
                signal.Water(0.02, 1.9, 1.7, 850, .04);
                signal.Water(0.55, 1.35, 1.2, 1600, .02);
                signal.Cavity(0.08, 1.3, 1.6, 78);
                break;
        }
        // Breach impact peaks at 0.83 with compression 5.2, and ram and tail impacts use
        // compression 3.6. Tail lift and jaw open peak at 0.72, and every other cue peaks at 0.8
        // uncompressed.
        return signal.Finish(cue == WhaleSound.BreachImpact ? 0.83 : cue == WhaleSound.TailLift || cue == WhaleSound.JawOpen ? 0.72 : 0.8, cue == WhaleSound.BreachImpact ? 5.2 : cue == WhaleSound.RamImpact || cue == WhaleSound.TailImpact ? 3.6 : 0);
    }
}
