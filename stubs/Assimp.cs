// Stand-in for AssimpNet (not served here): a small working replacement that really reads Wavefront OBJ (+ .mtl), triangulated; other formats throw NotSupportedException.
using System.Globalization;
using System.Text;

namespace Assimp.Configs
{
    /// <summary>Placeholder so <c>using Assimp.Configs;</c> compiles; no import properties are supported.</summary>
    public abstract class PropertyConfig { }
}

namespace Assimp
{
    /// <summary>
    /// Only Triangulate and FlipUVs change what this stub imports, and the other steps are ignored.
    /// The bit values also differ from Assimp's own, where Triangulate is 0x8 and FlipUVs is
    /// 0x800000, so these numbers must not be stored or passed to native Assimp.
    /// </summary>
    [Flags]
    public enum PostProcessSteps
    {
        Triangulate = 1 << 0,
        PreTransformVertices = 1 << 1,
        ValidateDataStructure = 1 << 2,
        SortByPrimitiveType = 1 << 3,
        TransformUVCoords = 1 << 4,
        FlipUVs = 1 << 5,
    }

    public enum FileIOMode { Read, Write }
    public enum TextureType { Diffuse, BaseColor }
    public enum TextureWrapMode { Wrap, Clamp, Decal, Mirror }

    public struct Vector3D
    {
        public float X, Y, Z;
        public Vector3D(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    public struct Color4D
    {
        public float R, G, B, A;
        public Color4D(float r, float g, float b, float a) { R = r; G = g; B = b; A = a; }
    }

    public struct Texel { public byte R, G, B, A; }

    public struct TextureSlot
    {
        public string FilePath;
        public int UVIndex;
        public TextureWrapMode WrapModeU, WrapModeV;
    }

    /// <summary>A stream handed out by an <see cref="IOSystem"/>; the importer reads <see cref="Stream"/>.</summary>
    public class IOStream : IDisposable
    {
        public IOStream(Stream stream) { Stream = stream; }
        public Stream Stream { get; }
        public void Dispose() => Stream.Dispose();
    }

    /// <summary>Resolves the files an import asks for (the scene file by name, and .mtl libraries).</summary>
    public abstract class IOSystem
    {
        public abstract IOStream OpenFile(string pathToFile, FileIOMode mode);
    }

    /// <summary>Opens paths on disk as given; a missing file throws <see cref="FileNotFoundException"/>.</summary>
    public class FileIOSystem : IOSystem
    {
        public override IOStream OpenFile(string pathToFile, FileIOMode mode) =>
            new(mode == FileIOMode.Read ? File.OpenRead(pathToFile) : File.Create(pathToFile));
    }

    public sealed class EmbeddedTexture
    {
        public bool IsCompressed { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public Texel[] NonCompressedData { get; set; } = [];
        public byte[] CompressedData { get; set; } = [];
    }

    public sealed class Face
    {
        public List<int> Indices { get; } = new();
        public int IndexCount => Indices.Count;
    }

    public sealed class Mesh
    {
        public string Name { get; set; } = "";
        public int MaterialIndex { get; set; }
        public List<Vector3D> Vertices { get; } = new();
        public List<Face> Faces { get; } = new();
        public List<Vector3D>[] TextureCoordinateChannels { get; } = Enumerable.Range(0, 8).Select(_ => new List<Vector3D>()).ToArray();
        public List<Color4D>[] VertexColorChannels { get; } = Enumerable.Range(0, 8).Select(_ => new List<Color4D>()).ToArray();
        public int VertexCount => Vertices.Count;
        public int FaceCount => Faces.Count;
        public bool HasTextureCoords(int channel) => channel >= 0 && channel < TextureCoordinateChannels.Length && TextureCoordinateChannels[channel].Count > 0 && TextureCoordinateChannels[channel].Count == Vertices.Count;
        public bool HasVertexColors(int channel) => channel >= 0 && channel < VertexColorChannels.Length && VertexColorChannels[channel].Count > 0 && VertexColorChannels[channel].Count == Vertices.Count;
    }

    public sealed class Material
    {
        public string Name { get; set; } = "";
        public bool HasColorDiffuse { get; set; }
        public Color4D ColorDiffuse { get; set; } = new(1, 1, 1, 1);
        public float Opacity { get; set; } = 1;
        internal string? DiffuseTexture;
        internal TextureWrapMode DiffuseWrap;

        /// <summary>
        /// Only the Diffuse type at index 0 is ever found here. AssimpNet returns any texture type
        /// and index its importer recorded, but this stub returns false for BaseColor and for every
        /// other slot.
        /// </summary>
        public bool GetMaterialTexture(TextureType type, int index, out TextureSlot slot)
        {
            slot = default;
            if (type != TextureType.Diffuse || index != 0 || DiffuseTexture is null) return false;
            slot = new TextureSlot { FilePath = DiffuseTexture, UVIndex = 0, WrapModeU = DiffuseWrap, WrapModeV = DiffuseWrap };
            return true;
        }
    }

    public sealed class Scene
    {
        public List<Mesh> Meshes { get; } = new();
        public List<Material> Materials { get; } = new();
        public int MeshCount => Meshes.Count;
        /// <summary>OBJ has no embedded textures, so this is always null.</summary>
        public EmbeddedTexture? GetEmbeddedTexture(string filePath) => null;
    }

    public sealed class AssimpContext : IDisposable
    {
        IOSystem? io;

        public void SetIOSystem(IOSystem ioSystem) => io = ioSystem;

        public Scene ImportFile(string file, PostProcessSteps steps)
        {
            // AssimpNet picks an importer from many formats and reports import failures as
            // AssimpException. This stub accepts only the .obj extension and throws
            // NotSupportedException, FileNotFoundException or InvalidDataException instead.
            CheckFormat(Path.GetExtension(file));
            using var s = io is null ? null : io.OpenFile(file, FileIOMode.Read);
            if (io is not null && s is null) throw new FileNotFoundException("Cannot open model file.", file);
            using var stream = s?.Stream ?? File.OpenRead(file);
            using var reader = new StreamReader(stream, Encoding.UTF8, true);
            return new ObjReader(io, Path.GetDirectoryName(file) ?? "", steps).Read(reader);
        }

        public Scene ImportFileFromStream(Stream stream, PostProcessSteps steps, string formatHint)
        {
            CheckFormat(formatHint);
            using var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, leaveOpen: true);
            // Without an IOSystem there is nowhere to look for the .mtl, so materials stay default.
            return new ObjReader(io, null, steps).Read(reader);
        }

        static void CheckFormat(string? extension)
        {
            if (!string.Equals((extension ?? "").TrimStart('.'), "obj", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException($"Cannot import '{extension}': only Wavefront OBJ is supported by this build's importer stand-in.");
        }

        public void Dispose() { }
    }

    /// <summary>Reads one OBJ file into meshes split per (object/group, material) run.</summary>
    sealed class ObjReader(IOSystem? io, string? folder, PostProcessSteps steps)
    {
        readonly List<Vector3D> positions = new(), uvs = new();
        readonly List<Color4D?> colors = new();
        readonly Dictionary<string, Material> library = new(StringComparer.Ordinal);
        readonly Scene scene = new();
        readonly Dictionary<string, int> used = new(StringComparer.Ordinal);
        string group = "defaultobject", file = "OBJ";
        string? material;
        Mesh? mesh;
        bool meshHasUv, meshHasColor;

        public Scene Read(TextReader reader)
        {
            foreach (var (number, line) in Lines(reader))
            {
                var (keyword, rest) = Split(line);
                var args = rest.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                switch (keyword)
                {
                    case "v":
                        if (args.Length < 3) throw Bad(number, "a vertex needs x y z");
                        positions.Add(new(Num(args[0], number), Num(args[1], number), Num(args[2], number)));
                        colors.Add(args.Length >= 6 ? new Color4D(Num(args[3], number), Num(args[4], number), Num(args[5], number), 1) : null);
                        break;
                    case "vt":
                        if (args.Length < 1) throw Bad(number, "a texture coordinate needs u");
                        float v = args.Length > 1 ? Num(args[1], number) : 0;
                        uvs.Add(new(Num(args[0], number), steps.HasFlag(PostProcessSteps.FlipUVs) ? 1 - v : v, args.Length > 2 ? Num(args[2], number) : 0));
                        break;
                    case "f": AddFace(args, number); break;
                    case "o": case "g": Finish(); group = rest.Length > 0 ? rest : "defaultobject"; break;
                    case "usemtl": Finish(); material = rest; break;
                    case "mtllib": LoadLibraries(rest); break;
                }
            }
            Finish();
            // Materials are listed in order of first use (resolved now, so mtllib may come late);
            // names missing from the libraries get an empty material.
            foreach (var name in used.OrderBy(u => u.Value).Select(u => u.Key)) scene.Materials.Add(library.TryGetValue(name, out var m) ? m : new Material { Name = name });
            if (scene.Materials.Count == 0) scene.Materials.Add(new Material { Name = "DefaultMaterial" });
            return scene;
        }

        void AddFace(string[] corners, int number)
        {
            if (mesh is null)
            {
                var name = material ?? "DefaultMaterial";
                if (!used.TryGetValue(name, out int index)) used[name] = index = used.Count;
                mesh = new Mesh { Name = group, MaterialIndex = index };
                scene.Meshes.Add(mesh);
                meshHasUv = meshHasColor = false;
            }
            int first = mesh.VertexCount;
            foreach (var corner in corners)
            {
                var parts = corner.Split('/');
                int p = Index(parts[0], positions.Count, number);
                mesh.Vertices.Add(positions[p]);
                Vector3D uv = default;
                if (parts.Length > 1 && parts[1].Length > 0) { uv = uvs[Index(parts[1], uvs.Count, number)]; meshHasUv = true; }
                mesh.TextureCoordinateChannels[0].Add(uv);
                meshHasColor |= colors[p] is not null;
                mesh.VertexColorChannels[0].Add(colors[p] ?? new Color4D(1, 1, 1, 1));
            }
            int count = corners.Length;
            // Polygons are split as a fan around their first corner, which is right only for
            // convex faces. Assimp's Triangulate step also splits concave polygons correctly.
            if (count > 3 && steps.HasFlag(PostProcessSteps.Triangulate))
                for (int i = 1; i + 1 < count; i++) { var face = new Face(); face.Indices.AddRange([first, first + i, first + i + 1]); mesh.Faces.Add(face); }
            else if (count > 0) { var face = new Face(); face.Indices.AddRange(Enumerable.Range(first, count)); mesh.Faces.Add(face); }
        }

        // Ends the current run, dropping its UV / colour channel when none of its corners had one.
        void Finish()
        {
            if (mesh is null) return;
            if (!meshHasUv) mesh.TextureCoordinateChannels[0].Clear();
            if (!meshHasColor) mesh.VertexColorChannels[0].Clear();
            mesh = null;
        }

        // OBJ indices are 1-based; negative ones count back from the last element defined so far.
        int Index(string text, int count, int number)
        {
            if (!int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int i)) throw Bad(number, $"bad index '{text}'");
            int resolved = i > 0 ? i - 1 : count + i;
            if (i == 0 || resolved < 0 || resolved >= count) throw Bad(number, $"index {i} is out of range (1..{count})");
            return resolved;
        }

        void LoadLibraries(string rest)
        {
            var names = rest.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            // Several libraries may be listed; a single name may also contain spaces.
            if (!names.All(n => n.EndsWith(".mtl", StringComparison.OrdinalIgnoreCase))) names = [rest];
            foreach (var name in names)
            {
                var path = folder is null || folder.Length == 0 ? name : Path.Combine(folder, name);
                Stream? stream = null;
                try { stream = io is not null ? io.OpenFile(path, FileIOMode.Read)?.Stream : folder is not null ? File.OpenRead(path) : null; }
                catch (IOException) { }
                // A missing library leaves its materials empty, as a missing .mtl is common.
                if (stream is null) continue;
                using (stream) using (var reader = new StreamReader(stream, Encoding.UTF8, true)) ReadLibrary(reader, name);
            }
        }

        void ReadLibrary(TextReader reader, string name)
        {
            var outer = file; file = name;
            Material? current = null;
            bool hasD = false;
            foreach (var (number, line) in Lines(reader))
            {
                var (keyword, rest) = Split(line);
                keyword = keyword.ToLowerInvariant();
                var args = rest.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                if (keyword == "newmtl") { current = new Material { Name = rest }; library[rest] = current; hasD = false; continue; }
                if (current is null) continue;
                switch (keyword)
                {
                    case "kd":
                        if (args.Length < 1) throw Bad(number, "Kd needs a colour");
                        float r = Num(args[0], number);
                        current.ColorDiffuse = new(r, args.Length > 2 ? Num(args[1], number) : r, args.Length > 2 ? Num(args[2], number) : r, 1);
                        current.HasColorDiffuse = true;
                        break;
                    case "d": if (args.Length > 0) { current.Opacity = Num(args[0], number); hasD = true; } break;
                    // Tr is the inverse of d; d wins when a material has both.
                    case "tr": if (args.Length > 0 && !hasD) current.Opacity = 1 - Num(args[0], number); break;
                    case "map_kd": ReadMap(current, args, number); break;
                }
            }
            file = outer;
        }

        // map_Kd [-option values...] file; -clamp on sets the wrap mode, other options are skipped.
        void ReadMap(Material material, string[] args, int number)
        {
            int i = 0;
            var wrap = TextureWrapMode.Wrap;
            while (i < args.Length - 1 && args[i].StartsWith('-'))
            {
                var option = args[i++];
                if (option is "-o" or "-s" or "-t") { for (int n = 0; n < 3 && i < args.Length - 1 && float.TryParse(args[i], NumberStyles.Float, CultureInfo.InvariantCulture, out _); n++) i++; }
                else if (option == "-mm") i += 2;
                else { if (option == "-clamp" && args[i] == "on") wrap = TextureWrapMode.Clamp; i++; }
            }
            if (i >= args.Length) throw Bad(number, "map_Kd needs a file name");
            // The file name is the remaining tokens, so it may contain (single) spaces.
            material.DiffuseTexture = string.Join(' ', args[i..]);
            material.DiffuseWrap = wrap;
        }

        // Yields (line number, text) with comments removed and backslash continuations joined.
        static IEnumerable<(int, string)> Lines(TextReader reader)
        {
            int number = 0;
            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                int start = ++number;
                while (line.EndsWith('\\') && reader.ReadLine() is { } next) { line = line[..^1] + " " + next; number++; }
                int hash = line.IndexOf('#');
                while (hash > 0 && !char.IsWhiteSpace(line[hash - 1])) hash = line.IndexOf('#', hash + 1);
                if (hash >= 0) line = line[..hash];
                line = line.Trim();
                if (line.Length > 0) yield return (start, line);
            }
        }

        static (string, string) Split(string line)
        {
            int space = line.IndexOfAny([' ', '\t']);
            return space < 0 ? (line, "") : (line[..space], line[(space + 1)..].Trim());
        }

        float Num(string text, int number) =>
            float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : throw Bad(number, $"bad number '{text}'");

        InvalidDataException Bad(int number, string message) => new($"{file} line {number}: {message}.");
    }
}
