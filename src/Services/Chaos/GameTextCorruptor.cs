/*
 * Scrambles the text inside _("...") string literals of game text sources using one of five modes.
 * Escape sequences, bracketed tags and everything outside the literals are left as they were.
 * RandomizeGameText finds each _(" opener, collects the quoted pieces up to the closing quote and
 * parenthesis, and passes each piece to CorruptTextString. GetEscapeLength tells both methods how
 * many characters an escape takes, so escapes are skipped whole. All randomness comes from the
 * Random given to the constructor, so a seeded instance gives repeatable output.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Sm64DecompLevelViewer.Services.Chaos
{
    internal sealed class GameTextCorruptor
    {
        /// <summary>
        /// Shared by every mode; each shuffle or symbol pick advances it.
        /// </summary>
        private readonly Random _random;
        public GameTextCorruptor(Random random)
        {
            _random = random;
        }

        /// <summary>
        /// Text outside _(" ... ") is copied unchanged, and textMode is passed through to each
        /// piece.
        /// </summary>
        internal string RandomizeGameText(string content, int textMode)
        {
            int i = 0;
            StringBuilder result = new StringBuilder();

            while (i < content.Length)
            {
                // The opener is taken only when at least one character follows the _(" sequence.
                if (i < content.Length - 3 && content[i] == '_' && content[i + 1] == '(' && content[i + 2] == '"')
                {
                    result.Append("_(\"");
                    i += 3;

                    bool inString = true;
                    StringBuilder currentString = new StringBuilder();

                    while (i < content.Length)
                    {
                        // A closing quote is one not escaped by an odd run of backslashes.
                        if (inString && content[i] == '"' && i + 1 < content.Length && content[i + 1] == ')' && (i - content.AsSpan(0, i).TrimEnd('\\').Length) % 2 == 0)
                        {
                            // The last collected piece is scrambled and the call end written; i
                            // moves past the closing parenthesis.
                            result.Append(CorruptTextString(currentString.ToString(), textMode));
                            result.Append("\")");
                            i += 2;
                            break;
                        }
                        else if (content[i] == '"')
                        {
                            bool escaped = false;
                            int backslashCount = 0;
                            // Counts the backslashes just before the quote: in \" the quote is
                            // escaped, in \\" it is not.
                            for (int k = i - 1; k >= 0 && content[k] == '\\'; k--)
                            {
                                backslashCount++;
                            }
                            if (backslashCount % 2 != 0)
                            {
                                escaped = true;
                            }

                            if (!escaped)
                            {
                                // Leaving a piece scrambles it; an unescaped quote between pieces
                                // starts the next one, as in _("ab" "cd").
                                if (inString)
                                {
                                    result.Append(CorruptTextString(currentString.ToString(), textMode));
                                    currentString.Clear();
                                }

                                inString = !inString;
                                result.Append('"');
                                i++;
                                continue;
                            }
                        }

                        // Characters inside a piece are buffered, and characters between pieces,
                        // such as spaces or newlines, are copied as-is.
                        if (inString)
                        {
                            currentString.Append(content[i]);
                        }
                        else
                        {
                            result.Append(content[i]);
                        }
                        i++;
                    }
                }
                else
                {
                    result.Append(content[i]);
                    i++;
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Returns 0 when index is not a backslash, 1 for a backslash at the end, and 2 for \n, \"
        /// and \\. A keyword escape closed by a backslash takes its full width, so \wait\ gives 6.
        /// Any other escape gives 2.
        /// </summary>
        internal int GetEscapeLength(string str, int index)
        {
            if (str[index] != '\\') return 0;
            if (index + 1 >= str.Length) return 1;
            char nextChar = str[index + 1];
            if (nextChar == 'n' || nextChar == '"' || nextChar == '\\')
            {
                return 2;
            }
            foreach (var keyword in EscapeKeywords)
            {
                string kwTag = keyword + "\\";
                // The keyword comparison is exact and case-sensitive.
                if (index + 1 + kwTag.Length <= str.Length && str.Substring(index + 1, kwTag.Length) == kwTag)
                {
                    return 1 + kwTag.Length;
                }
            }
            return 2; // Fallback
        }

        /// <summary>
        /// The first pass records the positions of letters and digits outside [tags] and escapes.
        /// Every mode except word-shuffle rewrites only those positions. A string with none, or an
        /// unknown textMode, comes back unchanged.
        /// </summary>
        internal string CorruptTextString(string str, int textMode)
        {
            List<int> indices = new List<int>();
            List<char> chars = new List<char>();

            for (int i = 0; i < str.Length; i++)
            {
                char c = str[i];
                if (c == '[')
                {
                    while (i < str.Length && str[i] != ']') i++;
                }
                else if (c == '\\')
                {
                    int escapeLen = GetEscapeLength(str, i);
                    // One less than the escape length, because the for loop adds one.
                    i += escapeLen - 1;
                }
                else if (char.IsLetterOrDigit(c))
                {
                    indices.Add(i);
                    chars.Add(c);
                }
            }

            if (indices.Count == 0) return str;

            char[] result = str.ToCharArray();

            switch (textMode)
            {
                case 0: // Shuffled letters
                    // A Fisher–Yates shuffle of the characters, written back into the same slots.
                    // In "Hi, Yo" the letters H, i, Y and o swap among four positions while the
                    // comma and space stay put.
                    int count = chars.Count;
                    while (count > 1)
                    {
                        count--;
                        int k = _random.Next(count + 1);
                        char t = chars[k];
                        chars[k] = chars[count];
                        chars[count] = t;
                    }
                    for (int idx = 0; idx < indices.Count; idx++)
                    {
                        result[indices[idx]] = chars[idx];
                    }
                    break;
                case 1: // Word-shuffle
                    // Words are runs of letters and digits, ended by any other character, a tag or
                    // an escape. Since shuffled words can differ in length, the result is rebuilt
                    // in a StringBuilder instead of the fixed-length array.
                    List<string> words = new List<string>();
                    int currentWordStart = -1;
                    for (int i = 0; i < str.Length; i++)
                    {
                        // A word cut off by a tag or escape is recorded before that marker is
                        // skipped.
                        if ((str[i] == '[' || str[i] == '\\') && currentWordStart != -1) words.Add(str.Substring(currentWordStart, i - currentWordStart));
                        if (str[i] == '[') { currentWordStart = -1; while (i < str.Length && str[i] != ']') i++; }
                        else if (str[i] == '\\')
                        {
                            currentWordStart = -1;
                            int escLen = GetEscapeLength(str, i);
                            i += escLen - 1;
                        }
                        else if (char.IsLetterOrDigit(str[i])) { if (currentWordStart == -1) currentWordStart = i; }
                        else if (currentWordStart != -1)
                        {
                            words.Add(str.Substring(currentWordStart, i - currentWordStart));
                            currentWordStart = -1;
                        }
                    }
                    if (currentWordStart != -1) words.Add(str.Substring(currentWordStart, str.Length - currentWordStart));

                    if (words.Count > 1)
                    {
                        int wCount = words.Count;
                        while (wCount > 1)
                        {
                            wCount--;
                            int k = _random.Next(wCount + 1);
                            string t = words[k];
                            words[k] = words[wCount];
                            words[wCount] = t;
                        }
                    }

                    StringBuilder newStr = new StringBuilder();
                    int wordIdx = 0;
                    currentWordStart = -1;
                    for (int i = 0; i < str.Length; i++)
                    {
                        // Tags are copied verbatim, closing bracket included.
                        if (str[i] == '[') { currentWordStart = -1; while (i < str.Length && str[i] != ']') newStr.Append(str[i++]); if (i < str.Length) newStr.Append(str[i]); }
                        else if (str[i] == '\\')
                        {
                            currentWordStart = -1;
                            int escLen = GetEscapeLength(str, i);
                            for (int k = 0; k < escLen; k++) newStr.Append(str[i + k]);
                            i += escLen - 1;
                        }
                        else if (char.IsLetterOrDigit(str[i]))
                        {
                            // Only the first character of each original word emits the next
                            // shuffled word; the remaining letters of that word are dropped.
                            if (currentWordStart == -1) { currentWordStart = i; if (wordIdx < words.Count) newStr.Append(words[wordIdx++]); }
                        }
                        else { currentWordStart = -1; newStr.Append(str[i]); }
                    }
                    return newStr.ToString();
                case 2: // Leet speak
                    // Case-insensitive map of eight letters to digits; other letters and digits
                    // stay.
                    foreach (int idx in indices)
                    {
                        switch (char.ToUpper(result[idx]))
                        {
                            case 'E': result[idx] = '3'; break;
                            case 'A': result[idx] = '4'; break;
                            case 'T': result[idx] = '7'; break;
                            case 'O': result[idx] = '0'; break;
                            case 'I': result[idx] = '1'; break;
                            case 'S': result[idx] = '5'; break;
                            case 'G': result[idx] = '9'; break;
                            case 'B': result[idx] = '8'; break;
                        }
                    }
                    break;
                case 3: // Symbols
                    // Each position gets an independent random pick, which may itself be a letter
                    // or digit.
                    char[] symbols = new char[] { '?', '!', '.', ',', '-', '\'', '(', ')', '~', 'A', 'B', '0', '1', '2' };
                    foreach (int idx in indices)
                    {
                        result[idx] = symbols[_random.Next(symbols.Length)];
                    }
                    break;
                case 4: // AlTeRnAtE CaSe
                    bool upper = true;
                    // The upper/lower toggle runs across the whole string, not per word. Fullwidth
                    // uppercase characters do not flip it.
                    for (int i = 0; i < indices.Count; i++)
                    {
                        int idx = indices[i];
                        char c = result[idx];
                        if (c >= 0xFF21 && c <= 0xFF3A)
                        {
                            result[idx] = c; // Preserve fullwidth uppercase letters
                        }
                        else
                        {
                            result[idx] = upper ? char.ToUpper(c) : char.ToLower(c);
                            upper = !upper;
                        }
                    }
                    break;
            }
            return new string(result);
        }

        /// <summary>
        /// Names that appear between backslashes as multi-character escapes in game text.
        /// </summary>
        private static readonly string[] EscapeKeywords = new[] { "wait", "this", "world", "You", "Power", "I", "keep", "all", "col" };
    }
}
