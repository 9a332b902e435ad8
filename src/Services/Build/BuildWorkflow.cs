/*
 * Runs one repository build end to end and reports progress through a callback as BuildProgress
 * values. StartBuildAsync validates the profile, patches PC port files and prepares the
 * configuration. It then composes one shell sequence (an optional toolchain check, tool
 * preparation, an optional bootstrap step and make), runs it, locates the artifact, optionally
 * builds a corruptor ROM and launches the result. Success and failure update shared static state:
 * BuildToolState's invalidation flag and the ToolchainChecks cache. An injected process runner
 * replaces WSL preparation, real process execution and the default settings save.
 */
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Sm64DecompLevelViewer.Services.Build;

/// <summary>
/// Each report fills only the fields that changed; the other fields stay null.
/// </summary>
internal sealed record BuildProgress(string? Title = null, string? Status = null,
    string? Log = null, BuildTone? Tone = null, bool? CanClose = null);

/// <summary>Coordinates build execution, child-process observation, and recovery workflows off the UI thread.</summary>
internal sealed class BuildWorkflow {
    /// <summary>
    /// Process-wide set of repository-and-configuration keys whose toolchain presence check has
    /// passed. While a key is present, later builds with that key skip the command -v prefix.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte>
        ToolchainChecks = new();
    public bool IsSuccessful => _isBuildSuccessful;

    /// <summary>
    /// restoreFiles, revert and cloneUrl are used only by the recovery methods. Passing runProcess
    /// also selects the synchronous Prepare and turns off the default settings save.
    /// </summary>
    public BuildWorkflow(string root, AppSettings settings, string cloneUrl, List<string> restoreFiles, bool revert,
                         Action<BuildProgress> report,
                         Func<System.Diagnostics.ProcessStartInfo, Action<string>, Task<int>>? runProcess = null,
                         Action<AppSettings>? saveSettings = null) {
        _projectRoot = root; _settings = settings; _gitUrlToClone = cloneUrl;
        _bakFilesToRestore = restoreFiles; _runGitRevert = revert; _report = report;
        _runProcess = runProcess; _saveSettings = saveSettings;
    }

    private void ReportLog(string text) => _report(new BuildProgress(Log: text));

    public async Task StartBuildAsync() {
        var total = System.Diagnostics.Stopwatch.StartNew();
        // Both fields are reset so a reused instance never reports an earlier run's success or
        // artifact.
        _isBuildSuccessful = false;
        _builtArtifact = null;
        // Stays null until the configuration signature is known, so the catch block drops only a
        // cache entry that was actually computed.
        string? cacheKey = null;
        try {
            if (_settings == null) throw new InvalidOperationException("No settings provided for building.");
            var profile = RepositoryBuildProfile.Load(_projectRoot);
            string? profileError = profile.Validate(_settings);
            if (profileError != null) throw new InvalidOperationException(profileError);
            Services.Audio.M64Integrity.ValidateBuildInputs(_projectRoot, _settings.BuildVersion);
            string artifact = profile.ArtifactPath(_settings);
            bool pc = _settings.BuildTargetPlatform == "PC";
            _report(new BuildProgress($"BUILDING {profile.Name}", "Preparing build..."));
            ReportLog($"> Repository: {profile.Name}\n> Output: {artifact}\n");

            if (pc) await new PcPortPatcher(_projectRoot, ReportLog).PatchPcPortFilesAsync();

            // WSL preparation runs unless the target is PC under MSYS2 or a process runner was
            // injected. Both paths return whether incompatible target outputs were invalidated.
            bool invalidatedTargets = (pc && _settings.BuildEnvironment == "MSYS2") || _runProcess != null ? BuildConfigurationState.Prepare(profile, _settings) : await BuildConfigurationState.PrepareWslAsync(profile, _settings, ReportLog);

            if (invalidatedTargets) ReportLog("> Build configuration changed; invalidated incompatible target outputs.\n");

            // Tool intermediates are cleaned only when their recorded host identity
            // or format changes; source updates preserve them for a much faster build.
            string toolState = Path.Combine(_projectRoot, ".lannerix-tools-host");
            bool cleanTools = BuildToolState.NeedsClean(_projectRoot, _settings);
            ReportLog(cleanTools
                ? "> Host tools are incompatible with the selected environment; cleaning host tools.\n"
                : "> Preserving compatible host tools; make will build missing or changed tools.\n");
            // The state file is marked before the command runs. If the clean or make then fails,
            // the old host key no longer claims the tools are compatible, and NeedsClean falls
            // back to probing the binaries.
            if (cleanTools) File.WriteAllText(toolState, "pending");
            cacheKey = $"{BuildConfigurationState.RepositoryKey(_projectRoot)}|{BuildConfigurationState.Signature(profile, _settings)}";
            string sequence = $"{BuildToolState.PreparationCommand(_projectRoot, _settings, cleanTools)} && " +
                              BuildCommandFactory.CreateMakeArguments(profile, _settings);
            string bootstrap = ColdToolBootstrap.Command(profile, _settings, cleanTools);
            if (bootstrap.Length > 0) {
                ReportLog("> Bootstrapping missing host tools with the selected parallel job count.\n");
                // The bootstrap sits between preparation and make, so cleaned or missing tools are
                // rebuilt with the chosen job count before the ROM build needs them. With no clean
                // and a matching state file, the sequence reads ": && <bootstrap> && <make>".
                sequence = $"{BuildToolState.PreparationCommand(_projectRoot, _settings, cleanTools)} && " +
                           $"{bootstrap} && " +
                           $"{BuildCommandFactory.CreateMakeArguments(profile, _settings)}";
            }
            if (!ToolchainChecks.ContainsKey(cacheKey)) {
                string requiredTools = pc ? "command -v make >/dev/null && command -v python3 >/dev/null && command -v gcc >/dev/null"
                    : "command -v make >/dev/null && command -v python3 >/dev/null";
                // The check runs in a subshell. If it fails, the brace group prints to stderr and
                // exits with 127, so nothing after ";" runs. The doubled braces are literal braces
                // in the interpolated string.
                sequence = $"({requiredTools}) || {{ echo 'Required build tools are missing. Install make, python3 and the repository toolchain in the selected environment.' >&2; exit 127; }}; " +
                           sequence;
            }
            ReportLog($"> Preparation: {total.Elapsed.TotalMilliseconds:F0} ms\n> Running: {sequence}\n");
            _report(new BuildProgress(Status: "Building..."));

            var make = System.Diagnostics.Stopwatch.StartNew();
            var info = BuildProcessFactory.Create(_projectRoot, _settings, sequence);
            // An injected runner receives the start info and the log callback; otherwise
            // RunProcessAsync chooses between a WSL session and a local process.
            int exitCode = _runProcess != null ? await _runProcess(info, ReportLog) : await RunProcessAsync(info, sequence);
            ReportLog($"> Make: {make.Elapsed.TotalMilliseconds:F0} ms\n");
            if (exitCode != 0)
            {
                // A failed make may come from a missing tool, so the next build runs the presence
                // check again.
                ToolchainChecks.TryRemove(cacheKey, out _);
                throw new InvalidOperationException(
                    $"make failed with exit code {exitCode}. See the build output for the repository toolchain or dependency requirements.");
            }
            _builtArtifact = new BuildArtifactLocator(profile, _settings).FindArtifactPath();
            if (_builtArtifact == null)
                throw new InvalidOperationException("make reported success, but the expected ROM/native executable was not found: " + artifact);
            // An exception from the corruptor build reaches the catch below. The build is then
            // reported failed and the success bookkeeping is skipped, even though the normal
            // artifact exists.
            if (!pc && _settings.BuildCorruptorRom)
                await BuildCorruptorRomAsync(profile, _builtArtifact);
            // Success bookkeeping runs only after the artifact and any corruptor ROM are
            // confirmed.
            BuildToolState.Remember(_projectRoot);
            ToolchainChecks[cacheKey] = 0;
            BuildConfigurationState.RecordSuccess(profile, _settings);
            // An injected saver takes precedence. With an injected process runner and no saver,
            // settings are not saved.
            if (_saveSettings != null) _saveSettings(_settings);
            else if (_runProcess == null) new SettingsService().SaveSettings(_settings);
            _isBuildSuccessful = true;
            _report(new BuildProgress(Status: "Build Succeeded!", Tone: BuildTone.Success));
            ReportLog("> BUILD SUCCESSFUL!\n");

            // Launch failures are logged inside LaunchEmulator and do not turn this success into a
            // failure.
            if (_settings.AutoRunEmulator)
                LaunchEmulator();
        } catch (Exception ex) {
            // A failure can occur after make has started but before output identity can be
            // confirmed. Never allow that unknown host/target state to short-circuit the
            // next configuration change.
            BuildToolState.Invalidate(_projectRoot);
            if (cacheKey != null) ToolchainChecks.TryRemove(cacheKey, out _);
            _isBuildSuccessful = false;
            _report(new BuildProgress(Status: "Build Failed", Tone: BuildTone.Error));
            ReportLog("> ERROR: " + ex.Message + "\n");
            if (BuildFailureDiagnostics.ShouldSuggestWslInstall(ex))
                ReportLog("> Install or configure WSL before building this target.\n");
        } finally {
            ReportLog($"> Total build: {total.Elapsed.TotalMilliseconds:F0} ms\n");
            // Sent on every path, including failure, so the caller can always close.
            _report(new BuildProgress(CanClose: true));
        }
    }

    private readonly string _projectRoot;
    private readonly AppSettings _settings;
    /// <summary>
    /// This field, _bakFilesToRestore and _runGitRevert only pass through to
    /// ProjectRecoveryService.
    /// </summary>
    private readonly string _gitUrlToClone;
    private readonly List<string> _bakFilesToRestore;
    private readonly bool _runGitRevert;
    private bool _isBuildSuccessful;
    private readonly Action<BuildProgress> _report;
    private readonly Func<System.Diagnostics.ProcessStartInfo, Action<string>, Task<int>>? _runProcess;
    private readonly Action<AppSettings>? _saveSettings;
    /// <summary>
    /// Path found after make; LaunchEmulator does nothing while it is null.
    /// </summary>
    private string? _builtArtifact;

    /// <summary>
    /// Builds a second ROM into a separate folder, with MIO0TOOL replaced by the bundled emitter
    /// and COMPARE=0, then runs the ranges script on a staged copy of that ROM and its map. The ROM
    /// and the ranges report are published next to the normal ROM only when both steps succeed.
    /// </summary>
    private async Task BuildCorruptorRomAsync(RepositoryBuildProfile profile, string originalRom) {
        if (_settings == null) throw new InvalidOperationException("Missing build settings.");
        string appTools = Path.Combine(AppContext.BaseDirectory, "Tools", "RomCorruptor");
        string emitter = Path.Combine(appTools, "literal_mio0.py");
        string reporter = Path.Combine(appTools, "write_ranges.py");
        if (!File.Exists(emitter) || !File.Exists(reporter))
            throw new FileNotFoundException("Corruptor build tools are missing from the application installation.");

        string sourceEmitterHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(emitter)));
        string identity = BuildConfigurationState.Signature(profile, _settings) + sourceEmitterHash;
        // The configuration signature is combined with the emitter script's SHA-256, hashed again,
        // and the first 12 hex digits are kept in lower case. Changing either input therefore
        // gives a new folder; for BuildVersion "us" it is build/lannerix-corruptor-us-<12 hex
        // digits>.
        string variant = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(identity)))[..12].ToLowerInvariant();
        string buildDir = "build/lannerix-corruptor-" + _settings.BuildVersion + "-" + variant;
        string emitterPath = BuildProcessFactory.WslLocation(emitter).Item2;
        string reportScript = BuildProcessFactory.WslLocation(reporter).Item2;
        // The ROM and map keep the Makefile's file names inside the separate build folder.
        string map = buildDir + "/" + Path.GetFileNameWithoutExtension(originalRom) + ".map";
        string sequence = $"{BuildCommandFactory.CreateMakeArguments(profile, _settings)} " +
                          $"BUILD_DIR={BuildCommandFactory.Quote(buildDir)} COMPARE=0 " +
                          $"MIO0TOOL={BuildCommandFactory.Quote("python3 " + BuildCommandFactory.Quote(emitterPath))}";
        ReportLog("> Building separate 24 MiB corruptor ROM with literal MIO0 assets.\n");
        _report(new BuildProgress(Status: "Building corruptor ROM..."));
        var buildInfo = BuildProcessFactory.Create(_projectRoot, _settings, sequence);
        int code = _runProcess != null ? await _runProcess(buildInfo, ReportLog) : await RunProcessAsync(buildInfo, sequence);
        if (code != 0) throw new InvalidOperationException("Corruptor ROM build failed; the normal ROM is still available.");

        string builtRom = Path.Combine(_projectRoot, buildDir.Replace('/', Path.DirectorySeparatorChar),
            Path.GetFileName(originalRom));
        // For an original ROM named sm64.us.z64, the outputs are sm64.us.corruptor.z64 and,
        // because ChangeExtension replaces only ".z64", sm64.us.corruptor.ranges.txt.
        string final = Path.Combine(Path.GetDirectoryName(originalRom)!,
            Path.GetFileNameWithoutExtension(originalRom) + ".corruptor.z64");
        string report = Path.ChangeExtension(final, ".ranges.txt");
        string staged = final + ".tmp";
        string stagedReport = report + ".tmp";
        // Working on a .tmp copy means a failed validation never replaces an earlier corruptor ROM
        // or report.
        File.Copy(builtRom, staged, overwrite: true);
        try {
            string stagedPath = BuildProcessFactory.WslLocation(staged).Item2;
            string reportCommand = "python3 " + BuildCommandFactory.Quote(reportScript) + " " +
                BuildCommandFactory.Quote(stagedPath) + " " +
                BuildCommandFactory.Quote(BuildProcessFactory.WslLocation(Path.Combine(_projectRoot, map.Replace('/', Path.DirectorySeparatorChar))).Item2) + " " +
                BuildCommandFactory.Quote(BuildProcessFactory.WslLocation(stagedReport).Item2);
            var reportInfo = BuildProcessFactory.Create(_projectRoot, _settings, reportCommand);
            code = _runProcess != null ? await _runProcess(reportInfo, ReportLog) : await RunProcessAsync(reportInfo, reportCommand);
            if (code != 0) throw new InvalidOperationException("Corruptor ROM validation or range generation failed; the normal ROM is still available.");
            // Both files are moved only after the script exits with 0. The finally block deletes
            // any leftover temporary files, including after a failure.
            File.Move(staged, final, overwrite: true);
            File.Move(stagedReport, report, overwrite: true);
            ReportLog($"> Corruptor ROM: {final}\n> Address ranges: {report}\n");
        } finally {
            if (File.Exists(staged)) File.Delete(staged);
            if (File.Exists(stagedReport)) File.Delete(stagedReport);
        }
    }

    private async Task<int> RunProcessAsync(System.Diagnostics.ProcessStartInfo info, string command) {
        // WSL commands run through a shared session that reports its own timings.
        if (info.FileName == "wsl.exe") {
            var result = await WslBuildSessions.RunAsync(_projectRoot, command, ReportLog);
            ReportLog($"> WSL connection: {result.ConnectionMilliseconds:F0} ms ({(result.Reused ? "reused" : "started")})\n");
            ReportLog($"> Command in WSL: {result.CommandMilliseconds:F0} ms\n");
            return result.ExitCode;
        }
        using var process = new System.Diagnostics.Process { StartInfo = info };
        // Lines are forwarded as they arrive; a null Data marks the end of a stream and is not
        // logged.
        process.OutputDataReceived += (_, e) => { if (e.Data != null) ReportLog(e.Data + "\n"); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) ReportLog(e.Data + "\n"); };

        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // The parameterless WaitForExit also waits for the asynchronous readers to drain, and
        // Task.Run keeps that blocking wait off the calling thread.
        await Task.Run(process.WaitForExit);
        return process.ExitCode;
    }

    /// <summary>
    /// Handles three cases. A PC build outside MSYS2 is started through the build shell with exec,
    /// an MSYS2 PC build runs the native executable from its own folder, and other targets open the
    /// ROM in the configured emulator. Any exception is logged, not thrown.
    /// </summary>
    private void LaunchEmulator() {
        try {
            if (_settings == null || _builtArtifact == null) return;
            System.Diagnostics.ProcessStartInfo startInfo;
            if (_settings.BuildTargetPlatform == "PC" &&
                _settings.BuildEnvironment != "MSYS2") {
                // The shell start-up needs a forward-slash path relative to the project root.
                string relative = Path.GetRelativePath(_projectRoot, _builtArtifact).Replace('\\', '/');
                startInfo = BuildProcessFactory.Create(_projectRoot, _settings, "exec " + BuildCommandFactory.Quote("./" + relative));
                // The launched program's output is not captured. .NET rejects a stream encoding
                // when that stream is not redirected, so the encodings are cleared as well.
                startInfo.RedirectStandardOutput = false; startInfo.RedirectStandardError = false;
                startInfo.StandardOutputEncoding = null; startInfo.StandardErrorEncoding = null;
            } else if (_settings.BuildTargetPlatform == "PC") {
                startInfo = new System.Diagnostics.ProcessStartInfo(_builtArtifact)
                    { WorkingDirectory = Path.GetDirectoryName(_builtArtifact), UseShellExecute = true };
            } else {
                if (!File.Exists(_settings.EmulatorPath))
                    throw new FileNotFoundException("Select an existing emulator executable in Build Options.");
                startInfo = new System.Diagnostics.ProcessStartInfo(_settings.EmulatorPath) { UseShellExecute = false };
                startInfo.ArgumentList.Add(_builtArtifact);
            }
            System.Diagnostics.Process.Start(startInfo);
        } catch (Exception ex) {
            ReportLog("> Build completed, but launching failed: " + ex.Message + "\n");
        }
    }

    /// <summary>
    /// Recovery runs in a new ProjectRecoveryService, and its result becomes IsSuccessful.
    /// </summary>
    public async Task StartCleanAndCloneAsync() {
        var service = new ProjectRecoveryService(_projectRoot, _gitUrlToClone, _bakFilesToRestore, _runGitRevert, _report);
        await service.StartCleanAndCloneAsync();
        _isBuildSuccessful = service.IsSuccessful;
    }

    public async Task StartRevertSourceAsync() {
        var service = new ProjectRecoveryService(_projectRoot, _gitUrlToClone, _bakFilesToRestore, _runGitRevert, _report);
        await service.StartRevertSourceAsync();
        _isBuildSuccessful = service.IsSuccessful;
    }
}
