/*
 * Reads a repository's Makefile, inlining includes with literal paths, into one text. From that
 * text it works out which targets, versions, compilers and microcodes the repository offers, then
 * evaluates its variables under chosen settings to locate the build output. Load caches one
 * profile per full root and reuses it only while every file stamp recorded during reading still
 * matches the disk. Normalize moves settings onto supported values, Validate reports the first
 * remaining conflict, and Evaluate simulates make conditionals and assignments, cached per
 * settings combination. ArtifactPath turns the evaluated ROM or EXE value into a path that must
 * stay inside the root.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Sm64DecompLevelViewer.Services.Build;

/// <summary>
/// Understands the selected repository's build contract instead of relying on any particular distribution or fork.
/// The selected repository's own Makefile is evaluated without fabricating missing project files.
/// </summary>
internal sealed class RepositoryBuildProfile
{
    /// <summary>
    /// Flattened Makefile text with includes inlined, comments cut and recipe lines dropped;
    /// Options and EvaluateUncached scan it.
    /// </summary>
    private readonly string _source;
    /// <summary>
    /// Every assigned name, including those inside branches make would not take, so Has reports
    /// that a variable is assigned somewhere, not that the assignment runs.
    /// </summary>
    private readonly HashSet<string> _variables;
    /// <summary>
    /// First ?= default per variable, limited to plain word, dot and hyphen values: "VERSION ?= us"
    /// yields "us", while "X ?= $(Y)" is not recorded.
    /// </summary>
    private readonly Dictionary<string, string> _defaults;

    public string Root { get; }
    public string Name { get; }
    public string Fingerprint { get; }
    /// <summary>
    /// Null means the profile is usable; Validate returns this before any other check.
    /// </summary>
    public string? Error { get; }
    public bool Has(string variable) => _variables.Contains(variable);

    public bool SupportsPc { get; }
    public bool SupportsN64 { get; }
    public string[] Versions { get; }
    public string[] Compilers { get; }
    public string[] Microcodes { get; }
    public string Default(string variable, string fallback)
        => _defaults.GetValueOrDefault(variable, fallback);

    /// <summary>
    /// Keyed case-insensitively by full root path; Load stores only profiles without an Error.
    /// </summary>
    private static readonly ConcurrentDictionary<string, RepositoryBuildProfile> Profiles
        = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Evaluation results keyed by the joined settings string built in Evaluate.
    /// </summary>
    private readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, string>> _evaluations = new();
    /// <summary>
    /// Set by Load after construction; it also holds stamps for missing included files, so creating
    /// one of them later invalidates the cache.
    /// </summary>
    private SourceStamp[] _dependencies = Array.Empty<SourceStamp>();

    private RepositoryBuildProfile(string root, string source, string? error)
    {
        Root = root;
        _source = source;
        _variables = Regex.Matches(source, @"(?m)^\s*(?:override\s+|export\s+)?([A-Za-z_]\w*)\s*[:?+]?=")
            .Select(m => m.Groups[1].Value).ToHashSet(StringComparer.Ordinal);
        _defaults = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (Match match in Regex.Matches(source, @"(?m)^\s*([A-Za-z_]\w*)\s*\?=\s*([\w.-]+)"))
            _defaults.TryAdd(match.Groups[1].Value, match.Groups[2].Value);
        Fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)));
        // PC support needs both an EXE assignment and the literal text "src/pc" somewhere in the
        // Makefile.
        SupportsPc = Has("EXE") && source.Contains("src/pc");
        // When PC is also supported, ROM alone is not enough; TARGET_N64 must exist to switch
        // between the two.
        SupportsN64 = Has("ROM") && (!SupportsPc || Has("TARGET_N64"));
        Name = source.Contains("HACKERSM64") || source.Contains("HackerSM64") || Has("LIBGCCDIR") ? "HackerSM64"
            : SupportsPc && SupportsN64 ? "sm64-port compatible"
            : SupportsPc ? "sm64ex compatible"
            : SupportsN64 ? "sm64 decomp compatible"
            : "Unknown repository";
        Versions = Options("VERSION", ["jp", "us", "eu", "sh", "cn"]);
        // Without a COMPILER variable the only choice offered is gcc.
        Compilers = Has("COMPILER") ? Options("COMPILER", ["ido", "gcc", "clang"]) : ["gcc"];
        // An empty list makes Choose in Normalize return "" for the microcode.
        Microcodes = Has("GRUCODE") ? Options("GRUCODE", ["f3d_old", "f3d_new", "f3dex", "f3dex2", "f3dex2e", "f3dzex"]) : [];
        // A caller-supplied error takes precedence over the missing-target message.
        Error = error ?? (!SupportsPc && !SupportsN64
            ? "Cannot identify a ROM or native executable target. Select a supported SM64 make-based repository."
            : null);
    }

    public static RepositoryBuildProfile Load(string root)
    {
        try
        {
            var fullRoot = Path.GetFullPath(root);
            // A cache hit is used only if re-reading every recorded stamp gives an equal record
            // (existence, length and write time).
            if (Profiles.TryGetValue(fullRoot, out var cached) && cached._dependencies
                .All(stamp => SourceStamp.Read(stamp.Path) == stamp))
                return cached;

            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var dependencies = new List<SourceStamp>();
            // visited blocks include cycles and repeated inclusion of the same file.
            var source = ReadMakefile(Path.Combine(fullRoot, "Makefile"), fullRoot, visited, dependencies);
            // An unreadable or missing top Makefile yields empty text, which becomes the error.
            var profile = new RepositoryBuildProfile(fullRoot, source,
                source.Length == 0 ? "Cannot read the project Makefile. Check the project path and access permissions." : null)
            {
                _dependencies = dependencies.ToArray()
            };
            if (profile.Error is null)
            {
                // Crude bound: once more than 32 roots are cached, the whole cache is dropped.
                if (Profiles.Count > 32)
                    Profiles.Clear();
                Profiles[fullRoot] = profile;
            }
            return profile;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return new RepositoryBuildProfile(root, "",
                "Cannot inspect the project Makefile: " + ex.Message);
        }
    }

    /// <summary>
    /// Finds allowed values for a variable in three ways, falling back to the given candidates when
    /// none of them finds anything.
    /// </summary>
    private string[] Options(string name, string[] candidates)
    {
        // For "validate-option, VERSION, jp us eu)" the captured group is "jp us eu", giving
        // ["jp","us","eu"].
        var choice = Regex.Match(_source, "validate-option,\\s*" + name + ",\\s*([^)$]+)\\)");
        if (!choice.Success)
            choice = Regex.Match(_source, "Value of " + name + " must be one of(?: the following)?:\\s*([^\\r\\n.)]+)");
        if (choice.Success)
            return Regex.Matches(choice.Groups[1].Value, "[A-Za-z0-9_.-]+")
                .Select(m => m.Value).Distinct().ToArray();
        // Third form keeps the candidates compared against the variable, such as "$(VERSION),eu)"
        // in an ifeq.
        var present = candidates.Where(c => Regex.IsMatch(_source,
            @"\$\(" + name + @"\)\s*,\s*" + Regex.Escape(c) + @"\s*\)")).ToList();
        var selected = Default(name, "");
        // The ?= default is placed first even if no comparison mentions it.
        if (selected.Length > 0 && !present.Contains(selected))
            present.Insert(0, selected);
        return present.Count > 0 ? [.. present] : candidates;
    }

    /// <summary>
    /// PC targets and gcc or clang builds cannot reproduce the matching ROM, so they require
    /// non-matching mode.
    /// </summary>
    public bool RequiresNonMatching(AppSettings settings)
        => settings.BuildTargetPlatform == "PC" || settings.BuildCompiler is "gcc" or "clang";

    public List<string> Normalize(AppSettings settings)
    {
        var changes = new List<string>();
        // Keeps current if allowed, else preferred if allowed, else the first allowed value, else
        // "". For allowed ["jp","us"], current "eu" and preferred "us", it returns "us" and
        // records a change.
        string Choose(string current, string[] allowed, string preferred, string label)
        {
            if (allowed.Contains(current)) return current;
            var value = allowed.Contains(preferred) ? preferred : allowed.FirstOrDefault() ?? "";
            if (current != value) changes.Add($"{label} adjusted to repository default: {value}");
            return value;
        }
        // If neither target is supported, "PC" is chosen and Validate later returns Error.
        if (settings.BuildTargetPlatform == "PC" ? !SupportsPc : !SupportsN64)
        {
            settings.BuildTargetPlatform = SupportsN64 ? "N64" : "PC";
            changes.Add("Selected the supported target: " + settings.BuildTargetPlatform);
        }
        settings.BuildVersion = Choose(settings.BuildVersion, Versions, Default("VERSION", "us"), "Version");
        // PC forces gcc without recording a change message.
        settings.BuildCompiler = settings.BuildTargetPlatform == "PC" ? "gcc"
            : Choose(settings.BuildCompiler, Compilers, Default("COMPILER", "ido"), "Compiler");
        settings.BuildGrucode = settings.BuildTargetPlatform == "PC" && Has("GRUCODE") ? "f3dex2e"
            : Choose(settings.BuildGrucode, Microcodes, Default("GRUCODE", "f3d_old"), "Microcode");
        if (RequiresNonMatching(settings)) settings.BuildNonMatching = true;
        // Comparison is cleared when the Makefile has no COMPARE variable or the target is PC.
        if (!Has("COMPARE") || settings.BuildTargetPlatform == "PC") settings.BuildCompare = false;
        return changes;
    }

    /// <summary>
    /// Checks run in a fixed order and only the first failure is returned; null means the settings
    /// fit this repository.
    /// </summary>
    public string? Validate(AppSettings settings)
    {
        if (Error is not null) return Error;
        if (settings.BuildTargetPlatform is not ("N64" or "PC")) return "Unknown build target.";
        if (settings.BuildTargetPlatform == "PC" ? !SupportsPc : !SupportsN64)
            return "This repository does not support the selected target.";
        if (!Versions.Contains(settings.BuildVersion))
            return "The selected version is not supported by this repository.";
        if (settings.BuildTargetPlatform == "N64" && !Compilers.Contains(settings.BuildCompiler))
            return "The selected compiler is not supported by this repository.";
        if (settings.BuildTargetPlatform == "PC" && settings.BuildCompiler != "gcc")
            return "Native PC builds require GCC in this build profile.";
        if (settings.BuildTargetPlatform == "PC" && Has("GRUCODE") && settings.BuildGrucode != "f3dex2e")
            return "Native PC builds require the repository PC microcode (f3dex2e).";
        if (settings.BuildTargetPlatform == "PC" && settings.BuildCompare)
            return "ROM hash comparison is unavailable for native PC builds.";
        if (settings.BuildTargetPlatform == "N64" && Has("GRUCODE") && !Microcodes.Contains(settings.BuildGrucode))
            return "The selected microcode is not supported by this repository.";
        if (RequiresNonMatching(settings) && !settings.BuildNonMatching)
            return "This compiler/target requires non-matching mode.";
        return null;
    }

    /// <summary>
    /// Record equality compares path, existence, length and UTC write time, which is how Load
    /// detects changed Makefiles.
    /// </summary>
    private sealed record SourceStamp(string Path, bool Exists, long Length, DateTime Written)
    {
        public static SourceStamp Read(string path)
        {
            var info = new FileInfo(path);
            return info.Exists
                ? new SourceStamp(path, true, info.Length, info.LastWriteTimeUtc)
                : new SourceStamp(path, false, 0, DateTime.MinValue);
        }
    }

    private static string ReadMakefile(string file, string root, HashSet<string> visited, List<SourceStamp> dependencies)
    {
        file = Path.GetFullPath(file);
        // Files outside the root, already read, or beyond 64 distinct files contribute no text.
        if (!file.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || !visited.Add(file) || visited.Count > 64)
            return "";
        var stamp = SourceStamp.Read(file);
        // The stamp is recorded before the existence check so that absent files still count as
        // dependencies.
        dependencies.Add(stamp);
        if (!stamp.Exists) return "";
        var sb = new StringBuilder();
        // Backslash line continuations, LF or CRLF, are joined with a space before splitting on
        // LF; any leftover CR is removed by TrimEnd below.
        var lines = File.ReadAllText(file).Replace("\\\r\n", " ").Replace("\\\n", " ").Split('\n');
        var skipDefine = false;
        foreach (var raw in lines)
        {
            // Skip tab-indented recipe lines unless they hold a conditional or an assignment.
            if (raw.StartsWith('\t') && !Regex.IsMatch(raw.TrimStart(),
                    @"^(?:if(?:eq|neq|def|ndef)\b|else\b|endif\b|(?:export\s+)?[A-Za-z_]\w*\s*[:?+]?=)")) continue;
            // Everything after the first '#' is dropped, including a '#' inside a value.
            var line = raw.Split('#')[0].TrimEnd();
            // define/endef bodies are skipped entirely, so multi-line macros never reach
            // evaluation.
            if (Regex.IsMatch(line, @"^\s*(?:override\s+)?define\s+")) { skipDefine = true; continue; }
            if (line.Trim() == "endef") { skipDefine = false; continue; }
            if (skipDefine) continue;
            var include = Regex.Match(line, @"^\s*-?include\s+(.+)$");
            if (include.Success)
            {
                // Include items are resolved against the root, not the including file's folder.
                foreach (var item in include.Groups[1].Value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Paths containing a variable reference or wildcard cannot be resolved
                    // statically and are skipped.
                    if (item.Contains('$') || item.Contains('*')) continue;
                    sb.AppendLine(ReadMakefile(Path.Combine(root, item), root, visited, dependencies));
                }
            }
            else
                sb.AppendLine(line);
        }
        return sb.ToString();
    }

    public IReadOnlyDictionary<string, string> Evaluate(AppSettings settings)
    {
        // Every setting that feeds EvaluateUncached is part of the key, so differing settings
        // never share a result.
        var key = string.Join("|", settings.BuildTargetPlatform, settings.BuildVersion, settings.BuildCompiler,
            settings.BuildGrucode, settings.BuildNonMatching, settings.BuildCompare, settings.BuildEnvironment);
        // Cleared wholesale above 64 entries to bound memory.
        if (_evaluations.Count > 64)
            _evaluations.Clear();
        return _evaluations.GetOrAdd(key, _ => EvaluateUncached(settings));
    }

    private IReadOnlyDictionary<string, string> EvaluateUncached(AppSettings settings)
    {
        // Seed values stand in for what make or the environment would supply; MAKECMDGOALS is
        // empty, as in a build with no explicit goal.
        var values = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["VERSION"] = settings.BuildVersion,
            ["TARGET_N64"] = settings.BuildTargetPlatform == "PC" ? "0" : "1",
            ["OS"] = settings.BuildTargetPlatform == "PC" && settings.BuildEnvironment == "MSYS2" ? "Windows_NT" : "Linux",
            ["HOST_OS"] = settings.BuildEnvironment == "MSYS2" ? "Windows" : "Linux",
            ["TARGET_WEB"] = "0",
            ["TARGET_RPI"] = "0",
            ["MAKECMDGOALS"] = ""
        };
        if (Has("COMPILER")) values["COMPILER"] = settings.BuildCompiler;
        if (Has("GRUCODE")) values["GRUCODE"] = settings.BuildGrucode;
        if (Has("NON_MATCHING")) values["NON_MATCHING"] = settings.BuildNonMatching ? "1" : "0";
        if (Has("COMPARE")) values["COMPARE"] = settings.BuildCompare ? "1" : "0";
        // Makefile assignments to these names are ignored so the user's settings always win.
        var imposed = values.Keys.Where(k => k is "VERSION" or "TARGET_N64" or "COMPILER" or "GRUCODE" or "NON_MATCHING" or "COMPARE").ToHashSet();
        // Names whose stored value is already expanded (seeds and := results); += expands its text
        // only for these, and plain = removes the name again.
        var recursive = new HashSet<string>(values.Keys);
        // Per conditional: whether the enclosing block was active, whether some branch was taken,
        // and whether any condition could not be decided.
        var stack = new Stack<(bool Parent, bool Taken, bool Unknown)>();
        var active = true;
        foreach (var raw in _source.Split('\n'))
        {
            var line = raw.Trim();
            if (line == "endif")
            {
                if (stack.Count > 0) active = stack.Pop().Parent;
                continue;
            }
            if (line == "else" || line.StartsWith("else "))
            {
                if (stack.Count == 0) continue;
                var group = stack.Pop();
                // A later branch is active only if the parent is active, no earlier branch was
                // taken and no earlier condition was unknown, so an undecidable chain activates
                // nothing.
                active = group.Parent && !group.Taken && !group.Unknown;
                if (line == "else")
                {
                    stack.Push((group.Parent, true, group.Unknown));
                    continue;
                }
                // "else ifeq (...)" is reduced to "ifeq (...)" and evaluated like a fresh
                // condition within the same group.
                line = line[5..].TrimStart();
                var condition = Condition(line, Expand);
                stack.Push((group.Parent, group.Taken || condition == true, group.Unknown || condition is null));
                active &= condition == true;
                continue;
            }
            if (Regex.IsMatch(line, @"^if(eq|neq|def|ndef)\b"))
            {
                var condition = Condition(line, Expand);
                stack.Push((active, condition == true, condition is null));
                // An unknown (null) condition leaves the branch inactive.
                active &= condition == true;
                continue;
            }
            if (!active)
                continue;
            if (Regex.Match(line, @"^(?:export\s+)?([A-Za-z_][A-Za-z_0-9]*)\s*(:=|\?=|\+=|=)\s*(.*)$") is {Success: true } assign)
            {
                var name = assign.Groups[1].Value;
                var op = assign.Groups[2].Value;
                var expanded = assign.Groups[3].Value.Trim();
                // ?= does nothing once the name has any value, seeded values included.
                if (imposed.Contains(name) || op == "?=" && values.ContainsKey(name))
                    continue;
                // With values["CFLAGS"]="-O2", "CFLAGS += -g" stores "-O2 -g"; the leading space
                // also appears when the name was undefined.
                if (op == "+=") expanded = values.GetValueOrDefault(name, "") + " " + (recursive.Contains(name) ? Expand(expanded) : expanded);
                else if (op == ":=") { expanded = Expand(expanded); recursive.Add(name); }
                else recursive.Remove(name);
                values[name] = expanded;
            }
        }
        // Values from plain = are expanded only here, against the final values, so later
        // assignments are visible to earlier references.
        return new ReadOnlyDictionary<string, string>(values.ToDictionary(p => p.Key, p => Expand(p.Value)));

        string Expand(string text)
        {
            // At most 16 passes; undefined names expand to "". With A="$(B)" and B="x", the first
            // pass gives "x" and the second pass leaves it unchanged, ending the loop.
            for (var i = 0; i < 16; i++)
            {
                var expanded = Regex.Replace(text, @"\$\(([A-Za-z_][A-Za-z_0-9]*)\)|\$\{([A-Za-z_][A-Za-z_0-9]*)\}",
                    m => values.GetValueOrDefault(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value, ""));
                if (expanded == text) break;
                text = expanded;
            }
            return text;
        }
        // Returns true or false when decidable, null when the line has an unrecognised form.
        static bool? Condition(string line, Func<string, string> expand)
        {
            var named = Regex.Match(line, @"^if(n?def)\s+(\w+)$");
            // ifdef is true when the variable expands to non-empty text; ndef inverts the result.
            if (named.Success) return expand("$(" + named.Groups[2].Value + ")").Length > 0 != (named.Groups[1].Value == "ndef");
            var parametric = Regex.Match(line, @"^if(eq|neq)\s*\((.*)\)$");
            if (!parametric.Success) return null;
            var operands = expand(parametric.Groups[2].Value);
            // A value bearing an unmodelled variable is treated as unknown, not inferred as false.
            if (operands.Contains('$')) return null;
            // The operands split at the first comma: with VERSION=us, "ifeq ($(VERSION),us)"
            // compares "us" with "us" and yields true.
            var comma = operands.IndexOf(',');
            if (comma < 0) return null;
            return (operands[..comma].Trim() == operands[(comma + 1)..].Trim()) != (parametric.Groups[1].Value == "neq");
        }
    }

    public string ArtifactPath(AppSettings settings)
    {
        var values = Evaluate(settings);
        var key = settings.BuildTargetPlatform == "PC" ? "EXE" : "ROM";
        var value = values.GetValueOrDefault(key, "");
        // A leftover '$' means some reference stayed unresolved.
        if (string.IsNullOrWhiteSpace(value) || value.Contains('$'))
            throw new InvalidOperationException($"Cannot resolve {key} from this repository Makefile. Use simple BUILD_DIR and {key} definitions for this target.");
        var path = Path.GetFullPath(Path.Combine(Root, value.Replace('/', Path.DirectorySeparatorChar)));
        // Relative values such as "../x" that escape the root are rejected.
        if (!path.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The build output must be inside the selected repository.");
        var extension = Path.GetExtension(path);
        // N64 output must be .z64 and MSYS2 PC output must be .exe; other PC output is accepted
        // unless its extension is one of the listed intermediate or non-game files.
        var rejected = settings.BuildTargetPlatform == "N64"
            ? !extension.Equals(".z64", StringComparison.OrdinalIgnoreCase)
            : settings.BuildEnvironment == "MSYS2"
                ? !extension.Equals(".exe", StringComparison.OrdinalIgnoreCase)
                : extension is ".elf" or ".o" or ".map" or ".html" or ".z64";
        if (rejected) throw new InvalidOperationException("The resolved output is not a supported ROM or native game executable.");
        return path;
    }
}
