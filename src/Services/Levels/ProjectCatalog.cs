/*
 * Locates level folders, geo layout files and include files inside a decomp project tree. Each
 * lookup tries a fixed list of alternative folder layouts, such as a howtomake subfolder, and
 * returns the first match or nothing.
 */
using Sm64DecompLevelViewer.Models;
using Sm64DecompLevelViewer.Services;

namespace Sm64DecompLevelViewer.Services.Levels
{
    /// <summary>Resolves include/project paths; game logic lives in services.</summary>
    internal static class ProjectCatalog
    {
        public static List<LevelMetadata> ScanLevels(string root)
        {
            // root/levels is tried before root/howtomake/levels, and the scanner is then given the
            // folder that contains whichever one exists.
            string levelsDir = Path.Combine(root, "levels");
            if (!Directory.Exists(levelsDir))
                levelsDir = Path.Combine(root, "howtomake", "levels");
            if (!Directory.Exists(levelsDir))
                return new List<LevelMetadata>();
            return new LevelScanner().ScanLevels(Path.GetDirectoryName(levelsDir));
        }

        /// <summary>Finds the geo.inc.c file under an area folder that mentions the given geo layout.</summary>
        internal static string? FindGeoLayoutForModel(string areaPath, string geoLayoutName)
        {
            try
            {
                // Searches the area folder recursively and returns the first geo.inc.c whose text
                // contains the layout name as a substring. Any IO error ends the search with null.
                foreach (var geoFile in Directory.GetFiles(areaPath, "geo.inc.c", SearchOption.AllDirectories))
                {
                    if (File.ReadAllText(geoFile).Contains(geoLayoutName))
                        return geoFile;
                }
            }
            catch { }
            return null;
        }

        internal static string? ResolveIncludePath(string? levelPath, string _projectRootPath, string fileName)
        {
            if (levelPath == null) return null;

            string? current = levelPath;
            // Walks upward from the level folder, testing four include subfolders in order at each
            // step. For levels/bob it tries levels/bob/include through levels/bob/levels/include,
            // then repeats the same four under levels.
            while (!string.IsNullOrEmpty(current))
            {
                string[] candidates = { "include", "howtomake/include", "leveleditor/include", "levels/include" };
                foreach (var candidate in candidates)
                {
                    string testPath = Path.Combine(current, candidate.Replace('/', Path.DirectorySeparatorChar), fileName);
                    if (File.Exists(testPath)) return testPath;
                }

                current = Path.GetDirectoryName(current);
                // The walk stops at a filesystem root or at any path shorter than three
                // characters, so a Unix root of / is never tested.
                if (current == null || current.Length < 3) break;
            }

            // The project root is a fallback with three candidates, used only when the upward walk
            // finds nothing.
            if (!string.IsNullOrEmpty(_projectRootPath))
            {
                string[] projectCandidates = { "include", "leveleditor/include", "howtomake/include" };
                foreach (var candidate in projectCandidates)
                {
                    string testPath = Path.Combine(_projectRootPath, candidate.Replace('/', Path.DirectorySeparatorChar), fileName);
                    if (File.Exists(testPath)) return testPath;
                }
            }

            return null;
        }
    }
}
