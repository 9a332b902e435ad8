/*
 * Produces a per-sample gain by stepping through SM64 envelope rows at the given sample rate.
 * Delays are in 1/240-second units. Each row's target is scaled by short.MaxValue into the 0..1
 * range and approached linearly. Releasing replaces the row walk with a fixed-rate decay that ends
 * the note. The caller must call Next once per output sample, because all timing counts those
 * calls.
 */
using System;

namespace Sm64DecompLevelViewer.Services;

/// <summary>
/// Executes rows from an SM64 sound-font envelope.  A row with delay 0 ends the note;
/// negative delays are the driver's hang, goto, and restart controls.
/// </summary>
internal sealed class Sm64Envelope
{
    private readonly Sm64EnvelopePoint[] _points;
    private readonly byte _releaseRate;
    private readonly int _sampleRate;
    /// <summary>
    /// _index is the next row to read, _remaining counts samples left in the current ramp, and
    /// _step is the change added to _value on each of those samples.
    /// </summary>
    private int _index;
    private int _remaining;
    private double _value;
    private double _step;
    private bool _hang;

    public Sm64Envelope(Sm64EnvelopePoint[] points, byte releaseRate, int sampleRate)
    {
        _points = points;
        _releaseRate = releaseRate;
        _sampleRate = sampleRate;
    }
    public bool Finished { get; private set; }

    public double Next(bool releasing)
    {
        if (Finished) return 0;
        if (releasing)
        {
            // Release falls by max(1, releaseRate)*24/32767 per 1/240 second, spread over the
            // samples in that interval. The note ends once the level drops to 100/32767 or below.
            _value = Math.Max(0, _value - Math.Max(1, (int)_releaseRate) * 24.0 / short.MaxValue * 240.0 / _sampleRate);
            if (_value <= 100.0 / short.MaxValue) Finished = true;
        }
        else if (_points.Length == 0)
            _value = Math.Min(1, _value + 240.0 / _sampleRate);
        else if (!_hang)
        {
            // The guard caps how many rows are read per sample, so a chain of goto or restart rows
            // with no delay cannot loop forever. Reading past the last row holds the current
            // level.
            for (int guard = 0; _remaining == 0 && !_hang && !Finished && guard < 32; guard++)
            {
                if (_index >= _points.Length) { _hang = true; break; }
                var point = _points[_index++];
                if (point.Delay == -1) _hang = true;
                else if (point.Delay == -2) _index = Math.Clamp(point.Target, 0, _points.Length);
                else if (point.Delay == -3) _index = 0;
                else if (point.Delay <= 0) Finished = true;
                else
                {
                    // At 32000 Hz, a delay of 8 gives round(8*32000/240) = 1067 samples, with at
                    // least 1 sample.
                    _remaining = Math.Max(1, (int)Math.Round(point.Delay * _sampleRate / 240.0));
                    _step = (Math.Clamp(point.Target / (double)short.MaxValue, 0, 1) - _value) / _remaining;
                }
            }
            if (_remaining > 0) { _value += _step; _remaining--; }
        }
        double amplitude = _value * (_points.Length == 0 ? 1 : 1.4246521739130436);
        // The level is squared before it is returned, and 0 is returned once the note has
        // finished.
        return Finished ? 0 : amplitude * amplitude;
    }
}
