/*
 * Reads 3D model files through Assimp into EditableGeometry, which holds vertices, UVs, vertex
 * colours, triangles and per-triangle material indices. Each material keeps its texture, found
 * embedded or on disk and resampled to a small N64-sized RGBA image. Import loads the model, then
 * offsets and scales it through Transform, then validates it. ModelFiles redirects Assimp's file
 * reads, so the model opens under a fixed virtual name and the files it references resolve against
 * the model's folder. ReplaceTexture later swaps a material's image through the same resampling.
 */
using Assimp;
using Assimp.Configs;
using Sm64DecompLevelViewer.Models;
using StbImageSharp;
using System.IO;

namespace Sm64DecompLevelViewer.Services;

public static partial class ModelImportService
{
    /// <summary>
    /// Dialog filter pairs: a label, then its semicolon-separated patterns.
    /// </summary>
    public const string FileFilter = "3D models|*.obj;*.glb;*.gltf;*.fbx;*.dae;*.3ds;*.ply;*.stl|Wavefront OBJ|*.obj|glTF / GLB|*.gltf;*.glb|Autodesk FBX|*.fbx|Collada|*.dae|3DS|*.3ds|PLY / STL|*.ply;*.stl";

    /// <summary>
    /// Rotation is zero and one scale value applies to all three axes. Validation sees the
    /// transformed geometry.
    /// </summary>
    public static EditableGeometry Import(string path, OpenTK.Mathematics.Vector3 offset, float scale = 1) { var geometry = Transform(Load(path), offset, new(scale), OpenTK.Mathematics.Vector3.Zero); LevelMeshCreation.Validate(geometry); return geometry; }

    public static EditableGeometry Load(string path)
    {
        using var context = new AssimpContext();
        // ImportFile below is given only the virtual name. ModelFiles maps that name back to the
        // real path, and it resolves companion files next to the model.
        context.SetIOSystem(new ModelFiles(path));
        // PreTransformVertices bakes node transforms into the vertex positions, so the meshes can
        // be read without walking the node hierarchy. FlipUVs flips the V axis.
        var steps = PostProcessSteps.Triangulate | PostProcessSteps.PreTransformVertices | PostProcessSteps.ValidateDataStructure | PostProcessSteps.SortByPrimitiveType | PostProcessSteps.TransformUVCoords | PostProcessSteps.FlipUVs;
        using var stream = File.OpenRead(path);
        // GLB is read from the open stream with a format hint. Other formats go through the IO
        // system by virtual name.
        var scene = Path.GetExtension(path).Equals(".glb", StringComparison.OrdinalIgnoreCase)
            ? context.ImportFileFromStream(stream, steps, "glb")
            : context.ImportFile("__lannerix_import__" + Path.GetExtension(path), steps);
        if (scene is null || scene.MeshCount == 0) throw new InvalidDataException("The model contains no mesh geometry.");
        var result = new EditableGeometry();
        foreach (var material in scene.Materials)
        {
            // A missing diffuse colour means white. Alpha is the smaller of the diffuse alpha and
            // the material opacity.
            var diffuse = material.HasColorDiffuse ? material.ColorDiffuse : new Color4D(1, 1, 1, 1);
            var imported = new ImportedMaterial { Name = material.Name, Color = new(diffuse.R, diffuse.G, diffuse.B, Math.Min(diffuse.A, material.Opacity)) };
            // Only the first texture is used, and BaseColor wins over Diffuse.
            if (material.GetMaterialTexture(TextureType.BaseColor, 0, out var slot) || material.GetMaterialTexture(TextureType.Diffuse, 0, out slot))
            {
                imported.WrapS = Address(slot.WrapModeU); imported.WrapT = Address(slot.WrapModeV);
                imported.UvChannel = slot.UVIndex;
                byte[] pixels; int width, height;
                var embedded = scene.GetEmbeddedTexture(slot.FilePath);
                // Uncompressed embedded texels are copied channel by channel into RGBA order. The
                // checked size throws on overflow.
                if (embedded is not null && embedded.IsCompressed == false) { width = embedded.Width; height = embedded.Height; pixels = new byte[checked(width * height * 4)]; for (int i = 0; i < embedded.NonCompressedData.Length; i++) { var t = embedded.NonCompressedData[i]; pixels[i*4]=t.R; pixels[i*4+1]=t.G; pixels[i*4+2]=t.B; pixels[i*4+3]=t.A; } }
                else
                {
                    byte[] data;
                    if (embedded is not null) data = embedded.CompressedData;
                    else
                    {
                        // Percent escapes such as %20 are decoded, and both slash kinds become the
                        // platform separator.
                        var relative = Uri.UnescapeDataString(slot.FilePath).Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
                        var folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
                        var file = Path.GetFullPath(Path.Combine(folder, relative));
                        // Fallback order: the bare file name in the model folder, then in a
                        // "textures" subfolder. If neither exists, the first path is kept for the
                        // error message.
                        if (!File.Exists(file)) { var name = Path.GetFileName(relative); file = new[] { Path.Combine(folder, name), Path.Combine(folder, "textures", name) }.FirstOrDefault(File.Exists) ?? file; }
                        if (!File.Exists(file)) throw new FileNotFoundException($"Material '{material.Name}' is missing texture '{slot.FilePath}'. Keep the model's texture files alongside it.", file);
                        data = File.ReadAllBytes(file);
                    }
                    var result_ = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); pixels = result_.Data; width = result_.Width; height = result_.Height;
                }
                ResizeForN64(imported, pixels, width, height);
            }
            result.Materials.Add(imported);
        }
        foreach (var mesh in scene.Meshes)
        {
            if (mesh.FaceCount == 0) continue;
            // Face indices are local to each mesh. After a 100-vertex mesh, index 0 of the next
            // mesh becomes 100.
            int offset = result.Vertices.Count;
            // The UV channel comes from the mesh's material. An out-of-range material index falls
            // back to channel 0.
            int uv = mesh.MaterialIndex is >= 0 and var r && r < result.Materials.Count ? result.Materials[r].UvChannel : 0;
            // Missing UVs become (0, 0) and missing colours white. Only colour channel 0 is read,
            // and the UV Z value is dropped.
            for (int i = 0; i < mesh.VertexCount; i++) { var v = mesh.Vertices[i]; result.Vertices.Add(new(v.X, v.Y, v.Z)); var uv0 = mesh.HasTextureCoords(uv) ? mesh.TextureCoordinateChannels[uv][i] : new Vector3D(); result.TextureCoordinates.Add(new(uv0.X, uv0.Y)); var color = mesh.HasVertexColors(0) ? mesh.VertexColorChannels[0][i] : new Color4D(1, 1, 1, 1); result.VertexColors.Add(new(color.R, color.G, color.B, color.A)); }
            // Points and lines left after sorting by primitive type are skipped.
            foreach (var face in mesh.Faces.Where(q => q.IndexCount == 3))
            {
                // The checks run per face, so a mesh with no triangles is never checked, though
                // its vertices are still added.
                if (mesh.MaterialIndex is < 0 || mesh.MaterialIndex >= result.Materials.Count) throw new InvalidDataException("Invalid model material index.");
                if (result.Materials[mesh.MaterialIndex].Pixels is not null && !mesh.HasTextureCoords(uv)) throw new InvalidDataException("A textured mesh has no UV coordinates: " + mesh.Name);
                result.Triangles.Add((offset + face.Indices[0], offset + face.Indices[1], offset + face.Indices[2])); result.TriangleMaterials.Add(mesh.MaterialIndex);
            }
        }
        // This throws when every mesh lacked triangles.
        if (result.Triangles.Count == 0) throw new InvalidDataException("The model contains no triangles.");
        return result;
    }

    public static EditableGeometry Transform(EditableGeometry source, OpenTK.Mathematics.Vector3 position, OpenTK.Mathematics.Vector3 scale, OpenTK.Mathematics.Vector3 rotation)
    {
        // Zero, negative, NaN or infinite scale on any axis throws.
        if (!float.IsFinite(scale.X) || !float.IsFinite(scale.Y) || !float.IsFinite(scale.Z) || scale.X <= 0 || scale.Y <= 0 || scale.Z <= 0) throw new ArgumentException("Scale values must be positive finite numbers.");
        // OpenTK multiplies row vectors, so scale applies first, then the X, Y and Z rotations, in
        // that order.
        var matrix = OpenTK.Mathematics.Matrix4.CreateScale(scale)
            * OpenTK.Mathematics.Matrix4.CreateRotationX(OpenTK.Mathematics.MathHelper.DegreesToRadians(rotation.X))
            * OpenTK.Mathematics.Matrix4.CreateRotationY(OpenTK.Mathematics.MathHelper.DegreesToRadians(rotation.Y))
            * OpenTK.Mathematics.Matrix4.CreateRotationZ(OpenTK.Mathematics.MathHelper.DegreesToRadians(rotation.Z));
        var result = new EditableGeometry();
        // Position is added after the matrix, so it is neither scaled nor rotated.
        result.Vertices.AddRange(source.Vertices.Select(p => OpenTK.Mathematics.Vector3.TransformPosition(p, matrix) + position));
        result.Triangles.AddRange(source.Triangles);
        result.TextureCoordinates.AddRange(source.TextureCoordinates);
        result.VertexColors.AddRange(source.VertexColors);
        result.TriangleMaterials.AddRange(source.TriangleMaterials);
        // The material objects are shared with the source, not cloned.
        result.Materials.AddRange(source.Materials);
        return result;
    }

    /// <summary>
    /// Only the pixels and their size change; wrap modes, colour and UV channel stay.
    /// </summary>
    public static void ReplaceTexture(ImportedMaterial material, string path)
    {
        var result = ImageResult.FromMemory(File.ReadAllBytes(path), ColorComponents.RedGreenBlueAlpha);
        ResizeForN64(material, result.Data, result.Width, result.Height);
    }

    /// <summary>
    /// Decal is treated as clamp, and any other mode as repeat.
    /// </summary>
    static TextureAddressMode Address(TextureWrapMode wrap) => wrap switch { TextureWrapMode.Clamp or TextureWrapMode.Decal => TextureAddressMode.Clamp, TextureWrapMode.Mirror => TextureAddressMode.Mirror, _ => TextureAddressMode.Repeat };

    sealed class ModelFiles(string path) : FileIOSystem
    {
        readonly string source = Path.GetFullPath(path);
        public string VirtualName => "__lannerix_import__" + Path.GetExtension(source);
        /// <summary>
        /// Only the file-name part is compared with the virtual name. Any other request is
        /// unescaped and combined with the source folder.
        /// </summary>
        public override IOStream OpenFile(string path, FileIOMode mode) => base.OpenFile(Path.GetFileName(path) == VirtualName ? source : Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source)!, Uri.UnescapeDataString(path))), mode);
    }

    static void ResizeForN64(ImportedMaterial material, byte[] pixels, int width, int height)
    {
        // The long product avoids int overflow. Inputs above 8192 x 8192 pixels are refused.
        if (width <= 0 || height <= 0 || (long)width * height > 8192L * 8192) throw new InvalidDataException("Unsupported texture dimensions.");
        int targetWidth = 32, targetHeight = 32;
        // The default is 32 x 32. An aspect of at least 2:1 doubles the longer side, so 256 x 64
        // becomes 64 x 32.
        if (width >= height * 2) targetWidth = 64; else if (height >= width * 2) targetHeight = 64;
        var result = new byte[targetWidth * targetHeight * 4];
        for (int y = 0; y < targetHeight; y++)
            for (int x = 0; x < targetWidth; x++)
                Array.Copy(pixels, ((int)((y + .5) * height / targetHeight) * width + (int)((x + .5) * width / targetWidth)) * 4, result, (y * targetWidth + x) * 4, 4);
        for (int i = 0; i < result.Length; i += 4)
        {
            // Each colour channel is cut to 5 bits and stretched back. 200 becomes 25, then 205.
            for (int c = 0; c < 3; c++) result[i+c] = (byte)((result[i+c] >> 3) * 255 / 31);
            // Alpha becomes one bit: 128 or more gives 255, less gives 0.
            result[i+3] = result[i+3] >= 128 ? (byte)255 : (byte)0;
        }
        material.Pixels = result; material.Width = targetWidth; material.Height = targetHeight;
    }
}
