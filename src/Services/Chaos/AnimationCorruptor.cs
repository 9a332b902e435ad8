/*
 * Randomly alters the numbers in the first animation values array of a C source file and writes
 * them back as hex. CorruptAnimationFile keeps a one-time .bak copy and parses the array entries
 * to 16-bit values. It then changes a share of them, set by intensity, using one of eight modes,
 * and splices the reformatted array in place of the old one. The Random given to the constructor
 * is shared across calls, so a seeded instance and the same call order give the same result.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Sm64DecompLevelViewer.Services.Chaos
{
    internal sealed class AnimationCorruptor
    {
        private readonly Random _random;

        public AnimationCorruptor(Random random)
        {
            _random = random;
        }

        /// <summary>
        /// Any failure, such as a missing file or a failed write, is rethrown as an IOException
        /// naming the path. A file without a matching array is left unchanged apart from the
        /// backup.
        /// </summary>
        internal void CorruptAnimationFile(string filePath, double intensity, int animMode)
        {
            try
            {
                string backupPath = filePath + ".bak";
                if (!File.Exists(backupPath))
                {
                    File.Copy(filePath, backupPath);
                }

                string content = File.ReadAllText(filePath);

                var valuesRegex = new Regex(@"(static const s16 anim_[a-zA-Z0-9_]+_values\[\]\s*=\s*\{)([\s\S]*?)(\};)");
                Match match = valuesRegex.Match(content);
                if (!match.Success)
                    return;

                string header = match.Groups[1].Value;
                string valuesText = match.Groups[2].Value;
                string footer = match.Groups[3].Value;

                // Entries that fail to parse are skipped, so they do not appear in the rewritten
                // array.
                string[] valueParts = valuesText.Split(',');
                var parsedValues = new List<short>();

                foreach (string part in valueParts)
                {
                    string trimmed = part.Trim();
                    if (string.IsNullOrEmpty(trimmed)) continue;

                    short val = 0;
                    try
                    {
                        if (trimmed.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                        {
                            // Hex literals are read as int and then cast; 0xFFFF reads as 65535,
                            // which becomes -1 as a short under the default unchecked conversion.
                            val = (short)Convert.ToInt32(trimmed, 16);
                        }
                        else if (trimmed.StartsWith("-0x", StringComparison.OrdinalIgnoreCase))
                        {
                            val = (short)(-1 * Convert.ToInt32(trimmed.Substring(1), 16));
                        }
                        else
                        {
                            val = short.Parse(trimmed);
                        }
                    }
                    catch { continue; }
                    parsedValues.Add(val);
                }

                if (parsedValues.Count == 0) return;

                // Example: 800 values at intensity 100 give 800 × 0.2 × 0.1 = 16 changes, and
                // small arrays or low intensities still get at least one. Indices are drawn with
                // replacement, so one value can change more than once.
                double fraction = intensity / 500.0;
                int modCount = (int)(parsedValues.Count * fraction * 0.1);
                if (modCount <= 0) modCount = 1;

                // An animMode outside 0 to 7 changes nothing, but the array is still rewritten in
                // the normalized hex layout.
                switch (animMode)
                {
                    case 0:
                        for (int i = 0; i < modCount; i++)
                        {
                            int idx = _random.Next(0, parsedValues.Count);
                            // The sum is cast without clamping, so it can wrap past the 16-bit
                            // range.
                            parsedValues[idx] = (short)(parsedValues[idx] + _random.Next(-300, 301));
                        }
                        break;
                    case 1:
                        // One scale from 1.5 to 4.5 serves the whole call, and the clamp keeps
                        // each product in range before the cast.
                        double scale = 1.5 + (_random.NextDouble() * 3.0);
                        for (int i = 0; i < modCount; i++)
                        {
                            int idx = _random.Next(0, parsedValues.Count);
                            parsedValues[idx] = (short)Math.Clamp(parsedValues[idx] * scale, -32768, 32767);
                        }
                        break;
                    case 2:
                        for (int i = 0; i < modCount; i++)
                        {
                            int idx = _random.Next(0, parsedValues.Count);
                            // Negating -32768 gives 32768 as an int, which casts back to -32768.
                            parsedValues[idx] = (short)(-parsedValues[idx]);
                        }
                        break;
                    case 3:
                        // Copies the value at a random start over a run of 2 to 5 entries, cut
                        // short at the end of the array.
                        int repeatWidth = _random.Next(2, 6);
                        for (int i = 0; i < modCount; i++)
                        {
                            int startIdx = _random.Next(0, Math.Max(1, parsedValues.Count - repeatWidth));
                            short val = parsedValues[startIdx];
                            for (int j = 0; j < repeatWidth && startIdx + j < parsedValues.Count; j++)
                            {
                                parsedValues[startIdx + j] = val;
                            }
                        }
                        break;
                    case 4:
                        for (int i = 0; i < modCount; i++)
                        {
                            int idx = _random.Next(0, parsedValues.Count);
                            parsedValues[idx] = (short)0;
                        }
                        break;
                    case 5:
                        for (int i = 0; i < modCount; i++)
                        {
                            int idx = _random.Next(0, parsedValues.Count);
                            parsedValues[idx] = _random.NextDouble() < 0.5 ? (short)-32768 : (short)32767;
                        }
                        break;
                    case 6:
                        for (int i = 0; i < modCount; i++)
                        {
                            int idx1 = _random.Next(0, parsedValues.Count);
                            int idx2 = _random.Next(0, parsedValues.Count);
                            short temp = parsedValues[idx1];
                            parsedValues[idx1] = parsedValues[idx2];
                            parsedValues[idx2] = temp;
                        }
                        break;
                    case 7:
                        for (int i = 0; i < modCount; i++)
                        {
                            int idx = _random.Next(0, parsedValues.Count);
                            // Only values with a magnitude above 1000 get noise, so small values
                            // stay as they are.
                            if (Math.Abs((int)parsedValues[idx]) > 1000)
                            {
                                int noise = _random.Next(-4000, 4001);
                                parsedValues[idx] = (short)Math.Clamp(parsedValues[idx] + noise, -32768, 32767);
                            }
                        }
                        break;
                }

                // Writes eight values per indented line, each as the four-digit hex of its
                // unsigned bit pattern, so -1 becomes 0xFFFF, which the parser above reads back as
                // the same short.
                var newValuesBuilder = new StringBuilder();
                newValuesBuilder.AppendLine();
                for (int i = 0; i < parsedValues.Count; i++)
                {
                    if (i % 8 == 0) newValuesBuilder.Append("    ");
                    ushort uval = (ushort)parsedValues[i];
                    newValuesBuilder.Append($"0x{uval:X4}");
                    if (i < parsedValues.Count - 1) newValuesBuilder.Append(", ");
                    if (i % 8 == 7 && i < parsedValues.Count - 1) newValuesBuilder.AppendLine();
                }
                newValuesBuilder.AppendLine();
                newValuesBuilder.Append("    ");

                string replacement = header + newValuesBuilder.ToString() + footer;
                // Only the matched array is replaced; the text before and after it is kept.
                string newContent = content.Remove(match.Index, match.Length).Insert(match.Index, replacement);

                File.WriteAllText(filePath, newContent);
            }
            catch (Exception ex)
            {
                throw new IOException($"Error corrupting animation {filePath}: {ex.Message}", ex);
            }
        }
    }
}
