/*
 * Builds and checks editable meshes and writes them into a level's decomp source. Primitive makes
 * a square or a closed box, and ReadObj parses Wavefront OBJ text into vertices and fan-split
 * faces. Both are checked by Validate, which Append also calls before it reads any file. Append
 * generates display lists for the area model, inserts them under the geo script's camera node, and
 * can append the same triangles to the parsed collision. It then commits every changed file
 * together with a snapshot of each file's current bytes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using OpenTK.Mathematics;
using Sm64DecompLevelViewer.Models;

namespace Sm64DecompLevelViewer.Services;

public static class LevelMeshCreation
{
    /// <summary>
    /// Builds a square of side size centred on center in the XZ plane. With box set, it becomes a
    /// cube rising by size above that square.
    /// </summary>
    public static EditableGeometry Primitive(Vector3 center, float size, bool box)
    {
        if (!float.IsFinite(size) || size <= 0) throw new ArgumentException("Size must be positive.");
        var g = new EditableGeometry();
        float h = size / 2;
        foreach (var v in new[] { new Vector3(-h,0,-h), new Vector3(h,0,-h), new Vector3(h,0,h), new Vector3(-h,0,h) })
            g.Vertices.Add(center + v);
        // The winding (0,2,1) gives an edge cross product of (0, 4h², 0), so the square's normal
        // points +Y.
        g.Triangles.Add((0, 2, 1));
        g.Triangles.Add((0, 3, 2));
        if (box)
        {
            // Vertices 4–7 are copies of 0–3 raised by size, so index i+4 sits directly above
            // index i.
            for (int i = 0; i < 4; i++) g.Vertices.Add(g.Vertices[i] + Vector3.UnitY * size);
            // The square's upward triangles are dropped because the box bottom is rewound as
            // (0,1,2), whose normal points −Y, so all six faces point outward.
            g.Triangles.Clear();
            g.Triangles.AddRange(new[]{(4,6,5),(4,7,6),(0,1,2),(0,2,3),(0,4,5),(0,5,1),(1,5,6),(1,6,2),(2,6,7),(2,7,3),(3,7,4),(3,4,0)});
        }
        return g;
    }

    public static EditableGeometry ReadObj(string source, Vector3 offset, float scale = 1)
    {
        var result = new EditableGeometry();
        foreach (var raw in source.Split('\n'))
        {
            // Drops everything after '#' and splits on whitespace, so blank and comment-only lines
            // yield no tokens.
            var line = raw.Split('#')[0].Split(default(char[]), StringSplitOptions.RemoveEmptyEntries);
            if (line.Length == 0) continue;
            // Scale is applied before offset, so with scale 2 and offset (0,10,0) the vertex "v 1
            // 1 1" becomes (2,12,2).
            if (line[0] == "v" && line.Length >= 4) result.Vertices.Add(new Vector3(float.Parse(line[1], CultureInfo.InvariantCulture), float.Parse(line[2], CultureInfo.InvariantCulture), float.Parse(line[3], CultureInfo.InvariantCulture)) * scale + offset);
            if (line[0] == "f" && line.Length >= 4)
            {
                int Index(string field)
                {
                    int i = int.Parse(field.Split('/')[0], CultureInfo.InvariantCulture);
                    // OBJ indices start at 1, and negative ones count back from the vertices read
                    // so far. With 10 vertices, "5" maps to 4 and "-1" maps to 9. Only the part
                    // before the first '/' is used.
                    return i > 0 ? i - 1 : result.Vertices.Count + i;
                }
                int first = Index(line[1]);
                // Fan split around the first corner: "f 1 2 3 4" gives (0,1,2) and (0,2,3).
                for (int i = 2; i < line.Length - 1; i++) result.Triangles.Add((first, Index(line[i]), Index(line[i + 1])));
            }
        }
        Validate(result);
        return result;
    }

    public static void Validate(EditableGeometry geometry)
    {
        // Texture coordinates and colours are optional, but when present there must be one per
        // vertex. Materials, when present, need one per triangle.
        if ((geometry.TextureCoordinates.Count != 0 && geometry.TextureCoordinates.Count != geometry.Vertices.Count) || (geometry.VertexColors.Count != 0 && geometry.VertexColors.Count != geometry.Vertices.Count) || (geometry.TriangleMaterials.Count != 0 && geometry.TriangleMaterials.Count != geometry.Triangles.Count)) throw new ArgumentException("Model attributes do not match the geometry.");
        if (geometry.TriangleMaterials.Any(i => i < 0 || i >= geometry.Materials.Count)) throw new ArgumentException("Invalid material index.");
        // Pixels are four bytes each, so a 32×32 texture needs 4096 bytes.
        if (geometry.Materials.Any(m => m.Pixels != null && (m.Width <= 0 || m.Height <= 0 || m.Pixels.Length != m.Width * m.Height * 4))) throw new ArgumentException("Invalid texture pixels.");
        if (geometry.Triangles.Count == 0 || geometry.Triangles.Count > 20000) throw new ArgumentException("Mesh must contain 1–20,000 triangles.");
        // A NaN or infinite component makes the sum non-finite, so one check rejects both.
        if (geometry.Vertices.Any(v => !float.IsFinite(v.X + v.Y + v.Z) || Math.Abs(v.X) > 32767 || Math.Abs(v.Y) > 32767 || Math.Abs(v.Z) > 32767)) throw new ArgumentException("Mesh coordinates must fit signed 16-bit SM64 vertices.");
        foreach (var (a,b,c) in geometry.Triangles) if (Math.Min(a, Math.Min(b, c)) < 0 || Math.Max(a, Math.Max(b, c)) >= geometry.Vertices.Count) throw new ArgumentException("Invalid mesh triangle index.");
    }
    public static string Append(string modelPath, string geoPath, string collisionPath, EditableGeometry geometry, bool addCollision, string? projectRoot = null)
    {
        Validate(geometry);
        string model = File.ReadAllText(modelPath), geo = File.ReadAllText(geoPath);
        // The display lists are inserted right after the first camera node's GEO_OPEN_NODE(),
        // which makes them that node's first children.
        var match = Regex.Match(geo, @"\bGEO_CAMERA\([^\r\n]*\),\s*GEO_OPEN_NODE\(\),");
        if (!match.Success) throw new InvalidDataException("This area has no camera geometry node to attach a mesh.");
        // Twelve hex characters of a new GUID give a distinct symbol for each import.
        string sym = "lannerix_mesh_" + Guid.NewGuid().ToString("N")[..12];
        var mesh = ImportedMeshWriter.Build(modelPath, projectRoot, geometry, sym);
        string declarations = string.Join("\n", mesh.Lists.Select(list => "extern const Gfx " + list.Name + "[];")) + "\n";
        string geoLines = string.Concat(mesh.Lists.Select(list =>
            $"\n                    GEO_DISPLAY_LIST({list.Layer}, {list.Name}),"));
        var assets = new Dictionary<string, byte[]>(mesh.Assets)
        {
            [modelPath] = System.Text.Encoding.UTF8.GetBytes(model + mesh.Source),
            [geoPath] = System.Text.Encoding.UTF8.GetBytes(declarations + geo.Insert(match.Index + match.Length, geoLines))
        };
        int addedVertex = -1;
        if (addCollision)
        {
            // This bound is stricter than Validate's ±32767 limit and applies only when collision
            // is added.
            if (geometry.Vertices.Any(v => Math.Abs(v.X) > 32500 || Math.Abs(v.Y) > 32500 || Math.Abs(v.Z) > 32500)) throw new ArgumentException("Collision placement must stay within ±32500 level units.");
            string collisionSource = File.ReadAllText(collisionPath);
            var collision = new CollisionParser().ParseCollisionFile(collisionPath, "", "nonpersistent") ?? throw new InvalidDataException("Collision file could not be parsed.");
            // New vertices go after the existing ones, so each triangle index is shifted by
            // baseVertex.
            int baseVertex = collision.Vertices.Count;
            addedVertex = baseVertex;
            // For example, 32000 existing vertices plus 800 new ones exceeds 32767 and is
            // rejected.
            if (baseVertex + geometry.Vertices.Count > short.MaxValue) throw new ArgumentException("Added collision exceeds the signed 16-bit vertex index limit.");
            foreach (var v in geometry.Vertices) collision.Vertices.Add(new CollisionVertex((int)MathF.Round(v.X), (int)MathF.Round(v.Y), (int)MathF.Round(v.Z)));
            foreach (var (a,b,c) in geometry.Triangles) collision.Triangles.Add(new CollisionTriangle(baseVertex + a, baseVertex + b, baseVertex + c, "SURFACE_DEFAULT", null));
            foreach (var pair in CollisionSourceWriter.Stage(collisionPath, collision)) assets[pair.Key] = pair.Value;
        }
        // The marker records the first added collision vertex and the vertex count, or "none" when
        // no collision was added.
        string marker = $"/* Imported collision: {sym} {(addedVertex<0 ? "none" : addedVertex + " " + geometry.Vertices.Count)} */";
        // Replaces the model entry staged above. If the geometry comment is absent from
        // mesh.Source, Replace leaves the source unchanged and no marker is written.
        assets[modelPath] = System.Text.Encoding.UTF8.GetBytes(model + mesh.Source.Replace("/* Imported level geometry: " + sym + " */", "/* Imported level geometry: " + sym + " */\n" + marker));
        // A file that does not exist yet is recorded as null in the snapshot.
        var snapshot = assets.Keys.ToDictionary(path => path, path => File.Exists(path) ? File.ReadAllBytes(path) : null);
        SourceFileTransaction.Commit(assets, snapshot);
        return sym;
    }
}

/// <summary>A buildable decomp SEQ_ ID paired with the source whose bank indexes its sound files.</summary>
public sealed record MusicSequenceChoice(string Symbol, int Id, string? FilePath)
{ public override string ToString() => $"{Id:X2}: {Symbol}"; }

/// <summary>A music command linked to either the selected area or a built-in cutscene event sequence.</summary>
public sealed record LevelMusicBinding(string Label, string Path, string? Function, int Area, string? Expression)
{ public override string ToString() => Label; }
