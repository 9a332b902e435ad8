using System.IO;
using System.Text.RegularExpressions;
using OpenTK.Mathematics;
using Sm64DecompLevelViewer.Models;

namespace Sm64DecompLevelViewer.Services;

/// <summary>Computes the position an object record will occupy in the game, following the
/// floor below it when a native behavior drops it to the ground on spawn.</summary>
public sealed class LevelObjectPlacement
{
    private readonly HashSet<string> _floorBehaviors = [];

    public LevelObjectPlacement(string root)
    {
        string path = Path.Combine(root, "data", "behavior_data.c");
        // Without behavior_data.c no behavior drops to the floor, and Position returns the
        // record's own coordinates.
        if (!File.Exists(path))
            return;
        string text = CSourceCalls.MaskComments(ActorSourceReader.Read(path));
        // The standard vanilla drop: the script's top-level (one-shot) commands call
        // DROP_TO_FLOOR once; anything inside its repeating loop does not.
        foreach (Match m in Regex.Matches(text,
                @"\bBehaviorScript\s+(\w+)\s*\[\s*\]\s*=\s*\{([\s\S]*?)\};"))
        {
            // Only text before the first BEGIN_LOOP is searched, so a drop inside the loop does
            // not count.
            bool dropsOnce = Regex.IsMatch(
                m.Groups[2].Value.Split("BEGIN_LOOP", StringSplitOptions.None)[0],
                @"\bDROP_TO_FLOOR\s*\(");
            if (dropsOnce)
                _floorBehaviors.Add(m.Groups[1].Value);
        }
    }

    /// <summary>The world position of an object's record, resting it on the floor below when its
    /// behavior drops it there on spawn (otherwise the record's own position).</summary>
    public Vector3 Position(LevelObject obj, CollisionMesh? mesh)
    {
        var position = new Vector3(obj.X, obj.Y, obj.Z);
        if (mesh is null || !_floorBehaviors.Contains(obj.Behavior))
            return position;
        float floor = float.NegativeInfinity;
        foreach (var t in mesh.Triangles)
        {
            var a = mesh.Vertices[t.V1];
            var b = mesh.Vertices[t.V2];
            var c = mesh.Vertices[t.V3];
            // This is twice the signed XZ area of the triangle, and its sign gives the facing;
            // floors that are vertical or inverted are skipped.
            double denom = (double)(b.Z - c.Z) * (double)(a.X - c.X) + (double)(c.X - b.X) * (double)(a.Z - c.Z);
            if (denom >= -1e-6)
                continue; // upward-facing only (sm64 rejects inverted terrain)
            // These are barycentric weights in the XZ plane; the small tolerances keep points
            // lying on shared edges from missing both triangles.
            double w1 = ((double)(b.Z - c.Z) * (double)(obj.X - c.X) + (double)(c.X - b.X) * (double)(obj.Z - c.Z)) / denom;
            double w2 = ((double)(c.Z - a.Z) * (double)(obj.X - c.X) + (double)(a.X - c.X) * (double)(obj.Z - c.Z)) / denom;
            if (w1 < -1e-5 || w2 < -1e-5 || w1 + w2 > 1.00001)
                continue;
            float y = (float)(w1 * a.Y + w2 * b.Y + (1 - w1 - w2) * c.Y);
            // SM64 resolves the drop downward only (it rejects terrain above the object), takes
            // the highest surface in that path, and tolerates a short step below the origin.
            if (y <= obj.Y + 200 && y > floor)
                floor = y;
        }
        // When no floor lies under the object, it keeps its recorded height.
        if (float.IsFinite(floor))
            position.Y = floor;
        return position;
    }
}
