/*
 * Builds an index of every normal, macro and special object placement in a level project, with
 * each one tied to the exact source span that defines it. Scan walks each level and each numbered
 * area. ScanArea gathers the objects for one area from the level script, the macro array files and
 * the area's collision file. Scan then stores each object's span text and a SHA-256 hash of its
 * file, and Validate compares them with the current file before a reference is used. Scan and
 * ScanArea add problems to the caller's error list and keep going; only cancellation stops the
 * scan.
 */
using Sm64DecompLevelViewer.Models;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Sm64DecompLevelViewer.Services;
public static class ProjectObjectIndex
{
    /// <summary>
    /// Falls back to a "howtomake" subdirectory when the given folder has no "levels" directory; it
    /// does not check that this fallback exists.
    /// </summary>
    public static string Root(string root) => !Directory.Exists(Path.Combine(root, "levels")) ? Path.Combine(root, "howtomake") : root;

    /// <summary>
    /// onlyLevel is compared case-insensitively with LevelPath. Mario is excluded. An exception
    /// other than cancellation is recorded under the level's short name, and the scan moves on to
    /// the next level.
    /// </summary>
    public static List<ProjectObjectEntry> Scan(string root, CancellationToken cancel, IProgress<string>? progress, List<string> errors, string? onlyLevel = null)
    {
        root = Root(root);
        cancel.ThrowIfCancellationRequested();
        var results = new List<ProjectObjectEntry>();
        // Each source file is read, hashed and parsed once, however many objects point into it;
        // paths are compared case-insensitively.
        var sources = new Dictionary<string, (string Text, string Hash, List<CSourceCall> Calls)>(StringComparer.OrdinalIgnoreCase);
        // Holds comment-masked file text for ObjectiveCatalog.Describe, and a missing file is
        // cached as an empty string so it is not checked again.
        var evidence = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var level in new LevelScanner().ScanLevels(root).Where(l => onlyLevel is null || string.Equals(l.LevelPath, onlyLevel, StringComparison.OrdinalIgnoreCase)))
        {
            cancel.ThrowIfCancellationRequested();
            progress?.Report(level.ShortName);
            try
            {
                var areas = new WarpScriptDocument(Path.Combine(level.LevelPath, "script.c")).Areas;
                var collisionFiles = new CollisionParser().FindCollisionFiles(level.LevelPath);
                foreach (var area in areas)
                {
                    cancel.ThrowIfCancellationRequested();
                    // Area names that are not integer literals cannot be matched with collision
                    // files, so they are reported and skipped.
                    if (!int.TryParse(area, out int areaIndex)) { errors.Add($"{level.ShortName}: unresolved area {area}"); continue; }
                    // When no collision file is found for the "Area N" key, collision stays null
                    // and ScanArea adds no special objects.
                    collisionFiles.TryGetValue($"Area {areaIndex}", out string? collision);
                    foreach (var obj in ScanArea(root, level, areaIndex, collision, errors, cancel).Where(o => o.SourceType != ObjectSourceType.Mario))
                    {
                        cancel.ThrowIfCancellationRequested();
                        if (obj.SourceFile is null) continue;
                        if (!sources.TryGetValue(obj.SourceFile, out var source))
                        {
                            // The hash is taken over the raw bytes, as in Validate, so the two
                            // only agree when the file is byte-for-byte unchanged.
                            var bytes = File.ReadAllBytes(obj.SourceFile);
                            using var reader = new StreamReader(new MemoryStream(bytes));
                            string text = reader.ReadToEnd();
                            source = sources[obj.SourceFile] = (text, Convert.ToHexString(SHA256.HashData(bytes)), CSourceCalls.Read(text, LevelSaver.ObjectCall));
                        }
                        // An object is matched to a call only by an exact start offset; if the
                        // parser's SourceIndex is not the start of a call found with
                        // LevelSaver.ObjectCall, the object is reported and dropped.
                        var call = source.Calls.FirstOrDefault(c => c.Start == obj.SourceIndex);
                        if (call is null) { errors.Add($"{obj.SourceFile}: unresolved object source span"); continue; }
                        obj.AreaIndex = areaIndex;
                        var entry = new ProjectObjectEntry(level, obj, new(level.LevelPath, areaIndex, obj.SourceFile, call.Start, call.End - call.Start, obj.SourceType, call.Text(source.Text), source.Hash));
                        // Coordinates are three consecutive arguments: 1–3 for normal objects and
                        // any other type, 2–4 for macro objects.
                        int first = obj.SourceType == ObjectSourceType.Normal ? 1 : obj.SourceType == ObjectSourceType.Macro ? 2 : 1;
                        // Each coordinate must be a plain decimal or hex literal with an optional
                        // leading minus: "-1200" and "0x1F" pass, while "FOO + 2" marks the
                        // coordinates as unresolved.
                        entry.CoordinatesResolved = Enumerable.Range(first, 3).All(i => Regex.IsMatch(call.Argument(source.Text, i), "^-?(?:[0-9]+|0[xX][0-9a-fA-F]+)$"));
                        // The star index is the top byte of the parsed parameters, e.g. 0x02000000
                        // >> 24 = 2. It is set only when the behavior is not the "custom / source
                        // reference" kind, Describe reports the star as editable and the
                        // parameters parse.
                        if (ObjectiveCatalog.Kind(entry.Behavior) != "custom / source reference" &&
                            ObjectiveCatalog.Describe(root, entry, f => evidence.TryGetValue(f, out string? text) ? text : evidence[f] = File.Exists(f) ? CSourceCalls.MaskComments(File.ReadAllText(f)) : "").CanEditStar &&
                            ObjectiveCatalog.TryParameters(entry.Parameters, out uint parameters)) entry.StarIndex = (parameters >> 24).ToString();
                        results.Add(entry);
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e) { errors.Add($"{level.ShortName}: {e.Message}"); }
        }
        return results;
    }

    /// <summary>
    /// Starts from the objects in the level script, then adds the macro objects and the special
    /// objects for the given area.
    /// </summary>
    private static List<LevelObject> ScanArea(string root, LevelMetadata level, int area, string? collision, List<string> errors, CancellationToken cancel)
    {
        string script = Path.Combine(level.LevelPath, "script.c");
        var parser = new ObjectParser();
        var objects = parser.ParseScriptFile(script, area);
        string? macroName = parser.ParseMacroListName(script, area);
        if (macroName is not null)
        {
            var macroParser = new MacroObjectParser();
            var presets = macroParser.ParsePresets(Path.Combine(root, "include", "macro_presets.inc.c"));
            // found only records whether some file uses the macro array name, so the lookup
            // failure is reported once, after the loop.
            bool found = false;
            foreach (string source in Directory.EnumerateFiles(level.LevelPath, "*.c", SearchOption.AllDirectories))
            {
                cancel.ThrowIfCancellationRequested();
                try
                {
                    string text = File.ReadAllText(source);
                    // Comments are masked first, so a commented-out mention does not count. A file
                    // matches only where the name is followed by "[".
                    if (!Regex.IsMatch(CSourceCalls.MaskComments(text), $@"\b{Regex.Escape(macroName)}\s*\[")) continue;
                    found = true;
                    var macros = CSourceCalls.Read(text, n => n is "MACRO_OBJECT" or "MACRO_OBJECT_WITH_BHV_PARAM");
                    foreach (var m in macros)
                    {
                        string preset = m.Argument(text, 0);
                        // Unknown presets get placeholder names so ParseMacroFile can still place
                        // those objects. This adds them to the presets dictionary, which is shared
                        // by every file in this loop.
                        if (!presets.ContainsKey(preset)) presets[preset] = new() { Behavior = "(unresolved preset)", Model = "(unresolved model)" };
                    }
                    var result = macroParser.ParseMacroFile(source, presets);
                    objects.AddRange(result);
                    // The check compares the parsed objects with all MACRO_OBJECT calls found in
                    // the whole file.
                    if (result.Count != macros.Count) errors.Add($"{source}: some macro placements could not be parsed");
                }
                catch (Exception e) { errors.Add($"{source}: {e.Message}"); }
            }
            if (!found) errors.Add($"{script}: macro array was not found: {macroName}");
        }

        if (collision is not null)
        {
            try
            {
                string presets = Path.Combine(root, "include", "special_presets.inc.c");
                // Captures the preset name, the model (fourth field) and the behavior (fifth
                // field). The first definition of a repeated name wins, and a missing presets file
                // gives an empty map.
                var presetModels = Regex.Matches(File.Exists(presets) ? CSourceCalls.MaskComments(File.ReadAllText(presets)) : "",
                        $@"\{{\s*(\w+)\s*,\s*SPTYPE_\w+\s*,\s*[^,]+,\s*([^,]+),\s*(\w+)\s*\}}")
                    .GroupBy(m => m.Groups[1].Value).ToDictionary(g => g.Key, g => g.First());
                var specialParser = new SpecialObjectParser();
                var specialPresets = specialParser.ParsePresets(presets);
                string specialSource = ActorSourceReader.Read(collision, null, true, false, false, null);
                foreach (var call in CSourceCalls.Read(specialSource, n => n is "SPECIAL_OBJECT" or "SPECIAL_OBJECT_WITH_YAW" or "SPECIAL_OBJECT_WITH_YAW_AND_PARAM"))
                {
                    string Arg(int i) => call.Argument(specialSource, i);
                    cancel.ThrowIfCancellationRequested();
                    try
                    {
                        string preset = Arg(0); presetModels.TryGetValue(preset, out var presetDef);
                        // Only calls with a sixth argument carry parameters; a missing one is
                        // parsed as "0".
                        string? specialParameters = call.Arguments.Count > 5 ? Arg(5) : null;
                        ObjectiveCatalog.TryParameters(specialParameters ?? "0", out uint specialRawParams);
                        // Yaw is converted from 256 steps per turn to degrees: 64 * 360 / 256 =
                        // 90. A coordinate that is not an integer literal makes int.Parse throw,
                        // and that one call is reported and skipped. The model falls back to
                        // specialPresets, and then to a placeholder.
                        objects.Add(new LevelObject { SourceType = ObjectSourceType.Special, PresetName = preset,
                            ModelName = presetDef?.Groups[2].Value.Trim() ?? specialPresets.GetValueOrDefault(preset, "(unresolved model)"),
                            Behavior = presetDef?.Groups[3].Value ?? "(unresolved preset)",
                            X = int.Parse(Arg(1)), Y = int.Parse(Arg(2)), Z = int.Parse(Arg(3)), RY = call.Arguments.Count > 4 ? (int)Math.Round(int.Parse(Arg(4)) * 360.0 / 256) : 0,
                            Params = specialRawParams, RawParams = specialParameters, AreaIndex = area, SourceFile = collision, SourceIndex = call.Start, SourceLength = call.End - call.Start });
                    }
                    catch (Exception e) { errors.Add($"{collision} at {call.Start}: {e.Message}"); }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e) { errors.Add($"{collision}: {e.Message}"); }
        }

        return objects;
    }

    public static void Validate(ObjectNavigationReference reference) => Validate(new[] { reference });

    /// <summary>
    /// References are grouped by file case-insensitively, so each file is read once. The first
    /// stale reference throws InvalidDataException: a different hash, a span outside the text, or
    /// span text that differs.
    /// </summary>
    public static void Validate(IEnumerable<ObjectNavigationReference> references)
    {
        foreach (var group in references.GroupBy(r => r.SourceFile, StringComparer.OrdinalIgnoreCase))
        {
            byte[] bytes = File.ReadAllBytes(group.Key);
            using var reader = new StreamReader(new MemoryStream(bytes));
            string text = reader.ReadToEnd();
            string hash = Convert.ToHexString(SHA256.HashData(bytes));
            foreach (var reference in group)
                if (hash != reference.SourceVersion || reference.Start < 0 || reference.Start + reference.Length > text.Length || text.Substring(reference.Start, reference.Length) != reference.SourceText)
                    throw new InvalidDataException("The object source changed. Refresh the results before opening or saving it.");
        }
    }
}

/// <summary>
/// Maps RAM addresses to ROM offsets through a list of segments.
/// </summary>
public static class RomAddressMapping
{
    public sealed record Segment(ulong RamStart, ulong RamEnd, ulong RomStart, ulong RomEnd);

    /// <summary>
    /// Returns null unless exactly one distinct, non-empty segment holds the address in its
    /// half-open RAM range, and that segment's ROM range is at least as long as its RAM range.
    /// Record equality means identical duplicates count once, but two different overlapping
    /// segments give null. Example: RamStart 0x80000400, RomStart 0x1000, address 0x80000410 gives
    /// 0x1010.
    /// </summary>
    public static ulong? Translate(ulong address, IEnumerable<Segment> segments)
    {
        var matches = segments.Where(s => s.RamEnd > s.RamStart && s.RomEnd > s.RomStart && address >= s.RamStart && address < s.RamEnd).Distinct().ToArray();
        if (matches.Length != 1) return null;
        var match = matches[0];
        if (match.RomEnd - match.RomStart < match.RamEnd - match.RamStart) return null;
        return match.RomStart + (address - match.RamStart);
    }
}
