/*
 * Keeps per-session edit state for level objects: a stack of removed objects with the newest on
 * top, and one clipboard object. It also provides helpers that duplicate an object and prepare it
 * for insertion into an area.
 */
using Sm64DecompLevelViewer.Models;

namespace Sm64DecompLevelViewer.Services.Levels;

internal sealed class LevelObjectEditSession
{
    public Stack<LevelObject> Removed { get; } = new();
    public LevelObject? Clipboard { get; set; }

    /// <summary>
    /// Source location fields are not copied, so the copy carries no link to the original's text
    /// until Prepare assigns a file.
    /// </summary>
    public LevelObject Copy(LevelObject source) => new() {
        ModelName = source.ModelName,
        Behavior = source.Behavior,
        X = source.X,
        Y = source.Y,
        Z = source.Z,
        RX = source.RX,
        RZ = source.RZ,
        RY = source.RY,
        AreaIndex = source.AreaIndex,
        Params = source.Params,
        RawParams = source.RawParams,
        RawActs = source.RawActs,
        PresetName = source.PresetName,
        SourceType = source.SourceType
    };

    public static void Prepare(LevelObject obj, List<LevelObject> objects, int area, string levelDirectory, string collisionPath)
    {
        obj.AreaIndex = area;
        obj.SourceFile = LevelObjectDestination.ResolveDestination(objects, obj.SourceType, area, levelDirectory, collisionPath);
        // Index -1 and length 0 leave the object without any existing text span in its destination
        // file.
        obj.SourceIndex = -1;
        obj.SourceLength = 0;
    }
}
