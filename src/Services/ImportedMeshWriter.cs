/*
 * Turns imported geometry into decomp C source, one display list per material group, with each
 * group tagged opaque or transparent. Textured materials also produce a PNG and an include file of
 * RGBA5551 bytes. These are returned in Assets, keyed by a path next to the model file. Build
 * returns the C text, the list names with their layers, and those asset bytes together.
 */
using System.IO;
using System.Text;
using OpenTK.Mathematics;
using Sm64DecompLevelViewer.Models;
namespace Sm64DecompLevelViewer.Services;

internal static class ImportedMeshWriter
{
    /// <summary>
    /// Source is the C text, Lists pairs each display list name with its layer macro, and Assets
    /// maps file paths to file bytes.
    /// </summary>
    internal sealed record Result(string Source, List<(string Name,string Layer)> Lists, Dictionary<string,byte[]> Assets);

    public static Result Build(string modelPath, string? projectRoot, EditableGeometry geometry, string symbol)
    {
        var source = new StringBuilder($"\n/* Imported level geometry: {symbol} */\n");
        var lists = new List<(string,string)>();
        var assets = new Dictionary<string,byte[]>();
        // Without per-triangle materials every triangle falls into key -1 and gets one grey
        // untextured material.
        foreach (var group in Enumerable.Range(0, geometry.Triangles.Count).GroupBy(
            i => geometry.TriangleMaterials.Count==0 ? -1 : geometry.TriangleMaterials[i]))
        {
            var material = group.Key >= 0
                ? geometry.Materials[group.Key]
                : new ImportedMaterial{Color = new Vector4(176f,184f,196f,255f)/255f};
            // Groups are numbered in order of first appearance, giving names such as sym_m0,
            // sym_m1.
            string name = $"{symbol}_m{lists.Count}";
            if (material.Pixels!=null)
            {
                if (projectRoot==null)
                    throw new ArgumentException("A decomp project root is required to save imported textures.");
                string assetPath = Path.Combine(Path.GetDirectoryName(modelPath)!, $"{name}.rgba16.png");
                string assetRelative = Path.GetRelativePath(projectRoot, assetPath);
                // Stops a texture path that would climb out of the project root, since the include
                // is written relative to it.
                if (assetRelative.StartsWith("..") || Path.IsPathRooted(assetRelative))
                    throw new ArgumentException("Imported model source must be inside the decomp repository.");
                var textureText = new StringBuilder();
                for (int p=0;p<material.Width*material.Height;p++)
                {
                    int offset=p*4;
                    // Packs RGBA8888 into RGBA5551 by keeping the top five bits of each colour and
                    // a one-bit alpha; opaque red (255,0,0,255) gives 0xF800 | 1 = 0xF801, written
                    // as "0xF8, 0x01,".
                    int r = (material.Pixels[offset] >> 3) << 11 |
                            (material.Pixels[offset+1] >> 3) << 6 |
                            (material.Pixels[offset+2] >> 3) << 1 |
                            (material.Pixels[offset+3] >= 128 ? 1 : 0);
                    textureText.Append($"0x{r>>8:X2}, 0x{r&255:X2},");
                    // Starts a new line after every eighth pixel.
                    if (p%8==7) textureText.AppendLine();
                }
                assets[assetPath]=ModelImportService.EncodePng(material);
                assets[assetPath.Replace(".png",".inc.c")]=Encoding.UTF8.GetBytes(textureText.ToString());
                source.AppendLine($"ALIGNED8 static const Texture {name}_texture[] = {{\n#include \"{assetRelative.Replace('\\','/').Replace(".png",".inc.c")}\"\n}};");
            }
            foreach (int triangle in group)
            {
                var (a,b,c)=geometry.Triangles[triangle];
                // Each triangle gets its own three-vertex array, named by its global index so
                // names stay unique across groups.
                source.AppendLine($"static const Vtx {symbol}_v{triangle}[] = {{");
                foreach (int v in new[]{a,b,c})
                {
                    var vertex=geometry.Vertices[v];
                    var uv=geometry.TextureCoordinates.Count==0 ? Vector2.Zero : geometry.TextureCoordinates[v];
                    // The vertex colour, white when absent, is tinted by the material colour and
                    // clamped to 0..1 before the (byte) casts below truncate it.
                    var color=Vector4.Clamp((geometry.VertexColors.Count==0 ? Vector4.One : geometry.VertexColors[v])*material.Color,Vector4.Zero,Vector4.One);
                    // S and T are in texels times 32; for example u 0.5 on a 32-wide texture gives
                    // 512.
                    int s=Coordinate(uv.X,material.Width); int t=Coordinate(uv.Y,material.Height);
                    source.AppendLine($"    {{{{{{{(int)MathF.Round(vertex.X)}, {(int)MathF.Round(vertex.Y)}, {(int)MathF.Round(vertex.Z)}}}, 0, {{{s}, {t}}}, {{0x{(byte)(color.X*255):x2}, 0x{(byte)(color.Y*255):x2}, 0x{(byte)(color.Z*255):x2}, 0x{(byte)(color.W*255):x2}" + "}}},");
                }
                source.AppendLine("};");
            }
            source.AppendLine($"const Gfx {name}[] = {{\n    gsDPPipeSync(),\n    gsSPClearGeometryMode(G_LIGHTING),");
            // The mask arguments are log2 of the size, truncated for sizes that are not powers of
            // two.
            if (material.Pixels!=null)
                source.AppendLine($"    gsDPSetCombineMode(G_CC_MODULATEIA, G_CC_MODULATEIA),\n    gsSPTexture(0xFFFF, 0xFFFF, 0, G_TX_RENDERTILE, G_ON),\n    gsDPLoadTextureBlock({name}_texture, G_IM_FMT_RGBA, G_IM_SIZ_16b, {material.Width}, {material.Height}, 0, {AddressModeToC(material.WrapS)}, {AddressModeToC(material.WrapT)}, {(int)Math.Log2(material.Width)}, {(int)Math.Log2(material.Height)}, G_TX_NOLOD, G_TX_NOLOD),");
            else
                source.AppendLine("    gsSPTexture(0xFFFF, 0xFFFF, 0, G_TX_RENDERTILE, G_OFF),\n    gsDPSetCombineMode(G_CC_SHADE, G_CC_SHADE),");
            // Each triangle loads its three vertices into slots 0-2 and then draws them.
            foreach (int triangle in group)
                source.AppendLine($"    gsSPVertex({symbol}_v{triangle}, 3, 0),\n    gsSP1Triangle(0, 1, 2, 0x0),");
            // Restores untextured shading and lighting so the next display list starts from a
            // known state.
            source.AppendLine("    gsSPTexture(0xFFFF, 0xFFFF, 0, G_TX_RENDERTILE, G_OFF),\n    gsDPPipeSync(),\n    gsDPSetCombineMode(G_CC_SHADE, G_CC_SHADE),\n    gsSPSetGeometryMode(G_LIGHTING),\n    gsSPEndDisplayList(),\n};");
            // A group is transparent if its material says so or if any vertex alpha is below
            // 0.999.
            bool transparent=material.Transparent || group.Any(i=>{ var t=geometry.Triangles[i];
                return geometry.VertexColors.Count>0 && new[]{t.Item1,t.Item2,t.Item3}.Any(v=>geometry.VertexColors[v].W<0.999f); });
            lists.Add((name,transparent?"LAYER_TRANSPARENT":"LAYER_OPAQUE"));
        }
        return new(source.ToString(),lists,assets);
    }
    static int Coordinate(float uv,int dimension)
    {
        float value=MathF.Round(uv*dimension*32);
        // Rejects NaN, infinity and values outside the signed 16-bit range that a Vtx texture
        // coordinate can hold.
        if (!float.IsFinite(value) || value < short.MinValue || value > short.MaxValue)
            throw new ArgumentException("UV tiling exceeds the N64 signed 16-bit coordinate range. Reduce texture tiling before import.");
        return (int)value;
    }
    /// <summary>
    /// Mirror sets both wrap and mirror flags; any mode other than Mirror or Clamp wraps.
    /// </summary>
    internal static string AddressModeToC(TextureAddressMode mode) => mode switch
    {
        TextureAddressMode.Mirror => "G_TX_WRAP | G_TX_MIRROR",
        TextureAddressMode.Clamp => "G_TX_CLAMP",
        _ => "G_TX_WRAP",
    };
}
