using OpenTK.Graphics.OpenGL4;
using StbImageSharp;

namespace Sm64DecompLevelViewer.Rendering;

/// <summary>
/// Uploads PNG textures to the current GL context once per path. Paths may be absolute or relative
/// to the project root.
/// </summary>
public sealed class TextureLoader
{
    private readonly string _projectRoot;
    private readonly Dictionary<string, int> _textures = new(StringComparer.OrdinalIgnoreCase);

    public TextureLoader(string projectRoot)
    {
        _projectRoot = projectRoot;
    }

    /// <summary>
    /// The GL texture of an image, or 0 when it is missing or unreadable. A failure is remembered,
    /// so a broken file is not read on every frame.
    /// </summary>
    public int LoadTexture(string path)
    {
        string fullPath = Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(_projectRoot, path));
        if (_textures.TryGetValue(fullPath, out int cached)) return cached;
        int texture = 0;
        try
        {
            if (File.Exists(fullPath))
            {
                using var stream = File.OpenRead(fullPath);
                var image = ImageResult.FromStream(stream, ColorComponents.RedGreenBlueAlpha);
                texture = GL.GenTexture();
                GL.BindTexture(TextureTarget.Texture2D, texture);
                GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, image.Width, image.Height, 0, PixelFormat.Rgba, PixelType.UnsignedByte, image.Data);
                // Clamping and mirroring are done by the visual shader, so the sampler repeats and
                // filters bilinearly as the console does.
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMinFilter.Linear);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.Repeat);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.Repeat);
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            Console.WriteLine($"Texture unavailable {fullPath}: {ex.Message}");
            texture = 0;
        }
        return _textures[fullPath] = texture;
    }
}
