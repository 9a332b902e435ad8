namespace Sm64DecompLevelViewer.Services;

/// <summary>Ordered SM64 envelope row.</summary>
public readonly record struct Sm64EnvelopePoint(int Delay, int Target);

/// <summary>
/// A decoded SM64 sound-font instrument.
/// </summary>
public sealed record Sm64Instrument(string SamplePath, double Tuning, bool IsPercussion,
    byte? Pan, byte ReleaseRate, Sm64EnvelopePoint[] Envelope);
