using OpenTK.Mathematics;

namespace Sm64DecompLevelViewer.Models;

/// <summary>
/// The triangles of a level area or an actor, with the textures and display lists they came from.
/// TexturePaths values are absolute paths.
/// </summary>
public class VisualMesh
{
    public List<ModelVertex> Vertices { get; set; } = new List<ModelVertex>();
    public List<ModelTriangle> Triangles { get; set; } = new List<ModelTriangle>();
    public List<SubMesh> SubMeshes { get; set; } = new List<SubMesh>();
    public Dictionary<string, string> TexturePaths { get; set; } = new Dictionary<string, string>();
    public Dictionary<string, Vector3> LightGroupColors { get; set; } = new Dictionary<string, Vector3>();
    public Dictionary<string, int>? DlToJointIndex { get; set; }
    public List<string> DisplayListNames { get; set; } = new List<string>();
    public string? MainDisplayListName { get; set; }
    public List<GeoDisplayListInstance> DisplayListInstances { get; set; } = new List<GeoDisplayListInstance>();
    public bool HasBillboards => DisplayListInstances.Any(i => i.Billboard != null);
    public List<ParsedJoint> Joints { get; set; } = new List<ParsedJoint>();
    public string? LevelDirectory { get; set; }
    public int AreaIndex { get; set; }
    public string LevelName { get; set; } = string.Empty;
}

/// <summary>
/// One animated joint of a geo layout: its parent, its offset and the display list it draws.
/// BaseTransform carries the nodes between the parent joint and this one; RestWorldMatrix is the
/// joint's unanimated world matrix.
/// </summary>
public class ParsedJoint
{
    public int ParentIndex { get; set; } = -1;
    public Vector3 Offset { get; set; }
    public string? DisplayListName { get; set; }
    public Matrix4 BaseTransform { get; set; } = Matrix4.Identity;
    public Matrix4 RestWorldMatrix { get; set; } = Matrix4.Identity;
}
