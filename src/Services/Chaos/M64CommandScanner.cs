/*
 * Walks an M64 music script from offset 0 without running it, following every branch, call, loop,
 * channel start and note layer, and returns the offsets of bytes it classifies as values such as
 * tempo, volume or pitch, with their channel, bank and instrument. Pending entry points sit in a
 * queue of State records. Walk takes each one and hands its commands to Sequence, Channel or Layer
 * by script kind, and those enqueue more targets or recurse through StartChannel. Every byte read
 * is tagged with the command that read it, so a byte reached both as two different commands, or as
 * a command and as data, aborts the scan. Unknown or self-modifying commands throw
 * InvalidDataException instead of yielding a partial list.
 */
namespace Sm64DecompLevelViewer.Services.Chaos;

internal sealed class M64CommandScanner
{
    private enum Script { Sequence, Channel, Layer }
    /// <summary>
    /// Stack and Layers are strings rather than collections so that record value equality makes two
    /// states with the same position and context compare equal, which is what the visited sets rely
    /// on. Bank starts at 256, which no byte read can produce, so it never equals a bank set by
    /// command C6.
    /// </summary>
    private sealed record State(
        int Position,
        Script Script,
        int Channel = -1,
        bool Large = false,
        int Instrument = -1,
        int Bank = 256,
        string Stack = "",
        string Layers = "");
    private sealed record Frame(int Address, bool Loop);

    private readonly byte[] _data;
    /// <summary>
    /// _modern is set for eu, sh and cn, and _shindou only for sh and cn, so every _shindou script
    /// is also _modern.
    /// </summary>
    private readonly bool _modern, _shindou;
    /// <summary>
    /// _instructions counts command steps across the whole scan. _channelDepth is the number of
    /// StartChannel calls currently nested.
    /// </summary>
    private int _instructions, _channelDepth;
    private readonly Queue<State> _pending = new();
    private readonly HashSet<State> _visited = new();
    /// <summary>
    /// Maps each byte offset to the role that first read it; Mark rejects a second, different role.
    /// </summary>
    private readonly Dictionary<int, string> _roles = new();
    /// <summary>
    /// One entry per value offset. AddValue merges repeat visits into it.
    /// </summary>
    private readonly Dictionary<int, M64Value> _values = new();
    /// <summary>
    /// Maps a stack key to its frames. The empty key is the empty stack, and Push adds each longer
    /// key it builds.
    /// </summary>
    private readonly Dictionary<string, Frame[]> _stacks = new() { [""] = [] };
    /// <summary>
    /// The last state seen for each channel number, reused by StartChannel so bank, instrument and
    /// Large carry over to a later start of that channel.
    /// </summary>
    private readonly Dictionary<int, State> _channels = new();

    private M64CommandScanner(byte[] data, string region)
    {
        _data = data;
        _modern = region is "eu" or "sh" or "cn";
        _shindou = region is "sh" or "cn";
    }

    internal static IReadOnlyList<M64Value> Scan(byte[] data, string region)
    {
        if (region is not ("us" or "jp" or "eu" or "sh" or "cn"))
            throw new InvalidDataException("Unknown M64 region. Use a us, jp, eu, sh or cn sequence folder.");
        // The size cap keeps every offset reachable by a 16-bit Word target.
        if (data.Length is 0 or > ushort.MaxValue)
            throw new InvalidDataException("M64 script must contain 1–65535 bytes.");
        M64CommandScanner s = new(data, region);
        s.Enqueue(new State(0, Script.Sequence));
        while (s._pending.TryDequeue(out State? state)) s.Walk(state);
        return s._values.Values.OrderBy(static v => v.Offset).ToArray();
    }

    private void Enqueue(State state)
    {
        if (state.Position is < 0 || state.Position >= _data.Length)
            throw new InvalidDataException($"M64 pointer outside script: 0x{state.Position:X}.");
        _pending.Enqueue(state);
    }
    /// <summary>
    /// A role is the script kind plus the start offset of the reading command, so operands of one
    /// command share a role. For example, the same byte read as Channel:5 and later as Layer:5 is
    /// ambiguous and throws.
    /// </summary>
    private void Mark(int offset, string role)
    {
        if (_roles.TryGetValue(offset, out string? existing) && existing != role)
            throw new InvalidDataException($"Ambiguous M64 command/data at 0x{offset:X}.");
        _roles[offset] = role;
    }
    private int Read(ref int pos, string role)
    {
        if ((uint)pos >= (uint)_data.Length) throw new InvalidDataException("Truncated M64 command.");
        Mark(pos, role); return _data[pos++];
    }
    /// <summary>
    /// Big-endian: bytes 0x01, 0x2C give 300.
    /// </summary>
    private int Word(ref int pos, string role) => (Read(ref pos, role) << 8) | Read(ref pos, role);
    /// <summary>
    /// A first byte with the high bit set means a two-byte value. For example, 0x85 consumes one
    /// more byte, while 0x05 stands alone.
    /// </summary>
    private void Compressed(ref int pos, string role) { if ((Read(ref pos, role) & 0x80) != 0) Read(ref pos, role); }
    private void Value(ref int pos, State state, M64ValueKind kind, string role)
    {
        int offset = pos;
        Read(ref pos, role);
        AddValue(offset, state, kind);
    }
    /// <summary>
    /// A first visit stores full context. A later visit with the same kind but a different channel,
    /// bank, instrument or Large flag, or one at an offset already shared, turns it into a Shared
    /// value with context -1. A later visit with a different kind throws.
    /// </summary>
    private void AddValue(int offset, State state, M64ValueKind kind)
    {
        M64Value value = new(offset, kind, state.Channel, state.Bank, state.Instrument, false,
            (kind is M64ValueKind.Velocity or M64ValueKind.NoteDuration) && state.Large);
        if (_values.TryGetValue(offset, out M64Value existing)) {
            if (existing.Shared || existing != value) {
                if (existing.Kind != kind) throw new InvalidDataException("M64 operand has conflicting types.");
                value = value with { Channel = -1, Bank = -1, Instrument = -1, Shared = true };
            }
        }
        _values[offset] = value;
    }
    /// <summary>
    /// Builds the new stack key by appending a frame token. For example, empty plus a call
    /// returning to 5 gives "C5;", and a loop at 20 then gives "C5;L20;". Equal keys always map to
    /// equal frame arrays.
    /// </summary>
    private string Push(State state, int address, bool loop)
    {
        Frame[] stack = _stacks[state.Stack];
        if (stack.Length >= 4) throw new InvalidDataException("M64 script stack exceeds the game's four entries.");
        string key = state.Stack + (loop ? "L" : "C") + address + ";";
        _stacks[key] = stack.Append(new Frame(address, loop)).ToArray();
        return key;
    }
    /// <summary>
    /// Drops the last frame token: "C5;L20;" trims to "C5;L20", whose last ';' is at 2, so the
    /// result is "C5;". "C5;" has no inner ';', so it gives the empty stack.
    /// </summary>
    private string Pop(string stack) => stack[..(stack.TrimEnd(';').LastIndexOf(';') + 1)];

    private void Walk(State state)
    {
        // A walk begun by StartChannel gets a fresh seen-set, because each start may re-enter the
        // same channel code with a different bank, instrument or layer set; queued states (branch
        // targets, loop starts, layers) and the sequence share _visited so a state already walked
        // is never walked twice.
        HashSet<State> seen = _channelDepth > 0 ? [] : _visited;
        // Stops as soon as a state repeats, which ends loops and jumps back into code already
        // walked with the same context.
        while (seen.Add(state)) {
            if (++_instructions > 200_000)
                throw new InvalidDataException("M64 scan limit reached; script left unchanged.");
            int pos = state.Position;
            string role = $"{state.Script}:{pos}";
            int cmd = Read(ref pos, role);
            Frame[] stack = _stacks[state.Stack];
            if (state.Script == Script.Channel) {
                // Records the latest channel state before the command runs, so StartChannel and
                // D6/D7 see the most recent context.
                _channels[state.Channel] = state;
                // Layer scripts are queued here with the channel's current bank, instrument and
                // Large flag, so notes in a layer get the context in force when the channel
                // reaches one of these commands.
                if (cmd is >= 0xFD and <= 0xFE || (_shindou ? cmd < 0x10 : _modern && (cmd & 0xF0) == 0x60))
                    FlushLayers(state);
                // Before eu, F3 flushes the layers and ends this channel path.
                if (!_modern && cmd == 0xF3) { FlushLayers(state); return; }
            }
            if (cmd == 0xFF) {
                // FF with an empty stack ends this path; with a call frame on top it returns to
                // the saved address.
                if (stack.Length == 0) return;
                if (stack[^1].Loop) throw new InvalidDataException("M64 ends inside an unfinished loop.");
                state = state with { Position = stack[^1].Address, Stack = Pop(state.Stack) };
                continue;
            } else if (cmd == 0xFC) {
                // FC calls: the return address is pos after the two-byte target, so FF resumes at
                // the next command.
                int target = Word(ref pos, role);
                state = state with { Position = target, Stack = Push(state, pos, false) };
                if (target < 0 || target >= _data.Length) throw new InvalidDataException("M64 call target is outside script.");
                continue;
            } else if (cmd == 0xFB || state.Script != Script.Layer && cmd is 0xF5 or 0xF9 or 0xFA) {
                int target = Word(ref pos, role);
                if (cmd == 0xFB) {
                    if (target >= _data.Length) throw new InvalidDataException("M64 jump target is outside script.");
                    state = state with { Position = target };
                    continue;
                }
                Enqueue(state with { Position = target });
            } else if (cmd == 0xF8) {
                // The loop count byte is ignored. The frame saves the address just after it, the
                // start of the loop body.
                Read(ref pos, role);
                state = state with { Stack = Push(state, pos, true) };
            } else if (cmd == 0xF7) {
                // F7 queues one more pass over the body with the loop frame still on the stack,
                // then pops the frame and falls through. The re-walk stops at the first state
                // already seen.
                if (stack.Length == 0 || !stack[^1].Loop) throw new InvalidDataException("M64 loop end has no loop start.");
                Enqueue(state with { Position = stack[^1].Address });
                state = state with { Stack = Pop(state.Stack) };
            } else if (cmd == 0xF6 && state.Script == Script.Channel) {
                // F6 in a channel pops the top frame without jumping.
                if (stack.Length == 0) throw new InvalidDataException("M64 stack underflow.");
                state = state with { Stack = Pop(state.Stack) };
            } else if (_modern && state.Script != Script.Layer && cmd is 0xF2 or 0xF3 or 0xF4 ||
                       _modern && state.Script == Script.Layer && cmd == 0xF4) {
                // The offset is signed and counted from after the operand. For example, operand
                // 0xFE at 0x3F leaves pos 0x40 and targets 0x3E. F4 only enqueues its target and
                // does not fall through.
                int delta = (sbyte)Read(ref pos, role);
                Enqueue(state with { Position = pos + delta });
                if (cmd == 0xF4) return;
            } else if (cmd == 0xFD && state.Script != Script.Layer) Compressed(ref pos, role);
            else if (cmd == 0xFE && state.Script != Script.Layer) { }
            else if (state.Script == Script.Layer) Layer(cmd, ref pos, ref state, role);
            else if (state.Script == Script.Channel) Channel(cmd, ref pos, ref state, role);
            else Sequence(cmd, ref pos, state, role);
            // pos must still point inside the script, because the next iteration reads a command
            // there.
            if (pos >= _data.Length) throw new InvalidDataException("M64 script runs past its end.");
            state = state with { Position = pos };
        }
    }

    private void Sequence(int cmd, ref int pos, State state, string role)
    {
        // 9n starts channel n at a 16-bit address.
        if ((cmd & 0xF0) == 0x90) { StartChannel(cmd & 0x0F, Word(ref pos, role)); return; }
        if (cmd == 0xDD) { Value(ref pos, state, M64ValueKind.Tempo, role); return; }
        if (cmd == 0xDB) { Value(ref pos, state, M64ValueKind.Volume, role); return; }
        if (cmd is 0xD6 or 0xD7) {
            int mask = Word(ref pos, role);
            // Forgets the stored state of each channel whose mask bit is set. For example, mask
            // 0x0005 clears channels 0 and 2, so their next start uses default context.
            for (int i = 0; i < 16; i++) if ((mask & (1 << i)) != 0) _channels.Remove(i);
            return;
        }
        if (cmd == 0xC7) throw new InvalidDataException("Self-modifying sequence is unsupported for corruption.");
        int size = cmd switch {
            0xF1 => _modern ? 1 : 0,
            0xF0 when _modern => 0,
            0xF2 when !_modern => 1,
            0xC8 or 0xC9 or 0xCC or 0xD0 or 0xD3 or 0xD5 or 0xDC or 0xDE or 0xDF => 1,
            0xDA => _modern ? 3 : 1,
            0xD9 => _modern ? 1 : 0,
            0xD6 or 0xD7 => 2,
            0xD1 or 0xD2 or 0xD4 => 0,
            _ => cmd < 0xC0 && (cmd & 0xF0) is 0x00 or 0x10 or 0x20 or 0x40 or 0x50 or 0x60 or 0x70 or 0x80 or 0xA0
                ? 0
                : throw Unsupported(cmd, state)
        };
        // D1 and D2 mark the 16 bytes at the pointed table as data and leave pos just after the
        // pointer.
        if (cmd is 0xD1 or 0xD2) { int table = Word(ref pos, role); Skip(ref table, 16, "short-note-table"); }
        else Skip(ref pos, size, role);
    }

    private void Channel(int cmd, ref int pos, ref State state, string role)
    {
        // Sets the target of layer cmd & 3. Layers are stored sorted by layer number, for example
        // "0=300;2=512", so identical layer sets give identical strings.
        if (!_shindou && cmd is >= 0x90 and <= 0x93 || _shindou && cmd is >= 0x88 and <= 0x8B) {
            int target = Word(ref pos, role);
            int layer = cmd & 3;
            Dictionary<int, int> layers = ParseLayers(state.Layers);
            layers[layer] = target;
            state = state with { Layers = string.Join(";", layers.OrderBy(static p => p.Key).Select(static p => $"{p.Key}={p.Value}")) };
            return;
        }
        // A channel can start another channel. This recurses through StartChannel.
        if (!_shindou && (cmd & 0xF0) == 0x10 || _shindou && (cmd & 0xF0) == 0x20) { StartChannel(cmd & 0x0F, Word(ref pos, role)); return; }
        // The operand is peeked before Value consumes it, so later values in this channel carry
        // the new instrument.
        if (cmd == 0xC1) { int n = _data.ElementAtOrDefault(pos); Value(ref pos, state, M64ValueKind.Instrument, role); state = state with { Instrument = n }; return; }
        if (cmd == 0xC6) { state = state with { Bank = Read(ref pos, role) }; return; }
        if (cmd == 0xDA) { ProtectEnvelope(Word(ref pos, role)); return; }
        if (cmd == 0xC3) { state = state with { Large = false }; return; }
        // Large changes how Layer reads note commands and marks Velocity and NoteDuration values
        // taken while it is set.
        if (cmd == 0xC4) { state = state with { Large = true }; return; }
        // Removes layer cmd & 3 from the set, keeping the same sorted form.
        if (!_shindou && cmd is >= 0xA0 and <= 0xA3 || _shindou && cmd is >= 0x90 and <= 0x93) {
            Dictionary<int, int> layers = ParseLayers(state.Layers);
            layers.Remove(cmd & 3);
            state = state with { Layers = string.Join(";", layers.OrderBy(static p => p.Key).Select(static p => $"{p.Key}={p.Value}")) };
            return;
        }
        if (cmd is 0xD3 or 0xD4 or 0xD9 or 0xDD or 0xDF) {
            M64ValueKind kind = cmd switch { 0xDF => M64ValueKind.Volume, 0xDD => M64ValueKind.Pan, 0xD4 => M64ValueKind.Reverb,
                0xD3 => M64ValueKind.PitchBend, _ => M64ValueKind.Release };
            Value(ref pos, state, kind, role); return;
        }
        if (cmd is 0xC5 or 0xC7 or 0xCB or 0xE4 or 0xE7 or 0xE8 or 0xEB || !_shindou && (cmd & 0xF0) == 0xB0 || _shindou && cmd is >= 0x98 and <= 0xBF)
            throw new InvalidDataException($"Dynamic/self-modifying channel command 0x{cmd:X2} is unsupported for corruption.");
        // Operand byte counts for commands that carry no tracked value. Anything not listed throws
        // Unsupported.
        int size = cmd switch {
            0xF1 => _modern ? 1 : 0,
            0xF0 when _modern => 0,
            0xF2 when !_modern => 1,
            0xC8 or 0xC9 or 0xCA or 0xCC or 0xD0 or 0xD1 or 0xD2 or 0xD6 or 0xD7 or 0xD8 or 0xDB or 0xDC or 0xE0 or 0xE3 => 1,
            0xE5 or 0xE6 or 0xE9 when _modern => 1,
            0xC2 or 0xDE => 2,
            0xE1 or 0xE2 => 3,
            0xEA => 0,
            0xEC when _modern => 0,
            _ => cmd < 0xC0 && (cmd & 0xF0) is 0x30 or 0x40 ? 1 :
                cmd < 0xC0 && (cmd & 0xF0) is 0x00 or 0x20 or 0x50 or 0x60 or 0x70 or 0x80 or 0xA0 ? 0 : throw Unsupported(cmd, state)
        };
        Skip(ref pos, size, role);
    }

    private void StartChannel(int channel, int target)
    {
        // Counts nested starts. The finally decrements the count even when the walk throws.
        if (++_channelDepth > 16) throw new InvalidDataException("Recursive channel starts are unsupported.");
        try {
            // Reuses the channel's last known context when there is one. The new walk begins with
            // an empty stack and no layers.
            State start = _channels.GetValueOrDefault(channel) ?? new State(target, Script.Channel, channel);
            Walk(start with { Position = target, Stack = "", Layers = "" });
        } finally { _channelDepth--; }
    }
    /// <summary>
    /// Inverse of the "key=value;..." form built in Channel. An empty string gives no layers.
    /// </summary>
    private static Dictionary<int, int> ParseLayers(string layers) =>
        layers.Length == 0 ? [] : layers.Split(';').Select(static p => p.Split('=')).ToDictionary(static p => int.Parse(p[0]), static p => int.Parse(p[1]));
    private void FlushLayers(State state)
    {
        foreach (int target in ParseLayers(state.Layers).Values)
            Enqueue(state with { Position = target, Script = Script.Layer, Stack = "", Layers = "" });
    }
    private void Layer(int cmd, ref int pos, ref State state, string role)
    {
        if (cmd < 0xC0) {
            // The command byte itself is the pitch, so its offset is pos - 1.
            AddValue(pos - 1, state, M64ValueKind.Pitch);
            // Which operands follow depends on the top two bits and Large. With Large, 0x25 has
            // duration, velocity and gate, 0x45 has duration and velocity, and 0x85 has velocity
            // and gate. Without Large, only 0x25-style notes carry a duration.
            if ((cmd & 0xC0) == 0 || state.Large && (cmd & 0xC0) == 0x40) { AddValue(pos, state, M64ValueKind.NoteDuration); Compressed(ref pos, role); }
            if (state.Large) {
                Value(ref pos, state, M64ValueKind.Velocity, role);
                if ((cmd & 0xC0) != 0x40) Value(ref pos, state, M64ValueKind.Gate, role);
            }
        } else if (cmd is 0xC0 or 0xC3) Compressed(ref pos, role);
        else if (cmd == 0xC6) {
            int instrument = _data.ElementAtOrDefault(pos);
            Value(ref pos, state, M64ValueKind.Instrument, role);
            // 0xFF keeps the previous instrument, though the byte is still recorded as an
            // Instrument value.
            state = state with { Instrument = instrument == 0xFF ? state.Instrument : instrument };
        }
        else if (cmd == 0xC1) Value(ref pos, state, M64ValueKind.Velocity, role);
        else if (cmd == 0xCA) Value(ref pos, state, M64ValueKind.Pan, role);
        else if (cmd == 0xC9) Value(ref pos, state, M64ValueKind.Gate, role);
        else if (cmd == 0xC7) { byte duration = (byte)Read(ref pos, role); byte bend = (byte)Read(ref pos, role); if ((duration & 0x80) != 0) Read(ref pos, role); else Compressed(ref pos, role); }
        else if (cmd == 0xCB && _modern) { ProtectEnvelope(Word(ref pos, role)); Read(ref pos, role); }
        else Skip(ref pos, cmd switch {
            0xC2 => 1, 0xC4 or 0xC5 or 0xC8 => 0, 0xCC when _modern => 0, >= 0xD0 and <= 0xEF => 0,
            _ => throw Unsupported(cmd, state)
        }, role);
    }

    /// <summary>
    /// Marks each 4-byte envelope entry as data so no command can later read those bytes. An op of
    /// -2 jumps to entry arg, so arg 1 goes to start + 4. Any other op of zero or below ends the
    /// envelope. Revisiting an entry stops the loop, and more than 256 entries throws.
    /// </summary>
    private void ProtectEnvelope(int start)
    {
        int pos = start; HashSet<int> seen = [];
        while (seen.Add(pos)) {
            if (seen.Count > 256) throw new InvalidDataException("M64 envelope scan limit reached.");
            short op = (short)Word(ref pos, "envelope"), arg = (short)Word(ref pos, "envelope");
            if (op == -2) pos = start + arg * 4; else if (op <= 0) return;
        }
    }
    /// <summary>
    /// Reads count bytes only to mark them with role. A count of zero reads nothing.
    /// </summary>
    private void Skip(ref int pos, int count, string role) { for (int i = 0; i < count; i++) Read(ref pos, role); }
    private static InvalidDataException Unsupported(int cmd, State state) =>
        new($"Unsupported {state.Script} command 0x{cmd:X2} at 0x{state.Position:X}; file left unchanged.");
}
