/*
 * Lists the display names of the chaos tools in a fixed order.
 */
namespace Sm64DecompLevelViewer.Services.Chaos;

/// <summary>Names of the chaos tools.</summary>
internal static class ChaosTuning
{
    internal static readonly string[] Tools =
    [
        "M64", "samples", "textures", "display lists", "collision",
        "models", "Goddard", "animations", "HUD"
    ];
}
