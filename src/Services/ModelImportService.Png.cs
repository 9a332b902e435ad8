using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Sm64DecompLevelViewer.Services;

// The PNG encoder needs WPF imaging, so it sits apart from the import logic, which runs on net10.0.
public static partial class ModelImportService
{
    public static byte[] EncodePng(ImportedMaterial material)
    {
        var encoder = new PngBitmapEncoder();
        var bgra = (byte[])material.Pixels!.Clone();
        // Bgra32 wants blue first, so red and blue swap in a copy, leaving the material's RGBA
        // untouched.
        for (int i = 0; i < bgra.Length; i += 4) (bgra[i], bgra[i + 2]) = (bgra[i + 2], bgra[i]);
        encoder.Frames.Add(BitmapFrame.Create(BitmapSource.Create(material.Width, material.Height, 96, 96, PixelFormats.Bgra32, null, bgra, material.Width * 4)));
        using var stream = new MemoryStream(); encoder.Save(stream); return stream.ToArray();
    }
}
