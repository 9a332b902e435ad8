/*
 * Builds a tree of statement blocks for one named C function. Read finds the single definition,
 * and a Reader scans a masked copy of the source while cutting labels from the original text at
 * the same offsets. List walks a region statement by statement, and Statement picks each block's
 * kind by its first character or keyword. Control statements recurse through Body back into List
 * or Statement, so nested bodies become children. The bracket, semicolon and directive scanners
 * return end offsets, and the next block starts at each one. Unbalanced brackets, a missing
 * semicolon, colon or condition, and an unmatched else throw InvalidDataException.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace Sm64DecompLevelViewer.Services;

/// <summary>
/// Splits one function body into statement blocks. The blocks of a list are contiguous and cover
/// their region byte for byte, in offsets of the whole source: each block owns the whitespace and
/// comments before its statement, and whatever follows the last statement is a block of its own.
/// </summary>
public static class GameCodeBlocks
{
    /// <summary>
    /// Type words and integer aliases that mark a statement as a declaration when they open it;
    /// Classify checks only the statement's first word against them.
    /// </summary>
    static readonly string[] DeclarationWords = { "static", "const", "volatile", "unsigned", "signed", "int", "float", "double", "char", "short", "long", "void", "struct", "union", "enum", "register", "extern", "typedef", "s8", "u8", "s16", "u16", "s32", "u32", "s64", "u64", "f32", "f64" };
    /// <summary>
    /// Keywords that can never be a label name, and that stop the declaration pattern from matching
    /// a statement that starts with one.
    /// </summary>
    static readonly string[] Keywords = { "if", "else", "while", "for", "do", "switch", "case", "default", "return", "break", "continue", "goto", "sizeof" };

    public static IReadOnlyList<GameCodeBlock> Read(string source, string function)
    {
        var matches = SourceBlocks.Functions(source).Where(f => f.Name == function).ToList();
        // The lookup is by exact name, and it refuses zero or several definitions, such as copies
        // under different #if branches.
        if (matches.Count != 1) throw new InvalidDataException("Select a unique function definition; duplicate regional definitions need manual source editing");
        // Only the body between BodyStart and BodyEnd is split. Every scan reads the masked text
        // while labels are cut from source, so the two must line up offset for offset.
        return new Reader(source, GameCodeEditSession.Mask(source)).List(matches[0].BodyStart, matches[0].BodyEnd);
    }

    /// <summary>
    /// Each method takes the end of its region, so no scan runs past the enclosing body.
    /// </summary>
    sealed class Reader(string source, string masked)
    {
        public List<GameCodeBlock> List(int start, int end)
        {
            var blocks = new List<GameCodeBlock>();
            // p is where the next block starts, so each block begins exactly where the previous
            // one ended, leading whitespace included.
            int p = start;
            while (p < end)
            {
                int token = Skip(p, end);
                // Only whitespace is left here. For an empty region (start == end) the loop never
                // runs and the list stays empty.
                if (token >= end)
                {
                    // Trailing whitespace or comments after the last statement.
                    blocks.Add(new("source", Collapse(source[p..end]), p, end - p, Array.Empty<GameCodeBlock>()));
                    break;
                }
                var block = Statement(p, token, end);
                blocks.Add(block);
                p = block.End;
            }
            return blocks;
        }

        /// <summary>
        /// Returns end when nothing but whitespace is left.
        /// </summary>
        int Skip(int p, int end)
        {
            while (p < end && char.IsWhiteSpace(masked[p])) p++;
            return p;
        }

        string Word(int p, int end)
        {
            int q = p;
            while (q < end && (char.IsLetterOrDigit(masked[q]) || masked[q] == '_')) q++;
            // A run that starts with a digit is not a word, so 0x10 gives "". Whole runs are
            // taken, so "iffy" never matches "if".
            return q > p && !char.IsDigit(masked[p]) ? masked[p..q] : "";
        }

        /// <summary>Returns the offset just past the bracket that closes the one at p.</summary>
        int Close(int p, int end)
        {
            // All three bracket kinds share one depth counter, and p must point at the opening
            // bracket. For "(a[i] + f(b))" with p at the first '(', it returns the offset after
            // the last ')'.
            int depth = 0;
            for (int q = p; q < end; q++)
            {
                char c = masked[q];
                if (c is '(' or '[' or '{') depth++;
                else if (c is ')' or ']' or '}' && --depth == 0) return q + 1;
            }
            throw new InvalidDataException("Unbalanced brackets in function body");
        }

        /// <summary>Returns the offset just past the semicolon ending a statement, skipping nested brackets.</summary>
        int Semicolon(int p, int end)
        {
            // Semicolons inside brackets, such as those of a for header, are skipped. A closing
            // bracket that takes the depth below zero means the enclosing body ended first, which
            // is reported as a missing semicolon.
            int depth = 0;
            for (int q = p; q < end; q++)
            {
                char c = masked[q];
                if (c is '(' or '[' or '{') depth++;
                else if (c is ')' or ']' or '}') { if (--depth < 0) break; }
                else if (c == ';' && depth == 0) return q + 1;
            }
            throw new InvalidDataException("A statement has no closing semicolon");
        }

        int LineEnd(int p, int end)
        {
            // A backslash at the end of a directive line continues it.
            while (p < end && masked[p] != '\n')
                p += masked[p] == '\\' && p + 1 < end && masked[p + 1] == '\n' ? 2 : masked[p] == '\\' && p + 2 < end && masked[p + 1] == '\r' && masked[p + 2] == '\n' ? 3 : 1;
            // Returns the offset of the newline itself, or end, so the newline goes to the next
            // block's leading whitespace.
            return p;
        }

        /// <summary>A conditional directive runs through its matching #endif; any other directive is one line.</summary>
        int Directive(int p, int end)
        {
            // #if, #ifdef and #ifndef raise the depth, #endif lowers it, and #else and #elif leave
            // it unchanged. A conditional block therefore returns at the line of its matching
            // #endif, while any other directive leaves the depth at 0 and returns after its first
            // line.
            int depth = 0;
            for (int q = p; q < end;)
            {
                var m = Regex.Match(masked[q..LineEnd(q, end)], @"^\s*#\s*(\w+)");
                string name = m.Success ? m.Groups[1].Value : "";
                if (name is "if" or "ifdef" or "ifndef") depth++;
                else if (name == "endif") depth--;
                int lineEnd = LineEnd(q, end);
                if (depth <= 0) return lineEnd;
                q = lineEnd + 1;
            }
            throw new InvalidDataException("A conditional directive has no #endif in this function");
        }

        /// <summary>
        /// Start is the block's start including leading whitespace, not its first token, and the
        /// span is stored as start and length.
        /// </summary>
        GameCodeBlock Make(string kind, int start, int end, string label, IReadOnlyList<GameCodeBlock>? children = null) =>
            new(kind, label, start, end - start, children ?? Array.Empty<GameCodeBlock>());

        /// <summary>
        /// Labels are one line: comments are masked and whitespace runs collapsed, so "if (a
        /// &amp;&amp;\n    b)" becomes "if (a &amp;&amp; b)".
        /// </summary>
        string Collapse(string text) => Regex.Replace(CSourceCalls.MaskComments(text), @"\s+", " ").Trim();

        /// <summary>
        /// The body of a control statement: a braced body gives the statements inside the braces as
        /// children, an unbraced one gives its single statement, which starts right after the
        /// header.
        /// </summary>
        (int End, IReadOnlyList<GameCodeBlock> Children) Body(int p, int end)
        {
            int token = Skip(p, end);
            if (token >= end) throw new InvalidDataException("A control statement has no body");
            if (masked[token] == '{')
            {
                int close = Close(token, end);
                // The children cover only the inside of the braces, while the braces stay within
                // the control statement's span.
                return (close, List(token + 1, close - 1));
            }
            // The single statement starts at p, the end of the header, so it owns the whitespace
            // between the header and itself.
            var statement = Statement(p, token, end);
            return (statement.End, new[] { statement });
        }

        GameCodeBlock Statement(int start, int token, int end)
        {
            char c = masked[token];
            if (c == '#')
                return Make("source", start, Directive(token, end), Collapse(source[token..LineEnd(token, end)]));
            if (c == '{')
            {
                int close = Close(token, end);
                return Make("scope", start, close, "{ }", List(token + 1, close - 1));
            }
            // A lone semicolon is an empty statement block of its own.
            if (c == ';') return Make("source", start, token + 1, ";");
            string word = Word(token, end);
            switch (word)
            {
                case "if":
                {
                    // The label is the keyword and its condition only, for example "if (x > 0)".
                    int header = Header(token + 2, end);
                    var (bodyEnd, children) = Body(header, end);
                    var list = children.ToList();
                    int after = bodyEnd;
                    int next = Skip(bodyEnd, end);
                    // An "else if" is read by Body as an if statement, so a chain nests as the
                    // else child of each if.
                    if (Word(next, end) == "else")
                    {
                        // The else belongs to its if: it is the if's last child and the if's span
                        // runs through it. The else span starts where the if body ends.
                        var (elseEnd, elseChildren) = Body(next + 4, end);
                        list.Add(Make("else", bodyEnd, elseEnd, "else", elseChildren));
                        after = elseEnd;
                    }
                    return Make("if", start, after, Collapse(source[token..header]), list);
                }
                case "while" or "for" or "switch":
                {
                    int header = Header(token + word.Length, end);
                    var (bodyEnd, children) = Body(header, end);
                    return Make(word, start, bodyEnd, Collapse(source[token..header]), children);
                }
                case "do":
                {
                    // The body comes first, and the trailing while condition and its semicolon end
                    // the span. The label reads, for example, "do … while (i < 3)".
                    var (bodyEnd, children) = Body(token + 2, end);
                    int condition = Skip(bodyEnd, end);
                    if (Word(condition, end) != "while") throw new InvalidDataException("A do statement has no while condition");
                    int header = Header(condition + 5, end);
                    int semicolon = Skip(header, end);
                    if (semicolon >= end || masked[semicolon] != ';') throw new InvalidDataException("A do statement has no closing semicolon");
                    return Make("do", start, semicolon + 1, "do … " + Collapse(source[condition..header]), children);
                }
                // An else reaches here only if no preceding if took it, so it is unmatched.
                case "else":
                    throw new InvalidDataException("An else has no matching if");
                case "case" or "default":
                {
                    int colon = token + word.Length;
                    int depth = 0;
                    // The colon is searched past parentheses and brackets, so "case (A):" finds
                    // the right colon.
                    for (; colon < end; colon++)
                    {
                        if (masked[colon] is '(' or '[') depth++;
                        else if (masked[colon] is ')' or ']') depth--;
                        else if (masked[colon] == ':' && depth == 0) break;
                    }
                    if (colon >= end) throw new InvalidDataException("A case label has no colon");
                    // The case block holds only its label, and the statements under it follow as
                    // sibling blocks.
                    return Make("case", start, colon + 1, Collapse(source[token..(colon + 1)]));
                }
                case "return" or "break" or "continue" or "goto":
                {
                    int stop = Semicolon(token, end);
                    return Make("flow", start, stop, Collapse(source[token..stop]));
                }
            }
            // Keywords such as sizeof fall through to here.
            int afterWord = Skip(token + word.Length, end);
            // A label such as "exit:" is kept as source; "::" is not a label.
            if (word.Length > 0 && !Keywords.Contains(word) && afterWord < end && masked[afterWord] == ':' && (afterWord + 1 >= end || masked[afterWord + 1] != ':'))
                return Make("source", start, afterWord + 1, Collapse(source[token..(afterWord + 1)]));
            // Any other statement runs to its top-level semicolon and is classified from the
            // masked text.
            int finish = Semicolon(token, end);
            string text = masked[token..finish];
            return Make(Classify(word, text), start, finish, Collapse(source[token..finish]));
        }

        int Header(int p, int end)
        {
            int open = Skip(p, end);
            if (open >= end || masked[open] != '(') throw new InvalidDataException("A control statement has no condition");
            return Close(open, end);
        }

        string Classify(string word, string text)
        {
            // && binds tighter than ||, so the keyword check applies only to the pattern. The
            // pattern takes one or more names, then spaces or pointer stars, a name and =, ;, [ or
            // a comma, as in "Vec3f pos;" or "MyType *p = q;".
            if (DeclarationWords.Contains(word) || Regex.IsMatch(text, @"^(?:[A-Za-z_]\w*\s+)*[A-Za-z_]\w*(?:\s+|\s*\*+\s*)[A-Za-z_]\w*\s*(?:=|;|\[|,)") && !Keywords.Contains(word))
                return "declaration";
            // A top-level = counts unless it is part of ==, !=, <= or >=. Compound forms such as
            // += still count, and so do <<= and >>=, found by the doubled character before the =.
            int depth = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c is '(' or '[' or '{') depth++;
                else if (c is ')' or ']' or '}') depth--;
                else if (depth == 0 && c == '=' && (i + 1 >= text.Length || text[i + 1] != '=') && (i == 0 || text[i - 1] is not ('=' or '!' or '<' or '>') || (i >= 2 && text[i - 1] is '<' or '>' && text[i - 2] == text[i - 1])))
                    return "assignment";
            }
            // Prefix or postfix ++ and -- also count as assignments, as in "i++;" or "--n;".
            if (Regex.IsMatch(text, @"^(?:\+\+|--)|(?:\+\+|--)\s*;$")) return "assignment";
            // A name directly followed by '(' is a call, for example "play_sound(id, pos);".
            if (word.Length > 0 && Regex.IsMatch(text, @"^[A-Za-z_]\w*\s*\(")) return "call";
            return "source";
        }
    }
}
