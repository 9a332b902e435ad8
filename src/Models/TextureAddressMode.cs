namespace Sm64DecompLevelViewer.Models;

/// <summary>
/// The numbers are the ones the visual shader reads: 0 repeats, 2 mirrors, anything else clamps.
/// </summary>
public enum TextureAddressMode
{
    Repeat = 0,
    Clamp = 1,
    Mirror = 2
}
