using OpenTK.Mathematics;
using Sm64DecompLevelViewer.Models;

namespace Sm64DecompLevelViewer.Services.Models;

internal static class ModelParsingPrimitives
{
    /// <summary>
    /// Moves a vertex and its normal by one matrix, rounding the position to whole units. Ref keeps
    /// the authored position.
    /// </summary>
    internal static ModelVertex ApplySingleTransform(ModelVertex vertex, Matrix4 transform)
    {
        Vector3 position = Vector3.TransformPosition(new Vector3(vertex.X, vertex.Y, vertex.Z), transform);
        vertex.X = (int)Math.Round(position.X);
        vertex.Y = (int)Math.Round(position.Y);
        vertex.Z = (int)Math.Round(position.Z);
        vertex.SourceTransform = transform;
        vertex.SetNormal(Vector3.TransformNormal(vertex.ReferenceNormal, transform));
        return vertex;
    }
}
