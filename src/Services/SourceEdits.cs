/*
 * Collects whole-file text edits in memory and writes them to disk as one all-or-nothing step.
 * SourceEditPlan remembers each file's bytes as first read, turns edited text into bytes, and
 * drops edits that change nothing. SourceFileTransaction then stages every new version in a
 * temporary file, confirms that no file on disk changed since it was read, moves the staged files
 * into place, and restores the remembered bytes if any step fails. SourceRevertCommand separately
 * builds a WSL process that resets the repository with git and extracts assets again.
 */
using System.IO;
using System.Text;

namespace Sm64DecompLevelViewer.Services;

public sealed class SourceEditPlan
{
    /// <summary>
    /// Encoded bytes to write, keyed by full path compared without case; a path leaves this map
    /// when its edited text encodes back to the bytes first read.
    /// </summary>
    private readonly Dictionary<string, byte[]> writes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Bytes of each file as first read, or null when the file did not exist; Write and Apply
    /// compare the disk against these before anything is replaced.
    /// </summary>
    private readonly Dictionary<string, byte[]?> expected=new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// originals holds the first-read text, which is empty for a missing file, and texts holds the
    /// latest written text; Preview compares the two.
    /// </summary>
    private readonly Dictionary<string, string> originals=new(StringComparer.OrdinalIgnoreCase),texts=new(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyDictionary<string,byte[]> Writes=>writes;
    public IReadOnlyDictionary<string,byte[]?> ExpectedVersions=>expected;
    public string Read(string path)
    {
        path=Path.GetFullPath(path);
        // Only the first Read of a path takes its snapshot and later calls never refresh it, so a
        // change made on disk after that point is detected rather than merged.
        if(!expected.ContainsKey(path)){var document=File.Exists(path)?ProjectFileDocument.Open(path):null;expected[path]=document?.Snapshot;originals[path]=document?.Text??"";}
        return texts.TryGetValue(path,out string? text)?text:originals[path];
    }
    public void Write(string path,string text)
    {
        path=Path.GetFullPath(path);
        if(!expected.ContainsKey(path))Read(path);
        // An existing file is encoded through its own document, while a new file is written as
        // UTF-8 without a byte order mark.
        if(expected[path]!=null)
        {
            var document=ProjectFileDocument.Open(path);
            // The file is read again, so an outside change since the first Read stops the plan
            // here, before any bytes are queued.
            if(!document.Snapshot.SequenceEqual(expected[path]!))throw new IOException("source changed while preparing edits: "+path);
            writes[path]=document.EncodeText(text);
        }
        else writes[path]=new UTF8Encoding(false).GetBytes(text);
        texts[path]=text;
        // An edit that encodes to the original bytes is dropped from writes, but texts keeps it so
        // a later Read still returns that text.
        if(expected[path]!=null&&expected[path]!.SequenceEqual(writes[path]))writes.Remove(path);
    }
    /// <summary>
    /// Only files with pending writes are listed, each as a path relative to root followed by its
    /// changed region.
    /// </summary>
    public string Preview(string root)=>string.Join("\n\n",writes.Keys.Select(path=>"file: "+Path.GetRelativePath(root,path)+"\n"+Difference(originals[path],texts[path])));
    private static string Difference(string original,string updated)
    {
        // Line endings are normalised first, so a file whose only change is CRLF to LF is still
        // listed but shows no removed or added lines.
        string[] before=original.Replace("\r\n","\n").Split('\n'),after=updated.Replace("\r\n","\n").Split('\n');
        int start=0;while(start<before.Length&&start<after.Length&&before[start]==after[start])start++;
        // start counts matching leading lines and end counts matching trailing lines, with end
        // capped so it never overlaps the prefix; before a,b,c,d and after a,x,c,d give start 1
        // and end 2.
        int end=0;while(end<before.Length-start&&end<after.Length-start&&before[before.Length-end-1]==after[after.Length-end-1])end++;
        // Prints up to three unchanged lines before the change, the removed lines marked "- ", the
        // added lines marked "+ ", then up to three unchanged lines after; for the example that is
        // "  a", "- b", "+ x", "  c", "  d".
        return $"changes near line {start+1}\n"+string.Join("\n",before.Skip(Math.Max(0,start-3)).Take(Math.Min(3,start)).Select(line=>"  "+line).Concat(before.Skip(start).Take(before.Length-start-end).Select(line=>"- "+line)).Concat(after.Skip(start).Take(after.Length-start-end).Select(line=>"+ "+line)).Concat(after.Skip(after.Length-end).Take(3).Select(line=>"  "+line)));
    }
    public void Commit()=>SourceFileTransaction.Commit(writes,expected);
}
public static class SourceFileTransaction
{
    /// <summary>
    /// Works in three passes: create directories and pick temporary names, then stage and verify
    /// bytes and check every expected version against the disk, then move files into place. A null
    /// value deletes its file, and committed records each replaced file so the catch block can undo
    /// exactly those.
    /// </summary>
    internal static void Apply(IReadOnlyDictionary<string,byte[]> writes,IReadOnlyDictionary<string,byte[]?> expected,bool backups,bool parallelPreparation=false)
    {
        var temporary=new Dictionary<string,string>();
        var committed=new System.Collections.Concurrent.ConcurrentQueue<string>();
        var directories=new List<string>();
        try
        {
            foreach(var item in writes)
            {
                // Every written path needs an expected version, because replace and the rollback
                // both read it.
                if(!expected.ContainsKey(item.Key))throw new ArgumentException("Missing source version: "+item.Key);
                if(item.Value==null)continue;
                string?parent=Path.GetDirectoryName(item.Key);
                var missingDirectories=new Stack<string>();
                // Climbs to the nearest existing ancestor, then creates the missing levels from
                // the top down and records each one so finally can remove it if it stays empty.
                while(!string.IsNullOrEmpty(parent)&&!Directory.Exists(parent))
                {
                    missingDirectories.Push(parent);
                    parent=Path.GetDirectoryName(parent);
                }
                while(missingDirectories.Count>0)
                {
                    string created=missingDirectories.Pop();
                    Directory.CreateDirectory(created);
                    directories.Add(created);
                }
                // A random suffix keeps the temporary file beside its target and distinct from any
                // file already there.
                temporary[item.Key]=item.Key+".lannerix-"+Guid.NewGuid().ToString("N")+".tmp";
            }
            void stage(KeyValuePair<string,byte[]?> item)
            {
                if(item.Value==null)return;
                string temp=temporary[item.Key];
                // CreateNew fails rather than overwrite an existing file, and Flush(true) pushes
                // the bytes to disk before they are read back and compared.
                using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None))
                {stream.Write(item.Value);stream.Flush(true);}
                if(!File.ReadAllBytes(temp).SequenceEqual(item.Value))throw new IOException("Staged recovery data did not match the requested contents: "+item.Key);
            }
            if(parallelPreparation)
            {
                // Up to four items run at once; the first inner exception is rethrown with its
                // stack trace, so callers see the same exception type as in the sequential path.
                try
                {Parallel.ForEach(writes,new ParallelOptions{MaxDegreeOfParallelism=4},stage);Parallel.ForEach(expected,new ParallelOptions{MaxDegreeOfParallelism=4},check);}
                catch(AggregateException exception){System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception.Flatten().InnerExceptions[0]).Throw();throw;}
            }
            else
            {
                foreach(var item in writes)stage(item);
                // Every temporary file is written before any expected version is checked, so the
                // check runs just before files are replaced.
                foreach(var item in expected)check(item);
            }
            void check(KeyValuePair<string,byte[]?> item)
            {
                // A missing file matches only a null expected version, and an existing file
                // matches only identical bytes.
                byte[]?actual=File.Exists(item.Key)?File.ReadAllBytes(item.Key):null;
                if((actual==null)!=(item.Value==null)||(actual!=null&&!actual.SequenceEqual(item.Value)))throw new IOException("Source changed while saving: "+item.Key+". Reload before saving again.");
            }
            if(parallelPreparation)
            {
                try{Parallel.ForEach(writes,new ParallelOptions{MaxDegreeOfParallelism=4},replace);}
                catch(AggregateException exception){System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception.Flatten().InnerExceptions[0]).Throw();throw;}
            }
            else foreach(var item in writes)replace(item);

            void replace(KeyValuePair<string,byte[]?> item)
            {
                // A .bak is written at most once per file, from the bytes first read, and never
                // for recovery manifests or for files that did not exist.
                if(backups&&expected[item.Key]!=null&&!LevelSourceRecovery.IsManifest(item.Key)&&!File.Exists(item.Key+".bak"))File.WriteAllBytes(item.Key+".bak",expected[item.Key]!);
                if(item.Value==null)File.Delete(item.Key);else File.Move(temporary[item.Key],item.Key,true);
                committed.Enqueue(item.Key);
            }
        }
        catch
        {
            // Roll back in memory instead of reading every previously changed file
            // again.
            foreach(string path in committed.AsEnumerable().Reverse())
            {
                // Files are restored in reverse order from the bytes first read, and files that
                // did not exist before are deleted.
                if(expected[path]==null)File.Delete(path);else File.WriteAllBytes(path,expected[path]!);
            }
            throw;
        }
        finally
        {
            // Temporary files from a failed run are deleted, since moved ones no longer exist;
            // created directories are then removed deepest first, and only when empty.
            foreach(string temp in temporary.Values)if(File.Exists(temp))File.Delete(temp);
            foreach(string directory in directories.AsEnumerable().Reverse())
                if(Directory.Exists(directory)&&!Directory.EnumerateFileSystemEntries(directory).Any())Directory.Delete(directory);
        }
    }
    public static void Commit(IReadOnlyDictionary<string,byte[]> writes,IReadOnlyDictionary<string,byte[]?> expected)
    {
        // Case-insensitive copies with nullable values go to LevelSourceRecovery.Stage before
        // Apply, so any change it makes stays in the copies; backups are enabled on this path.
        var stagedWrites=writes.ToDictionary(p=>p.Key,p=>(byte[]?)p.Value,StringComparer.OrdinalIgnoreCase);
        var expectedVersions=new Dictionary<string,byte[]?>(expected,StringComparer.OrdinalIgnoreCase);
        LevelSourceRecovery.Stage(stagedWrites,expectedVersions);
        Apply(stagedWrites,expectedVersions,true);
    }
    // Lets callers pass target-typed new(){...} dictionaries, which cannot create the read-only
    // interfaces above.
    public static void Commit(Dictionary<string,byte[]> writes,Dictionary<string,byte[]?> expected)=>Commit((IReadOnlyDictionary<string,byte[]>)writes,(IReadOnlyDictionary<string,byte[]?>)expected);
}

public static class SourceRevertCommand
{
    public static System.Diagnostics.ProcessStartInfo Create(string projectRoot)
    {
        // Resolve yields an optional distribution name and the Linux path of the project root;
        // with no name, wsl.exe uses its default distribution.
        var (distro,linuxPath)=WslPatchCommand.Resolve(projectRoot);
        var info=new System.Diagnostics.ProcessStartInfo("wsl.exe"){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
        if(distro!=null){info.ArgumentList.Add("--distribution");info.ArgumentList.Add(distro);}
        // The path goes in as $1, with lannerix-revert as $0, so it is never quoted into the
        // script. The script stops unless the directory is the repository's top level; pwd -P
        // resolves links to match git's answer. git clean keeps baserom.* and the *.bak backups
        // made on save.
        info.ArgumentList.Add("--exec");info.ArgumentList.Add("sh");info.ArgumentList.Add("-c");info.ArgumentList.Add("set -eu; cd -- \"$1\"; test \"$(git rev-parse --show-toplevel)\" = \"$(pwd -P)\" || { echo \"select the repository root to revert source\" >&2; exit 1; }; git checkout -f; git clean -fd -e 'baserom.*' -e '*.bak'; echo 'source reset complete; extracting US assets'; python3 extract_assets.py us");info.ArgumentList.Add("lannerix-revert");info.ArgumentList.Add(linuxPath);
        // Output and error are redirected, so the caller has to read both streams.
        return info;
    }
}
