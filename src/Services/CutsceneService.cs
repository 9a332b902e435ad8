using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace Sm64DecompLevelViewer.Services;

/// <summary>
/// Reads and writes the cutscene spline arrays of the camera source: each entry is
/// { index, speed, { x, y, z } }, and index -1 ends the spline.
/// </summary>
public sealed class CutsceneService
{
    // The bytes first read for each file are the expected version when it is saved.
    private readonly Dictionary<string, byte[]> versions = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Regex Entry = new(@"\{\s*([^,{}]+?)\s*,\s*([^,{}]+?)\s*,\s*\{\s*([^,{}]+?)\s*,\s*([^,{}]+?)\s*,\s*([^,{}]+?)\s*\}\s*\}");

    /// <summary>Returns the points of the named spline, or an empty list when the file or array is absent.</summary>
    public List<SplinePoint> LoadSpline(string path, string name)
    {
        var points = new List<SplinePoint>();
        if (!File.Exists(path)) return points;
        var document = Open(path);
        var body = Body(path, document.Text, name);
        if (body is null) return points;
        foreach (Match m in Entry.Matches(body.Value.Active[body.Value.Start..body.Value.End]))
            points.Add(new SplinePoint { Index = Number(m.Groups[1].Value), Speed = Number(m.Groups[2].Value), X = Number(m.Groups[3].Value), Y = Number(m.Groups[4].Value), Z = Number(m.Groups[5].Value) });
        return points;
    }

    /// <summary>Replaces the body of the named spline with the given points, refusing a file changed since it was read.</summary>
    public void SaveSpline(string path, string name, List<SplinePoint> points)
    {
        var document = Open(path);
        var body = Body(path, document.Text, name) ?? throw new InvalidDataException("spline not found: " + name);
        if (points.Count == 0) throw new InvalidDataException("a spline needs at least one point");
        string text = document.Text, nl = document.NewLine;
        var lines = new List<string>();
        foreach (var p in points)
        {
            // The fields are s8 index, u8 speed and three s16 coordinates.
            if (p.Index is < -128 or > 127 || p.Speed is < 0 or > 255 || new[] { p.X, p.Y, p.Z }.Any(v => v is < short.MinValue or > short.MaxValue))
                throw new InvalidDataException("spline point out of range: " + p);
            lines.Add(string.Create(CultureInfo.InvariantCulture, $"    {{ {p.Index}, {p.Speed}, {{ {p.X}, {p.Y}, {p.Z} }} }}"));
        }
        text = text[..body.Start] + nl + string.Join("," + nl, lines) + text[body.End..];
        byte[] bytes = document.EncodeText(text);
        SourceFileTransaction.Commit(new() { [document.Path] = bytes }, new() { [document.Path] = versions[document.Path] });
        versions[document.Path] = bytes;
    }

    private ProjectFileDocument Open(string path)
    {
        var document = ProjectFileDocument.Open(path);
        versions.TryAdd(document.Path, document.Snapshot);
        return document;
    }

    /// <summary>The span between the braces of the array's initializer, in the active (not #if'd out) source.</summary>
    private static (string Active, int Start, int End)? Body(string path, string text, string name)
    {
        var active = CSourceCalls.MaskComments(ActorSourceReader.Read(path, null, true, false, false, text));
        var open = Regex.Match(active, @"\b" + Regex.Escape(name) + @"\s*\[[^\]]*\]\s*=\s*\{");
        if (!open.Success) return null;
        int depth = 1, i = open.Index + open.Length;
        for (; i < active.Length && depth > 0; i++) { if (active[i] == '{') depth++; else if (active[i] == '}') depth--; }
        if (depth != 0) throw new InvalidDataException("unbalanced spline: " + name);
        // The body ends after its last entry, so the line break and closing brace stay as written;
        // comments inside the body (masked to spaces here) are replaced with the entries.
        int end = i - 1;
        while (end > open.Index + open.Length && char.IsWhiteSpace(active[end - 1])) end--;
        return (active, open.Index + open.Length, end);
    }

    private static int Number(string text)
    {
        text = text.Trim();
        bool negative = text.StartsWith('-'); if (negative) text = text[1..].Trim();
        int value = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? int.Parse(text[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture)
            : int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) ? parsed
            : throw new InvalidDataException("unsupported spline value: " + text);
        return negative ? -value : value;
    }
}
