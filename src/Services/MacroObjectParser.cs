using System.Text.RegularExpressions;
using Sm64DecompLevelViewer.Models;

namespace Sm64DecompLevelViewer.Services;

/// <summary>
/// Reads the macro preset table and MACRO_OBJECT placements.
/// </summary>
public class MacroObjectParser
{
    /// <summary>
    /// Preset name to behavior, model and default parameter, from entries written as
    /// "/* macro_name */ { bhvName, MODEL_NAME, param }". A repeated name keeps its first entry.
    /// </summary>
    public Dictionary<string, MacroPreset> ParsePresets(string presetsPath)
    {
        var presets = new Dictionary<string, MacroPreset>();
        if (!File.Exists(presetsPath)) return presets;
        foreach (Match m in Regex.Matches(File.ReadAllText(presetsPath), @"/\*\s*(macro_\w+)\s*\*/\s*\{\s*(\w+)\s*,\s*(\w+)\s*,\s*([^}]+?)\s*\}"))
            presets.TryAdd(m.Groups[1].Value, new MacroPreset { Behavior = m.Groups[2].Value, Model = m.Groups[3].Value, Param = ObjectParser.Number(m.Groups[4].Value) });
        return presets;
    }

    /// <summary>
    /// MACRO_OBJECT(preset, yaw, x, y, z) and MACRO_OBJECT_WITH_BHV_PARAM(..., param) placements of
    /// a file. Placements whose preset is not in the table are left out. The yaw is in degrees.
    /// </summary>
    public List<LevelObject> ParseMacroFile(string macroPath, Dictionary<string, MacroPreset> presets)
    {
        var objects = new List<LevelObject>();
        string text = ActorSourceReader.Read(macroPath, null, true, false, false, File.ReadAllText(macroPath));
        foreach (var call in CSourceCalls.Read(text, n => n is "MACRO_OBJECT" or "MACRO_OBJECT_WITH_BHV_PARAM"))
        {
            string Arg(int i) => call.Argument(text, i);
            if (call.Arguments.Count < 5 || !presets.TryGetValue(Arg(0), out var preset)) continue;
            string? raw = call.Arguments.Count > 5 ? Arg(5) : null;
            objects.Add(new LevelObject
            {
                PresetName = Arg(0), ModelName = preset.Model, Behavior = preset.Behavior,
                RY = ObjectParser.Number(Arg(1)), X = ObjectParser.Number(Arg(2)), Y = ObjectParser.Number(Arg(3)), Z = ObjectParser.Number(Arg(4)),
                Params = raw != null ? ObjectParser.Unsigned(raw) : unchecked((uint)preset.Param), RawParams = raw,
                SourceType = ObjectSourceType.Macro, SourceFile = macroPath, SourceIndex = call.Start, SourceLength = call.End - call.Start
            });
        }
        return objects;
    }
}
