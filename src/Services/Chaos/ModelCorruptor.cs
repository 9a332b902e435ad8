namespace Sm64DecompLevelViewer.Services.Chaos;

using System;
using System.IO;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text.Json;

/// <summary>
/// Options that limit which sequence commands a music mutation may touch; Validate must pass before
/// use.
/// </summary>
public sealed class M64MutationSettings
{
    public List<int> Channels { get; set; } = Enumerable.Range(0, 16).ToList();
    public bool IncludeSequenceControls { get; set; } = true;
    public bool PreventVolumeLoss { get; set; } = true;
    public bool ProtectPercussion { get; set; }
    public int? MaxPitchDisplacement { get; set; }

    internal void Validate()
    {
        // Channels must be unique values 0 to 15, so sixteen entries is the most allowed; a null
        // list is rejected too.
        if (Channels == null || Channels.Any(c => c is < 0 or > 15) ||
            Channels.Distinct().Count() != Channels.Count)
            throw new InvalidDataException("M64 channels must be unique values from 0 to 15");
        // A null limit passes, since the pattern only matches set values outside 0 to 63.
        if (MaxPitchDisplacement is < 0 or > 63)
            throw new InvalidDataException("M64 pitch limit must be 0–63 semitones");
    }
}

/// <summary>Randomizes binary AIFF sample bytes.</summary>
internal sealed class SoundCorruptor
{
    private readonly Random _random;

    public SoundCorruptor(Random random)
    {
        _random = random;
    }

    /// <summary>Applies the selected sound effects to an AIFF sample file.</summary>
    internal void ModifyAiffFile(string filePath, IEnumerable<int> modes, bool applyPitchVariation)
    {
        // The original bytes go to Commit alongside the result, so it has the unchanged content to
        // compare with or back up.
        var original = File.ReadAllBytes(filePath);
        var modified = SfxSampleEffects.Apply(original, modes, applyPitchVariation, _random);
        ProjectFileDocument.Commit(filePath, original, modified, ".bak");
    }

    /// <summary>Applies corruption transformations to a binary PCM/AIFF sample file.</summary>
    internal void CorruptBinaryFile(string filePath, double intensity, int mode)
    {
        // Only the extension is checked; the contents are parsed later by PcmSampleFile.
        if (!filePath.EndsWith(".aiff", StringComparison.OrdinalIgnoreCase) &&
            !filePath.EndsWith(".aif", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                "binary sample corruption requires an aiff file; music scripts use the structured corruptor");

        var original = File.ReadAllBytes(filePath);
        var modified = PcmSampleFile.Corrupt(original, intensity, mode, _random);
        ProjectFileDocument.Commit(filePath, original, modified, ".bak");
    }
}
