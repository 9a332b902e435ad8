/*
 * Rewrites a collision C source from an edited CollisionMesh and returns the new file bytes keyed
 * by path, without writing to disk. Stage checks index and coordinate bounds, the runtime pool
 * budget and surface policy. It then finds the COL_VERTEX_INIT..COL_TRI_STOP block and any
 * water-box calls between COL_INIT and COL_END, and splices regenerated text into the original.
 * When a room file sits beside the collision file, StageRooms remaps its entries to the new
 * triangle order and adds that file to the same dictionary. ValidateRuntimeBudget compares
 * estimated surface and spatial-node use with sizes read from the engine source, or with defaults.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Sm64DecompLevelViewer.Models;

namespace Sm64DecompLevelViewer.Services;

public static class CollisionSourceWriter
{
    /// <summary>
    /// The result maps each file path to UTF-8 bytes and nothing is saved here; each failed check
    /// throws InvalidDataException before a result exists.
    /// </summary>
    public static Dictionary<string, byte[]> Stage(string path, CollisionMesh mesh)
    {
        if (mesh.Vertices.Count > short.MaxValue ||
            mesh.Triangles.Any(t => Math.Min(t.V1, Math.Min(t.V2, t.V3)) < 0 ||
                                   Math.Max(t.V1, Math.Max(t.V2, t.V3)) >= mesh.Vertices.Count))
            throw new InvalidDataException("Invalid collision vertex count or triangle index.");
        // The long cast keeps Math.Abs from overflowing when a coordinate is int.MinValue.
        if (mesh.Vertices.Any(v => Math.Abs((long)v.X) > short.MaxValue || Math.Abs((long)v.Y) > short.MaxValue || Math.Abs((long)v.Z) > short.MaxValue))
            throw new InvalidDataException("Collision coordinates exceed signed 16-bit limits.");
        ValidateRuntimeBudget(path, mesh);
        CollisionSurfacePolicy.ValidateChanges(path, mesh);
        string original = File.ReadAllText(path);
        string source = ActorSourceReader.Read(path, null, true, false, false, original);
        CollisionSourceValidation.Validate(source, path);
        var calls = CSourceCalls.Read(source, name => name.StartsWith("COL_", StringComparison.Ordinal));
        var init = calls.FirstOrDefault(c => c.Name == "COL_INIT") ?? throw new InvalidDataException("COL_INIT is missing.");
        // COL_END must come after COL_INIT, and calls outside that pair are then dropped from the
        // search.
        var end = calls.FirstOrDefault(c => c.Name == "COL_END" && c.Start > init.Start) ?? throw new InvalidDataException("COL_END is missing.");
        calls = calls.Where(c => c.Start >= init.Start && c.End <= end.End).ToList();
        var vertexStart = calls.FirstOrDefault(c => c.Name == "COL_VERTEX_INIT") ?? throw new InvalidDataException("COL_VERTEX_INIT is missing.");
        var triangleStop = calls.FirstOrDefault(c => c.Name == "COL_TRI_STOP") ?? throw new InvalidDataException("COL_TRI_STOP is missing.");
        // Preprocessor lines inside the block are refused because the whole block is regenerated
        // and they would be lost.
        if (original[vertexStart.Start..triangleStop.End].Contains('#')) throw new InvalidDataException("Collision contains regional or included geometry inside its vertex/triangle block. This edit cannot preserve those branches safely.");
        // The newline style of the file is reused so the spliced text matches the surrounding
        // lines.
        string nl = original.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        var replacement = new StringBuilder($"COL_VERTEX_INIT({mesh.Vertices.Count}),{nl}");
        foreach (var v in mesh.Vertices) replacement.Append($"    COL_VERTEX({v.X}, {v.Y}, {v.Z}),{nl}");
        // Each run of consecutive triangles with the same surface becomes one COL_TRI_INIT group;
        // surfaces A, A, B, A give groups of 2, 1 and 1, so A is emitted twice.
        for (int i = 0; i < mesh.Triangles.Count;)
        {
            string surface = mesh.Triangles[i].SurfaceType;
            if (!Regex.IsMatch(surface, @"^[A-Za-z_]\w*$")) throw new InvalidDataException("Unsupported collision surface: " + surface);
            int j = i + 1;
            while (j < mesh.Triangles.Count && mesh.Triangles[j].SurfaceType == surface) j++;
            replacement.Append($"    COL_TRI_INIT({surface}, {j - i}),{nl}");
            for (; i < j; i++)
            {
                var t = mesh.Triangles[i];
                // Force surfaces take a fourth argument: the raw text when present, otherwise the
                // numeric parameter, or 0 when that is null.
                if (CollisionSourceValidation.HasForce(surface))
                    replacement.Append($"    COL_TRI_SPECIAL({t.V1}, {t.V2}, {t.V3}, {t.RawSpecialParam ?? t.SpecialParam.GetValueOrDefault().ToString(CultureInfo.InvariantCulture)}),{nl}");
                else
                {
                    if (t.SpecialParam != null || t.RawSpecialParam != null) throw new InvalidDataException("Force parameters are not supported by surface " + surface);
                    replacement.Append($"    COL_TRI({t.V1}, {t.V2}, {t.V3}),{nl}");
                }
            }
        }
        // No comma or newline follows because the original text after COL_TRI_STOP is kept as is.
        replacement.Append("    COL_TRI_STOP()");
        // Offsets come from the parsed calls and are applied to the original text.
        var pieces = new List<(int Start, int End, string Text)> { (vertexStart.Start, triangleStop.End, replacement.ToString()) };
        var staleWater = calls.Where(c => c.Name is "COL_WATER_BOX_INIT" or "COL_WATER_BOX").ToList();
        var water = new StringBuilder();
        if (mesh.WaterBoxes.Count > 0)
        {
            water.Append($"COL_WATER_BOX_INIT({mesh.WaterBoxes.Count}),{nl}");
            foreach (var b in mesh.WaterBoxes)
            {
                if (b.X1 > b.X2 || b.Z1 > b.Z2) throw new InvalidDataException("Water box minimum bounds exceed maximum bounds.");
                foreach (var value in new[] { b.Id, b.X1, b.Z1, b.X2, b.Z2, b.Y })
                    if (value < short.MinValue || value > short.MaxValue) throw new InvalidDataException("Water box exceeds signed 16-bit limits.");
                water.Append($"    COL_WATER_BOX({b.Id}, {b.X1}, {b.Z1}, {b.X2}, {b.Z2}, {b.Y}),{nl}");
            }
        }
        // Existing water calls are replaced as one span from the first to the last, plus one
        // trailing comma; with no new boxes that span becomes empty, deleting them.
        if (staleWater.Count > 0)
        {
            var first = staleWater[0];
            int staleEnd = staleWater[^1].End;
            if (staleEnd < source.Length && source[staleEnd] == ',') staleEnd++;
            pieces.Add((first.Start, staleEnd, water.ToString()));
        }
        else if (water.Length > 0) pieces.Add((end.Start, end.Start, water + "    "));
        var edited = new StringBuilder(original);
        // Applying pieces from the highest start down keeps earlier offsets valid, since each edit
        // only shifts text after it.
        foreach (var piece in pieces.OrderByDescending(e => e.Start))
            edited.Remove(piece.Start, piece.End - piece.Start).Insert(piece.Start, piece.Text);
        string rewritten = edited.ToString();
        string stagedSource = source[..vertexStart.Start] + replacement + source[triangleStop.End..];
        // Files without preprocessor lines are checked as rewritten; otherwise the text from
        // ActorSourceReader, with only the vertex/triangle block replaced, is checked.
        if (!original.Contains('#')) CollisionSourceValidation.Validate(rewritten, path);
        else CollisionSourceValidation.Validate(stagedSource, path);
        var staged = new Dictionary<string, byte[]> { [path] = Encoding.UTF8.GetBytes(rewritten) };
        StageRooms(path, mesh, staged);
        return staged;
    }
    /// <summary>
    /// Identifies a triangle by its ordered vertex indices, so a rotated or renumbered triangle
    /// gets a different key.
    /// </summary>
    private static string Key(CollisionTriangle t) => $"{t.V1},{t.V2},{t.V3}";
    private static void StageRooms(string collisionPath, CollisionMesh mesh, Dictionary<string, byte[]> staged)
    {
        // Only room.inc.c, then rooms.inc.c, in the collision file's folder is considered; with
        // neither, nothing more is staged.
        string? directory = Path.GetDirectoryName(collisionPath);
        string? roomFile = new[] { Path.Combine(directory!, "room.inc.c"), Path.Combine(directory!, "rooms.inc.c") }
            .FirstOrDefault(File.Exists);
        if (roomFile == null) return;
        string text = File.ReadAllText(roomFile);
        var table = Regex.Match(CSourceCalls.MaskComments(text), @"\b(?:RoomData|s8|u8)\s+\w+\s*\[\s*\]\s*=\s*\{([^}]+)\}");
        if (!table.Success) throw new InvalidDataException("Unable to preserve the area room table: " + roomFile);
        var entries = table.Groups[1].Value.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        // Every entry must be a plain integer literal so the table can be rebuilt from its
        // strings.
        if (entries.Any(t => !int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)))
            throw new InvalidDataException("Unsupported room table expression: " + roomFile);
        // Parsing the file on disk gives the pre-edit triangle order, which must match the table
        // one-to-one.
        var original = new CollisionParser().ParseCollisionFile(collisionPath) ?? throw new InvalidDataException("Unable to read original collision room order.");
        if (entries.Count != original.Triangles.Count)
            throw new InvalidDataException("Room table count does not match the original collision. Repair its room table before saving.");
        // Queues keep duplicate triangles in their original order: two triangles 3,4,5 with rooms
        // 1 and 2 hand out 1 then 2, and a triangle with no remaining match gets room 0.
        var rooms = new Dictionary<string, Queue<string>>();
        for (int i = 0; i < original.Triangles.Count; i++)
        {
            string t = Key(original.Triangles[i]);
            if (!rooms.TryGetValue(t, out var queue)) rooms[t] = queue = new Queue<string>();
            queue.Enqueue(entries[i]);
        }
        var replacement = new StringBuilder("\n    ");
        for (int i = 0; i < mesh.Triangles.Count; i++)
        {
            string room = rooms.TryGetValue(Key(mesh.Triangles[i]), out var queue) && queue.Count > 0 ? queue.Dequeue() : "0";
            replacement.Append(room).Append(',');
            // Sixteen entries are written per line.
            replacement.Append(i % 16 == 15 ? "\n    " : " ");
        }
        replacement.Append('\n');
        // Only the text between the braces is replaced; the declaration and the rest of the file
        // stay unchanged.
        staged[roomFile] = Encoding.UTF8.GetBytes(text[..table.Groups[1].Index] + replacement + text[(table.Groups[1].Index + table.Groups[1].Length)..]);
    }
    public static void ValidateRuntimeBudget(string path, CollisionMesh mesh)
    {
        // Lower and Upper map a coordinate to one of 16 cells of 1024 units starting at -8192,
        // widened by a 50-unit margin; for 0, rel is 8192 and the remainder is 0, so Lower is 7
        // and Upper is 8, covering two cells. The short cast wraps values outside its range.
        static int Lower(int value) { int rel = Math.Max((short)0, (short)(value + 8192)); return Math.Max(0, rel / 1024 - (rel % 1024 < 50 ? 1 : 0)); }
        static int Upper(int value) { int rel = Math.Max((short)0, (short)(value + 8192)); return Math.Min(15, rel / 1024 + (rel % 1024 > 974 ? 1 : 0)); }
        // These defaults apply when no engine source is found.
        int surfaceCapacity = 2300, spatialCapacity = 7000;
        // The search walks up to the filesystem root and stops at the first surface_load.c; if the
        // node pool pattern is missing, a pool size already read is kept but the spatial default
        // stays.
        for (var directory = new DirectoryInfo(Path.GetDirectoryName(Path.GetFullPath(path))!); directory != null; directory = directory.Parent!)
        {
            string surfaceSource = Path.Combine(directory.FullName, "src", "engine", "surface_load.c");
            if (!File.Exists(surfaceSource)) continue;
            string text = CSourceCalls.MaskComments(File.ReadAllText(surfaceSource));
            var surfaces = Regex.Match(text, @"sSurfacePoolSize\s*=\s*(\d+)"); if (surfaces.Success) surfaceCapacity = int.Parse(surfaces.Groups[1].Value);
            var nodes = Regex.Match(text, @"sSurfaceNodePool\s*=\s*main_pool_alloc\(\s*(\d+)\s*\*"); if (!nodes.Success) break;
            spatialCapacity = int.Parse(nodes.Groups[1].Value);
            break;
        }
        int count = 0, cells = 0;
        foreach (var t in mesh.Triangles)
        {
            var a = mesh.Vertices[t.V1]; var b = mesh.Vertices[t.V2]; var c = mesh.Vertices[t.V3];
            // Degenerate triangles are skipped and count toward neither pool.
            if (OpenTK.Mathematics.Vector3.Cross(new OpenTK.Mathematics.Vector3(b.X - a.X, b.Y - a.Y, b.Z - a.Z), new OpenTK.Mathematics.Vector3(c.X - a.X, c.Y - a.Y, c.Z - a.Z)).LengthSquared < .000001) continue;
            count++;
            // A triangle's node cost is its covered X cells times its Z cells.
            int x = Math.Max(0, Upper(Math.Max(a.X, Math.Max(b.X, c.X))) - Lower(Math.Min(a.X, Math.Min(b.X, c.X))) + 1);
            int z = Math.Max(0, Upper(Math.Max(a.Z, Math.Max(b.Z, c.Z))) - Lower(Math.Min(a.Z, Math.Min(b.Z, c.Z))) + 1);
            cells += x * z;
        }
        if (count > surfaceCapacity || cells > spatialCapacity)
            throw new InvalidDataException($"Collision exceeds the game's static pools: {count}/{surfaceCapacity} surfaces, {cells}/{spatialCapacity} spatial nodes. Simplify collision or import the model without collision.");
    }
}
