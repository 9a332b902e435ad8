/*
 * Describes one mesh triangle by three vertex indices plus the state it is drawn with: texture
 * name and offset, addressing modes, shade blending, decal, generated texture, lighting and
 * opacity, and fields recording the display list source it came from.
 */
using OpenTK.Mathematics;

namespace Sm64DecompLevelViewer.Models;

public class ModelTriangle
{
    public int V1 { get; set; }
    public int V2 { get; set; }
    public int V3 { get; set; }
    public string? TextureName { get; set; }
    public Vector2 TextureOffset { get; set; }
    public string? SourceDisplayList { get; set; }
    public int SourceTrianglePart { get; set; }
    public string? SourceTextureImage { get; set; }
    public bool SourceTextureEnabled { get; set; }
    public string? SourceTextureRestore { get; set; }
    public string? ShadeLightSymbol { get; set; }
    public bool BlendTextureWithShade { get; set; }
    public TextureAddressMode TextureAddressS { get; set; }
    public TextureAddressMode TextureAddressT { get; set; }
    public bool DecalTexture { get; set; }
    public bool TextureGenerated { get; set; }
    /// <summary>
    /// Defaults to -1 when no source command is recorded; new triangles are lit and fully opaque
    /// unless changed.
    /// </summary>
    public int SourceCommandIndex { get; set; } = -1;
    public bool LightingEnabled { get; set; } = true;
    public float Opacity { get; set; } = 1f;

    /// <summary>
    /// Sets only the indices and texture name; every other property keeps its default.
    /// </summary>
    public ModelTriangle(int v1, int v2, int v3, string? textureName = null)
    {
        V1 = v1;
        V2 = v2;
        V3 = v3;
        TextureName = textureName;
    }
}
