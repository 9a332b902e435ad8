/*
 * Synthesises C source for a flying carpet preview from its static vertex data, adding a vertex
 * array and display list named preview_flying_carpet.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Sm64DecompLevelViewer.Services;

internal static class LevelGeneratedGeometry
{
    public static string? FlyingCarpet(string source)
    {
        string clean = LevelSceneLoader.Clean(source);
        Match data = Regex.Match(clean, @"\bflying_carpet_static_vertex_data\s*\[\s*\]\s*=\s*\{([^}]*)\}");
        if (!data.Success) return null;
        var raw = Regex.Matches(data.Groups[1].Value, @"-?\d+").Select(m => int.Parse(m.Value)).ToArray();
        // The data must hold 21 vertices of four values each: x, z, s, t.
        if (raw.Length != 84) return null;
        var display = new StringBuilder("\nstatic const Vtx preview_carpet_vertices[] = {\n");
        for (int i = 0; i < 21; i++)
        {
            // Height is 20·sin of an angle in 65536ths of a turn, e.g. i=4 gives 4096+16384=20480,
            // sin(112.5°)·20 ≈ 18.
            int height = (int)Math.Round(Math.Sin((((i / 3 << 12) + ((i % 3) << 14))) * Math.PI / 32768.0) * 20.0);
            display.AppendLine($"    {{{{{{{raw[i * 4]}, {height}, {raw[i * 4 + 1]}}}, 0, {{{raw[i * 4 + 2]}, {raw[i * 4 + 3]}}}, {{0x00, 0x7f, 0x00, 0xff}}}}}},");
        }
        // Two overlapping 12-vertex loads cover vertices 0–11 and 9–20, each drawn with the same
        // half-model list.
        display.AppendLine("};\nconst Gfx preview_flying_carpet[] = {\n    gsSPDisplayList(dl_flying_carpet_begin),\n    gsSPVertex(preview_carpet_vertices, 12, 0),\n    gsSPDisplayList(dl_flying_carpet_model_half),\n    gsSPVertex(preview_carpet_vertices + 9, 12, 0),\n    gsSPDisplayList(dl_flying_carpet_model_half),\n    gsSPDisplayList(dl_flying_carpet_end),\n    gsSPEndDisplayList(),\n};");
        return source + display;
    }
}
