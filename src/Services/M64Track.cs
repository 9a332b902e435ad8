namespace Sm64DecompLevelViewer.Services;

/// <summary>
/// One sequence channel as the note editor sees it: its opening settings and every note its
/// layers play, on one timeline across all of the channel's scripted starts.
/// </summary>
public class M64Track
{
    public byte ChannelIndex { get; set; }
    public byte Instrument { get; set; }
    public byte Volume { get; set; } = 127;
    public byte Bank { get; set; }
    public List<M64Note> Notes { get; set; } = [];
    /// <summary>
    /// Channel pitch-bend commands (0xD3) with the tick they run at.
    /// </summary>
    public List<(int Tick, byte Bend)> PitchChanges { get; set; } = [];
}

/// <summary>
/// A layer note. DurationTicks is the layer delay the note takes, not the sounding length (see
/// Sm64NoteTiming); CommandType is the note form 0, 1 or 2.
/// </summary>
public class M64Note
{
    public int StartTick { get; set; }
    public int DurationTicks { get; set; }
    public byte Pitch { get; set; }
    public byte Velocity { get; set; }
    public byte Instrument { get; set; }
    public byte Gate { get; set; }
    public byte CommandType { get; set; }
    public byte ChannelVolume { get; set; }
    public byte ChannelPan { get; set; }
    public byte Reverb { get; set; }
    public int LayerIndex { get; set; }

    public M64Note Clone() => (M64Note)MemberwiseClone();
}

public class M64SaveResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public int OriginalSize { get; set; }
    public int FileSize { get; set; }
    public List<string> Warnings { get; } = [];
    public List<string> ChannelMoves { get; } = [];
    public List<string> SavedChannels { get; } = [];
    public Dictionary<byte, byte> ChannelSources { get; set; } = [];
}
