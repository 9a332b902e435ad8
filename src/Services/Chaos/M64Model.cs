/*
 * Declares how a chaos run ended and which kind of musical value is involved.
 */
namespace Sm64DecompLevelViewer.Services.Chaos;

internal enum ChaosRunStatus
{
    Completed,
    Cancelled,
    Failed,
    RecoveryRequired
}

internal enum M64ValueKind
{
    Pitch,
    Velocity,
    Gate,
    Tempo,
    Volume,
    Pan,
    Reverb,
    PitchBend,
    Release,
    Instrument,
    NoteDuration
}
