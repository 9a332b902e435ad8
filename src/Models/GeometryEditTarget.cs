namespace Sm64DecompLevelViewer.Models;

/// <summary>
/// The zero value edits the mesh and its collision together.
/// </summary>
public enum GeometryEditTarget
{
    MeshAndCollision,
    MeshOnly,
    CollisionOnly
}
