namespace Sm64DecompLevelViewer.Models;

/// <summary>
/// A level folder. ShortName is the levels/&lt;folder&gt; name, which the level scripts use.
/// </summary>
public class LevelMetadata
{
    public string ShortName { get; set; } = string.Empty;
    public string LevelPath { get; set; } = string.Empty;
}
