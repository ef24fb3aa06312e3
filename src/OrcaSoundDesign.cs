/*
 * Builds mono sample arrays at Rate for each cue, fully computed and deterministic because every
 * cue gets its own fixed random seed. Whistle cues mix a gliding tone with click trains, Breath is
 * shaped noise, and other cues are a falling thump with hiss.
 */
using System;

namespace BetterAngling;

internal static class OrcaSoundDesign
{
    internal const int Rate = 24000;
    internal static float[] Render(OrcaSound cue)
    {
        // For example, Death yields 2.5 × 24000 = 60000 samples.
        double duration = cue == OrcaSound.Death ? 2.5 : cue == OrcaSound.Breath ? 1.25 : cue == OrcaSound.Warning ? 1.15 : 1.6;
        float[] wave = new float[(int)(Rate * duration)]; Random rng = new(903 + (int)cue); double n = 0, phaseValue = 0;
        for (int i = 0; i < wave.Length; i++)
        {
            // n is white noise passed through a one-pole low-pass filter, which gives the softer
            // rumble component.
            double t = i / (double)Rate, u = t / duration, white = rng.NextDouble() * 2 - 1; n = n * .94 + white * .06;
            double y;
            if (cue == OrcaSound.Warning || cue == OrcaSound.Hurt || cue == OrcaSound.Death)
            {
                double baseHz = cue == OrcaSound.Hurt ? 580 : cue == OrcaSound.Warning ? 720 : 360;
                // Pitch rises up to 700 Hz mid-cue, or falls 180 Hz for Death, with a 90 Hz wobble
                // on top.
                double glide = baseHz + (cue == OrcaSound.Death ? -180 : 700) * Math.Sin(u * Math.PI) + 90 * Math.Sin(t * 15);
                // Accumulating phase keeps the wave continuous while the frequency changes.
                phaseValue += Math.PI * 2 * glide / Rate;
                double tone = (Math.Sin(phaseValue) + .23 * Math.Sin(phaseValue * 2.03) + .08 * Math.Sin(phaseValue * 3)) * .25;
                // The click period stretches from 0.085 to 0.115 over the cue, and each click
                // decays quickly.
                double pulse = t % (.085 + .03 * u); double click = Math.Exp(-pulse * 210) * Math.Sin(pulse * Math.PI * 2 * 1350) * .45;
                y = (tone + click + n * .2) * Math.Sin(Math.PI * u) * Math.Min(1, t * 25);
            }
            else if (cue == OrcaSound.Breath)
            {
                y = (n * 2.4 + white * .13) * Math.Pow(Math.Sin(Math.PI * u), 1.7) * .65;
            }
            else
            {
                // The chirp's instantaneous frequency is 48 - 16t Hz, so the thump falls in pitch
                // while it decays.
                double thump = (Math.Sin(Math.PI * 2 * (48 * t - 8 * t * t)) * .62 + n * 1.3) * Math.Exp(-t * 3.7);
                double hiss = (white * .18 + n * 1.9) * Math.Exp(-t * 2) * Math.Min(1, t * 25);
                y = (cue == OrcaSound.Splash ? thump * .65 : thump) + hiss;
            }
            // Tanh soft-clips peaks, and the last 1/35 of a second fades out to avoid an end
            // click.
            wave[i] = (float)(Math.Tanh(y * 1.3) * .88 * Math.Min(1, (duration - t) * 35));
        }
        return wave;
    }
}
