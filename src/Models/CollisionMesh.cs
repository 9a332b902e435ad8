namespace Sm64DecompLevelViewer.Models;

/// <summary>
/// The vertices, triangles and water boxes of one collision file. All lists start empty.
/// </summary>
public class CollisionMesh
{
    public List<CollisionVertex> Vertices { get; set; } = new List<CollisionVertex>();
    public List<CollisionTriangle> Triangles { get; set; } = new List<CollisionTriangle>();
    public List<WaterBox> WaterBoxes { get; set; } = new List<WaterBox>();
}

/// <summary>
/// Three collision vertex indices with their surface. RawSpecialParam keeps a force written as an
/// expression, and is null when the force is a plain number or absent.
/// </summary>
public class CollisionTriangle
{
    public int V1 { get; set; }
    public int V2 { get; set; }
    public int V3 { get; set; }
    public string SurfaceType { get; set; }
    public int? SpecialParam { get; set; }
    public string? RawSpecialParam { get; set; }

    public CollisionTriangle(int v1, int v2, int v3, string surfaceType, int? specialParam)
    {
        V1 = v1;
        V2 = v2;
        V3 = v3;
        SurfaceType = surfaceType;
        SpecialParam = specialParam;
    }
}
