/*
 * Plain container for mesh data being edited: vertex attributes, index triangles, and a material
 * index per triangle into Materials.
 */
using OpenTK.Mathematics;

namespace Sm64DecompLevelViewer.Services;

public sealed class EditableGeometry
{
    public List<Vector3> Vertices { get; } = [];
    public List<(int A, int B, int C)> Triangles { get; } = [];
    public List<Vector2> TextureCoordinates { get; } = [];
    public List<Vector4> VertexColors { get; } = [];
    public List<int> TriangleMaterials { get; } = [];
    public List<ImportedMaterial> Materials { get; } = [];
}
