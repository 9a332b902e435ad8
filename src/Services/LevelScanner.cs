/*
 * Scans only the direct subfolders; each qualifying folder becomes a LevelMetadata whose ShortName
 * is the folder name and LevelPath its full path.
 */
using Sm64DecompLevelViewer.Models;

namespace Sm64DecompLevelViewer.Services;

/// <summary>
/// Lists the level folders under &lt;root&gt;/levels that hold a script.c.
/// </summary>
public class LevelScanner
{
    public List<LevelMetadata> ScanLevels(string root)
    {
        string levelsDir = Path.Combine(root, "levels");
        // A project without a levels folder yields an empty list instead of an exception.
        if (!Directory.Exists(levelsDir)) return new List<LevelMetadata>();
        // Sorted by folder name ignoring case, since GetDirectories promises no order.
        return Directory.GetDirectories(levelsDir)
            .Where(dir => File.Exists(Path.Combine(dir, "script.c")))
            .OrderBy(dir => Path.GetFileName(dir), StringComparer.OrdinalIgnoreCase)
            .Select(dir => new LevelMetadata { ShortName = Path.GetFileName(dir), LevelPath = dir })
            .ToList();
    }
}
