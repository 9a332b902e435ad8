/*
 * Holds one ROM map entry's start, end, type and description as strings, each defaulting empty.
 */
namespace Sm64DecompLevelViewer.Models.Rom;

public class RomMapEntry
{
    public string Start { get; set; } = string.Empty;
    public string End { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}
