using System;
using System.Buffers.Binary;
using System.IO;

namespace Sm64DecompLevelViewer.Services;

/// <summary>
/// Plays a sequence's notes through its sound banks in software and mixes them into 16-bit stereo
/// PCM, returned as a WAV file. Each note resolves its instrument in the bank its channel selects,
/// reads the sample, runs the instrument envelope and releases after its gated length.
/// </summary>
public sealed class M64PreviewRenderer
{
    /// <summary>
    /// The rate the bank tunings are relative to.
    /// </summary>
    public const int SampleRate = 32000;

    // Notes are started and released at block boundaries: 160 samples is 5 ms.
    private const int BlockSize = 160;

    // Pitch 39 plays a sample at its tuned rate; each step is a semitone.
    private const int ReferencePitch = 39;

    // Headroom for several voices at an envelope gain of up to about 2.
    private const double MixGain = 0.3;

    private readonly Sm64SoundBank _soundBank;
    private readonly Dictionary<string, (float[] Pcm, double Rate, AiffLoop? Loop)> _samples = new();

    public M64PreviewRenderer(string projectRoot)
    {
        _soundBank = new Sm64SoundBank(projectRoot);
    }

    /// <summary>
    /// Renders the notes that start in [fromTick, toTick), plus any note still sounding at
    /// fromTick, and lets the last ones release. bankIds is the sequence's bank list, indexed by
    /// each track's Bank. Notes whose instrument or sample does not resolve stay silent.
    /// </summary>
    public byte[] RenderWav(IReadOnlyList<M64Track> tracks, M64TempoMap tempoMap,
        IReadOnlyList<string> bankIds, string version, double fromTick, double toTick)
    {
        var notes = tracks.SelectMany(track => track.Notes.Select(note => (Track: track, Note: note))).ToList();
        var byNote = notes.ToDictionary(entry => entry.Note, entry => entry.Track);
        var voices = new List<Voice>();
        var reverb = new Sm64Reverb(SampleRate);
        var output = new List<short>();
        double blockStart = fromTick;
        for (int block = 0; blockStart < toTick || voices.Count > 0; block++)
        {
            // The tempo map turns the block's wall-clock span into ticks, so tempo changes move
            // the note starts and releases.
            double blockEnd = tempoMap.Advance(fromTick, (block + 1) * BlockSize / (double)SampleRate);
            if (blockStart < toTick)
            {
                foreach (var note in M64PreviewSchedule.GetNotes(byNote.Keys, blockStart, Math.Min(blockEnd, toTick), includeSustained: block == 0))
                {
                    var voice = Start(byNote[note], note, bankIds, version);
                    if (voice != null) voices.Add(voice);
                }
            }
            for (int i = 0; i < BlockSize; i++)
            {
                double left = 0, right = 0, sendLeft = 0, sendRight = 0;
                foreach (var voice in voices)
                {
                    double value = voice.Next(blockStart >= voice.ReleaseTick);
                    left += value * voice.Left;
                    right += value * voice.Right;
                    sendLeft += value * voice.Left * voice.ReverbSend;
                    sendRight += value * voice.Right * voice.ReverbSend;
                }
                var wet = reverb.Process(sendLeft, sendRight);
                output.Add(ToPcm(left + wet.Left));
                output.Add(ToPcm(right + wet.Right));
            }
            voices.RemoveAll(voice => voice.Done);
            blockStart = blockEnd;
        }
        return Wav(output, 2);
    }

    private Voice? Start(M64Track track, M64Note note, IReadOnlyList<string> bankIds, string version)
    {
        if (track.Bank >= bankIds.Count) return null;
        var instrument = _soundBank.Resolve(bankIds[track.Bank], note.Instrument, note.Pitch, version);
        if (instrument == null) return null;
        var sample = Sample(instrument.SamplePath);
        // A tuning of 0 is the bank default: the sample's own rate.
        double tuning = instrument.Tuning > 0 ? instrument.Tuning : sample.Rate / SampleRate;
        // Percussion uses the pitch to pick the drum, which then plays at its own tuning.
        double step = instrument.IsPercussion ? tuning : tuning * Math.Pow(2, (note.Pitch - ReferencePitch) / 12.0);
        double pan = (instrument.Pan ?? note.ChannelPan) / 127.0 * Math.PI / 2;
        // Velocity and channel volume are squared and linear gains, as in the game's note volume.
        double gain = MixGain * note.Velocity * note.Velocity / (127.0 * 127.0) * note.ChannelVolume / 127.0;
        return new Voice(sample.Pcm, sample.Loop, step,
            new Sm64Envelope(instrument.Envelope, instrument.ReleaseRate, SampleRate),
            note.StartTick + Sm64NoteTiming.GetDurationTicks(note.DurationTicks, note.Gate, note.CommandType),
            gain * Math.Cos(pan), gain * Math.Sin(pan), note.Reverb / 127.0);
    }

    /// <summary>
    /// Reads an AIFF sample once as mono floats, averaging stereo frames, with its loop.
    /// </summary>
    private (float[] Pcm, double Rate, AiffLoop? Loop) Sample(string path)
    {
        if (_samples.TryGetValue(path, out var cached)) return cached;
        var aiff = File.ReadAllBytes(path);
        var range = PcmSampleFile.AudioRange(aiff);
        int channels = range.PcmLength / range.Frames / 2;
        var pcm = new float[range.Frames];
        for (int frame = 0; frame < range.Frames; frame++)
        {
            double sum = 0;
            for (int c = 0; c < channels; c++)
                sum += BinaryPrimitives.ReadInt16BigEndian(aiff.AsSpan(range.PcmStart + (frame * channels + c) * 2));
            pcm[frame] = (float)(sum / channels / 32768.0);
        }
        return _samples[path] = (pcm, range.Rate, AiffLoopReader.Read(aiff, range.Frames));
    }

    private static short ToPcm(double value) => (short)Math.Round(Math.Clamp(value, -1, 1) * short.MaxValue);

    private static byte[] Wav(List<short> samples, int channels)
    {
        var wav = new byte[44 + samples.Count * 2];
        void Text(int at, string text) { for (int i = 0; i < 4; i++) wav[at + i] = (byte)text[i]; }
        Text(0, "RIFF");
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(4), wav.Length - 8);
        Text(8, "WAVE");
        Text(12, "fmt ");
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(16), 16);
        BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(20), 1);
        BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(22), (short)channels);
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(24), SampleRate);
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(28), SampleRate * channels * 2);
        BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(32), (short)(channels * 2));
        BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(34), 16);
        Text(36, "data");
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(40), samples.Count * 2);
        for (int i = 0; i < samples.Count; i++) BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(44 + i * 2), samples[i]);
        return wav;
    }

    /// <summary>
    /// One sounding note: a sample read at a fixed step, shaped by its envelope.
    /// </summary>
    private sealed class Voice(float[] pcm, AiffLoop? loop, double step, Sm64Envelope envelope,
        double releaseTick, double left, double right, double reverbSend)
    {
        private double _position;
        public double ReleaseTick { get; } = releaseTick;
        public double Left { get; } = left;
        public double Right { get; } = right;
        public double ReverbSend { get; } = reverbSend;
        public bool Done { get; private set; }

        public double Next(bool releasing)
        {
            if (Done) return 0;
            // A loop repeats while the note lasts, as the game does for any nonzero loop count;
            // a back-and-forth loop is played forward.
            if (loop is { Count: not 0 } l && _position >= l.End) _position = l.Start + (_position - l.End) % (l.End - l.Start);
            double gain = envelope.Next(releasing);
            if (envelope.Finished || _position >= pcm.Length) { Done = true; return 0; }
            int index = (int)_position;
            double fraction = _position - index;
            double value = pcm[index] + (index + 1 < pcm.Length ? pcm[index + 1] - pcm[index] : 0) * fraction;
            _position += step;
            return value * gain;
        }
    }
}
