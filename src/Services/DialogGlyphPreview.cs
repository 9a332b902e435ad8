/*
 * Renders dialog text as a WPF element using per-character glyph images found under
 * textures/segment2 in a project root. The constructor tries one PNG per entry of Characters. It
 * turns 16x8 images into 8x16 and keeps 8x16 ones as they are, while other sizes and unreadable
 * files leave that character without a glyph. OnRender walks Text, draws loaded glyphs and falls
 * back to Arial text for everything else.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Sm64DecompLevelViewer.Services;

/// <summary>Draws a dialog entry with the game's proportional font atlas.</summary>
public sealed class DialogGlyphPreview : FrameworkElement
{
    private const string Characters =
        "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ" +
        "abcdefghijklmnopqrstuvwxyz";

    /// <summary>
    /// Advance widths parallel to Characters: 62 entries for 62 characters, so Widths[i] belongs to
    /// Characters[i].
    /// </summary>
    private static readonly int[] Widths =
    {
        7, 7, 7, 7, 7, 7, 7, 7, 7, 7,
        6, 6, 6, 6, 6, 6, 6, 6, 5, 6,
        6, 5, 8, 8, 6, 6, 6, 6, 6, 5,
        6, 6, 8, 7, 6, 6, 6, 5, 5, 6,
        5, 5, 6, 5, 4, 5, 5, 3, 7, 5,
        5, 5, 6, 5, 5, 5, 5, 5, 7, 7,
        5, 5
    };

    private readonly Dictionary<char, BitmapSource> _glyphs = new();

    public string Text { get; set; } = "";
    /// <summary>
    /// True only when every one of the 62 characters got a glyph.
    /// </summary>
    public bool HasGameFont => _glyphs.Count == Characters.Length;

    public DialogGlyphPreview(string root)
    {
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.NearestNeighbor);
        for (int i = 0; i < Characters.Length; i++)
        {
            // File names use the hex value 0x5900 + 64·i in five digits, tried in uppercase first
            // and then lowercase; for i = 10 that is 05B80, then 05b80.
            string path = Path.Combine(
                root,
                "textures",
                "segment2",
                $"font_graphics.{0x5900 + i * 64:X5}.ia4.png");
            if (!File.Exists(path))
            {
                path = Path.Combine(
                    root,
                    "textures",
                    "segment2",
                    $"font_graphics.{0x5900 + i * 64:x5}.ia4.png");
            }
            try
            {
                if (!File.Exists(path)) continue;

                BitmapImage atlas = new();
                atlas.BeginInit();
                // OnLoad decodes the file during EndInit so the file is not kept open, and Freeze
                // lets the bitmap be shared and drawn later.
                atlas.CacheOption = BitmapCacheOption.OnLoad;
                atlas.UriSource = new Uri(path);
                atlas.EndInit();
                atlas.Freeze();

                if (atlas.PixelWidth == 16 && atlas.PixelHeight == 8)
                {
                    FormatConvertedBitmap converted = new(
                        atlas,
                        PixelFormats.Bgra32,
                        null,
                        0);
                    byte[] source = new byte[16 * 8 * 4];
                    converted.CopyPixels(source, 16 * 4, 0);
                    byte[] rotated = new byte[source.Length];
                    // Each destination pixel (x, y) in the 8-wide result takes source column 15 -
                    // y, row 7 - x, which reflects the image across its anti-diagonal; destination
                    // (0, 0) comes from source (15, 7).
                    for (int y = 0; y < 16; y++)
                        for (int x = 0; x < 8; x++)
                            Array.Copy(
                                source,
                                ((7 - x) * 16 + (15 - y)) * 4,
                                rotated,
                                (y * 8 + x) * 4,
                                4);
                    BitmapSource glyph = BitmapSource.Create(
                        8,
                        16,
                        96,
                        96,
                        PixelFormats.Bgra32,
                        null,
                        rotated,
                        8 * 4);
                    glyph.Freeze();
                    _glyphs[Characters[i]] = glyph;
                }
                else if (atlas.PixelWidth == 8 && atlas.PixelHeight == 16)
                {
                    _glyphs[Characters[i]] = atlas;
                }
            }
            catch (Exception ex) when (ex is IOException
                or FileFormatException
                or NotSupportedException
                or UnauthorizedAccessException)
            {
                // Keep the real text and propagate unrelated application faults.
            }
        }
    }

    protected override void OnRender(DrawingContext dc)
    {
        double x = 0, y = 0;
        foreach (char c in Text)
        {
            // A newline starts a new 16-pixel row; a space draws nothing and advances 5.
            if (c == '\n') { x = 0; y += 16; continue; }
            if (c == ' ') { x += 5; continue; }
            int index = Characters.IndexOf(c);
            if (_glyphs.TryGetValue(c, out BitmapSource? glyph))
                dc.DrawImage(glyph, new Rect(x, y, 8, 16));
            else
                dc.DrawText(
                    new FormattedText(
                        c.ToString(),
                        CultureInfo.InvariantCulture,
                        FlowDirection.LeftToRight,
                        new Typeface("Arial"), 10, Brushes.White, 1),
                    new Point(x, y));
            // Glyphs are drawn 8 wide but advance only by their table width; characters outside
            // Characters, such as '!', advance 5 whether or not they are drawn.
            x += index >= 0 ? Widths[index] : 5;
        }
    }
}
