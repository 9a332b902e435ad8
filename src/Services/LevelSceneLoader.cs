using System.Text.RegularExpressions;
using Sm64DecompLevelViewer.Models;

namespace Sm64DecompLevelViewer.Services;

/// <summary>
/// Builds the visual mesh of one level area from its geo layout and the level's model sources.
/// </summary>
public static class LevelSceneLoader
{
    /// <summary>
    /// Draws the area's GeoLayout (the one AREA(area, layout) names in script.c, else the last one
    /// in areas/N/geo.inc.c) with the Gfx of every level model source. An area without a usable
    /// layout draws every display list of its own model.inc.c. Texture paths are absolute.
    /// </summary>
    public static VisualMesh Load(string root, string levelPath, int area)
    {
        string areaDirectory = Path.Combine(levelPath, "areas", area.ToString());
        string areaModel = Path.Combine(areaDirectory, "model.inc.c");
        string script = Path.Combine(levelPath, "script.c");
        string? layout = null;
        if (File.Exists(script))
        {
            string text = ActorSourceReader.Read(script, null, true, false, false, File.ReadAllText(script));
            layout = CSourceCalls.Read(text, n => n == "AREA").Where(c => c.Arguments.Count > 1 && ObjectParser.Number(c.Argument(text, 0)) == area)
                .Select(c => c.Argument(text, 1)).FirstOrDefault();
        }
        var geoFiles = Directory.Exists(levelPath) ? Directory.GetFiles(levelPath, "geo.inc.c", SearchOption.AllDirectories).Order(StringComparer.Ordinal).ToList() : [];
        string areaGeo = Path.Combine(areaDirectory, "geo.inc.c");
        var geo = new GeoLayoutParser();
        var transforms = geo.ParseActorGeoLayout(areaGeo, layout, geoFiles);
        if (geo.SelectedRootLayout == null && layout != null) transforms = (geo = new GeoLayoutParser()).ParseActorGeoLayout(areaGeo, null, geoFiles);
        VisualMesh? mesh = null;
        if (geo.DisplayListInstances.Count > 0)
        {
            string source = string.Join("\n", GetModelSourceFiles(levelPath).Select(path => ActorSourceReader.Read(path)));
            mesh = new ModelParser().ParseModelFile(areaModel, "", "", transforms, geo.DlToJointIndex, geo.DisplayListInstances, geo.RootScale, source);
        }
        if (mesh == null || mesh.Triangles.Count == 0) mesh = new ModelParser().ParseModelFile(areaModel, "", "") ?? new VisualMesh();
        mesh.LevelDirectory = levelPath;
        mesh.AreaIndex = area;
        mesh.LevelName = Path.GetFileName(levelPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        ResolveLevelMaterials(root, levelPath, mesh);
        return mesh;
    }

    /// <summary>
    /// The model.inc.c new area geometry goes to: areas/N/model.inc.c where it exists, else the
    /// first under the area's folder (areas/N/1/model.inc.c in the usual layout).
    /// </summary>
    public static string AreaModelFile(string levelPath, int area)
    {
        string areaDirectory = Path.Combine(levelPath, "areas", area.ToString()), own = Path.Combine(areaDirectory, "model.inc.c");
        return File.Exists(own) ? own : GetModelSourceFiles(areaDirectory).FirstOrDefault() ?? own;
    }

    /// <summary>Every model.inc.c under a level directory, in path order.</summary>
    public static IEnumerable<string> GetModelSourceFiles(string levelDirectory) =>
        Directory.Exists(levelDirectory)
            ? Directory.GetFiles(levelDirectory, "model.inc.c", SearchOption.AllDirectories).Order(StringComparer.Ordinal)
            : [];

    /// <summary>
    /// Maps the textures and lights the mesh's triangles name, from the level's C sources and then
    /// the shared segment sources in bin/. Symbols already mapped are kept.
    /// </summary>
    public static void ResolveLevelMaterials(string root, string levelDirectory, VisualMesh mesh)
    {
        var parser = new ModelParser();
        var files = Directory.Exists(levelDirectory) ? Directory.GetFiles(levelDirectory, "*.c", SearchOption.AllDirectories).Order(StringComparer.Ordinal).ToList() : [];
        string bin = Path.Combine(root, "bin");
        if (Directory.Exists(bin)) files.AddRange(Directory.GetFiles(bin, "*.c").Order(StringComparer.Ordinal));
        foreach (string file in files)
        {
            if (mesh.Triangles.Count > 0 && mesh.Triangles.All(t => t.TextureName == null || mesh.TexturePaths.ContainsKey(t.TextureName) || mesh.LightGroupColors.ContainsKey(t.TextureName))) return;
            parser.ParseActorTextureMapping(Path.GetDirectoryName(file), file, mesh, root);
        }
    }

    /// <summary>Removes block and line comments; preprocessor lines stay.</summary>
    public static string Clean(string source) => Regex.Replace(source, @"/\*[\s\S]*?\*/|//[^\r\n]*", "");
}
