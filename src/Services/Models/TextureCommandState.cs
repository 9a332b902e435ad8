using System.Text.RegularExpressions;
using OpenTK.Mathematics;

namespace Sm64DecompLevelViewer.Services.Models;

/// <summary>
/// The texture commands of a display list as written: the run of image, tile and load commands
/// that last set the texture, so a triangle can restore its texture after an edit.
/// </summary>
internal sealed class TextureCommandState
{
    private readonly List<string> _commands = [];
    private bool _closed;

    public bool TextureGenerated { get; set; }

    /// <summary>
    /// The texel offset of the current image address within its texture, for example one row down
    /// for "tex + 64" with a 32-texel-wide 16-bit image.
    /// </summary>
    public Vector2 ImageOffset { get; private set; }

    /// <summary>
    /// Texture commands extend the current run; any other command closes it, so the next texture
    /// command starts a new one.
    /// </summary>
    public void Track(string type, string text)
    {
        if (type is not ("texture" or "loadTexture" or "tile" or "textureRestore")) { _closed = _commands.Count > 0; return; }
        if (_closed) { _commands.Clear(); _closed = false; }
        _commands.Add(text.Trim());
    }

    /// <summary>
    /// Returns the texture symbol of an address such as "tex", "tex + 0x800" or "&amp;tex[64]", and
    /// records its offset in texels when size (bits per texel) and width are known.
    /// </summary>
    public string? SetImageAddress(string address, int size, int width)
    {
        Match match = Regex.Match(address.Trim(), @"^\(?\s*&?\s*(\w+)\s*(?:\+\s*(\w+)|\[\s*(\w+)\s*\])?");
        if (!match.Success) return null;
        string offsetText = match.Groups[2].Success ? match.Groups[2].Value : match.Groups[3].Value;
        int bytes = offsetText.Length > 0 ? ObjectParser.Number(offsetText) : 0;
        int texel = size > 0 ? bytes * 8 / size : 0;
        ImageOffset = width > 0 && texel > 0 ? new Vector2(texel % width, texel / width) : Vector2.Zero;
        return match.Groups[1].Value;
    }

    /// <summary>The current run joined as source text, or null when no texture command was seen.</summary>
    public string? Snapshot() => _commands.Count == 0 ? null : string.Join(",\n    ", _commands) + ",\n    ";
}
