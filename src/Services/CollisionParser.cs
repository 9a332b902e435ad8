using System.Text.RegularExpressions;
using Sm64DecompLevelViewer.Models;

namespace Sm64DecompLevelViewer.Services;

/// <summary>
/// Finds and reads a level's collision sources.
/// </summary>
public class CollisionParser
{
    /// <summary>
    /// Maps "Area N" to levels/&lt;level&gt;/areas/N/collision.inc.c for every area that has one.
    /// </summary>
    public Dictionary<string, string> FindCollisionFiles(string levelPath)
    {
        var files = new Dictionary<string, string>();
        string areas = Path.Combine(levelPath, "areas");
        if (!Directory.Exists(areas)) return files;
        foreach (var dir in Directory.GetDirectories(areas).OrderBy(d => d, StringComparer.Ordinal))
        {
            string file = Path.Combine(dir, "collision.inc.c");
            if (int.TryParse(Path.GetFileName(dir), out int area) && File.Exists(file)) files["Area " + area] = file;
        }
        return files;
    }
}
