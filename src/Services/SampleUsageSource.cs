/*
 * Finds which SOUND_ and SEQ_ names source files request through play calls, keeping only the code
 * that a given region's build compiles. FindRequests reads each .c, .h, .s and .inc file under
 * src, levels and actors. It passes each file through ForRegion, which first blanks comments with
 * StripComments and then evaluates #if chains with Condition. It then scans the tokens for names
 * used as arguments of play-like calls. Every step keeps each newline where it was, so the line
 * numbers it reports still point into the original file. Number is a standalone parser for decimal
 * or 0x-prefixed hex text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Sm64DecompLevelViewer.Services;

/// <summary>
/// Finds sound and sequence requests made through play calls in the source
/// selected for a region.
/// </summary>
internal static class SampleUsageSource
{
    /// <summary>
    /// Parses trimmed text as 0x-prefixed hexadecimal or as plain decimal, so " 0x1F " gives 31 and
    /// "12" gives 12. Any other text throws InvalidDataException.
    /// </summary>
    public static int Number(string text)
    {
        text = text.Trim();
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            return int.Parse(text[2..], System.Globalization.NumberStyles.HexNumber);
        if (int.TryParse(text, out int value)) return value;
        throw new InvalidDataException("unresolved script expression: " + text);
    }

    public static string StripComments(string source)
    {
        return Regex.Replace(source,
            @"/\*[\s\S]*?\*/|//[^\r\n]*|""(?:\\.|[^""\\])*""|'(?:\\.|[^'\\])*'",
            m => m.Value.StartsWith('/') ? Regex.Replace(m.Value, @"[^\r\n]", " ") : m.Value);
    }

    public static string ForRegion(string source, string region,
        bool retainUnknown = true, bool requireKnown = false)
    {
        source = StripComments(source);
        StringBuilder output = new();
        // Each entry holds whether the enclosing code was active, plus whether a branch of this
        // chain is already known taken (true), known not taken (false) or unknown (null).
        Stack<(bool Active, bool? Value)> conditions = new();
        bool active = true;
        foreach (string line in source.Split('\n'))
        {
            // Only conditional directives are matched; #define, #include and other directives pass
            // through like ordinary lines.
            Match match = Regex.Match(line.Trim(), @"^#\s*(if|ifdef|ifndef|elif|else|endif)\b(.*)");
            // Directive lines and inactive lines are copied as blank lines, so line numbers still
            // match the file.
            if (!match.Success) { output.AppendLine(active ? line : ""); continue; }
            output.AppendLine();
            string directive = match.Groups[1].Value;
            string expression = match.Groups[2].Value.Trim();
            if (directive is "if" or "ifdef" or "ifndef")
            {
                bool? value = Condition(expression, region);
                if (value is null && requireKnown)
                    throw new InvalidDataException("unresolved script build condition: " + expression);
                if (directive == "ifndef") value = value is null ? null : !value;
                conditions.Push((active, value));
                // A branch is live only inside live code, and only when its condition is true, or
                // unknown and retainUnknown is set.
                active = active && (value == true || retainUnknown && value is null);
            }
            else if (directive == "endif")
            {
                if (conditions.Count == 0)
                    throw new InvalidDataException("unbalanced source conditional");
                active = conditions.Pop().Active;
            }
            else
            {
                if (conditions.Count == 0)
                    throw new InvalidDataException("unbalanced source alternative");
                // An #elif or #else replaces the top entry but keeps the outer Active value, so
                // the later #endif restores the state from before the #if.
                var previous = conditions.Pop();
                bool? value = directive == "else" ? true : Condition(expression, region);
                if (value is null && requireKnown)
                    throw new InvalidDataException("unresolved script build alternative: " + expression);
                // With retainUnknown, a branch runs unless an earlier one surely ran or it is
                // surely false. Without it, a branch runs only when every earlier branch is surely
                // false and this one is surely true. For example, for #if VERSION_US ... #else
                // with region "jp", the #if value is false and #else gives true, so only the #else
                // body is kept.
                active = previous.Active &&
                    (retainUnknown ? previous.Value != true && value != false
                        : previous.Value == false && value == true);
                // The chain counts as taken once any branch is true. It stays unknown if any
                // branch was unknown, and is false otherwise.
                conditions.Push((previous.Active,
                    previous.Value == true || value == true ? true
                    : previous.Value is null || value is null ? null
                    : false));
            }
        }
        if (conditions.Count != 0)
            throw new InvalidDataException("unterminated source conditional");
        return output.ToString();
    }

    /// <summary>
    /// Evaluates region-selection expressions built from VERSION_ macros.  Any other
    /// identifier, or an expression that cannot be parsed, makes the result unknown.
    /// </summary>
    private static bool? Condition(string expression, string region)
    {
        // Turns defined(X) and defined X into a bare X so that only identifiers and operators
        // remain.
        expression = Regex.Replace(expression,
            @"defined\s*\(\s*(\w+)\s*\)|defined\s+(\w+)", m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
        // Any identifier that does not begin with VERSION_ makes the result unknown, because its
        // value cannot be known here.
        if (Regex.IsMatch(expression, @"\b(?!VERSION_)([A-Za-z_]\w*)\b")) return null;
        expression = Regex.Replace(expression, @"\bVERSION_(\w+)\b",
            m => string.Equals(m.Groups[1].Value, region, StringComparison.OrdinalIgnoreCase) ? "1" : "0");
        expression = Regex.Replace(expression, @"\s+", "");
        if (!Regex.IsMatch(expression, @"^[01!()&|]+$")) return null;
        // After splitting into tokens, joining them must give the whole text back. Otherwise a
        // stray character such as a single '&' was skipped, and the expression is rejected as
        // unknown.
        string[] postfix = Regex.Matches(expression, @"&&|\|\||[01!()]").Select(m => m.Value).ToArray();
        if (string.Concat(postfix) != expression) return null;
        int position = 0;
        string Next()
        {
            if (position >= postfix.Length)
                throw new InvalidDataException("incomplete region expression");
            return postfix[position++];
        }
        // This is recursive descent: Or calls And, And calls Unary. So '!' binds tightest and &&
        // binds tighter than ||. For region "us", "!(0||1)&&1" evaluates to false.
        bool Unary()
        {
            string op = Next();
            if (op == "!") return !Unary();
            if (op == "(")
            {
                bool inner = Or();
                if (Next() != ")")
                    throw new InvalidDataException("unbalanced region expression");
                return inner;
            }
            if (op is "0" or "1") return op == "1";
            throw new InvalidDataException("unsupported region expression");
        }
        bool And()
        {
            bool value = Unary();
            while (position < postfix.Length && postfix[position] == "&&")
            {
                position++;
                // Non-short-circuit &= and |= still parse the right operand, so every token is
                // consumed even when the result is already settled.
                value &= Unary();
            }
            return value;
        }
        bool Or()
        {
            bool value = And();
            while (position < postfix.Length && postfix[position] == "||")
            {
                position++;
                value |= And();
            }
            return value;
        }
        try
        {
            bool value = Or();
            // Leftover tokens, such as "1)" with no opening parenthesis, make the result unknown,
            // as do the parse exceptions caught below.
            return position == postfix.Length ? value : null;
        }
        catch (InvalidDataException) { return null; }
    }

    public static Dictionary<string, string> FindRequests(string root, string region)
    {
        Dictionary<string, string> requests = new(StringComparer.Ordinal);
        foreach (string searchRoot in new[] { "src", "levels", "actors" })
        {
            string absoluteRoot = Path.Combine(root, searchRoot);
            if (!Directory.Exists(absoluteRoot)) continue;
            foreach (string path in Directory.EnumerateFiles(absoluteRoot, "*", SearchOption.AllDirectories)
                         .Where(p => Path.GetExtension(p) is ".c" or ".h" or ".s" or ".inc"))
            {
                string source = File.ReadAllText(path);
                // retainUnknown is false, so branches whose condition cannot be evaluated are
                // dropped rather than scanned.
                source = ForRegion(source, region, false);
                // Removes the remaining directive lines and string literals. Names inside #define
                // bodies or inside text are therefore never counted, and the newlines stay in
                // place.
                source = Regex.Replace(source, @"(?m)^[ \t]*#.*$|""(?:\\.|[^""\\])*""", "");
                Stack<string> calleeStack = new();
                string previous = "";
                // When a '(' is seen, the token just before it is pushed as the name of the call
                // being opened, and ')' pops it. Braces and ';' reset the stack at each statement
                // end. For example, in play_sound(SOUND_X, pos), "play_sound" is on the stack when
                // SOUND_X is reached, so SOUND_X is recorded. Arguments of nested calls inside
                // that call count too.
                foreach (Match token in Regex.Matches(source, @"[A-Za-z_]\w*|[(){};]"))
                {
                    string value = token.Value;
                    if (value == "(") calleeStack.Push(previous);
                    else if (value == ")") { if (calleeStack.Count > 0) calleeStack.Pop(); }
                    else if (value is "{" or "}" or ";") calleeStack.Clear();
                    else if (Regex.IsMatch(value, @"^(?:SOUND|SEQ)_[A-Z0-9_]+$")
                        && calleeStack.Any(c => Regex.IsMatch(c, @"play.*(?:sound|music)|(?:sound|music).*play|set_background_music", RegexOptions.IgnoreCase)))
                        requests.TryAdd(value, Path.GetRelativePath(root, path).Replace('\\', '/') + ":"
                            + (source[..token.Index].Count(c => c == '\n') + 1) + " / " + value);
                    previous = value;
                }
            }
        }
        return requests;
    }
}
