using System.Diagnostics;
using System.Text;

namespace Sm64DecompLevelViewer.Services.Build;

/// <summary>
/// Recovery jobs for the build window: replacing the project with a fresh clone, and reverting the
/// source tree to the repository and/or to the first backups made on save.
/// </summary>
internal sealed class ProjectRecoveryService {
    private readonly string _projectRoot;
    private readonly string _cloneUrl;
    private readonly List<string> _bakFiles;
    private readonly bool _runGitRevert;
    private readonly Action<BuildProgress> _report;

    public bool IsSuccessful { get; private set; }

    public ProjectRecoveryService(string root, string cloneUrl, List<string> bakFiles, bool runGitRevert, Action<BuildProgress> report) {
        _projectRoot = root; _cloneUrl = cloneUrl; _bakFiles = bakFiles; _runGitRevert = runGitRevert; _report = report;
    }

    private void ReportLog(string text) => _report(new BuildProgress(Log: text));

    /// <summary>
    /// Clones into a sibling folder first, so a failed clone leaves the project untouched; then the
    /// baserom images move into the clone, the old folder is removed and the clone takes its name.
    /// It all runs inside WSL, so the clone gets the line endings and file modes the build expects.
    /// </summary>
    public async Task StartCleanAndCloneAsync() {
        await RunAsync("CLEAN AND CLONE", "Cloning...", "Clean and clone complete.", async () => {
            if (string.IsNullOrWhiteSpace(_cloneUrl)) throw new InvalidOperationException("No repository URL to clone.");
            string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_projectRoot));
            string staging = root + ".clone-" + Guid.NewGuid().ToString("N")[..8];
            var (distro, path) = BuildProcessFactory.WslLocation(root);
            var info = Shell(distro,
                "set -eu; git clone --progress -- \"$1\" \"$3\"; " +
                "for f in \"$2\"/baserom.*; do if [ -e \"$f\" ]; then mv -- \"$f\" \"$3\"/; fi; done; " +
                "rm -rf -- \"$2\"; mv -- \"$3\" \"$2\"",
                "clone", _cloneUrl, path, BuildProcessFactory.WslLocation(staging).Item2);
            ReportLog($"> Cloning {_cloneUrl} into {root}\n");
            int code = await RunProcessAsync(info);
            if (code != 0) throw new InvalidOperationException($"git clone failed with exit code {code}; the project folder was not changed.");
        });
    }

    /// <summary>
    /// The repository revert runs first, so the backups restored after it are not overwritten by
    /// the checkout. Each backup is copied back over the file it was taken from and kept.
    /// </summary>
    public async Task StartRevertSourceAsync() {
        await RunAsync("REVERTING SOURCE", "Reverting...", "Revert complete.", async () => {
            if (_runGitRevert) {
                ReportLog("> Reverting the source tree with git and extracting assets.\n");
                int code = await RunProcessAsync(SourceRevertCommand.Create(_projectRoot));
                if (code != 0) throw new InvalidOperationException($"Source revert failed with exit code {code}.");
            }
            foreach (string backup in _bakFiles ?? []) {
                string original = Path.ChangeExtension(backup, null);
                File.Copy(backup, original, overwrite: true);
                ReportLog($"> Restored {original}\n");
            }
        });
    }

    private async Task RunAsync(string title, string status, string done, Func<Task> job) {
        IsSuccessful = false;
        _report(new BuildProgress(title, status));
        try {
            await job();
            IsSuccessful = true;
            _report(new BuildProgress(Status: done, Tone: BuildTone.Success));
            ReportLog("> " + done + "\n");
        } catch (Exception ex) {
            _report(new BuildProgress(Status: title + " failed", Tone: BuildTone.Error));
            ReportLog("> ERROR: " + ex.Message + "\n");
            if (BuildFailureDiagnostics.ShouldSuggestWslInstall(ex))
                ReportLog("> Install or configure WSL before using this command.\n");
        } finally {
            _report(new BuildProgress(CanClose: true));
        }
    }

    /// <summary>Runs script with sh in WSL; the arguments after name become $1, $2...</summary>
    private static ProcessStartInfo Shell(string? distro, string script, string name, params string[] arguments) {
        var info = new ProcessStartInfo("wsl.exe") {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
        };
        if (distro != null) { info.ArgumentList.Add("--distribution"); info.ArgumentList.Add(distro); }
        foreach (string argument in new[] { "--exec", "sh", "-c", script, name }.Concat(arguments)) info.ArgumentList.Add(argument);
        return info;
    }

    private async Task<int> RunProcessAsync(ProcessStartInfo info) {
        using var process = new Process { StartInfo = info };
        process.OutputDataReceived += (_, e) => { if (e.Data != null) ReportLog(e.Data + "\n"); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) ReportLog(e.Data + "\n"); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        await process.WaitForExitAsync();
        return process.ExitCode;
    }
}
