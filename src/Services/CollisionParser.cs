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

    /// <summary>
    /// Reads the COL_* stream of a collision file: vertices, triangles with their surface and
    /// optional force, and water boxes. Each COL_VERTEX_INIT starts a new vertex block, so the
    /// triangles after it index from that block. Area and level are labels only.
    /// Returns null when the file is missing or holds no collision.
    /// </summary>
    public CollisionMesh? ParseCollisionFile(string path, string area = "", string level = "")
    {
        if (!File.Exists(path)) return null;
        string text = ActorSourceReader.Read(path, null, true, false, false, File.ReadAllText(path));
        var calls = CSourceCalls.Read(text, n => n.StartsWith("COL_", StringComparison.Ordinal));
        if (!calls.Any(c => c.Name is "COL_VERTEX" or "COL_TRI" or "COL_TRI_SPECIAL")) return null;
        var mesh = new CollisionMesh();
        int vertexBase = 0;
        string surface = "SURFACE_DEFAULT";
        foreach (var call in calls)
        {
            int Int(int i) => ObjectParser.Number(call.Argument(text, i));
            switch (call.Name)
            {
                case "COL_VERTEX_INIT": vertexBase = mesh.Vertices.Count; break;
                case "COL_VERTEX" when call.Arguments.Count >= 3: mesh.Vertices.Add(new CollisionVertex(Int(0), Int(1), Int(2))); break;
                case "COL_TRI_INIT" when call.Arguments.Count >= 1: surface = call.Argument(text, 0); break;
                case "COL_TRI" when call.Arguments.Count >= 3:
                    mesh.Triangles.Add(new CollisionTriangle(vertexBase + Int(0), vertexBase + Int(1), vertexBase + Int(2), surface, null));
                    break;
                case "COL_TRI_SPECIAL" when call.Arguments.Count >= 4:
                    // A force written as an expression keeps its text; a plain number does not.
                    string force = call.Argument(text, 3);
                    bool plain = ObjectParser.TryNumber(force, out int value);
                    mesh.Triangles.Add(new CollisionTriangle(vertexBase + Int(0), vertexBase + Int(1), vertexBase + Int(2), surface, plain ? value : null) { RawSpecialParam = plain ? null : force });
                    break;
                case "COL_WATER_BOX" when call.Arguments.Count >= 6: mesh.WaterBoxes.Add(new WaterBox(Int(0), Int(1), Int(2), Int(3), Int(4), Int(5))); break;
            }
        }
        return mesh;
    }
}
