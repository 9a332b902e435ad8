/*
 * Loads a level script through ProjectFileDocument and scans it for AREA, END_AREA, WARP_NODE and
 * PAINTING_WARP_NODE macros, exposing each warp as a Node keyed by its character offset. Save
 * takes the complete desired node list and validates it. It then deletes macros whose offset is
 * missing from the list, rewrites changed ones in place, and inserts new nodes (negative Offset)
 * before their area's END_AREA. Edits are applied from the end backwards and the result is
 * reparsed, so offsets from Nodes only match the text parsed by the constructor or the last Save.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace Sm64DecompLevelViewer.Services;

/// <summary>
/// Edits logical level-script macros without normalising unrelated layout.
/// </summary>
public sealed class WarpScriptDocument
{
    private readonly ProjectFileDocument _document;
    /// <summary>
    /// Parsed from the current text; each Start is a character offset into that exact text.
    /// </summary>
    private List<Macro> _macros;

    /// <summary>
    /// Lists the first argument of every AREA macro, with duplicates removed, in file order.
    /// </summary>
    public string[] Areas => _macros.Where(m => m.Name == "AREA")
                                    .Select(m => m.Arguments[0])
                                    .Distinct().ToArray();

    /// <summary>
    /// Builds fresh copies on every read, so editing a returned Node changes nothing until it is
    /// passed back to Save.
    /// </summary>
    public List<Node> Nodes => _macros
        .Where(m => m.Name is "WARP_NODE" or "PAINTING_WARP_NODE")
        .Select(m => new Node
        {
            MacroType = m.Name,
            Id = m.Arguments[0],
            DestLevel = m.Arguments[1],
            DestArea = m.Arguments[2],
            DestNode = m.Arguments[3],
            Flags = m.Arguments[4],
            SourceArea = m.Area,
            Offset = m.Start
        }).ToList();

    /// <summary>
    /// An Offset of -1 marks a node that does not exist in the file yet and must be inserted.
    /// </summary>
    public sealed class Node
    {
        public string MacroType { get; set; } = "WARP_NODE";
        public string Id { get; set; } = "0x0A";
        public string DestLevel { get; set; } = "LEVEL_CASTLE";
        public string DestArea { get; set; } = "1";
        public string DestNode { get; set; } = "0x0A";
        public string Flags { get; set; } = "WARP_NO_CHECKPOINT";
        public string SourceArea { get; set; } = "1";
        public int Offset { get; set; } = -1;
    }

    public WarpScriptDocument(string path)
    {
        _document = ProjectFileDocument.Open(path);
        _macros = Parse(_document.Text);
    }

    public static string NextId(IEnumerable<Node> nodes, string area)
    {
        var used = nodes.Where(n => n.SourceArea == area)
                        .Select(n => CanonicalId(n.Id)).ToHashSet();
        // Candidates run from 0x0A to 0xEF and are compared as canonical decimal strings. For
        // example, ids "0x0A" and "WARP_NODE_0B" in area 1 give used {"10","11"}, so the result is
        // "0x0C".
        return Enumerable.Range(0x0A, 0xE6)
            .Where(i => !used.Contains(i.ToString()))
            .Select(i => $"0x{i:X2}")
            .FirstOrDefault() ?? throw new InvalidDataException("no free ordinary warp ids remain in this area");
    }

    private static List<Macro> Parse(string source)
    {
        // Preserve offsets while masking literals and comments.
        var masked = Regex.Replace(source, @"/\*[\s\S]*?\*/|//[^\r\n]*|""(?:\\.|[^""\\])*""",
            m => new string(m.Value.Select(c => c is '\n' or '\r' ? c : ' ').ToArray()));
        var result = new List<Macro>();
        // An empty string means the scan is currently outside any AREA block.
        var area = "";

        foreach (Match match in Regex.Matches(masked, @"\b(AREA|END_AREA|WARP_NODE|PAINTING_WARP_NODE)\s*\("))
        {
            int argumentStart = match.Index + match.Length;
            int index = argumentStart, depth = 1, argStart = argumentStart;
            var args = new List<string>();
            // Depth counts parentheses, so commas inside nested calls do not split arguments. The
            // loop leaves index one past the closing parenthesis.
            for (; index < masked.Length && depth > 0; index++)
            {
                if (masked[index] == '(') depth++;
                else if (masked[index] == ')') depth--;
                // Because && binds tighter than ||, this reads as a top-level comma or the closing
                // parenthesis. The closing parenthesis ends the last argument, so "END_AREA()"
                // yields one empty argument.
                if (masked[index] == ',' && depth == 1 || depth == 0)
                {
                    args.Add(masked[argStart..index].Trim()); argStart = index + 1;
                }
            }
            if (depth != 0) throw new InvalidDataException("unbalanced level-script macro");
            var name = match.Groups[1].Value;
            // An AREA needs exactly two arguments, and a second AREA before END_AREA is rejected.
            if (name == "AREA") { if (args.Count != 2 || area.Length > 0) throw new InvalidDataException("ambiguous area layout"); area = args[0]; }
            if (name is "WARP_NODE" or "PAINTING_WARP_NODE" && args.Count != 5) throw new InvalidDataException("unsupported warp macro");
            // Length spans from the macro name through its closing parenthesis. END_AREA records
            // the area it closes because the reset comes after this add.
            result.Add(new Macro(name, match.Index, index - match.Index, args.ToArray(), area));
            if (name == "END_AREA") area = "";
        }
        return result;
    }

    public void Save(IReadOnlyList<Node> nodes)
    {
        var text = _document.Text; 
        var edits = new List<(int Start,int Length,string Replacement)>();
        var oldNodes = Nodes.ToDictionary(n => n.Offset);
        // If nothing differs by offset, area and formatted text, the original text is written back
        // unchanged.
        if (nodes.Count == oldNodes.Count && nodes.All(n => oldNodes.TryGetValue(n.Offset, out var old) && old.SourceArea == n.SourceArea && Format(old) == Format(n)))
        {
            _document.Save(text);
            return;
        }
        foreach (var node in nodes)
        {
            if (node.MacroType is not ("WARP_NODE" or "PAINTING_WARP_NODE")) throw new InvalidDataException("invalid warp type");
            if (node.Offset < 0 && !Areas.Contains(node.SourceArea)) throw new InvalidDataException("select a declared source area for the new warp");
            // An existing node must keep its original offset and area; an unknown offset is
            // treated as stale.
            if (node.Offset >= 0 && (!oldNodes.TryGetValue(node.Offset, out var original) || original.SourceArea != node.SourceArea)) throw new InvalidDataException("moving existing warps between areas is unsupported; add a new node in the desired area");
            foreach (var field in new[] { node.Id, node.DestLevel, node.DestArea, node.DestNode, node.Flags })
            {
                if (string.IsNullOrWhiteSpace(field) || field.IndexOfAny(new[] { ';', '{', '}', '#' }) >= 0 || field.Contains("//") || field.Contains("/*")) throw new InvalidDataException("warp fields must be single c expressions");
				// Requiring balanced parentheses and no top-level comma keeps each field a single
				// macro argument: "F(1, 2)" passes, while "1, 2" fails.
				int expressionDepth = 0;
				foreach (char c in field)
				{
					if (c == '(') expressionDepth++;
					if (c == ')') expressionDepth--;
					if (expressionDepth < 0 || (c == ',' && expressionDepth == 0)) throw new InvalidDataException("unbalanced warp field expression");
				}
				if (expressionDepth != 0) throw new InvalidDataException("unbalanced warp field expression");
            }
            foreach (var value in new[]{node.Id,node.DestNode,node.DestArea})
                if (int.TryParse(CanonicalId(value),out int n) && (n<0||n>255)) throw new InvalidDataException("numeric warp ids and area values must fit one byte");
        }
		foreach (var group in nodes.GroupBy(n => n.SourceArea))
			if (group.GroupBy(n => CanonicalId(n.Id)).Any(g => g.Count() > 1)) throw new InvalidDataException("duplicate warp id in source area " + group.Key);
        foreach (var macro in _macros.Where(m => m.Name is "WARP_NODE" or "PAINTING_WARP_NODE"))
        {
            // SingleOrDefault throws if two submitted nodes share the same offset.
            var node = nodes.SingleOrDefault(n => n.Offset == macro.Start);
            var length = macro.Length;
            if (node is null)
            {
                // The deletion also takes trailing spaces, tabs and one comma so the list
                // separator goes with the macro; the line break stays.
                int end = macro.Start + length; while (end < text.Length && text[end] is '\t' or ' ') end++; if (end < text.Length && text[end]==',') length = end-macro.Start+1; edits.Add((macro.Start, length, ""));continue;
            }
            // Unchanged macros get no edit, which keeps their original spacing.
            if (Format(oldNodes[macro.Start]) != Format(node)) edits.Add((macro.Start, length, Format(node)));
        }
        foreach (var group in nodes.Where(n => n.Offset < 0).GroupBy(n => n.SourceArea))
        {
            var endings = _macros.Where(m => m.Name == "END_AREA" && m.Area == group.Key).ToArray();
            if (endings.Length != 1) throw new InvalidDataException("source area is ambiguous; no changes were saved");
            // Each new macro is followed by a comma, newline and four spaces, so END_AREA keeps
            // its indentation after the inserted lines.
            edits.Add((endings[0].Start, 0, string.Join("," + _document.NewLine + "    ", group.Select(Format)) + "," + _document.NewLine + "    "));
        }
		// Descending order keeps the offsets of edits not yet applied valid.
		foreach (var edit in edits.OrderByDescending(r => r.Start)) text = text.Remove(edit.Start, edit.Length).Insert(edit.Start, edit.Replacement);
		// A malformed result throws here, before anything is written.
		Parse(text);// validate the edited text before writing
		// Reparsing makes later Nodes offsets refer to the saved layout.
		_document.Save(text); _macros = Parse(_document.Text);
    }

    private sealed record Macro(string Name, int Start, int Length, string[] Arguments, string Area);

    /// <summary>
    /// The single normalised form is used both to detect changes and as the replacement text.
    /// </summary>
    private static string Format(Node node) =>
        $"{node.MacroType}({node.Id}, {node.DestLevel}, {node.DestArea}, {node.DestNode}, {node.Flags})";

    private static string CanonicalId(string value)
    {
        value = value.Trim();
        // "WARP_NODE_" is ten characters, so "WARP_NODE_0A" becomes "0x0A" and then "10"; "0X1f"
        // gives "31". A suffix that is not hex, such as "0xGOTO", is returned unchanged.
        if (value.StartsWith("WARP_NODE_")) value = "0x" + value[10..];
        if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) && int.TryParse(value[2..], System.Globalization.NumberStyles.HexNumber, null, out var hex)) return hex.ToString();
        return value;
    }

    /// <summary>
    /// Exposes the same canonical key used for duplicate and free-id checks.
    /// </summary>
    public static string NodeKey(string value) => CanonicalId(value);
}
