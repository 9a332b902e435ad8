/*
 * Defines one node of a block-style code editor: a kind, two text fields, a data type and child
 * blocks. Label renders the node as one line, and Create fills in defaults per kind. The computed
 * properties are marked JsonIgnore, so only the stored fields are serialized.
 */
using System.Text.Json.Serialization;

namespace Sm64DecompLevelViewer.Services;

public sealed class SourceCodeBlock
{
    public SourceBlockKind Kind { get; set; }
    public string First { get; set; } = "";
    public string Second { get; set; } = "";
    public string DataType { get; set; } = "int";
    public List<SourceCodeBlock> Children { get; set; } = new();
    /// <summary>
    /// Only these four kinds are treated as holding child blocks.
    /// </summary>
    [JsonIgnore] public bool IsContainer => Kind is SourceBlockKind.If or SourceBlockKind.Else or SourceBlockKind.Repeat or SourceBlockKind.While;
    /// <summary>
    /// DataType appears only in the declare text, and any unlisted kind falls back to that format.
    /// </summary>
    [JsonIgnore] public string Label => Kind switch
    {
        SourceBlockKind.Declare => $"local {DataType} {First} = {Second}",
        SourceBlockKind.Set => $"set {First} to {Second}",
        SourceBlockKind.Add => $"change {First} by {Second}",
        SourceBlockKind.Multiply => $"multiply {First} by {Second}",
        SourceBlockKind.Call => $"call {First}({Second})",
        SourceBlockKind.If => $"if {First}",
        SourceBlockKind.Else => "else",
        SourceBlockKind.Repeat => $"repeat {First} times",
        SourceBlockKind.While => $"while {First}",
        _ => $"local {DataType} {First} = {Second}"
    };
    /// <summary>
    /// Defaults give a readable label at once: Repeat gives "repeat 10 times", Declare gives "local
    /// int value = 0" and Call gives "call function_name()".
    /// </summary>
    public static SourceCodeBlock Create(SourceBlockKind kind) => new()
    {
        Kind = kind,
        First = kind == SourceBlockKind.Call ? "function_name" : kind == SourceBlockKind.If ? "1" : kind == SourceBlockKind.While ? "0" : kind == SourceBlockKind.Repeat ? "10" : kind == SourceBlockKind.Else ? "" : "value",
        Second = kind is SourceBlockKind.Declare or SourceBlockKind.Set ? "0" : kind is SourceBlockKind.Add or SourceBlockKind.Multiply ? "1" : ""
    };
}
