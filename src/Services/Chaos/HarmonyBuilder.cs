/*
 * Adds pitch-shifted copies of notes to an M64 sequence, randomly rewrites HUD C source, and
 * patches audio C source for long-note behaviour. Both harmony methods parse the bytes, clone
 * chosen notes at each semitone offset, re-encode, then re-parse the result and compare every note
 * as sorted key strings. Apply throws on the first problem, while ApplyPartial reports problems to
 * diagnostics and keeps only groups of notes that survive the round trip. The HUD and audio
 * patches copy a target file to .bak only when no backup exists, so the first backup is kept.
 */
using Sm64DecompLevelViewer.Services.Audio;

namespace Sm64DecompLevelViewer.Services.Chaos;

internal static class HarmonyBuilder
{
    /// <summary>
    /// Intensity is a percentage: at 25, each note and offset pair is kept with probability 0.25.
    /// Returns source when nothing can be admitted, otherwise the last encoding that passed the
    /// audit, with every rejection written to diagnostics instead of thrown.
    /// </summary>
    internal static byte[] ApplyPartial(byte[] source, string region, double intensity, Random random, M64MutationSettings settings, int[] offsets, List<string> diagnostics)
    {
        // The same identity path is given to the audit parser below, so both parses load under one
        // name.
        var identity = Path.Combine(region, "preview.m64");
        var parser = new M64SequenceParser();
        var tracks = parser.LoadM64(identity, source, true);
        var additions = new List<(M64Track Track, M64Note Note)>();
        foreach (var track in tracks.Where(t => settings.Channels.Contains(t.ChannelIndex)))
        {
            // Works on a snapshot, so the loop reads a fixed set of original notes.
            foreach (var note in track.Notes.ToArray())
            {
                // Instrument 127 counts as percussion on either the track or the note.
                if (settings.ProtectPercussion && (track.Instrument == 127 || note.Instrument == 127)) continue;
                foreach (var offset in offsets)
                {
                    // One random draw per offset, so the same seed and offsets give the same
                    // candidates.
                    if (random.NextDouble() >= intensity / 100) continue;
                    var pitch = note.Pitch + offset;
                    // A displacement limit below 3 rejects every candidate. A pitch of 125 with
                    // offset +4 gives 129, which is out of the 0–127 range and is skipped.
                    if (pitch is < 0 or > 127 || settings.MaxPitchDisplacement < 3)
                    {
                        // The +0;-0 format prints offsets with a sign, such as +3 or -4.
                        diagnostics.Add($"harmony skipped: channel {track.ChannelIndex}, tick {note.StartTick}, pitch {note.Pitch}, offset {offset:+0;-0} (pitch limit)");
                        continue;
                    }
                    var added = note.Clone();
                    added.Pitch = (byte)pitch;
                    additions.Add((track, added));
                }
            }
        }

        // Any parse warning, an empty parse, or a note-duration value that is short or shared
        // rejects the whole batch and returns the source untouched.
        if (parser.LoadWarnings.Count != 0 || tracks.Count == 0 ||
            M64CommandScanner.Scan(source, region).Any(v => v.Kind == M64ValueKind.NoteDuration && (!v.Large || v.Shared)))
        {
            // There is no guaranteed short-note margin. Do not admit any excess note.
            foreach (var addition in additions)
                diagnostics.Add($"harmony skipped: channel {addition.Track.ChannelIndex}, tick {addition.Note.StartTick}, pitch {addition.Note.Pitch} (unsupported script)");
            // This extra line appears only for parse failures, where note counts cannot be
            // compared.
            if (tracks.Count == 0 || parser.LoadWarnings.Count != 0)
                diagnostics.Add("harmony skipped: sequence could not be parsed completely; note counts are unavailable");
            return source;
        }

        var output = source;
        // Candidates are fitted one track at a time. Accepted notes stay in tracks, so later
        // groups are encoded on top of them.
        foreach (var group in additions.GroupBy(c => c.Track))
        {
            var items = group.ToArray();
            // Every group has at least one item, so items[0] exists.
            var track = items[0].Track;

            // Attempt the largest possible group first. Only a failed larger group is
            // later split, so every added note has been proved to round-trip.
            void AddGroup(int start, int count)
            {
                // Adds the group to the live track so the whole sequence is encoded with it.
                for (var i = start; i < start + count; i++) track.Notes.Add(items[i].Note);
                // Because tracks keep every accepted note, the latest successful encoding holds
                // all notes admitted so far.
                if (EncodeWithoutSilentHeaders(out var preserving)) { output = preserving!; return; }
                // Failure removes the group again, returning tracks to the last accepted state.
                for (var i = start; i < start + count; i++) track.Notes.Remove(items[i].Note);
                // A single note that still fails is logged and dropped, which ends that branch of
                // the split.
                if (count == 1)
                {
                    var item = items[start];
                    diagnostics.Add($"harmony skipped: channel {item.Track.ChannelIndex}, tick {item.Note.StartTick}, pitch {item.Note.Pitch} (no safe layer or encoding)");
                    return;
                }
                // The range is halved, for example 5 items into 2 and 3, then 3 into 1 and 2,
                // until each part passes or is a single note.
                var left = count / 2;
                AddGroup(start, left);
                AddGroup(start + left, count - left);
            }

            // Returns false without encoding when the encoder fails or the re-parse differs.
            // encoded is then only the source placeholder.
            bool EncodeWithoutSilentHeaders(out byte[]? encoded)
            {
                encoded = source;
                // The whole track set is encoded on each attempt, not just the new notes.
                if (!parser.EncodeM64(tracks, out var candidate, true).Success || candidate is null) return false;

                // Harmony must keep the M64 timeline exact. If a fitted addition changes
                // any note after re-parsing, reject that group.
                var audit = new M64SequenceParser();
                var encodedTracks = audit.LoadM64(identity, candidate, true);
                // Any warning from the fresh parse counts as a failed round trip.
                if (audit.LoadWarnings.Count != 0) return false;
                // Sorting the keys turns the check into an order-free multiset comparison. A note
                // at tick 96 lasting 48 at pitch 60 yields a key starting with 96/48/60.
                var expected = tracks.SelectMany(t => t.Notes).Select(HarmonyKey).OrderBy(x => x, StringComparer.Ordinal);
                var actual = encodedTracks.SelectMany(t => t.Notes).Select(HarmonyKey).OrderBy(x => x, StringComparer.Ordinal);
                if (!expected.SequenceEqual(actual)) return false;
                encoded = candidate;
                return true;
            }

            // Tries the track's full candidate set first.
            AddGroup(0, items.Length);
        }
        return output;
    }

    /// <summary>
    /// The strict variant throws InvalidDataException instead of partially applying. The
    /// displacement, script, parse and empty-parse checks all run before any note is added.
    /// </summary>
    internal static byte[] Apply(byte[] source, string region, double intensity, Random random, M64MutationSettings settings, int[] offsets)
    {
        if (settings.MaxPitchDisplacement < 3)
            throw new InvalidDataException("Minor third harmony needs a pitch displacement limit of at least 3 semitones.");
        var scripts = M64CommandScanner.Scan(source, region);
        if (scripts.Any(v => v.Kind == M64ValueKind.NoteDuration && (!v.Large || v.Shared)))
            throw new InvalidDataException("Cannot safely add harmony to short-note or ambiguously shared scripts.");

        // The key format is the same as HarmonyKey.
        string Key(M64Note x) => $"{x.StartTick}/{x.DurationTicks}/{x.Pitch}/{x.Velocity}/{x.Instrument}/{x.Gate}";
        var path = Path.Combine(region, "preview.m64");
        var parser = new M64SequenceParser();
        var tracks = parser.LoadM64(path, source, true);
        if (parser.LoadWarnings.Count != 0)
            throw new InvalidDataException("Cannot safely add harmony: " + parser.LoadWarnings[0]);
        if (tracks.Count == 0)
            throw new InvalidDataException("Cannot safely add harmony: no playable channels were parsed.");
        var added = 0;
        foreach (var track in tracks.Where(t => settings.Channels.Contains(t.ChannelIndex)))
        {
            // The snapshot keeps the clones added below from being visited and harmonised again.
            var current = track.Notes.ToArray();
            foreach (var note in current)
            {
                if (settings.ProtectPercussion && (track.Instrument == 127 || note.Instrument == 127)) continue;
                foreach (var offset in offsets)
                {
                    if (random.NextDouble() >= intensity / 100) continue;
                    var pitch = note.Pitch + offset;
                    // The throw happens only on the parsed tracks, so the source bytes stay
                    // unchanged.
                    if (pitch is < 0 or > 127)
                        throw new InvalidDataException($"Cannot add a {offset:+0;-0} harmony outside pitches 0–127; the sequence was left unchanged.");
                    var clone = note.Clone();
                    clone.Pitch = (byte)pitch;
                    track.Notes.Add(clone);
                    added++;
                }
            }
        }
        // When no draw succeeds, the original array is returned without encoding.
        if (added == 0) return source;

        // Encode the post-addition note set, then verify a fresh parse contains exactly
        // those notes.
        var encoding = parser.EncodeM64(tracks, out var bytes, true);
        // The encoder's error text is passed on in the exception.
        if (!encoding.Success || bytes is null) throw new InvalidDataException("Cannot safely add harmony: " + encoding.Error);
        var check = new M64SequenceParser();
        var encodedTracks = check.LoadM64(path, bytes, true);
        var expected = tracks.SelectMany(t => t.Notes).Select(Key).OrderBy(x => x, StringComparer.Ordinal);
        var actual = encodedTracks.SelectMany(t => t.Notes).Select(Key).OrderBy(x => x, StringComparer.Ordinal);
        // Fails on any warning from the fresh parse, or on any note whose key is added, lost or
        // changed.
        if (check.LoadWarnings.Count != 0 || !expected.SequenceEqual(actual))
            throw new InvalidDataException("Cannot safely add harmony: encoded notes did not round-trip correctly.");
        return bytes;
    }

    /// <summary>
    /// Joins start tick, duration, pitch, velocity, instrument and gate with slashes, so two notes
    /// compare equal only when all six match.
    /// </summary>
    internal static string HarmonyKey(M64Note note) => $"{note.StartTick}/{note.DurationTicks}/{note.Pitch}/{note.Velocity}/{note.Instrument}/{note.Gate}";
}

/// <summary>
/// Edits a HUD C source file in place with random text substitutions chosen by hudMode.
/// </summary>
internal sealed class HudCorruptor
{
    /// <summary>
    /// Each replacement draws from this generator in match order, so the same seed and file give
    /// the same output.
    /// </summary>
    private readonly Random _random;
    public HudCorruptor(Random random) => _random = random;

    /// <summary>
    /// Modes 0 to 4 are handled, and any other value writes the content back unchanged. Every
    /// failure, including the backup copy, is rethrown as an IOException that wraps the cause.
    /// </summary>
    internal void CorruptHudFile(string filePath, double intensity, int hudMode)
    {
        try
        {
            string backupPath = filePath + ".bak";
            // The backup is made only once, so .bak keeps the text from before the first
            // corruption.
            if (!File.Exists(backupPath)) File.Copy(filePath, backupPath);
            string content = File.ReadAllText(filePath);
            // Intensity 50 gives a rate of 0.1 per match. Only modes 0 to 2 use the rate, while
            // modes 3 and 4 change every match.
            double rate = intensity / 500.0;

            switch (hudMode)
            {
                case 0:
                    // The upper bound is exclusive, so the value falls in 30..219.
                    int topY = _random.Next(30, 220);
                    content = System.Text.RegularExpressions.Regex.Replace(
                        content,
                        @"#define HUD_TOP_Y \d+",
                        $"#define HUD_TOP_Y {topY}"
                    );
                    // Matches print_text calls whose third argument is a string literal and whose
                    // first two arguments contain no comma. Those arguments are wrapped in
                    // parentheses before the offset is added, so operator precedence is kept.
                    content = System.Text.RegularExpressions.Regex.Replace(
                        content,
                        @"print_text\(([^,]+),[ \t]*([^,]+),[ \t]*(""[^""]+"")\)",
                        m => {
                            if (_random.NextDouble() < rate)
                            {
                                int dx = _random.Next(-60, 61);
                                int dy = _random.Next(-40, 41);
                                return $"print_text(({m.Groups[1].Value}) + {dx}, ({m.Groups[2].Value}) + {dy}, {m.Groups[3].Value})";
                            }
                            return m.Value;
                        }
                    );
                    break;

                case 1:
                    // Only characters from this set are swapped, each for a random member of the
                    // set, which may be the same one.
                    string[] glyphs = { ",", "+", "*", "-", "$", "/" };
                    content = System.Text.RegularExpressions.Regex.Replace(
                        content,
                        @"print_text\(([^,]+),[ \t]*([^,]+),[ \t]*""([^""]+)""\)",
                        m => {
                            if (_random.NextDouble() < rate)
                            {
                                string original = m.Groups[3].Value;
                                var sb = new System.Text.StringBuilder();
                                foreach (char c in original)
                                {
                                    if (glyphs.Contains(c.ToString()))
                                        sb.Append(glyphs[_random.Next(0, glyphs.Length)]);
                                    else
                                        sb.Append(c);
                                }
                                // The rebuilt call always uses a comma and one space between
                                // arguments.
                                return $"print_text({m.Groups[1].Value}, {m.Groups[2].Value}, \"{sb.ToString()}\")";
                            }
                            return m.Value;
                        }
                    );
                    break;

                case 2:
                    // Only the exact literal "%d" is matched, so formats such as "%03d" are left
                    // alone.
                    content = System.Text.RegularExpressions.Regex.Replace(
                        content,
                        @"""%d""",
                        m => {
                            if (_random.NextDouble() < rate)
                            {
                                string[] replacements = { "\"%x\"", "\"%o\"", "\"CRASH%d\"", "\"%d?\"", "\"???\"" };
                                return replacements[_random.Next(0, replacements.Length)];
                            }
                            return m.Value;
                        }
                    );
                    break;

                case 3: // Spatial
                    content = System.Text.RegularExpressions.Regex.Replace(
                        content,
                        @"guTranslate\(mtx,[ \t]*\(f32\) sPowerMeterHUD\.x,[ \t]*\(f32\) sPowerMeterHUD\.y,[ \t]*0\)",
                        m => {
                            int offsetX = _random.Next(-80, 81);
                            int offsetY = _random.Next(-60, 61);
                            return $"guTranslate(mtx, (f32) sPowerMeterHUD.x + {offsetX}, (f32) sPowerMeterHUD.y + {offsetY}, 0)";
                        }
                    );
                    content = System.Text.RegularExpressions.Regex.Replace(
                        content,
                        @"\(\*healthLUT\)\[numHealthWedges - 1\]",
                        m => {
                            // With numHealthWedges 3 and offset 6, the index becomes (2 + 6) % 8 =
                            // 0.
                            int offset = _random.Next(0, 8);
                            return $"(*healthLUT)[(numHealthWedges - 1 + {offset}) % 8]";
                        }
                    );
                    break;

                case 4: // Temporal
                    // Each wrapped function is skipped while the masked timer bit is set. Mask 4
                    // skips 4 frames out of every 8, and mask 8 skips 8 frames out of every 16.
                    content = AddStrobeWrapper(content, "render_hud", 4);
                    content = AddStrobeWrapper(content, "render_hud_mario_lives", 8);
                    content = AddStrobeWrapper(content, "render_hud_coins", 8);
                    break;
            }

            File.WriteAllText(filePath, content);
        }
        catch (Exception ex)
        {
            throw new IOException($"Error corrupting HUD file {filePath}: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Renames the matched definition to chaos_strobe_original_ plus the function name and puts a
    /// forward declaration and a same-named wrapper in front of it. The wrapper keeps any static
    /// keyword and calls the renamed body only when the mask bit is clear.
    /// </summary>
    private static string AddStrobeWrapper(string content, string function, int mask)
    {
        // (?m) lets ^ match each line start. The pattern accepts an optional static and an empty
        // or void parameter list before the opening brace.
        string pattern = @"(?m)^([ \t]*)(static[ \t]+)?void[ \t]+" + function + @"\([ \t]*(?:void)?[ \t]*\)[ \t]*\{";
        return System.Text.RegularExpressions.Regex.Replace(
            content,
            pattern,
            m => {
                string indent = m.Groups[1].Value;
                string staticKeyword = m.Groups[2].Value;
                string originalName = $"chaos_strobe_original_{function}";
                return $"{indent}static void {originalName}(void);\n" +
                       $"{indent}{staticKeyword}void {function}(void) {{\n" +
                       $"{indent}    if (gGlobalTimer & {mask}) return;\n" +
                       $"{indent}    {originalName}();\n" +
                       $"{indent}}}\n" +
                       $"{indent}static void {originalName}(void) {{";
            }
        );
    }
}

internal static class LongNoteChaosPatch
{
    /// <summary>
    /// Patches two audio files under root and throws InvalidDataException when none of them takes
    /// the decay patch, or when the config include cannot be added.
    /// </summary>
    internal static void Apply(string root)
    {
        var patcher = new ChaosSourcePatcher(root);
        var patched = false;
        foreach (var file in new[] { "src/audio/copt/seq_channel_layer_process_script_copt.inc.c", "src/audio/seqplayer.c" })
        {
            var path = Path.Combine(root, file);
            // A missing file is skipped. Only the patcher's results decide whether the patch
            // succeeded.
            if (!File.Exists(path)) continue;
            // Line endings are normalised to LF so the multi-line search strings can match, and
            // any file written here is saved with LF.
            var source = File.ReadAllText(path).Replace("\r\n", "\n");
            // Renames an existing guard macro so that guarded code follows the long-note macro.
            if (source.Contains("#ifdef CHAOS_ALIEN_SOUND"))
            {
                if (!File.Exists(path + ".bak")) File.Copy(path, path + ".bak");
                source = source.Replace("#ifdef CHAOS_ALIEN_SOUND", "#ifdef CHAOS_LONG_NOTES_DISTORTION");
                File.WriteAllText(path, source);
            }

            // Replace an earlier raw-offset read of the duration with the layer field.
            foreach (var offset in new[] { 217, 221 })
            {
                // The match needs the exact 12-space indentation and one of the two literal
                // offsets.
                var old = "            volatile int offset = " + offset + ";\n            s16 duration = *(s16 *)((u8 *)layer + offset);";
                if (source.Contains(old))
                {
                    if (!File.Exists(path + ".bak")) File.Copy(path, path + ".bak");
                    source = source.Replace(old,
                        "            /* duration is the silent tail, not the audible note length. */\n" +
                        "            s16 duration = layer->duration / 4;");
                    File.WriteAllText(path, source);
                }
            }
            // The |= means one file taking the patch is enough. Under the macro, decay starts once
            // delay falls to a quarter of duration, so a duration of 40 triggers at delay 10 or
            // less instead of 40.
            patched |= patcher.PatchSourceFile(file,
                "        if (!layer->stopSomething && layer->delay <= layer->duration) {\n            seq_channel_layer_note_decay(layer);\n            layer->stopSomething = TRUE;\n        }",
                "#ifdef CHAOS_LONG_NOTES_DISTORTION\n        {\n            /* duration is the silent tail, not the audible note length. */\n            s16 duration = layer->duration / 4;\n            if (!layer->stopSomething && layer->delay <= duration) {\n                seq_channel_layer_note_decay(layer);\n                layer->stopSomething = TRUE;\n            }\n        }\n#else\n        if (!layer->stopSomething && layer->delay <= layer->duration) {\n            seq_channel_layer_note_decay(layer);\n            layer->stopSomething = TRUE;\n        }\n#endif");
        }
        if (!patched) throw new InvalidDataException("long-note chaos does not match this audio source version");
        // The include adds chaos_config.h next to the seqplayer.h include.
        if (!patcher.PatchSourceFile("src/audio/seqplayer.c",
            "#include \"seqplayer.h\"",
            "#include \"seqplayer.h\"\n#include \"chaos_config.h\"")) throw new InvalidDataException("long-note chaos could not install its configuration include");
    }
}

/// <summary>
/// The harmony methods block on a NoteDuration entry that is not Large or is Shared. Both flags
/// default to false.
/// </summary>
internal sealed record M64Value(int Offset, M64ValueKind Kind, int Channel, int Bank, int Instrument, bool Shared = false, bool Large = false);
