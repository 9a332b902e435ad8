using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Sm64DecompLevelViewer.Services;

/// <summary>
/// Reads a C source file while expanding active preprocessor includes. Some
/// actor animation arrays are split into chunk files, and preserving length-
/// matched inactive spans keeps those absolute offsets valid.
/// </summary>
internal static class ActorSourceReader
{
    public static string Read(string path, HashSet<string> visited = null,
        bool preserveOffsets = false, bool keepIncludes = false,
        bool keepDefines = false, string sourceText = null)
    {
        // Paths are compared case-insensitively so an include reached by two spellings is still
        // expanded once, which also stops include cycles.
        visited ??= new(StringComparer.OrdinalIgnoreCase);
        path = Path.GetFullPath(path);
        if (!visited.Add(path))
            return "";

        var source = sourceText ?? File.ReadAllText(path);
        var builder = new StringBuilder();
        var conditions = new Stack<(bool AncestorActive, bool Branch)>();
        var active = true;
        // Keep physical lines exactly as they appear, including blank lines;
        // only active includes are expanded below.
        var physicalLines = Regex.Matches(source, @"([^\r\n]*)(\r\n|\r|\n|$)");
        foreach (Match physicalLine in physicalLines)
        {
            // The final match of the line pattern is zero-length at end of input and must not add
            // an extra line.
            if (physicalLine.Length == 0)
                continue;
            var text = physicalLine.Groups[1].Value;
            var terminator = physicalLine.Groups[2].Value;
            var match = text.TrimStart().StartsWith('#')
                ? Regex.Match(text, @"^\s*#\s*(\w+)\s*(.*)")
                : Match.Empty;
            if (match.Success)
            {
                var directive = match.Groups[1].Value;
                var expression = match.Groups[2].Value.Trim();
                // With preserveOffsets, every directive line becomes spaces of equal length so
                // later character offsets still line up with the original file.
                if (preserveOffsets)
                    builder.Append(keepDefines && active &&
                            directive.Equals("define", StringComparison.Ordinal)
                        ? text : new string(' ', text.Length))
                        .Append(terminator);
                else if (keepDefines && active &&
                         directive.Equals("define", StringComparison.Ordinal))
                    builder.Append(text).Append(terminator);
                if (directive is "ifdef" or "ifndef" or "if")
                {
                    var branchActive = directive == "if"
                        ? EvaluatePreprocessorCondition(expression)
                        : IsGameVersionCondition(expression) ^ directive == "ifndef";
                    conditions.Push((active, branchActive));
                    active &= branchActive;
                }
                else if (directive is "else" or "elif" && conditions.Count > 0)
                {
                    var branch = conditions.Pop();
                    // Once any earlier branch of the group was taken, every later else or elif
                    // stays inactive.
                    var branchActive = !branch.Branch && (
                        directive == "else" || EvaluatePreprocessorCondition(expression));
                    conditions.Push((branch.AncestorActive, branch.Branch | branchActive));
                    active = branch.AncestorActive && branchActive;
                }
                else if (directive is "endif" && conditions.Count > 0)
                {
                    active = conditions.Pop().AncestorActive;
                }
                else if (directive is "include" && active && !preserveOffsets)
                {
                    if (keepIncludes)
                        builder.AppendLine(text);
                    else
                    {
                        var include = Regex.Match(expression, "\"([^\"]+\\.c)\"");
                        if (include.Success)
                        {
                            var includePath = Path.Combine(
                                Path.GetDirectoryName(path), include.Groups[1].Value);
                            if (File.Exists(includePath))
                                builder.AppendLine(Read(includePath, visited, preserveOffsets, keepIncludes, keepDefines));
                        }
                    }
                }
            }
            else if (preserveOffsets)
            {
                builder.Append(active ? text : new string(' ', text.Length))
                    .Append(terminator);
            }
            else if (active)
            {
                builder.AppendLine(text);
            }
        }
        return builder.ToString();
    }

    internal static bool IsGameVersionCondition(string name) =>
        name is "VERSION_US" or "TARGET_N64";

    internal static bool EvaluatePreprocessorCondition(string expression)
    {
        expression = Regex.Replace(expression,
            @"defined\s*(?:\(\s*(\w+)\s*\)|(\w+))",
            match => IsGameVersionCondition(match.Groups[1].Success
                ? match.Groups[1].Value : match.Groups[2].Value) ? "1" : "0");
        // Operands are split on || and then &&, with parentheses only stripped from each term's
        // ends, so nested grouping is not honored.
        return expression.Split("||").Any(or => or.Split("&&").All(term =>
        {
            term = term.Trim().Trim('(', ')').Trim();
            var negated = term.StartsWith('!');
            var operand = negated ? term[1..].Trim() : term;
            // Any identifier other than the version macros, including other macro names and
            // numbers besides 1, is false.
            var result = operand is "1" or "VERSION_US" or "TARGET_N64";
            return negated ? !result : result;
        }));
    }
}
