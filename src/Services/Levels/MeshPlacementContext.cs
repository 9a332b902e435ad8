/*
 * Loads the visual terrain and the collision mesh of one level area for model placement,
 * optionally leaving out terrain that comes from one named source array.
 */
using Sm64DecompLevelViewer.Models;
using System.Text.RegularExpressions;

namespace Sm64DecompLevelViewer.Services.Levels;

internal static class MeshPlacementContext
{
    internal static (EditableGeometry Terrain, CollisionMesh Collision) Load(
        string _projectRoot, string _levelPath,
        Dictionary<string, string> _collisionFiles, CollisionParser _collisionParser, string area,
        string? excluded = null)
    {
        // The first digit run in the area key selects the area, so area_2 gives 2. A key with no
        // digits makes int.Parse throw.
        var match = Regex.Match(area, "\\d+");
        var areaIndex = int.Parse(match.Value);
        var scene = LevelSceneLoader.Load(_projectRoot, _levelPath, areaIndex);
        // A triangle is dropped only when its first vertex comes from an array named excluded plus
        // _v; a null array name keeps it.
        var terrain = ModelPlacementService.FromVisual(scene, t => excluded == null ||
            scene.Vertices[t.V1].SourceArrayName?.StartsWith(excluded + "_v", StringComparison.Ordinal) != true);
        // A missing area key throws from the dictionary lookup, and a null parse result throws
        // InvalidDataException.
        var collision = _collisionParser.ParseCollisionFile(_collisionFiles[area], area, "")
            ?? throw new InvalidDataException("No collision geometry for placement.");
        return (terrain, collision);
    }
}
