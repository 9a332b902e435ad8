/*
 * Makes a unique temporary folder per instance and maps slash-separated relative paths into it,
 * creating parent folders on write, so tests can lay out a project tree and read results back.
 */
namespace Sm64DecompLevelViewer.Tests;

/// <summary>
/// A small project tree in a temporary folder, removed when the test ends.
/// </summary>
public sealed class TestTree : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("editor-test-").FullName;

    /// <summary>
    /// Slashes are converted so the same test paths work on every platform.
    /// </summary>
    public string Path(string relative) => System.IO.Path.Combine(Root, relative.Replace('/', System.IO.Path.DirectorySeparatorChar));

    public string Write(string relative, string text)
    {
        string path = Path(relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    public string Write(string relative, byte[] data)
    {
        string path = Path(relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, data);
        return path;
    }

    public string Read(string relative) => File.ReadAllText(Path(relative));

    public void Dispose()
    {
        // The recursive delete swallows IO and access errors, so cleanup never fails a test.
        try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
