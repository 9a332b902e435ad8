using OpenTK.Mathematics;
using Sm64DecompLevelViewer.Models;

namespace Sm64DecompLevelViewer.Rendering;

/// <summary>
/// A run of uploaded vertices that share one texture and render state.
/// </summary>
public struct DrawCall
{
    public int StartIndex { get; set; }
    public int VertexCount { get; set; }
    public int TextureId { get; set; }
    public Vector3? Color { get; set; }
    public bool BlendTextureWithShade { get; set; }
    public bool TextureGenerated { get; set; }
    public bool LightingEnabled { get; set; }
    public bool DecalTexture { get; set; }
    public TextureAddressMode TextureAddressS { get; set; }
    public TextureAddressMode TextureAddressT { get; set; }
    public float Opacity { get; set; }
}
