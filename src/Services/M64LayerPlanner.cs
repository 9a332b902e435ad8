/*
 * Splits one channel's notes into at most maximumLayers lists, with no two overlapping notes in a
 * list. It places notes greedily, first fit, in start-tick then layer-index order. Invalid notes,
 * or overlap needing more lists, throw instead of dropping notes.
 */
namespace Sm64DecompLevelViewer.Services;

internal static class M64LayerPlanner {
    public static List<List<M64Note>> Split(IEnumerable<M64Note> notes, int maximumLayers = 4) {
        var result = new List<List<M64Note>>();
        foreach (var note in notes.OrderBy(n => n.StartTick).ThenBy(n => n.LayerIndex)) {
            if (note.StartTick < 0 || note.DurationTicks is < 1 or > 32767 || note.Pitch > 127 || note.Velocity > 127 || note.CommandType > 2)
                throw new InvalidOperationException("Notes need nonnegative start ticks, pitches/velocities 0–127, and durations 1–32767 ticks.");
            if ((long)note.StartTick + note.DurationTicks > int.MaxValue)
                throw new InvalidOperationException("A note extends beyond the supported timeline.");
            // A note joins the first layer whose last note ends at or before its start, with long
            // sums to avoid overflow; notes at 0–96 and 48–96 need two layers, and a note at 96
            // reuses the first.
            var layer = result.FirstOrDefault(l => (long)l[^1].StartTick + l[^1].DurationTicks <= note.StartTick);
            if (layer is null) {
                if (result.Count == maximumLayers)
                    throw new InvalidOperationException(
                        $"Saving this channel needs more than four M64 layers at tick {note.StartTick}. " +
                        "Overlapping notes are supported, but each channel has four layer slots. " +
                        "Preview can still play these notes. For a harmony, use Duplicate Channel with an unused " +
                        "channel and transpose that copy. No notes were discarded.");
                result.Add(layer = []);
            }
            layer.Add(note);
        }
        // Empty input still yields one empty layer.
        if (result.Count == 0) result.Add([]);
        return result;
    }
}
