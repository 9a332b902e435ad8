using System;

namespace Sm64DecompLevelViewer.Services;

/// <summary>
/// Converts a note's delay and gate into the number of ticks it sounds.
/// Command type 1 ignores the gate and spans the complete delay.
/// </summary>
internal static class Sm64NoteTiming
{
    /// <summary>
    /// The gate cuts gate/256 of the delay. Example: delay 96, gate 64 gives 96 - 24 = 72 ticks.
    /// The result is at least 1 tick even when delay is zero or negative.
    /// </summary>
    public static int GetDurationTicks(int delay, byte gate, byte commandType)
    {
        int gatedTicks = commandType == 1
            ? 0
            : (int)((long)Math.Max(0, delay) * gate / 256);
        return Math.Max(1, delay - gatedTicks);
    }
}
