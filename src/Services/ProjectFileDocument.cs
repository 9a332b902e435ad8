/*
 * Loads a file's bytes, picks UTF-16 LE, UTF-16 BE or UTF-8 from its byte-order mark, and decodes
 * the text while keeping the original bytes as a snapshot. Save turns edited text back into bytes
 * with the same preamble and newline style. Commit writes those bytes to a staged temp file and
 * refuses if the file on disk no longer equals the snapshot. It then keeps a one-time backup and
 * moves the staged file over the original.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Sm64DecompLevelViewer.Services;

public sealed class ProjectFileDocument
{
    private readonly Encoding _encoding;
    private readonly byte[] _preamble;
    private byte[] _snapshot;
    public string Path { get; }
    public string Text { get; private set; }
    public string NewLine { get; }
    private ProjectFileDocument(string path, byte[] bytes)
    {
        Path = System.IO.Path.GetFullPath(path); _snapshot = bytes;
        // A leading FF FE means little-endian UTF-16 and FE FF means big-endian; otherwise UTF-8
        // writes a BOM only if the file had one, and every decoder throws on invalid bytes.
        if (bytes.AsSpan().StartsWith(new byte[] { 0xFF, 0xFE }))
            _encoding = new UnicodeEncoding(false, true, true);
        else if (bytes.AsSpan().StartsWith(new byte[] { 0xFE, 0xFF }))
            _encoding = new UnicodeEncoding(true, true, true);
        else _encoding = new UTF8Encoding(bytes.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }), true);
        _preamble = _encoding.GetPreamble();
        // The preamble is skipped by length, which is zero for UTF-8 without a BOM.
        Text = _encoding.GetString(bytes, _preamble.Length, bytes.Length - _preamble.Length);
        if (Text.Contains('\0')) throw new InvalidDataException("binary files cannot be opened as source text");
        // A single CRLF anywhere makes the whole file save with CRLF, so mixed endings become
        // uniform.
        NewLine = Text.Contains("\r\n") ? "\r\n" : "\n";
    }
    public static ProjectFileDocument Open(string path) => new(path, File.ReadAllBytes(path));
    internal byte[] Snapshot => (byte[])_snapshot.Clone();
    public byte[] EncodeText(string text) => _preamble.Concat(_encoding.GetBytes(Normalize(text).Replace("\n", NewLine))).ToArray();
    public void Save(string text)
    {
        // Unchanged text writes nothing, but it still fails if the file on disk drifted from the
        // snapshot.
        if (Normalize(text) == Normalize(Text))
        { if (!File.ReadAllBytes(Path).SequenceEqual(_snapshot)) throw new IOException("the file changed outside this editor; reload before saving"); return; }
        text = Normalize(text).Replace("\n", NewLine); byte[] output = _preamble.Concat(_encoding.GetBytes(text)).ToArray();
        // The snapshot moves only after Commit succeeds, so the next save compares against the
        // bytes just written.
        Commit(Path, _snapshot, output); _snapshot = output; Text = text;
    }
    private static string Normalize(string text) => text.Replace("\r\n", "\n");
    public static void Commit(string path, byte[] expected, byte[] output, string backupSuffix = ".bak")
    {
        string staged = path + ".lannerix-" + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(staged, output);
            if (!File.ReadAllBytes(path).SequenceEqual(expected)) throw new IOException("the file changed while the edit was staged: " + path);
            // The backup holds the contents from before the first edit; later saves never
            // overwrite it.
            if (!File.Exists(path + backupSuffix)) using (FileStream backup = new(path + backupSuffix, FileMode.CreateNew, FileAccess.Write)) backup.Write(expected);
            File.Move(staged, path, true);
        }
        finally { if (File.Exists(staged)) File.Delete(staged); }
    }
}
