/*
 * GeoDisplayListInstance names a display list with its render layer, transform and joint world
 * matrix, and may point to a GeoBillboard holding a parent joint index and rest matrix.
 */
using OpenTK.Mathematics;

namespace Sm64DecompLevelViewer.Models;

public sealed class GeoBillboard
{
    public int ParentJointIndex { get; set; } = -1;
    public Matrix4 RestWorldMatrix { get; set; } = Matrix4.Identity;
}

public class GeoDisplayListInstance
{
    public int RenderLayer { get; set; } = 1;
    public string DisplayListName { get; set; } = string.Empty;
    public Matrix4 Transform { get; set; } = Matrix4.Identity;
    /// <summary>
    /// Defaults to -1 until a joint is assigned.
    /// </summary>
    public int JointIndex { get; set; } = -1;
    public Matrix4 JointWorldMatrix { get; set; } = Matrix4.Identity;
    public GeoBillboard? Billboard { get; set; }
}
