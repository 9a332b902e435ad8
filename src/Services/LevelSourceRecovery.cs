using System.Security.Cryptography;
using System.Text.Json;

namespace Sm64DecompLevelViewer.Services;

/// <summary>
/// Adds a recovery manifest to each source commit. The manifest sits in the folder that holds every
/// written file and lists, for each one, the hash of the version it replaces and of the version
/// written, so a commit cut short can be told apart from one that finished. Its .bak files hold the
/// replaced versions.
/// </summary>
public static class LevelSourceRecovery
{
    public const string ManifestName = ".source-recovery.json";

    public static bool IsManifest(string fullPath) =>
        string.Equals(Path.GetFileName(fullPath), ManifestName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Adds the manifest write, and the manifest's current version as its expected version, so a
    /// manifest changed by another commit in between makes this one refuse.
    /// </summary>
    public static void Stage(Dictionary<string, byte[]?> writes, Dictionary<string, byte[]?> expected)
    {
        var files = writes.Where(item => !IsManifest(item.Key)).ToList();
        if (files.Count == 0) return;
        string folder = Path.GetDirectoryName(Path.GetFullPath(files[0].Key))!;
        while (!files.All(item => Path.GetFullPath(item.Key).StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
            folder = Path.GetDirectoryName(folder)!;
        string manifest = Path.Combine(folder, ManifestName);
        var entries = files.Select(item => new
        {
            File = Path.GetRelativePath(folder, Path.GetFullPath(item.Key)),
            Replaced = Hash(expected.GetValueOrDefault(item.Key)),
            Written = Hash(item.Value)
        }).ToList();
        expected[manifest] = File.Exists(manifest) ? File.ReadAllBytes(manifest) : null;
        writes[manifest] = JsonSerializer.SerializeToUtf8Bytes(new { Time = DateTime.UtcNow, Files = entries }, new JsonSerializerOptions { WriteIndented = true });
    }

    private static string? Hash(byte[]? data) => data is null ? null : Convert.ToHexString(SHA256.HashData(data));
}
