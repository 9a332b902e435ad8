/*
 * Pairs a target path with its replacement path, compared by value.
 */
namespace Sm64DecompLevelViewer.Services.Chaos;

internal sealed record ChaosReplacement(string TargetPath, string ReplacementPath);
