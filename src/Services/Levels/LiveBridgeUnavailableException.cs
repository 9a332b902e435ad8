using System;
using System.IO;

namespace Sm64DecompLevelViewer.Services.Levels;

/// <summary>
/// The emulator cannot take a live request right now (not listening, no matching ROM, or not in the
/// selected area). The editor keeps the edit and retries; the message says what the user must do.
/// </summary>
public sealed class LiveBridgeUnavailableException : IOException
{
    public LiveBridgeUnavailableException(Exception inner)
        : base("KernelN64 is not reachable. Start it with the live editing bridge enabled. Retrying automatically...", inner) { }

    public LiveBridgeUnavailableException(Exception inner, string message) : base(message, inner) { }
}
