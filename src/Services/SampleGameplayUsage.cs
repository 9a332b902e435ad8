/*
 * Works out which instrument samples gameplay can actually play in each sound bank, for one region
 * of a decomp tree. Scan reads sound/sequences.json, keeps the entries that apply to the region,
 * finds each sequence's .m64 or .s file and traces it with M64UsageTrace. The 00_ sound player is
 * handled differently: it is split into one channel trace per sound through its dynamic tables.
 * Each traced note is mapped to a bank name through that sequence's bank list, and anything
 * unresolved is recorded against all of its banks in IncompleteBanks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Sm64DecompLevelViewer.Services;

    internal sealed class SampleGameplayUsage
    {
        public List<GameplaySampleNote> Notes { get; } = new();
        /// <summary>
        /// Keyed by bank name without regard to case; each list holds distinct problem messages.
        /// </summary>
        public Dictionary<string, List<string>> IncompleteBanks { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled only when a failure happens outside the per-sequence handler, which ends the scan
        /// early.
        /// </summary>
        public List<string> GlobalProblems { get; } = new();

        public static SampleGameplayUsage Scan(string root, string region)
        {
            var result = new SampleGameplayUsage();
            try
            {
                var requests = SampleUsageSource.FindRequests(root, region);
                var sequences = SequenceSymbols(root);
                // Comments are skipped so the JSON parser accepts commented files; a top-level
                // "comment" key is then ignored below.
                using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "sound", "sequences.json")), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
                foreach (var item in document.RootElement.EnumerateObject())
                {
                    if (item.Name == "comment") continue;
                    var value = item.Value;
                    if (value.ValueKind == JsonValueKind.Object)
                    {
                        // An object entry with an ifdef list applies only if that list names
                        // VERSION_ plus the upper-cased region, so region "us" needs "VERSION_US".
                        // An entry without ifdef must still have a banks array.
                        if (value.TryGetProperty("ifdef", out var ifdef) && !ifdef.EnumerateArray().Any(c => c.GetString() == "VERSION_" + region.ToUpperInvariant())) continue;
                        value = value.GetProperty("banks");
                    }
                    // This check and the empty-bank check run outside the inner try, so either
                    // failure ends the whole scan and is reported in GlobalProblems.
                    var banks = value.EnumerateArray().Select(b => b.GetString() ?? throw new InvalidDataException("unresolved sequence bank")).ToArray();
                    if (banks.Length == 0) throw new InvalidDataException("sequence has no banks: " + item.Name);
                    try
                    {
                        var path = FindSequence(root, item.Name, region);
                        if (item.Name.StartsWith("00_", StringComparison.OrdinalIgnoreCase))
                        {
                            if (Path.GetExtension(path) != ".s") throw new InvalidDataException("sound player requires source dispatch tables for gameplay usage tracing");
                            result.SoundEffects(root, region, path, banks, requests);
                            continue;
                        }
                        string? request = null;
                        // The file-name prefix is read as hex, so "1A_name" gives 26, which
                        // SequenceSymbols maps to a SEQ_ name for the request lookup. Any miss
                        // leaves request null.
                        if (int.TryParse(item.Name.Split('_')[0], NumberStyles.HexNumber, null, out var sequenceId) && sequences.TryGetValue(sequenceId, out var sequenceName)) requests.TryGetValue(sequenceName, out request);
                        var location = Path.GetRelativePath(root, path).Replace('\\', '/') + (request is null ? " / no gameplay request established" : " / requested at " + request);
                        M64UsageTrace trace; int entry = 0;
                        if (Path.GetExtension(path) == ".s")
                        {
                            var script = new SampleUsageScript(File.ReadAllText(path), region);
                            // A source sequence starts at its sequence_start label; if the label
                            // is absent, the lookup throws and only this sequence's banks become
                            // incomplete.
                            entry = script.Labels["sequence_start"];
                            trace = new M64UsageTrace(script.Read, location);
                        }
                        else trace = M64UsageTrace.Binary(File.ReadAllBytes(path), location, region);
                        // The third argument tells the trace whether a gameplay request was found
                        // for this sequence.
                        trace.Run(entry, "seq", request is not null, false, 0, -1);
                        result.Add(trace, banks);
                    }
                    catch (Exception ex) when (Expected(ex)) { result.Incomplete(banks, item.Name + ": " + ex.Message); }
                }
            }
            catch (Exception ex) when (Expected(ex)) { result.GlobalProblems.Add(ex.Message); }
            return result;
        }

        private void Add(M64UsageTrace trace, string[] banks)
        {
            foreach (var note in trace.Notes)
            {
                // note.Bank indexes this sequence's bank list, so an index outside it cannot be
                // named and marks every bank of the sequence incomplete.
                if (note.Bank < 0 || note.Bank >= banks.Length) Incomplete(banks, note.Evidence + " / unresolved bank selection");
                else Notes.Add(new GameplaySampleNote(banks[note.Bank], note.Instrument, note.Pitch, note.Evidence, note.Certain));
            }
            foreach (var problem in trace.Problems) Incomplete(banks, problem);
        }

        private void Incomplete(IEnumerable<string> banks, string problem)
        {
            foreach (var bank in banks)
            {
                // Creates the list on first use, and the Contains check keeps repeated problems
                // from stacking up.
                if (!IncompleteBanks.TryGetValue(bank, out var values)) IncompleteBanks[bank] = values = new List<string>();
                if (!values.Contains(problem)) values.Add(problem);
            }
        }

        private static string FindSequence(string root, string name, string region)
        {
            // The region folder is searched before the shared folder, so a region copy shadows the
            // shared one. Both .m64 and .s in the same folder is an error, not a choice.
            foreach (var dir in new[] { Path.Combine(root, "sound", "sequences", region), Path.Combine(root, "sound", "sequences") })
            {
                var found = new[] { Path.Combine(dir, name + ".m64"), Path.Combine(dir, name + ".s") }.Where(File.Exists).ToArray();
                if (found.Length > 1) throw new InvalidDataException("ambiguous binary/source sequence inputs");
                if (found.Length == 1) return found[0];
            }
            throw new FileNotFoundException("sequence data missing for " + region + ": " + name);
        }

        private void SoundEffects(string root, string region, string path, string[] banks, Dictionary<string, string> requests)
        {
            var source = new SampleUsageScript(File.ReadAllText(path), region);
            var symbols = SoundSymbols(root, region);
            var tables = new Dictionary<int, int>();
            // For each seq_startchannel, look up to 0x20 lines from the channel label for
            // chan_setdyntable, stopping at chan_end or chan_jump. A later start of the same
            // channel overwrites the earlier table.
            foreach (var line in source.Lines.Where(l => l.Op == "seq_startchannel"))
            {
                var channel = SampleUsageSource.Number(line.Args[0]);
                var start = source.Labels[line.Args[1]];
                for (int i = start; i < Math.Min(start + 0x20, source.Lines.Count); i++)
                {
                    var current = source.Lines[i];
                    if (current.Op == "chan_setdyntable") { tables[channel] = source.Labels[current.Args[0]]; break; }
                    if (current.Op == "chan_end" || current.Op == "chan_jump") break;
                }
            }
            // The layout must bind exactly channels 0 through 9 to tables, otherwise no sound can
            // be mapped to an id.
            if (tables.Count != 10 || Enumerable.Range(0, 10).Any(i => !tables.ContainsKey(i))) throw new InvalidDataException("unresolved sound player channel dispatch layout");
            foreach (var table in tables)
            {
                var id = 0;
                // Consecutive sound_ref lines from the table label are sound ids 0, 1, 2 and so
                // on; the first line of another kind ends the table.
                for (int i = table.Value; i < source.Lines.Count && source.Lines[i].Op == "sound_ref"; i++, id++)
                {
                    var macro = source.Lines[i].Args[0];
                    // Collects every SOUND_ symbol whose (bank, id) equals this channel and index,
                    // and the first one with a recorded request supplies the request text.
                    var symbol = symbols.Where(s => s.Value.Item1 == table.Key && s.Value.Item2 == id).Select(s => s.Key).ToArray();
                    var request = symbol.Select(a => requests.GetValueOrDefault(a)).FirstOrDefault(r => r is not null);
                    var location = "sound/sequences/" + Path.GetFileName(path) + " / sound bank " + table.Key + $" / id {id:X2} / " + macro + (request is null ? " / gameplay trigger unconfirmed" : " / request " + request);
                    var trace = new M64UsageTrace(source.Read, location);
                    // Each sound's macro label is traced as a channel script, with the request
                    // flag as for sequences.
                    trace.Run(source.Labels[macro], "chan", request is not null, true, -1, 0);
                    Add(trace, banks);
                }
            }
        }

        private static Dictionary<string, (int bank,int id)> SoundSymbols(string root, string region)
        {
            string header = SampleUsageSource.ForRegion(File.ReadAllText(Path.Combine(root, "include", "sounds.h")), region, true, false);
            // Named bank constants come from plain "#define SOUND_BANK_X n" lines in the
            // region-filtered header.
            var banks = Regex.Matches(header, @"(?m)^\s*#define\s+(SOUND_BANK_\w+)\s+(\d+)\s*$").ToDictionary(m => m.Groups[1].Value, m => int.Parse(m.Groups[2].Value));
            var ids = new Dictionary<string, (int,int)>();
            foreach (Match match in Regex.Matches(header, @"#define\s+(SOUND_\w+)\s+SOUND_ARG_LOAD\(\s*(\w+)\s*,\s*(0x[0-9a-fA-F]+|\d+)\s*,"))
            {
                var bank = match.Groups[2].Value;
                // The bank argument of SOUND_ARG_LOAD is either one of those names or a literal
                // number.
                int bankValue = banks.TryGetValue(bank, out var found) ? found : SampleUsageSource.Number(bank);
                ids[match.Groups[1].Value] = (bankValue, SampleUsageSource.Number(match.Groups[3].Value));
            }
            // An empty map is treated as a parse failure, since without it no sound can be matched
            // to a request.
            return ids.Count > 0 ? ids : throw new InvalidDataException("no sound id definitions resolved");
        }

        private static Dictionary<int, string> SequenceSymbols(string root)
        {
            string text = SampleUsageSource.StripComments(File.ReadAllText(Path.Combine(root, "include", "seq_ids.h")));
            // Captures the SeqId enum body and numbers it like a C enum: SEQ_A, SEQ_B = 0x10,
            // SEQ_C gives 0, 16 and 17.
            string body = Regex.Match(text, @"enum\s+SeqId\s*\{([\s\S]*?)\}").Groups[1].Value;
            var result = new Dictionary<int, string>(); int next = 0;
            foreach (var part in body.Split(','))
            {
                var pieces = part.Trim().Split('=');
                var name = pieces[0].Trim();
                // Names that do not start with SEQ_ are skipped and do not advance the counter.
                if (!Regex.IsMatch(name, @"^SEQ_\w+$")) continue;
                if (pieces.Length > 1) next = SampleUsageSource.Number(pieces[1]);
                result[next++] = name;
            }
            return result;
        }

        /// <summary>
        /// Lists the exception types treated as bad or missing data; any other exception leaves
        /// Scan uncaught.
        /// </summary>
        private static bool Expected(Exception ex) => ex is IOException || ex is UnauthorizedAccessException || ex is JsonException || ex is InvalidOperationException || ex is KeyNotFoundException || ex is ArgumentException || ex is FormatException || ex is OverflowException || ex is InvalidDataException;
    }
