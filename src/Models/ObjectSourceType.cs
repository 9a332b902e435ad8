namespace Sm64DecompLevelViewer.Models;

/// <summary>
/// Where a placement is written. Normal is an OBJECT line in script.c; NativeSpecial and Secret are
/// placements whose model the editor must not change.
/// </summary>
public enum ObjectSourceType
{
    Normal,
    Macro,
    Special,
    Mario,
    NativeSpecial,
    Secret
}
