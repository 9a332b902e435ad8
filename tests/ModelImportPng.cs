namespace Sm64DecompLevelViewer.Services;

// The WPF PNG encoder (src/Services/ModelImportService.Png.cs) cannot run on net10.0; imports
// tested here carry no texture pixels, so nothing reaches this.
public static partial class ModelImportService
{
    public static byte[] EncodePng(ImportedMaterial material) => throw new PlatformNotSupportedException("PNG encoding needs WPF imaging.");
}
