/*
 * Holds a macro preset's parameter plus behavior and model names, both empty by default.
 */
namespace Sm64DecompLevelViewer.Services;

public class MacroPreset
{
    public int Param { get; set; }
    public string Behavior { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
}
