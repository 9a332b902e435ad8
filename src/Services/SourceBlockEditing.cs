/*
 * Stores a block-editing project (target file, function name, code blocks) that round-trips
 * through indented JSON. Parse rejects empty, non-version-1 or incomplete input, then runs the
 * blocks through SourceBlocks.Generate, whose exceptions propagate out of Parse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Sm64DecompLevelViewer.Services;

public sealed record SourceFunctionTarget(string Name, int BodyStart, int BodyEnd, string Signature);

public sealed class SourceBlockProject
{
    public int Version { get; set; } = 1;
    public string TargetFile { get; set; } = "";
    public string Function { get; set; } = "";
    public List<SourceCodeBlock> Blocks { get; set; } = new();
    public string ToJson() => JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
    public static SourceBlockProject Parse(string json)
    {
        // A JSON literal null deserializes to null and is turned into InvalidDataException here.
        var project = JsonSerializer.Deserialize<SourceBlockProject>(json, new JsonSerializerOptions { MaxDepth = 64 }) ?? throw new InvalidDataException("Empty block project");
        // Explicit JSON nulls override the property initializers, so the null checks are still
        // needed.
        if (project.Version != 1 || project.Blocks == null || project.TargetFile == null || project.Function == null) throw new InvalidDataException("Unsupported or incomplete block project");
        SourceBlocks.Generate(project.Blocks);
        return project;
    }
}
