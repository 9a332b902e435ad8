namespace Sm64DecompLevelViewer.Services;

/// <summary>
/// One (bank, instrument, pitch) use of a sample, with the evidence for it and whether
/// it is certain.
/// </summary>
internal sealed record SampleNoteUse(int Bank, int Instrument, int Pitch, string Evidence, bool Certain);
