using System.IO;
using System.Linq;
using OpenTK.Mathematics;
using Sm64DecompLevelViewer.Models;

namespace Sm64DecompLevelViewer.Services;

/// <summary>Resolves where a positional placement will be written.</summary>
public static class LevelObjectDestination
{
    public static string ResolveDestination(IEnumerable<LevelObject> objects, ObjectSourceType type,
        int area, string? levelDirectory, string? collisionPath)
    {
        // Only one Mario start exists per level, so it is never written as a new record.
        if (type == ObjectSourceType.Mario)
            throw new InvalidDataException("a Mario start cannot be duplicated");
        string? dest = type == ObjectSourceType.Special ? collisionPath : null;
        // A standard object is written to the level's script.c.
        // Never choose the first object of a type in another area — that writes to the wrong room.
        if (type == ObjectSourceType.Normal && levelDirectory is not null)
            dest = Path.Combine(levelDirectory, "script.c");
        if (type == ObjectSourceType.Macro && levelDirectory is not null)
            dest = Path.Combine(levelDirectory, "areas", area.ToString(), "macro.inc.c");
        // When the conventional file is missing, it falls back to a file that already holds this
        // type in this area or in no particular area (index below zero).
        if (!File.Exists(dest))
        {
            var anchor = objects.FirstOrDefault(o => o.SourceType == type
                && (o.AreaIndex == area || o.AreaIndex < 0)
                && File.Exists(o.SourceFile));
            dest = anchor?.SourceFile;
        }
        if (!File.Exists(dest))
            throw new InvalidDataException(
                "no source section exists for this object type in the selected area; "
                + "add its source section before placing objects");
        // Reject an unsafe destination before returning it.
        var probe = new LevelObject { SourceType = type, AreaIndex = area };
        var probeText = File.ReadAllText(dest);
        // This runs only to make InsertionPoint throw on a file that has no valid insertion point;
        // its result is discarded.
        ObjectMacroWriter.InsertionPoint(probeText,
            CSourceCalls.Read(probeText, LevelSaver.ObjectCall), probe);
        return dest;
    }
}
