using System.IO;
using System.Text.RegularExpressions;
using Sm64DecompLevelViewer.Models;

namespace Sm64DecompLevelViewer.Services;

/// <summary>Answers whether an object's model choice would be applied in-game.</summary>
public sealed class LevelObjectModelRules
{
    private readonly Lazy<BehaviorCompatibility> _compatibility;
    private readonly Dictionary<string, string> _scripts =
        new(StringComparer.Ordinal);

    public LevelObjectModelRules(string root, IEnumerable<string> supportedModels, string? levelDirectory)
    {
        // Compatibility data is built lazily because only rejection and warning queries need it.
        _compatibility = new(() => new(root, supportedModels, levelDirectory));
        var path = Path.Combine(root, "data", "behavior_data.c");
        if (File.Exists(path))
            foreach (Match m in Regex.Matches(ActorSourceReader.Read(path), @"\bBehaviorScript\s+(\w+)\s*\[\s*\]\s*=\s*\{([\s\S]*?)\};"))
                _scripts[m.Groups[1].Value] = m.Groups[2].Value;
    }

    /// <summary>Reason the import record alone controls this model, or null when another model is
    /// compatibility-permitted for the object.</summary>
    public static string? RecordRestriction(LevelObject obj) => obj.SourceType is
            ObjectSourceType.Macro or ObjectSourceType.Special or ObjectSourceType.NativeSpecial or ObjectSourceType.Secret
        ? "This model is defined by its preset; change the preset or convert to a standard object"
        : obj.SourceType == ObjectSourceType.Mario
            ? "Mario uses the level Mario definition; the spawn record cannot change its model or behavior"
            : obj.Behavior == "bhvMario" ? "The Mario behavior requires the Mario model" : null;

    public string? Restriction(LevelObject obj)
    {
        if (RecordRestriction(obj) is { } reason)
            return reason;
        return SetsModel(obj.Behavior, new(StringComparer.Ordinal))
            ? "This behavior sets its own model in the game" : null;
    }

    private bool SetsModel(string behavior, HashSet<string> visited)
    {
        // The visited set stops cycles between scripts, and unknown behaviors count as not setting
        // a model.
        if (!visited.Add(behavior) || !_scripts.TryGetValue(behavior, out var script))
            return false;
        foreach (var call in CSourceCalls.Read(script, name => name is "SET_MODEL" or "GOTO" or "CALL"))
        {
            if (call.Name == "SET_MODEL") return true;
            // A GOTO or CALL target is searched recursively, since a model set in a shared script
            // still overrides the record.
            if (call.Arguments.Count > 0 && SetsModel(call.Argument(script, 0), visited)) return true;
        }
        return false;
    }

    /// <summary>Reason a new behavior/model pair cannot be applied, or null if it can.</summary>
    public string? Rejection(LevelObject obj, string model)
    {
        // Keeping the object's current model is always allowed.
        if (model == obj.ModelName) return null;
        // A record or behavior restriction is checked before render compatibility, so its reason
        // is the one shown.
        return Restriction(obj) ?? _compatibility.Value.Rejection(obj.Behavior, model);
    }

    /// <summary>Reason a pair cannot be used for a new placement, or null if it can (render compat).</summary>
    public string? PairRejection(string behavior, string model) =>
        _compatibility.Value.Rejection(behavior, model);

    /// <summary>Informational compatibility notice when an existing pair is not a confirmed runtime
    /// binding. Unlike a new placement, already-placed decomp content must remain selectable.</summary>
    public string? ExistingModelWarning(LevelObject obj) =>
        obj.SourceType == ObjectSourceType.Normal
            ? _compatibility.Value.ModelWarning(obj.Behavior, obj.ModelName)
            : null;
}
