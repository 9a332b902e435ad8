/*
 * Reads, rewrites and mutates uncompressed AIFF sample files held as byte arrays. Chunks splits a
 * FORM/AIFF or RIFF/WAVE container into its chunks. AudioRange builds on Chunks to find the 16-bit
 * PCM bytes in SSND and decode the COMM sample rate. ReplaceFromWav resamples a WAV's PCM to that
 * rate, swaps it into SSND and drops encoded APPL state. Corrupt mutates random PCM bytes and
 * sends changed output through WithoutEncodedState. Every rebuilt file is re-read by AudioRange
 * before it is returned, so a malformed result throws instead of escaping.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace Sm64DecompLevelViewer.Services;

public static class PcmSampleFile
{
    /// <summary>
    /// Start is the offset of the chunk body past its 8-byte id and size header, and Length
    /// excludes any pad byte.
    /// </summary>
    public sealed record Chunk(string Id, int Start, int Length);

    public static List<Chunk> Chunks(byte[] data, bool wav = false)
    {
        if (data.Length < 12 ||
            Encoding.ASCII.GetString(data, 0, 4) != (wav ? "RIFF" : "FORM") ||
            Encoding.ASCII.GetString(data, 8, 4) != (wav ? "WAVE" : "AIFF"))
        {
            throw new InvalidDataException("expected uncompressed wav or aiff audio");
        }
        var declared = wav
            ? BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(4))
            : BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(4));
        // The size field counts everything after the first 8 bytes, so trailing or missing bytes
        // are rejected.
        if (8ul + declared != (ulong)data.Length) throw new InvalidDataException("audio container length is invalid");
        var chunks = new List<Chunk>();
        for (int o = 12; o < data.Length;)
        {
            if (o + 8 > data.Length) throw new InvalidDataException("truncated audio chunk");
            var length = wav ? BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(o + 4)) : BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(o + 4));
            // Odd-length bodies are followed by one pad byte, so a 13-byte body at offset 12 puts
            // the next chunk at 12+8+13+1 = 34.
            long next = o + 8L + length + (length & 1);
            if (next > data.Length) throw new InvalidDataException("audio chunk exceeds file bounds");
            chunks.Add(new(Encoding.ASCII.GetString(data, o, 4), o + 8, checked((int)length)));
            o = checked((int)next);
        }
        return chunks;
    }

    public static (int PcmStart, int PcmLength, int Frames, double Rate) AudioRange(byte[] aiff)
    {
        var chunks = Chunks(aiff);
        // Single throws if either chunk is absent or repeated.
        var comm = chunks.Single(c => c.Id == "COMM");
        var ssnd = chunks.Single(c => c.Id == "SSND");
        if (comm.Length < 18 || ssnd.Length < 8) throw new InvalidDataException("truncated aiff audio header");
        // COMM holds the channel count at 0, frame count at 2, bit depth at 6 and an 80-bit
        // extended rate from 8.
        int channels = BinaryPrimitives.ReadUInt16BigEndian(aiff.AsSpan(comm.Start));
        int bits = BinaryPrimitives.ReadUInt16BigEndian(aiff.AsSpan(comm.Start + 6));
        uint frames = BinaryPrimitives.ReadUInt32BigEndian(aiff.AsSpan(comm.Start + 2));
        uint offset = BinaryPrimitives.ReadUInt32BigEndian(aiff.AsSpan(ssnd.Start));
        // Expected PCM size is frames × channels × 2, e.g. 1000 stereo frames need 4000 bytes
        // after SSND's 8-byte header and its offset.
        long length = (long)frames * channels * 2;
        if (channels is < 1 or > 2 || bits != 16 || frames == 0 || offset > ssnd.Length - 8 || length > ssnd.Length - 8 - offset)
            throw new InvalidDataException("expected valid 16-bit pcm aiff samples");
        int rawRate = BinaryPrimitives.ReadUInt16BigEndian(aiff.AsSpan(comm.Start + 8));
        // The exponent word has a sign bit and a bias of 16383, and the 64-bit mantissa's binary
        // point sits after its first bit, hence the extra 63; 22050 Hz stores exponent 16383+14
        // and mantissa 22050×2^49, giving 22050×2^49×2^(14−63) = 22050.
        double rate = BinaryPrimitives.ReadUInt64BigEndian(aiff.AsSpan(comm.Start + 10)) * Math.Pow(2, (rawRate & 0x7fff) - 16383 - 63);
        if ((rawRate & 0x8000) != 0 || !double.IsFinite(rate) || rate is < 1000 or > 1_000_000)
            throw new InvalidDataException("unsupported sample rate");
        // PCM starts after SSND's 8-byte offset/block-size header plus the declared offset.
        return checked((ssnd.Start + 8 + (int)offset, (int)length, (int)frames, rate));
    }

    public static byte[] ReplaceFromWav(byte[] original, byte[] wav)
    {
        // The target's rate and frame count drive the resampling below.
        var range = AudioRange(original);
        var originalChunks = Chunks(original);
        var wavChunks = Chunks(wav, true);
        var fmt = wavChunks.Single(c => c.Id == "fmt "); var pcm = wavChunks.Single(c => c.Id == "data");
        if (fmt.Length < 16) throw new InvalidDataException("truncated wav format");
        ushort format = BinaryPrimitives.ReadUInt16LittleEndian(wav.AsSpan(fmt.Start));
        ushort channels = BinaryPrimitives.ReadUInt16LittleEndian(wav.AsSpan(fmt.Start + 2));
        int rate = BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(fmt.Start + 4));
        ushort align = BinaryPrimitives.ReadUInt16LittleEndian(wav.AsSpan(fmt.Start + 12));
        int bits = BinaryPrimitives.ReadUInt16LittleEndian(wav.AsSpan(fmt.Start + 14));
        // Only format 1 with a block align of 2 bytes per channel is accepted, and the data chunk
        // must hold whole frames.
        if (format != 1 || channels is < 1 or > 2 || bits != 16 || align != channels * 2 || pcm.Length == 0 || pcm.Length % align != 0 || rate is < 1000 or > 192000)
            throw new InvalidDataException("use a mono or stereo 16-bit pcm wav file");
        int frames = pcm.Length / align;
        // Length scales by the rate ratio, e.g. 44100 frames at 44100 Hz into a 22050 Hz sample
        // give 22050 frames.
        int outputFrames = checked((int)Math.Round(frames * range.Rate / rate));
        if (outputFrames is < 1 or > 8_388_608)
            throw new InvalidDataException("replacement sample length is unsupported");
        // INST offsets 8 and 14 hold the sustain and release loop play modes; nonzero means a loop
        // is active.
        bool internalLoops = originalChunks.Any(c => c.Id == "INST" && c.Length >= 20 &&
            (BinaryPrimitives.ReadUInt16BigEndian(original.AsSpan(c.Start + 8)) != 0 ||
             BinaryPrimitives.ReadUInt16BigEndian(original.AsSpan(c.Start + 14)) != 0));
        // The count word at offset 18 of a VADPCMLOOPS chunk must be nonzero for it to count.
        bool encodedLoops = originalChunks.Any(c => c.Id == "APPL" && c.Length >= 20 &&
            Encoding.ASCII.GetString(original, c.Start, Math.Min(c.Length, 16)).Contains("VADPCMLOOPS") &&
            BinaryPrimitives.ReadUInt16BigEndian(original.AsSpan(c.Start + 18)) != 0);
        bool metadata = internalLoops || encodedLoops;
        // Play modes above 1 are rejected.
        if (originalChunks.Any(c => c.Id == "INST" && c.Length >= 20 &&
            (BinaryPrimitives.ReadUInt16BigEndian(original.AsSpan(c.Start + 8)) > 1 ||
             BinaryPrimitives.ReadUInt16BigEndian(original.AsSpan(c.Start + 14)) > 1)))
            throw new InvalidDataException("the target encoder cannot preserve bidirectional instrument loops");
        foreach (var chunk in originalChunks.Where(c => c.Id == "APPL" && c.Length >= 20 &&
            Encoding.ASCII.GetString(original, c.Start, 16).Contains("VADPCMLOOPS")))
        {
            int count = BinaryPrimitives.ReadUInt16BigEndian(original.AsSpan(chunk.Start + 18));
            // Loop records are 44 bytes from offset 20, so a 108-byte body fits at most
            // (108−20)/44 = 2.
            if (count > (chunk.Length - 20) / 44) throw new InvalidDataException("truncated encoded loop metadata");
            for (int i = 0; i < count; i++)
                if (BinaryPrimitives.ReadInt32BigEndian(original.AsSpan(chunk.Start + 28 + i * 44)) != -1)
                    throw new InvalidDataException("the target encoder cannot preserve a finite encoded loop count");
        }
        // Loop points are frame positions, so a sample with loops must keep its exact frame count.
        if (metadata && outputFrames != range.Frames)
            throw new InvalidDataException($"this sample has instrument/loop metadata; preserve its {range.Frames} frames after conversion to {range.Rate:0.##} hz");
        // Encoded loop chunks are dropped when the file is rebuilt, so the loops must also exist
        // as MARK and INST data.
        if (encodedLoops)
        {
            bool apimarker = originalChunks.Any(c => c.Id == "MARK");
            if (!apimarker || !internalLoops)
                throw new InvalidDataException("this sample has encoded-only loop metadata; author marker/instrument loops before replacing its pcm");
        }
        // The new SSND body is a zeroed 8-byte header followed by mono big-endian 16-bit samples.
        var output = new byte[8 + outputFrames * 2];
        // Clamps the frame index into range, which lets a+1 past the end reuse the last frame, and
        // averages stereo channels.
        int short_(int frame)
        {
            int at = pcm.Start + Math.Clamp(frame, 0, frames - 1) * align;
            int value = BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(at));
            if (channels == 2) value = (value + BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(at + 2))) / 2;
            return (short)value;
        }
        for (int i = 0; i < outputFrames; i++)
        {
            // Linear interpolation: 44100 into 22050 maps output frame 3 to source 6.0, while
            // 22050 into 44100 maps it to 1.5, half of frames 1 and 2.
            double source = i * (double)rate / range.Rate;
            int a = Math.Min(frames - 1, (int)source);
            double f = source - a;
            short v = (short)Math.Clamp(Math.Round(short_(a) * (1 - f) + short_(a + 1) * f), short.MinValue, short.MaxValue);
            BinaryPrimitives.WriteInt16BigEndian(output.AsSpan(8 + i * 2), v);
        }
        using var ms = new MemoryStream();
        // The FORM size is written as zero and patched once the total length is known.
        ms.Write(Encoding.ASCII.GetBytes("FORM\0\0\0\0AIFF"));
        foreach (var chunk in originalChunks)
        {
            if (chunk.Id == "APPL")
            {
                string label = Encoding.ASCII.GetString(original, chunk.Start, chunk.Length);
                if (label.Contains("VADPCMCODES") || label.Contains("VADPCMLOOPS")) continue;
            }
            var data = original.AsSpan(chunk.Start, chunk.Length).ToArray();
            if (chunk.Id == "SSND") data = output;
            // COMM becomes one channel, the new frame count and 16 bits, keeping the original rate
            // bytes.
            if (chunk.Id == "COMM")
            {
                BinaryPrimitives.WriteUInt16BigEndian(data, 1);
                BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(2), (uint)outputFrames);
                BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(6), 16);
            }
            ms.Write(Encoding.ASCII.GetBytes(chunk.Id));
            // Chunks are re-emitted with big-endian sizes and odd-length padding, as Chunks
            // expects.
            var size = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(size, data.Length); ms.Write(size); ms.Write(data);
            if ((data.Length & 1) != 0) ms.WriteByte(0);
        }
        var result = ms.ToArray();
        BinaryPrimitives.WriteInt32BigEndian(result.AsSpan(4), result.Length - 8);
        // Re-parsing throws if the rebuilt file is inconsistent.
        AudioRange(result);
        return result;
    }

    public static byte[] Corrupt(byte[] original, double intensity, int mode, Random random)
    {
        // Intensity is a percentage from 0 to 500, and mode selects one of six byte mutations.
        if (!double.IsFinite(intensity) || intensity < 0 || intensity > 500 || mode is < 0 or > 5)
            throw new ArgumentOutOfRangeException(mode is < 0 or > 5 ? nameof(mode) : nameof(intensity));
        var range = AudioRange(original);
        var output = (byte[])original.Clone();
        // Each intensity percent mutates 0.05% of the PCM bytes, e.g. 40000 bytes at 100 give 2000
        // mutations, and a position can repeat.
        int count = Math.Clamp((int)(range.PcmLength * intensity / 100.0 * .05), 0, range.PcmLength);
        for (int c = 0; c < count; c++)
        {
            // Positions fall only inside the PCM bytes, so headers and other chunks stay intact.
            int i = random.Next(range.PcmStart, range.PcmStart + range.PcmLength);
            switch (mode)
            {
                // The swap is skipped on the last PCM byte so it stays in range.
                case 0: if (i + 1 >= range.PcmStart + range.PcmLength) continue; (output[i], output[i + 1]) = (output[i + 1], output[i]); break;
                case 1: output[i] = (byte)random.Next(256); break;
                case 2: output[i] ^= (byte)random.Next(256); break;
                // Rotates the byte left by one bit.
                case 3: output[i] = (byte)(output[i] << 1 | output[i] >> 7); break;
                case 4: output[i] = 0; break;
                case 5: output[i] = (byte)(output[i] + random.Next(-16, 17)); break;
            }
        }
        // Only output that differs from the input goes through WithoutEncodedState; identical
        // output is returned as the clone.
        return output.SequenceEqual(original) ? output : WithoutEncodedState(output);
    }

    public static byte[] WithoutEncodedState(byte[] data)
    {
        var chunks = Chunks(data);
        // VADPCMLOOPS chunks are dropped only when both MARK and INST exist, while VADPCMCODES
        // chunks are always dropped.
        bool dropAppLoops = chunks.Any(c => c.Id == "MARK") && chunks.Any(c => c.Id == "INST");
        using var ms = new MemoryStream();
        ms.Write(data, 0, 12);
        foreach (var c in chunks)
        {
            if (c.Id == "APPL")
            {
                string label = Encoding.ASCII.GetString(data, c.Start, Math.Min(c.Length, 16));
                if (label.Contains("VADPCMCODES") || (dropAppLoops && label.Contains("VADPCMLOOPS"))) continue;
            }
            // Copies each kept chunk as is, with header and pad byte.
            ms.Write(data, c.Start - 8, 8 + c.Length + (c.Length & 1));
        }
        var result = ms.ToArray();
        // Patches the FORM size to match the shortened file.
        BinaryPrimitives.WriteInt32BigEndian(result.AsSpan(4), result.Length - 8);
        AudioRange(result);
        return result;
    }
}
