/*
 * Chooses which notes a preview window sounds and where playback ends.
 */
namespace Sm64DecompLevelViewer.Services;

internal static class M64PreviewSchedule {
    /// <summary>
    /// Keeps notes starting in [fromTick, toTick). includeSustained adds earlier notes still
    /// sounding at fromTick by gated length. includeAtCursor adds notes exactly at an empty
    /// window's cursor.
    /// </summary>
    public static IEnumerable<M64Note> GetNotes(
        IEnumerable<M64Note> notes,
        double fromTick,
        double toTick,
        bool includeSustained = false,
        bool includeAtCursor = false) =>
        notes
            .Where(note =>
                (note.StartTick < toTick
                 || (includeAtCursor && note.StartTick == fromTick && fromTick == toTick))
                && (note.StartTick >= fromTick
                    || (includeSustained
                        && note.StartTick + Sm64NoteTiming.GetDurationTicks(note.DurationTicks, note.Gate, note.CommandType) > fromTick)))
            .OrderBy(note => note.StartTick);
    /// <summary>
    /// Uses raw durations, gives 480 with no notes and never returns below 1.
    /// </summary>
    public static int GetEndTick(IEnumerable<M64Track> tracks) => Math.Max(1, tracks
        .SelectMany(track => track.Notes)
        .Select(note => note.StartTick + note.DurationTicks)
        .DefaultIfEmpty(480)
        .Max());
    /// <summary>
    /// A looping sequence with a positive end stops exactly there.
    /// </summary>
    public static int GetTransportEndTick(
        IEnumerable<M64Track> tracks,
        int sequenceEndTick,
        bool hasSequenceLoop) =>
        hasSequenceLoop && sequenceEndTick > 0
            ? sequenceEndTick
            : Math.Max(sequenceEndTick, GetEndTick(tracks));
}
internal readonly record struct M64ChannelStart(byte Channel, int PointerOffset, int Offset, int Tick);
