/*
 * Exercises the sequence, sample and sound-bank services against small files written into a
 * TestTree. Each sequence test writes hand-built .m64 bytes and loads them through M64Service or
 * M64Diagnostics. It then checks notes, ticks or log lines, and the save tests reload the written
 * file with a fresh service so that nothing carries over from the first load. The sample tests
 * build AIFF and WAV files in memory and pass them through the transcoders and the loop reader.
 * The last group builds a small project tree and checks how sample use is traced from game code
 * through sequences to banks.
 */
using System.Buffers.Binary;
using System.Text;
using Sm64DecompLevelViewer.Services;
using Sm64DecompLevelViewer.Services.Audio;
using Sm64DecompLevelViewer.Services.Chaos;
using Xunit;

namespace Sm64DecompLevelViewer.Tests;

public class AudioTests
{
    // A us sequence: tempo 120, channel 0 (large notes, bank 0, instrument 0) with one layer of two
    // notes of 48 ticks (pitches 39 and 43), 96 ticks long, looping back to its channel start.
    static byte[] Sequence() =>
    [
        0xD3, 0x80, 0xD7, 0x00, 0x01, 0xDD, 120,
        0x90, 0x00, 0x0F, 0xFD, 0x60, 0xFB, 0x00, 0x07,
        0xC4, 0xC6, 0x00, 0xC1, 0x00, 0xDF, 0x7F, 0x90, 0x00, 0x1C, 0xFD, 0x60, 0xFF,
        0x27, 0x30, 0x50, 0x40, 0x2B, 0x30, 0x50, 0x40, 0xFF
    ];

    [Fact]
    public void EditedSequenceSavesAndLoadsBack()
    {
        using var tree = new TestTree();
        var path = tree.Write("sound/sequences/us/x.m64", Sequence());
        var service = new M64Service();
        // LoadM64 returns the channel tracks; the Single() call below expects exactly one,
        // matching the one channel the sequence starts.
        var tracks = service.LoadM64(path);
        Assert.Empty(service.LoadWarnings);
        // The second note starts at 48, where the first one's 48 ticks end, and together they fill
        // the 96 ticks that SequenceEndTick reports.
        Assert.Equal(new[] { (0, 48, (byte)39), (48, 48, (byte)43) }, tracks.Single().Notes.Select(n => (n.StartTick, n.DurationTicks, n.Pitch)));
        Assert.True(service.HasSequenceLoop);
        Assert.Equal(96, service.SequenceEndTick);

        // Edits go onto the loaded track objects and the service's properties; SaveM64 writes them
        // both, so the pitch of 41 and the tempo of 100 must both appear after reloading.
        tracks[0].Notes[0].Pitch = 41;
        service.Tempo = 100;
        // A refused tempo leaves the one set before.
        Assert.Throws<ArgumentOutOfRangeException>(() => service.Tempo = 0);
        // On a refused save, Success is false and Error holds the reason; passing Error as the
        // assertion message shows it in a failing run.
        var result = service.SaveM64(path, tracks);
        Assert.True(result.Success, result.Error);

        // A second service reads back what is on disk rather than state kept by the first one.
        var again = new M64Service();
        var loaded = again.LoadM64(path);
        Assert.Empty(again.LoadWarnings);
        Assert.Equal(new byte[] { 41, 43 }, loaded.Single().Notes.Select(n => n.Pitch));
        Assert.Equal(100, again.Tempo);
        Assert.True(again.HasSequenceLoop);
        // Here the loop covers the whole song, from tick 0 to the sequence end at 96.
        Assert.Equal((0, 96), (again.LoopStartTick, again.SequenceEndTick));
        // Saving keeps the file's earlier content next to it, with a .bak suffix.
        Assert.True(File.Exists(path + ".bak"));
    }

    // Two channels restarted by a song loop, with a tempo change at tick 96. Channel 0 plays large
    // notes on two layers: every note form, a layer delay, a layer transpose and instrument; channel
    // 1 plays short notes whose form 1 takes the 0xC3 default delay and form 2 the last one read.
    static byte[] LoopedSequence() =>
    [
        0xD3, 0x80, 0xD7, 0x00, 0x03, 0xDD, 120, 0x90, 0x00, 0x17, 0x91, 0x00, 0x2A,
        0xFD, 0x60, 0xDD, 100, 0xFD, 0x60, 0xFB, 0x00, 0x07, 0xFF,
        0xC4, 0xC6, 0x00, 0xC1, 0x05, 0xDF, 0x70, 0xDD, 0x40, 0x90, 0x00, 0x33, 0x91, 0x00, 0x40, 0xFD, 0x80, 0xC0, 0xFF,
        0xC1, 0x03, 0x90, 0x00, 0x4D, 0xFD, 0x80, 0xC0, 0xFF,
        0x27, 0x30, 0x50, 0x40, 0xAB, 0x50, 0x00, 0xC0, 0x30, 0x69, 0x30, 0x60, 0xFF,
        0xC2, 0x0C, 0x27, 0x60, 0x50, 0x00, 0xC6, 0x02, 0x27, 0x60, 0x50, 0x00, 0xFF,
        0xC1, 0x64, 0xC9, 0x20, 0xC3, 0x18, 0x27, 0x30, 0x69, 0xAB, 0xFF
    ];

    [Fact]
    public void LoopedSequenceReadsEveryNoteFormAndSavesUnchanged()
    {
        using var tree = new TestTree();
        var path = tree.Write("sound/sequences/us/x.m64", LoopedSequence());
        var service = new M64Service();
        var tracks = service.LoadM64(path);
        Assert.Empty(service.LoadWarnings);
        // Each tuple is (start, duration, pitch, velocity, gate, command type, instrument, layer
        // index); the notes of both layers come in one list ordered by start tick, with layer 0
        // before layer 1 at tick 0.
        Assert.Equal(new[] { (0, 48, 39, 80, 64, 0, 5, 0), (0, 96, 51, 80, 0, 0, 5, 1), (48, 48, 43, 80, 0, 2, 5, 0), (96, 96, 51, 80, 0, 0, 2, 1), (144, 48, 41, 96, 0, 1, 5, 0) },
            tracks[0].Notes.Select(n => (n.StartTick, n.DurationTicks, (int)n.Pitch, (int)n.Velocity, (int)n.Gate, (int)n.CommandType, (int)n.Instrument, n.LayerIndex)));
        // Velocity 100 and gate 32 hold for all three short notes, whichever note form gave their
        // duration.
        Assert.Equal(new[] { (0, 48, 39, 100, 32), (48, 24, 41, 100, 32), (72, 48, 43, 100, 32) },
            tracks[1].Notes.Select(n => (n.StartTick, n.DurationTicks, (int)n.Pitch, (int)n.Velocity, (int)n.Gate)));
        // Channel volume and pan are stored on each note rather than only on the track.
        Assert.Equal((112, 64), (tracks[0].Notes[0].ChannelVolume, tracks[0].Notes[0].ChannelPan));
        Assert.Equal((2, 1), (service.GetChannelLayerCount(0), service.GetChannelLayerCount(1)));
        // TempoMap keeps one entry per tempo change, with its tick; the second entry is the change
        // at tick 96.
        Assert.Equal(new[] { (0, 120.0), (96, 100.0) }, service.TempoMap.Changes.Select(c => (c.Tick, c.Bpm)));
        Assert.Equal((true, 0, 192), (service.HasSequenceLoop, service.LoopStartTick, service.SequenceEndTick));

        Assert.True(service.SaveM64(path, tracks).Success);
        // Saving without edits must reproduce the input byte for byte, so every note form, delay,
        // transpose and layer command is written back in the form it was read.
        Assert.Equal(LoopedSequence(), File.ReadAllBytes(path));
    }

    [Fact]
    public void LayerStopsWhereItsSlotIsSetAgainOrItsChannelEnds()
    {
        // The song lasts 192 ticks; its channel sets layer 0 to an endless 24-tick note at 0, sets
        // the same slot to another endless note at 48, and ends at 96.
        byte[] sequence =
        [
            0xD7, 0x00, 0x01, 0xDD, 120, 0x90, 0x00, 0x0C, 0xFD, 0x80, 0xC0, 0xFF,
            0xC4, 0x90, 0x00, 0x18, 0xFD, 0x30, 0x90, 0x00, 0x1F, 0xFD, 0x30, 0xFF,
            0x27, 0x18, 0x50, 0x00, 0xFB, 0x00, 0x18,
            0x2B, 0x18, 0x50, 0x00, 0xFB, 0x00, 0x1F
        ];
        using var tree = new TestTree();
        var service = new M64Service();
        var track = service.LoadM64(tree.Write("x.m64", sequence)).Single();
        // Each endless note repeats every 24 ticks. Pitch 39 plays at 0 and 24 until its slot is
        // set again at 48, then pitch 43 plays at 48 and 72 until the channel ends at 96. Nothing
        // sounds from 96 to 192, although the song goes on.
        Assert.Equal(new[] { (0, 39), (24, 39), (48, 43), (72, 43) }, track.Notes.Select(n => (n.StartTick, (int)n.Pitch)));
    }

    // An intro on channel 0 (pan 88), then a loop from tick 96 that restarts channels 0 and 1.
    static byte[] IntroSequence() =>
    [
        0xD3, 0x80, 0xD7, 0x00, 0x03, 0xDD, 120, 0x90, 0x00, 0x18, 0xFD, 0x60,
        0x90, 0x00, 0x18, 0x91, 0x00, 0x25, 0xFD, 0x60, 0xFB, 0x00, 0x0C, 0xFF,
        0xC4, 0xC6, 0x00, 0xC1, 0x00, 0xDD, 88, 0x90, 0x00, 0x30, 0xFD, 0x60, 0xFF,
        0xC4, 0xC6, 0x00, 0xC1, 0x00, 0x90, 0x00, 0x39, 0xFD, 0x60, 0xFF,
        0x27, 0x30, 0x50, 0x40, 0x2B, 0x30, 0x50, 0x40, 0xFF, 0x2E, 0x60, 0x50, 0x40, 0xFF
    ];

    [Fact]
    public void DuplicatedChannelRestartsWithItsSourceAndKeepsItsPan()
    {
        using var tree = new TestTree();
        var path = tree.Write("sound/sequences/us/x.m64", IntroSequence());
        var service = new M64Service();
        var tracks = service.LoadM64(path);
        // The intro takes ticks 0 to 96; the part from 96 to 192 is what repeats.
        Assert.Equal((true, 96, 192), (service.HasSequenceLoop, service.LoopStartTick, service.SequenceEndTick));
        // Snapshot gives a separate copy of channel 0's track, which is moved to channel 5.
        // SetChannelOrigin records that channel 5 comes from channel 0, so the saver starts it
        // wherever channel 0 is started.
        var copy = M64SequenceSaver.Snapshot(tracks[0]); copy.ChannelIndex = 5;
        tracks.Add(copy); service.SetChannelOrigin(5, 0);
        Assert.True(service.SaveM64(path, tracks).Success);

        var saved = File.ReadAllBytes(path);
        var loaded = new M64Service().LoadM64(path).Single(t => t.ChannelIndex == 5);
        // Every note of the copy keeps channel 0's pan of 88, including the two at 96 and 144 that
        // the loop replays.
        Assert.Equal(new[] { (0, 88), (48, 88), (96, 88), (144, 88) }, loaded.Notes.Select(n => (n.StartTick, (int)n.ChannelPan)));
        // Channel 5 is started at tick 0 and again where the loop restarts channel 0.
        Assert.Equal(2, saved.Count(b => b == 0x95));
    }

    [Fact]
    public void SaveRefusesFileChangedOnDisk()
    {
        using var tree = new TestTree();
        var path = tree.Write("sound/sequences/us/x.m64", Sequence());
        var service = new M64Service();
        var tracks = service.LoadM64(path);
        // The file on disk is rewritten with one byte changed after loading, as another program
        // would do.
        var outside = Sequence(); outside[6] = 90;
        File.WriteAllBytes(path, outside);
        tracks[0].Notes[0].Pitch = 41;
        // The save compares the file with what was loaded, finds a difference and refuses; the
        // error names the outside change.
        var result = service.SaveM64(path, tracks);
        Assert.False(result.Success);
        Assert.Contains("changed outside", result.Error);
        // The refused save leaves the outside content in place.
        Assert.Equal(outside, File.ReadAllBytes(path));
    }

    [Fact]
    public void DiagnosticsReportTruncatedNote()
    {
        using var tree = new TestTree();
        // Only the first 0x1D bytes are written, which ends the file inside the layer's first
        // note, so reading its duration runs off the end.
        var path = tree.Write("x.m64", Sequence()[..0x1D]);
        // DiagnoseM64 returns log lines whose prefix (Info, WARNING, CRITICAL) gives their
        // severity.
        var logs = M64Diagnostics.DiagnoseM64(path);
        Assert.Contains(logs, l => l.StartsWith("CRITICAL: Malformed Type 0 note duration varint"));
    }

    [Fact]
    public void DiagnosticsReturnFromCallsToTheCallSite()
    {
        // The sequence and its layer each call a subroutine twice, then go on to a channel start
        // and a layer end.
        byte[] sequence =
        [
            0xFC, 0x00, 0x0A, 0xFC, 0x00, 0x0A, 0x90, 0x00, 0x0D, 0xFF, 0xDD, 0x78, 0xFF,
            0x90, 0x00, 0x11, 0xFF,
            0xFC, 0x00, 0x18, 0xFC, 0x00, 0x18, 0xFF, 0x27, 0x30, 0x50, 0x40, 0xFF
        ];
        using var tree = new TestTree();
        var logs = M64Diagnostics.DiagnoseM64(tree.Write("x.m64", sequence));
        // Both lines need the walker to come back after each call. The channel start at 0x6
        // follows the two calls in the sequence script, and the layer end at 0x17 follows the two
        // calls in the layer script.
        Assert.Contains("Info: Start Channel 0 pointing to offset 0xD at offset 0x6", logs);
        Assert.Contains("Info: Layer End (0xFF) reached at offset 0x17", logs);
        // Calling the same subroutine twice is not taken as a loop, so no warning appears.
        Assert.DoesNotContain(logs, l => l.StartsWith("WARNING"));
    }

    [Fact]
    public void DiagnosticsWalkSharedChannelCodeAndFindZeroDelayLoop()
    {
        // Both channels jump to one block; its layer plays a note, then loops over an instrument
        // change alone.
        byte[] sequence =
        [
            0x90, 0x00, 0x07, 0x91, 0x00, 0x0A, 0xFF, 0xFB, 0x00, 0x0D, 0xFB, 0x00, 0x0D, 0x90, 0x00, 0x11, 0xFF,
            0x27, 0x30, 0x50, 0x40, 0xC6, 0x00, 0xFB, 0x00, 0x15
        ];
        using var tree = new TestTree();
        var logs = M64Diagnostics.DiagnoseM64(tree.Write("x.m64", sequence));
        // Reaching one block from two channels is not reported as a channel loop.
        Assert.DoesNotContain(logs, l => l.StartsWith("WARNING: Infinite loop detected in Channel"));
        // The layer's jump back over an instrument change, with no note or delay in between, would
        // spin without time passing, so it is reported as critical.
        Assert.Contains(logs, l => l.StartsWith("CRITICAL: Infinite loop with ZERO tick delay/notes detected at offset 0x15"));
    }

    [Fact]
    public void MidiImportGivesNotesAtSequenceTicks()
    {
        using var tree = new TestTree();
        // MIDI track events, each after a delta time: a tempo of 500000 microseconds per quarter
        // note (120 BPM), program 5, note 60 held for 96 ticks, note 62 held for 192 ticks (a
        // two-byte variable-length delta, 0x81 0x40), then end of track.
        byte[] events =
        [
            0x00, 0xFF, 0x51, 0x03, 0x07, 0xA1, 0x20, 0x00, 0xC0, 0x05,
            0x00, 0x90, 60, 100, 0x60, 0x80, 60, 64,
            0x00, 0x90, 62, 100, 0x81, 0x40, 0x80, 62, 64, 0x00, 0xFF, 0x2F, 0x00
        ];
        // Standard MIDI header: length 6, format 0, one track, 96 ticks per quarter note; the
        // track length fits its last byte because the events are under 256 bytes.
        var midi = Encoding.ASCII.GetBytes("MThd").Concat(new byte[] { 0, 0, 0, 6, 0, 0, 0, 1, 0, 96 })
            .Concat(Encoding.ASCII.GetBytes("MTrk")).Concat(new byte[] { 0, 0, 0, (byte)events.Length }).Concat(events).ToArray();
        var service = new M64Service();
        var tracks = service.ImportMidi(tree.Write("song.mid", midi));
        var track = tracks.Single();
        Assert.Equal(5, track.Instrument);
        // The imported notes are at half the MIDI tick counts (96 → 48, 192 → 96), and their
        // pitches are 21 lower (60 → 39, 62 → 41).
        Assert.Equal(new[] { (0, 48, (byte)39), (48, 96, (byte)41) }, track.Notes.Select(n => (n.StartTick, n.DurationTicks, n.Pitch)));
        Assert.Equal(120, service.Tempo);
    }

    [Fact]
    public void MusicModePreviewChangesNotesAndKeepsSequenceValid()
    {
        using var tree = new TestTree();
        var preview = M64ModePreview.Create(Sequence(), "us", [6], 100, 1, new M64MutationSettings(), HarmonyBuilder.Apply);
        var bytes = preview.Data;
        // Exactly two bytes differ from the input, and every requested mode found something to
        // change.
        Assert.Equal((2, 0), (preview.ChangedBytes, preview.ModesWithoutTargets.Length));
        tree.Write("sound/sequences/us/x.m64", bytes);
        // ValidateBuildInputs is called without an assertion, so the test relies on it returning
        // normally for the written tree.
        M64Integrity.ValidateBuildInputs(tree.Root, "us");
        var values = M64CommandScanner.Scan(bytes, "us");
        // The scanner still finds the large-note duration at 0x1D, so the command structure is
        // still readable after the changes.
        Assert.Contains(values, v => v.Kind == M64ValueKind.NoteDuration && v.Offset == 0x1D && v.Large);
        // The two changed bytes, at 0x1C and 0x20, each moved by 12 in one direction or the other.
        Assert.All(new[] { 0x1C, 0x20 }, at => Assert.Equal(12, Math.Abs(bytes[at] - Sequence()[at])));
    }

    // Mono 16-bit AIFF at 32000 Hz with the given extra chunks.
    static byte[] Aiff(int frames, params (string Id, byte[] Body)[] extra)
    {
        // COMM body of 18 bytes: channel count, frame count, bits per sample, then the sample rate
        // as an 80-bit extended float.
        var comm = new byte[18];
        BinaryPrimitives.WriteUInt16BigEndian(comm, 1);
        BinaryPrimitives.WriteUInt32BigEndian(comm.AsSpan(2), (uint)frames);
        BinaryPrimitives.WriteUInt16BigEndian(comm.AsSpan(6), 16);
        // The extended float's exponent is biased by 16383; 32000 lies between 2^14 and 2^15, so
        // its unbiased exponent is 14.
        BinaryPrimitives.WriteUInt16BigEndian(comm.AsSpan(8), 16383 + 14);
        // The mantissa has an explicit leading bit at bit 63; shifting 32000 left by 49 moves its
        // top bit, bit 14, there.
        BinaryPrimitives.WriteUInt64BigEndian(comm.AsSpan(10), 32000UL << 49);
        // SSND starts with 8 bytes of offset and block size, followed by frames × 2 zero bytes of
        // silent 16-bit samples.
        var chunks = new[] { ("COMM", comm), ("SSND", new byte[8 + frames * 2]) }.Concat(extra);
        // Each chunk is its four-letter id, its length as a big-endian 32-bit number
        // (BitConverter's little-endian bytes, reversed), then its body; no pad byte is added
        // after a body.
        var body = chunks.SelectMany(c => Encoding.ASCII.GetBytes(c.Item1).Concat(BitConverter.GetBytes(c.Item2.Length).Reverse()).Concat(c.Item2)).ToArray();
        // The FORM length counts the AIFF type id as well as all chunks, hence body.Length + 4.
        return Encoding.ASCII.GetBytes("FORM").Concat(BitConverter.GetBytes(body.Length + 4).Reverse()).Concat(Encoding.ASCII.GetBytes("AIFF")).Concat(body).ToArray();
    }

    [Fact]
    public void ReplacingSampleFromWavKeepsItsLoop()
    {
        // MARK body: two markers, id 1 at frame 2 and id 2 at frame 6, each with an empty name
        // padded to two bytes.
        byte[] marks = [0, 2, 0, 1, 0, 0, 0, 2, 0, 0, 0, 2, 0, 0, 0, 6, 0, 0];
        var inst = new byte[20];
        // INST body: after the note, velocity and gain fields, offsets 8 to 13 hold the sustain
        // loop's play mode (1, forward) and its begin and end marker ids (1 and 2).
        inst[9] = 1; inst[11] = 1; inst[13] = 2;
        var original = Aiff(8, ("MARK", marks), ("INST", inst));
        // Sixteen bytes of 16-bit PCM are 8 frames, the same count as the AIFF being replaced;
        // only the first sample is non-zero.
        var pcm = new byte[16];
        BinaryPrimitives.WriteInt16LittleEndian(pcm, 1234);
        // WAV fmt: PCM format 1, one channel, 32000 Hz (0x7D00), 64000 bytes per second, 2-byte
        // blocks, 16 bits.
        byte[] fmt = [1, 0, 1, 0, 0x00, 0x7D, 0, 0, 0x00, 0xFA, 0, 0, 2, 0, 16, 0];
        var riff = Encoding.ASCII.GetBytes("WAVEfmt ").Concat(BitConverter.GetBytes(16)).Concat(fmt)
            .Concat(Encoding.ASCII.GetBytes("data")).Concat(BitConverter.GetBytes(16)).Concat(pcm).ToArray();
        var wav = Encoding.ASCII.GetBytes("RIFF").Concat(BitConverter.GetBytes(riff.Length)).Concat(riff).ToArray();

        var replaced = PcmSampleFile.ReplaceFromWav(original, wav);
        var range = PcmSampleFile.AudioRange(replaced);
        // The first sample comes out big-endian at the audio start, as AIFF stores samples.
        Assert.Equal(1234, BinaryPrimitives.ReadInt16BigEndian(replaced.AsSpan(range.PcmStart)));
        // The loop from frame 2 to frame 6 is read back from the replaced file's markers and INST
        // chunk.
        Assert.Equal(new AiffLoop(2, 6, -1, false), AiffLoopReader.Read(replaced, range.Frames));
    }

    [Fact]
    public void EightBitSamplesChangeSignBetweenAiffAndWav()
    {
        // Byte 27 is the low byte of the bits-per-sample field in COMM (12 bytes of FORM header, 8
        // of chunk header, then field offset 6), so the samples become 8-bit.
        var aiff = Aiff(4); aiff[27] = 8;
        var wav = AiffWavTranscoder.ConvertAiffToWav(aiff);
        // 8-bit AIFF samples are signed and 8-bit WAV samples are unsigned, so each zero sample
        // becomes 0x80.
        Assert.Equal(Enumerable.Repeat((byte)0x80, 8), wav[^8..]);
        // Converting back removes the offset again, which gives the zero bytes.
        Assert.Equal(aiff[^8..], AiffWavTranscoder.ConvertWavToAiff(wav)[^8..]);
    }

    [Fact]
    public void WavToAiffSkipsThePadByteOfAnOddChunk()
    {
        // The first 36 bytes of the converted WAV are expected to be the RIFF header and a 16-byte
        // fmt chunk, so the new chunk goes in just before the data chunk.
        var wav = AiffWavTranscoder.ConvertAiffToWav(Aiff(4));
        // The LIST chunk's 3-byte body is followed by one pad byte, since RIFF keeps chunks at
        // even offsets.
        var padded = wav[..36].Concat(Encoding.ASCII.GetBytes("LIST")).Concat(new byte[] { 3, 0, 0, 0, 1, 2, 3, 0 }).Concat(wav[36..]).ToArray();
        // The reader must step over the pad byte to find the data chunk, which gives the same AIFF
        // as without the LIST chunk.
        Assert.Equal(AiffWavTranscoder.ConvertWavToAiff(wav), AiffWavTranscoder.ConvertWavToAiff(padded));
    }

    // A us project: sequence 01_test (the sequence above) on bank b, requested by game code;
    // instrument 0 plays used_sample, instrument 1 names unused_sample, which no note reaches.
    static TestTree SoundProject()
    {
        var tree = new TestTree();
        // sequences.json maps each sequence name to the banks it uses.
        tree.Write("sound/sequences.json", """{ "01_test": ["b"] }""");
        tree.Write("sound/sequences/us/01_test.m64", Sequence());
        // Bank b names its sample bank, one envelope and two instruments, of which only inst0 has
        // an envelope.
        tree.Write("sound/sound_banks/b.json", """
            { "sample_bank": "bank_a", "envelopes": { "env": [[1, 32000], "hang"] },
              "instruments": { "inst0": { "envelope": "env", "sound": "used_sample" }, "inst1": { "sound": "unused_sample" } },
              "instrument_list": ["inst0", "inst1"] }
            """);
        // Only used_sample gets a file; unused_sample has none.
        tree.Write("sound/samples/bank_a/used_sample.aiff", Aiff(4));
        // seq_ids.h and music.c give the game-code request through which the sequence counts as
        // played.
        tree.Write("include/seq_ids.h", "enum SeqId { SEQ_SOUND_PLAYER, SEQ_TEST, SEQ_COUNT };");
        tree.Write("src/game/music.c", "void f(void) { play_music(0, SEQ_TEST, 0); }");
        return tree;
    }

    [Fact]
    public void SequenceBanksAreInspectedWithTheirSamples()
    {
        using var tree = SoundProject();
        // Banks returns the banks listed for this sequence; Assert.Single expects only b.
        var bank = Assert.Single(SequenceBankInspection.Banks(tree.Root, tree.Path("sound/sequences/us/01_test.m64")));
        // The version passed to Inspect is worked out from the sequence's path.
        var rows = new Sm64SoundBank(tree.Root).Inspect(bank, Sm64SoundBank.GetVersionForSequence(tree.Path("sound/sequences/us/01_test.m64")));
        // There is one row per instrument, in instrument_list order, and each row names its sample
        // file even when that file does not exist.
        Assert.Equal(new[] { "used_sample.aiff", "unused_sample.aiff" }, rows.Select(r => r.Sample));
        Assert.Equal("", rows[0].Warning);
        // The envelope is shown as its name followed by its points in compact JSON.
        Assert.Equal("env [[1,32000],\"hang\"]", rows[0].Envelope);
        // unused_sample.aiff was never written, so its row carries a warning.
        Assert.StartsWith("Missing sample", rows[1].Warning);
    }

    [Fact]
    public void UsageIndexSeparatesPlayedAndUnplayedSamples()
    {
        using var tree = SoundProject();
        var index = SoundSampleUsageIndex.Build(tree.Root, "us");
        // used_sample is reached through the play_music call, the sequence and instrument 0;
        // unused_sample belongs to instrument 1, which no note plays.
        Assert.Equal("used (game script trace)", index.Describe(tree.Path("sound/samples/bank_a/used_sample.aiff")).Label);
        Assert.Equal("unused (no game note path)", index.Describe(tree.Path("sound/samples/bank_a/unused_sample.aiff")).Label);
    }

    [Fact]
    public void RequestLineCountsConditionalLines()
    {
        using var tree = new TestTree();
        // The request is on the file's fourth line; the three preprocessor lines above it are
        // counted even though VERSION_JP is not the us version.
        tree.Write("src/game/music.c", "#ifdef VERSION_JP\nint x;\n#endif\nvoid f(void) { play_music(0, SEQ_TEST, 0); }");
        // FindRequests maps each request name to "file:line / name", with the path relative to the
        // root.
        Assert.Equal("src/game/music.c:4 / SEQ_TEST", SampleUsageSource.FindRequests(tree.Root, "us")["SEQ_TEST"]);
    }

    [Fact]
    public void UntraceableSequenceMarksOnlyItsBanks()
    {
        using var tree = SoundProject();
        // The channel sets instrument 1 16 ticks in, while its first note still sounds.
        var sequence = Sequence();
        // These 13 bytes overwrite the channel script, starting at offset 15 of the sequence.
        new byte[] { 0xC4, 0xC6, 0x00, 0xC1, 0x00, 0x90, 0x00, 0x1C, 0xFD, 0x10, 0xC1, 0x01, 0xFF }.CopyTo(sequence, 15);
        tree.Write("sound/sequences/us/01_test.m64", sequence);
        var found = SoundSampleUsageIndex.Build(tree.Root, "us").Describe(tree.Path("sound/samples/bank_a/used_sample.aiff"));
        // Instead of used or unused, the sample is marked unconfirmed, and the details name the
        // sequence and the reason.
        Assert.Equal("unconfirmed", found.Label);
        Assert.Contains("01_test: instrument changes while layers may be active", found.Details);
    }
}
