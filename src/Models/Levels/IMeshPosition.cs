namespace Sm64DecompLevelViewer.Models.Levels;

/// <summary>
/// An integer position that mesh tools can move.
/// </summary>
public interface IMeshPosition
{
    int X { get; set; }
    int Y { get; set; }
    int Z { get; set; }
}
