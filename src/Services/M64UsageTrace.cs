/*
 * Statically walks SM64 audio sequence scripts (sequence, channel and layer level) and records,
 * for each note it can reach, the bank, instrument and final pitch as SampleNoteUse entries in
 * Notes. Binary builds the byte decoder that Walk calls for one instruction at a time, and Run
 * seeds a start state and then drains a shared work queue. A sequence's channel starts are walked
 * at once and memoized, while a channel's layer starts are queued and traced later by the same Run
 * loop. Branches on values the scan cannot know are followed both ways and marked uncertain, and
 * commands whose effect depends on timing across channels abort the trace with
 * InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Sm64DecompLevelViewer.Services;

// Interprets binary sequence scripts and collects the bank, instrument and pitch of every reachable note.
internal sealed class M64UsageTrace
{
    /// <summary>
    /// Decodes one instruction from (pc, kind, large-note flag); Walk calls it for every step and
    /// never reads bytes itself.
    /// </summary>
    readonly Func<int, string, bool, Instruction> _read;
    /// <summary>
    /// Prefix used in every note description and Problems entry.
    /// </summary>
    readonly string _source;
    /// <summary>
    /// Step budget shared by all Walk calls of this instance, including nested channel walks.
    /// </summary>
    int _steps = 0;

    const string Flow = "ff end;fe delay1;fd delay v;fc call w;fb jump w;fa beqz w;f9 bltz w;f8 loop b;f7 loopend;f5 bgez w";

    /// <summary>
    /// The reader is expected to throw on bytes it cannot decode, so each failure surfaces as
    /// InvalidDataException from Run.
    /// </summary>
    public M64UsageTrace(Func<int, string, bool, Instruction> read, string source)
    {
        _read = read;
        _source = source;
    }

    /// <summary>
    /// Next is the address just after the decoded bytes; Walk moves the program counter there
    /// before it applies any jump.
    /// </summary>
    internal sealed record Instruction(string Op, int[] Args, int Next);
    /// <summary>
    /// Remaining is -1 for a call frame and the number of passes left for a loop frame.
    /// </summary>
    internal readonly record struct Frame(int Address, int Remaining);
    /// <summary>
    /// Records compare by value, so two States are equal only when every field matches; Walk's
    /// visited set and the channel memo rely on this. Stack holds frames as "address,remaining;"
    /// and Launches holds pending starts as "slot=address;".
    /// </summary>
    private sealed record State(int Pc, string Kind, int Bank = 0, int Instrument = -1, int InstrumentBank = 0, int SequenceTranspose = 0, int ChannelTranspose = 0, int LayerTranspose = 0, bool Large = false, int? Value = null, int Portamento = -1, int PortamentoMode = 0, int Velocity = 0, bool Certain = true, bool Started = false, string Stack = "", string Launches = "", bool ChannelDrums = false);
    /// <summary>
    /// Builds a tracer over a raw sequence image whose decoder is a closure over data; pos is local
    /// to each call, so decoding holds no state between instructions.
    /// </summary>
    public static M64UsageTrace Binary(byte[] data, string source, string region)
    {
        if (region is not ("us" or "jp")) throw new InvalidDataException("binary usage tracing is currently supported for us/jp; regional scripts remain unconfirmed");
        M64UsageTrace t = new(
            (pc, kind, large) =>
            {
                int pos = pc;
                int C()
                {
                    // Reading past either end of data, including through a bad jump target, is
                    // reported as truncation.
                    if (pos >= data.Length || pos < 0) throw new InvalidDataException("truncated sequence");
                    return data[pos++];
                }
                // Big-endian 16-bit read, used for addresses ("w" operands).
                int S() => C() << 8 | C();
                // Variable-length value: a byte with the high bit set takes one more byte, so 0x81
                // 0x20 gives (1 << 8) | 0x20 = 288, while 0x40 alone gives 64.
                int V() { int b = C(); return b >= 128 ? (b & 127) << 8 | C() : b; }
                int op = C();
                string? known = null;
                string[]? args = null;
                // Layer opcodes below 0xC0 are notes: the top two bits select format 0, 1 or 2 and
                // the low six bits are the semitone.
                if (kind == "layer" && op < 192)
                {
                    int format = op >> 6;
                    var noteArgs = new List<int> { op & 63 };
                    // Large formats read, after the semitone: format 0 a V, a byte and a byte;
                    // format 1 a V and a byte; format 2 two bytes. In each case the velocity byte
                    // is the one Walk picks from Args.
                    if (large) { if (format != 2) noteArgs.Add(V()); noteArgs.Add(C()); if (format != 1) noteArgs.Add(C()); }
                    else
                    {
                        // Small notes carry only a V for format 0; formats 1 and 2 are a single
                        // byte.
                        if (format == 0) noteArgs.Add(V());
                    }
                    return new((large ? "note" : "smallnote") + format, noteArgs.ToArray(), pos);
                }
                if (kind == "seq")
                {
                    // 0x90 to 0x9F start channel op & 15 at a 16-bit address.
                    if ((op & 0xf0) == 0x90) return new("startchannel", new[] { op & 15, S() }, pos);
                    if (op < 0x10) return new("testchdisabled", new[] { op & 15 }, pos);
                    // 0x50-0x5F, 0x70-0x7F and 0x80-0x8F map to subvariation, setvariation and
                    // getvariation and read no operands.
                    if ((op & 0xf0) is 0x50 or 0x70 or 0x80) return new(op < 0x70 ? "subvariation" : op < 0x80 ? "setvariation" : "getvariation", Array.Empty<int>(), pos);
                    Seq.TryGetValue(op, out known);
                }
                else if (kind == "chan")
                {
                    // Opcodes below 0xC0 use the high nibble to pick the command and the low
                    // nibble as its channel or layer index.
                    if (op < 0xc0)
                    {
                        // Indexed by op >> 4, so the twelve names cover 0x00 through 0xBF.
                        string[] ops = { "testlayerfinished", "startchannel", "disablechannel", "iowriteval2", "ioreadval2", "ioreadvalsub", "setnotepriority", "iowriteval", "ioreadval", "setlayer", "freelayer", "dynsetlayer" };
                        var extra = new List<int> { op & 15 };
                        // startchannel (0x1X) and setlayer (0x9X) also take a 16-bit address.
                        if ((op & 0xf0) is 0x10 or 0x90) extra.Add(S());
                        // iowriteval2 (0x3X) and ioreadval2 (0x4X) also take one byte.
                        if ((op & 0xf0) is 0x30 or 0x40) extra.Add(C());
                        return new(ops[op >> 4], extra.ToArray(), pos);
                    }
                    Chan.TryGetValue(op, out known);
                }
                else
                {
                    // 0xD0-0xDF and 0xE0-0xEF pick velocity or duration from a table slot given by
                    // the low nibble.
                    if (op is >= 0xd0 and <= 0xef) return new(op < 0xe0 ? "setshortnotevelocityfromtable" : "setshortnotedurationfromtable", new[] { op & 15 }, pos);
                    Layer.TryGetValue(op, out known);
                }
                // Any kind other than "seq" or "chan" is decoded with the layer table, so the
                // error names the kind as passed.
                if (known is null) throw new InvalidDataException($"unsupported {kind} opcode {op:X2} at {pc:X}");
                var row = known.Split(' ');
                args = row.Skip(1).ToArray();
                var values = new List<int>();
                // Operands are read in table order: "w" as a word, "v" as a variable-length value,
                // anything else as one byte.
                foreach (var spec in args) values.Add(spec == "w" ? S() : spec == "v" ? V() : C());
                // portamento takes one more operand after its two bytes: a byte when bit 7 of the
                // mode byte is set, otherwise a variable-length value.
                if (row[0] == "portamento") values.Add((values[0] & 128) != 0 ? C() : V());
                return new(row[0], values.ToArray(), pos);
            }, source);
        return t;
    }
    /// <summary>
    /// Each row is split on its first two characters as a hex opcode and, from index 3, the command
    /// name followed by its operand specs.
    /// </summary>
    static Dictionary<int, string> Table(string rows) => rows.Split(';').ToDictionary(r => Convert.ToInt32(r.Trim()[..2], 16), r => r.Trim()[3..]);
    /// <summary>
    /// Filled only by note commands in Walk; entries from paths after an unknown branch or a table
    /// velocity are marked uncertain.
    /// </summary>
    public List<SampleNoteUse> Notes { get; } = new();
    /// <summary>
    /// Each distinct message is added once.
    /// </summary>
    public List<string> Problems { get; } = new();
    /// <summary>
    /// States still to trace: uncertain branch targets and layer starts; channel starts do not go
    /// through it.
    /// </summary>
    readonly Queue<State> _pending = new();
    /// <summary>
    /// Start states already given to Run, so repeating the same arguments does nothing.
    /// </summary>
    readonly HashSet<State> _entries = new();
    /// <summary>
    /// Final state of each channel index, used as the starting context the next time that channel
    /// is started.
    /// </summary>
    readonly Dictionary<int, State> _channels = new();
    /// <summary>
    /// Memo from a channel start state to its end state, so identical starts are walked once.
    /// </summary>
    readonly Dictionary<State, State> _channelResults = new();

    /// <summary>
    /// Traces from pc as a script of the given kind ("seq", "chan" or "layer"), starting with the
    /// large-note flag, bank index and instrument given; certain marks whether its notes count as
    /// confirmed. A start already run is not traced twice.
    /// </summary>
    public void Run(int pc, string kind, bool certain, bool large, int bank, int instrument)
    {
        // InstrumentBank is set to the starting bank so a supplied instrument resolves against it
        // until setinstr records a new one.
        var entry = new State(pc, kind, Bank: bank, Instrument: instrument, InstrumentBank: bank, Large: large, Certain: certain);
        if (!_entries.Add(entry)) return;
        _pending.Enqueue(entry);
        while (_pending.TryDequeue(out var state)) Walk(state);
    }

    /// <summary>
    /// Runs one script until it ends, hangs, reaches a state it has already had, or uses up the
    /// step budget, and returns the state it reached.
    /// </summary>
    State Walk(State s)
    {
        // Visited is per call: returning to an identical state (same pc, stack, transposes, value
        // and so on) means a loop with no new effect, and the walk stops there.
        var visited = new HashSet<State>();
        while (visited.Add(s))
        {
            // Past 200,000 steps in total the walk stops silently and returns its current state.
            if (++_steps > 200_000) return s;
            var command = _read(s.Pc, s.Kind, s.Large);
            var command_pc = s.Pc;
            // The program counter advances before the switch, so call and loop frames save the
            // address after the command.
            s = s with { Pc = command.Next };
            switch (command.Op)
            {
                case "end":
                    // End with an empty stack finishes the script after publishing any pending
                    // launches.
                    if (s.Stack.Length == 0) return Flush(s);
                    else
                    {
                        var f = Pop(ref s);
                        // Returning while a loop frame is on top of the stack is rejected, since
                        // end only unwinds call frames.
                        if (f.Remaining != -1) throw new InvalidDataException("end inside an unterminated loop");
                        s = s with { Pc = f.Address };
                    }
                    break;
                case "hang":
                    return Flush(s);
                case "delay" or "delay1":
                    s = Flush(s);
                    break;
                case "jump":
                    s = s with { Pc = command.Args[0] };
                    break;
                case "call":
                    // Call frames store -1 so loopend and end can tell them apart from loops.
                    s = Push(s, new(s.Pc, -1)) with { Pc = command.Args[0] };
                    break;
                case "loop":
                    // A count of 0 means 256 passes; the saved address is the first command of the
                    // body.
                    s = Push(s, new(s.Pc, command.Args[0] == 0 ? 256 : command.Args[0]));
                    break;
                case "loopend":
                    var loop = Pop(ref s);
                    // A call frame (-1) on top of the stack means this loopend has no matching
                    // loop.
                    if (loop.Remaining <= 0) throw new InvalidDataException("loopend without loop");
                    // With a count of 3: the first loopend pushes 2 and jumps back, the second
                    // pushes 1, the third drops the frame and falls through, so the body runs
                    // three times.
                    if (loop.Remaining > 1) s = Push(s, loop with { Remaining = loop.Remaining - 1 }) with { Pc = loop.Address };
                    break;
                case "break":
                    // Drops the innermost frame without jumping.
                    Pop(ref s);
                    break;
                case "beqz" or "bltz" or "bgez":
                    // When the value is known the branch is decided exactly; otherwise the target
                    // is queued and the fall-through is continued, both marked uncertain.
                    if (s.Value is { } v)
                    {
                        var taken = command.Op switch { "beqz" => v == 0, "bltz" => v < 0, _ => v >= 0 };
                        if (taken) s = s with { Pc = command.Args[0] };
                    }
                    else
                    {
                        if (!Problems.Contains($"{_source}: runtime-dependent conditional branch")) Problems.Add($"{_source}: runtime-dependent conditional branch");
                        _pending.Enqueue(s with { Pc = command.Args[0], Certain = false });
                        s = s with { Certain = false };
                    }
                    break;
                case "setval":
                    // Sequence scripts keep the byte unsigned; channel and layer scripts
                    // sign-extend it, so 200 becomes -56.
                    s = s with { Value = s.Kind == "seq" ? command.Args[0] : (sbyte)command.Args[0] };
                    break;
                case "subtract":
                    // Non-sequence results wrap to a signed byte, and an unknown value stays
                    // unknown.
                    s = s with { Value = s.Value is not null ? (s.Kind == "seq" ? s.Value.Value - command.Args[0] : (sbyte)(s.Value.Value - command.Args[0])) : null };
                    break;
                case "bitand":
                    s = s with { Value = s.Value is not null ? (s.Kind == "seq" ? s.Value.Value & command.Args[0] : (sbyte)(s.Value.Value & command.Args[0])) : null };
                    break;
                case "readseq" or "getvariation" or "subvariation" or "ioreadvalsub"
                    or "testchdisabled" or "testlayerfinished" or "ioreadval" or "ioreadval2":
                    // Reads execution-channel variables or unknown/NULL tables, whose value cannot be established from a standalone scan.
                    s = s with { Value = null };
                    break;
                case "startchannel":
                    // All sequence players share one pool and allocation order. A start/flush is observable from
                    // either channel; leave such interleavings to a complete transport model.
                    if (s.Kind != "seq")
                        throw new InvalidDataException("cross-channel start requires shared channel state");
                    // Only recorded here; the channel is walked when the sequence next delays,
                    // ends or hangs.
                    s = Launch(s, command.Args[0], command.Args[1]);
                    break;
                case "initchannels" or "disablechannels":
                    // Each set bit of the 16-bit mask clears that channel's saved state and any
                    // start still pending for it.
                    for (int c = 0; c < 16; c++) if ((command.Args[0] & 1 << c) != 0)
                    {
                        _channels.Remove(c);
                        s = RemoveLaunch(s, c);
                    }
                    break;
                case "disablechannel":
                    // Disabling a channel observed before its yield is order-sensitive.
                    throw new InvalidDataException("cross-channel stop requires shared transport timing");
                case "freelayer":
                    // Stopping a started layer changes the parent, and a channel-scoped free can also remove one already published.
                    if (s.Started)
                        throw new InvalidDataException("layer stop after a yield requires shared transport timing");
                    // Before the first yield, freeing a layer only cancels its pending start.
                    s = RemoveLaunch(s, command.Args[0]);
                    break;
                case "setlayer":
                    // A second setlayer for the same slot replaces the earlier address before it
                    // is flushed.
                    s = Launch(s, command.Args[0], command.Args[1]);
                    break;
                case "setbank":
                    // Some channels select the bank before their first yield and do not alter layers already launched.
                    // After a yield the relation to those layers is order-sensitive instead of schedule-independent.
                    if (s.Started && s.Bank != command.Args[0])
                        throw new InvalidDataException("bank changes while layers may be active");
                    s = s with { Bank = command.Args[0] };
                    break;
                case "setinstr":
                    if (s.Kind == "layer" && command.Args[0] >= 127)
                        throw new InvalidDataException("regional layer instrument override requires runtime validation");
                    if (s.Started && s.Instrument != command.Args[0])
                        throw new InvalidDataException("instrument changes while layers may be active");
                    // The bank is captured with the instrument, so a later setbank does not change
                    // which bank this instrument's notes report.
                    s = s with { Instrument = command.Args[0], InstrumentBank = s.Bank };
                    break;
                case "transposerel" or "transpose":
                    if (s.Kind != "layer" && s.Started)
                        throw new InvalidDataException("parent transposition changes while child scripts may be active");
                    // The operand is read as signed for sequence and channel transposes.
                    int t = (sbyte)command.Args[0];
                    // transposerel adds to the current sequence transpose and transpose replaces
                    // it, both wrapped to a signed byte; the layer stores the raw byte, which the
                    // mask on the pitch sum makes equal to its signed value, e.g. 0xFE acts as -2.
                    s = s.Kind == "seq"
                        ? s with { SequenceTranspose = (sbyte)((command.Op is "transposerel" ? s.SequenceTranspose : 0) + t) }
                        : s.Kind == "chan" ? s with { ChannelTranspose = t } : s with { LayerTranspose = command.Args[0] };
                    break;
                case "largenoteson" or "largenotesoff":
                    // The flag is copied into layer states when they start, which is why changing
                    // it after a yield is refused.
                    bool large = command.Op == "largenoteson";
                    if (s.Started && s.Large != large)
                        throw new InvalidDataException("note format changes while layers may be active");
                    s = s with { Large = large };
                    break;
                case "portamento":
                    // Target pitch uses all three transposes; a result of 128 or more becomes 0.
                    int portPitch = (command.Args[1] + s.SequenceTranspose + s.ChannelTranspose + s.LayerTranspose) & 255;
                    s = s with { Portamento = portPitch < 128 ? portPitch : 0, PortamentoMode = command.Args[0] & 127 };
                    break;
                case "disableportamento":
                    s = s with { Portamento = -1, PortamentoMode = 0 };
                    break;
                case "setshortnotevelocity":
                    s = s with { Velocity = command.Args[0] };
                    break;
                case "setshortnotevelocityfromtable":
                    // Value comes from a sequence table and cannot be recovered by a source scan.
                    s = s with { Velocity = 127, Certain = false };
                    break;
                case "note0" or "note1" or "note2" or "smallnote2" or "smallnote0" or "smallnote1":
                    // Small notes take the layer's current velocity; large ones use the velocity
                    // byte (Args[1] for note2, Args[2] for note0 and note1).
                    int velocity = command.Op.StartsWith("small") ? s.Velocity : command.Args[command.Op == "note2" ? 1 : 2];
                    if (command.Args[0] is < 0 or > 63) throw new InvalidDataException("note semitone outside six-bit encoding");
                    // Layers started from a channel whose instrument is 127 play as drums whatever
                    // their own instrument.
                    int instrument = s.ChannelDrums ? 127 : s.Instrument;
                    // Program 127 marks a drum channel and skips the sequence transposition;
                    // inside an instrument layer it is rejected above.
                    int pitch = (command.Args[0] + s.ChannelTranspose + s.LayerTranspose + (instrument == 127 ? 0 : s.SequenceTranspose)) & 255;
                    // Example: semitone 20 with channel transpose -2 and sequence transpose 12
                    // gives 30 for an instrument, but 18 for drums; an instrument pitch of 128 or
                    // more is skipped.
                    if (instrument != 127 && pitch >= 128) break;
                    // With portamento on, the reported pitch is the higher of the note and the
                    // portamento pitch; mode 5 then moves the portamento pitch to this note.
                    if (s.PortamentoMode != 0 && instrument != 127)
                    {
                        var target = pitch;
                        pitch = Math.Max(pitch, s.Portamento);
                        if (s.PortamentoMode == 5) s = s with { Portamento = target };
                    }
                    pitch &= 255;
                    // A zero velocity, which small notes have until setshortnotevelocity runs,
                    // produces no entry.
                    if (velocity <= 0) break;
                    // Reaching a note with no instrument set, for a non-drum layer, aborts the
                    // trace.
                    if (instrument < 0) throw new InvalidDataException("note without resolved instrument");
                    // Drums report the channel's current bank; other notes report the bank
                    // captured by setinstr.
                    Notes.Add(new(instrument == 127 ? s.Bank : s.InstrumentBank, instrument, pitch, $"{_source} / {s.Kind} at {command_pc:X} / instrument {instrument} / pitch {pitch}", s.Certain));
                    break;
                // These commands change script data or targets at run time, so no static walk can
                // follow them.
                case "dyncall" or "writeseq" or "dynsetdyntable" or "dynsetlayer" or "writeseq_nextinstr":
                    throw new InvalidDataException("dynamic or self-modifying command: " + command.Op);
                case "setvariation":
                    break;
                default:
                    // Any reachable instruction outside this table is a real script extension.
                    if (!SafeCommands.Contains(command.Op)) throw new InvalidDataException("unsupported command: " + command.Op);
                    break;
            }
        }
        return s;

        // Keeps at most one pending start per slot, replacing an older address with the new one.
        static State Launch(State s, int slot, int address) => s with
        {
            Launches = string.Join(';', s.Launches.Split(';', StringSplitOptions.RemoveEmptyEntries).Where(e => !e.StartsWith(slot + "=")).Append(slot + "=" + address)) + ";",
        };
        // Empties the string entirely when no start is left, so Flush sees no launches.
        State RemoveLaunch(State s, int slot)
        {
            var kept = s.Launches.Split(';', StringSplitOptions.RemoveEmptyEntries).Where(e => !e.StartsWith(slot + "=")).ToArray();
            return s with { Launches = kept.Length == 0 ? "" : string.Join(';', kept) + ";" };
        }

        // Publishes every pending start, which happens at each delay, end and hang, and marks the
        // script as started if any were pending.
        State Flush(State s)
        {
            foreach (var launch in s.Launches.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                // Each entry is "slot=address".
                var address = int.Parse(launch.Split('=')[1]);
                if (s.Kind == "seq")
                {
                    var channel = int.Parse(launch.Split('=')[0]);
                    // A channel never seen before starts from bank 0, no instrument, no transposes
                    // and a certain path.
                    var prior = _channels.GetValueOrDefault(channel) ?? new(address, "chan", 0, -1, 0, 0, 0, 0, false, null, -1, 0, 0, true);
                    // Channel variables and portamento are NOT inherited from the parent at start
                    // (startchannel only copies script/bank/layer arrays; initchannels zeroes them).
                    var start = prior with
                    {
                        Pc = address,
                        SequenceTranspose = s.SequenceTranspose,
                        Certain = prior.Certain && s.Certain,
                        Stack = "",
                        Launches = "",
                        Started = false,
                    };
                    // The channel is walked immediately and recursively; its end state is what the
                    // next start of the same channel inherits.
                    if (!_channelResults.TryGetValue(start, out var end))
                    {
                        end = Walk(start);
                        _channelResults[start] = end;
                    }
                    // Entries written here are cleared again by initchannels and disablechannels.
                    _channels[channel] = end;
                }
                else
                    // Layer transpose/portamento/velocity are per-layer; note format is parent-owned control flow.
                    _pending.Enqueue(s with { Pc = address, Kind = "layer", LayerTranspose = 0, Portamento = -1, PortamentoMode = 0, Velocity = 0, Stack = "", Started = false, Launches = "", ChannelDrums = s.Instrument == 127 });
            }
            // Started stays true once any launch has been flushed, which arms the later bank,
            // instrument, transpose and note-format checks.
            return s with { Started = s.Started || s.Launches.Length > 0, Launches = "" };
        }

        // Each frame ends with ';', so a count of 8 means eight nested calls or loops; a ninth
        // push throws.
        static State Push(State s, in Frame f) => s.Stack.Count(c => c == ';') >= 8
            ? throw new InvalidDataException("script stack limit reached")
            : s with { Stack = s.Stack + f.Address + "," + f.Remaining + ";" };
        // Removes the last "address,remaining;" frame and returns it.
        static Frame Pop(ref State s)
        {
            if (s.Stack.Length == 0) throw new InvalidDataException("script stack underflow");
            // For "10,-1;20,3;" the search from index 9 finds ';' at 5, so the frame starts at 6,
            // "20,3" is returned and the stack becomes "10,-1;".
            var start = s.Stack.LastIndexOf(';', s.Stack.Length - 2) + 1;
            var parts = s.Stack[start..^1].Split(',');
            s = s with { Stack = s.Stack[..start] };
            return new(int.Parse(parts[0]), int.Parse(parts[1]));
        }
    }

    /// <summary>
    /// Commands in this set only affect playback parameters, not which notes sound or how their
    /// pitch, bank or instrument is derived, so Walk steps past them.
    /// </summary>
    static readonly HashSet<string> SafeCommands = new("delay delay1 settempo addtempo setvol changevol initchannels disablechannels setmutescale mute setmutebhv setshortnotevelocitytable setshortnotedurationtable setnoteallocationpolicy reservenotes unreservenotes setvibratodelay setvibratoextentlinear setvibratoratelinear setvolscale freqscale setpan setpanmix setenvelope setdecayrelease setvibratoextent setvibratorate setupdatesperframe_unimplemented setreverb pitchbend setsustain stereoheadseteffects setdyntable iowriteval iowriteval2 disablechannel setnotepriority freelayer setshortnotedefaultplaypercentage somethingon somethingoff setshortnoteduration setshortnotedurationfromtable".Split(' ', StringSplitOptions.RemoveEmptyEntries));
    /// <summary>
    /// Operand specs: w is a big-endian 16-bit word, v a variable-length value and b one byte.
    /// </summary>
    static readonly Dictionary<int, string> Seq = Table("ff end;fe delay1;fd delay v;fc call w;fb jump w;fa beqz w;f9 bltz w;f8 loop b;f7 loopend;f5 bgez w;f2 reservenotes b;f1 unreservenotes;df transpose b;de transposerel b;dd settempo b;dc addtempo b;db setvol b;da changevol b;d7 initchannels w;d6 disablechannels w;d5 setmutescale b;d4 mute;d3 setmutebhv b;d2 setshortnotevelocitytable w;d1 setshortnotedurationtable w;d0 setnoteallocationpolicy b;cc setval b;c9 bitand b;c8 subtract b");
    static readonly Dictionary<int, string> Chan = Table("ff end;fe delay1;fd delay v;fc call w;fb jump w;fa beqz w;f9 bltz w;f8 loop b;f7 loopend;f5 bgez w;f6 break;f3 hang;f2 reservenotes b;f1 unreservenotes;e4 dyncall;e3 setvibratodelay b;e2 setvibratoextentlinear b b b;e1 setvibratoratelinear b b b;e0 setvolscale b;df setvol b;de freqscale w;dd setpan b;dc setpanmix b;db transpose b;da setenvelope w;d9 setdecayrelease b;d8 setvibratoextent b;d7 setvibratorate b;d6 setupdatesperframe_unimplemented b;d4 setreverb b;d3 pitchbend b;d2 setsustain b;d1 setnoteallocationpolicy b;d0 stereoheadseteffects b;cc setval b;cb readseq w;ca setmutebhv b;c9 bitand b;c8 subtract b;c7 writeseq b w;c6 setbank b;c5 dynsetdyntable;c4 largenoteson;c3 largenotesoff;c2 setdyntable w;c1 setinstr b");
    static readonly Dictionary<int, string> Layer = Table("ff end;fc call w;fb jump w;f8 loop b;f7 loopend;c0 delay v;c1 setshortnotevelocity b;c2 transpose b;c3 setshortnotedefaultplaypercentage v;c4 somethingon;c5 somethingoff;c6 setinstr b;c7 portamento b b;c8 disableportamento;c9 setshortnoteduration b;ca setpan b");
}
