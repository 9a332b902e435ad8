/*
 * Holds one warp entry as editable strings with its line index and source text; the defaults
 * describe a castle warp to node zero without a checkpoint.
 */
namespace Sm64DecompLevelViewer.Services;

public class WarpNode
{
    public int LineIndex { get; set; }
    public string MacroType { get; set; } = "WARP_NODE";
    public string Id { get; set; } = "WARP_NODE_00";
    public string DestLevel { get; set; } = "LEVEL_CASTLE";
    public string DestArea { get; set; } = "1";
    public string DestNode { get; set; } = "WARP_NODE_00";
    public string Flags { get; set; } = "WARP_NO_CHECKPOINT";
    public string OriginalText { get; set; } = string.Empty;
}
