using System.Globalization;
using System.Text.RegularExpressions;
using Sm64DecompLevelViewer.Models;

namespace Sm64DecompLevelViewer.Services;

/// <summary>
/// Reads object placements, model loads and model ids from level scripts. Source offsets are raw
/// file offsets: inactive preprocessor branches are blanked, not removed.
/// </summary>
public class ObjectParser
{
    private static readonly Regex ScriptArrayPattern = new(@"\bLevelScript\s+(\w+)\s*\[\s*\]\s*=\s*\{", RegexOptions.Compiled);

    /// <summary>
    /// Objects of one area: OBJECT and OBJECT_WITH_ACTS between AREA(area, ...) and END_AREA(),
    /// plus those in script arrays that the area jumps to, then the area's MARIO_POS.
    /// </summary>
    public List<LevelObject> ParseScriptFile(string scriptPath, int area)
    {
        var objects = new List<LevelObject>();
        if (!File.Exists(scriptPath)) return objects;
        string text = ActorSourceReader.Read(scriptPath, null, true, false, false, File.ReadAllText(scriptPath));
        var calls = CSourceCalls.Read(text, n => n is "OBJECT" or "OBJECT_WITH_ACTS" or "MARIO_POS");
        // MARIO_POS names its own area and stands after END_AREA in a level script, so it is read
        // from the whole file.
        var wholeFile = (Start: 0, End: text.Length);
        foreach (var (start, end) in ScriptSpans(text, area).Append(wholeFile))
            foreach (var call in calls.Where(c => c.Start >= start && c.End <= end && (c.Name == "MARIO_POS") == ((start, end) == wholeFile)))
            {
                string Arg(int i) => call.Argument(text, i);
                if (call.Name == "MARIO_POS")
                {
                    // MARIO_POS(area, yaw, x, y, z) names its own area.
                    if (call.Arguments.Count < 5 || Number(Arg(0)) != area) continue;
                    objects.Add(new LevelObject { ModelName = "MODEL_MARIO", Behavior = "bhvMario", RY = Number(Arg(1)),
                        X = Number(Arg(2)), Y = Number(Arg(3)), Z = Number(Arg(4)), SourceType = ObjectSourceType.Mario,
                        AreaIndex = area, SourceFile = scriptPath, SourceIndex = call.Start, SourceLength = call.End - call.Start });
                    continue;
                }
                if (call.Arguments.Count < 9) continue;
                string raw = Arg(7);
                objects.Add(new LevelObject
                {
                    ModelName = Arg(0), X = Number(Arg(1)), Y = Number(Arg(2)), Z = Number(Arg(3)),
                    RX = Number(Arg(4)), RY = Number(Arg(5)), RZ = Number(Arg(6)),
                    Params = Unsigned(raw), RawParams = raw, Behavior = Arg(8),
                    RawActs = call.Name == "OBJECT_WITH_ACTS" && call.Arguments.Count > 9 ? Arg(9) : null,
                    SourceType = ObjectSourceType.Normal, AreaIndex = area, SourceFile = scriptPath,
                    SourceIndex = call.Start, SourceLength = call.End - call.Start
                });
            }
        return objects;
    }

    /// <summary>
    /// The MACRO_OBJECTS list named inside AREA(area, ...), or null.
    /// </summary>
    public string? ParseMacroListName(string scriptPath, int area)
    {
        if (!File.Exists(scriptPath)) return null;
        string text = ActorSourceReader.Read(scriptPath, null, true, false, false, File.ReadAllText(scriptPath));
        var spans = ScriptSpans(text, area);
        return CSourceCalls.Read(text, n => n == "MACRO_OBJECTS")
            .Where(c => c.Arguments.Count > 0 && spans.Any(s => c.Start >= s.Start && c.End <= s.End))
            .Select(c => c.Argument(text, 0)).FirstOrDefault();
    }

    /// <summary>
    /// MODEL_* defines of model_ids.h. A define naming another model takes that model's value.
    /// </summary>
    public Dictionary<string, int> ParseModelIds(string modelIdsPath)
    {
        var ids = new Dictionary<string, int>();
        if (!File.Exists(modelIdsPath)) return ids;
        var defines = Regex.Matches(CSourceCalls.MaskComments(File.ReadAllText(modelIdsPath)), @"(?m)^\s*#\s*define\s+(MODEL_\w+)\s+\(?\s*(\w+)\s*\)?\s*$")
            .Select(m => (Name: m.Groups[1].Value, Value: m.Groups[2].Value)).ToList();
        for (int pass = 0; pass < 4; pass++)
            foreach (var (name, value) in defines)
            {
                if (ids.ContainsKey(name)) continue;
                if (TryNumber(value, out int id) || ids.TryGetValue(value, out id)) ids[name] = id;
            }
        return ids;
    }

    /// <summary>
    /// Model id to GeoLayout for every LOAD_MODEL_FROM_GEO of a script. A later load of the same id
    /// wins, as it does in game.
    /// </summary>
    public Dictionary<string, string> ParseLoadModels(string scriptPath)
    {
        var models = new Dictionary<string, string>();
        if (!File.Exists(scriptPath)) return models;
        string text = ActorSourceReader.Read(scriptPath, null, true, false, false, File.ReadAllText(scriptPath));
        foreach (var call in CSourceCalls.Read(text, n => n == "LOAD_MODEL_FROM_GEO"))
            if (call.Arguments.Count >= 2) models[call.Argument(text, 0)] = call.Argument(text, 1);
        return models;
    }

    /// <summary>
    /// The model ids a level can place: those loaded by levels/scripts.c and by the level script.
    /// </summary>
    public List<string> ParseSupportedModels(string levelPath, string root)
    {
        var models = new SortedSet<string>(StringComparer.Ordinal);
        foreach (string script in new[] { Path.Combine(root, "levels", "scripts.c"), Path.Combine(levelPath, "script.c") })
        {
            if (!File.Exists(script)) continue;
            string text = ActorSourceReader.Read(script, null, true, false, false, File.ReadAllText(script));
            foreach (var call in CSourceCalls.Read(text, n => n is "LOAD_MODEL_FROM_GEO" or "LOAD_MODEL_FROM_DL"))
                if (call.Arguments.Count >= 2) models.Add(call.Argument(text, 0));
        }
        return models.ToList();
    }

    /// <summary>
    /// The text spans of an area: its AREA ... END_AREA body and, transitively, the bodies of the
    /// script arrays it reaches through JUMP_LINK or JUMP.
    /// </summary>
    private static List<(int Start, int End)> ScriptSpans(string text, int area)
    {
        var spans = new List<(int Start, int End)>();
        var calls = CSourceCalls.Read(text, n => n is "AREA" or "END_AREA" or "JUMP_LINK" or "JUMP");
        for (int i = 0; i < calls.Count; i++)
        {
            if (calls[i].Name != "AREA" || calls[i].Arguments.Count == 0 || Number(calls[i].Argument(text, 0)) != area) continue;
            var end = calls.Skip(i + 1).FirstOrDefault(c => c.Name is "END_AREA" or "AREA");
            spans.Add((calls[i].End, end?.Start ?? text.Length));
        }
        var arrays = new Dictionary<string, (int Start, int End)>();
        foreach (Match m in ScriptArrayPattern.Matches(CSourceCalls.MaskComments(text)))
        {
            int close = text.IndexOf("};", m.Index + m.Length, StringComparison.Ordinal);
            arrays[m.Groups[1].Value] = (m.Index + m.Length, close < 0 ? text.Length : close);
        }
        var visited = new HashSet<string>();
        for (int i = 0; i < spans.Count; i++)
        {
            var (start, end) = spans[i];
            foreach (var jump in calls.Where(c => c.Name is "JUMP_LINK" or "JUMP" && c.Start >= start && c.End <= end && c.Arguments.Count > 0))
            {
                string target = jump.Argument(text, 0);
                if (arrays.TryGetValue(target, out var span) && visited.Add(target)) spans.Add(span);
            }
        }
        return spans;
    }

    internal static bool TryNumber(string text, out int value)
    {
        text = text.Trim();
        bool negative = text.StartsWith('-');
        string digits = negative ? text[1..].Trim() : text;
        bool ok = digits.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? long.TryParse(digits[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long parsed)
            : long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out parsed);
        value = ok ? unchecked((int)(negative ? -parsed : parsed)) : 0;
        return ok;
    }

    /// <summary>
    /// A decimal or hex literal; an expression the parser cannot evaluate reads as 0 and keeps its
    /// source text in the call.
    /// </summary>
    internal static int Number(string text) => TryNumber(text, out int value) ? value : 0;

    internal static uint Unsigned(string text) => TryNumber(text, out int value) ? unchecked((uint)value) : 0;
}
