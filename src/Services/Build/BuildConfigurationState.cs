using System.Security.Cryptography;
using System.Text;

namespace Sm64DecompLevelViewer.Services.Build;

/// <summary>
/// make does not track compiler flags, so objects built under one configuration would be linked
/// into another. The configuration that wrote a build folder is recorded inside it, and a folder
/// written under another configuration (or of unknown origin) is removed before make runs.
/// </summary>
internal static class BuildConfigurationState {
    private const string RecordName = ".build-config";
    /// <summary>Marks a configuration whose build started but has not yet succeeded.</summary>
    private const string Pending = "pending ";

    public static string RepositoryKey(string root) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));

    /// <summary>Identifies everything that changes the objects make writes.</summary>
    public static string Signature(RepositoryBuildProfile profile, AppSettings settings) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", profile.Fingerprint,
            settings.BuildTargetPlatform, settings.BuildVersion, settings.BuildCompiler, settings.BuildGrucode,
            settings.BuildNonMatching, settings.BuildCompare, EnvironmentKey(settings)))));

    /// <summary>The host whose tools and objects the build produces; MSYS2 keys start with "MSYS2:".</summary>
    public static string EnvironmentKey(AppSettings settings) =>
        settings.BuildEnvironment == "MSYS2" ? "MSYS2:" + BuildProcessFactory.MsysSystem : "WSL:" + settings.BuildEnvironment;

    /// <summary>Removes incompatible outputs with file operations; true when something was removed.</summary>
    public static bool Prepare(RepositoryBuildProfile profile, AppSettings settings) {
        var (stale, folder, artifact) = Inspect(profile, settings);
        if (stale) {
            if (folder != profile.Root) Directory.Delete(folder, true);
            else if (File.Exists(artifact)) File.Delete(artifact);
        }
        Record(folder, Pending + Signature(profile, settings));
        return stale;
    }

    /// <summary>
    /// As Prepare, but a build folder is removed inside WSL, where deleting thousands of objects is
    /// far faster than through the Windows file share. MSYS2 builds prepare with file operations.
    /// </summary>
    public static async Task<bool> PrepareWslAsync(RepositoryBuildProfile profile, AppSettings settings, Action<string> log) {
        if (settings.BuildEnvironment == "MSYS2") return Prepare(profile, settings);
        var (stale, folder, artifact) = Inspect(profile, settings);
        if (stale) {
            string target = Path.GetRelativePath(profile.Root, folder != profile.Root ? folder : artifact).Replace('\\', '/');
            var result = await WslBuildSessions.RunAsync(profile.Root, "rm -rf -- " + BuildCommandFactory.Quote(target), log);
            if (result.ExitCode != 0)
                throw new InvalidOperationException($"Could not remove incompatible build outputs ({target}); rm exited with {result.ExitCode}.");
        }
        Record(folder, Pending + Signature(profile, settings));
        return stale;
    }

    public static void RecordSuccess(RepositoryBuildProfile profile, AppSettings settings) =>
        Record(Path.GetDirectoryName(profile.ArtifactPath(settings))!, Signature(profile, settings));

    /// <summary>
    /// The build folder is the artifact's folder. It is stale when its record names another
    /// configuration, or when it has content but no record. An artifact at the root itself is the
    /// only output removed there.
    /// </summary>
    private static (bool Stale, string Folder, string Artifact) Inspect(RepositoryBuildProfile profile, AppSettings settings) {
        string artifact = profile.ArtifactPath(settings);
        string folder = Path.GetDirectoryName(artifact)!;
        string record = Path.Combine(folder, RecordName);
        string signature = Signature(profile, settings);
        bool stale;
        if (File.Exists(record)) {
            string recorded = File.ReadAllText(record).Trim();
            stale = recorded != signature && recorded != Pending + signature;
        } else stale = folder == profile.Root ? File.Exists(artifact)
            : Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any();
        return (stale, folder, artifact);
    }

    private static void Record(string folder, string text) {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, RecordName), text);
    }
}
