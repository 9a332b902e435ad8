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

/// <summary>Randomizes vertex positions in model C sources, the "models" tool.</summary>
internal sealed class SourceCorruptor
{
    private readonly Random _random;

    public SourceCorruptor(Random random)
    {
        _random = random;
    }

    /// <summary>
    /// Edits the position of Vtx initialisers, {{{ x, y, z }, ...}. The mode numbers follow the
    /// sample modes: 0 swaps two coordinates, 1 sets random values, 2 XORs random bits, 3 rotates
    /// the coordinates, 4 collapses the vertex to zero and 5 nudges it slightly. Intensity 100
    /// gives each vertex a 20 percent chance; results are clamped to s16.
    /// </summary>
    internal void CorruptTextSourceFile(string filePath, double intensity, int mode)
    {
        try
        {
            string backupPath = filePath + ".bak";
            if (!File.Exists(backupPath)) File.Copy(filePath, backupPath);

            string content = File.ReadAllText(filePath);
            double rate = intensity / 500.0;
            var vertex = new System.Text.RegularExpressions.Regex(@"\{\{\{\s*(-?\d+)\s*,\s*(-?\d+)\s*,\s*(-?\d+)\s*\}");
            content = vertex.Replace(content, m =>
            {
                if (_random.NextDouble() >= rate) return m.Value;
                int x = int.Parse(m.Groups[1].Value), y = int.Parse(m.Groups[2].Value), z = int.Parse(m.Groups[3].Value);
                switch (mode)
                {
                    case 0: (x, z) = (z, x); break;
                    case 1: x = _random.Next(-2000, 2001); y = _random.Next(-2000, 2001); z = _random.Next(-2000, 2001); break;
                    case 2: x ^= _random.Next(256); y ^= _random.Next(256); z ^= _random.Next(256); break;
                    case 3: (x, y, z) = (y, z, x); break;
                    case 4: x = y = z = 0; break;
                    case 5: x += _random.Next(-50, 51); y += _random.Next(-50, 51); z += _random.Next(-50, 51); break;
                }
                return $"{{{{{{{Math.Clamp(x, -32768, 32767)}, {Math.Clamp(y, -32768, 32767)}, {Math.Clamp(z, -32768, 32767)}}}";
            });
            File.WriteAllText(filePath, content);
        }
        catch (Exception ex)
        {
            throw new IOException($"Error corrupting model source {filePath}: {ex.Message}", ex);
        }
    }
}
