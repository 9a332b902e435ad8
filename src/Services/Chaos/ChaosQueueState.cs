using System;
using System.Collections.Generic;
using System.IO;

namespace Sm64DecompLevelViewer.Services.Chaos;

internal sealed record ChaosProgress(string? Status = null, int? Percent = null);

/// <summary>
/// A saved preset: the chaos options a user chose, kept as JSON by ChaosPresetStore.
/// </summary>
internal sealed record ChaosPreset(ChaosOptions Options);

internal static class ChaosPresetStore
{
    /// <summary>Read a JSON preset from disk.</summary>
    public static ChaosPreset Load(string path)
    {
        string json = File.ReadAllText(path);
        return System.Text.Json.JsonSerializer.Deserialize<ChaosPreset>(json)!;
    }

    /// <summary>Write a preset as indented JSON.</summary>
    public static void Save(string path, ChaosPreset preset)
    {
        // Overwrites any existing file at the path.
        string json = System.Text.Json.JsonSerializer.Serialize(preset, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(path, json);
    }
}

internal sealed class ChaosQueueState
{
    public bool IsRunning { get; set; }

    public bool IsAccumulating { get; set; }

    /// <summary>
    /// Asset names match regardless of case, unlike the other sets, which use default comparison.
    /// </summary>
    public HashSet<string> PreparedAssets { get; } = new(StringComparer.OrdinalIgnoreCase);

    public HashSet<string> FilesModified { get; } = [];

    public Dictionary<string, string> Macros { get; } = [];

    public HashSet<int> GameLogicModes { get; } = [];
}

/// <summary>
/// Turns seed text into an integer. Integer seeds are used directly; anything
/// else hashes its bytes with FNV-1a.
/// </summary>
internal static class ChaosSeed
{
    internal static int Resolve(string text)
    {
        // Invariant culture keeps numeric seeds the same on every machine; " -42 " gives -42
        // directly, without hashing.
        if (int.TryParse(text, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int value))
        {
            return value;
        }

        uint hash = 2166136261;
        foreach (byte nextByte in System.Text.Encoding.UTF8.GetBytes(text))
        {
            // FNV-1a order: XOR the byte first, then multiply; the product wraps modulo 2^32 in
            // the default unchecked context.
            hash = (hash ^ nextByte) * 16777619;
        }
        // Reinterprets the bits, so hashes of 2^31 or more come out negative.
        return (int)hash;
    }
}

internal sealed record ChaosRunResult(
    ChaosRunStatus Status,
    string Message,
    string? RecoveryPath = null);

internal sealed record ChaosStagedChange(
    string RelativePath,
    string? BeforeHash,
    string AfterHash);
