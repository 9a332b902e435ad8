namespace Sm64DecompLevelViewer.Services;

/// <summary>
/// The kinds of visual block. The number of each kind is stored in .randblocks.json and in the
/// design kept inside C files, so new kinds go at the end.
/// </summary>
public enum SourceBlockKind
{
    Set,
    Add,
    Multiply,
    Call,
    Declare,
    If,
    Else,
    Repeat,
    While
}
