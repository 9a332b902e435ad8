/*
 * Reading runs in three stages that share the parser's state: ReadSequence walks the sequence
 * script and collects channel starts, channel-reset masks, tempo operand offsets and
 * tick-to-offset positions; ReadChannel walks each start and fills one ChannelRead per channel
 * with setting timelines and layer start points; ReadLayer turns each layer script into notes.
 * LoadM64 clears all this state first, turns each ChannelRead into a track, and stores the
 * original bytes and snapshots of the tracks in an M64SequenceSaver that SaveM64, EncodeM64 and
 * SetChannelOrigin then use. An InvalidDataException stops reading but keeps what was already read
 * and reports it in LoadWarnings. ImportMidi resets the same state and gives the saver no source
 * bytes.
 */
namespace Sm64DecompLevelViewer.Services.Audio;

/// <summary>
/// Reads an .m64 sequence into note tracks (one per channel) for the editor, remembers what it
/// read so M64SequenceSaver can patch the same file, and imports Standard MIDI files. The sequence
/// script is walked first; then each channel start is walked in sequence order with the state its
/// channel kept from earlier starts, and every layer it sets is read up to the channel's next
/// start, its end, the sequence end or where the channel sets that layer again.
/// </summary>
internal class M64SequenceParser
{
    // Sequence ticks per quarter note, as M64TempoMap counts them.
    private const int TicksPerBeat = 48;
    // Layer pitch 39 is middle C, which MIDI numbers 60.
    private const int MidiPitchOffset = 21;
    /// <summary>
    /// Caps the commands read in one walk of the sequence, a channel start or a layer, so a script
    /// that never ends stops.
    /// </summary>
    private const int CommandLimit = 100_000;

    /// <summary>
    /// The first tempo command's value, or 120 when the script sets none.
    /// </summary>
    private byte _tempo = 120;
    /// <summary>
    /// An empty saver until a load or an import replaces it.
    /// </summary>
    private M64SequenceSaver _saver = new(null, [], [], 0);
    /// <summary>
    /// For each channel, the largest number of distinct layer slots set by any one of its starts.
    /// </summary>
    private readonly Dictionary<byte, int> _layerCounts = [];
    private byte[] _data = [];
    private bool _allowInheritedLarge;

    /// <summary>
    /// Setting Tempo also rewrites the tick-0 entry of TempoMap, so the initial tempo and the map
    /// stay in step.
    /// </summary>
    public byte Tempo { get => _tempo; set { TempoMap.SetTempo(0, value); _tempo = value; } }
    public M64TempoMap TempoMap { get; } = new();
    public int LoopStartTick { get; set; }
    public bool HasSequenceLoop { get; private set; }
    public int SequenceEndTick { get; private set; }
    public List<string> LoadWarnings { get; } = [];

    /// <summary>
    /// Channels that were never read give 0.
    /// </summary>
    public int GetChannelLayerCount(byte ch) => _layerCounts.GetValueOrDefault(ch);

    public List<M64Track> LoadM64(string path) => LoadM64(path, File.ReadAllBytes(path));

    /// <summary>
    /// allowInheritedLarge accepts channel starts that play large notes switched on by an earlier
    /// start of the same channel; without it such a start is reported in LoadWarnings, because
    /// SaveM64 rebuilds it only from its own 0xC4.
    /// </summary>
    public List<M64Track> LoadM64(string path, byte[] data, bool allowInheritedLarge = false)
    {
        // Every field is reset, so one parser can load several files in turn.
        _data = data;
        _allowInheritedLarge = allowInheritedLarge;
        _tempo = 120;
        TempoMap.Reset(120);
        LoadWarnings.Clear();
        _layerCounts.Clear();
        HasSequenceLoop = false;
        SequenceEndTick = 0;
        LoopStartTick = 0;
        var tracks = new Dictionary<byte, ChannelRead>();
        var starts = new List<M64ChannelStart>();
        // The file offset of each tempo byte with the tick where it runs, so the saver can patch
        // tempos in place.
        var tempoOperands = new List<(int Offset, int Tick)>();
        // Maps a tick to the offset of the first top-level command run at that tick; later
        // commands at the same tick are not recorded.
        var commandOffsets = new Dictionary<int, int>();
        // Stays -1 unless a top-level jump back to an earlier command is found.
        var loopOperand = -1;
        try
        {
            var events = ReadSequence(starts, tempoOperands, commandOffsets, ref loopOperand);
            var saved = new Dictionary<int, ChannelRead>();
            for (var i = 0; i < events.Count; i++)
            {
                if (events[i].Start is not { } start)
                {
                    // Initialising or disabling channels drops what they kept from earlier starts.
                    for (var c = 0; c < 16; c++) if ((events[i].Mask & 1 << c) != 0) saved.Remove(c);
                    continue;
                }
                // This start is read up to the tick of the same channel's next start; for example,
                // starts at ticks 0 and 96 make the first one stop at 96.
                var next = events.Skip(i + 1).FirstOrDefault(e => e.Start?.Channel == start.Channel)?.Start?.Tick;
                // The last start runs to the sequence end, or without a limit when no end tick was
                // found.
                var limit = next ?? (SequenceEndTick > 0 ? SequenceEndTick : int.MaxValue);
                // One ChannelRead per channel number collects the notes and timelines of all its
                // starts.
                if (!tracks.TryGetValue(start.Channel, out var channel))
                    tracks[start.Channel] = channel = new ChannelRead(start.Channel);
                // Large notes carry over only from an earlier start of this channel that no mask
                // event has dropped since.
                channel.Large = saved.TryGetValue(start.Channel, out var before) && before.Large;
                ReadChannel(channel, start, limit);
                saved[start.Channel] = channel;
            }
        }
        catch (InvalidDataException ex)
        {
            // A malformed script ends the load with whatever tracks were read so far, and the
            // message becomes a warning.
            LoadWarnings.Add(ex.Message);
        }
        // Without a loop, the loop start reads as 0.
        LoopStartTick = HasSequenceLoop ? LoopStartTick : 0;
        var result = tracks.Values.OrderBy(c => c.Track.ChannelIndex).Select(c => c.Finish()).ToList();
        // The saver keeps the original bytes, the channel starts and snapshots of the tracks as
        // loaded, which become the baseline SaveM64 uses when no notes were edited.
        _saver = new M64SequenceSaver(data, starts, result.Select(M64SequenceSaver.Snapshot).ToList(), SequenceEndTick)
        {
            TempoOperands = tempoOperands,
            LoopJumpOperand = loopOperand,
            LoopStartTick = LoopStartTick,
            CommandOffsets = commandOffsets
        };
        return result;
    }

    public M64SaveResult SaveM64(string path, List<M64Track> tracks, bool isNotesModified)
    {
        // The loop start is copied on every save because the property may have changed since the
        // load.
        _saver.LoopStartTick = LoopStartTick;
        // Without note edits only tempo and loop changes are written, from the notes as loaded.
        return _saver.Save(path, isNotesModified ? tracks : _saver.Baseline.Select(M64SequenceSaver.Snapshot).ToList(), Tempo, TempoMap);
    }

    public void SetChannelOrigin(byte channel, byte source) => _saver.SetOrigin(channel, source);

    public M64SaveResult EncodeM64(List<M64Track> tracks, out byte[]? bytes, bool allowInheritedLarge)
    {
        _saver.LoopStartTick = LoopStartTick;
        // Encodes into bytes through the out parameter instead of writing to a path.
        return _saver.Encode(tracks, Tempo, TempoMap, out bytes, allowInheritedLarge);
    }

    /// <summary>
    /// A channel start, or a null Start with a mask of the channels the command resets.
    /// </summary>
    private sealed record SequenceEvent(M64ChannelStart? Start, int Mask);

    private List<SequenceEvent> ReadSequence(List<M64ChannelStart> starts, List<(int, int)> tempoOperands,
        Dictionary<int, int> commandOffsets, ref int loopOperand)
    {
        var events = new List<SequenceEvent>();
        // Offset to tick for every command run at the top level; a jump to one of these offsets
        // marks the song loop.
        var visited = new Dictionary<int, int>();
        // Each frame holds a return address and a remaining count: -1 for a call, 1 to 256 for a
        // loop.
        var stack = new Stack<(int Address, int Remaining)>();
        int pos = 0, tick = 0;
        var tempoSeen = false;
        for (var count = 0; ; count++)
        {
            if (count > CommandLimit) throw new InvalidDataException("The sequence script does not end.");
            // Only top-level positions are recorded, since called code can run at many ticks.
            if (stack.Count == 0) { visited.TryAdd(pos, tick); commandOffsets.TryAdd(tick, pos); }
            var at = pos;
            var cmd = Byte(ref pos);
            switch (cmd)
            {
                case 0xFF:
                    // At the top level 0xFF ends the sequence; inside a call it returns.
                    if (stack.Count == 0) { SequenceEndTick = tick; return events; }
                    var frame = stack.Pop();
                    if (frame.Remaining != -1) throw new InvalidDataException($"The sequence ends inside a loop at 0x{at:X}.");
                    pos = frame.Address;
                    break;
                case 0xFE: tick++; break;
                case 0xFD: tick += Variable(ref pos); break;
                case 0xFC:
                    var call = Word(ref pos);
                    // The return address is the byte after the call operand.
                    Push(stack, (pos, -1));
                    pos = call;
                    break;
                case 0xFB:
                    var operand = pos;
                    var target = Word(ref pos);
                    // A jump back to a command already run at the top level is the song loop.
                    if (stack.Count == 0 && visited.TryGetValue(target, out var loopTick))
                    {
                        HasSequenceLoop = true;
                        LoopStartTick = loopTick;
                        SequenceEndTick = tick;
                        loopOperand = operand;
                        // An unchanged loop start keeps its exact target.
                        commandOffsets[loopTick] = target;
                        return events;
                    }
                    // Other jumps are followed: forward jumps, and any jump made inside a call.
                    pos = target;
                    break;
                case 0xF8:
                    var times = Byte(ref pos);
                    // A count of 0 means 256 passes.
                    Push(stack, (pos, times == 0 ? 256 : times));
                    break;
                case 0xF7:
                    // The top frame must be a loop, since call frames hold -1.
                    if (stack.Count == 0 || stack.Peek().Remaining < 1) throw new InvalidDataException($"Sequence loop end without loop start at 0x{at:X}.");
                    var loop = stack.Pop();
                    // With a count of 3 the body runs three times: the first end pushes 2 and
                    // jumps back, the second pushes 1, and the third pops the frame and falls
                    // through.
                    if (loop.Remaining > 1) { stack.Push((loop.Address, loop.Remaining - 1)); pos = loop.Address; }
                    break;
                case 0xFA or 0xF9 or 0xF5:
                    Word(ref pos);
                    Warn($"Sequence branch at 0x{at:X} depends on run-time values; only the fall-through path is read.");
                    break;
                case 0xDD:
                    var bpm = Byte(ref pos);
                    // pos - 1 is the offset of the tempo byte just read.
                    tempoOperands.Add((pos - 1, tick));
                    // A tempo of 0 is recorded as an operand but left out of the tempo map.
                    if (bpm > 0) TempoMap.SetTempo(tick, bpm);
                    // The first tempo command sets the initial tempo, even when it comes at a
                    // later tick.
                    if (!tempoSeen) { _tempo = bpm; tempoSeen = true; }
                    break;
                case 0xD7 or 0xD6:
                    events.Add(new(null, Word(ref pos)));
                    break;
                case >= 0x90 and <= 0x9F:
                    var pointer = pos;
                    // The low nibble is the channel; pointer is the offset of the address operand,
                    // so the saver can rewrite it.
                    var start = new M64ChannelStart((byte)(cmd & 0x0F), pointer, Word(ref pos), tick);
                    if (start.Offset >= _data.Length) throw new InvalidDataException($"Channel {start.Channel} starts outside the file at 0x{start.Offset:X}.");
                    starts.Add(start);
                    events.Add(new(start, 0));
                    break;
                default:
                    // The operands of other commands are skipped by size.
                    pos += M64CommandReader.GetSeqCmdSize(cmd, _data, ref pos);
                    break;
            }
            // A script that runs to the end of the file without 0xFF or a loop is malformed.
            if (pos >= _data.Length) throw new InvalidDataException($"The sequence script runs past the end of the file after 0x{at:X}.");
        }
    }

    /// <summary>
    /// Walks one channel start up to limit: its settings become timelines, and each layer it sets
    /// is read from the tick the channel sets it.
    /// </summary>
    private void ReadChannel(ChannelRead channel, M64ChannelStart start, int limit)
    {
        var stack = new Stack<(int Address, int Remaining)>();
        int pos = start.Offset, tick = start.Tick;
        // large starts from the state this channel inherited; ownLarge records whether this start
        // sets it itself.
        var large = channel.Large;
        var ownLarge = false;
        var layers = new HashSet<int>();
        var layerStarts = new List<(int Slot, int Offset, int Tick)>();
        // Commands are read only while the channel tick is below the limit, so anything after the
        // next start's tick is left to that start.
        for (var count = 0; tick < limit; count++)
        {
            if (count > CommandLimit) { Warn($"Channel {start.Channel} at 0x{start.Offset:X} does not yield; it was read only in part."); break; }
            var at = pos;
            if (pos >= _data.Length) throw new InvalidDataException($"Channel {start.Channel} runs past the end of the file.");
            var cmd = Byte(ref pos);
            if (cmd == 0xFF || cmd == 0xF3)
            {
                // The channel's end frees its layers; a hang stops only its own script.
                if (cmd == 0xF3 || stack.Count == 0) { if (cmd == 0xFF) limit = tick; break; }
                var frame = stack.Pop();
                if (frame.Remaining != -1) throw new InvalidDataException($"Channel {start.Channel} ends inside a loop at 0x{at:X}.");
                pos = frame.Address;
            }
            else if (cmd == 0xFE) tick++;
            else if (cmd == 0xFD) tick += Variable(ref pos);
            else if (cmd == 0xFC) { var call = Word(ref pos); Push(stack, (pos, -1)); pos = call; }
            else if (cmd == 0xFB)
            {
                var target = Word(ref pos);
                // A backward jump with no limit would repeat forever; with a limit, jumps are
                // followed until the tick reaches it.
                if (limit == int.MaxValue && target <= at) { Warn($"Channel {start.Channel} loops at 0x{at:X}; only its first pass is read."); break; }
                pos = target;
            }
            else if (cmd == 0xF8) { var times = Byte(ref pos); Push(stack, (pos, times == 0 ? 256 : times)); }
            else if (cmd == 0xF7)
            {
                if (stack.Count == 0 || stack.Peek().Remaining < 1) throw new InvalidDataException($"Channel loop end without loop start at 0x{at:X}.");
                var loop = stack.Pop();
                if (loop.Remaining > 1) { stack.Push((loop.Address, loop.Remaining - 1)); pos = loop.Address; }
            }
            else if (cmd == 0xF6) { if (stack.Count > 0) stack.Pop(); }
            else if (cmd is 0xFA or 0xF9 or 0xF5)
            {
                Word(ref pos);
                Warn($"Channel {start.Channel} branch at 0x{at:X} depends on run-time values; only the fall-through path is read.");
            }
            else if ((cmd & 0xF0) == 0x90)
            {
                var target = Word(ref pos);
                layers.Add(cmd & 0x0F);
                // Records slot n and its script offset at the current tick; the layers are read
                // after the channel walk.
                layerStarts.Add((cmd & 0x0F, target, tick));
            }
            else if ((cmd & 0xF0) == 0x10)
            {
                Word(ref pos);
                Warn($"Channel {start.Channel} starts another channel at 0x{at:X}; that channel is not read.");
            }
            else if (cmd == 0xC4) { large = true; ownLarge = true; }
            else if (cmd == 0xC3) { large = false; ownLarge = true; }
            else if (cmd == 0xC1) channel.Set(channel.Instruments, tick, Byte(ref pos));
            else if (cmd == 0xC6) channel.Set(channel.Banks, tick, Byte(ref pos));
            else if (cmd == 0xDF) channel.Set(channel.Volumes, tick, Byte(ref pos));
            else if (cmd == 0xDD) channel.Set(channel.Pans, tick, Byte(ref pos));
            else if (cmd == 0xD4) channel.Set(channel.Reverbs, tick, Byte(ref pos));
            else if (cmd == 0xD3) channel.Track.PitchChanges.Add((tick, Byte(ref pos)));
            else pos += M64CommandReader.GetChanCmdSize(cmd, _data, ref pos);
        }
        channel.Large = large;
        // The count is the distinct slots this start set, kept as the largest over all of the
        // channel's starts.
        _layerCounts[start.Channel] = Math.Max(_layerCounts.GetValueOrDefault(start.Channel), layers.Count);
        // Warns only when large notes are in force, this start did not set them, and it plays at
        // least one layer.
        if (large && !ownLarge && layerStarts.Count > 0 && !_allowInheritedLarge)
            Warn($"Channel {start.Channel} at 0x{start.Offset:X} plays large notes switched on by an earlier start; it cannot be saved on its own.");
        // Setting a slot again restarts that layer from the new script.
        for (var i = 0; i < layerStarts.Count; i++)
            ReadLayer(channel, layerStarts[i].Slot, layerStarts[i].Offset, layerStarts[i].Tick,
                layerStarts.Skip(i + 1).Where(l => l.Slot == layerStarts[i].Slot).Select(l => l.Tick).DefaultIfEmpty(limit).First(), large);
    }

    private void ReadLayer(ChannelRead channel, int slot, int pos, int tick, int limit, bool large)
    {
        var stack = new Stack<(int Address, int Remaining)>();
        // Keys are jump targets plus the stack contents, so the same target reached with different
        // calls or loops counts as new.
        var visited = new HashSet<string>();
        // An instrument of -1 means the note takes the channel's instrument at its tick.
        int transpose = 0, lastDelay = 0, instrument = -1, defaultDelay = 0;
        byte shortVelocity = 0, shortGate = 0;
        for (var count = 0; tick < limit; count++)
        {
            if (count > CommandLimit) { Warn($"Channel {channel.Track.ChannelIndex} layer {slot} does not end; it was read only in part."); return; }
            var at = pos;
            if (pos >= _data.Length) throw new InvalidDataException($"Channel {channel.Track.ChannelIndex} layer {slot} runs past the end of the file.");
            var cmd = Byte(ref pos);
            if (cmd < 0xC0)
            {
                // The top two bits choose the note format and the low six bits hold the pitch;
                // 0x67 is format 1, pitch 39.
                int format = cmd >> 6, delay;
                byte velocity, gate = 0;
                if (large)
                {
                    // Large notes give their own delay except in format 2, then a velocity byte,
                    // then a gate byte except in format 1.
                    delay = format == 2 ? lastDelay : Variable(ref pos);
                    velocity = Byte(ref pos);
                    if (format != 1) gate = Byte(ref pos);
                }
                else
                {
                    // Short notes read a delay only in format 0; format 1 uses the 0xC3 default
                    // and format 2 the last delay, and velocity and gate come from 0xC1 and 0xC9.
                    delay = format == 0 ? Variable(ref pos) : format == 1 ? defaultDelay : lastDelay;
                    velocity = shortVelocity;
                    gate = shortGate;
                }
                // Only notes that read an explicit delay update the delay that format 2 repeats.
                if (format == 0 || large && format == 1) lastDelay = delay;
                channel.Notes.Add(new M64Note
                {
                    StartTick = tick,
                    DurationTicks = delay,
                    Pitch = (byte)Math.Clamp((cmd & 0x3F) + transpose, 0, 127),
                    Velocity = velocity,
                    Gate = gate,
                    CommandType = (byte)format,
                    Instrument = (byte)(instrument >= 0 ? instrument : channel.At(channel.Instruments, tick, 0)),
                    LayerIndex = slot
                });
                // The next note starts after this delay; a delay of 0 stacks notes on the same
                // tick.
                tick += delay;
            }
            else if (cmd == 0xFF)
            {
                // 0xFF at the top level ends the layer; inside a call it returns.
                if (stack.Count == 0) return;
                var frame = stack.Pop();
                if (frame.Remaining != -1) throw new InvalidDataException($"A layer ends inside a loop at 0x{at:X}.");
                pos = frame.Address;
            }
            else if (cmd == 0xFC) { var call = Word(ref pos); Push(stack, (pos, -1)); pos = call; }
            else if (cmd == 0xFB)
            {
                var target = Word(ref pos);
                // An endless layer repeats until its channel restarts; with nothing to stop it,
                // only its first pass is read.
                if (!visited.Add(target + ":" + string.Join(",", stack)) && limit == int.MaxValue)
                {
                    Warn($"Channel {channel.Track.ChannelIndex} layer {slot} loops at 0x{at:X}; only its first pass is read.");
                    return;
                }
                pos = target;
            }
            else if (cmd == 0xF8) { var times = Byte(ref pos); Push(stack, (pos, times == 0 ? 256 : times)); }
            else if (cmd == 0xF7)
            {
                if (stack.Count == 0 || stack.Peek().Remaining < 1) throw new InvalidDataException($"Layer loop end without loop start at 0x{at:X}.");
                var loop = stack.Pop();
                if (loop.Remaining > 1) { stack.Push((loop.Address, loop.Remaining - 1)); pos = loop.Address; }
            }
            else if (cmd == 0xC0) tick += Variable(ref pos);
            else if (cmd == 0xC1) shortVelocity = Byte(ref pos);
            else if (cmd == 0xC2) transpose = (sbyte)Byte(ref pos);
            else if (cmd == 0xC3) defaultDelay = Variable(ref pos);
            else if (cmd == 0xC6) { var value = Byte(ref pos); if (value != 0xFF) instrument = value; }
            else if (cmd == 0xC9) shortGate = Byte(ref pos);
            else { var size = M64CommandReader.GetLayerCmdSize(cmd, _data, ref pos); pos += size; }
        }
    }

    /// <summary>
    /// One channel's notes and settings over all its starts; each setting is a (tick, value)
    /// timeline so a note takes the value in force where it starts.
    /// </summary>
    private sealed class ChannelRead(byte index)
    {
        public M64Track Track { get; } = new() { ChannelIndex = index };
        public List<M64Note> Notes { get; } = [];
        /// <summary>
        /// Each timeline lists values in the order they were read.
        /// </summary>
        public readonly List<(int Tick, byte Value)> Instruments = [], Banks = [], Volumes = [], Pans = [], Reverbs = [];
        public bool Large { get; set; }

        public void Set(List<(int Tick, byte Value)> timeline, int tick, byte value) => timeline.Add((tick, value));

        /// <summary>
        /// Gives the last value set at or before tick; a note before the first entry takes that
        /// first value, and fallback is used only when nothing was set. With volumes at ticks 48
        /// and 96 of 100 and 80, tick 10 and tick 50 give 100 and tick 100 gives 80.
        /// </summary>
        public byte At(List<(int Tick, byte Value)> timeline, int tick, byte fallback) =>
            timeline.Where(e => e.Tick <= tick).Select(e => e.Value).DefaultIfEmpty(timeline.Count > 0 ? timeline[0].Value : fallback).Last();

        public M64Track Finish()
        {
            // The track-level instrument, bank and volume are the first values the channel set.
            Track.Instrument = Instruments.Count > 0 ? Instruments[0].Value : (byte)0;
            Track.Bank = Banks.Count > 0 ? Banks[0].Value : (byte)0;
            Track.Volume = Volumes.Count > 0 ? Volumes[0].Value : (byte)127;
            // Notes are ordered by start tick, then layer, and each takes the volume, pan and
            // reverb in force where it starts.
            foreach (var note in Notes.OrderBy(n => n.StartTick).ThenBy(n => n.LayerIndex))
            {
                note.ChannelVolume = At(Volumes, note.StartTick, 127);
                note.ChannelPan = At(Pans, note.StartTick, 64);
                note.Reverb = At(Reverbs, note.StartTick, 0);
                Track.Notes.Add(note);
            }
            return Track;
        }
    }

    private void Warn(string message)
    {
        // Identical messages are listed only once.
        if (!LoadWarnings.Contains(message)) LoadWarnings.Add(message);
    }

    private static void Push(Stack<(int, int)> stack, (int, int) frame)
    {
        // A fifth nested call or loop is rejected.
        if (stack.Count >= 4) throw new InvalidDataException("Script calls and loops exceed the game's four stack entries.");
        stack.Push(frame);
    }

    private byte Byte(ref int pos)
    {
        // The unsigned comparison also rejects a negative pos.
        if ((uint)pos >= (uint)_data.Length) throw new InvalidDataException($"The sequence is truncated at 0x{pos:X}.");
        return _data[pos++];
    }

    /// <summary>
    /// Two bytes, high byte first.
    /// </summary>
    private int Word(ref int pos) => Byte(ref pos) << 8 | Byte(ref pos);

    private int Variable(ref int pos)
    {
        int first = Byte(ref pos);
        // One byte below 0x80, else two: 0x81 0x20 gives 0x120, which is 288.
        return (first & 0x80) == 0 ? first : (first & 0x7F) << 8 | Byte(ref pos);
    }

    /// <summary>
    /// Reads a Standard MIDI file (formats 0 and 1, ticks-per-quarter timing): note on/off pairs
    /// become notes, program and volume controls set each track's instrument and volume, tempo
    /// events fill the tempo map, and each MIDI channel becomes the sequence channel of the same
    /// number. The result is a new sequence, saved with a fresh header.
    /// </summary>
    public List<M64Track> ImportMidi(string path)
    {
        var data = File.ReadAllBytes(path);
        int pos = 0;
        // These local readers share pos and throw on truncated data.
        string Id() { if (pos + 4 > data.Length) throw new InvalidDataException("Truncated MIDI file."); var id = System.Text.Encoding.ASCII.GetString(data, pos, 4); pos += 4; return id; }
        int Read() => pos < data.Length ? data[pos++] : throw new InvalidDataException("Truncated MIDI file.");
        int Number(int bytes) { var value = 0; for (var i = 0; i < bytes; i++) value = value << 8 | Read(); return value; }
        // MIDI variable length, seven bits per byte while the top bit is set: 0x81 0x00 gives 128.
        int Vlq() { int value = 0, b; do { b = Read(); value = value << 7 | b & 0x7F; } while ((b & 0x80) != 0); return value; }
        if (Id() != "MThd") throw new InvalidDataException("Not a Standard MIDI file.");
        // Jumping to the header's stated end skips any header bytes beyond the three fields read
        // here.
        var headerEnd = Number(4) + pos;
        // The format field is read and not used.
        Number(2);
        var trackCount = Number(2);
        var division = Number(2);
        if ((division & 0x8000) != 0 || division == 0) throw new InvalidDataException("MIDI files timed in SMPTE frames are not supported.");
        pos = headerEnd;
        // Converts MIDI ticks to sequence ticks at 48 per quarter: with a division of 480, tick
        // 960 becomes 96; a result beyond int range throws.
        int Tick(long midiTick) => checked((int)Math.Round(midiTick * (double)TicksPerBeat / division));

        var programs = new Dictionary<int, byte>();
        var volumes = new Dictionary<int, byte>();
        var notes = new Dictionary<int, List<M64Note>>();
        var tempos = new SortedDictionary<int, double>();
        // Stops after the declared track count or at the end of the data.
        for (var t = 0; t < trackCount && pos < data.Length; t++)
        {
            if (Id() != "MTrk") throw new InvalidDataException("Malformed MIDI track.");
            var end = Number(4) + pos;
            long time = 0;
            var status = 0;
            // Starts are queued per channel and key, so overlapping notes of the same key are
            // paired first in, first out; notes never switched off are not added.
            var open = new Dictionary<(int Channel, int Key), Queue<(long Start, int Velocity)>>();
            while (pos < end)
            {
                time += Vlq();
                var b = data[pos];
                // A data byte here keeps the previous status (running status).
                if (b >= 0x80) { status = b; pos++; }
                if (status == 0xFF)
                {
                    var type = Read();
                    var length = Vlq();
                    // Microseconds per quarter note become beats per minute: 500000 gives 120. A
                    // later tempo at the same sequence tick replaces an earlier one.
                    if (type == 0x51 && length == 3) tempos[Tick(time)] = 60_000_000.0 / Number(3);
                    else pos += length;
                    if (type == 0x2F) break;
                    continue;
                }
                // System exclusive data is skipped by its length.
                if (status is 0xF0 or 0xF7) { pos += Vlq(); continue; }
                if (status < 0x80) throw new InvalidDataException("MIDI data without a status byte.");
                int kind = status & 0xF0, channel = status & 0x0F;
                var first = Read();
                // Program change and channel pressure carry one data byte; the other messages
                // carry two.
                var second = kind is 0xC0 or 0xD0 ? 0 : Read();
                // Across all tracks, the first program and the first volume controller of a
                // channel win.
                if (kind == 0xC0) programs.TryAdd(channel, (byte)first);
                else if (kind == 0xB0 && first == 7) volumes.TryAdd(channel, (byte)second);
                else if (kind == 0x90 && second > 0)
                {
                    if (!open.TryGetValue((channel, first), out var queue)) open[(channel, first)] = queue = new();
                    queue.Enqueue((time, second));
                }
                else if (kind == 0x80 || kind == 0x90)
                {
                    // An off with no open note is ignored.
                    if (!open.TryGetValue((channel, first), out var queue) || queue.Count == 0) continue;
                    var (start, velocity) = queue.Dequeue();
                    if (!notes.TryGetValue(channel, out var list)) notes[channel] = list = [];
                    list.Add(new M64Note
                    {
                        StartTick = Tick(start),
                        DurationTicks = Math.Max(1, Tick(time) - Tick(start)),
                        Pitch = (byte)Math.Clamp(first - MidiPitchOffset, 0, 127),
                        Velocity = (byte)velocity,
                        ChannelPan = 64
                    });
                }
            }
            pos = end;
        }

        // Only channels with notes become tracks, even when a program or volume was given.
        var tracks = notes.OrderBy(n => n.Key).Select(n =>
        {
            var track = new M64Track { ChannelIndex = (byte)n.Key, Instrument = programs.GetValueOrDefault(n.Key), Volume = volumes.GetValueOrDefault(n.Key, (byte)127) };
            foreach (var note in n.Value.OrderBy(x => x.StartTick))
            {
                note.Instrument = track.Instrument;
                note.ChannelVolume = track.Volume;
                track.Notes.Add(note);
            }
            return track;
        }).ToList();
        // The initial tempo comes from a tempo event at tick 0, else 120; 133.3 rounds to 133, and
        // values are kept within 1 to 255.
        var initial = tempos.Count > 0 && tempos.First().Key == 0 ? tempos.First().Value : 120.0;
        _tempo = (byte)Math.Clamp(Math.Round(initial), 1, 255);
        TempoMap.Reset(_tempo);
        // Later tempo changes are rounded and clamped the same way.
        foreach (var change in tempos.Where(c => c.Key > 0)) TempoMap.SetTempo(change.Key, Math.Clamp(Math.Round(change.Value), 1, 255));
        LoadWarnings.Clear();
        _layerCounts.Clear();
        HasSequenceLoop = false;
        LoopStartTick = 0;
        SequenceEndTick = M64PreviewSchedule.GetEndTick(tracks);
        // The saver has no source bytes, channel starts or baseline, so the import is saved as a
        // new sequence.
        _saver = new M64SequenceSaver(null, [], [], SequenceEndTick);
        return tracks;
    }
}
