/*
 * Adds a fixed-gain echo to each stereo channel with one ring buffer per side. Each Process call
 * returns what was written one buffer length earlier, then stores the new send plus that output
 * times the feedback gain. Clear empties both buffers.
 */
using System;

namespace Sm64DecompLevelViewer.Services;

/// <summary>
/// A feedback delay line per channel with a fixed feedback gain.
/// </summary>
internal sealed class Sm64Reverb
{
    private readonly double[] _left, _right;
    private int _position;

    public Sm64Reverb(int sampleRate)
    {
        // The buffer is 3072 samples long at 32000 Hz and is scaled for other rates, so at 44100
        // Hz it holds round(4233.6) = 4234 samples.
        _left = new double[(int)Math.Round(3072 * sampleRate / 32000.0)];
        _right = new double[_left.Length];
    }

    public (double Left, double Right) Process(double sendLeft, double sendRight)
    {
        double outputLeft = _left[_position], outputRight = _right[_position];
        // Clamping each stored sample to -1..1 keeps the feedback bounded even when loud sends
        // keep arriving.
        _left[_position] = Math.Clamp(sendLeft + outputLeft * 0.374969482421875, -1, 1);
        _right[_position] = Math.Clamp(sendRight + outputRight * 0.374969482421875, -1, 1);
        if (++_position == _left.Length) _position = 0;
        return (outputLeft, outputRight);
    }

    public void Clear()
    {
        Array.Clear(_left);
        Array.Clear(_right);
        _position = 0;
    }
}
