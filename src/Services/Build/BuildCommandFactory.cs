namespace Sm64DecompLevelViewer.Services.Build;

/// <summary>Builds the shell text that runs the repository's make with the selected options.</summary>
internal static class BuildCommandFactory {
    /// <summary>
    /// The whole make command line. Only variables the Makefile assigns are passed, with the same
    /// values RepositoryBuildProfile.Evaluate imposes, so the output path it predicts is the one
    /// make writes.
    /// </summary>
    public static string CreateMakeArguments(RepositoryBuildProfile profile, AppSettings settings) {
        var values = profile.Evaluate(settings);
        var parts = new List<string> { "make", "-j" + Jobs(settings), "VERSION=" + Quote(settings.BuildVersion) };
        foreach (string name in new[] { "TARGET_N64", "COMPILER", "GRUCODE", "NON_MATCHING", "COMPARE" })
            if (profile.Has(name) && values.TryGetValue(name, out string? value))
                parts.Add(name + "=" + Quote(value));
        return string.Join(" ", parts);
    }

    /// <summary>POSIX single quoting: 'it'\''s' reads back as it's.</summary>
    public static string Quote(string value) => "'" + value.Replace("'", "'\\''") + "'";

    /// <summary>The parallel job count; zero in the settings means one job per processor.</summary>
    public static int Jobs(AppSettings settings) =>
        settings.BuildJobs > 0 ? settings.BuildJobs : Environment.ProcessorCount;
}
