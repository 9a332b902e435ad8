/*
 * Returns a shell fragment that builds host tools in tools and tools/sm64tools with the configured
 * job count. It returns an empty string for PC under MSYS2, without a tools Makefile, when tools
 * were neither cleaned nor missing, or when the Makefile lacks textconv or an all rule.
 */
using System.Text.RegularExpressions;

namespace Sm64DecompLevelViewer.Services.Build;

/// <summary>
/// Explicitly builds host tools with the same job count as the ROM build when
/// they are missing or were just cleaned.
/// </summary>
internal static class ColdToolBootstrap {
    public static string Command(RepositoryBuildProfile profile, AppSettings settings, bool cleaned) {
        if (settings.BuildTargetPlatform == "PC" && settings.BuildEnvironment == "MSYS2") return "";
        string root = profile.Root;
        string toolsMakefile = Path.Combine(root, "tools", "Makefile");
        if (!File.Exists(toolsMakefile)) return "";
        var environment = profile.Evaluate(settings);
        // The IDO recompiler is required only for N64 ido builds where USE_QEMU_IRIX is "0" or
        // unset.
        bool recompiler = settings.BuildTargetPlatform == "N64" &&
            settings.BuildCompiler == "ido" && environment.GetValueOrDefault("USE_QEMU_IRIX", "0") == "0";
        bool missing = !File.Exists(Path.Combine(root, "tools", "textconv")) ||
            (recompiler && Directory.Exists(Path.Combine(root, "tools", "ido-static-recomp")) &&
             !File.Exists(Path.Combine(root, "tools", "ido-static-recomp", "build", "out", "cc")));
        if (!cleaned && !missing) return "";

        string text = File.ReadAllText(toolsMakefile);
        if (!text.Contains("textconv") || !Regex.IsMatch(text, "(?m)^all\\s*:")) return "";
        // Example: with Jobs returning 8 and no recompiler, a Makefile that has all-except-recomp
        // yields "make -j8 -C 'tools' all-except-recomp && make -j8 -C 'tools/sm64tools'".
        string target = !recompiler && Regex.IsMatch(text, "(?m)^all-except-recomp\\s*:")
            ? "all-except-recomp" : "all";
        var commands = new List<string> {
            $"make -j{BuildCommandFactory.Jobs(settings)} -C 'tools' {target}"
        };
        if (File.Exists(Path.Combine(root, "tools", "sm64tools", "Makefile")))
            commands.Add($"make -j{BuildCommandFactory.Jobs(settings)} -C 'tools/sm64tools'");
        return string.Join(" && ", commands);
    }
}
