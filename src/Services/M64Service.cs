/*
 * Keeps a single M64SequenceParser and forwards loading, saving and MIDI import to it, so the
 * tempo, loop, end-tick and warning properties reflect whichever load or import ran last. Setting
 * Tempo or LoopStartTick writes straight into that parser. DiagnoseM64 goes to M64Diagnostics and
 * does not use it.
 */
using Sm64DecompLevelViewer.Models;

namespace Sm64DecompLevelViewer.Services;

public class M64Service
{
    private readonly Services.Audio.M64SequenceParser _parser = new();

    public byte Tempo { get => _parser.Tempo; set => _parser.Tempo = value; }
    public M64TempoMap TempoMap => _parser.TempoMap;
    public int LoopStartTick { get => _parser.LoopStartTick; set => _parser.LoopStartTick = value; }
    public bool HasSequenceLoop => _parser.HasSequenceLoop;
    public int SequenceEndTick => _parser.SequenceEndTick;
    public List<string> LoadWarnings => _parser.LoadWarnings;

    public int GetChannelLayerCount(byte ch) => _parser.GetChannelLayerCount(ch);

    public List<M64Track> LoadM64(string filePath) => _parser.LoadM64(filePath);

    /// <summary>
    /// Parses sequence bytes already held in memory, passing sequencePath along with them.
    /// </summary>
    internal List<M64Track> LoadPreview(string sequencePath, byte[] data) =>
        _parser.LoadM64(sequencePath, data);

    public List<string> DiagnoseM64(string filePath) =>
        Services.Audio.M64Diagnostics.DiagnoseM64(filePath);

    public M64SaveResult SaveM64(string filePath, List<M64Track> tracks, bool isNotesModified = true) =>
        _parser.SaveM64(filePath, tracks, isNotesModified);

    /// <summary>
    /// Makes an added channel copied from source restart with it and keep its script settings.
    /// </summary>
    public void SetChannelOrigin(byte channel, byte source) => _parser.SetChannelOrigin(channel, source);

    public List<M64Track> ImportMidi(string filePath) =>
        _parser.ImportMidi(filePath);
}
