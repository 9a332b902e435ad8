using System.IO;
using Sm64DecompLevelViewer.Models;

namespace Sm64DecompLevelViewer.Services;

/// <summary>
/// Writes edited, added and deleted placements back to script.c, macro lists and collision special
/// lists. Source files are pinned when captured, and a save refuses any file that changed on disk
/// since then.
/// </summary>
public sealed class LevelSaver
{
    /// <summary>The fields a placement record holds, compared to tell which ones the user edited.</summary>
    public sealed record State(string Model, int X, int Y, int Z, int RX, int RY, int RZ, string? Raw, uint Params, string Behavior, string? Acts, int Area, string Preset);

    private SourceEditPlan plan = new();
    private readonly Dictionary<LevelObject, State> baselines = new(ReferenceEqualityComparer.Instance);

    public string LastError { get; private set; } = "";

    /// <summary>Every record that places an object: OBJECT, OBJECT_WITH_ACTS, MARIO_POS and the MACRO_OBJECT* and SPECIAL_OBJECT* forms.</summary>
    public static bool ObjectCall(string name) =>
        name is "OBJECT" or "OBJECT_WITH_ACTS" or "MARIO_POS"
        || (name.StartsWith("MACRO_OBJECT", StringComparison.Ordinal) && name != "MACRO_OBJECT_END")
        || name.StartsWith("SPECIAL_OBJECT", StringComparison.Ordinal);

    public static State Current(LevelObject o) =>
        new(o.ModelName, o.X, o.Y, o.Z, o.RX, o.RY, o.RZ, o.RawParams, o.Params, o.Behavior, o.RawActs, o.AreaIndex, o.PresetName);

    /// <summary>
    /// Pins the source files of the objects and records what their records say now, so later
    /// edits to the objects can be told apart from the source.
    /// </summary>
    public void CaptureSources(IEnumerable<LevelObject> objects)
    {
        foreach (var o in objects)
        {
            if (o.SourceFile is null || !File.Exists(o.SourceFile)) continue;
            string text = plan.Read(o.SourceFile);
            if (o.SourceIndex >= 0 && !o.IsNew && Find(text, o) is { } call) baselines[o] = ObjectMacroWriter.Baseline(text, call, o);
        }
    }

    /// <summary>Returns false with LastError set when nothing could be written; no file is then changed.</summary>
    public bool SaveLevel(List<LevelObject> objects)
    {
        var saved = new List<(string Path, List<LevelObject> Objects, string Original)>();
        try
        {
            LastError = "";
            var placed = new Dictionary<LevelObject, (int Start, int Length)>(ReferenceEqualityComparer.Instance);
            foreach (var file in objects.Where(o => !(IsNew(o) && o.IsDeleted)).GroupBy(o => o.SourceFile ?? throw new InvalidDataException("An object has no source file; choose its destination first."), StringComparer.OrdinalIgnoreCase))
            {
                string path = file.Key, text = plan.Read(path), original = text;
                var list = file.ToList();
                var spans = new Dictionary<LevelObject, (int Start, int Length)>(ReferenceEqualityComparer.Instance);
                // Existing records are edited from the last one back, so the offsets of earlier
                // records stay valid; every tracked span after an edit is shifted by its change.
                var calls = CSourceCalls.Read(text, ObjectCall);
                foreach (var o in list.Where(o => !IsNew(o)).OrderByDescending(o => o.SourceIndex))
                {
                    var call = calls.FirstOrDefault(c => c.Start == o.SourceIndex) ?? throw new InvalidDataException("The object source changed: " + path + ". Reload before saving.");
                    if (o.IsDeleted) { var (start, end) = Line(text, call.Start, call.End); Splice(ref text, start, end, "", spans); continue; }
                    var old = baselines.TryGetValue(o, out var captured) ? captured : ObjectMacroWriter.Baseline(text, call, o);
                    // Rewrite returns exactly the record's new text, so its length is the new span.
                    string rewritten = ObjectMacroWriter.Rewrite(text, path, call, o, old);
                    Splice(ref text, call.Start, call.End, rewritten, spans);
                    spans[o] = (call.Start, rewritten.Length);
                }
                // New records go in list order, each placed after those inserted before it.
                foreach (var o in list.Where(o => IsNew(o) && !o.IsDeleted))
                {
                    string record = ObjectMacroWriter.NewMacro(text, path, o), call = record;
                    int at = ObjectMacroWriter.InsertionPoint(text, CSourceCalls.Read(text, ObjectCall), o);
                    string newline = text.Contains("\r\n") ? "\r\n" : "\n", masked = CSourceCalls.MaskComments(text);
                    if (o.SourceType == ObjectSourceType.Special && !CSourceCalls.Read(text, n => n == "COL_SPECIAL_INIT").Any())
                        record = "COL_SPECIAL_INIT(0)," + newline + Indent(text, at) + record;
                    // After a separating comma the record starts a new line; before a record
                    // or terminator it takes that line's place and indentation.
                    bool afterComma = at > 0 && masked[at - 1] == ',';
                    string inserted = afterComma ? newline + Indent(text, at - 1) + record + "," : record + "," + newline + Indent(text, at);
                    Splice(ref text, at, at, inserted, spans);
                    spans[o] = (at + inserted.LastIndexOf(call, StringComparison.Ordinal), call.Length);
                }
                if (list.Any(o => o.SourceType == ObjectSourceType.Special))
                {
                    CountSpecials(ref text, spans);
                    CollisionSourceValidation.Validate(ActorSourceReader.Read(path, null, true, false, false, text), path);
                }
                plan.Write(path, text);
                saved.Add((path, list, original));
                foreach (var span in spans) placed[span.Key] = span.Value;
            }
            plan.Commit();
            // The written text is the new baseline: offsets, flags and pins follow the saved files.
            foreach (var o in objects)
            {
                if (placed.TryGetValue(o, out var span)) { o.SourceIndex = span.Start; o.SourceLength = span.Length; o.IsNew = false; }
                else if (o.IsDeleted) { o.SourceIndex = -1; o.SourceLength = 0; }
            }
            plan = new SourceEditPlan();
            baselines.Clear();
            CaptureSources(saved.SelectMany(s => s.Objects).Where(o => !o.IsDeleted));
            return true;
        }
        catch (Exception exception)
        {
            LastError = exception.Message;
            // The plan drops this attempt's texts, so a later save starts again from the captured sources.
            foreach (var file in saved) plan.Write(file.Path, file.Original);
            return false;
        }
    }

    private static bool IsNew(LevelObject o) => o.IsNew || o.SourceIndex < 0;

    private static CSourceCall? Find(string text, LevelObject o) => CSourceCalls.Read(text, ObjectCall).FirstOrDefault(c => c.Start == o.SourceIndex);

    private static void Splice(ref string text, int start, int end, string replacement, Dictionary<LevelObject, (int Start, int Length)> spans)
    {
        text = text[..start] + replacement + text[end..];
        int delta = replacement.Length - (end - start);
        foreach (var o in spans.Keys.ToList()) if (spans[o].Start >= end && delta != 0) spans[o] = (spans[o].Start + delta, spans[o].Length);
    }

    /// <summary>A record alone on its line is removed with its indentation, comma and line break; otherwise only the record and its comma.</summary>
    private static (int Start, int End) Line(string text, int start, int end)
    {
        var masked = CSourceCalls.MaskComments(text);
        int after = end; while (after < masked.Length && masked[after] is ' ' or '\t') after++;
        if (after < masked.Length && masked[after] == ',') { after++; end = after; }
        while (after < masked.Length && masked[after] is ' ' or '\t') after++;
        int lineStart = LineStart(text, start);
        if (string.IsNullOrWhiteSpace(masked[lineStart..start]) && (after == masked.Length || masked[after] is '\r' or '\n'))
        {
            if (after < masked.Length && masked[after] == '\r') after++;
            if (after < masked.Length && masked[after] == '\n') after++;
            return (lineStart, after);
        }
        return (start, end);
    }

    private static int LineStart(string text, int at) => text.LastIndexOf('\n', Math.Max(0, at - 1)) + 1;

    /// <summary>The leading whitespace of the line holding the given offset.</summary>
    private static string Indent(string text, int at)
    {
        int start = LineStart(text, at), i = start;
        while (i < text.Length && text[i] is ' ' or '\t') i++;
        return text[start..i];
    }

    /// <summary>Sets each COL_SPECIAL_INIT to the number of special records that follow it, as the terrain loader reads exactly that many.</summary>
    private static void CountSpecials(ref string text, Dictionary<LevelObject, (int Start, int Length)> spans)
    {
        var calls = CSourceCalls.Read(text, n => n.StartsWith("COL_", StringComparison.Ordinal) || n.StartsWith("SPECIAL_OBJECT", StringComparison.Ordinal));
        for (int i = calls.Count - 1; i >= 0; i--)
        {
            if (calls[i].Name != "COL_SPECIAL_INIT") continue;
            int count = calls.Skip(i + 1).TakeWhile(c => c.Name.StartsWith("SPECIAL_OBJECT", StringComparison.Ordinal)).Count();
            if (calls[i].Argument(text, 0) == count.ToString()) continue;
            string updated = CSourceCalls.ReplaceArguments(text, calls[i], new() { [0] = count.ToString() });
            Splice(ref text, calls[i].Start, calls[i].End, updated, spans);
        }
    }
}
