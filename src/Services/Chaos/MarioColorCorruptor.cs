/*
 * Recolours Mario light definitions in a C source file in two regex passes. The first pass
 * rebuilds gdSPDefLights1 calls. The second pass rewrites the brace triples inside Light_t or
 * Lights1 initialisers. targetArea picks definitions by a substring of their lowercased name.
 * marioColorsMode picks negate (1), channel rotation (2), random saturated primaries (3) or random
 * colours (any other value). A .bak copy is made before reading, the file is written back only if
 * some definition matched, and any failure is rethrown as an IOException that wraps the cause.
 */
namespace Sm64DecompLevelViewer.Services.Chaos;

using System;
using System.Text.RegularExpressions;
using System.Linq;
using System.IO;

/// <summary>Rewrites matching Mario color light blocks in C sources.</summary>
internal sealed class MarioColorCorruptor
{
    private readonly Random _random;

    public MarioColorCorruptor(Random random)
    {
        _random = random;
    }

    internal void CorruptMarioColorsFile(string filePath, int targetArea, int marioColorsMode)
    {
        try
        {
            // The backup is created only when none exists, so repeated runs keep the copy taken
            // before the first run.
            string backup = filePath + ".bak";
            if (!File.Exists(backup))
                File.Copy(filePath, backup);

            string content = File.ReadAllText(filePath);
            // Set from inside both replacement lambdas when any definition matches.
            bool modified = false;

            // 1. Lights1 pattern
            var lightsRegex = new Regex(@"(static\s+const\s+)?(Lights1)\s+(\w+)\s*=\s*gdSPDefLights1\s*\(\s*([0-9a-fA-FxX\s,\-\+]+)\s*\)\s*;", RegexOptions.Singleline);
            
            // 2. Light_t/Lights1 struct Initializer
            var initializerRegex = new Regex(@"(static\s+const\s+)?(Light_t|Lights1)\s+(\w+)\s*=\s*\{([^{}]*\{[^{}]*\}[^{}]*)*\};", RegexOptions.Singleline);

            // Groups: 1 is the optional "static const", 2 is the type, 3 is the name and 4 is the
            // raw argument list.
            string updatedContent = lightsRegex.Replace(content, (Match m) =>
            {
                string objName = m.Groups[3].Value.ToLower();
                var valuesStrings = m.Groups[4].Value.Split(',').Select(a => a.Trim()).ToArray();
                // A call with fewer than six arguments has no complete ambient and diffuse triple
                // and is kept verbatim.
                if (valuesStrings.Length < 6) return m.Value;

                bool matches = false;
                // Case 0 matches every definition, and 1–6 match by name substring, so
                // "mario_red_lights" matches 1; any other targetArea matches nothing and leaves
                // the file unwritten.
                switch (targetArea)
                {
                    case 0: matches = true; break;
                    case 1: if (objName.Contains("red")) matches = true; break;
                    case 2: if (objName.Contains("blue")) matches = true; break;
                    case 3: if (objName.Contains("white")) matches = true; break;
                    case 4: if (objName.Contains("brown")) matches = true; break;
                    case 5: if (objName.Contains("skin")) matches = true; break;
                    case 6: if (objName.Contains("yellow")) matches = true; break;
                }

                if (!matches) return m.Value;
                modified = true;

                int oldAmbR = 0, oldAmbG = 0, oldAmbB = 0;
                int oldColR = 0, oldColG = 0, oldColB = 0;
                int newAmbR = 0, newAmbG = 0, newAmbB = 0;
                int newColR = 0, newColG = 0, newColB = 0;

                if (marioColorsMode == 1)
                {
                    // Negate
                    oldAmbR = ChaosNumbers.ParseIntHexSafe(valuesStrings[0]); oldAmbG = ChaosNumbers.ParseIntHexSafe(valuesStrings[1]); oldAmbB = ChaosNumbers.ParseIntHexSafe(valuesStrings[2]);
                    oldColR = ChaosNumbers.ParseIntHexSafe(valuesStrings[3]); oldColG = ChaosNumbers.ParseIntHexSafe(valuesStrings[4]); oldColB = ChaosNumbers.ParseIntHexSafe(valuesStrings[5]);

                    newAmbR = 255 - oldAmbR; newAmbG = 255 - oldAmbG; newAmbB = 255 - oldAmbB;
                    newColR = 255 - oldColR; newColG = 255 - oldColG; newColB = 255 - oldColB;
                }
                else if (marioColorsMode == 2)
                {
                    // Rotate color channels
                    oldAmbR = ChaosNumbers.ParseIntHexSafe(valuesStrings[1]); oldAmbG = ChaosNumbers.ParseIntHexSafe(valuesStrings[2]); oldAmbB = ChaosNumbers.ParseIntHexSafe(valuesStrings[0]);
                    oldColR = ChaosNumbers.ParseIntHexSafe(valuesStrings[4]); oldColG = ChaosNumbers.ParseIntHexSafe(valuesStrings[5]); oldColB = ChaosNumbers.ParseIntHexSafe(valuesStrings[3]);

                    newAmbR = oldAmbR; newAmbG = oldAmbG; newAmbB = oldAmbB;
                    newColR = oldColR; newColG = oldColG; newColB = oldColB;
                }
                else if (marioColorsMode == 3)
                {
                    // Max saturate
                    newColR = _random.Next(0, 2) * 255;
                    newColG = _random.Next(0, 2) * 255;
                    newColB = _random.Next(0, 2) * 255;
                    if (newColR == 0 && newColG == 0 && newColB == 0) newColR = 255;

                    newAmbR = newColG; newAmbG = newColB; newAmbB = newColR;
                }
                else
                {
                    // Random colors
                    newColR = _random.Next(0, 256);
                    newColG = _random.Next(0, 256);
                    newColB = _random.Next(0, 256);
                    newAmbR = newColR / 2; newAmbG = newColG / 2; newAmbB = newColB / 2;
                }

                // Arguments after the sixth are kept as written and appended after the new
                // colours.
                string remainingExtra = string.Join(", ", valuesStrings.Skip(6));
                if (!string.IsNullOrEmpty(remainingExtra)) remainingExtra = ", " + remainingExtra;

                // Rebuilds the call on several lines, keeping the qualifier, type and name and
                // printing each colour as two hex digits.
                return $"{m.Groups[1].Value}{m.Groups[2].Value} {m.Groups[3].Value} = gdSPDefLights1(\n    0x{newAmbR:X2}, 0x{newAmbG:X2}, 0x{newAmbB:X2},\n    0x{newColR:X2}, 0x{newColG:X2}, 0x{newColB:X2}{remainingExtra}\n);";
            });

            // Runs on the first pass's output; rebuilt gdSPDefLights1 calls have no "= {" and are
            // not matched again.
            updatedContent = initializerRegex.Replace(updatedContent, (Match m) =>
            {
                string objName = m.Groups[3].Value.ToLower();
                // The whole match, including the declaration, is what the brace-triple replacement
                // below rewrites.
                string innerBlock = m.Value;

                bool matches = false;
                switch (targetArea)
                {
                    case 0: matches = true; break;
                    case 1: if (objName.Contains("red")) matches = true; break;
                    case 2: if (objName.Contains("blue")) matches = true; break;
                    case 3: if (objName.Contains("white")) matches = true; break;
                    case 4: if (objName.Contains("brown")) matches = true; break;
                    case 5: if (objName.Contains("skin")) matches = true; break;
                    case 6: if (objName.Contains("yellow")) matches = true; break;
                }

                if (!matches) return m.Value;
                modified = true;

                byte rv = 0, gv = 0, bv = 0;
                byte ambR = 0, ambG = 0, ambB = 0;

                // Negate and rotate take their input only from the first {r, g, b} triple in the
                // block; a block with no triple is left as is.
                if (marioColorsMode == 1)
                {
                    var hexRegex = new Regex(@"\{\s*(0x[0-9a-fA-F]+|\d+)\s*,\s*(0x[0-9a-fA-F]+|\d+)\s*,\s*(0x[0-9a-fA-F]+|\d+)\s*\}");
                    var matchesList = hexRegex.Matches(innerBlock);
                    if (matchesList.Count >= 1)
                    {
                        int rv1 = ChaosNumbers.ParseIntHexSafe(matchesList[0].Groups[1].Value), gv1 = ChaosNumbers.ParseIntHexSafe(matchesList[0].Groups[2].Value), bv1 = ChaosNumbers.ParseIntHexSafe(matchesList[0].Groups[3].Value);
                        rv = (byte)(255 - rv1); gv = (byte)(255 - gv1); bv = (byte)(255 - bv1);
                        // Here ambient is a quarter of the new colour, unlike the half used in the
                        // first pass: 0xC8 gives 0x32.
                        ambR = (byte)(rv / 4); ambG = (byte)(gv / 4); ambB = (byte)(bv / 4);
                    }
                    else return m.Value;
                }
                else if (marioColorsMode == 2)
                {
                    var hexRegex = new Regex(@"\{\s*(0x[0-9a-fA-F]+|\d+)\s*,\s*(0x[0-9a-fA-F]+|\d+)\s*,\s*(0x[0-9a-fA-F]+|\d+)\s*\}");
                    var matchesList = hexRegex.Matches(innerBlock);
                    if (matchesList.Count >= 1)
                    {
                        int ar = ChaosNumbers.ParseIntHexSafe(matchesList[0].Groups[1].Value), ag = ChaosNumbers.ParseIntHexSafe(matchesList[0].Groups[2].Value), ab = ChaosNumbers.ParseIntHexSafe(matchesList[0].Groups[3].Value);
                        // Rotation example: (10, 20, 30) becomes colour (20, 30, 10) and ambient
                        // (5, 7, 2).
                        rv = (byte)(ag); gv = (byte)(ab); bv = (byte)(ar);
                        ambR = (byte)(rv / 4); ambG = (byte)(gv / 4); ambB = (byte)(bv / 4);
                    }
                    else return m.Value;
                }
                else if (marioColorsMode == 3)
                {
                    // Same saturated-primary rule as the first pass, with the all-black case
                    // forced to red and ambient as the rotated colour.
                    rv = (byte)(_random.Next(0, 2) * 255); gv = (byte)(_random.Next(0, 2) * 255); bv = (byte)(_random.Next(0, 2) * 255);
                    if (rv == 0 && gv == 0 && bv == 0) rv = 255;

                    ambR = gv; ambG = bv; ambB = rv;
                }
                else
                {
                    rv = (byte)_random.Next(0, 256); gv = (byte)_random.Next(0, 256); bv = (byte)_random.Next(0, 256);
                    ambR = (byte)(rv / 4); ambG = (byte)(gv / 4); ambB = (byte)(bv / 4);
                }

                // Every triple in the block is replaced. The counter is local to this block, so
                // the first two triples get the main colour and the third and later ones get the
                // ambient colour.
                var replaceHexRegex = new Regex(@"\{\s*(0x[0-9a-fA-F]+|\d+)\s*,\s*(0x[0-9a-fA-F]+|\d+)\s*,\s*(0x[0-9a-fA-F]+|\d+)\s*\}");
                int matchCount = 0;
                return replaceHexRegex.Replace(innerBlock, (Match cm) =>
                {
                    matchCount++;
                    if (matchCount <= 2)
                    {
                        return $"{{ 0x{rv:X2}, 0x{gv:X2}, 0x{bv:X2} }}";
                    }
                    else
                    {
                        return $"{{ 0x{ambR:X2}, 0x{ambG:X2}, 0x{ambB:X2} }}";
                    }
                });
            });

            // An unmatched file keeps its bytes and timestamp.
            if (modified)
                File.WriteAllText(filePath, updatedContent);
        }
        catch (Exception ex)
        {
            throw new System.IO.IOException($"Error corrupting Mario colors in {filePath}: {ex.Message}", ex);
        }
    }
}
