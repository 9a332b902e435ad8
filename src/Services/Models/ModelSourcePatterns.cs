using System.Text.RegularExpressions;

namespace Sm64DecompLevelViewer.Services.Models;

/// <summary>
/// The Gfx commands the display-list interpreter reads, one pattern each.
/// </summary>
internal static class ModelSourcePatterns
{
    /// <summary>Group 1 is the list name; the match ends at the opening brace.</summary>
    internal static readonly Regex DisplayListPattern = new(@"\bGfx\s+(\w+)\s*\[[^\]]*\]\s*=\s*\{", RegexOptions.Compiled);
    /// <summary>Group 1 is the Lights symbol of a diffuse light (the ".l" member).</summary>
    internal static readonly Regex SpLightPattern = new(@"gsSPLight\(\s*&?\s*(\w+)\s*\.\s*l\b", RegexOptions.Compiled);
    /// <summary>Group 1 is the image address, a symbol optionally with an offset.</summary>
    internal static readonly Regex SetTextureImagePattern = new(@"gsDPSetTextureImage\(\s*[^,]+,\s*[^,]+,\s*[^,]+,\s*([^)]+?)\s*\)", RegexOptions.Compiled);
    /// <summary>Group 1 array, group 2 optional start within it ("a + 9" or "&amp;a[9]"), group 3 count, group 4 buffer slot.</summary>
    internal static readonly Regex SpVertexPattern = new(@"gsSPVertex\(\s*&?\s*(\w+)\s*(?:(?:\+|\[)\s*(\d+)\s*\]?\s*)?,\s*(\d+)\s*,\s*(\d+)\s*\)", RegexOptions.Compiled);
    /// <summary>Groups 1-3 and 4-6 are the buffer slots of the two triangles.</summary>
    internal static readonly Regex Sp2TrianglesPattern = new(@"gsSP2Triangles\(\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)\s*,\s*\w+\s*,\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)\s*,\s*\w+\s*\)", RegexOptions.Compiled);
    /// <summary>Groups 1-3 are the buffer slots of the triangle.</summary>
    internal static readonly Regex Sp1TrianglePattern = new(@"gsSP1Triangle\(\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)\s*,\s*\w+\s*\)", RegexOptions.Compiled);
}
