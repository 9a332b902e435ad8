/*
 * Turns a list of visual blocks into C89 statements and splices them into one named function of a
 * C source file, between begin and end marker comments that also hold a Base64 JSON copy of the
 * blocks. Functions finds top-level function definitions by brace depth over a masked copy of the
 * source, retrying on ActorSourceReader output when conditional compilation defeats the first
 * pass. Apply generates and validates the text first, then either replaces an existing managed
 * section or puts a new one ahead of the original body. ReadManaged decodes the stored design,
 * regenerates it and refuses when the section text no longer matches exactly. SourceEditorCatalog
 * keeps file access to .c and .h files inside a project root and lists them per module.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Sm64DecompLevelViewer.Services;
public static class SourceBlocks
{
    /// <summary>
    /// After CSourceCalls.MaskComments, each double- or single-quoted literal, backslash escapes
    /// included, becomes the same number of spaces, so braces inside text are ignored while
    /// positions found in the mask still index the original source.
    /// </summary>
    private static string Mask(string source) => Regex.Replace(CSourceCalls.MaskComments(source),
        "\"(?:\\\\.|[^\"\\\\])*\"|'(?:\\\\.|[^'\\\\])*'", m => new string(' ', m.Length));
    /// <summary>
    /// A first pass on the raw source is accepted only when every body it finds passes AllowedBody;
    /// otherwise the work falls through to the conditional-aware retry below.
    /// </summary>
    public static IReadOnlyList<SourceFunctionTarget> Functions(string source)
    {
        try
        {
            var functions = DiscoverFunctions(source);
            if (functions.All(f => AllowedBody(source[f.BodyStart..f.BodyEnd])))
                return functions;
        }
        catch (InvalidDataException) when (Regex.IsMatch(source, @"(?m)^\s*#\s*if"))
        {
            // Retry below on the preprocessed source.
        }
        // Reaching here means discovery threw or some body failed AllowedBody, and with no
        // conditionals there is nothing a second pass could change.
        if (!Regex.IsMatch(source, @"(?m)^\s*#\s*if"))
            throw new InvalidDataException("Function boundaries could not be determined");
        // Ranges found in the reader's output are applied to the original source, and a range is
        // kept only when that slice passes AllowedBody.
        var lines = DiscoverFunctions(ActorSourceReader.Read("source.c", null, true, false, false, source))
            .Where(f => AllowedBody(source[f.BodyStart..f.BodyEnd])).ToList();
        string rawMask = Mask(source);
        // Counts the definitions of each name in the raw text: a call whose next non-space
        // character in the mask is '{'.
        var definitions = CSourceCalls.Read(source, _ => true).Where(call => {
            int i = call.End;
            while (i < rawMask.Length && char.IsWhiteSpace(rawMask[i])) i++;
            return i < rawMask.Length && rawMask[i] == '{';
        }).GroupBy(call => call.Name).ToDictionary(g => g.Key, g => g.Count());
        // Definitions repeated across conditional branches are reported twice so they count as ambiguous.
        return lines.SelectMany(f => Enumerable.Repeat(f, definitions.GetValueOrDefault(f.Name, 1) > 1 ? 2 : 1)).ToList();
    }
    private static IReadOnlyList<SourceFunctionTarget> DiscoverFunctions(string source)
    {
        // depth[i] is the net count of '{' minus '}' before position i, so depth zero marks file
        // scope.
        string m = Mask(source); int[] depth = new int[m.Length + 1];
        for (int i = 0; i < m.Length; i++) depth[i + 1] = depth[i] + (m[i] == '{' ? 1 : m[i] == '}' ? -1 : 0);
        var functions = new List<SourceFunctionTarget>();
        foreach (var call in CSourceCalls.Read(source, _ => true)) {
            // Only calls at file scope can be definitions, and control keywords followed by a
            // parenthesis are excluded.
            if (depth[call.Start] != 0 || call.Name is "if" or "while" or "for" or "switch") continue;
            int p = call.End; while (p < m.Length && char.IsWhiteSpace(m[p])) p++;
            if (p >= m.Length || m[p] != '{') continue;
            // The signature begins just after the nearest ';', '}' or '{' before the name, or at
            // index 0 when none exists, so return type and qualifiers are included.
            int declStart = Math.Max(m.LastIndexOf(';', call.Start), Math.Max(m.LastIndexOf('}', call.Start), m.LastIndexOf('{', call.Start))) + 1;
            // An '=' before the name, outside directive lines, marks an initializer, such as a
            // function-pointer table, rather than a definition.
            if (Regex.Replace(m[declStart..call.Start], @"(?m)^\s*#(?:.*\\\r?\n)*.*", "").Contains('=')) continue;
            // Scans forward until the depth returns to zero. For "f(){g();}", p is 3 and the scan
            // stops at 9, just after the closing brace at 8.
            int end = p + 1; while (end < m.Length && depth[end] > 0) end++;
            // A body that never closes runs the scan to the end of the text and is reported as
            // unbalanced.
            if (end > m.Length || depth[end] != 0 || m[end - 1] != '}') throw new InvalidDataException($"Unbalanced function: {call.Name}");
            // The body range excludes both braces (4 to 8 in the example above), and the signature
            // runs from declStart through the end of the call.
            functions.Add(new(call.Name, p + 1, end - 1, source[declStart..call.End].Trim()));
        }
        return functions;
    }
    internal static bool AllowedBody(string body)
    {
        // Reject bodies whose preprocessor conditionals are not balanced within the function.
        int depth = 0;
        // An #else or #elif at depth zero belongs to a conditional opened outside the function. So
        // a body containing only "#else" is rejected, while "#ifdef X ... #endif" passes.
        foreach (Match m in Regex.Matches(CSourceCalls.MaskComments(body), @"(?m)^\s*#\s*(if|ifdef|ifndef|else|elif|endif)\b")) {
            string directive = m.Groups[1].Value;
            if (directive is "if" or "ifdef" or "ifndef") depth++;
            else if (directive == "endif") { if (--depth < 0) return false; }
            else if (depth == 0) return false;
        }
        return depth == 0;
    }
    public static string Expression(string? value, bool allowEmpty = false)
    {
        // Keep block expressions usable as one generated line, and reject syntax
        // that could close the generated code and expose executable C source.
        if (string.IsNullOrWhiteSpace(value)) return allowEmpty ? "" : throw new InvalidDataException("A block expression is empty");
        // The 4096 limit applies before trimming.
        if (value!.Length > 4096) throw new InvalidDataException("Block expressions support up to 4096 characters");
        // Characters inside quotes skip every check, so "a;b" inside a string literal is accepted,
        // and a backslash escapes the next character.
        var openers = new Stack<char>(); char quote = '\0'; bool escaped = false;
        for (int i = 0; i < value.Length; i++) {
            char c = value[i];
            if (c is '\0' or '\n' or '\r') throw new InvalidDataException("Block expressions must be on one line");
            if (quote != '\0') {
                if (escaped) escaped = false; else if (c == '\\') escaped = true; else if (c == quote) quote = '\0';
                continue;
            }
            if (c is '"' or '\'') { quote = c; continue; }
            // '/' is rejected only when it starts a comment, so division stays allowed.
            if (c is '#' or ';' or '{' or '}' || (c == '/' && i + 1 < value.Length && value[i + 1] is '*' or '/'))
                throw new InvalidDataException("Use expressions without statements, comments, braces or directives in block fields");
            // Brackets must nest properly: "f(a[1])" pushes '(' then '[' and pops them in reverse,
            // while "f(a[1)]" fails on the ')'.
            if (c is '(' or '[') openers.Push(c);
            if (c is ')' or ']') {
                if (openers.Count == 0 || openers.Pop() != (c == ')' ? '(' : '[')) throw new InvalidDataException("Unbalanced block expression");
            }
        }
        if (quote != '\0' || openers.Count > 0) throw new InvalidDataException("Unbalanced block expression");
        return value.Trim();
    }
    private static string Identifier(string? value)
    {
        // The lannerix_block_ prefix is reserved for Repeat loop counters, so user names cannot
        // collide with them.
        if (!Regex.IsMatch(value!, @"^[A-Za-z_]\w*$") || value!.StartsWith("lannerix_block_", StringComparison.Ordinal))
            throw new InvalidDataException("Use a C identifier; lannerix_block_ names are reserved");
        // This list holds the 32 C89 keywords.
        if (new[] { "auto", "break", "case", "char", "const", "continue", "default", "do", "double", "else", "enum", "extern", "float", "for", "goto", "if", "int", "long", "register", "return", "short", "signed", "sizeof", "static", "struct", "switch", "typedef", "union", "unsigned", "void", "volatile", "while" }.Contains(value))
            throw new InvalidDataException("A C keyword cannot be used as an identifier");
        return value;
    }
    private static string Destination(string? value)
    {
        value = Expression(value);
        // After Expression validation, the destination must be a name followed by any chain of
        // ->field, .field or [index]. "o->x" and "arr[i + 1].y" pass, but "a[b[1]]" fails because
        // an index cannot contain ']'.
        if (!Regex.IsMatch(value, @"^[A-Za-z_]\w*(?:(?:->|\.)[A-Za-z_]\w*|\[[^\]]+\])*$"))
            throw new InvalidDataException("An assignment destination must be a variable, field, or array element");
        return value;
    }
    public static string Generate(IReadOnlyList<SourceCodeBlock> blocks)
    {
        // total and loop are shared by every recursive Emit call: total counts blocks across the
        // whole tree, and loop numbers Repeat counters across the function.
        var output = new StringBuilder(); int total = 0, loop = 0;
        // Starting depth 2 gives eight spaces, one level inside the brace that Apply puts around
        // the generated text.
        Emit(blocks, 2);
        return output.ToString();
        // Lines always end in LF here, and Apply converts them to the source's line ending
        // afterwards.
        void Line(int depth, string text) => output.Append(' ', depth * 4).Append(text).Append('\n');
        void Emit(IReadOnlyList<SourceCodeBlock> list, int depth)
        {
            // The nesting and block limits are checked before any block in the list is validated,
            // and the list count is added to total at entry.
            if (depth > 32 || (total += list.Count) > 256) throw new InvalidDataException("Block projects support up to 256 blocks and 32 nested scopes");
            if (list.Any(b => b is null)) throw new InvalidDataException("Null block in project");
            // C89 requires declarations at the start of their block.
            var declared = new HashSet<string>(StringComparer.Ordinal);
            // Each Declare produces a "type name;" line here and an assignment at its own position
            // later. Declare x = 5 after Call f() yields "int x;", "f();", "x = 5;".
            foreach (var declaration in list.Where(b => b.Kind == SourceBlockKind.Declare)) {
                string declarationName = Identifier(declaration.First);
                if (!declared.Add(declarationName)) throw new InvalidDataException("Duplicate local variable: " + declarationName);
                if (declaration.DataType is not ("int" or "float" or "short" or "unsigned int" or
                    "s16" or "s32" or "u16" or "u32" or "f32")) throw new InvalidDataException("Choose a supported C89 local variable type");
                Line(depth, declaration.DataType + " " + declarationName + ";");
            }
            foreach (var block in list) {
                // Enum.IsDefined rejects numeric kinds from JSON that have no named member.
                if (block.Children is null || !Enum.IsDefined(block.Kind)) throw new InvalidDataException("Invalid block kind or children");
                if (!block.IsContainer && block.Children.Count > 0) throw new InvalidDataException("Only control blocks can contain other blocks");
                switch (block.Kind) {
                    case SourceBlockKind.Declare: Line(depth, Identifier(block.First) + " = " + Expression(block.Second) + ";"); break;
                    case SourceBlockKind.Set: case SourceBlockKind.Add: case SourceBlockKind.Multiply:
                        Line(depth, Destination(block.First) + (block.Kind == SourceBlockKind.Set ? " = " : block.Kind == SourceBlockKind.Add ? " += " : " *= ") + Expression(block.Second) + ";"); break;
                    case SourceBlockKind.Call: Line(depth, Identifier(block.First) + "(" + Expression(block.Second, true) + ");"); break;
                    case SourceBlockKind.If:
                        // At most one Else is allowed, and only as the very last child, compared
                        // by reference.
                        if (block.Children.Count(b => b.Kind == SourceBlockKind.Else) > 1 || block.Children.Any(b => b.Kind == SourceBlockKind.Else && !ReferenceEquals(b, block.Children.Last())))
                            throw new InvalidDataException("An else block must be the final child of its if block");
                        // The Else child is left out of this list, so its own slot is counted by
                        // the total++ below.
                        Line(depth, "if (" + Expression(block.First) + ") {"); Emit(block.Children.Where(b => b.Kind != SourceBlockKind.Else).ToList(), depth + 1);
                        var elseBlock = block.Children.LastOrDefault();
                        if (elseBlock != null && elseBlock.Kind == SourceBlockKind.Else) { total++; Line(depth, "} else {"); Emit(elseBlock.Children, depth + 1); }
                        Line(depth, "}"); break;
                    // Any Else reaching this switch is not the final child of an If, because If
                    // blocks filter theirs out before emitting.
                    case SourceBlockKind.Else: throw new InvalidDataException("Place else as the final child of an if block");
                    case SourceBlockKind.While: Line(depth, "while (" + Expression(block.First) + ") {"); Emit(block.Children, depth + 1); Line(depth, "}"); break;
                    case SourceBlockKind.Repeat: {
                        // loop is incremented between the two names, so the first Repeat uses
                        // lannerix_block_i0 and lannerix_block_n1, the next i1 and n2, keeping every
                        // name unique in the function.
                        string index = "lannerix_block_i" + loop++, limit = "lannerix_block_n" + loop;
                        // The extra braces let the two counters be declared at the start of a
                        // block under C89 and end their scope with the loop.
                        Line(depth, "{"); Line(depth + 1, "int " + index + ";"); Line(depth + 1, "int " + limit + ";");
                        // The limit is evaluated once before looping. A First value of "3" runs
                        // the children with the index at 0, 1 and 2.
                        Line(depth + 1, limit + " = " + Expression(block.First) + ";"); Line(depth + 1, "for (" + index + " = 0; " + index + " < " + limit + "; " + index + "++) {");
                        Emit(block.Children, depth + 2); Line(depth + 1, "}"); Line(depth, "}"); break; 
                    }
                }
            }
        }
    }
    public static string Apply(string source, string function, IReadOnlyList<SourceCodeBlock> blocks)
    {
        string inner = Generate(blocks); // validate before the canonical full-source match below
        var matches = Functions(source).Where(f => f.Name == function).ToList();
        // Both a missing definition and a repeated one end the edit.
        if (matches.Count != 1) throw new InvalidDataException("Select a unique function definition; duplicate regional definitions need manual source editing");
        var target = matches[0]; string body = source[target.BodyStart..target.BodyEnd];
        const string begin = "/* LANNERIX_BLOCKS_BEGIN ", end = "/* LANNERIX_BLOCKS_END ";
        string beginMarker = begin + function + " */", endMarker = end + function + " */";
        string json = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(blocks)));
        // Keep each metadata line short; Base64 decoding ignores the added whitespace.
        string metadata = "/* LANNERIX_BLOCK_DATA\n" + string.Join("\n", json.Chunk(76).Select(chars => "    " + new string(chars))) + "\n    */";
        // This layout must match the one ReadManaged rebuilds, character for character.
        string managed = beginMarker + "\n    " + metadata + "\n    {\n" + inner + "    }\n    " + endMarker;
        int startAt = body.IndexOf(beginMarker, StringComparison.Ordinal), endAt = body.IndexOf(endMarker, StringComparison.Ordinal);
        if (startAt >= 0 || endAt >= 0) {
            // The begin marker and the end marker must each appear once, in that order.
            if (startAt < 0 || endAt < startAt || body.IndexOf(beginMarker, startAt + beginMarker.Length, StringComparison.Ordinal) >= 0 || body.IndexOf(endMarker, endAt + endMarker.Length, StringComparison.Ordinal) >= 0)
                throw new InvalidDataException("Managed block markers are incomplete or ambiguous");
            // Refuse to replace a managed section that was edited by hand.
            ReadManaged(source, function);
            // Only the span from the begin marker through the end marker is replaced, so
            // surrounding hand-written code stays.
            body = body[..startAt] + managed + body[(endAt + endMarker.Length)..];
        } else {
            // An empty design is refused only on first insertion. With an existing section it
            // yields an empty braced block.
            if (blocks.Count == 0) throw new InvalidDataException("Add at least one block before previewing");
            // Keep the original body in its own scope after the managed section.
            body = "\n    " + managed + "\n    /* Original function body retains its own declaration scope. */\n    {" + body + "    }\n";
        }
        string updated = source[..target.BodyStart] + body + source[target.BodyEnd..];
        // sins/coss are declared in engine/math_util.h.
        if (CSourceCalls.Read(inner, n => n is "sins" or "coss").Count > 0 && !Regex.IsMatch(updated, @"#\s*include\s*[<""]engine/math_util\.h[>""]"))
            updated = "#include \"engine/math_util.h\"\n" + updated;
        // A source with any CRLF gets CRLF everywhere. Normalizing to LF first keeps existing CRLF
        // from turning into "\r\r\n".
        string newline = source.Contains("\r\n") ? "\r\n" : "\n";
        return updated.Replace("\r\n", "\n").Replace("\n", newline);
    }
    public static List<SourceCodeBlock>? ReadManaged(string source, string function)
    {
        var matches = Functions(source).Where(f => f.Name == function).ToList();
        // Unlike Apply, a missing or duplicated definition yields null here instead of an
        // exception, as does a body with no markers.
        if (matches.Count != 1) return null;
        var target = matches[0];
        // Line endings are normalized so the comparison with the LF-only canonical text can
        // succeed.
        string body = source[target.BodyStart..target.BodyEnd].Replace("\r\n", "\n");
        const string begin = "/* LANNERIX_BLOCKS_BEGIN ", end = "/* LANNERIX_BLOCKS_END ";
        string beginMarker = begin + function + " */", endMarker = end + function + " */";
        int startAt = body.IndexOf(beginMarker, StringComparison.Ordinal), endAt = body.IndexOf(endMarker, StringComparison.Ordinal);
        if (startAt < 0 && endAt < 0) return null;
        if (startAt < 0 || endAt < startAt || body.IndexOf(beginMarker, startAt + beginMarker.Length, StringComparison.Ordinal) >= 0 || body.IndexOf(endMarker, endAt + endMarker.Length, StringComparison.Ordinal) >= 0)
            throw new InvalidDataException("Managed block markers are incomplete or ambiguous");
        string managed = body[startAt..(endAt + endMarker.Length)];
        // The lazy capture takes Base64 characters and whitespace up to the first closing comment.
        var metadataMatch = Regex.Match(managed, @"/\* LANNERIX_BLOCK_DATA\s+([A-Za-z0-9+/=\s]+?)\s*\*/");
        if (!metadataMatch.Success || metadataMatch.Groups[1].Length > 1_000_000)
            throw new InvalidDataException("Managed block design is missing or too large; use the source view");
        // Convert.FromBase64String ignores the line breaks and indentation, MaxDepth caps JSON
        // nesting at 64, and a JSON null is rejected.
        var blocks = JsonSerializer.Deserialize<List<SourceCodeBlock>>(Convert.FromBase64String(metadataMatch.Groups[1].Value), new JsonSerializerOptions { MaxDepth = 64 }) ?? throw new InvalidDataException("Invalid managed block design");
        string inner = Generate(blocks); // Validates blocks and yields the canonical generated text for this design.
        // The matched metadata comment is reused verbatim, so only the markers and generated code
        // are checked against the design.
        string canonical = beginMarker + "\n    " + metadataMatch.Value + "\n    {\n" + inner + "    }\n    " + endMarker;
        if (managed != canonical) throw new InvalidDataException("The managed C section was edited manually. Use the source view to preserve those edits; visual replacement is disabled.");
        return blocks;
    }
}
public static class SourceEditorCatalog
{
    /// <summary>
    /// Each entry matches a case in Files; "all source" falls to the default that searches every
    /// root.
    /// </summary>
    public static readonly string[] Modules = { "mario", "goddard", "behaviors", "camera", "other game", "audio", "menu", "engine", "all source" };

    public static string Resolve(string root, string relative)
    {
        // Trailing separators are trimmed so the prefix ends in exactly one separator.
        string full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string prefix = full + Path.DirectorySeparatorChar;
        if (Path.IsPathRooted(relative))
            throw new InvalidDataException("Select a source file inside the project");
        // GetFullPath resolves "..", so "../x.c" lands outside the prefix and is refused by the
        // check below, which ignores case.
        string target = Path.GetFullPath(Path.Combine(prefix, relative));
        if (!target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || Path.GetExtension(target) is not (".c" or ".h"))
            throw new InvalidDataException("Select a project C source or header file");
        // Walks from the target's folder up to, but not including, the root. For root /p and
        // target /p/src/a.c, only /p/src is checked.
        for (var directory = new DirectoryInfo(Path.GetDirectoryName(target)!); directory != null && directory.FullName.Length > prefix.Length - 1; directory = directory.Parent)
            if (directory.Exists && directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new InvalidDataException("Source files through directory links are unsupported");
        // A file that does not exist yet passes this check.
        if (File.Exists(target) && File.GetAttributes(target).HasFlag(FileAttributes.ReparsePoint))
            throw new InvalidDataException("Linked source files are unsupported");
        return target;
    }

    public static IReadOnlyList<string> Files(string root, string module)
    {
        var files = new List<string>();
        // Reparse points are skipped during recursion, and with IgnoreInaccessible off, access
        // errors propagate.
        var options = new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint, IgnoreInaccessible = false };
        // Each module searches its own source roots.
        var searchRoots = module switch { "mario" or "camera" or "other game" => new[] { "src/game" }, "goddard" => new[] { "src/goddard" }, "behaviors" => new[] { "src/game/behaviors", "data" }, "audio" => new[] { "src/audio" }, "menu" => new[] { "src/menu" }, "engine" => new[] { "src/engine" }, _ => new[] { "src", "data", "include", "levels", "actors" } };
        foreach (string workingRoot in searchRoots) {
            string path = Path.Combine(root, workingRoot);
            if (!Directory.Exists(path)) continue;
            foreach (string file in Directory.EnumerateFiles(path, "*", options)) {
                if (Path.GetExtension(file) is not (".c" or ".h")) continue;
                // Forward slashes keep the prefix tests below working on Windows paths.
                string relative = Path.GetRelativePath(root, file).Replace('\\', '/'), fileName = Path.GetFileName(file);
                bool include = module switch {
                    // only the Mario family, not shared or unrelated modules
                    "mario" => relative.StartsWith("src/game/") && fileName.StartsWith("mario"),
                    "goddard" => relative.StartsWith("src/goddard/"),
                    "behaviors" => relative.StartsWith("src/game/behaviors/") || relative == "data/behavior_data.c",
                    "camera" => relative.StartsWith("src/game/") && fileName.Contains("camera"),
                    "other game" => relative.StartsWith("src/game/"),
                    "audio" => relative.StartsWith("src/audio/"),
                    "menu" => relative.StartsWith("src/menu/"),
                    "engine" => relative.StartsWith("src/engine/"),
                    _ => true
                };
                if (include) files.Add(relative);
            }
        }
        // Results are sorted ignoring case.
        return files.OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToArray();
    }
}
