/*
 * Records tying a parsed level object to its place in source, with display strings built from the
 * level, the object and that reference.
 */
using System;
using Sm64DecompLevelViewer.Models;

namespace Sm64DecompLevelViewer.Services;

public sealed record ObjectNavigationReference(
    string LevelPath,
    int Area,
    string SourceFile,
    int Start,
    int Length,
    ObjectSourceType Type,
    string SourceText,
    string SourceVersion);

public sealed record ProjectObjectEntry(LevelMetadata Level, LevelObject Object, ObjectNavigationReference Reference)
{
    public string LevelName => Level.ShortName;
    public int Area => Reference.Area;
    public string Behavior => Object.Behavior;
    public string Model => Object.ModelName;
    public string Preset => Object.PresetName;
    /// <summary>
    /// Without raw text, Params is shown as eight hex digits, e.g. 31 gives "0x0000001F".
    /// </summary>
    public string Parameters => Object.RawParams ?? $"0x{Object.Params:X8}";
    public string Acts => Object.RawActs ?? "all acts";
    public bool CoordinatesResolved { get; internal set; } = true;
    public string Position => CoordinatesResolved ? $"{Object.X}, {Object.Y}, {Object.Z}" : "unresolved source expression";
    public string Source => $"{Reference.SourceFile}:{Reference.Start}";
    public string Type => Object.SourceType.ToString();
    public string StarIndex { get; internal set; } = "";
    /// <summary>
    /// Unresolved coordinates take precedence; otherwise Behavior must be non-blank and neither
    /// Behavior nor Model may start with "(unresolved".
    /// </summary>
    public string Resolution => CoordinatesResolved
        ? (!string.IsNullOrWhiteSpace(Behavior) && !Behavior.StartsWith("(unresolved", StringComparison.Ordinal) && !Model.StartsWith("(unresolved", StringComparison.Ordinal) ? "source declaration" : "unresolved preset, model or behavior")
        : "unresolved coordinate expression";
}
