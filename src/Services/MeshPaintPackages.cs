/*
 * Describes textures offered for mesh painting and the materials read from imported models.
 * MeshPaintTexture turns one texture symbol into the display-list text that loads it.
 * ImportedMaterial holds one material's colour and its RGBA pixels.
 */
using Sm64DecompLevelViewer.Models;
using System.IO;

namespace Sm64DecompLevelViewer.Services;

public sealed record MeshPaintTexture(string Symbol, string Path, int Width, int Height, string Format, string Size)
{
    public override string ToString() => $"{Symbol} ({Width} x {Height})";
    public string Load(TextureAddressMode s, TextureAddressMode t) {
        static string Address(TextureAddressMode mode) => mode switch { TextureAddressMode.Mirror => "G_TX_MIRROR", TextureAddressMode.Clamp => "G_TX_CLAMP", _ => "G_TX_WRAP" };
        // The mask arguments are Log2 of the sides, so a 32 x 16 texture gives 5 and 4. For "4b"
        // the size argument is left out, because the _4b macro is called without it.
        var args = $"{Symbol}, {Format}, {(Size == "4b" ? "" : "G_IM_SIZ_" + Size + ", ")}{Width}, {Height}, 0, {Address(s)}, {Address(t)}, {(int)Math.Log2(Width)}, {(int)Math.Log2(Height)}, G_TX_NOLOD, G_TX_NOLOD";
        // The text ends with a newline and an indent, so the next command can be appended
        // directly.
        return $"gsDPPipeSync(),\n    gsDPLoadTextureBlock{(Size == "4b" ? "_4b" : "")}({args}),\n    ";
    }
}

public sealed class ImportedMaterial
{
    public string Name { get; set; } = "Material";
    public byte[]? Pixels { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public OpenTK.Mathematics.Vector4 Color { get; set; } = OpenTK.Mathematics.Vector4.One;
    public TextureAddressMode WrapS { get; set; }
    public TextureAddressMode WrapT { get; set; }
    public int UvChannel { get; set; }
    /// <summary>
    /// Reads the fourth byte of each pixel, so Pixels must hold at least Width * Height * 4 bytes.
    /// </summary>
    public bool Transparent => Color.W < 0.999f || (Pixels is not null && Enumerable.Range(0, Width * Height).Any(i => Pixels[i * 4 + 3] < 255));
}
