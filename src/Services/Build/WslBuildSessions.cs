using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;

namespace Sm64DecompLevelViewer.Services.Build;

/// <summary>
/// Keeps one WSL shell open per distribution, so later commands skip the start-up of WSL. Commands
/// on one session run one at a time; each runs in a subshell, so no directory or variable leaks
/// into the next.
/// </summary>
internal static class WslBuildSessions {
    internal sealed record Result(int ExitCode, double ConnectionMilliseconds, double CommandMilliseconds, bool Reused);

    private sealed class Session {
        public required Process Process { get; init; }
        public readonly SemaphoreSlim Gate = new(1, 1);
        public readonly object Sync = new();
        /// <summary>Receives each output line of the running command; null between commands.</summary>
        public Action<string?>? Sink;
    }

    private static readonly ConcurrentDictionary<string, Session> Sessions = new(StringComparer.OrdinalIgnoreCase);
    private static readonly SemaphoreSlim Opening = new(1, 1);
    /// <summary>Unique to this process, so no command's output can end the command early.</summary>
    private static readonly string Marker = "__session_exit_" + Guid.NewGuid().ToString("N") + "__";

    public static async Task<Result> RunAsync(string root, string cmd, Action<string> log) {
        var connection = Stopwatch.StartNew();
        var (distro, path) = BuildProcessFactory.WslLocation(root);
        var (session, reused) = await OpenAsync(distro ?? "", log);
        await session.Gate.WaitAsync();
        try {
            double connected = connection.Elapsed.TotalMilliseconds;
            var command = Stopwatch.StartNew();
            int exitCode = await ExecuteAsync(session,
                $"(cd -- {BuildCommandFactory.Quote(path)} && eval {BuildCommandFactory.Quote(cmd)}) </dev/null 2>&1", log);
            if (exitCode == -1 && session.Process.HasExited) Sessions.TryRemove(distro ?? "", out _);
            return new Result(exitCode, connected, command.Elapsed.TotalMilliseconds, reused);
        } finally {
            session.Gate.Release();
        }
    }

    /// <summary>
    /// Sends one command line and waits for the marker that carries its exit status; -1 when the
    /// shell ended first.
    /// </summary>
    private static async Task<int> ExecuteAsync(Session session, string line, Action<string> log) {
        var done = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (session.Sync) session.Sink = text => {
            // Null is the end of the shell's output: the session died before the command ended.
            if (text == null) { done.TrySetResult(-1); return; }
            int at = text.IndexOf(Marker, StringComparison.Ordinal);
            if (at < 0) { log(text + "\n"); return; }
            // Output without a final newline ends on the marker's line.
            if (at > 0) log(text[..at] + "\n");
            done.TrySetResult(int.TryParse(text[(at + Marker.Length)..].Trim(), out int code) ? code : -1);
        };
        if (session.Process.HasExited) return -1;
        await session.Process.StandardInput.WriteLineAsync($"{line}; echo \"{Marker} $?\"");
        await session.Process.StandardInput.FlushAsync();
        int exitCode = await done.Task;
        lock (session.Sync) session.Sink = null;
        return exitCode;
    }

    private static async Task<(Session, bool)> OpenAsync(string distro, Action<string> log) {
        await Opening.WaitAsync();
        try {
            if (Sessions.TryGetValue(distro, out var existing) && !existing.Process.HasExited) return (existing, true);
            var info = new ProcessStartInfo("wsl.exe") {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
            };
            if (distro.Length > 0) { info.ArgumentList.Add("--distribution"); info.ArgumentList.Add(distro); }
            info.ArgumentList.Add("--exec"); info.ArgumentList.Add("sh");
            var session = new Session { Process = new Process { StartInfo = info } };
            session.Process.OutputDataReceived += (_, e) => { lock (session.Sync) session.Sink?.Invoke(e.Data); };
            // The session's own errors (commands send theirs to stdout) go to the running command's log.
            session.Process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (session.Sync) session.Sink?.Invoke(e.Data); };
            session.Process.Start();
            session.Process.StandardInput.AutoFlush = false;
            session.Process.BeginOutputReadLine();
            session.Process.BeginErrorReadLine();
            // The first answer of the shell marks the end of the connection time.
            if (await ExecuteAsync(session, "true", log) != 0)
                throw new InvalidOperationException("The WSL shell did not start.");
            Sessions[distro] = session;
            return (session, false);
        } finally {
            Opening.Release();
        }
    }
}
