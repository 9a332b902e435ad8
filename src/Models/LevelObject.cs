/*
 * Mutable record of one placed level object: model and preset names, integer position and
 * rotation, packed parameters, behavior and area, plus where it came from and flags for deleted or
 * newly added objects.
 */
namespace Sm64DecompLevelViewer.Models;

public class LevelObject
{
    public string ModelName { get; set; } = string.Empty;
    public string PresetName { get; set; } = string.Empty;
    public int X { get; set; }
    public int Y { get; set; }
    public int Z { get; set; }
    public int RX { get; set; }
    public int RY { get; set; }
    public int RZ { get; set; }
    public uint Params { get; set; }
    /// <summary>
    /// RawParams, RawActs and SourceFile have no initializer, so they stay null until set, unlike
    /// the string properties that default to empty.
    /// </summary>
    public string RawParams { get; set; }
    public string RawActs { get; set; }
    public string SourceFile { get; set; }
    public int SourceIndex { get; set; }
    public int SourceLength { get; set; }
    public ObjectSourceType SourceType { get; set; }
    public bool IsDeleted { get; set; }
    public bool IsNew { get; set; }
    public string Behavior { get; set; } = string.Empty;
    public int AreaIndex { get; set; } = -1;
}
