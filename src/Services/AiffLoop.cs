namespace Sm64DecompLevelViewer.Services;

/// <summary>
/// A sample's sustain loop in frames, end exclusive. Count is the loop count from the codec loop
/// chunk, or -1 for an INST loop; Bidirectional is an INST play mode of 2 (back and forth).
/// </summary>
internal readonly record struct AiffLoop(int Start, int End, int Count, bool Bidirectional);
