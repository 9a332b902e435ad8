using System.Linq;
using OpenTK.Mathematics;
using Sm64DecompLevelViewer.Models;

namespace Sm64DecompLevelViewer.Services;

/// <summary>
/// Turns a flat, single-plane sprite mesh into a camera-facing card that
/// pivots about the sprite's base center.
/// </summary>
public static class ActorSpritePreview
{
    public static bool IsFlatSprite(VisualMesh mesh)
    {
        // Exactly one flat world plane of decal-textured triangles with
        // nonzero extent along X and Y.
        return mesh.Vertices.Count >= 3 && !mesh.HasBillboards
            && mesh.Triangles.Count > 0
            && mesh.Triangles.All(t => t.DecalTexture)
            && mesh.Vertices.All(v => v.Z == mesh.Vertices[0].Z)
            && mesh.Vertices.Max(v => v.X) > mesh.Vertices.Min(v => v.X)
            && mesh.Vertices.Max(v => v.Y) > mesh.Vertices.Min(v => v.Y);
    }

    public static void FaceCamera(VisualMesh mesh)
    {
        if (!IsFlatSprite(mesh))
            return;

        // The pivot is the base center of the sprite at rest, where its offsets are taken from.
        var pivot = new Vector3(
            (mesh.Vertices.Min(v => v.RestX) + mesh.Vertices.Max(v => v.RestX)) / 2f,
            mesh.Vertices.Min(v => v.RestY),
            mesh.Vertices[0].RestZ);
        var transform = new GeoBillboard
        {
            RestWorldMatrix = Matrix4.CreateTranslation(pivot),
        };
        foreach (var vertex in mesh.Vertices)
        {
            vertex.Billboard = transform;
            // Offsets come from rest positions so an already posed mesh is not offset twice.
            vertex.BillboardPosition = new Vector3(
                (float)vertex.RestX, (float)vertex.RestY, (float)vertex.RestZ) - pivot;
        }
        // Display-list instances share the same billboard transform.
        foreach (var instance in mesh.DisplayListInstances)
            instance.Billboard = transform;
    }
}
