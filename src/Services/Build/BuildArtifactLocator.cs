namespace Sm64DecompLevelViewer.Services.Build;

/// <summary>Finds the ROM or native executable a finished make left behind.</summary>
internal sealed class BuildArtifactLocator {
    private readonly RepositoryBuildProfile _profile;
    private readonly AppSettings _settings;

    public BuildArtifactLocator(RepositoryBuildProfile profile, AppSettings settings) {
        _profile = profile; _settings = settings;
    }

    /// <summary>
    /// The path the Makefile names, or null when make did not write it. A native program may carry
    /// an ".exe" suffix that the Makefile adds in a branch the profile cannot evaluate.
    /// </summary>
    public string? FindArtifactPath() {
        string path = _profile.ArtifactPath(_settings);
        if (File.Exists(path)) return path;
        if (_settings.BuildTargetPlatform == "PC" && File.Exists(path + ".exe")) return path + ".exe";
        return null;
    }
}
