using System;
using System.IO;

namespace Sm64DecompLevelViewer.Services.Chaos;

internal sealed class ChaosSourcePatcher
{
    private readonly string _projectRoot;

    public ChaosSourcePatcher(string projectRoot) => _projectRoot = projectRoot;

    /// <summary>Replaces <paramref name="oldText"/> with <paramref name="newText"/> in the file at
    /// <paramref name="relativePath"/> (relative to the project root).  A .bak copy is created on the
    /// first run so the original can always be restored.  Returns true when the replacement happened
    /// or was already present (idempotent).</summary>
    internal bool PatchSourceFile(string relativePath, string oldText, string newText)
    {
        string fullPath = Path.Combine(_projectRoot, relativePath.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(fullPath)) return false;
        string bak = fullPath + ".bak";
        // The backup is made only once, so later runs keep the first original.
        if (!File.Exists(bak)) File.Copy(fullPath, bak);

        // Normalise CRLF to LF so the same patch pattern applies whether the file uses Windows or
        // Unix line endings.  A patched file is written back with LF line endings.
        string text = File.ReadAllText(fullPath).Replace("\r\n", "\n");
        string normOld = oldText.Replace("\r\n", "\n");
        string normNew = newText.Replace("\r\n", "\n");

        // Skips the write when the new text is already present, so a second run does not apply the
        // patch again.
        if (text.Contains(normOld) && !text.Contains(normNew))
        {
            text = text.Replace(normOld, normNew);
            File.WriteAllText(fullPath, text);
            // Sets the time explicitly so build tools that compare timestamps see the file as
            // changed.
            File.SetLastWriteTime(fullPath, DateTime.Now);
        }
        // Also false when the old text was not found and the new text is absent.
        return text.Contains(normNew);
    }
}
