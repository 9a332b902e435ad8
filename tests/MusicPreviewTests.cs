/*
 * Renders a two-note track to WAV through a sound bank and a generated AIFF sample, then measures
 * peak levels in time windows to check that sound appears only while notes play. Aiff builds the
 * tone sample that the bank's instrument names.
 */
using System.Buffers.Binary;
using System.Text;
using Sm64DecompLevelViewer.Services;
using Xunit;

namespace Sm64DecompLevelViewer.Tests;

public class MusicPreviewTests
{
    [Fact]
    public void PreviewSoundsWhereNotesPlayAndIsSilentBetween()
    {
        using var tree = new TestTree();
        // Bank 0A has a single instrument, tone, with envelope env and sample test/tone; the bank
        // name passed to RenderWav must match this file.
        tree.Write("sound/sound_banks/0A.json", """
            { "sample_bank": "test", "envelopes": { "env": [[1, 32700], "hang"] },
              "instruments": { "tone": { "release_rate": 208, "envelope": "env", "sound": "tone" } },
              "instrument_list": ["tone"] }
            """);
        // The sample is a square wave with period 64 and amplitude 8000, and its 32000 frames last
        // one second at the 32000 Hz rate Aiff writes.
        tree.Write("sound/samples/test/tone.aiff", Aiff(Enumerable.Range(0, 32000).Select(i => (short)(i % 64 < 32 ? 8000 : -8000)).ToArray()));
        // At 120 BPM 96 ticks last one second: notes sound over 0-0.5 s and 2-2.5 s.
        var track = new M64Track
        {
            Notes =
            [
                new M64Note { StartTick = 0, DurationTicks = 48, Pitch = 39, Velocity = 127, ChannelVolume = 127, ChannelPan = 64 },
                new M64Note { StartTick = 192, DurationTicks = 48, Pitch = 39, Velocity = 127, ChannelVolume = 127, ChannelPan = 64 },
            ]
        };
        // GetEndTick ends the render at the last note's end, tick 192 + 48 = 240, which is 240 /
        // 96 = 2.5 s.
        var wav = new M64PreviewRenderer(tree.Root).RenderWav([track], new M64TempoMap(120), ["0A"], "us", 0, M64PreviewSchedule.GetEndTick([track]));

        var data = PcmSampleFile.Chunks(wav, true).Single(c => c.Id == "data");
        // Each frame takes 4 bytes, and the first 16-bit little-endian value of each frame is
        // read; at 32000 frames per second, Peak(0.05, 0.45) scans about frames 1600 to 14400.
        double Peak(double from, double to) => Enumerable.Range((int)(from * 32000), (int)((to - from) * 32000))
            .Max(frame => Math.Abs((int)BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(data.Start + frame * 4))));
        Assert.True(data.Length / 4 >= (int)(2.5 * 32000));
        // The windows stay 0.05 s away from note edges, and the gap from 0.7 to 1.95 s must be
        // exactly zero, so each note's release must have died out by 0.7 s.
        Assert.True(Peak(0.05, 0.45) > 1000);
        Assert.True(Peak(2.05, 2.45) > 1000);
        Assert.Equal(0, Peak(0.7, 1.95));
    }

    /// <summary>
    /// Writes a big-endian AIFF: COMM holds 1 channel, the frame count, 16 bits and the 80-bit
    /// float rate, and SSND holds 8 zero bytes for offset and block size before the samples. The
    /// FORM size counts everything after its own field, "AIFF" included.
    /// </summary>
    private static byte[] Aiff(short[] samples)
    {
        var comm = new byte[18];
        BinaryPrimitives.WriteUInt16BigEndian(comm, 1);
        BinaryPrimitives.WriteInt32BigEndian(comm.AsSpan(2), samples.Length);
        BinaryPrimitives.WriteUInt16BigEndian(comm.AsSpan(6), 16);
        AiffWavTranscoder.EncodeDoubleTo80Bit(32000).CopyTo(comm, 8);
        var ssnd = new byte[8 + samples.Length * 2];
        for (int i = 0; i < samples.Length; i++) BinaryPrimitives.WriteInt16BigEndian(ssnd.AsSpan(8 + i * 2), samples[i]);
        var body = new List<byte>(Encoding.ASCII.GetBytes("AIFF"));
        foreach (var (id, chunk) in new[] { ("COMM", comm), ("SSND", ssnd) })
        {
            body.AddRange(Encoding.ASCII.GetBytes(id));
            var size = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(size, chunk.Length);
            body.AddRange(size); body.AddRange(chunk);
        }
        var size0 = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(size0, body.Count);
        return [.. Encoding.ASCII.GetBytes("FORM"), .. size0, .. body];
    }
}
