using System.Collections.Generic;

namespace Sm64DecompLevelViewer.Services;

/// <summary>
/// A tempo change at a sequence tick.
/// </summary>
public readonly record struct M64TempoChange(int Tick, double Bpm);

/// <summary>
/// Converts between sequence ticks and seconds, taking the tempo changes of the
/// sequence into account.
/// </summary>
public sealed class M64TempoMap
{
    private readonly List<M64TempoChange> _changes;

    // Ticks per quarter note.
    private const double TicksPerBeat = 48.0;

    public M64TempoMap(double initialBpm = 120.0)
    {
        // The map always holds a change at tick 0, so both conversions start from a known tempo.
        _changes = new List<M64TempoChange>(1) { new(0, initialBpm) };
    }

    public IReadOnlyList<M64TempoChange> Changes => _changes.AsReadOnly();

    internal void Reset(double bpm)
    {
        _changes.Clear();
        _changes.Add(new M64TempoChange(0, bpm));
    }

    internal void SetTempo(int tick, double bpm)
    {
        if (tick < 0 || !double.IsFinite(bpm) || bpm <= 0) throw new System.ArgumentOutOfRangeException();
        // The list stays sorted by tick, and a second tempo at the same tick replaces the first
        // instead of adding a duplicate.
        int insertionPoint = _changes.FindIndex(change => change.Tick >= tick);
        var change = new M64TempoChange(tick, bpm);
        if (insertionPoint < 0) _changes.Add(change);
        else if (_changes[insertionPoint].Tick == tick) _changes[insertionPoint] = change;
        else _changes.Insert(insertionPoint, change);
    }

    /// <summary>
    /// The BPM in effect at the given tick. A tick before the first change holds the
    /// first change's value.
    /// </summary>
    public double GetTempoAt(double tick)
    {
        for (int i = _changes.Count - 1; i >= 0; i--)
        {
            if (_changes[i].Tick <= tick) return _changes[i].Bpm;
        }
        return _changes[0].Bpm;
    }

    public double TickToSeconds(double tick)
    {
        tick = System.Math.Max(0.0, tick);
        double seconds = 0.0;
        for (int i = 0; i < _changes.Count; i++)
        {
            var change = _changes[i];
            double end = i + 1 < _changes.Count ? System.Math.Min(tick, _changes[i + 1].Tick) : tick;
            // Seconds per tick at a segment's tempo is 60 / (bpm * 48). At 120 BPM that is 60 /
            // 5760, about 0.0104 s, so 96 ticks last one second.
            seconds += (end - change.Tick) * 60.0 / (change.Bpm * TicksPerBeat);
            // The conversion stops at the segment that contains the target tick, so later changes
            // add nothing to the total.
            if (end >= tick) return seconds;
        }
        return seconds;
    }

    public double SecondsToTick(double seconds)
    {
        seconds = System.Math.Max(0.0, seconds);
        for (int i = 0; i < _changes.Count; i++)
        {
            var change = _changes[i];
            double ticksPerSecond = change.Bpm * TicksPerBeat / 60.0;
            // The last change has no end, so any remaining seconds extend it without limit.
            if (i + 1 == _changes.Count) return change.Tick + seconds * ticksPerSecond;

            double durationSeconds = (_changes[i + 1].Tick - change.Tick) / ticksPerSecond;
            if (seconds <= durationSeconds) return change.Tick + seconds * ticksPerSecond;
            // Whole segments are used up in order before the remainder is placed inside a segment.
            seconds -= durationSeconds;
        }
        return 0.0;
    }

    /// <summary>
    /// Going through seconds lets the advance cross tempo changes at the right rates.
    /// </summary>
    public double Advance(double startTick, double elapsedSeconds) =>
        SecondsToTick(TickToSeconds(startTick) + System.Math.Max(0.0, elapsedSeconds));

    /// <summary>
    /// Wall-clock duration of <paramref name="durationTicks"/> ticks that begin at the
    /// given sequence tick.
    /// </summary>
    public double GetDurationSeconds(double startTick, double durationTicks) =>
        TickToSeconds(startTick + System.Math.Max(0.0, durationTicks)) - TickToSeconds(startTick);
}
