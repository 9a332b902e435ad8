using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Sm64DecompLevelViewer.Services;

/// <summary>
/// A sequence assembly source (.s) read as one instruction per line, for M64UsageTrace. Only the
/// lines the region builds are kept; labels map to the index of the line they stand before, and
/// the line index serves as the script address.
/// </summary>
internal sealed class SampleUsageScript
{
    internal sealed record Line(string Op, IReadOnlyList<string> Args);

    private readonly List<Line> _lines = new();
    private readonly Dictionary<string, int> _labels = new(StringComparer.Ordinal);

    public IReadOnlyList<Line> Lines => _lines;
    public IReadOnlyDictionary<string, int> Labels => _labels;

    public SampleUsageScript(string sourceText, string region)
    {
        var text = SampleUsageSource.ForRegion(sourceText, region, false, true);
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            // Any label ahead of the instruction ("name:" or ".name:") marks the next line kept.
            Match label;
            while ((label = Regex.Match(line, @"^(\.?[A-Za-z_][\w.]*)\s*:")).Success)
            {
                _labels[label.Groups[1].Value] = _lines.Count;
                line = line[label.Length..].Trim();
            }
            // Assembler directives (.byte, .include...) and leftover preprocessor lines hold no
            // script instruction.
            if (line.Length == 0 || line[0] is '#' or '.' or ';') continue;
            var split = Regex.Match(line, @"^(\w+)\s*(.*)$");
            if (!split.Success) continue;
            var args = split.Groups[2].Value.Trim();
            _lines.Add(new(split.Groups[1].Value, args.Length == 0 ? Array.Empty<string>() : args.Split(',').Select(a => a.Trim()).ToArray()));
        }
    }

    /// <summary>
    /// Returns the instruction at line pc with its prefix (seq_, chan_, layer_) dropped, label
    /// arguments as line indices and numbers as values; a layer note read while large notes are
    /// off becomes the matching small note.
    /// </summary>
    public M64UsageTrace.Instruction Read(int pc, string kind, bool large)
    {
        if (pc < 0 || pc >= _lines.Count) throw new InvalidDataException($"script runs past its last line (kind {kind})");
        var line = _lines[pc];
        var op = Regex.Replace(line.Op, "^(seq|chan|layer)_", "");
        if (kind == "layer" && !large && Regex.IsMatch(op, "^note[0-2]$")) op = "small" + op;
        var args = line.Args.Select(a => _labels.TryGetValue(a, out var target) ? target : SampleUsageSource.Number(a)).ToArray();
        return new(op, args, pc + 1);
    }
}
