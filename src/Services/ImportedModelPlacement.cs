/*
 * Locates imported meshes by marker comments in model C sources, joins their display lists into
 * one editable geometry, works out which collision triangles belong to each mesh, and writes a
 * moved mesh back. Read and AtBase produce geometry an editor can move. Save then rebuilds the
 * source block, repoints the geo layout's display-list nodes, and shifts only the collision
 * vertices that CollisionTriangles assigns to the mesh's old geometry. Ownership rests on rounded
 * vertex positions and on a per-symbol collision marker that records either none or a vertex start
 * and count. Save writes that marker on first use, and all file changes go through one
 * SourceFileTransaction commit.
 */
using System.Text;
using System.Text.RegularExpressions;
using OpenTK.Mathematics;
using Sm64DecompLevelViewer.Models;

namespace Sm64DecompLevelViewer.Services;

public static class ImportedModelPlacement {
    /// <summary>
    /// Each marker comment yields one entry pairing the captured symbol with its file, so a file
    /// holding several imported meshes gives several entries, and a repeated marker gives a
    /// repeated entry.
    /// </summary>
    public static List<ImportedModelEntry> Find(IEnumerable<string> modelFiles) => modelFiles.SelectMany(path =>
        Regex.Matches(File.ReadAllText(path), @"/\* Imported level geometry: (lannerix_mesh_[0-9a-f]+) \*/").Select(m => new ImportedModelEntry(m.Groups[1].Value, path))).ToList();

    public static EditableGeometry Read(ImportedModelEntry entry, string projectRoot) {
        // Every display list array named as the symbol plus _m and digits is read as a separate
        // block, in source order.
        var source = File.ReadAllText(entry.ModelPath); var blocks = Regex.Matches(source, @"const\s+Gfx\s+(" + Regex.Escape(entry.Symbol) + @"_m\d+)\[\]");
        var geometry = new EditableGeometry();
        foreach (Match block in blocks) {
            var parser = new ModelParser();
            // The parser is asked for this one display list only, and a null result stops the
            // whole read.
            var visual = parser.ParseModelFile(entry.ModelPath, "", "", null, null,
                new() { new() { DisplayListName = block.Groups[1].Value } }) ?? throw new InvalidDataException("Unable to read imported model.");
            parser.ParseActorTextureMapping(Path.GetDirectoryName(entry.ModelPath), entry.ModelPath, visual, projectRoot);
            // A textured triangle whose texture name has no mapped path, or whose mapped file is
            // gone, aborts the read before any geometry is built from it.
            if (visual.Triangles.Any(t => t.TextureName != null && (!visual.TexturePaths.TryGetValue(t.TextureName, out var texturePath) || !File.Exists(texturePath))))
                throw new FileNotFoundException("An imported model texture is missing. Restore its PNG before assembling the model.");
            // The counts taken before appending are this block's offsets: if earlier blocks gave
            // 12 vertices and 2 materials, this block's triangle (0,1,2) becomes (12,13,14) and
            // its material 0 becomes 2.
            var part = ModelPlacementService.FromVisual(visual); int vertex = geometry.Vertices.Count, material = geometry.Materials.Count;
            geometry.Vertices.AddRange(part.Vertices); geometry.VertexColors.AddRange(part.VertexColors);
            geometry.TextureCoordinates.AddRange(part.TextureCoordinates);
            geometry.Triangles.AddRange(part.Triangles.Select(t => (t.Item1 + vertex, t.Item2 + vertex, t.Item3 + vertex)));
            geometry.TriangleMaterials.AddRange(part.TriangleMaterials.Select(i => i + material)); geometry.Materials.AddRange(part.Materials);
        }
        LevelMeshCreation.Validate(geometry); return geometry;
    }

    /// <summary>
    /// Moves the model so that its bounding-box centre in X and Z and its lowest Y sit at the
    /// origin, and returns the removed offset so the caller can restore it. For X from -10 to 30, Y
    /// from 5 to 20 and Z from 0 to 8, the offset is (10, 5, 4). An empty vertex list makes
    /// Aggregate throw.
    /// </summary>
    public static (EditableGeometry Geometry, Vector3 Offset) AtBase(EditableGeometry model) {
        var min = model.Vertices.Aggregate(Vector3.ComponentMin); var max = model.Vertices.Aggregate(Vector3.ComponentMax);
        var offset = new Vector3((min.X + max.X) / 2, min.Y, (min.Z + max.Z) / 2);
        return (ModelImportService.Transform(model, -offset, Vector3.One, Vector3.Zero), offset);
    }

    /// <summary>
    /// Rounds to whole level units, and MathF.Round sends midpoints to the even neighbour, so 2.5
    /// becomes 2 and 3.5 becomes 4.
    /// </summary>
    static (int X, int Y, int Z) Position(Vector3 p) => ((int)MathF.Round(p.X), (int)MathF.Round(p.Y), (int)MathF.Round(p.Z));
    /// <summary>
    /// Sorting the points makes the key independent of vertex order and winding, so the same three
    /// corners listed in any order give the same string.
    /// </summary>
    static string TriangleKey(IEnumerable<(int X, int Y, int Z)> points) => string.Join(";", points.OrderBy(p => p.X).ThenBy(p => p.Y).ThenBy(p => p.Z));

    /// <summary>
    /// Returns the indices of collision triangles whose positions match the model's rounded
    /// triangles, treated as a multiset: each distinct key must be matched exactly as often as it
    /// occurs in the model, or an exception is raised. When an entry is given, its collision marker
    /// narrows or empties the search.
    /// </summary>
    public static HashSet<int> CollisionTriangles(EditableGeometry model, CollisionMesh collision, ImportedModelEntry? entry = null) {
        int? start = null, end = null;
        if (entry != null) {
            var block = Regex.Match(File.ReadAllText(entry.ModelPath), @"/\* Imported collision: " + Regex.Escape(entry.Symbol) + @" (none|\d+ \d+) \*/");
            if (block.Success) {
                if (block.Groups[1].Value == "none") return [];
                // A marker reading start and count limits matching to collision vertices in
                // [start, start+count), so "40 16" covers vertices 40 to 55. An end past the
                // vertex list means the collision file changed after the marker was written.
                var part = block.Groups[1].Value.Split(' '); start = int.Parse(part[0]); end = start + int.Parse(part[1]);
                if (end > collision.Vertices.Count) throw new InvalidDataException("Imported collision indices changed. Restore its matching collision before moving the model.");
            }
        }
        // Maps each model triangle key to its number of occurrences, so repeated identical
        // triangles must be matched the same number of times.
        var keys = model.Triangles.GroupBy(t => TriangleKey([Position(model.Vertices[t.Item1]), Position(model.Vertices[t.Item2]), Position(model.Vertices[t.Item3])])).ToDictionary(g => g.Key, g => g.Count());
        var result = new HashSet<int>(); var matchedCounts = new Dictionary<string, int>();
        for (int i = 0; i < collision.Triangles.Count; i++) {
            var t = collision.Triangles[i];
            // When a range is recorded, a triangle with any vertex outside it is ignored, even if
            // its shape matches.
            if (start.HasValue && new[] { t.V1, t.V2, t.V3 }.Any(v => v < start.Value || v >= end!.Value)) continue;
            var key = TriangleKey(new[] { t.V1, t.V2, t.V3 }.Select(v => { var p = collision.Vertices[v]; return (p.X, p.Y, p.Z); }));
            if (keys.ContainsKey(key)) { result.Add(i); matchedCounts[key] = matchedCounts.GetValueOrDefault(key) + 1; }
        }
        // Without a marker, the matches may also belong to other imported meshes or to terrain, so
        // this path narrows them.
        if (start == null && entry != null && result.Count > 0) {
            var source = File.ReadAllText(entry.ModelPath);
            var arrays = new ModelParser().ParseVertexArrays(source);
            // Triangles lying entirely inside any mesh's recorded range belong to that mesh and
            // are dropped.
            foreach (Match line in Regex.Matches(source, @"/\* Imported collision: \w+ (\d+) (\d+) \*/")) {
                int first = int.Parse(line.Groups[1].Value), last = first + int.Parse(line.Groups[2].Value);
                result.RemoveWhere(i => new[] { collision.Triangles[i].V1, collision.Triangles[i].V2, collision.Triangles[i].V3 }.All(v => v >= first && v < last));
            }
            // Keeps the unmarked meshes in the same file whose three-vertex arrays, named with
            // their symbol plus _v, form the same triangle multiset as this model. These are exact
            // copies, and the entry itself is among them when its own arrays match.
            var remainingModels = Find([entry.ModelPath]).Where(other => {
                if (Regex.IsMatch(source, @"/\* Imported collision: " + Regex.Escape(other.Symbol) + @" ")) return false;
                var triangles = arrays.Where(a => a.Key.StartsWith(other.Symbol + "_v", StringComparison.Ordinal) && a.Value.Count == 3)
                    .Select(a => TriangleKey(a.Value.Select(v => (v.X, v.Y, v.Z)))).GroupBy(k => k).ToDictionary(g => g.Key, g => g.Count());
                return triangles.Count == keys.Count && keys.All(k => triangles.GetValueOrDefault(k.Key) == k.Value);
            }).ToList();
            // When the matches come to exactly one model's worth per copy, they are sorted by
            // lowest vertex index and cut into model-sized groups. Each group must sit above the
            // previous one's vertices and hold the full multiset. With two copies of a 10-triangle
            // model, 20 matches split into two groups of 10, and the entry's position among the
            // copies picks its group.
            if (remainingModels.Count > 0 && result.Count == remainingModels.Count * model.Triangles.Count) {
                var ordered = result.OrderBy(i => Math.Min(collision.Triangles[i].V1, Math.Min(collision.Triangles[i].V2, collision.Triangles[i].V3))).Chunk(model.Triangles.Count).ToList();
                int previous = -1;
                foreach (var group in ordered) {
                    var indices = group.SelectMany(i => new[] { collision.Triangles[i].V1, collision.Triangles[i].V2, collision.Triangles[i].V3 }).ToArray();
                    var actual = group.Select(i => { var t = collision.Triangles[i]; return TriangleKey(new[] { t.V1, t.V2, t.V3 }.Select(v => { var p = collision.Vertices[v]; return (p.X, p.Y, p.Z); })); })
                        .GroupBy(k => k).ToDictionary(g => g.Key, g => g.Count());
                    if (indices.Min() <= previous || keys.Any(k => actual.GetValueOrDefault(k.Key) != k.Value)) throw new InvalidOperationException("Legacy imported collision cannot be separated into independent models.");
                    previous = indices.Max();
                }
                int index = remainingModels.FindIndex(e => e.Symbol == entry.Symbol);
                // If the entry is not among the copies, the unsplit result stands and the count
                // checks below decide.
                if (index >= 0) result = new(ordered[index]);
            }
            // Positions from vertex arrays outside imported meshes count as terrain. If every
            // matched vertex lies on one of them, the match may simply be the original level's
            // collision.
            var terrainPositions = arrays.Where(a => !a.Key.StartsWith("lannerix_mesh_", StringComparison.Ordinal)).SelectMany(a => a.Value)
                .Select(v => (v.X, v.Y, v.Z)).ToHashSet();
            if (result.Count > 0 && result.SelectMany(i => new[] { collision.Triangles[i].V1, collision.Triangles[i].V2, collision.Triangles[i].V3 })
                .All(i => { var p = collision.Vertices[i]; return terrainPositions.Contains((p.X, p.Y, p.Z)); }))
                throw new InvalidOperationException("This legacy model overlaps the original terrain exactly. Its collision ownership cannot be determined safely.");
            // The counts are rebuilt from the narrowed result so that the uniqueness check below
            // sees only the kept triangles.
            matchedCounts = result.Select(i => { var t = collision.Triangles[i]; return TriangleKey(new[] { t.V1, t.V2, t.V3 }.Select(v => { var p = collision.Vertices[v]; return (p.X, p.Y, p.Z); })); })
                .GroupBy(k => k).ToDictionary(g => g.Key, g => g.Count());
        }
        // A partial match means another mesh overlaps or the collision was edited. Next, a
        // recorded range demands the full count even when nothing matched.
        if (result.Count != 0 && result.Count != model.Triangles.Count)
            throw new InvalidOperationException($"Collision overlaps another mesh or has been edited separately ({result.Count} matching triangles for {model.Triangles.Count} visual triangles). Resolve the overlapping collision before moving this model.");
        if (start.HasValue && result.Count != model.Triangles.Count) throw new InvalidDataException("Imported collision no longer matches this model.");
        if (result.Count > 0 && keys.Any(k => matchedCounts.GetValueOrDefault(k.Key) != k.Value)) throw new InvalidDataException("Imported collision triangles no longer match this model uniquely.");
        return result;
    }

    /// <summary>
    /// Order matters here. The new source block is staged first, and ownership is then found from
    /// the old geometry, because the collision file still holds the old positions. Only after that
    /// are the collision vertices moved.
    /// </summary>
    public static void Save(ImportedModelEntry entry, string geoPath, string collisionPath, EditableGeometry oldGeometry, EditableGeometry geometry, string root) {
        LevelMeshCreation.Validate(geometry);
        var source = File.ReadAllText(entry.ModelPath); var geo = File.ReadAllText(geoPath);
        var result = ImportedMeshWriter.Build(entry.ModelPath, root, geometry, entry.Symbol);
        var collisionComment = Regex.Match(source, @"/\* Imported collision: " + Regex.Escape(entry.Symbol) + @" (?:none|\d+ \d+) \*/").Value;
        // The existing collision marker is carried onto the line after the geometry marker, so the
        // recorded range survives the rewrite.
        var sourceBlock = result.Source.Replace("/* Imported level geometry: " + entry.Symbol + " */", "/* Imported level geometry: " + entry.Symbol + " */\n" + collisionComment);
        var first = Regex.Match(source, @"/\* Imported level geometry: " + Regex.Escape(entry.Symbol) + @" \*/");
        // The replaced span runs from the geometry marker to the end of the last display list for
        // this symbol, and each list ends at the first line beginning with "};".
        var lastList = Regex.Matches(source, @"const\s+Gfx\s+" + Regex.Escape(entry.Symbol) + @"_m\d+\[\]\s*=\s*\{[\s\S]*?\n\};").LastOrDefault() ?? throw new InvalidDataException("Imported display lists are missing.");
        if (!first.Success || lastList.Index < first.Index) throw new InvalidDataException("Imported model source is incomplete.");
        var assets = new Dictionary<string, byte[]>(result.Assets);
        // Text before the marker and after that last list is kept as it is.
        assets[entry.ModelPath] = Encoding.UTF8.GetBytes(source[..first.Index] + sourceBlock + source[(lastList.Index + lastList.Length)..]);
        foreach (var (ownerName, graphName) in result.Lists) {
            // Each owner's GEO_DISPLAY_LIST node keeps its second argument and takes the builder's
            // name as its first. A missing node aborts before anything is written.
            var owner = "GEO_DISPLAY_LIST\\(\\s*\\w+\\s*,\\s*" + Regex.Escape(ownerName) + "\\s*\\)";
            if (!Regex.IsMatch(geo, owner)) throw new InvalidDataException("Imported geometry node is missing: " + ownerName);
            geo = Regex.Replace(geo, owner, $"GEO_DISPLAY_LIST({graphName}, {ownerName})");
        }
        assets[geoPath] = Encoding.UTF8.GetBytes(geo);
        var collision = new CollisionParser().ParseCollisionFile(collisionPath, "", "nonpersistent") ?? throw new InvalidDataException("Unable to read collision.");
        var triangles = CollisionTriangles(oldGeometry, collision, entry);
        // A mesh with no collision of its own is marked none, so later calls return an empty set
        // without matching.
        if (triangles.Count == 0 && collisionComment.Length == 0) {
            collisionComment = "/* Imported collision: " + entry.Symbol + " none */";
            sourceBlock = result.Source.Replace("/* Imported level geometry: " + entry.Symbol + " */", "/* Imported level geometry: " + entry.Symbol + " */\n" + collisionComment);
            assets[entry.ModelPath] = Encoding.UTF8.GetBytes(source[..first.Index] + sourceBlock + source[(lastList.Index + lastList.Length)..]);
        }
        if (triangles.Count > 0) {
            var selected = triangles.SelectMany(i => new[] { collision.Triangles[i].V1, collision.Triangles[i].V2, collision.Triangles[i].V3 }).ToHashSet();
            if (collisionComment.Length == 0) {
                // The first recorded range spans from the lowest to the highest selected vertex,
                // so vertices 40 to 55 give "40 16".
                collisionComment = $"/* Imported collision: {entry.Symbol} {selected.Min()} {selected.Max() - selected.Min() + 1} */";
                sourceBlock = result.Source.Replace("/* Imported level geometry: " + entry.Symbol + " */", "/* Imported level geometry: " + entry.Symbol + " */\n" + collisionComment);
                assets[entry.ModelPath] = Encoding.UTF8.GetBytes(source[..first.Index] + sourceBlock + source[(lastList.Index + lastList.Length)..]);
            }
            // If an unselected triangle uses a selected vertex, moving that vertex would also
            // distort the other mesh.
            if (collision.Triangles.Where((t, i) => !triangles.Contains(i))
                .Any(t => selected.Contains(t.V1) || selected.Contains(t.V2) || selected.Contains(t.V3)))
                throw new InvalidOperationException("This model shares collision vertices with another mesh. Split its collision before moving it.");
            if (oldGeometry.Vertices.Count != geometry.Vertices.Count) throw new InvalidDataException("Moving a model must preserve its vertex count.");
            // Each old rounded position maps to the rounded new position of the first vertex
            // sharing it, and the equal vertex counts pair old and new vertices by index. Every
            // selected vertex lies on a matched triangle whose key came from these rounded
            // positions, so the lookup finds it.
            var positions = Enumerable.Range(0, oldGeometry.Vertices.Count).GroupBy(i => Position(oldGeometry.Vertices[i]))
                .ToDictionary(g => g.Key, g => Position(geometry.Vertices[g.First()]));
            foreach (int i in selected) {
                var p = collision.Vertices[i]; var moved = positions[(p.X, p.Y, p.Z)];
                // The largest absolute coordinate is tested, and the first vertex beyond ±32500
                // throws before any collision is staged.
                if (Math.Max(Math.Abs(moved.X), Math.Max(Math.Abs(moved.Y), Math.Abs(moved.Z))) > 32500)
                    throw new ArgumentException("Collision placement must stay within ±32500 level units.");
                (p.X, p.Y, p.Z) = moved;
            }
            // The rewritten collision source is staged together with the model and geo files.
            foreach (var item in CollisionSourceWriter.Stage(collisionPath, collision)) assets[item.Key] = item.Value;
        }
        // The current bytes of each touched file, or null for a file not yet on disk, are passed
        // to the commit along with the new contents.
        var originals = assets.Keys.ToDictionary(p => p, p => File.Exists(p) ? File.ReadAllBytes(p) : null);
        SourceFileTransaction.Commit(assets, originals);
    }
}
