using System.Collections.Generic;

namespace Sm64DecompLevelViewer.Services;

/// <summary>A lossless span in a game C source file.</summary>
public sealed record GameCodeBlock(
    string Kind,
    string Label,
    int Start,
    int Length,
    IReadOnlyList<GameCodeBlock> Children)
{
    /// <summary>
    /// End is exclusive.
    /// </summary>
    public int End => Start + Length;
    /// <summary>
    /// Throws ArgumentOutOfRangeException if the span lies outside the source.
    /// </summary>
    public string Text(string source) => source.Substring(Start, Length);
}
