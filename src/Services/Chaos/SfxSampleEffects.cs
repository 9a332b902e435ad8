/*
 * Applies the chosen sound effects to a 16-bit big-endian AIFF sample in memory. It decodes the
 * interleaved samples into doubles. Modes 1–3, plus optional pitch variation, multiply a single
 * playback-rate factor, which is applied once by linear resampling. Modes 4–15 then each rewrite
 * the whole buffer in ascending mode order. The result is written back into a copy of the original
 * bytes.
 */
namespace Sm64DecompLevelViewer.Services.Chaos;

using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

internal static class SfxSampleEffects
{
    internal static readonly string[] Names =
    {
        "High Pitch (Chipmunk)", "Low Pitch (Demonic)", "Chaotic Pitch (Random)",
        "Reverse Playback", "Short Gate (Silence Tail)", "Amplify Volume", "Mute (Silence)",
        "Invert Phase", "Bitcrush (8-bit)", "Sample Hold (Lo-fi)", "Stutter", "Tremolo",
        "Echo", "Fade In", "Fade Out",
    };

    internal static byte[] Apply(byte[] original, IEnumerable<int> selected,
        bool pitchVariation, Random random)
    {
        // Modes are deduplicated and sorted, so the order the caller gives them in has no effect
        // on the output or on how much randomness is used.
        var modes = selected.Distinct().OrderBy(m => m).ToArray();
        if (modes.Any(m => m < 0 || m > Names.Length))
            throw new InvalidDataException("unknown sound effect mode");

        var (dataOffset, dataLength, frames, sampleRate) = PcmSampleFile.AudioRange(original);
        var comm = PcmSampleFile.Chunks(original, false).Single(c => c.Id == "COMM");
        // The channel count is read from comm.Start as a big-endian 16-bit value; samples are
        // taken as interleaved 16-bit frames.
        int channels = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(
            original.AsSpan(comm.Start));
        var pcm = new double[frames * channels];
        for (int i = 0; i < pcm.Length; i++)
            pcm[i] = System.Buffers.Binary.BinaryPrimitives.ReadInt16BigEndian(original.AsSpan(dataOffset + i * 2));

        // Rates multiply: chipmunk 1.3–2.2, demonic 0.45–0.75 and chaotic 0.35–2.5; pitch
        // variation adds a further factor of 0.7–1.4.
        double gain = 1.0;
        foreach (var mode in modes)
            gain *= mode switch { 1 => 1.3 + random.NextDouble() * 0.9,
                                   2 => 0.45 + random.NextDouble() * 0.3,
                                   3 => 0.35 + random.NextDouble() * 2.15, _ => 1 };
        if (pitchVariation) gain *= 0.7 + random.NextDouble() * 0.7;

        if (gain != 1.0)
        {
            var source = (double[])pcm.Clone();
            for (int frame = 0; frame < frames; frame++)
            {
                // Output frame f reads source position f × gain, blending the two neighbouring
                // frames. With gain 2, frame 10 reads frame 20, and positions past the end become
                // silence.
                double position = frame * gain;
                int i = (int)position;
                for (int channel = 0; channel < channels; channel++)
                    pcm[frame * channels + channel] = i >= frames ? 0
                        : source[i * channels + channel] * (1 - (position - i)) +
                          source[Math.Min(i + 1, frames - 1) * channels + channel] * (position - i);
            }
        }

        foreach (var mode in modes)
        {
            var source = (double[])pcm.Clone();
            // Drawn once for each mode, even when the mode does not use it, so every selected mode
            // consumes one random value here. The burst keeps 10–50 percent of the frames.
            int burst = Math.Max(1, (int)(frames * (0.10 + random.NextDouble() * 0.40)));
            int stutterFrames = Math.Max(1, (int)(sampleRate * 0.06));
            int delayFrames = Math.Max(1, (int)(sampleRate * 0.12));
            for (int frame = 0; frame < frames; frame++)
            for (int channel = 0; channel < channels; channel++)
            {
                int index = frame * channels + channel;
                pcm[index] = mode switch
                {
                    4 => source[(frames - 1 - frame) * channels + channel],
                    5 => frame < burst ? source[index] : 0,
                    6 => Math.Clamp(source[index] * 2, short.MinValue, short.MaxValue),
                    7 => 0,
                    8 => -source[index],
                    9 => Math.Truncate(source[index] / 256) * 256,
                    10 => source[(frame / 4 * 4) * channels + channel],
                    11 => source[((frame / (stutterFrames * 2) * (stutterFrames * 2)) + frame % stutterFrames)
                        * channels + channel],
                    12 => source[index] * (0.55 + 0.45 * Math.Sin(Math.PI * 16 * frame / sampleRate)),
                    13 => source[index] + (frame >= delayFrames
                        ? pcm[(frame - delayFrames) * channels + channel] * 0.4 : 0),
                    14 => source[index] * frame / Math.Max(1, frames - 1),
                    15 => source[index] * (frames - 1 - frame) / Math.Max(1, frames - 1),
                    _ => source[index],
                };
            }
        }

        // When only mode 0 is chosen and the rate factor is 1, the original bytes are returned
        // unchanged.
        if (gain == 1 && !modes.Any(m => m >= 4))
            return (byte[])original.Clone();

        byte[] result = (byte[])original.Clone();
        for (int i = 0; i < pcm.Length; i++)
            System.Buffers.Binary.BinaryPrimitives.WriteInt16BigEndian(
                result.AsSpan(dataOffset + i * 2), (short)Math.Clamp(Math.Round(pcm[i]),
                    short.MinValue, short.MaxValue));
        return PcmSampleFile.WithoutEncodedState(result);
    }

    /// <summary>
    /// True when the first segment of the path relative to sampleRoot starts with "sfx", ignoring
    /// case; for example "SFX_2/a.aiff" matches.
    /// </summary>
    internal static bool IsSfx(string sampleRoot, string path) =>
        Path.GetRelativePath(sampleRoot, path)
            .Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0]
            .StartsWith("sfx", StringComparison.OrdinalIgnoreCase);
}
