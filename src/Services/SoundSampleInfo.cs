/*
 * Builds a multi-line summary of a 16-bit PCM AIFF sample: channel count, rate, frame count,
 * duration and any declared sustain loop. A closing note says that game playback also depends on
 * bank and sequence data.
 */
using System;
using System.Buffers.Binary;
using System.Linq;

namespace Sm64DecompLevelViewer.Services;

public static class SoundSampleInfo
{
    public static string Describe(byte[] aiff)
    {
        var basic = PcmSampleFile.AudioRange(aiff);
        // Single throws unless there is exactly one COMM chunk; the channel count is the
        // big-endian 16-bit value at that chunk's Start.
        var common = PcmSampleFile.Chunks(aiff, false).Single(chunk => chunk.Id == "COMM");
        var channels = BinaryPrimitives.ReadUInt16BigEndian(aiff.AsSpan(common.Start));
        var loop = AiffLoopReader.Read(aiff, basic.Frames);
        var loopText = loop is null ? "no valid sustain loop declared" : $"declared loop: frames {loop.Value.Start} to {loop.Value.End} (end exclusive), count {loop.Value.Count}";
        return $"16-bit PCM · {channels} channel(s) · {basic.Rate:0.##} Hz\n{basic.Frames:N0} frames · {basic.Frames / basic.Rate:0.000} seconds\n{loopText}\n\nraw sample preview uses the file rate. game pitch, envelopes, pan and effects depend on the sound bank and sequence; a sample index does not identify a gameplay sound.";
    }
}

public sealed record SoundSampleUsage(string Label, string Details, string Color);
