/*
 * Moves and scales mesh vertex positions in place using integer results. Fits tests beforehand
 * that a scale followed by an offset keeps every coordinate within signed 16-bit range.
 */
using Sm64DecompLevelViewer.Models.Levels;
using System.Linq;

namespace Sm64DecompLevelViewer.Services.Levels;

internal static class MeshTransforms
{
    public static bool Fits(IEnumerable<(int X, int Y, int Z)> points, double sx, double sy, double sz, int dx = 0, int dy = 0, int dz = 0)
    {
        // Each coordinate is scaled, offset and rounded, then must lie between -32768 and 32767.
        // For example, X 20000 at scale 2 gives 40000 and fails. An empty point set fits.
        return points.All(v =>
            Math.Round(v.X * sx + dx) is >= short.MinValue and <= short.MaxValue &&
            Math.Round(v.Y * sy + dy) is >= short.MinValue and <= short.MaxValue &&
            Math.Round(v.Z * sz + dz) is >= short.MinValue and <= short.MaxValue);
    }

    public static void Translate(IEnumerable<IMeshPosition> vertices, int dx, int dy, int dz)
    {
        // Nothing here checks range, so Fits is the check to make first.
        foreach (var vertex in vertices) { vertex.X += dx; vertex.Y += dy; vertex.Z += dz; }
    }

    public static void Scale(IEnumerable<IMeshPosition> vertices, double sx, double sy, double sz)
    {
        foreach (var vertex in vertices)
        {
            // Math.Round rounds halves to even here, so 2.5 becomes 2.
            vertex.X = (int)Math.Round(vertex.X * sx);
            vertex.Y = (int)Math.Round(vertex.Y * sy);
            vertex.Z = (int)Math.Round(vertex.Z * sz);
        }
    }
}
