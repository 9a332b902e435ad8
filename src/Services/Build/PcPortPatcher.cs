namespace Sm64DecompLevelViewer.Services.Build;

/// <summary>
/// Readies a PC port tree for the host shell before make: the port runs its own scripts (shebang
/// files at the root and under tools/) directly, and a script saved with Windows line endings
/// fails there ("python3\r: not found"). Such scripts get Unix line endings.
/// </summary>
internal sealed class PcPortPatcher {
    private readonly string _root;
    private readonly Action<string> _log;

    public PcPortPatcher(string root, Action<string> log) {
        _root = root; _log = log;
    }

    public Task PatchPcPortFilesAsync() => Task.Run(() => {
        var scripts = Directory.EnumerateFiles(_root).AsEnumerable();
        string tools = Path.Combine(_root, "tools");
        if (Directory.Exists(tools)) scripts = scripts.Concat(Directory.EnumerateFiles(tools, "*", SearchOption.AllDirectories));
        foreach (string file in scripts) {
            // Scripts are small; larger files are tool sources or data and are left alone.
            if (new FileInfo(file).Length > 1 << 20) continue;
            byte[] data = File.ReadAllBytes(file);
            if (data.Length < 2 || data[0] != '#' || data[1] != '!' || Array.IndexOf(data, (byte)'\r') < 0) continue;
            File.WriteAllBytes(file, data.Where((b, i) => !(b == '\r' && i + 1 < data.Length && data[i + 1] == '\n')).ToArray());
            _log($"> Converted {Path.GetRelativePath(_root, file)} to Unix line endings.\n");
        }
    });
}
