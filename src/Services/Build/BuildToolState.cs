/*
 * Decides whether host tool intermediates under tools must be cleaned before make, and builds the
 * shell step that cleans them and records the host environment key in .lannerix-tools-host. The
 * build workflow calls NeedsClean and writes "pending" to that file when a clean is due, then runs
 * PreparationCommand ahead of make. Invalidate after a failed build and Remember after a
 * successful one set and clear an in-memory per-repository flag. While that flag is set,
 * NeedsClean does not trust a matching state file.
 */
using System.Collections.Concurrent;

namespace Sm64DecompLevelViewer.Services.Build;

/// <summary>
/// Preserves host tools while making an isolated host/target transition safe with
/// one idempotent clean command. The state file records only the host environment
/// used to create the already-cleaned intermediate tool files.
/// </summary>
internal static class BuildToolState {
    /// <summary>
    /// Used as a set of repository keys; the byte value is ignored. A key is present from a failed
    /// build until the next successful one for that repository, and keys that differ only in letter
    /// case share an entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> InvalidatedHosts =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Tool outputs whose file headers show which host built them. Paths ending in .o are object
    /// files; the rest are executables that carry .exe under MSYS2.
    /// </summary>
    private static readonly string[] Probes = [
        "tools/armips", "tools/textconv", "tools/aiff_extract_codebook", "tools/vadpcm_enc",
        "tools/mio0", "tools/n64graphics", "tools/sm64tools/mio0", "tools/sm64tools/n64graphics",
        "tools/ido-static-recomp/build/out/cc", "tools/ido-static-recomp/build/libc_impl.o",
        "tools/audiofile/audiofile.o", "tools/sm64tools/libmio0.o"];

    public static void Invalidate(string root) =>
        InvalidatedHosts[BuildConfigurationState.RepositoryKey(root)] = 0;

    public static void Remember(string root) =>
        InvalidatedHosts.TryRemove(BuildConfigurationState.RepositoryKey(root), out _);

    /// <summary>
    /// Returns whether the tool intermediates must be removed before make. A different
    /// recorded host environment, ELF tools under MSYS2, or Windows PE/COFF tools
    /// elsewhere all require a clean.
    /// </summary>
    public static bool NeedsClean(string root, AppSettings settings) {
        string file = Path.Combine(root, ".lannerix-tools-host");
        string? recorded = File.Exists(file) ? File.ReadAllText(file).Trim() : null;
        string host = BuildConfigurationState.EnvironmentKey(settings);
        // Fast path: the recorded key equals the current environment and no failure is flagged, so
        // the tools are kept without reading any binaries.
        if (recorded == host && !InvalidatedHosts.ContainsKey(BuildConfigurationState.RepositoryKey(root)))
            return false;
        // A real, different host key forces a clean. A missing, empty or "pending" file, or a
        // matching key after a failure, falls through to inspecting the binaries.
        if (!string.IsNullOrEmpty(recorded) && recorded != "pending" && recorded != host)
            return true;
        bool msys = host.StartsWith("MSYS2:", StringComparison.Ordinal);
        foreach (string probe in Probes) {
            string path = Path.Combine(root, probe.Replace('/', Path.DirectorySeparatorChar));
            bool executable = !probe.EndsWith(".o", StringComparison.Ordinal);
            // Under MSYS2 an executable probe looks for name.exe first and then the bare name;
            // elsewhere it tries the bare name first. A tool left behind by the other host is
            // therefore still found and examined.
            string wanted = msys && executable ? path + ".exe" : path;
            string otherHost = wanted == path ? path + ".exe" : path;
            string actual = File.Exists(wanted) ? wanted : otherHost;
            if (!File.Exists(actual)) continue;
            using FileStream stream = File.OpenRead(actual);
            Span<byte> magic = stackalloc byte[4];
            // Files shorter than four bytes cannot be classified and are skipped.
            if (stream.Read(magic) < 4) continue;
            // The first four bytes are compared with the ELF magic number.
            bool wrongForTarget = magic[0] == 0x7F && magic[1] == 0x45 &&
                magic[2] == 0x4C && magic[3] == 0x46;
            bool mz = magic[0] == 0x4D && magic[1] == 0x5A;
            // Object files that begin with the x64 or x86 COFF machine value were produced by a
            // Windows compiler.
            bool foreignObject = Path.GetExtension(actual) == ".o" &&
                ((magic[0] == 0x64 && magic[1] == 0x86) || (magic[0] == 0x4C && magic[1] == 0x01));
            // Under MSYS2 any ELF binary requires a clean; elsewhere any MZ executable or COFF
            // object does. The ternary binds more loosely than ||, so the non-MSYS2 branch tests
            // both conditions.
            if (msys ? wrongForTarget : mz || foreignObject) return true;
        }
        return false;
    }

    public static string PreparationCommand(string root, AppSettings settings, bool clean) {
        string file = Path.Combine(root, ".lannerix-tools-host");
        string host = BuildConfigurationState.EnvironmentKey(settings);
        // ":" is the shell no-op, so it can stand before "&& make" unchanged when the recorded
        // host already matches and no clean was requested.
        if (!clean && File.Exists(file) && File.ReadAllText(file).Trim() == host) return ":";
        var parts = new List<string>();
        if (clean) {
            foreach (string tools in new[] { "tools", "tools/sm64tools" })
                if (File.Exists(Path.Combine(root, tools, "Makefile")))
                    parts.Add($"make -C {BuildCommandFactory.Quote(tools)} clean");
        }
        // The host key is written last, after every clean has succeeded, so a failed clean leaves
        // the "pending" marker in place.
        parts.Add($"printf '%s' {BuildCommandFactory.Quote(host)} > '.lannerix-tools-host'");
        return string.Join(" && ", parts);
    }
}
