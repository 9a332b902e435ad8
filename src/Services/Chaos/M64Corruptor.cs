/*
 * Corrupts SM64 M64 music sequences by overwriting operand bytes that M64CommandScanner locates;
 * the numbered mode passes change values in place and never insert or remove bytes. Mutate scans
 * the source and filters operands by the channel and percussion settings. It then runs either a
 * random "alienate" pass or the selected modes on a copy, applies the volume and pitch guards, and
 * rescans to confirm the layout is unchanged. Only after that does it hand off to the harmony
 * delegate for modes 38 and 39. CorruptFile wraps Mutate for a file on disk, keeping a one-time
 * .bak copy and replacing the file through a temporary file. All randomness comes from the one
 * Random, so each Chance call consumes a draw and mode order affects the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sm64DecompLevelViewer.Services.Audio;
namespace Sm64DecompLevelViewer.Services.Chaos; using static System.Math;
internal sealed class M64Corruptor
{
    private readonly Random _random;
    /// <summary>
    /// Receives the mutated bytes, region, intensity, the shared Random, the settings and the
    /// per-mode offsets array; when null, modes 38 and 39 are refused unless alienate is set.
    /// </summary>
    private readonly Func<byte[], string, double, Random, M64MutationSettings, int[], byte[]>? _harmony;
    internal M64Corruptor(Random random, Func<byte[], string, double, Random, M64MutationSettings, int[], byte[]>? harmony = null) { _random = random; _harmony = harmony; }
    internal byte[] Mutate(byte[] source, string region, IEnumerable<int> selectedModes, double intensity, bool alienate = false, M64MutationSettings? settings = null, List<string>? diagnostics = null)
    {
        if (!double.IsFinite(intensity) || intensity is < 0 or > 100) throw new ArgumentOutOfRangeException(nameof(intensity));
        var modes = selectedModes.Distinct().ToArray();
        if (!alienate && modes.Length == 0) throw new InvalidDataException("Select at least one M64 corruption mode.");
        // One pattern rejects negatives, values above 39 and mode 27.
        if (modes.Any(m => m is < 0 or > 39 or 27)) throw new InvalidDataException("Sequence Pointer Slider is disabled: moving script pointers can crash SM64's audio thread. Deselect it in this preset.");
        if (!alienate && modes.Any(m => m is 38 or 39) && _harmony == null) throw new InvalidDataException("The harmony encoder is unavailable.");
        settings ??= new(); settings.Validate();
        var all = M64CommandScanner.Scan(source, region);
        // When targeting is narrowed, an operand marked Shared can't be attributed to a single
        // channel, so the whole run is refused rather than partly edited. With all 16 channels, no
        // percussion protection and sequence controls included, every operand is eligible and
        // sharing doesn't matter.
        if (settings.Channels.Count != 16 || settings.ProtectPercussion || !settings.IncludeSequenceControls) { if (all.Any(v => v.Shared)) throw new InvalidDataException("shared M64 operands have ambiguous ownership; targeted mutation was rejected"); }
        // A channel counts as percussion if any of its operands carries instrument 127, so
        // protection then excludes every value on that channel, not only the drum operands.
        var percussionChannels = all.Where(v => v.Instrument == 127 && v.Channel >= 0).Select(v => v.Channel).ToHashSet();
        // A negative Channel marks a sequence-level operand, which is governed by
        // IncludeSequenceControls instead of the channel set.
        bool Eligible(M64Value v) => (v.Channel < 0 ? settings.IncludeSequenceControls : settings.Channels.Contains(v.Channel)) && (!settings.ProtectPercussion || (v.Instrument != 127 && !percussionChannels.Contains(v.Channel)));
        var values = all.Where(Eligible).ToArray();
        // Zero intensity returns an unchanged copy before any random draw.
        var data = (byte[])source.Clone(); if (intensity == 0) { diagnostics?.Add($"{region}: zero intensity; 0 operands changed"); return data; } var rate = intensity / 100.0;
        var notes = values.Where(v => v.Kind == M64ValueKind.Pitch && v.Instrument is >= 0 and < 127 && v.Bank >= 0).ToArray();
        // The program pool is built from all operands, not just eligible ones, so a replacement is
        // always a program the sequence already selects in that bank; if bank 0 uses programs 3
        // and 5, any bank-0 change becomes 3 or 5.
        var programs = all.Where(v => v.Kind == M64ValueKind.Instrument && v.Bank >= 0 && source[v.Offset] < 127).GroupBy(v => v.Bank).ToDictionary(g => g.Key, g => g.Select(v => source[v.Offset]).Distinct().ToArray());
        void Put(M64Value value, int number) => data[value.Offset] = (byte)Clamp(number, 0, 255);
        // Mask 192 keeps the top two bits and only the low six carry the pitch; byte 197 given 70
        // becomes 192 | 63 = 255.
        void SetLow(M64Value value, int number) => Put(value, (data[value.Offset] & 192) | Clamp(number, 0, 63));
        // Each eligible operand is changed independently with probability rate; NoteDuration is
        // left alone and a pitch only changes if it is a melodic note.
        if (alienate) { foreach (var v in values) if (Chance()) switch (v.Kind) { case M64ValueKind.NoteDuration: break; case M64ValueKind.Pitch: if (notes.Contains(v)) SetLow(v, _random.Next(64)); break; case M64ValueKind.Instrument: if (v.Bank >= 0 && source[v.Offset] < 127 && programs.TryGetValue(v.Bank, out var arr)) Put(v, arr[_random.Next(arr.Length)]); break; case M64ValueKind.Tempo: Put(v, _random.Next(48, 241)); break; case M64ValueKind.Gate: Put(v, _random.Next(256)); break; case M64ValueKind.Release: Put(v, _random.Next(1, 129)); break; case M64ValueKind.PitchBend: Put(v, _random.Next(256)); break; default: Put(v, _random.Next(10, 128)); break; } }
        else foreach (var mode in modes.OrderBy(m => m is 26 or 29 ? m + 30 : m))
        {
            switch (mode)
            {
                // One shift is drawn per run and shared by every selected note; SetLow clamps, so
                // pitch 60 shifted by 12 becomes 63.
                case 0: int shift = _random.Next(-12, 13); foreach (var v in notes) if (Chance()) SetLow(v, (data[v.Offset] & 63) + shift); break;
                case 1: Mutate(Temporal(M64ValueKind.Tempo), v => Clamp(data[v.Offset] + _random.Next(-60, 61), 48, 240)); break;
                case 2: foreach (var v in Temporal(M64ValueKind.Instrument)) if (Chance()) ChangeProgram(v); break;
                case 3: Mutate(Temporal(M64ValueKind.Gate), _ => _random.Next(256)); break;
                case 4: Mutate(Temporal(M64ValueKind.Velocity), _ => _random.Next(10, 128)); break;
                case 5:
                case 24:
                    // Per channel, the Chance-picked notes trade pitches among themselves: mode 24
                    // reverses their order, mode 5 shuffles it.
                    foreach (var lane in notes.GroupBy(v => v.Channel)) { var picked = lane.Where(_ => Chance()).ToArray(); var target = picked.Select(v => data[v.Offset] & 63).ToArray(); if (mode == 24) Array.Reverse(target); else _random.Shuffle(target); for (int i = 0; i < picked.Length; i++) SetLow(picked[i], target[i]); }
                    break;
                case 6: foreach (var v in notes) if (Chance()) SetLow(v, (data[v.Offset] & 63) + (_random.Next(2) == 0 ? -12 : 12)); break;
                case 7: Mutate(Temporal(M64ValueKind.Volume).Where(v => v.Channel >= 0), _ => 0); break;
                case 8: Mutate(Temporal(M64ValueKind.Pan), _ => new[] { 0, 64, 127 }[_random.Next(3)]); break;
                case 9: Mutate(Temporal(M64ValueKind.Reverb), _ => 127); break;
                case 10: Mutate(Temporal(M64ValueKind.PitchBend), _ => _random.Next(256)); break;
                // Intensity 50 gives rate 0.5 and divisor 2.5, so gate 200 becomes 80.
                case 11: Mutate(Temporal(M64ValueKind.Gate), v => (int)(data[v.Offset] / (1.0 + 3.0 * rate))); break;
                case 12: Mutate(Temporal(M64ValueKind.Gate), _ => _random.Next(240, 256)); break;
                case 13:
                case 14:
                    int[] scale = mode == 13 ? [0, 2, 4, 5, 7, 9, 11] : [0, 2, 3, 5, 7, 8, 10]; bool InScale(int n) => scale.Contains(n % 12);
                    // Snaps to the nearest in-scale pitch in 0..63; MinBy keeps the first of a
                    // tie, so 13 (remainder 1) becomes 12, not 14.
                    foreach (var v in notes) if (Chance()) { int current = data[v.Offset] & 63; SetLow(v, Enumerable.Range(0, 64).Where(InScale).MinBy(n => Abs(n - current))); }
                    break;
                case 15: foreach (var v in notes) if (Chance()) SetLow(v, _random.Next(64)); break;
                case 16: Mutate(Temporal(M64ValueKind.Velocity), v => Clamp(127 - data[v.Offset], 0, 127)); break;
                case 17: Mutate(Temporal(M64ValueKind.Volume), v => Clamp(data[v.Offset] + (_random.Next(2) == 0 ? -30 : 30), 10, 127)); break;
                case 18: foreach (var lane in notes.Where(v => v.Channel >= 0).GroupBy(v => v.Channel)) { int per = _random.Next(-12, 13); foreach (var v in lane) if (Chance()) SetLow(v, (data[v.Offset] & 63) + per); } break;
                case 19:
                // Targets every second note in a channel's scan order (indices 1, 3, ...), raised
                // 12 by mode 19 or 3 by mode 25.
                case 25: foreach (var lane in notes.GroupBy(v => v.Channel)) foreach (var v in lane.Where((_, i) => i % 2 == 1)) if (Chance()) SetLow(v, (data[v.Offset] & 63) + (mode == 19 ? 12 : 3)); break;
                case 20: Mutate(Temporal(M64ValueKind.Velocity).Where(v => v.Instrument == 127), _ => _random.Next(64, 128)); break;
                // The transform only runs after Chance passes, so the drift only advances for
                // changed tempos; it stays within ±40 of each value being changed.
                case 21: int drift = 0; Mutate(Temporal(M64ValueKind.Tempo), v => { drift = Clamp(drift + _random.Next(-8, 9), -40, 40); return Clamp(data[v.Offset] + drift, 48, 240); }); break;
                case 22: Mutate(Temporal(M64ValueKind.Volume, M64ValueKind.Velocity), _ => 127); break;
                // A selected velocity is zeroed about half the time; gates are then picked
                // separately and zeroed.
                case 23: Mutate(Temporal(M64ValueKind.Velocity), v => _random.Next(2) != 0 ? data[v.Offset] : 0); Mutate(Temporal(M64ValueKind.Gate), _ => 0); break;
                // The head pitch is read from data when this mode runs, after the earlier pitch
                // modes.
                case 26: foreach (var lane in notes.Where(v => v.Channel >= 0).GroupBy(v => v.Channel)) { int head = data[lane.First().Offset] & 63; foreach (var v in lane) if (Chance()) SetLow(v, head); } break;
                case 28: Mutate(Temporal(M64ValueKind.Gate), _ => 0); break;
                // Reverses the order of the Chance-picked pitches and velocities within each
                // channel; velocities come from Temporal, so they aren't limited to melodic notes.
                case 30: foreach (var kind in new[] { M64ValueKind.Pitch, M64ValueKind.Velocity }) foreach (var lane in (kind == M64ValueKind.Pitch ? notes : Temporal(kind)).GroupBy(v => v.Channel)) { var ordered = lane.Where(_ => Chance()).ToArray(); int[] old = ordered.Select(v => kind == M64ValueKind.Pitch ? data[v.Offset] & 63 : data[v.Offset]).Reverse().ToArray(); for (int i = 0; i < ordered.Length; i++) if (kind == M64ValueKind.Pitch) SetLow(ordered[i], old[i]); else Put(ordered[i], old[i]); } break;
                // Reflects each pitch around the lane's first pitch: with head 30, pitch 35
                // becomes 25; results outside 0..63 are clamped.
                case 31: foreach (var lane in notes.GroupBy(v => v.Channel)) { int mirror = data[lane.First().Offset] & 63; foreach (var v in lane) if (Chance()) SetLow(v, 2 * mirror - (data[v.Offset] & 63)); } break;
                case 32: foreach (var lane in notes.GroupBy(v => v.Channel)) foreach (var v in lane.Where((_, i) => i % 2 == 1)) if (Chance()) SetLow(v, (data[v.Offset] & 63) + 7); break;
                // j counts every note in the lane, including ones Chance skipped, so the offset
                // follows position: the fourth note gets +3 and the thirteenth +0.
                case 33: foreach (var lane in notes.GroupBy(v => v.Channel)) { int j = 0; foreach (var v in lane) { if (Chance()) SetLow(v, (data[v.Offset] & 63) + j % 12); j++; } } break;
                case 34: int[] pentatonic = [0, 2, 4, 7, 9]; foreach (var v in notes) if (Chance()) { int current = data[v.Offset] & 63; SetLow(v, Enumerable.Range(0, 64).Where(n => pentatonic.Contains(n % 12)).MinBy(n => Abs(n - current))); } break;
                case 35: Mutate(Temporal(M64ValueKind.Pan), v => 127 - Min(127, (int)data[v.Offset])); break;
                case 36: Mutate(Temporal(M64ValueKind.Tempo), v => Clamp(data[v.Offset] * 2, 48, 240)); break;
                case 37: Mutate(Temporal(M64ValueKind.Tempo), v => Clamp(data[v.Offset] / 2, 48, 240)); break;
                case 29:
                    int[] pattern = [0, 0, 1, 1, -2, -2, 1, 1, 0, 12, 0, 12, 1, 13, 1, 13, -2, 10, -2, 10, 1, 13, 1, 13];
                    // Root is the octave of the lane's first pitch, e.g. 27 gives 24; offsets
                    // follow position, and root 0 plus -2 clamps to 0.
                    foreach (var lane in notes.GroupBy(v => v.Channel)) { int root = (data[lane.First().Offset] & 63) / 12 * 12; int k = 0; foreach (var v in lane) { if (Chance()) SetLow(v, root + pattern[k % pattern.Length]); k++; } }
                    break;
            }
        }
        // No velocity or volume ends below its source value, except zeros while mode 7 (channel
        // volumes) or mode 23 (velocities) is selected; in alienate mode even those are raised
        // back.
        if (settings.PreventVolumeLoss) foreach (var v in values.Where(v => v.Kind is M64ValueKind.Velocity or M64ValueKind.Volume)) if (alienate || data[v.Offset] != 0 || !((v.Kind == M64ValueKind.Volume && v.Channel >= 0 && modes.Contains(7)) || (v.Kind == M64ValueKind.Velocity && modes.Contains(23)))) data[v.Offset] = Max(source[v.Offset], data[v.Offset]);
        // Keeps each eligible pitch, not only melodic notes, within cap of its source pitch; cap
        // 5, source 20, mutated 40 gives 25.
        if (settings.MaxPitchDisplacement is int cap) foreach (var v in values.Where(v => v.Kind == M64ValueKind.Pitch)) { int original = source[v.Offset] & 63; SetLow(v, Clamp(data[v.Offset] & 63, Max(0, original - cap), Min(63, original + cap))); }
        // The change count compares bytes across every scanned operand, eligible or not.
        diagnostics?.Add($"{region}: {all.Count(v => source[v.Offset] != data[v.Offset])} operands changed; {values.Length} eligible operands");
        foreach (int mode in modes) if (!values.Any(v => AppliesTo(mode, v))) diagnostics?.Add($"M64 mode {mode}: no applicable targets");
        // A rewritten byte could change how the script parses, so the output is rescanned and must
        // list the same offsets and kinds in the same order.
        var after = M64CommandScanner.Scan(data, region); if (!all.Select(v => (v.Offset, v.Kind)).SequenceEqual(after.Select(v => (v.Offset, v.Kind)))) throw new InvalidDataException("Mutation changed M64 script layout; output rejected.");
        // Harmony runs after the layout check, on the mutated bytes; mode 38 contributes 3 and
        // mode 39 contributes -3, in ascending mode order. The partial fallback is only tried when
        // a diagnostics list is given and the delegate is HarmonyBuilder.Apply; otherwise the
        // exception propagates.
        if (!alienate && modes.Any(m => m is 38 or 39)) { int[] bpm = modes.Where(m => m is 38 or 39).Order().Select(m => m == 38 ? 3 : -3).ToArray(); try { data = _harmony!(data, region, intensity, _random, settings, bpm); } catch (InvalidDataException ex) when (diagnostics != null && _harmony == HarmonyBuilder.Apply) { diagnostics.Add("full harmony unavailable: " + ex.Message); try { data = HarmonyBuilder.ApplyPartial(data, region, intensity, _random, settings, bpm, diagnostics); } catch (InvalidDataException skipped) { diagnostics.Add("harmony skipped: " + skipped.Message + "; note counts are unavailable"); } } }
        return data;

        // Selects from the eligible values only, not from every scanned operand.
        IEnumerable<M64Value> Temporal(params M64ValueKind[] kinds) => values.Where(v => kinds.Contains(v.Kind));
        void Mutate(IEnumerable<M64Value> targets, Func<M64Value, int> transform) { foreach (var v in targets) if (Chance()) Put(v, transform(v)); }
        void ChangeProgram(M64Value value) { if (value.Bank >= 0 && source[value.Offset] < 127 && programs.TryGetValue(value.Bank, out var choices)) Put(value, choices[_random.Next(choices.Length)]); }
        // Each call consumes one draw from the shared Random.
        bool Chance() => _random.NextDouble() < rate;
    }
    /// <summary>
    /// Mirrors the target filters the modes use, so Mutate can report modes that had nothing to
    /// change; it doesn't affect the mutation itself.
    /// </summary>
    internal static bool AppliesTo(int mode, M64Value v) => mode switch
    {
        0 or 5 or 6 or 13 or 14 or 15 or 18 or 19 or 24 or 25 or 26 or 29 or 31 or 32 or 33 or 34 => v.Kind == M64ValueKind.Pitch && v.Instrument is >= 0 and < 127 && v.Bank >= 0,
        1 or 21 or 36 or 37 => v.Kind == M64ValueKind.Tempo,
        2 => v.Kind == M64ValueKind.Instrument && v.Bank >= 0 && v.Instrument != 127,
        3 or 11 or 12 or 28 => v.Kind == M64ValueKind.Gate,
        4 or 16 => v.Kind == M64ValueKind.Velocity,
        7 => v.Kind == M64ValueKind.Volume && v.Channel >= 0,
        8 or 35 => v.Kind == M64ValueKind.Pan,
        9 => v.Kind == M64ValueKind.Reverb,
        10 => v.Kind == M64ValueKind.PitchBend,
        17 => v.Kind == M64ValueKind.Volume,
        20 => v.Kind == M64ValueKind.Velocity && v.Instrument == 127,
        22 => v.Kind is M64ValueKind.Velocity or M64ValueKind.Volume,
        23 => v.Kind is M64ValueKind.Velocity or M64ValueKind.Gate,
        30 => v.Kind == M64ValueKind.Velocity || (v.Kind == M64ValueKind.Pitch && v.Instrument is >= 0 and < 127 && v.Bank >= 0),
        38 or 39 => v.Kind == M64ValueKind.Pitch && v.Instrument >= 0,
        _ => false,
    };
    internal void CorruptFile(string path, IEnumerable<int> modes, double intensity, bool alienate, bool accumulate, M64MutationSettings? settings = null, List<string>? diagnostics = null)
    {
        // Without accumulate, an existing backup is the starting point, so repeated runs don't
        // compound; with accumulate, mutations stack on the current file.
        var current = File.ReadAllBytes(path); var backup = path + ".bak"; var source = !accumulate && File.Exists(backup) ? File.ReadAllBytes(backup) : current;
        // The second check names whichever file the source bytes were actually read from.
        M64Integrity.RequireNonZero(path, current); M64Integrity.RequireNonZero(File.Exists(backup) && !accumulate ? backup : path, source);
        // Messages are gathered locally and prefixed with the file name before joining the
        // caller's list.
        string region = Sm64SoundBank.GetVersionForSequence(path); var localDiagnostics = diagnostics == null ? null : new List<string>(); var bytes = Mutate(source, region, modes, intensity, alienate, settings, localDiagnostics); if (localDiagnostics != null) diagnostics!.AddRange(localDiagnostics.Select(message => Path.GetFileName(path) + ": " + message)); M64Integrity.RequireNonZero(path, bytes);
        var temp = path + ".chaos-" + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, bytes);
            // Re-reading catches the file being changed since it was first read, and aborts before
            // anything is replaced.
            if (!File.ReadAllBytes(path).SequenceEqual(current)) throw new IOException("M64 changed during corruption; output was not applied.");
            // The backup is written only once, so it keeps the content from before the first
            // corruption.
            if (!File.Exists(backup)) File.WriteAllBytes(backup, current);
            // Overwrites the target with the finished temp file; if any step throws, the finally
            // block deletes the temp file.
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
