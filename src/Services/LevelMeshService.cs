using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Sm64DecompLevelViewer.Models;

namespace Sm64DecompLevelViewer.Services;

public static class LevelMeshService
{
    /// <summary>
    /// Writes the positions and texture coordinates of one Vtx array back into its source text.
    /// Only the x, y, z, s and t fields of an entry are touched, and only when their value changed,
    /// so flags, colours, normals, spacing and comments stay as written.
    /// </summary>
    public static string StageVisualMesh(string text, string array, List<ModelVertex> vertices)
    {
        var masked = CSourceCalls.MaskComments(text);
        var open = Regex.Match(masked, @"\bVtx\s+" + Regex.Escape(array) + @"\s*\[[^\]]*\]\s*=\s*\{");
        if (!open.Success) throw new InvalidDataException("vertex array source changed: " + array);
        // Each entry is one brace group at depth one inside the array body.
        var entries = new List<(int Start, int End)>();
        int depth = 1, start = -1, i = open.Index + open.Length;
        for (; i < masked.Length && depth > 0; i++)
        {
            if (masked[i] == '{') { if (depth == 1) start = i; depth++; }
            else if (masked[i] == '}') { depth--; if (depth == 1) entries.Add((start, i + 1)); }
        }
        if (depth != 0) throw new InvalidDataException("unbalanced vertex array: " + array);
        if (entries.Count != vertices.Count) throw new InvalidDataException("vertex array size changed: " + array);
        var field = @"\s*([^,{}]+?)\s*";
        var pattern = new Regex(@"^\{\s*\{\s*\{" + field + "," + field + "," + field + @"\}\s*,[^,{}]*,\s*\{" + field + "," + field + @"\}");
        // Entries are rewritten from the last one back, so earlier offsets stay valid.
        for (int e = entries.Count - 1; e >= 0; e--)
        {
            var (entryStart, entryEnd) = entries[e];
            var m = pattern.Match(masked[entryStart..entryEnd]);
            if (!m.Success) throw new InvalidDataException($"unsupported vertex entry {e} in {array}");
            int[] values = [vertices[e].X, vertices[e].Y, vertices[e].Z, vertices[e].S, vertices[e].T];
            for (int g = 5; g >= 1; g--)
            {
                var group = m.Groups[g];
                if (Number(group.Value) == values[g - 1]) continue;
                int at = entryStart + group.Index;
                text = text[..at] + values[g - 1].ToString(CultureInfo.InvariantCulture) + text[(at + group.Length)..];
            }
        }
        return text;
    }

    private static long? Number(string text)
    {
        text = text.Trim();
        bool negative = text.StartsWith('-'); if (negative) text = text[1..].TrimStart();
        long value;
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? long.TryParse(text[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value) : long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            return negative ? -value : value;
        // An expression is never equal to a plain number, so a changed value replaces it.
        return null;
    }
}
