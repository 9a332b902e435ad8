using System.Text.RegularExpressions;

namespace Sm64DecompLevelViewer.Services;

/// <summary>
/// Reads the special-object preset table.
/// </summary>
public class SpecialObjectParser
{
    /// <summary>
    /// Preset name to model, from entries "{ special_name, SPTYPE_..., defParam, MODEL_NAME, bhvName }".
    /// A repeated name keeps its first entry.
    /// </summary>
    public Dictionary<string, string> ParsePresets(string presetsPath)
    {
        var presets = new Dictionary<string, string>();
        if (!File.Exists(presetsPath)) return presets;
        foreach (Match m in Regex.Matches(CSourceCalls.MaskComments(File.ReadAllText(presetsPath)), @"\{\s*(\w+)\s*,\s*SPTYPE_\w+\s*,\s*[^,]+,\s*([^,]+?)\s*,\s*\w+\s*\}"))
            presets.TryAdd(m.Groups[1].Value, m.Groups[2].Value);
        return presets;
    }
}
