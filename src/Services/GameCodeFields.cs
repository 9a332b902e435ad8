namespace Sm64DecompLevelViewer.Services;

/// <summary>The editable fields of one existing game-code statement, with help text for the inspector.</summary>
public sealed record GameCodeFields(string First, string Second, string DataType, bool HasSecond, bool HasType, string Help);
