/*
 * Writes an edited note list back to M64 sequence bytes, either by patching the loaded source or,
 * when no source bytes exist, by building a whole new sequence. A save first moves notes from
 * channels that need more than four layers onto unused channels. It then checks that every changed
 * channel fits in four layers. In patch mode it appends replacement channel and layer scripts to a
 * copy of the source and redirects the original two-byte pointers to them, leaving other bytes in
 * place. Save writes the result through a temporary file and a one-time .bak copy, while Encode
 * only returns the bytes; _expected and _overflowOrigins carry state from one successful save to
 * the next.
 */
using System.IO;

namespace Sm64DecompLevelViewer.Services;

internal sealed class M64SequenceSaver
{
    /// <summary>
    /// Source bytes of the loaded sequence; null selects the path that builds a whole new sequence
    /// instead of patching.
    /// </summary>
    private readonly byte[]? _source;
    private readonly IReadOnlyList<M64ChannelStart> _starts;
    private readonly IReadOnlyList<M64Track> _baseline;
    private readonly int _sourceEndTick;
    /// <summary>
    /// Bytes the file on disk is expected to hold; compared before and during each Save to detect
    /// outside edits, and replaced by the written bytes after a successful write. Null skips the
    /// check.
    /// </summary>
    private byte[]? _expected;
    /// <summary>
    /// Maps each added channel to the baseline channel whose script restarts it; chains are
    /// resolved, so a copy of an added channel maps to that channel's own root.
    /// </summary>
    private Dictionary<byte, byte> _overflowOrigins;

    public M64SequenceSaver(byte[]? source, IReadOnlyList<M64ChannelStart> starts,
        IReadOnlyList<M64Track> baseline, int sourceEndTick)
    {
        _source = source;
        _starts = starts;
        _baseline = baseline;
        _sourceEndTick = sourceEndTick;
        _expected = source;
        _overflowOrigins = new Dictionary<byte, byte>();
    }

    // Set by the parser: the sequence script's tempo operands with the tick each runs at, its
    // loop jump operand and the first top-level command at each tick, so patch mode writes tempo
    // and loop edits as well.
    internal List<(int Offset, int Tick)> TempoOperands { get; init; } = [];
    /// <summary>
    /// -1 means the script has no loop jump to patch.
    /// </summary>
    internal int LoopJumpOperand { get; init; } = -1;
    internal Dictionary<int, int> CommandOffsets { get; init; } = [];
    internal int LoopStartTick { get; set; }
    internal IReadOnlyList<M64Track> Baseline => _baseline;

    /// <summary>
    /// Copies a track so planning can change its channel and note list without touching the
    /// caller's track; notes are cloned one by one, while the pitch-change list is a new list of
    /// the same elements.
    /// </summary>
    internal static M64Track Snapshot(M64Track track)
    {
        return new M64Track
        {
            ChannelIndex = track.ChannelIndex,
            Instrument = track.Instrument,
            Volume = track.Volume,
            Bank = track.Bank,
            Notes = [.. track.Notes.Select(note => note.Clone())],
            PitchChanges = [.. track.PitchChanges]
        };
    }

    /// <summary>
    /// Identity used to compare notes by value; notes with equal fields give equal keys, so
    /// duplicates count as repeated copies of one key.
    /// </summary>
    private static string Key(M64Note n)
    {
        return $"{n.StartTick}/{n.DurationTicks}/{n.Pitch}/{n.Velocity}/{n.Instrument}/{n.Gate}/{n.CommandType}/{n.ChannelVolume}/{n.ChannelPan}/{n.Reverb}";
    }

    /// <summary>
    /// Order-insensitive comparison by sorted key lists, so {A, B} equals {B, A} but {A, A} differs
    /// from {A}.
    /// </summary>
    private static bool SameNotes(IEnumerable<M64Note> a, IEnumerable<M64Note> b)
    {
        return a.Select(Key).OrderBy(k => k, StringComparer.Ordinal)
            .SequenceEqual(b.Select(Key).OrderBy(k => k, StringComparer.Ordinal));
    }

    /// <summary>
    /// Multiset difference in which each note in current consumes one matching original key and the
    /// rest are additions. Example: original {A, B} and current {A, B, C} give [C]; current {A, C}
    /// gives null because B was never consumed, meaning the edit removed or changed notes rather
    /// than only adding them.
    /// </summary>
    private static List<M64Note>? AddedNotes(List<M64Note> original, List<M64Note> current)
    {
        var removed = original.GroupBy(Key).ToDictionary(g => g.Key, g => g.Count());
        var added = new List<M64Note>();
        foreach (var note in current)
        {
            var k = Key(note);
            if (removed.TryGetValue(k, out var count) && count > 0)
                removed[k]--;
            else
                added.Add(note);
        }

        // Null signals a removal or change; an empty list means the notes are unchanged.
        return removed.Values.Any(count => count != 0) ? null : added;
    }

    /// <summary>
    /// Finds tracks whose notes need more than four layers and moves the excess onto unused
    /// channels, working on snapshots so the input tracks stay as they were. Each new channel is
    /// logged in moves and mapped to its immediate source in channelSources. When the script can
    /// restart the source channel, origins also maps the new channel to the baseline channel at the
    /// root of that chain.
    /// </summary>
    private List<M64Track> PlanOverflow(
        List<M64Track> tracks, Dictionary<byte, byte> origins,
        List<string> moves, Dictionary<byte, byte> channelSources)
    {
        var output = tracks.Select(Snapshot).ToList();
        // A channel counts as taken if the baseline or the script uses it or an edited track has
        // notes on it; empty edited tracks may be overwritten.
        var used = _baseline.Select(t => t.ChannelIndex)
            .Concat(_starts.Select(s => s.Channel))
            .Concat(tracks.Where(t => t.Notes.Count > 0).Select(t => t.ChannelIndex)).ToHashSet();
        foreach (var track in output.ToList())
        {
            // An unlimited layer count reveals how many layers the notes need in total.
            var layers = M64LayerPlanner.Split(track.Notes, int.MaxValue);
            if (layers.Count <= 4)
                continue;
            var old = _baseline.FirstOrDefault(t => t.ChannelIndex == track.ChannelIndex);
            var addedNotes = old == null ? null : AddedNotes(old.Notes, track.Notes);
            List<List<M64Note>> overflowLayers;
            // When the edit only added notes to a channel that already fit in four layers, only
            // the added notes move, so the original notes keep their layers and the original
            // script can be preserved.
            if (addedNotes != null &&
                M64LayerPlanner.Split(old!.Notes, int.MaxValue).Count <= 4)
            {
                var extras = addedNotes.ToHashSet();
                track.Notes = track.Notes.Where(n => !extras.Contains(n)).ToList();
                overflowLayers = M64LayerPlanner.Split(addedNotes, int.MaxValue);
            }
            else
            {
                // Otherwise the first four layers stay and the rest move. Example: nine layers
                // keep layers 0–3 here and overflow five, which fill two new channels below (four
                // layers, then one).
                track.Notes = layers.Take(4).SelectMany(l => l).ToList();
                overflowLayers = layers.Skip(4).ToList();
            }

            for (var i = 0; i < overflowLayers.Count; i += 4)
            {
                // Takes the lowest free channel number from 0 to 15, or -1 when all are taken.
                var channelNumber = Enumerable.Range(0, 16).FirstOrDefault(i => !used.Contains((byte)i), -1);
                if (channelNumber < 0)
                    throw new InvalidOperationException(
                        $"Channel {track.ChannelIndex} needs another channel for its harmony, but all 16 channels are in use. No notes were discarded and the file was preserved.");
                var channel = (byte)channelNumber;
                used.Add(channel);
                var copy = Snapshot(track);
                copy.ChannelIndex = channel;
                copy.Notes = overflowLayers.Skip(i).Take(4).SelectMany(l => l).ToList();
                // Replaces any empty track that already held this channel number.
                output.RemoveAll(t => t.ChannelIndex == channel);
                output.Add(copy);
                // Origins are tracked only in patch mode and only for sources the script restarts,
                // either a baseline channel or an earlier added one; the value resolves to that
                // chain's baseline root.
                if (_source != null && (old != null || origins.ContainsKey(track.ChannelIndex)))
                    origins[channel] = origins.GetValueOrDefault(track.ChannelIndex, track.ChannelIndex);
                moves.Add(
                    $"moved {copy.Notes.Count} notes from channel {track.ChannelIndex} to unused channel {channel}");
                channelSources[channel] = track.ChannelIndex;
            }
        }

        return output;
    }

    /// <summary>
    /// Records source as the origin of an added channel copied from it, as an overflow channel's
    /// is recorded, so it is started with every restart of the source's script.
    /// </summary>
    internal void SetOrigin(byte channel, byte source)
    {
        // Resolves to the root baseline channel the same way PlanOverflow does; any other source
        // records nothing.
        if (_source != null && (_baseline.Any(t => t.ChannelIndex == source) || _overflowOrigins.ContainsKey(source)))
            _overflowOrigins[channel] = _overflowOrigins.GetValueOrDefault(source, source);
    }

    /// <summary>
    /// Writes to path. Encode passes a null path and gets the bytes back instead, which also skips
    /// the on-disk conflict checks, the file write and every state update.
    /// </summary>
    public M64SaveResult Save(string path, List<M64Track> tracks, byte tempo, M64TempoMap tempoMap)
    {
        return SaveCore(path, tracks, tempo, tempoMap, out _, false);
    }

    /// <summary>
    /// allowInheritedLarge lifts the requirement that an edited original channel script contain the
    /// 0xC4 command.
    /// </summary>
    internal M64SaveResult Encode(List<M64Track> tracks, byte tempo, M64TempoMap tempoMap,
        out byte[]? bytes, bool allowInheritedLarge = false)
    {
        return SaveCore(null, tracks, tempo, tempoMap, out bytes, allowInheritedLarge);
    }

    private M64SaveResult SaveCore(string? path, List<M64Track> tracks, byte tempo, M64TempoMap tempoMap,
        out byte[]? encoded, bool allowInheritedLarge)
    {
        encoded = null;
        var r = new M64SaveResult();
        string? temp = null;
        try
        {
            // Channel numbers become bits of a 16-bit start mask, so each must be unique and at
            // most 15.
            if (tracks.Any(t => t.ChannelIndex > 15) ||
                tracks.Select(t => t.ChannelIndex).Distinct().Count() != tracks.Count)
                throw new InvalidOperationException("M64 channels must have unique indices from 0 to 15.");
            if (tracks.Sum(t => t.Notes.Count) == 0)
                throw new InvalidOperationException(
                    "No notes remain in the sequence. The file was preserved to avoid an accidental silent export.");

            var exportTracks = tracks;
            // Planning writes to a copy of the origins, which replaces the field only after the
            // file has been written.
            var overflowOrigins = new Dictionary<byte, byte>(_overflowOrigins);
            var moves = new List<string>();
            var channelSources = new Dictionary<byte, byte>();
            var movedTracks = PlanOverflow(tracks, overflowOrigins, moves, channelSources);
            // Without moves the caller's own list is used, because the planned snapshots are then
            // equal copies.
            if (moves.Count > 0)
                tracks = movedTracks;
            // Checks that every changed channel fits in four layers before any bytes are written,
            // and the error names the channel; in patch mode unchanged baseline channels are
            // skipped because their scripts stay as they are.
            foreach (var track in tracks)
            {
                var old = _baseline.FirstOrDefault(t => t.ChannelIndex == track.ChannelIndex);
                if (_source != null && old != null && SameNotes(old.Notes, track.Notes))
                    continue;
                try
                {
                    M64LayerPlanner.Split(track.Notes, 4);
                }
                catch (InvalidOperationException ex)
                {
                    throw new InvalidOperationException($"Channel {track.ChannelIndex}: {ex.Message}", ex);
                }
            }

            // File.Exists returns false for a null path, so Encode skips this check.
            if (_expected != null && File.Exists(path) &&
                !File.ReadAllBytes(path).SequenceEqual(_expected))
                throw new InvalidOperationException(
                    "The M64 file changed outside this editor. Reload it before saving so those changes are preserved.");

            // Size before saving: the current file's length, or the source length when nothing
            // exists on disk yet.
            r.OriginalSize = path == null || !File.Exists(path)
                ? _source?.Length ?? 0
                : checked((int)new FileInfo(path).Length);
            using var output = new MemoryStream();
            using (var writer = new BinaryWriter(output))
            {
                if (_source != null)
                {
                    // Patch mode starts from a verbatim copy, so every byte not rewritten below
                    // stays as loaded; new scripts are appended after it.
                    writer.Write(_source);
                    foreach (var (offset, tick) in TempoOperands)
                    {
                        // The operand at tick 0 takes the tempo argument and later ones take the
                        // map's tempo at their tick; each must be a whole number from 1 to 255 to
                        // fit one byte.
                        var bpm = tick == 0 ? tempo : tempoMap.GetTempoAt(tick);
                        if (bpm < 1 || bpm > 255 || bpm != Math.Truncate(bpm))
                            throw new InvalidOperationException("This tempo cannot be represented by seq_settempo.");
                        output.Position = offset;
                        writer.Write((byte)bpm);
                        output.Position = output.Length;
                    }
                    // Points the loop jump at the first top-level command at LoopStartTick; a tick
                    // without a command cannot be a jump target.
                    if (LoopJumpOperand >= 0)
                        PatchPointer(writer, LoopJumpOperand, CommandOffsets.TryGetValue(LoopStartTick, out var loopTarget)
                            ? loopTarget
                            : throw new InvalidOperationException($"The loop start must fall on a sequence command; tick {LoopStartTick} has none."));
                    // Every baseline channel must still be present in the edited list, even if
                    // emptied.
                    if (_baseline.Any(old => tracks.All(t => t.ChannelIndex != old.ChannelIndex)))
                        throw new InvalidOperationException(
                            "Removing scripted channels is not supported. The original file was preserved.");
                    // Added channels are those with notes on channel numbers the baseline lacks.
                    // WriteAddedChannels returns where it moved original channel-start pointers,
                    // so later patches land on the relocated copies.
                    var added = tracks.Where(t => t.Notes.Count > 0 &&
                        _baseline.All(old => old.ChannelIndex != t.ChannelIndex)).ToList();
                    var newStarts = added.Count > 0
                        ? WriteAddedChannels(writer, _source, added, overflowOrigins)
                        : new Dictionary<int, int>();
                    foreach (var track in tracks.Where(t =>
                                 _baseline.Any(old => old.ChannelIndex == t.ChannelIndex)))
                    {
                        var old = _baseline.Single(t => t.ChannelIndex == track.ChannelIndex);
                        var bankChanged = old.Volume != track.Volume ||
                            old.Instrument != track.Instrument || old.Bank != track.Bank;
                        if (!bankChanged && SameNotes(old.Notes, track.Notes))
                            continue;
                        // The script may start a channel more than once; each start begins a
                        // segment that lasts until the next start or the source end.
                        var segments = _starts.Where(s => s.Channel == track.ChannelIndex).OrderBy(s => s.Tick)
                            .ToList();
                        if (segments.Count == 0 || segments.GroupBy(s => s.Tick).Any(g => g.Count() > 1))
                            throw new InvalidOperationException(
                                $"Channel {track.ChannelIndex} has ambiguous script starts; it cannot safely be reconstructed.");
                        // Notes before the first start or past the source end could not be played
                        // by any segment.
                        if (track.Notes.Any(n => n.StartTick < segments[0].Tick ||
                                n.StartTick + (long)n.DurationTicks > _sourceEndTick))
                            throw new InvalidOperationException(
                                $"Channel {track.ChannelIndex}: edited notes must fit inside the original sequence timeline (ending at tick {_sourceEndTick}).");
                        for (var segmentIndex = 0; segmentIndex < segments.Count; segmentIndex++)
                        {
                            var segment = segments[segmentIndex];
                            // Example: starts at ticks 0 and 960 with a source end of 1920 give
                            // segments [0, 960) and [960, 1920); notes are assigned by start tick.
                            var end = segmentIndex + 1 < segments.Count
                                ? segments[segmentIndex + 1].Tick
                                : _sourceEndTick;
                            var current = track.Notes.Where(n => n.StartTick >= segment.Tick && n.StartTick < end)
                                .ToList();
                            var baseline = old.Notes.Where(n => n.StartTick >= segment.Tick && n.StartTick < end)
                                .ToList();
                            if (!bankChanged && SameNotes(baseline, current))
                                continue;
                            if (current.Any(n => n.StartTick + (long)n.DurationTicks > end))
                                throw new InvalidOperationException(
                                    $"Channel {track.ChannelIndex}: a note crosses a scripted channel restart at tick {end}. Shorten it or move it before saving.");
                            // Additions-only edits keep the original layer starts and put only the
                            // added notes in free slots; an empty addition list (only bank,
                            // instrument or volume changed) writes no new layers.
                            var addedNotes = AddedNotes(baseline, current);
                            var preserve = addedNotes != null;
                            var layers = addedNotes != null && addedNotes.Count == 0
                                ? []
                                : M64LayerPlanner.Split(addedNotes ?? current, 4);
                            (int start, List<int> pointers) replacement;
                            try
                            {
                                replacement = WriteReplacementChannel(writer, _source, segment, layers.Count, track, old, preserve, !allowInheritedLarge);
                            }
                            catch (LayerCapacityException)
                            {
                                layers = M64LayerPlanner.Split(current, 4);
                                replacement = WriteReplacementChannel(writer, _source, segment, layers.Count, track, old, false, !allowInheritedLarge);
                            }

                            var layerOffsets = new List<int>();
                            for (var i = 0; i < layers.Count; i++)
                            {
                                layerOffsets.Add(checked((int)output.Position));
                                WriteLayer(writer, layers[i], segment.Tick, track.Instrument);
                            }

                            // Layer-start placeholders are filled only after the layers are
                            // written, when their offsets are known.
                            for (var i = 0; i < layers.Count; i++)
                                PatchPointer(writer, replacement.pointers[i], layerOffsets[i]);
                            // Redirects the channel start to the new script, at the relocated
                            // pointer when WriteAddedChannels moved this start command.
                            PatchPointer(writer,
                                newStarts.GetValueOrDefault(segment.PointerOffset, segment.PointerOffset),
                                replacement.start);
                        }
                    }
                }
                else
                {
                    WriteNewSequence(writer, tracks, tempo, tempoMap);
                }

                // Every pointer is two bytes, so no part of the sequence may lie beyond offset
                // 65535.
                if (output.Length > 65535)
                    throw new InvalidOperationException(
                        "The saved sequence exceeds 16-bit M64 pointer capacity. No file was replaced.");
                var bytes = output.ToArray();
                if (path == null)
                {
                    encoded = bytes;
                    r.Success = true;
                    r.FileSize = bytes.Length;
                    r.ChannelMoves.AddRange(moves);
                    r.ChannelSources = channelSources;
                    return r;
                }

                var fullPath = Path.GetFullPath(path);
                // The temporary file sits beside the target so the final move stays within one
                // directory; the random name and CreateNew keep it from reusing an existing file.
                temp = Path.Combine(Path.GetDirectoryName(fullPath)!,
                    "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
                // Flush(true) pushes the bytes to disk before the target is touched.
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes);
                    stream.Flush(true);
                }

                // The backup is made once and never overwritten, so it keeps the file as it was
                // before the first save.
                if (File.Exists(path) && !File.Exists(path + ".bak"))
                    File.Copy(path, path + ".bak");
                // Checked again just before replacing, since the file could change while the
                // temporary file was being written.
                if (_expected != null && File.Exists(path) &&
                    !File.ReadAllBytes(path).SequenceEqual(_expected))
                    throw new InvalidOperationException(
                        "The M64 changed while saving. Reload it; the external version was preserved.");
                // After the move the temporary file no longer exists, so clearing temp keeps the
                // finally block from deleting anything.
                File.Move(temp, fullPath, true);
                temp = null;
                _expected = bytes;
                // Committed only now, so a failed save leaves the origins and expected bytes as
                // they were.
                _overflowOrigins = overflowOrigins;
                if (moves.Count > 0)
                {
                    // The caller's list is refilled with the moved tracks so later edits see the
                    // new channels.
                    exportTracks.Clear();
                    exportTracks.AddRange(tracks);
                    r.ChannelMoves.AddRange(moves);
                    r.ChannelSources = channelSources;
                }

                r.Success = true;
                r.FileSize = bytes.Length;
                foreach (var track in tracks)
                    r.SavedChannels.Add($"Channel {track.ChannelIndex}: {track.Notes.Count} notes");
                var value = 0;
                var maximum = 0;
                // Counts overlapping notes with +1 at each start and -1 at each end, sorted by
                // tick and then delta so an end sorts before a start at the same tick. Example:
                // notes at [0, 10) and [10, 20) reach 1, not 2.
                foreach (var (_, delta) in tracks.SelectMany(t => t.Notes)
                             .SelectMany(n => new[] { (n.StartTick, 1), (n.StartTick + n.DurationTicks, -1) })
                             .OrderBy(e => e.Item1).ThenBy(e => e.Item2))
                {
                    value += delta;
                    maximum = Math.Max(maximum, value);
                }

                if (maximum > 16)
                    r.Warnings.Add(
                        $"Up to {maximum} notes overlap across all channels. The game's shared voice pool may steal notes, depending on its audio-session preset and sound effects.");
            }
        }
        catch (Exception ex)
        {
            // Any failure, including the validations above, becomes an unsuccessful result instead
            // of an exception.
            r.Error = ex.Message;
            r.Warnings.Add("Save failed: " + ex.Message);
        }
        finally
        {
            // Removes the temporary file if the move was never reached; delete errors are ignored
            // so they don't replace the original error.
            if (temp != null)
            {
                try { File.Delete(temp); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        return r;
    }

    /// <summary>
    /// Adds channels by redirecting existing channel-start commands into appended blocks that start
    /// the new channels and then run the original command. Returns a map from each original start's
    /// pointer offset to the pointer offset of its copy in the block.
    /// </summary>
    private Dictionary<int, int> WriteAddedChannels(BinaryWriter writer, byte[] data,
        List<M64Track> tracks, Dictionary<byte, byte> origins)
    {
        // The earliest start, with the lowest pointer offset on ties, hosts the channels that have
        // no origin and the start-mask command.
        var first = _starts.OrderBy(s => s.Tick).ThenBy(s => s.PointerOffset).First();
        if (first.Tick != 0 || _sourceEndTick <= 0 || tracks.SelectMany(t => t.Notes).Any(n =>
                n.StartTick + (long)n.DurationTicks > _sourceEndTick))
            throw new InvalidOperationException(
                "New channels must fit inside an existing sequence that starts at tick zero.");
        var starts = new Dictionary<M64ChannelStart, List<(M64Track track, bool extend)>>
        {
            [first] = []
        };
        // Tracks without an origin are started once, at the first start, and written as whole new
        // channels spanning the source length.
        foreach (var track in tracks)
        {
            if (!origins.TryGetValue(track.ChannelIndex, out var origin))
            {
                if (!starts.ContainsKey(first))
                    starts[first] = [];
                starts[first].Add((track, false));
                continue;
            }

            // Tracks with an origin are split by the origin's restarts into one copy per segment,
            // so each restart of the origin also starts the matching part.
            var segments = _starts.Where(s => s.Channel == origin).OrderBy(s => s.Tick).ToList();
            if (segments.Count == 0 ||
                segments.Select(s => s.PointerOffset).Distinct().Count() != segments.Count ||
                segments.Select(s => s.Tick).Distinct().Count() != segments.Count)
                throw new InvalidOperationException(
                    $"Channel {origin}: ambiguous channel restarts cannot safely receive an automatic harmony.");
            for (var index = 0; index < segments.Count; index++)
            {
                var segment = segments[index];
                var end = index + 1 < segments.Count ? segments[index + 1].Tick : _sourceEndTick;
                var copy = Snapshot(track);
                copy.Notes = track.Notes.Where(n => n.StartTick >= segment.Tick && n.StartTick < end).ToList();
                if (copy.Notes.Any(n => n.StartTick + (long)n.DurationTicks > end))
                    throw new InvalidOperationException(
                        $"Channel {origin}: a harmony note crosses a scripted restart at tick {end}.");
                if (!starts.ContainsKey(segment))
                    starts[segment] = [];
                starts[segment].Add((copy, true));
            }
        }

        var output = new Dictionary<int, int>();
        // Blocks are appended in pointer-offset order.
        foreach (var pair in starts.OrderBy(pair => pair.Key.PointerOffset))
        {
            var segment = pair.Key;
            var restartOffset = segment.PointerOffset - 1;
            // The byte before the pointer must be this channel's start command, because those
            // three bytes are copied and then overwritten.
            if (restartOffset < 0 || data[restartOffset] != (0x90 | segment.Channel))
                throw new InvalidOperationException("The sequence entry cannot safely start additional channels.");
            var start = CheckedOffset(writer);
            // Only the first block writes the mask, with one bit per added channel; for example,
            // channels 4 and 9 give 0x0210.
            if (segment == first)
            {
                var started = tracks.Aggregate(0, (value, track) => value | (1 << track.ChannelIndex));
                writer.Write([0xD7, (byte)(started >> 8), (byte)started]);
            }
            var pointers = new Dictionary<byte, int>();
            foreach (var item in pair.Value)
            {
                writer.Write((byte)(0x90 | item.track.ChannelIndex));
                pointers[item.track.ChannelIndex] = CheckedOffset(writer);
                writer.Write((ushort)0);
            }
            // The +1 skips the opcode, so the value is the location of the copied command's
            // pointer operand.
            output[segment.PointerOffset] = CheckedOffset(writer) + 1;
            // Copies the original start command, then writes 0xFB with the offset just after the
            // original command, which resumes the original script.
            writer.Write(data, restartOffset, 3);
            writer.Write((byte)0xFB);
            var restart = restartOffset + 3;
            writer.Write((byte)(restart >> 8));
            writer.Write((byte)restart);
            // Channel bodies follow the block, and their placeholders are filled as each offset
            // becomes known.
            foreach (var item in pair.Value)
            {
                var offset = item.extend
                    ? WriteOverflowChannel(writer, data, item.track, segment)
                    : WriteNewChannel(writer, item.track, _sourceEndTick);
                PatchPointer(writer, pointers[item.track.ChannelIndex], offset);
            }
            // Finally the original start command is overwritten with 0xFB and this block's offset,
            // and the write position returns to the end.
            var position = writer.BaseStream.Position;
            writer.BaseStream.Position = restartOffset;
            writer.Write((byte)0xFB);
            writer.Write((byte)(start >> 8));
            writer.Write((byte)start);
            writer.BaseStream.Position = position;
        }

        return output;
    }

    /// <summary>
    /// Builds an added channel that reuses its origin segment's channel script but holds only the
    /// given notes in new layers, so the settings in that script carry over.
    /// </summary>
    private int WriteOverflowChannel(BinaryWriter writer, byte[] data, M64Track track,
        M64ChannelStart segment)
    {
        var old = _baseline.Single(t => t.ChannelIndex == segment.Channel);
        var layers = track.Notes.Count == 0
            ? new List<List<M64Note>>()
            : M64LayerPlanner.Split(track.Notes, 4);
        // Original layers are dropped, and the 0xC4 command is not required here.
        var replacement = WriteReplacementChannel(writer, data, segment, layers.Count, track, old, false, false);
        for (var i = 0; i < layers.Count; i++)
        {
            var offset = CheckedOffset(writer);
            WriteLayer(writer, layers[i], segment.Tick, track.Instrument);
            PatchPointer(writer, replacement.pointers[i], offset);
        }

        return replacement.start;
    }

    /// <summary>
    /// Parses a channel script from the segment offset up to its 0xFF and copies each command, then
    /// writes a new script. The new script holds 0xC4, preserved layer starts when asked,
    /// placeholder starts for new layers in free slots, and bank/instrument/volume overrides where
    /// they differ from old, followed by the copied commands. Returns the new script's start and
    /// the placeholder positions in layer order.
    /// </summary>
    private static (int start, List<int> pointers) WriteReplacementChannel(BinaryWriter writer, byte[] data,
        M64ChannelStart segment, int layerCount, M64Track track, M64Track old, bool preserveLayers,
        bool requireLarge = true)
    {
        var commands = new List<byte[]>();
        var originalLayers = new Dictionary<int, int>();
        var position = segment.Offset;
        var time = 0;
        var largeNotes = false;
        // time sums the delay ticks read so far.
        while (position < data.Length)
        {
            var start = position;
            var b = data[position++];
            if (b == 0xFF)
            {
                commands.Add([b]);
                break;
            }

            if ((b & 0xF0) == 0x90)
            {
                // Layer starts are accepted only before any delay, since the rewritten script puts
                // all layer starts at its head.
                if (time != 0)
                    throw new InvalidOperationException(
                        "This channel starts layers after a delay; its timed script cannot safely be flattened.");
                // A layer start names slot 0–3 and is followed by a big-endian pointer; each slot
                // may appear once.
                if (position + 2 > data.Length || (b & 0x0F) > 3 || originalLayers.ContainsKey(b & 0x0F))
                    throw new InvalidOperationException("Invalid or repeated layer start in edited channel.");
                originalLayers[b & 0x0F] = data[position] << 8 | data[position + 1];
                position += 2;
                continue;
            }

            // 0xC4 anywhere in the script sets the flag checked after the loop.
            if (b == 0xC4)
                largeNotes = true;
            else if (b == 0xFD)
            {
                if (position >= data.Length)
                    throw new InvalidOperationException("Truncated channel delay.");
                // Delays use the same one- or two-byte form that WriteVariable writes.
                int duration = data[position++];
                if ((duration & 0x80) != 0)
                {
                    if (position >= data.Length)
                        throw new InvalidOperationException("Truncated channel delay.");
                    duration = ((duration & 0x7F) << 8) | data[position++];
                }

                time += duration;
            }
            else if (b == 0xFE)
                time++;
            else switch (b)
            {
                // Commands with a known operand length are copied whole, with one, two or three
                // operand bytes.
                case 0xC1:
                case 0xC6:
                case 0xD1:
                case 0xD2:
                case 0xD3:
                case 0xD4:
                case 0xD6:
                case 0xD7:
                case 0xD8:
                case 0xD9:
                case 0xDB:
                case 0xDC:
                case 0xDD:
                case 0xDF:
                case 0xE0:
                case 0xE3:
                case 0xE5:
                case 0xE6:
                case 0xEB:
                    position++;
                    break;
                case 0xDA:
                case 0xDE:
                    position += 2;
                    break;
                case 0xE1: case 0xE2:
                    position += 3;
                    break;
                default:
                    // 0x60–0x6F carry no operand.
                    if (b is >= 0x60 and <= 0x6F)
                        break;
                    throw new InvalidOperationException(
                        $"Channel script command 0x{b:X2} needs preservation that this note export does not yet support. The original file was kept.");
            }
            
            if (position > data.Length)
                throw new InvalidOperationException("Truncated channel script.");
            var command = data[start..position];
            // Changed settings are also patched into the copied commands, so later occurrences in
            // the script don't revert them.
            if (b == 0xDF && track.Volume != old.Volume) command[1] = track.Volume;
            if (b == 0xC1 && track.Instrument != old.Instrument) command[1] = track.Instrument;
            if (b == 0xC6 && track.Bank != old.Bank) command[1] = track.Bank;
            commands.Add(command);
        }
        // The script must end with 0xFF, and it must contain 0xC4 unless requireLarge is false.
        if ((requireLarge && !largeNotes) || commands.Count == 0 || commands[^1][0] != 0xFF)
            throw new InvalidOperationException(
                $"Channel {segment.Channel} at 0x{segment.Offset:X} does not use a complete large-note script; it cannot safely be reconstructed.");
        // Preserved and new layers share the four slots.
        if (preserveLayers && originalLayers.Count + layerCount > 4)
            throw new LayerCapacityException();
        // Dropped layers are checked to be plain note scripts, so removing them loses no effects;
        // any other command throws.
        if (!preserveLayers)
            foreach (var layerOffset in originalLayers.Values)
                ValidateSimpleLayer(data, layerOffset);
        var newStart = CheckedOffset(writer);
        writer.Write((byte)0xC4);
        if (preserveLayers)
            foreach (var layer in originalLayers)
        {
            writer.Write((byte)(0x90 | layer.Key));
            writer.Write((byte)(layer.Value >> 8));
            writer.Write((byte)layer.Value);
        }
        var pointers = new List<int>();
        // Example: preserved layers in slots 0 and 2 with two new layers give slots 1 and 3;
        // without preservation new layers take slots from 0.
        var slots = Enumerable.Range(0, 4).Where(slot => !preserveLayers || !originalLayers.ContainsKey(slot)).ToList();
        for (var i = 0; i < layerCount; i++)
        {
            writer.Write((byte)(0x90 | slots[i]));
            pointers.Add(CheckedOffset(writer));
            writer.Write((ushort)0);
        }
        // Overrides are written after the layer starts and ahead of the copied commands.
        if (track.Bank != old.Bank)
            writer.Write([(byte)0xC6, track.Bank]);
        if (track.Instrument != old.Instrument)
            writer.Write([(byte)0xC1, track.Instrument]);
        if (track.Volume != old.Volume)
            writer.Write([(byte)0xDF, track.Volume]);
        foreach (var command in commands)
            writer.Write(command);
        return (newStart, pointers);
    }
    /// <summary>
    /// Walks one layer script to confirm it holds only notes, delays, calls and counted loops
    /// within limits, throwing on anything else. A repeated state (position plus stack) means an
    /// endless loop; the guard caps the walk at 50,000 commands, and the running time is capped at
    /// 60,000 ticks.
    /// </summary>
    private static void ValidateSimpleLayer(byte[] data, int pos)
    {
        int ReadByte()
        {
            if ((uint)pos >= data.Length) throw new InvalidOperationException("Truncated original layer script. No file was replaced.");
            return data[pos++];
        }
        int ReadDelay()
        {
            var b = ReadByte();
            return (b & 0x80) != 0 ? ((b & 0x7F) << 8) | ReadByte() : b;
        }
        // Each frame holds a return position and either -1 for a call or the passes still
        // remaining for a counted loop.
        var loops = new Stack<(int Position, int Remaining)>();
        var visited = new HashSet<string>();
        var time = 0;
        var lastDelay = 0;
        // Limits the expansion of nested counted loops, which never repeat a state.
        for (var guard = 0; ++guard <= 50_000;)
        {
            var key = pos + ":" + string.Join(";", loops.Select(frame => $"{frame.Position},{frame.Remaining}"));
            if (!visited.Add(key))
                throw new InvalidOperationException("An edited layer has an unbounded loop. Its script cannot safely be expanded.");
            var command = ReadByte();
            // 0xFF ends the layer at top level or returns from a call.
            if (command == 0xFF)
            {
                if (loops.Count == 0) return;
                var frame = loops.Pop();
                if (frame.Remaining != -1) throw new InvalidOperationException("A layer ends inside an unfinished counted loop.");
                pos = frame.Position;
            }
            else if (command == 0xFC)
            {
                var destination = ReadByte() << 8 | ReadByte();
                if (loops.Count >= 4) throw new InvalidOperationException("Layer calls and loops exceed the game stack capacity of four.");
                loops.Push((pos, -1));
                pos = destination;
            }
            else if (command == 0xF8)
            {
                var count = ReadByte();
                if (loops.Count >= 4) throw new InvalidOperationException("Layer calls and loops exceed the game stack capacity of four.");
                loops.Push((pos, count == 0 ? 256 : count));
            }
            else if (command == 0xF7)
            {
                if (loops.Count == 0 || loops.Peek().Remaining < 1) throw new InvalidOperationException("A layer loop ends without a matching loop start.");
                var frame = loops.Pop();
                if (frame.Remaining > 1)
                {
                    pos = frame.Position;
                    loops.Push((pos, frame.Remaining - 1));
                }
            }
            else if (command is 0xC2 or 0xC6) ReadByte();
            else if (command is <= 0xBF or 0xC0)
            {
                // Commands below 0x80 and 0xC0 read a delay; 0x80–0xBF reuse the last delay read
                // by a command below 0x80. Commands below 0x40 and 0x80–0xBF carry two more bytes,
                // 0x40–0x7F carry one and 0xC0 carries none.
                var delay = command is < 0x80 or 0xC0 ? ReadDelay() : lastDelay;
                if (command <= 0xBF)
                {
                    if (command < 0x80) lastDelay = delay;
                    ReadByte();
                    if (command is < 0x40 or >= 0x80) ReadByte();
                }
                time += delay;
                if (time > 60_000) throw new InvalidOperationException("The original layer exceeds the editor timeline limit. Its remaining notes cannot safely be replaced.");
            }
            else
            {
                throw new InvalidOperationException($"An edited original layer uses script command 0x{command:X2}. Its effects/loops cannot safely be flattened. Adding notes in free layers is supported without changing that script.");
            }
        }
        throw new InvalidOperationException("The original layer exceeds the safe script expansion limit. No file was replaced.");
    }

    /// <summary>
    /// Builds a whole sequence when there is no source: a header with the channel start mask and
    /// tempo, start commands for every channel, tempo changes placed by delays, a final delay to
    /// the last note end, and then each channel body.
    /// </summary>
    private static void WriteNewSequence(BinaryWriter writer, List<M64Track> tracks, byte tempo,
        M64TempoMap tempoMap)
    {

        if (tracks.Sum(t => t.Notes.Count) == 0)
            throw new InvalidOperationException("The sequence has no notes to export.");
        var started = tracks.Aggregate(0, (value, t) => value | (1 << t.ChannelIndex));
        writer.Write([0xD3, 0x80, 0xD7, (byte)(started >> 8), (byte)started, 0xDD, tempo, 0xDB, 80]);
        var pointers = new Dictionary<byte, int>();
        foreach (var track in tracks)
        {
            writer.Write((byte)(0x90 | track.ChannelIndex));
            pointers[track.ChannelIndex] = CheckedOffset(writer);
            writer.Write((ushort)0);
        }

        var end = tracks.SelectMany(t => t.Notes).Max(n => checked(n.StartTick + n.DurationTicks));
        var currentTempo = 0;
        // Changes at tick 0 are covered by the header tempo, and changes at or after the end are
        // dropped. Example: changes at 480 and 960 with an end of 1200 write delay 480, tempo,
        // delay 480, tempo, delay 240.
        foreach (var change in tempoMap.Changes.Where(c => c.Tick > 0 && c.Tick < end))
        {
            WriteDelay(writer, 0xFD, change.Tick - currentTempo);
            if (change.Bpm < 1 || change.Bpm > 255 || change.Bpm != Math.Truncate(change.Bpm))
                throw new InvalidOperationException("This tempo cannot be represented by seq_settempo.");
            writer.Write((byte)0xDD);
            writer.Write((byte)change.Bpm);
            currentTempo = change.Tick;
        }

        WriteDelay(writer, 0xFD, end - currentTempo);
        // The header closes with the same channel mask followed by 0xFF.
        writer.Write([0xD6, (byte)(started >> 8), (byte)started, 0xFF]);
        foreach (var track in tracks)
        {
            var offset = WriteNewChannel(writer, track, end);
            PatchPointer(writer, pointers[track.ChannelIndex], offset);
        }
    }

    /// <summary>
    /// Writes a channel that sets bank, instrument and volume, starts one layer per planned layer,
    /// waits end ticks and stops; the layers are written after it and their placeholders filled.
    /// </summary>
    private static int WriteNewChannel(BinaryWriter writer, M64Track track, int end)
    {
        var layers = M64LayerPlanner.Split(track.Notes, 4);
        var start = CheckedOffset(writer);
        writer.Write([0xC4, 0xC6, track.Bank, 0xC1, track.Instrument, 0xDF, track.Volume, 0xDD, 64]);
        var pointers = new List<int>();
        for (var i = 0; i < layers.Count; i++)
        {
            writer.Write((byte)(0x90 | i));
            pointers.Add(CheckedOffset(writer));
            writer.Write((ushort)0);
        }

        WriteDelay(writer, 0xFD, end);
        writer.Write((byte)0xFF);
        for (var i = 0; i < layers.Count; i++)
        {
            var offset = CheckedOffset(writer);
            WriteLayer(writer, layers[i], 0, track.Instrument);
            PatchPointer(writer, pointers[i], offset);
        }

        return start;
    }

    /// <summary>
    /// Writes the notes in the given order, with 0xC0 delays covering gaps from startTick; notes in
    /// one layer must be sorted and non-overlapping, or WriteDelay throws.
    /// </summary>
    private static void WriteLayer(BinaryWriter writer, List<M64Note> notes,
        int startTick, byte channelInstrument)
    {
        var cursor = startTick;
        foreach (var note in notes)
        {
            // Instrument 127 is treated as percussion and may appear only on channels whose
            // instrument is 127; values above 127 are rejected.
            if (note.Instrument > 127 || (note.Instrument == 127) != (channelInstrument == 127))
                throw new InvalidOperationException(
                    "Keep percussion and melodic notes in separate channels; this layer export cannot safely switch a channel between drums and melody.");
            WriteDelay(writer, 0xC0, note.StartTick - cursor);
            // Pitches above 63 are split into a 0xC2 operand and 63. Example: pitch 70 writes 0xC2
            // 7 and then 63; pitch 40 writes 0xC2 0 and then 40.
            var delta = Math.Max(0, note.Pitch - 63);
            writer.Write([(byte)0xC2, (byte)delta, (byte)0xC6, note.Instrument]);
            writer.Write((byte)(note.Pitch - delta));
            WriteVariable(writer, note.DurationTicks);
            writer.Write(note.Velocity);
            // Notes with CommandType 1 get a gate of 0.
            writer.Write(note.CommandType == 1 ? (byte)0 : note.Gate);
            cursor = checked(note.StartTick + note.DurationTicks);
        }

        writer.Write((byte)0xFF);
    }

    /// <summary>
    /// Positions that will be stored in two-byte pointers must fit in 0–65535.
    /// </summary>
    private static int CheckedOffset(BinaryWriter writer)
    {
        if (writer.BaseStream.Position > 0xFFFF)
            throw new InvalidOperationException("M64 pointer capacity exceeded.");
        return (int)writer.BaseStream.Position;
    }

    /// <summary>
    /// Writes offset big-endian at location and restores the position. Example: 0x1234 becomes
    /// 0x12, 0x34.
    /// </summary>
    private static void PatchPointer(BinaryWriter writer, int location, int offset)
    {
        if ((uint)offset > 0xFFFF)
            throw new InvalidOperationException("M64 pointer capacity exceeded.");
        var restore = writer.BaseStream.Position;
        writer.BaseStream.Position = location;
        writer.Write((byte)(offset >> 8));
        writer.Write((byte)offset);
        writer.BaseStream.Position = restore;
    }

    /// <summary>
    /// Splits long waits into commands of at most 32767 ticks. Example: 40000 ticks write 32767 and
    /// then 7233; zero ticks write nothing.
    /// </summary>
    private static void WriteDelay(BinaryWriter writer, byte command, int ticks)
    {
        if (ticks < 0)
            throw new InvalidOperationException("A layer contains overlapping or out-of-order notes.");
        while (ticks > 0)
        {
            var chunk = Math.Min(ticks, 0x7FFF);
            writer.Write(command);
            WriteVariable(writer, chunk);
            ticks -= chunk;
        }
    }

    /// <summary>
    /// Values below 128 take one byte; larger ones take two, with the high bit set on the first.
    /// Example: 300 (0x12C) writes 0x81, 0x2C.
    /// </summary>
    private static void WriteVariable(BinaryWriter writer, int value)
    {
        if (value is < 0 or > 0x7FFF)
            throw new InvalidOperationException("M64 note delay is outside 0–32767.");
        if (value >= 128)
            writer.Write((byte)(0x80 | (value >> 8)));
        writer.Write((byte)value);
    }

    /// <summary>
    /// A private type, so only the layer-capacity case triggers the rebuild in SaveCore; other
    /// InvalidOperationExceptions pass through.
    /// </summary>
    private sealed class LayerCapacityException : InvalidOperationException;
}
