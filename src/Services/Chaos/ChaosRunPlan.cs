/*
 * Copies selected project source trees into a per-run temporary workspace, lets transforms edit
 * those staged copies, then writes the differences back into the project with hash checks and
 * rollback. Create copies and hashes the inputs. Callers resolve paths with Target or Import and
 * edit the staged files. Seal then builds the change list, Preview describes it, and Commit or
 * CancelPreview ends the run. Each stage is recorded in run.json inside the workspace. Dispose
 * deletes the workspace unless a failed rollback left files that need manual recovery.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace Sm64DecompLevelViewer.Services.Chaos;

internal sealed class ChaosRunPlan : IDisposable
{
    /// <summary>
    /// Written into every report and preview so a run can be matched to the engine that produced
    /// it.
    /// </summary>
    internal const string EngineVersion = "3";
    private readonly string _root, _work;
    /// <summary>
    /// Maps each staged relative path to the SHA-256 of its copy; filled only after every copy in
    /// Create succeeds.
    /// </summary>
    private readonly Dictionary<string, string> _inputs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps the full path of each file imported from outside the staged trees to the hash of its
    /// copy, so Commit can detect later edits to it.
    /// </summary>
    private readonly Dictionary<string, string> _externalInputs = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _outputs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Caches paths already checked for reparse points, so ancestors shared by many files are
    /// checked once.
    /// </summary>
    private readonly HashSet<string> _validatedPaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Relative path to absolute source path, collected during the tree walk and copied later in
    /// one parallel pass.
    /// </summary>
    private readonly Dictionary<string, string> _pendingInputs = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<ChaosStagedChange> _changes = [];
    /// <summary>
    /// _retain keeps the workspace on Dispose; _finished marks the plan as consumed; _error carries
    /// the commit failure message into the report.
    /// </summary>
    private bool _retain, _finished; private string? _error;
    internal string StageRoot { get; }
    /// <summary>
    /// Must hold valid JSON, because WriteReport parses it into the report.
    /// </summary>
    internal string SettingsJson { get; set; } = "{}";
    internal List<string> Diagnostics { get; } = [];
    internal IReadOnlyList<ChaosStagedChange> Changes => _changes.AsReadOnly();
    /// <summary>
    /// Called with "before-write", "after-write" or "rollback" and a count of files; an exception
    /// it throws during the write loop starts a rollback.
    /// </summary>
    internal Action<string, int>? Checkpoint { get; set; }
    private ChaosRunPlan(string root)
    {
        _root = Path.GetFullPath(root); if (!Directory.Exists(_root)) throw new DirectoryNotFoundException(_root);
        // A fresh GUID gives each run its own workspace; the stage folder mirrors the project
        // layout.
        _work = Path.Combine(Path.GetTempPath(), "Lannerix-chaos-" + Guid.NewGuid().ToString("N"));
        StageRoot = Path.Combine(_work, "stage"); Directory.CreateDirectory(StageRoot);
    }
    internal static ChaosRunPlan Create(string root, CancellationToken token, IEnumerable<string>? trees = null, IProgress<ChaosProgress>? progress = null)
    {
        var plan = new ChaosRunPlan(root);
        try
        {
            string[] all = ["include", "src", "actors", "levels", "leveleditor", "sound", "textures", "assets", "text"];
            // Duplicates are dropped case-insensitively and the rest are processed in ordinal
            // order, so staging is deterministic.
            foreach (var item in (trees ?? all).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.Ordinal))
            {
                string path = Path.GetFullPath(Path.Combine(plan._root, item));
                string relative = Path.GetRelativePath(plan._root, path);
                ValidateRelative(relative);
                // A nested item such as "src/game" is allowed, but its first segment must name a
                // supported tree; items that exist as neither directory nor file are skipped.
                string top = relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0];
                if (!all.Contains(top, StringComparer.OrdinalIgnoreCase)) throw new IOException("unsupported chaos source tree: " + item);
                if (Directory.Exists(path)) plan.CopyTree(path, token);
                else if (File.Exists(path)) plan.CopyFile(path, token);
            }
            // Sorting fixes the index of each entry, so hashes[i] pairs with inputs[i] after the
            // parallel copy.
            var inputs = plan._pendingInputs.OrderBy(p => p.Key, StringComparer.Ordinal).ToArray();
            var hashes = new string[inputs.Length]; int copied = 0;
            Parallel.For(0, inputs.Length, new ParallelOptions { CancellationToken = token, MaxDegreeOfParallelism = 4 }, i =>
            {
                string destination = Path.Combine(plan.StageRoot, inputs[i].Key);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // The hash is taken from the staged copy, so it describes exactly the bytes that
                // were staged.
                File.Copy(inputs[i].Value, destination); hashes[i] = Hash(destination);
                int n = Interlocked.Increment(ref copied);
                // Reports every 64 files and at the end; with 130 files it reports at 64, 128 and
                // 130.
                if ((n & 63) == 0 || n == inputs.Length) progress?.Report(new($"Copying source inputs: {n}/{inputs.Length} files", null));
            });
            for (int i = 0; i < inputs.Length; i++) plan._inputs.Add(inputs[i].Key, hashes[i]);
            plan._pendingInputs.Clear(); return plan;
        }
        catch { plan.Dispose(); throw; }
    }
    /// <summary>
    /// Recurses depth first, creating each staged directory even when it is empty, and skips
    /// excluded folder names at every depth.
    /// </summary>
    private void CopyTree(string directory, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        ValidateSourcePath(directory);
        Directory.CreateDirectory(Path.Combine(StageRoot, Path.GetRelativePath(_root, directory)));
        foreach (var file in Directory.EnumerateFiles(directory).Order(StringComparer.Ordinal)) CopyFile(file, token);
        var excluded = new[] { ".git", ".vs", ".agents", ".codex", "bin", "obj", "build" };
        foreach (var item in Directory.EnumerateDirectories(directory).Order(StringComparer.Ordinal))
            if (!excluded.Contains(Path.GetFileName(item), StringComparer.OrdinalIgnoreCase)) CopyTree(item, token);
    }
    private void CopyFile(string path, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        string relative = Path.GetRelativePath(_root, path);
        // Overlapping items such as "src" and "src/game/x.c" add a file only once.
        if (_pendingInputs.ContainsKey(relative)) return;
        ValidateSourcePath(path);
        _pendingInputs.Add(relative, path);
    }
    private void ValidateSourcePath(string path)
    {
        // Walks from the path up to the root and rejects any link or junction on the way; it stops
        // at the first cached path because everything above it was already checked.
        for (string? current = path; current is not null && !string.Equals(current, _root, StringComparison.OrdinalIgnoreCase); current = Path.GetDirectoryName(current))
        {
            if (_validatedPaths.Contains(current)) break;
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new IOException("linked source path is unsupported: " + current);
            _validatedPaths.Add(current);
        }
    }
    /// <summary>
    /// Accepts only files that exist in the stage, so a target outside the copied trees fails.
    /// </summary>
    internal string Target(string path)
    {
        string rel = Path.GetRelativePath(_root, Path.GetFullPath(path)); ValidateRelative(rel);
        string staged = Path.Combine(StageRoot, rel);
        if (!File.Exists(staged)) throw new FileNotFoundException("selected target is outside the supported source trees", path);
        return staged;
    }
    internal string Import(string path, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        string source = Path.GetFullPath(path); string rel = Path.GetRelativePath(_root, source);
        // A file inside the project that is already staged is edited in place; anything else is
        // copied under a unique name into imports.
        if (!Path.IsPathRooted(rel) && rel != ".." && !rel.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            string staged = Path.Combine(StageRoot, rel); if (File.Exists(staged)) return staged;
        }
        string copy = Path.Combine(_work, "imports", Guid.NewGuid().ToString("N") + Path.GetExtension(path));
        Directory.CreateDirectory(Path.GetDirectoryName(copy)!); File.Copy(source, copy); _externalInputs[source] = Hash(copy); return copy;
    }
    internal void Seal(CancellationToken token)
    {
        // Clearing first lets Seal run again after further edits.
        _changes.Clear(); _outputs.Clear();
        foreach (var file in Directory.EnumerateFiles(StageRoot, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            token.ThrowIfCancellationRequested(); string rel = Path.GetRelativePath(StageRoot, file);
            // .m64 files go through M64Integrity.RequireNonZero before hashing, so a failure there
            // stops Seal.
            if (rel.EndsWith(".m64", StringComparison.OrdinalIgnoreCase)) Sm64DecompLevelViewer.Services.Audio.M64Integrity.RequireNonZero(rel, File.ReadAllBytes(file));
            string hash = Hash(file); _outputs.Add(rel, hash);
            // A new file has a null before hash; a file whose hash is unchanged is not listed as a
            // change.
            _inputs.TryGetValue(rel, out var before); if (before != hash) _changes.Add(new(rel, before, hash));
        }
        // Commit can only write and create files, so a staged deletion is rejected here.
        if (_inputs.Keys.Any(p => !_outputs.ContainsKey(p))) throw new IOException("chaos transforms may not delete source files");
        WriteReport("prepared");
    }
    internal string Preview() => $"Engine version: {EngineVersion}\nSettings: {SettingsJson}\n\nValidation passed\n{_changes.Count} changed files (including new backups)\n\n" + string.Join("\n", Diagnostics) + "\n\n" + string.Join("\n", _changes.Select(c => $"{c.RelativePath}\n  {c.BeforeHash ?? "new"} -> {c.AfterHash}"));
    internal ChaosRunResult Commit(CancellationToken token)
    {
        // A plan can be committed once; cancellation or a failed commit also consume it.
        if (_finished) throw new InvalidOperationException("this plan was already consumed");
        var committed = new List<ChaosStagedChange>(); var createdDirectories = new List<string>();
        try
        {
            // Before writing anything, every prepared input is rehashed in the live project; a
            // missing file counts as changed.
            token.ThrowIfCancellationRequested(); var inputs = _inputs.ToArray(); var unchanged = new bool[inputs.Length];
            Parallel.For(0, inputs.Length, new ParallelOptions { CancellationToken = token, MaxDegreeOfParallelism = 4 }, i =>
            {
                string path = Live(inputs[i].Key); unchanged[i] = File.Exists(path) && Hash(path) == inputs[i].Value;
            });
            for (int i = 0; i < inputs.Length; i++) if (!unchanged[i]) throw new IOException("source changed after preparation: " + inputs[i].Key);
            foreach (var item in _externalInputs) if (!File.Exists(item.Key) || Hash(item.Key) != item.Value) throw new IOException("replacement source changed: " + item.Key);
            WriteReport("committing");
            // Each path is appended and flushed to disk before its file is replaced, so after a
            // crash the journal lists every file that may have been touched.
            using var intent = new FileStream(Path.Combine(_work, "intent.jsonl"), FileMode.Create, FileAccess.Write, FileShare.Read);
            foreach (var change in _changes)
            {
                token.ThrowIfCancellationRequested(); string destination = Live(change.RelativePath); Checkpoint?.Invoke("before-write", committed.Count);
                // Checks again just before writing: a new file must still be absent, and an
                // existing file must still match its prepared hash.
                if ((change.BeforeHash is null && File.Exists(destination)) || (change.BeforeHash is not null && (!File.Exists(destination) || Hash(destination) != change.BeforeHash))) throw new IOException("source changed before replacement: " + change.RelativePath);
                if (Hash(Path.Combine(StageRoot, change.RelativePath)) != change.AfterHash) throw new IOException("staged output changed: " + change.RelativePath);
                string backup = Path.Combine(_work, "before", change.RelativePath);
                // The original is backed up under before so rollback can restore it.
                if (change.BeforeHash is not null) { Directory.CreateDirectory(Path.GetDirectoryName(backup)!); File.Copy(destination, backup); }
                string? directory = Path.GetDirectoryName(destination); var missing = new Stack<string>();
                // Missing ancestors are pushed deepest first and popped shallowest first; for
                // levels/new/a/x.c with only levels present, levels/new is created before
                // levels/new/a, and each is recorded for cleanup.
                for (string? current = directory; current is not null && !Directory.Exists(current); current = Path.GetDirectoryName(current)) missing.Push(current);
                while (missing.TryPop(out var directoryToCreate)) { Directory.CreateDirectory(directoryToCreate); createdDirectories.Add(directoryToCreate); }
                var entry = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(change.RelativePath) + "\n"); intent.Write(entry); intent.Flush(true);
                // A change is added to committed only after its replacement succeeds, so rollback
                // never touches files that were not written.
                Replace(Path.Combine(StageRoot, change.RelativePath), destination); committed.Add(change); Checkpoint?.Invoke("after-write", committed.Count);
            }
            token.ThrowIfCancellationRequested();
            // _finished is set before the report copy, so a copy failure still leaves the plan
            // consumed.
            WriteReport("completed", committed.Select(c => c.RelativePath)); _finished = true;
            // The report is copied beside the workspace, so it outlives Dispose, which deletes the
            // workspace.
            string report = _work + ".json"; File.Copy(Path.Combine(_work, "run.json"), report, true);
            return new(ChaosRunStatus.Completed, $"completed: {committed.Count} files", report);
        }
        catch (Exception ex)
        {
            var rollback = new List<string>();
            // Undoes writes newest first; each file is restored only if it still holds the
            // committed content, and errors are collected per file so the rest are still tried.
            foreach (var change in committed.AsEnumerable().Reverse())
            {
                try
                {
                    Checkpoint?.Invoke("rollback", rollback.Count);
                    string path = Live(change.RelativePath); if (!File.Exists(path) || Hash(path) != change.AfterHash) throw new IOException("file changed after commit; refusing to overwrite external edits");
                    // Created files are deleted; replaced files get their backup copied back.
                    if (change.BeforeHash is null) File.Delete(path); else Replace(Path.Combine(_work, "before", change.RelativePath), path);
                } catch (Exception rollbackError) { rollback.Add(change.RelativePath + ": " + rollbackError.Message); }
            }
            // Created directories are removed deepest first and only when empty; IO errors are
            // ignored.
            foreach (var directory in createdDirectories.AsEnumerable().Reverse())
                try { if (!Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory); } catch (IOException) { }
            // If any file could not be restored, the workspace is kept because it holds the
            // backups and the journal.
            _retain = rollback.Count > 0; _finished = true; _error = ex.Message;
            try { WriteReport(_retain ? "recovery-required" : ex is OperationCanceledException ? "cancelled" : "failed", committed.Select(c => c.RelativePath)); } catch (Exception reportError) { rollback.Add("journal: " + reportError.Message); _retain = true; }
            // RecoveryRequired outranks Cancelled, which outranks Failed; the workspace path is
            // returned only when it is kept.
            return new(_retain ? ChaosRunStatus.RecoveryRequired : ex is OperationCanceledException ? ChaosRunStatus.Cancelled : ChaosRunStatus.Failed, ex.Message + (rollback.Count == 0 ? "\nPre-run files restored" : "\n" + string.Join("\n", rollback)), _retain ? _work : null);
        }
    }
    internal void CancelPreview() { _finished = true; WriteReport("cancelled"); }
    /// <summary>
    /// Copies the current report and overwrites any file already at the destination.
    /// </summary>
    internal void SaveReport(string destination) { Directory.CreateDirectory(Path.GetDirectoryName(destination)!); File.Copy(Path.Combine(_work, "run.json"), destination, true); }
    private void WriteReport(string status, IEnumerable<string>? applied = null)
    {
        // The intent journal is named only while committing or when recovery is required, the two
        // states in which it matters.
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { engineVersion = EngineVersion, root = _root, status, error = _error, settings = JsonSerializer.Deserialize<JsonElement>(SettingsJson), inputs = _inputs, externalInputs = _externalInputs, intent = status is "committing" or "recovery-required" ? "intent.jsonl" : null, changes = _changes, changed = applied?.ToArray(), diagnostics = Diagnostics }, new JsonSerializerOptions { WriteIndented = true }));
        // Writes to a side file, flushes it to disk, then moves it over run.json, so readers never
        // see a partly written report.
        string temp = Path.Combine(_work, "run.json.next");
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None)) { stream.Write(bytes); stream.Flush(true); }
        File.Move(temp, Path.Combine(_work, "run.json"), true);
    }
    private static void Replace(string source, string destination)
    {
        // The temporary file sits beside the destination, so the final move stays on the same
        // volume; finally removes it if the move did not happen.
        string temporary = destination + ".chaos-" + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.Copy(source, temporary); File.Move(temporary, destination, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    private string Live(string relative) { ValidateRelative(relative); return Path.Combine(_root, relative); }
    /// <summary>
    /// Rejects rooted paths and any path that climbs out of the project, such as "..\x"; a name
    /// that merely begins with "..", like "..foo", passes.
    /// </summary>
    private static void ValidateRelative(string relative) { if (Path.IsPathRooted(relative) || relative is ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)) throw new IOException("chaos target must be inside the project"); }
    /// <summary>
    /// Returns the SHA-256 of the file contents as uppercase hex.
    /// </summary>
    private static string Hash(string path) { using var stream = File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(stream)); }
    public void Dispose()
    {
        // A kept workspace is left for recovery; otherwise the path must lie under the temp
        // directory and carry the run prefix before it is deleted recursively.
        if (_retain) return; string parent = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string work = Path.GetFullPath(_work); if (!work.StartsWith(parent, StringComparison.OrdinalIgnoreCase) || !Path.GetFileName(work).StartsWith("Lannerix-chaos-", StringComparison.Ordinal)) throw new IOException("invalid staging cleanup path");
        if (Directory.Exists(work)) Directory.Delete(work, true);
    }
}
