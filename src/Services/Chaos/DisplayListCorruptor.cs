using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Sm64DecompLevelViewer.Services.Chaos;

/// <summary>
/// Randomizes display-list commands and vertex attributes in level and actor C sources.
/// </summary>
internal sealed class DisplayListCorruptor
{
    private readonly Random _random;

    private static readonly string[] CombineModes =
    {
        "G_CC_SHADE", "G_CC_PRIMITIVE", "G_CC_DECALRGB", "G_CC_DECALRGBA", "G_CC_MODULATERGB",
        "G_CC_MODULATERGBA", "G_CC_FADE", "G_CC_FADEA"
    };

    public DisplayListCorruptor(Random random) { _random = random; }

    /// <summary>
    /// The intensity is a per-match chance, 100 giving 20 percent. Modes: 0 reverses triangle
    /// winding, 1 turns triangles into no-ops, 2 swaps combine modes, 3 turns geometry-mode sets
    /// into clears and back, 4 rescales texture coordinates in gsSPTexture, 5 randomizes vertex
    /// colours and normals, 6 shifts vertex texture coordinates, 7 randomizes light colours, 8
    /// randomizes environment and primitive colours, 9 swaps the targets of display-list calls
    /// made in the file, 10 ends display lists early at a triangle, 11 switches texture filtering
    /// to point sampling and 12 swaps back and front face culling. Mode 13 is the moderate
    /// faceless patch, which runs once after all files, so this file is left as it is.
    /// </summary>
    internal void CorruptDisplayListFile(string filePath, double intensity, int dlMode)
    {
        if (dlMode == 13) return;
        try
        {
            string backupPath = filePath + ".bak";
            if (!File.Exists(backupPath)) File.Copy(filePath, backupPath);

            string content = File.ReadAllText(filePath);
            double rate = intensity / 500.0;
            bool Hit() => _random.NextDouble() < rate;
            string Edit(string pattern, MatchEvaluator edit) => Regex.Replace(content, pattern, m => Hit() ? edit(m) : m.Value);
            string Byte() => _random.Next(256).ToString();

            switch (dlMode)
            {
                case 0:
                    content = Edit(@"\b(gsSP1Triangle|gsSP2Triangles)\(([^()]*)\)", m =>
                    {
                        var a = m.Groups[2].Value.Split(',').Select(s => s.Trim()).ToArray();
                        if (a.Length == 4) return $"{m.Groups[1].Value}({a[0]}, {a[2]}, {a[1]}, {a[3]})";
                        if (a.Length == 8) return $"{m.Groups[1].Value}({a[0]}, {a[2]}, {a[1]}, {a[3]}, {a[4]}, {a[6]}, {a[5]}, {a[7]})";
                        return m.Value;
                    });
                    break;
                case 1:
                    content = Edit(@"\bgsSP(?:1Triangle|2Triangles)\([^()]*\)", _ => "gsDPNoOp()");
                    break;
                case 2:
                    content = Edit(@"\bgsDPSetCombineMode\([^()]*\)", _ =>
                    {
                        string mode = CombineModes[_random.Next(CombineModes.Length)];
                        return $"gsDPSetCombineMode({mode}, {mode})";
                    });
                    break;
                case 3:
                    content = Edit(@"\bgsSP(Set|Clear)GeometryMode\(", m => m.Groups[1].Value == "Set" ? "gsSPClearGeometryMode(" : "gsSPSetGeometryMode(");
                    break;
                case 4:
                    content = Edit(@"\bgsSPTexture\(\s*([^,()]+),\s*([^,()]+),", _ => $"gsSPTexture(0x{_random.Next(0x10000):X4}, 0x{_random.Next(0x10000):X4},");
                    break;
                case 5:
                    content = Edit(@"(\{\{\{[^{}]*\}[^{}]*\{[^{}]*\},\s*)\{\s*[^{}]*\}", m => $"{m.Groups[1].Value}{{0x{_random.Next(256):x2}, 0x{_random.Next(256):x2}, 0x{_random.Next(256):x2}, 0xff}}");
                    break;
                case 6:
                    content = Edit(@"(\{\{\{[^{}]*\}[^{}]*)\{\s*(-?\d+)\s*,\s*(-?\d+)\s*\}", m =>
                        $"{m.Groups[1].Value}{{{Math.Clamp(int.Parse(m.Groups[2].Value) + _random.Next(-1024, 1025), -32768, 32767)}, {Math.Clamp(int.Parse(m.Groups[3].Value) + _random.Next(-1024, 1025), -32768, 32767)}}}");
                    break;
                case 7:
                    content = Edit(@"\bgdSPDefLights1\(([^()]*)\)", m =>
                    {
                        var a = m.Groups[1].Value.Split(',').Select(s => s.Trim()).ToArray();
                        // Ambient and diffuse colours are the first six values; the light
                        // direction is kept.
                        for (int i = 0; i < Math.Min(6, a.Length); i++) a[i] = "0x" + _random.Next(256).ToString("x2");
                        return $"gdSPDefLights1({string.Join(", ", a)})";
                    });
                    break;
                case 8:
                    content = Edit(@"\bgsDPSetEnvColor\([^()]*\)", _ => $"gsDPSetEnvColor({Byte()}, {Byte()}, {Byte()}, 255)");
                    content = Edit(@"\bgsDPSetPrimColor\(\s*([^,()]+),\s*([^,()]+),[^()]*\)", m => $"gsDPSetPrimColor({m.Groups[1].Value}, {m.Groups[2].Value}, {Byte()}, {Byte()}, {Byte()}, 255)");
                    break;
                case 9:
                    // A call takes only a target named at or above it, so the target is declared
                    // where it is used.
                    var targets = new List<string>();
                    content = Regex.Replace(content, @"\bgsSPDisplayList\(\s*(\w+)\s*\)", m =>
                    {
                        if (!targets.Contains(m.Groups[1].Value)) targets.Add(m.Groups[1].Value);
                        return Hit() ? $"gsSPDisplayList({targets[_random.Next(targets.Count)]})" : m.Value;
                    });
                    break;
                case 10:
                    content = Edit(@"\bgsSP(?:1Triangle|2Triangles)\([^()]*\)", _ => "gsSPEndDisplayList()");
                    break;
                case 11:
                    content = Edit(@"\bgsDPSetTextureFilter\(\s*\w+\s*\)", _ => "gsDPSetTextureFilter(G_TF_POINT)");
                    break;
                case 12:
                    content = Edit(@"\bG_CULL_(BACK|FRONT)\b", m => m.Groups[1].Value == "BACK" ? "G_CULL_FRONT" : "G_CULL_BACK");
                    break;
            }

            File.WriteAllText(filePath, content);
        }
        catch (Exception ex)
        {
            throw new IOException($"Error corrupting display list file {filePath}: {ex.Message}", ex);
        }
    }
}
