/*
 * Extracts the editable text of each DEFINE_DIALOG entry in C source and turns edits back into C
 * expressions. Parse finds each header with a regex and scans forward to the parenthesis that
 * closes _(. It then splits the expression into decoded top-level string literals and opaque gaps,
 * which are stored as macros and shown in Text as [[macro:n]] markers. Encode reverses this,
 * rebuilding an expression from re-escaped text segments and the original gaps, which callers can
 * place back at Start and Length.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Sm64DecompLevelViewer.Services;

/// <summary>One translatable DEFINE_DIALOG table entry.</summary>
public sealed class DialogTextEntry
{
    public string Id { get; init; } = "";
    public int Lines { get; init; }
    /// <summary>
    /// Start and Length locate the expression inside _( ... ) in the parsed source, up to but not
    /// including its closing parenthesis.
    /// </summary>
    public int Start { get; init; }
    public int Length { get; init; }
    public string Text { get; init; } = "";
    public string Expression { get; init; } = "";
    public bool Editable { get; init; }
    public List<string> Macros { get; init; } = new();
    public override string ToString() => Id;
}

public static class DialogTextDocument
{
    /// <summary>
    /// The match ends just after _( so scanning begins inside the dialog expression; group 1 is the
    /// first argument and group 2 the digits-only third argument.
    /// </summary>
    private static readonly Regex Header = new(
        """
        DEFINE_DIALOG\s*\(\s*(\w+)\s*,\s*[^,]+,\s*(\d+)\s*,\s*[^,]+,\s*[^,]+,\s*_\s*\(
        """);
    /// <summary>
    /// Matches a double-quoted C literal and captures its raw content, escaped quotes included, in
    /// group 1.
    /// </summary>
    private static readonly Regex Literal = new("\"((?:\\\\[\\s\\S]|[^\"\\\\])*)\"");

    public static List<DialogTextEntry> Parse(string source)
    {
        List<DialogTextEntry> entries = [];
        foreach (Match match in Header.Matches(source))
        {
            int expressionStart = match.Index + match.Length;
            int end = expressionStart;
            bool literal = false, escaped = false;
            int depth = 0;
            // Finds the parenthesis that closes _( by counting nesting outside literals and
            // skipping comments; in _("a" (b)) the inner ) drops depth from 1 to 0, and the next )
            // sees 0 and stops.
            for (; end < source.Length; end++)
            {
                char ch = source[end];
                if (escaped)
                    escaped = false;
                else if (literal && ch == '\\')
                    escaped = true;
                else if (!literal && ch == '/' && end + 1 < source.Length && source[end + 1] == '*')
                {
                    int comment = source.IndexOf("*/", end + 2, StringComparison.Ordinal);
                    if (comment < 0) { end = source.Length; break; }
                    end = comment + 1;
                }
                else if (!literal && ch == '/' && end + 1 < source.Length && source[end + 1] == '/')
                {
                    int comment = source.IndexOf('\n', end + 2);
                    if (comment < 0) { end = source.Length; break; }
                    end = comment;
                }
                else
                {
                    if (ch == '"') literal = !literal;
                    if (!literal && ch == '(') depth++;
                    if (!literal && ch == ')' && depth-- == 0) break;
                }
            }
            // When no closing parenthesis is found, or a comment is never closed, end reaches the
            // source length and the entry is left out.
            if (end == source.Length) continue;
            string expression = source[expressionStart..end];
            List<string> macros = [];
            string text = "";
            // Non-blank text between literals is kept as a macro and replaced in Text by its
            // numbered marker. Blank gaps vanish, so literals separated only by whitespace merge
            // into one run, while a comment between literals is not blank and becomes a macro.
            void AddGap(string gap)
            {
                if (string.IsNullOrWhiteSpace(gap)) return;
                text += $"[[macro:{macros.Count}]]";
                macros.Add(gap);
            }
            int position = 0;
            foreach (Match literalMatch in TopLevelLiterals(expression))
            {
                AddGap(expression[position..literalMatch.Index]);
                text += Decode(literalMatch.Groups[1].Value);
                position = literalMatch.Index + literalMatch.Length;
            }
            AddGap(expression[position..]);
            entries.Add(new DialogTextEntry
            {
                Id = match.Groups[1].Value,
                Lines = Math.Clamp(int.Parse(match.Groups[2].Value), 1, 16),
                Start = expressionStart,
                Length = end - expressionStart,
                Text = text,
                Editable = true,
                Expression = expression,
                Macros = macros,
            });
        }
        return entries;
    }

    /// <summary>
    /// Yields only literals at parenthesis depth 0, so strings inside macro arguments stay in the
    /// gap text; comments are skipped, and a quote that does not start a well-formed literal ends
    /// the scan.
    /// </summary>
    private static IEnumerable<Match> TopLevelLiterals(string expression)
    {
        int depth = 0;
        for (int i = 0; i < expression.Length; i++)
        {
            if (i + 1 < expression.Length && expression[i] == '/' && expression[i + 1] == '*')
            {
                int comment = expression.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = comment < 0 ? expression.Length : comment + 1;
            }
            else if (i + 1 < expression.Length && expression[i] == '/' && expression[i + 1] == '/')
            {
                int comment = expression.IndexOf('\n', i + 2);
                i = comment < 0 ? expression.Length : comment;
            }
            else if (expression[i] == '"')
            {
                Match match = Literal.Match(expression, i);
                if (!match.Success || match.Index != i) yield break;
                if (depth == 0) yield return match;
                // Jumps to the literal's closing quote; the loop's own increment then steps past
                // it.
                i += match.Length - 1;
            }
            else if (expression[i] == '(') depth++;
            else if (expression[i] == ')') depth--;
        }
    }

    /// <summary>Substitutes editable text while keeping all control macros fixed.</summary>
    public static string Encode(DialogTextEntry entry, string text)
    {
        // Unchanged text returns the original expression exactly, keeping its spacing and line
        // layout.
        if (text == entry.Text) return entry.Expression;

        MatchCollection markers = Regex.Matches(
            text,
            """\[\[macro:[^\]]*\]\]""");
        // Markers must read [[macro:0]], [[macro:1]], and so on in order and match the macro
        // count, so deleting, reordering or renumbering one throws.
        if (markers.Count != entry.Macros.Count
            || markers.Where((m, i) => m.Value != $"[[macro:{i}]]").Any())
            throw new InvalidOperationException(
                "keep each [[macro:number]] marker unchanged and in its original order");
        int position = 0;
        string expression = "";
        for (int i = 0; i < markers.Count; i++)
        {
            // Text "Hi[[macro:0]]there" with Macros [" COLOR "] gives "Hi" COLOR "there"; the macro
            // keeps the spacing it was read with, and an empty segment still emits an empty literal "".
            expression += Encode(text[position..markers[i].Index]) + entry.Macros[i];
            position = markers[i].Index + markers[i].Length;
        }
        // The trailing segment is always emitted, so the rebuilt expression both starts and ends
        // with a literal.
        return expression + Encode(text[position..]);
    }

    private static string Decode(string value)
    {
        // Backslash-newline continuations are removed first, so content of a, backslash, newline,
        // b decodes to ab; escapes other than n, t, r, backslash and quote stay as written,
        // backslash included.
        value = value.Replace("\\\r\n", "").Replace("\\\n", "");
        return Regex.Replace(value, @"\\(.)", m => m.Groups[1].Value switch
        {
            "n" => "\n",
            "t" => "\t",
            "r" => "\r",
            "\\" => "\\",
            "\"" => "\"",
            _ => m.Value
        });
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so backslashes added for quotes are not
    /// doubled again; a backslash that starts an escape Decode kept as written stays single. Each
    /// newline ends the literal and opens a new one on the next line.
    /// </summary>
    public static string Encode(string text) =>
        "\"" + Regex.Replace(text.Replace("\r\n", "\n"), @"\\(?![^ntr\\""\t\r\n])", @"\\")
            .Replace("\"", "\\\"")
            .Replace("\t", "\\t")
            .Replace("\r", "\\r")
            .Replace("\n", "\\n\"\n\"")
            + "\"";
}
