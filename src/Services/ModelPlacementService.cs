/*
 * Places imported models onto level collision and turns rendered level triangles into editable
 * geometry. GroundOffset samples the collision floor under the center of the model's X/Z bounding
 * box and returns the vertical shift that rests the model on it. FromVisual merges triangles into
 * materials keyed by texture, wrap modes and opacity, and appends three unshared vertices per
 * triangle with scaled UVs and resolved colors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OpenTK.Mathematics;
using Sm64DecompLevelViewer.Models;

namespace Sm64DecompLevelViewer.Services;

public static class ModelPlacementService
{
    /// <summary>
    /// Triangle indices in excluded are skipped, and null skips none. The result is a Y shift to
    /// add to the model, not an absolute height.
    /// </summary>
    public static float GroundOffset(EditableGeometry model, CollisionMesh collision, ISet<int>? excluded = null)
    {
        // Aggregate with no seed throws on an empty vertex list. The componentwise max and min
        // give a box whose corners need not be real vertices.
        var bounds = model.Vertices.Aggregate(Vector3.ComponentMax);
        var minimum = model.Vertices.Aggregate(Vector3.ComponentMin);
        var x = (minimum.X + bounds.X) / 2;
        var z = (minimum.Z + bounds.Z) / 2;
        var hits = new List<float>();
        for (var index = 0; index < collision.Triangles.Count; index++)
        {
            if (excluded != null && excluded.Contains(index)) continue;
            var triangle = collision.Triangles[index];
            var a = collision.Vertices[triangle.V1];
            var b = collision.Vertices[triangle.V2];
            var c = collision.Vertices[triangle.V3];
            var normal = Vector3.Cross(
                new Vector3(b.X - a.X, b.Y - a.Y, b.Z - a.Z),
                new Vector3(c.X - a.X, c.Y - a.Y, c.Z - a.Z));
            // The cross product is unnormalized, so this cutoff depends on triangle size as well
            // as slope. Only faces whose winding makes the normal point up count as floor.
            if (normal.Y <= 0.01f) continue;
            // These are barycentric weights in X/Z. For a=(0,0,0), b=(10,0,0), c=(0,0,10), the
            // denominator is 100, and point (2,3) gives w0=0.5, w1=0.2 and a third weight of 0.3.
            // A near-zero denominator means the triangle is edge-on from above.
            var denominator = (double)(b.Z - c.Z) * (a.X - c.X) + (double)(c.X - b.X) * (a.Z - c.Z);
            if (Math.Abs(denominator) < 1e-6) continue;
            var w0 = ((double)(b.Z - c.Z) * (x - c.X) + (double)(c.X - b.X) * (z - c.Z)) / denominator;
            var w1 = ((double)(c.Z - a.Z) * (x - c.X) + (double)(a.X - c.X) * (z - c.Z)) / denominator;
            // The small tolerances keep a point lying exactly on a shared edge from missing both
            // triangles.
            if (w0 < -1e-5 || w1 < -1e-5 || w0 + w1 > 1.00001) continue;
            hits.Add((float)(w0 * a.Y + w1 * b.Y + (1 - w0 - w1) * c.Y));
        }
        if (hits.Count == 0) throw new InvalidOperationException("No floor at this X/Z position. Move the model over terrain, then drop it to ground.");
        // The highest floor at most one unit above the model's bottom wins. With the bottom at 100
        // and hits at 50 and 300, it picks 50 and returns -50. With hits only at 300 and 400, it
        // falls back to 300 and returns +200.
        var onModel = hits.Where(y => y <= minimum.Y + 1).DefaultIfEmpty(float.NaN).Max();
        if (float.IsNaN(onModel)) onModel = hits.Min();
        return onModel - minimum.Y;
    }

    public static EditableGeometry FromVisual(VisualMesh mesh, Func<ModelTriangle, bool>? filter = null)
    {
        var geometry = new EditableGeometry();
        // Triangles sharing texture name, both wrap modes and opacity reuse one material index. A
        // null texture name forms its own key.
        var materials = new Dictionary<(string?, TextureAddressMode, TextureAddressMode, float), int>();
        foreach (var triangle in mesh.Triangles.Where(t => filter?.Invoke(t) ?? true))
        {
            var key = (triangle.TextureName, triangle.TextureAddressS, triangle.TextureAddressT, triangle.Opacity);
            if (!materials.TryGetValue(key, out var materialIndex))
            {
                var material = new ImportedMaterial
                {
                    Name = triangle.TextureName ?? "Solid color",
                    Color = new Vector4(1, 1, 1, triangle.Opacity),
                    WrapS = triangle.TextureAddressS,
                    WrapT = triangle.TextureAddressT
                };
                // Pixels load only when the name maps to an existing file.
                if (triangle.TextureName != null &&
                    mesh.TexturePaths.TryGetValue(triangle.TextureName, out var texture) &&
                    File.Exists(texture))
                {
                    var image = StbImageSharp.ImageResult.FromMemory(File.ReadAllBytes(texture), StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                    material.Width = image.Width;
                    material.Height = image.Height;
                    material.Pixels = image.Data;
                }
                materialIndex = geometry.Materials.Count;
                materials[key] = materialIndex;
                geometry.Materials.Add(material);
            }
            var material2 = geometry.Materials[materialIndex];
            var firstVertex = geometry.Vertices.Count;
            foreach (var index in new[] { triangle.V1, triangle.V2, triangle.V3 })
            {
                var vertex = mesh.Vertices[index];
                geometry.Vertices.Add(new Vector3((float)vertex.X, (float)vertex.Y, (float)vertex.Z));
                // UVs are divided by 32 times the image size, so S=1024 on a 32-pixel-wide texture
                // becomes 1.0. Math.Max keeps the divisor at least 32 when the size is zero.
                geometry.TextureCoordinates.Add(new Vector2(
                    vertex.S / (32f * Math.Max(1, material2.Width)),
                    vertex.T / (32f * Math.Max(1, material2.Height))));
                // Unlit triangles keep vertex colors. Lit ones take the light group's color at
                // full alpha, or white when no group matches.
                geometry.VertexColors.Add(!triangle.LightingEnabled
                    ? vertex.VertexColor
                    : triangle.ShadeLightSymbol != null && mesh.LightGroupColors.TryGetValue(triangle.ShadeLightSymbol, out var lightColor)
                        ? new Vector4(lightColor, 1)
                        : Vector4.One);
            }
            // Vertices are never shared, so each triangle indexes the three just appended.
            geometry.Triangles.Add((firstVertex, firstVertex + 1, firstVertex + 2));
            geometry.TriangleMaterials.Add(materialIndex);
        }
        return geometry;
    }
}
