/*
 * Edits a level's visual mesh and optional collision mesh in memory, then writes the changes back
 * into the C sources they were parsed from. The constructor maps each parsed Vtx array and Gfx
 * display list to its source file, remembers each file's bytes, and loads the textures that can be
 * painted. A move goes through BeginMove or BeginCollisionMove, then repeated PreviewMove calls,
 * then an optional CancelMove, while PaintFace and PaintCollisionSurface record material changes.
 * Edits build up in dictionaries keyed by source vertex or triangle command. Save rebuilds each
 * affected file from the text read at construction plus all of those edits, then commits the files
 * together against their remembered bytes.
 */
using System.Text;
using System.Text.RegularExpressions;
using Sm64DecompLevelViewer.Models;
using OpenTK.Mathematics;
using Sm64DecompLevelViewer.Services;
using StbImageSharp;

namespace Sm64DecompLevelViewer.Services;

public sealed class MeshEditSession
{
    /// <summary>
    /// Stays null when no collision was loaded, which keeps Save from staging collision files.
    /// </summary>
    private string? collisionSourcePath;
    /// <summary>
    /// Set only by collision edits, restored by CancelMove and cleared by Save, so a purely visual
    /// edit never rewrites collision files.
    /// </summary>
    private bool collisionDirty;
    /// <summary>
    /// Live vertices grouped by the source entry they came from. One array entry can appear several
    /// times in the scene, each copy with its own SourceTransform, and SetPosition and
    /// MapUntexturedFace update every copy through this map.
    /// </summary>
    private readonly Dictionary<(string Array, int Index), ModelVertex[]> instances;

    public CollisionMesh? Collision { get; private set; }
    public CollisionSurfacePolicy? SurfacePolicy { get; private set; }

    /// <summary>
    /// Does nothing unless collision data, a path and an existing file are all given, so Collision
    /// and SurfacePolicy stay null otherwise. The collision file and any room.inc.c or rooms.inc.c
    /// beside it are snapshotted into expected, so Save can check them before writing.
    /// </summary>
    private void InitializeCollision(CollisionMesh? collision, string? path)
    {
        if (collision == null || path == null || !File.Exists(path)) return;
        Collision = collision;
        collisionSourcePath = path;
        SurfacePolicy = CollisionSurfacePolicy.ForPath(path);
        foreach (string candidate in new[] { path,
            Path.Combine(Path.GetDirectoryName(path)!, "room.inc.c"), Path.Combine(Path.GetDirectoryName(path)!, "rooms.inc.c") })
            if (File.Exists(candidate)) expected[candidate] = File.ReadAllBytes(candidate);
    }

    private Vector3 VisualPosition(int i) => new(Vertices[i].X, Vertices[i].Y, Vertices[i].Z);

    /// <summary>
    /// Matching between collision and visual vertices relies on exact equality of these vectors.
    /// </summary>
    public Vector3 CollisionPosition(int i) => new(Collision!.Vertices[i].X, Collision.Vertices[i].Y, Collision.Vertices[i].Z);

    private void SetCollisionPosition(int i, Vector3 p)
    {
        var v = Collision!.Vertices[i];
        // Truncates toward zero; PreviewMove rounds before calling, so the cast only drops a zero
        // fraction.
        v.X = (int)p.X; v.Y = (int)p.Y; v.Z = (int)p.Z;
    }

    public Move BeginCollisionMove(IEnumerable<int> selected, GeometryEditTarget target = GeometryEditTarget.CollisionOnly)
    {
        lock (sync)
        {
            if (Collision == null) throw new InvalidDataException("no collision data is loaded");
            var solids = selected.ToArray();
            var points = solids.Select(CollisionPosition).ToHashSet();
            // With the enum's default value as target, every visual vertex at exactly the same
            // position as a selected collision vertex moves too; any other target moves collision
            // vertices only.
            int[] visual = target == default(GeometryEditTarget)
                ? Enumerable.Range(0, Vertices.Length)
                    .Where(i => points.Contains(VisualPosition(i))).ToArray()
                : [];
            return BeginGeometryMove(visual, solids);
        }
    }

    /// <summary>
    /// Flood-fills the flat collision region around a triangle, repeating full passes over all
    /// triangles until a pass adds no new point, so the order of triangles does not matter.
    /// </summary>
    public int[] CollisionFaceVertices(int triangle)
    {
        if (Collision == null) return [];
        var selected = Collision.Triangles[triangle];
        var first = CollisionPosition(selected.V1); var second = CollisionPosition(selected.V2); var third = CollisionPosition(selected.V3);
        var face = Vector3.Cross(second - first, third - first);
        // A degenerate seed (squared cross-product length under 0.0001) has no usable plane, so
        // only its own three corners are returned.
        if (face.LengthSquared < 0.0001f) return [selected.V1, selected.V2, selected.V3];
        face = Vector3.Normalize(face);
        HashSet<Vector3> points = [first, second, third];
        bool grew;
        do
        {
            grew = false;
            foreach (var triangle_ in Collision.Triangles)
            {
                var corners = new[] { CollisionPosition(triangle_.V1), CollisionPosition(triangle_.V2), CollisionPosition(triangle_.V3) };
                // Two already collected corner positions mean a shared edge or welded corners. For
                // example, the second half of a quad shares its diagonal with the first half and
                // joins in the first pass.
                if (corners.Count(points.Contains) < 2) continue;
                var normal = Vector3.Cross(corners[1] - corners[0], corners[2] - corners[0]);
                // The unit normal must match the seed's with a dot product of at least 0.9999, and
                // the first corner must lie within 0.01 of the seed plane. A back-to-back face
                // with a flipped normal (dot product −1) is therefore left out.
                if (normal.LengthSquared < 0.0001f || Vector3.Dot(Vector3.Normalize(normal), face) < 0.9999f || MathF.Abs(Vector3.Dot(corners[0] - first, face)) > 0.01f) continue;
                foreach (var corner in corners) grew |= points.Add(corner);
            }
        } while (grew);
        // Returns every collision vertex sitting on a collected position, including duplicates
        // that the collected triangles do not reference.
        return Enumerable.Range(0, Collision.Vertices.Count).Where(i => points.Contains(CollisionPosition(i))).ToArray();
    }

    public int[] WeldedCollisionVertex(int i)
    {
        var point = CollisionPosition(i);
        // Exact position match, so the result always contains i itself.
        return Enumerable.Range(0, Collision!.Vertices.Count).Where(v => CollisionPosition(v) == point).ToArray();
    }

    /// <summary>
    /// Validation runs before any change, so a rejected surface or force leaves the triangle
    /// untouched. Returns false, without marking anything dirty, when the triangle already has this
    /// surface and parameter.
    /// </summary>
    public bool PaintCollisionSurface(int triangle, string surface, int? force)
    {
        lock (sync)
        {
            if (Collision == null || SurfacePolicy == null) throw new InvalidDataException("no collision is loaded");
            SurfacePolicy.Validate(surface, force);
            var selected = Collision.Triangles[triangle];
            if (selected.SurfaceType == surface && selected.SpecialParam == force) return false;
            selected.SurfaceType = surface; selected.SpecialParam = force; selected.RawSpecialParam = null;
            collisionDirty = IsDirty = true;
            return true;
        }
    }

    /// <summary>
    /// Flattened across sub-meshes when there are any. The arrays are new, but they hold the
    /// scene's own vertex and triangle objects, so edits made here change the scene.
    /// </summary>
    public ModelVertex[] Vertices { get; }
    public ModelTriangle[] Triangles { get; }
    public VisualMesh Scene { get; }
    /// <summary>
    /// Sorted by symbol and copied into a new array on every read.
    /// </summary>
    public IReadOnlyList<MeshPaintTexture> Textures => textures.Values.OrderBy(t => t.Symbol).ToArray();
    public bool IsDirty { get; private set; }
    private readonly object sync = new();
    /// <summary>
    /// Map each vertex array name and display list name to the parsed file that holds it; a name
    /// found in two files makes the constructor throw.
    /// </summary>
    private readonly Dictionary<string, Source> arrays = [], lists = [];
    /// <summary>
    /// Bytes each file had when read, keyed case-insensitively by path; Save commits against these,
    /// then replaces them with what it wrote.
    /// </summary>
    private readonly Dictionary<string, byte[]> expected = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Edited positions in source-array space, not scene space; any entry here makes Save rewrite
    /// that vertex.
    /// </summary>
    private readonly Dictionary<(string Array, int Index), Vector3> positions = [];
    /// <summary>
    /// Generated texture coordinates per source vertex, written by MapUntexturedFace and saved the
    /// same way as positions.
    /// </summary>
    private readonly Dictionary<(string Array, int Index), (int S, int T)> uvs = [];
    /// <summary>
    /// One paint per triangle command part, where part 0 or 1 selects the half of a gsSP2Triangles.
    /// </summary>
    private readonly Dictionary<(string List, int Command, int Part), Paint> paints = [];
    private readonly Dictionary<string, MeshPaintTexture> textures = [];
    /// <summary>
    /// Restore text for triangle commands drawn with a shade combine mode and texturing off, keyed
    /// by list name and triangle command number.
    /// </summary>
    private readonly Dictionary<(string List, int Command), string> shadeStates = [];
    /// <summary>
    /// Rebuilt declaration line for each texture array symbol, inserted above display lists that
    /// start using that texture.
    /// </summary>
    private readonly Dictionary<string, string> textureDeclarations = [];

    public MeshEditSession(VisualMesh scene, string projectRoot, IEnumerable<string>? sourceFiles = null, CollisionMesh? collision = null, string? collisionPath = null)
    {
        Scene = scene;
        InitializeCollision(collision, collisionPath);
        Vertices = scene.SubMeshes.Count == 0 ? scene.Vertices.ToArray() :
            scene.SubMeshes.SelectMany(s => s.Vertices).ToArray();
        Triangles = scene.SubMeshes.Count == 0 ? scene.Triangles.ToArray() :
            scene.SubMeshes.SelectMany(s => s.Triangles).ToArray();
        // With no file list, every .c file under the level directory is scanned.
        foreach (var file in sourceFiles ?? Directory.GetFiles(scene.LevelDirectory, "*.c", SearchOption.AllDirectories))
        {
            // Decoded as UTF-8 and read with offsets preserved, so match positions in text line up
            // with positions in the stored decoded text that Save edits later.
            var bytes = File.ReadAllBytes(file); var preprocessed = Encoding.UTF8.GetString(bytes);
            var text = ActorSourceReader.Read(file, null, preserveOffsets: true, sourceText: preprocessed);
            // Runs for every file, before the Vtx/Gfx filter. For example, "static const Texture
            // t[] =" is recorded as "static const Texture t[];", and the same line without static
            // as "extern const Texture t[];".
            foreach (Match m in Regex.Matches(text, @"\b(static\s+)?const\s+(Texture|u8|u16|u32|u64)\s+(\w+)\s*\[\]\s*=")) textureDeclarations[m.Groups[3].Value] = (m.Groups[1].Success ? "static " : "extern ") + "const " + m.Groups[2].Value + " " + m.Groups[3].Value + "[];";
            // Only files that define a Vtx or Gfx array become sources and have their bytes
            // remembered.
            if (!Regex.IsMatch(text, @"\b(Vtx|Gfx)\s+\w+\s*\[")) continue;
            var source = new Source(file, preprocessed, new ModelParser().ParseVertexArrays(text));
            expected[file] = bytes;
            foreach (var name in source.Arrays.Keys) if (!arrays.TryAdd(name, source)) throw new InvalidDataException("ambiguous vertex source: " + name);
            foreach (Match m in Regex.Matches(text, @"\bGfx\s+(\w+)\s*\[\]\s*=\s*\{"))
            {
                var name = m.Groups[1].Value;
                if (!lists.TryAdd(name, source)) throw new InvalidDataException("ambiguous display list: " + name);
                // The list body runs up to the first closing brace. n counts triangle commands
                // only, so it matches the command number Save gets by reading just the triangle
                // calls.
                var start = m.Index + m.Length; var end = text.IndexOf('}', start); int n = 0; string? cc = null, tile = null;
                foreach (var call in CSourceCalls.Read(text[start..end], name => name.StartsWith("gs")))
                {
                    // After a call or branch to another list, the tracked combine and texture
                    // state is forgotten, so only state set later in this list counts.
                    if (call.Name is "gsSPDisplayList" or "gsSPBranchList") { cc = tile = null; }
                    if (call.Name == "gsDPSetCombineMode") cc = call.Text(text[start..end]);
                    if (call.Name == "gsSPTexture") tile = call.Text(text[start..end]);
                    if (call.Name is "gsSP1Triangle" or "gsSP2Triangles")
                    {
                        // Restore text is a pipe sync followed by the latest combine mode and
                        // gsSPTexture commands, copied verbatim.
                        if (cc?.Contains("G_CC_SHADE", StringComparison.Ordinal) == true && tile?.Contains("G_OFF", StringComparison.Ordinal) == true)
                            shadeStates[(name, n)] = "gsDPPipeSync(),\n    " + cc + ",\n    " + tile;
                        n++;
                    }
                }
            }
        }
        // Vertices without a source array are left out, and BeginGeometryMove rejects them.
        instances = Vertices.Where(v => v.SourceArrayName != null)
            .GroupBy(v => (v.SourceArrayName!, v.SourceArrayIndex)).ToDictionary(g => g.Key, g => g.ToArray());
        foreach (var file in scene.TexturePaths)
        {
            var path = Path.Combine(projectRoot, file.Value); var extension = Regex.Match(path, @"\.(rgba16|ia16|ia8|ia4|i8|i4)\.png$", RegexOptions.IgnoreCase);
            if (!extension.Success || !File.Exists(path)) continue;
            var image = ImageResult.FromMemory(File.ReadAllBytes(path), ColorComponents.RedGreenBlueAlpha);
            var format = extension.Groups[1].Value.ToLowerInvariant();
            // The digits give bits per texel; for example, rgba16 gives 16 and ia4 gives 4.
            int bits = int.Parse(Regex.Match(format, @"\d+").Value);
            // Each side must be a power of two (x & (x − 1) is zero) and the raw data must fit in
            // 4096 bytes. A 32×32 rgba16 image is 2048 bytes and accepted; a 64×64 rgba16 image is
            // 8192 bytes and skipped.
            if (image.Width > 0 && image.Height > 0 && (image.Width & image.Width - 1) == 0 &&
                (image.Height & image.Height - 1) == 0 &&
                image.Width * image.Height * bits / 8 <= 4096)
                textures[file.Key] = new MeshPaintTexture(file.Key, path, image.Width, image.Height,
                    format.StartsWith("rgba") ? "G_IM_FMT_RGBA" : format.StartsWith("ia") ? "G_IM_FMT_IA" : "G_IM_FMT_I", bits + "b");
        }
    }

    /// <summary>
    /// Finds the flat region around a visual triangle by breadth-first search over shared edges,
    /// using the same facing and plane tolerances as CollisionFaceVertices. Edges are keyed by
    /// corner positions rather than indices, so triangles built on separate but welded vertices
    /// still connect.
    /// </summary>
    public int[] FaceVertices(int triangle)
    {
        Vector3 P(int i) => new(Vertices[i].X, Vertices[i].Y, Vertices[i].Z);
        int[] V(int i) => new[] { Triangles[i].V1, Triangles[i].V2, Triangles[i].V3 };
        var seed = V(triangle).Select(P).ToArray();
        var seedNormal = Vector3.Cross(seed[1] - seed[0], seed[2] - seed[0]);
        if (seedNormal.LengthSquared < 0.0001f) return V(triangle);
        seedNormal = Vector3.Normalize(seedNormal);
        var edges = new Dictionary<(Vector3 A, Vector3 B), List<int>>();
        var candidates = new Dictionary<int, Vector3[]>();
        for (int i = 0; i < Triangles.Length; i++)
        {
            var corners = V(i).Select(P).ToArray();
            var normal = Vector3.Cross(corners[1] - corners[0], corners[2] - corners[0]);
            if (normal.LengthSquared < 0.0001f || Vector3.Dot(Vector3.Normalize(normal), seedNormal) < 0.9999f ||
                MathF.Abs(Vector3.Dot(corners[0] - seed[0], seedNormal)) > 0.01f) continue;
            candidates[i] = corners;
            for (int e = 0; e < 3; e++)
            {
                // Stored in winding order; the search looks up both directions, so neighbours
                // wound either way are found.
                var edge = (corners[e], corners[(e + 1) % 3]);
                if (!edges.TryGetValue(edge, out var faces)) edges[edge] = faces = [];
                faces.Add(i);
            }
        }
        var affected = new HashSet<int> { triangle };
        var pending = new Queue<int>(); pending.Enqueue(triangle);
        // The seed always passes its own test (dot product 1, distance 0), so candidates[current]
        // exists for every dequeued triangle.
        while (pending.TryDequeue(out var current))
            for (int e = 0; e < 3; e++)
                foreach (var edge in new[] { (candidates[current][e], candidates[current][(e + 1) % 3]),
                    (candidates[current][(e + 1) % 3], candidates[current][e]) })
                    if (edges.TryGetValue(edge, out var faces)) foreach (var face in faces) if (affected.Add(face)) pending.Enqueue(face);
        var points = affected.SelectMany(i => candidates[i]).ToHashSet();
        // Returns all vertices at the region's positions, so welded duplicates belonging to other
        // triangles move with it.
        return Enumerable.Range(0, Vertices.Length).Where(i => points.Contains(P(i))).ToArray();
    }

    public int[] WeldedVertex(int index)
    {
        var v = Vertices[index];
        // Exact integer-position match against every vertex; the result contains index itself.
        return Enumerable.Range(0, Vertices.Length).Where(i => Vertices[i].X == v.X && Vertices[i].Y == v.Y && Vertices[i].Z == v.Z).ToArray();
    }

    /// <summary>
    /// Unless the target is MeshOnly, collision vertices at exactly the selected positions join the
    /// move. The default target requires at least one of them, and CollisionOnly moves them without
    /// the visual vertices.
    /// </summary>
    public Move BeginMove(IEnumerable<int> selected, GeometryEditTarget target = GeometryEditTarget.MeshOnly)
    {
        lock (sync)
        {
            var visual = selected.ToArray();
            var points = visual.Select(i => VisualPosition(i)).ToHashSet();
            int[] solids = target != GeometryEditTarget.MeshOnly && Collision != null
                ? Enumerable.Range(0, Collision.Vertices.Count).Where(i => points.Contains(CollisionPosition(i))).ToArray()
                : [];
            if (target == default(GeometryEditTarget) && solids.Length == 0)
                throw new InvalidDataException("no matching collision vertices at this selection; choose mesh only or select a shared corner");
            return BeginGeometryMove(target == GeometryEditTarget.CollisionOnly ? [] : visual, solids);
        }
    }

    /// <summary>
    /// Snapshots everything that previews and cancelling need: both dirty flags, and for each
    /// source vertex its start position, whether an unsaved edit already existed, and its
    /// transform. The start position is the unsaved edit if one exists, else the parsed source
    /// value. Any vertex without a valid source entry aborts the whole move before anything
    /// changes.
    /// </summary>
    private Move BeginGeometryMove(IEnumerable<int> selected, IEnumerable<int> collisionSelected)
    {
        lock (sync)
        {
            var move = new Move { WasDirty = IsDirty, WasCollisionDirty = collisionDirty };
            foreach (int i in selected)
            {
                var v = Vertices[i];
                if (v.SourceArrayName == null || !arrays.TryGetValue(v.SourceArrayName, out var source) ||
                    v.SourceArrayIndex < 0 || v.SourceArrayIndex >= source.Arrays[v.SourceArrayName].Count)
                    throw new InvalidDataException("this vertex has no editable source");
                var key = (v.SourceArrayName, v.SourceArrayIndex);
                // When several selected copies share one source vertex, the first copy's transform
                // is used to convert deltas.
                move.Transforms.TryAdd(key, v.SourceTransform);
                var c = source.Arrays[key.Item1][key.Item2];
                move.Starts[key] = positions.TryGetValue(key, out var existing) ? existing :
                    new Vector3(c.X, c.Y, c.Z);
                move.Previous[key] = positions.TryGetValue(key, out existing) ? existing : null;
            }
            foreach (int i in collisionSelected) move.CollisionStarts[i] = CollisionPosition(i);
            return move;
        }
    }

    /// <summary>
    /// worldDelta is the total offset from the move's start, not an increment, because it is added
    /// to the snapshot each time. Repeated calls replace the previous preview. All positions are
    /// computed and range-checked before any is applied, so a false return leaves the last preview
    /// in place.
    /// </summary>
    public bool PreviewMove(Move move, Vector3 worldDelta)
    {
        lock (sync)
        {
            var next = new Dictionary<(string, int), Vector3>();
            foreach (var start in move.Starts)
            {
                var transform = move.Transforms[start.Key];
                if (MathF.Abs(transform.Determinant) < 0.000001f) return false;
                // Maps the delta into source space through the inverse transform, ignoring
                // translation, then rounds it. For example, with X scaled by 2, a world delta of
                // (10, 0, 0) moves the source vertex by 5. A near-zero determinant has no usable
                // inverse, so the preview is refused.
                var delta = Vector3.TransformVector(worldDelta, Matrix4.Invert(transform));
                var position = start.Value + new Vector3(MathF.Round(delta.X), MathF.Round(delta.Y), MathF.Round(delta.Z));
                // Source coordinates must stay within the signed 16-bit range.
                if (!float.IsFinite(position.X + position.Y + position.Z) || position.X < short.MinValue || position.X > short.MaxValue ||
                    position.Y < short.MinValue || position.Y > short.MaxValue || position.Z < short.MinValue || position.Z > short.MaxValue) return false;
                next[start.Key] = position;
            }
            var nextCollision = new Dictionary<int, Vector3>();
            foreach (var start in move.CollisionStarts)
            {
                // Collision vertices take the rounded world delta directly, and their lower bound
                // is one above short.MinValue.
                var position = start.Value + new Vector3(MathF.Round(worldDelta.X), MathF.Round(worldDelta.Y), MathF.Round(worldDelta.Z));
                if (!float.IsFinite(position.X + position.Y + position.Z) || position.X < short.MinValue + 1 || position.X > short.MaxValue ||
                    position.Y < short.MinValue + 1 || position.Y > short.MaxValue || position.Z < short.MinValue + 1 || position.Z > short.MaxValue) return false;
                nextCollision[start.Key] = position;
            }
            foreach (var item in next) SetPosition(item.Key, item.Value);
            foreach (var item in nextCollision) SetCollisionPosition(item.Key, item.Value);
            if (nextCollision.Count > 0) collisionDirty = true;
            IsDirty = true;
            return true;
        }
    }

    /// <summary>
    /// Restores every start position and both dirty flags from the snapshot.
    /// </summary>
    public void CancelMove(Move move)
    {
        lock (sync)
        {
            foreach (var start in move.Starts)
            {
                SetPosition(start.Key, start.Value);
                // SetPosition has just re-added the key, so vertices with no edit before the move
                // are dropped again and Save does not rewrite them.
                if (move.Previous[start.Key] == null) positions.Remove(start.Key);
            }
            IsDirty = move.WasDirty;
            foreach (var start in move.CollisionStarts) SetCollisionPosition(start.Key, start.Value);
            collisionDirty = move.WasCollisionDirty;
        }
    }

    /// <summary>
    /// Records the source-space position, then recomputes each live copy by applying that copy's
    /// SourceTransform and rounding. The rest position is overwritten as well.
    /// </summary>
    private void SetPosition((string Array, int Index) key, Vector3 position)
    {
        positions[key] = position;
        foreach (var v in instances[key])
        {
            var local = Vector3.TransformPosition(position, v.SourceTransform);
            v.X = v.RestX = (int)MathF.Round(local.X); v.Y = v.RestY = (int)MathF.Round(local.Y); v.Z = v.RestZ = (int)MathF.Round(local.Z);
        }
    }

    public bool PaintFace(int index, string texture)
    {
        lock (sync)
        {
            var face = Triangles[index];
            if (face.SourceDisplayList == null || face.SourceCommandIndex < 0 || !lists.ContainsKey(face.SourceDisplayList)) throw new InvalidDataException("this face has no editable display-list source");
            if (!textures.ContainsKey(texture)) throw new InvalidDataException("select a supported level texture");
            var key = (face.SourceDisplayList, face.SourceCommandIndex, face.SourceTrianglePart);
            string? original, restore;
            // A repeat paint reuses the first paint's original material and restore text, so Save
            // still restores what the source had.
            if (paints.TryGetValue(key, out var existing))
            {
                // The first paint keeps the original material, even after repeated edits.
                original = existing.Original; restore = existing.RestoreState;
            }
            else
            {
                original = face.TextureName; restore = null;
                // A face without a loaded paintable texture can be painted only if its command has
                // recorded shade restore text. Its inherited source image, if any, must be a
                // loaded texture so Save can reload it.
                if (original == null || !textures.ContainsKey(original))
                {
                    if (!shadeStates.TryGetValue((key.Item1, key.Item2), out restore)) throw new InvalidDataException("this material cannot be painted while preserving its custom texture state");
                    original = face.SourceTextureImage;
                    if (original != null && !textures.ContainsKey(original)) throw new InvalidDataException("the inherited texture format cannot be restored safely");
                }
            }
            // Returns false with no change when the face already shows this texture.
            if (face.TextureName == texture) return false;
            // Faces that were untextured get generated texture coordinates.
            if (restore != null) MapUntexturedFace(face, textures[texture]);
            paints[key] = new Paint(face, original, texture, restore);
            // Every triangle from the same command part, such as other placements of the same
            // list, takes the new texture name.
            foreach (var sibling in Triangles.Where(f => f.SourceDisplayList == key.Item1 && f.SourceCommandIndex == key.Item2 && f.SourceTrianglePart == key.Item3)) sibling.TextureName = texture;
            IsDirty = true;
            return true;
        }
    }

    /// <summary>
    /// Leaves coordinates alone unless every corner has a source entry whose S and T are both zero.
    /// Otherwise it projects the triangle and stretches its bounding box over the texture.
    /// </summary>
    private void MapUntexturedFace(ModelTriangle face, MeshPaintTexture texture)
    {
        var corners = new[] { face.V1, face.V2, face.V3 };
        if (corners.Any(i => Vertices[i].SourceArrayName == null || !arrays.TryGetValue(Vertices[i].SourceArrayName!, out var source) ||
            source.Arrays[Vertices[i].SourceArrayName!][Vertices[i].SourceArrayIndex].S != 0 ||
            source.Arrays[Vertices[i].SourceArrayName!][Vertices[i].SourceArrayIndex].T != 0)) return;
        var points = corners.Select(i => new Vector3(Vertices[i].X, Vertices[i].Y, Vertices[i].Z)).ToArray();
        var normal = Vector3.Cross(points[1] - points[0], points[2] - points[0]);
        // Drops the axis where the normal is largest: X projects to (Z, Y), Y to (X, Z), and Z to
        // (X, Y).
        int drop = Math.Abs(normal.X) > Math.Abs(normal.Y) && Math.Abs(normal.X) > Math.Abs(normal.Z) ? 0 : Math.Abs(normal.Y) > Math.Abs(normal.Z) ? 1 : 2;
        var flat = points.Select(v => drop == 0 ? new Vector2(v.Z, v.Y) : drop == 1 ? new Vector2(v.X, v.Z) : new Vector2(v.X, v.Y)).ToArray();
        var min = flat.Aggregate(Vector2.ComponentMin); var max = flat.Aggregate(Vector2.ComponentMax);
        var next = new Dictionary<(string, int), (int S, int T)>();
        for (int i = 0; i < corners.Length; i++)
        {
            var vertex = Vertices[corners[i]]; if (vertex.SourceArrayName == null || MathF.Abs(vertex.SourceUvScale.X) < .00001f || MathF.Abs(vertex.SourceUvScale.Y) < .00001f) continue;
            // Each extent is at least 1, so a zero-width side never divides by zero.
            var u = (flat[i] - min) / Vector2.ComponentMax(max - min, Vector2.One);
            // For example, with a 32-wide texture, UV scale 1 and u = 1, s = 31 × 32 = 992; a
            // corner at u = 0 gets 0.
            int s = (int)MathF.Round(u.X * (texture.Width - 1) * 32 / vertex.SourceUvScale.X), t = (int)MathF.Round(u.Y * (texture.Height - 1) * 32 / vertex.SourceUvScale.Y);
            if (s < short.MinValue || s > short.MaxValue || t < short.MinValue || t > short.MaxValue) throw new InvalidDataException("texture coordinates exceed the source limits");
            var key = (vertex.SourceArrayName!, vertex.SourceArrayIndex); next[key] = (s, t);
        }
        // Stored in source units, then written to each live copy multiplied by that copy's UV
        // scale.
        foreach (var item in next) { uvs[item.Key] = item.Value; foreach (var live in instances[item.Key]) { live.S = (int)(item.Value.S * live.SourceUvScale.X); live.T = (int)(item.Value.T * live.SourceUvScale.Y); } }
    }

    public void Save()
    {
        lock (sync)
        {
            // Each save starts again from the text read at construction and reapplies every
            // recorded paint and vertex edit, which is why those dictionaries are kept after
            // saving.
            if (!IsDirty) return;
            var stagedText = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var list in paints.GroupBy(p => lists[p.Key.List].Path))
            {
                var source = lists[list.First().Key.List]; string text = source.Text;
                var replacements = new List<(int Start, int End, string Text)>();
                foreach (var group in list.GroupBy(p => p.Key.List))
                {
                    // Replacements are applied only after all lists in the file are read, so text
                    // is still unchanged here and the preserved offsets of active map straight
                    // onto it.
                    var active = ActorSourceReader.Read(source.Path, null, preserveOffsets: true, sourceText: text);
                    var open = Regex.Match(active, @"\bGfx\s+" + Regex.Escape(group.Key) + @"\[\]\s*=\s*\{");
                    if (!open.Success) throw new InvalidDataException("display list source changed");
                    int start = open.Index + open.Length, end = active.IndexOf('}', start);
                    // Reading only triangle calls makes the command number index the same command
                    // the constructor counted.
                    var calls = CSourceCalls.Read(active[start..end], name => name is "gsSP1Triangle" or "gsSP2Triangles");
                    foreach (var command in group.GroupBy(p => p.Key.Command))
                    {
                        var call = calls[command.Key]; var paints_ = command.ToDictionary(p => p.Key.Part, p => p.Value);
                        var sb = new StringBuilder();
                        // A gsSP2Triangles is split into two gsSP1Triangle commands so each half
                        // can carry its own material: arguments 0 to 3 go to the first half, 4 to
                        // 7 to the second.
                        for (int i = 0; i < (call.Name == "gsSP2Triangles" ? 2 : 1); i++)
                        {
                            Paint? paint; paints_.TryGetValue(i, out paint);
                            if (paint != null)
                            {
                                // Before the triangle comes the texture load; for a face that was
                                // untextured, a modulating combine mode and texturing turned on
                                // follow it.
                                sb.Append(textures[paint.Texture].Load(paint.Triangle.TextureAddressS, paint.Triangle.TextureAddressT));
                                if (paint.RestoreState != null) sb.Append("gsDPSetCombineMode(G_CC_MODULATEIA, G_CC_MODULATEIA),\n    gsSPTexture(0xFFFF, 0xFFFF, 0, G_TX_RENDERTILE, G_ON),\n    ");
                            }
                            sb.Append("gsSP1Triangle(" + string.Join(", ", Enumerable.Range(i * 4, 4).Select(j => call.Argument(active[start..end], j))) + ")");
                            if (paint != null)
                            {
                                // After the triangle comes the face's own restore text, or else a
                                // reload of the original texture, then any shade restore text,
                                // with the trailing comma trimmed.
                                string restore = paint.Triangle.SourceTextureRestore ?? (paint.Original == null ? "" : textures[paint.Original].Load(paint.Triangle.TextureAddressS, paint.Triangle.TextureAddressT));
                                if (paint.RestoreState != null) restore += paint.RestoreState;
                                if (restore.Length > 0) sb.Append(",\n    ").Append(restore.TrimEnd().TrimEnd(','));
                            }
                            if (i == 0 && call.Name == "gsSP2Triangles") sb.Append(",\n    ");
                        }
                        replacements.Add((start + call.Start, start + call.End, sb.ToString()));
                    }
                }
                // Applied from the highest offset down, so earlier offsets stay valid.
                foreach (var r in replacements.OrderByDescending(r => r.Start)) text = text[..r.Start] + r.Text + text[r.End..];
                // Declarations for the new and original textures are inserted just above the first
                // Gfx definition found outside comments.
                var textureNames = list.SelectMany(p => new[] { p.Value.Texture, p.Value.Original })
                    .Where(s => s != null && textureDeclarations.ContainsKey(s)).Distinct()
                    .Select(s => SizedTextureDeclaration(s!)).ToArray();
                if (textureNames.Length > 0)
                {
                    var match = Regex.Match(CSourceCalls.MaskComments(text), @"(?:static\s+)?const\s+Gfx\s+\w+\[\]\s*=");
                    text = text.Insert(match.Index, string.Join("\n", textureNames) + "\n");
                }
                stagedText[source.Path] = text;
            }
            // Each vertex array with moved or remapped entries is rebuilt from its parsed values
            // plus the edits, and restaged on top of any paint text already staged for the same
            // file.
            foreach (string file in positions.Keys.Select(k => k.Array).Concat(uvs.Keys.Select(k => k.Array)).Distinct())
            {
                var source = arrays[file]; var vertices = source.Arrays[file].Select(v => new ModelVertex(v.X, v.Y, v.Z, v.S, v.T, v.NX, v.NY, v.NZ, v.Alpha)).ToList();
                foreach (var position in positions.Where(p => p.Key.Array == file)) { vertices[position.Key.Index].X = (int)position.Value.X; vertices[position.Key.Index].Y = (int)position.Value.Y; vertices[position.Key.Index].Z = (int)position.Value.Z; }
                foreach (var uv in uvs.Where(p => p.Key.Array == file)) { vertices[uv.Key.Index].S = uv.Value.S; vertices[uv.Key.Index].T = uv.Value.T; }
                stagedText[source.Path] = LevelMeshService.StageVisualMesh(stagedText.GetValueOrDefault(source.Path, source.Text), file, vertices);
            }
            // Every staged file is validated before any bytes are produced or written.
            foreach (var text in stagedText.Values) GraphicsSourceValidation.Validate(text);
            var staged = stagedText.ToDictionary(p => p.Key, p => Encoding.UTF8.GetBytes(p.Value));
            if (collisionDirty && Collision != null && collisionSourcePath != null)
                foreach (var item in CollisionSourceWriter.Stage(collisionSourcePath, Collision)) staged[item.Key] = item.Value;
            // Commits all files together, each checked against its remembered bytes. The written
            // bytes then become the expected contents for the next save.
            SourceFileTransaction.Commit(staged, staged.Keys.ToDictionary(p => p, p => expected[p]));
            foreach (var item in staged) expected[item.Key] = item.Value;
            IsDirty = collisionDirty = false;
        }
    }

    /// <summary>
    /// Extern declarations are returned unchanged; a static one needs an explicit length. For
    /// example, a 32×32 rgba16 texture is 2048 bytes, which with u64 elements becomes "[256];".
    /// </summary>
    private string SizedTextureDeclaration(string symbol)
    {
        var declaration = textureDeclarations[symbol];
        if (!declaration.StartsWith("static ", StringComparison.Ordinal)) return declaration;
        if (!textures.TryGetValue(symbol, out var texture))
            throw new InvalidDataException("cannot size the static texture declaration: " + symbol);
        string element = Regex.Match(declaration, @"const\s+(\w+)").Groups[1].Value;
        int bytesPerElement = element == "u64" ? 8 : element == "u32" ? 4 : element == "u16" ? 2 : 1;
        int rawBytes = texture.Width * texture.Height * int.Parse(texture.Size[..^1]) / 8;
        if (rawBytes % bytesPerElement != 0) throw new InvalidDataException("texture declaration has an incompatible element type");
        return declaration.Replace("[];", $"[{rawBytes / bytesPerElement}];");
    }

    /// <summary>
    /// Text is the decoded file content from construction; Save always builds on it.
    /// </summary>
    private sealed record Source(string Path, string Text, Dictionary<string, List<ModelVertex>> Arrays);
    /// <summary>
    /// Original is null when the painted face had no texture to reload.
    /// </summary>
    private sealed record Paint(ModelTriangle Triangle, string? Original, string Texture, string? RestoreState);
    public sealed class Move
    {
        internal bool WasDirty, WasCollisionDirty;
        internal Dictionary<int, Vector3> CollisionStarts = [];
        internal Dictionary<(string Array, int Index), Vector3> Starts = [];
        /// <summary>
        /// Null where the vertex had no unsaved edit before the move; CancelMove uses this to
        /// remove the entry again.
        /// </summary>
        internal Dictionary<(string Array, int Index), Vector3?> Previous = [];
        internal Dictionary<(string Array, int Index), Matrix4> Transforms = [];
    }
}
