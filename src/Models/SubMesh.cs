/*
 * Groups the vertices and triangles of one numbered sub-model with its source file and a
 * visibility flag that defaults to true.
 */
using System.Collections.Generic;

namespace Sm64DecompLevelViewer.Models;

public class SubMesh
{
    public int SubModelNumber { get; set; }
    public List<ModelVertex> Vertices { get; set; } = new List<ModelVertex>();
    public List<ModelTriangle> Triangles { get; set; } = new List<ModelTriangle>();
    public string SourceFile { get; set; } = string.Empty;
    public bool IsVisible { get; set; } = true;
}
