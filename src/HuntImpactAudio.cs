/*
 * Lazily builds AudioClips from raw PCM embedded in the assembly and caches each one in a static
 * field. A property reloads when its field is null or holds a destroyed clip, because Unity
 * objects test false in both cases. Load decodes 16-bit little-endian interleaved samples block by
 * block and uploads each block with SetData at its frame offset.
 */
using System.IO;
using UnityEngine;

namespace BetterAngling;

internal static class HuntImpactAudio
{
    private static AudioClip timber, pressure, collapse, plunge, horn, score, scoreHold, battle;
    internal static AudioClip Timber => timber ? timber :
        timber = Load("MobyHullTimber", "Moby hull timber splitting", 1);
    internal static AudioClip Pressure => pressure ? pressure :
        pressure = Load("PequodPressure", "Water under the keel", 2);
    internal static AudioClip Collapse => collapse ? collapse :
        collapse = Load("PequodCollapse", "The Pequod breaking apart", 2);
    internal static AudioClip Plunge => plunge ? plunge :
        plunge = Load("MobyNosePlunge", "Moby plunging into deep water", 2);
    internal static AudioClip Horn => horn ? horn :
        horn = Load("EternalLeapHorn", "Pequod final leap horn", 2);
    internal static AudioClip Score => score ? score :
        score = Load("LastSounding", "The Last Sounding", 2);
    internal static AudioClip ScoreHold => scoreHold ? scoreHold :
        scoreHold = Load("LastSoundingHold", "The Last Sounding — charging turn", 2);
    /// <summary>
    /// Decoded at 32000 Hz; the other clips use the 44100 Hz default.
    /// </summary>
    internal static AudioClip Battle => battle ? battle :
        battle = Load("HuntBattle", "Soundings in the Dark", 2, 32000);

    internal static AudioClip Load(string resource, string name, int channels, int rate = 44100)
    {
        using (var stream = typeof(HuntImpactAudio).Assembly
            .GetManifestResourceStream("BetterAngling." + resource + ".pcm")!)
        using (var reader = new BinaryReader(stream))
        {
            // Each frame is two bytes per channel. Bytes of a trailing partial frame are ignored,
            // and checked turns a frame count above int range into an OverflowException.
            var frames = checked((int)(stream.Length / (2L * channels)));
            var clip = AudioClip.Create(name, frames, channels, rate, false);
            // Blocks of at most 16384 frames keep the scratch buffers bounded.
            var chunkFrames = System.Math.Min(frames, 1 << 14);
            var bytes = new byte[chunkFrames * channels * 2];
            var pcm = new float[chunkFrames * channels];
            for (int frame = 0; frame < frames; frame += chunkFrames)
            {
                var count = System.Math.Min(chunkFrames, frames - frame) * channels;
                // The last block is usually shorter, and SetData uploads the whole array, so the
                // buffer is resized to fit.
                if (count != pcm.Length) pcm = new float[count];
                var need = count * 2;
                // Read may return fewer bytes than asked, so this loops until the block is full; a
                // return of zero means the resource ended early.
                for (var read = 0; read < need;)
                {
                    var chunk = reader.Read(bytes, read, need - read);
                    if (chunk == 0) throw new EndOfStreamException(name);
                    read += chunk;
                }
                for (var sample = 0; sample < count; ++sample)
                    pcm[sample] = (short)(bytes[sample * 2] | bytes[sample * 2 + 1] << 8) / 32768f;
                if (!clip.SetData(pcm, frame)) throw new InvalidDataException(name + " PCM upload failed");
            }
            return clip;
        }
    }
}
