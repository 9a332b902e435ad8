/*
 * Builds a separate "water" mesh of moving-texture surfaces for one level area by scanning the
 * decomp's C sources with regular expressions. Build first turns each MovtexQuadCollection entry
 * whose id matches a collision water box into a flat quad at that box's height. It then adds
 * triangle-based moving textures from the MovtexObject tables in moving_texture.c. That second
 * pass is filtered either by the area's GEO_ASM renderers or by one named vertex table. Every
 * triangle goes through the local AddTriangle, which also finds an image file for its texture.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Sm64DecompLevelViewer.Models;

namespace Sm64DecompLevelViewer.Services;

public static class LevelWaterBuilder
{
    /// <summary>
    /// Trims the text, then parses it as hex when it starts with 0x and as decimal otherwise, so
    /// "0x1F" gives 31; other text throws FormatException or OverflowException, which only Resolve
    /// catches.
    /// </summary>
    private static int Number(string text) => text.Trim().StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? Convert.ToInt32(text.Trim()[2..], 16) : int.Parse(text.Trim());

    /// <summary>
    /// Maps each #define whose name starts with MOVTEX to the raw rest of its line, read after
    /// LevelSceneLoader.Clean; a missing file gives an empty map, and a name defined twice makes
    /// ToDictionary throw.
    /// </summary>
    private static Dictionary<string, string> ReadDefinitions(string path) =>
        !File.Exists(path) ? [] :
        Regex.Matches(LevelSceneLoader.Clean(File.ReadAllText(path)), @"(?m)^\s*#define\s+(MOVTEX\w+)\s+([^\r\n]+)")
            .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
    /// <summary>
    /// Evaluates a small subset of C constant expressions and returns null for anything it cannot
    /// read; visiting holds the macro names currently being expanded.
    /// </summary>
    private static int? Resolve(string expression, Dictionary<string, string> definitions, HashSet<string>? visiting = null)
    {
        visiting ??= [];
        // Stripping every parenthesis flattens grouping, so "(1 << 4) | 2" becomes "1 << 4 | 2";
        // splitting on '|' before '<<' then gives 16 | 2 = 18.
        expression = expression.Trim().Replace("(", "").Replace(")", "");
        if (expression.Contains('|')) { int bits = 0; foreach (var a in expression.Split('|')) { if (Resolve(a, definitions, visiting) is not { } v) return null; bits |= v; } return bits; }
        if (expression.Contains("<<"))
        {
            var a = expression.Split("<<");
            // Only a single shift with a count from 0 to 31 is accepted, so "1 << 8" is 256 but "a
            // << b << c" gives null.
            return a.Length != 2 || Resolve(a[0], definitions, visiting) is not { } l || Resolve(a[1], definitions, visiting) is not { } c || c is < 0 or >= 32 ? null : l << c;
        }
        if (definitions.TryGetValue(expression, out var value))
        {
            // A name already on the expansion path means a cycle, such as A defined as B and B as
            // A, so the result is null instead of endless recursion.
            if (!visiting.Add(expression)) return null;
            var resolved = Resolve(value, definitions, visiting);
            // Removing the name after expanding it lets the same macro appear again in a sibling
            // branch such as "X | X".
            visiting.Remove(expression);
            return resolved;
        }
        try { return Number(expression); } catch (FormatException) { return null; } catch (OverflowException) { return null; }
    }
    /// <summary>
    /// movingVertices, when given, limits the second pass to the Movtex table of that name and
    /// skips the renderer check; generatedSource is appended to both scanned texts.
    /// </summary>
    public static VisualMesh Build(string projectRoot, VisualMesh scene, CollisionMesh collision, string? movingVertices = null, string? generatedSource = null)
    {
        var mesh = new VisualMesh { LevelName = "water" };
        if (scene.LevelDirectory is null) return mesh;
        string areaDirectory = Path.Combine(scene.LevelDirectory, "areas", scene.AreaIndex.ToString());
        var sourceFiles = Directory.GetFiles(areaDirectory, "*movtext*.c", SearchOption.AllDirectories).ToList();
        string sceneMovtext = Path.Combine(scene.LevelDirectory, "movtext.inc.c");
        if (File.Exists(sceneMovtext)) sourceFiles.Add(sceneMovtext);
        // areaSource covers only this area's movtext files plus the level's movtext.inc.c and
        // supplies quad collections; levelSource covers every movtext file in the level and is
        // used to look up Movtex tables and Gfx lists by name.
        string areaSource = LevelSceneLoader.Clean(string.Join("\n", sourceFiles.Select(File.ReadAllText)) + "\n" + generatedSource), levelSource = LevelSceneLoader.Clean(string.Join("\n", Directory.GetFiles(scene.LevelDirectory, "*movtext*.c", SearchOption.AllDirectories).Select(File.ReadAllText)) + "\n" + generatedSource);
        // A Movtex array name that appears twice makes ToDictionary throw.
        var movingTables = Regex.Matches(levelSource, @"(?:static\s+)?(?:const\s+)?Movtex\s+(\w+)\s*\[\s*\]\s*=\s*\{([\s\S]*?)\};").ToDictionary(match => match.Groups[1].Value, match => match.Groups[2].Value);
        // Ids already drawn, so a box listed more than once produces one quad.
        var generatedBoxes = new HashSet<int>();
        foreach (Match table in Regex.Matches(areaSource, @"MovtexQuadCollection\s+\w+\s*\[\s*\]\s*=\s*\{([\s\S]*?)\};"))
            foreach (Match entry in Regex.Matches(table.Groups[1].Value, @"\{\s*(\d+)\s*,\s*(\w+)\s*\}"))
            {
                int id = Number(entry.Groups[1].Value);
                if (collision.WaterBoxes.FirstOrDefault(box => box.Id == id) is not { } box || !movingTables.TryGetValue(entry.Groups[2].Value, out string? commands)) continue;
                var tiles = Regex.Matches(commands, @"MOV_TEX_4_BOX_TRIS\(\s*(-?\d+)\s*,\s*(-?\d+)\s*\)");
                // The Add runs only after the count check, so a malformed first entry does not
                // block a later valid entry for the same id.
                if (tiles.Count != 4 || !generatedBoxes.Add(id)) continue;
                string texture = Regex.Match(commands, @"MOV_TEX_DEFINE\(\s*(\w+)").Groups[1].Value;
                var alpha = Regex.Match(commands, @"MOV_TEX_ALPHA\(\s*(0x[\da-fA-F]+|\d+)");
                // MOV_TEX_ALPHA(0x96) gives 150/255 ≈ 0.59; without an alpha command, 0.6 is used.
                float opacity = alpha.Success ? Number(alpha.Groups[1].Value) / 255f : .6f;
                int start = mesh.Vertices.Count;
                // Each corner sits at the box's Y, and its texture coordinates are world x and z
                // divided by 4 with integer division, so x = -1638 gives -409.
                for (int i = 0; i < 4; i++) { int x = Number(tiles[i].Groups[1].Value), z = Number(tiles[i].Groups[2].Value); mesh.Vertices.Add(new ModelVertex(x, box.Y, z, x / 4, z / 4, 0, 127, 0, 255)); }
                // Fans the quad as 0-1-2 and 0-2-3, which follows the corners in the order they
                // are listed.
                AddTriangle(start, start + 1, start + 2, texture, opacity); AddTriangle(start, start + 2, start + 3, texture, opacity);
            }

        var definitionPath = Path.Combine(projectRoot, "src", "game", "moving_texture.c");
        var visualDefinitions = ReadDefinitions(Path.Combine(projectRoot, "src", "game", "moving_texture.h"));
        string geo = Path.Combine(areaDirectory, "geo.inc.c");
        // Pairs each resolved MOVTEX id with the renderer GEO_ASM names; the id is null when it
        // cannot be resolved, and the set is empty when geo.inc.c is missing.
        var customRenderers = Regex.Matches(File.Exists(geo) ? LevelSceneLoader.Clean(File.ReadAllText(geo)) : "", @"GEO_ASM\(\s*([^,]+),\s*(geo_movtex_draw_\w+)\s*\)")
            .Select(m => (Resolve(m.Groups[1].Value, visualDefinitions), m.Groups[2].Value)).ToHashSet();
        if (File.Exists(definitionPath))
        {
            // The entry pattern captures the id, the texture (group 1), the vertex table (2), the
            // Gfx list (3) and the alpha (4).
            foreach (Match table in Regex.Matches(LevelSceneLoader.Clean(File.ReadAllText(definitionPath)), @"struct\s+MovtexObject\s+(\w+)\s*\[\s*\]\s*=\s*\{([\s\S]*?)\};"))
            foreach (Match entry in Regex.Matches(table.Groups[2].Value, @"\{\s*(?<id>M(?:OVTEX|OVTEX_)\w*)\s*,\s*((?:TEXTURE|TEX)_\w+)\s*,\s*\d+\s*,\s*(\w+)\s*,\s*\w+\s*,\s*\w+\s*,\s*(\w+)\s*,\s*[^,]+,\s*[^,]+,\s*[^,]+,\s*(0x[\da-fA-F]+|\d+)\s*,"))
            {
                // An entry is kept only if some GEO_ASM with its id uses a renderer mapped to this
                // table: nocolor maps to gMovtexNonColored, colored and colored_no_update map to
                // gMovtexColored, and colored_2_no_update maps to gMovtexColored2.
                if (movingVertices is null && !(Resolve(entry.Groups["id"].Value, visualDefinitions, null) is { } id && customRenderers.Any(c => c.Item1 == id && table.Groups[1].Value == ((c.Item2 == "geo_movtex_draw_nocolor") ? "gMovtexNonColored" : (c.Item2 is "geo_movtex_draw_colored" or "geo_movtex_draw_colored_no_update") ? "gMovtexColored" : (c.Item2 == "geo_movtex_draw_colored_2_no_update") ? "gMovtexColored2" : "")))) continue;
                if (movingVertices is not null && entry.Groups[2].Value != movingVertices) continue;
                if (!movingTables.TryGetValue(entry.Groups[2].Value, out string? commands)) continue;
                // Each TRIS, ROT_TRIS or LIGHT_TRIS command becomes one vertex in order, so index
                // n in the display list refers to the nth match.
                var vertices = Regex.Matches(commands, @"MOV_TEX_(?:(?:ROT|LIGHT)_)?TRIS\(([^)]*)\)");
                if (vertices.Count == 0) continue;
                int start = mesh.Vertices.Count;
                foreach (Match vertex in vertices)
                {
                    int[] c = vertex.Groups[1].Value.Split(',').Select(Number).ToArray();
                    // The first three arguments are the position, and the last two are texture
                    // coordinates scaled by 1024, so a trailing "1, 0" gives u 1024 and v 0.
                    mesh.Vertices.Add(new ModelVertex(c[0], c[1], c[2], c[^2] * 1024, c[^1] * 1024, 0, 127, 0, 255));
                }
                string background = Regex.Match(levelSource, @"Gfx\s+" + Regex.Escape(entry.Groups[3].Value) + @"\[\]\s*=\s*\{([\s\S]*?)\};").Groups[1].Value;
                // Groups 2–4 hold the first triangle and groups 5–7 the second one of
                // gsSP2Triangles.
                var triangles = Regex.Matches(background, @"gsSP(1Triangle|2Triangles)\(\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)\s*,\s*[^,)]*(?:,\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)\s*,[^)]*)?\)");
                foreach (Match triangle in triangles)
                {
                    void Add(int group)
                    {
                        int a = Number(triangle.Groups[group].Value), b = Number(triangle.Groups[group + 1].Value), c = Number(triangle.Groups[group + 2].Value);
                        // Indices are offset by start, and any triangle with an index past this
                        // entry's vertex count is dropped; an alpha of 0xB4 gives an opacity of
                        // 180/255 ≈ 0.71.
                        if (Math.Max(a, Math.Max(b, c)) < vertices.Count) AddTriangle(start+a, start+b, start+c, entry.Groups[1].Value, Number(entry.Groups[4].Value)/255f);
                    }
                    Add(2);
                    if (triangle.Groups[1].Value == "2Triangles") Add(5);
                }
            }
        }
        return mesh;
        // Adds an unlit decal triangle and stores an image path under the texture name, preferring
        // the one the scene already resolved; unknown names map to "" and get no path.
        void AddTriangle(int a, int b, int c, string texture, float opacity)
        {
            mesh.Triangles.Add(new ModelTriangle(a, b, c, texture) { LightingEnabled = false, DecalTexture = true, Opacity = opacity });
            string textureName = texture switch { "TEXTURE_WATER" => "texture_waterbox_water", "TEXTURE_JRB_WATER" => "texture_waterbox_jrb_water", "TEXTURE_MIST" => "texture_waterbox_mist", "TEXTURE_LAVA" => "texture_waterbox_lava", "TEXTURE_UNK_WATER" => "texture_waterbox_unknown_water", "TEX_QUICKSAND_SSL" => "ssl_quicksand", "TEX_PYRAMID_SAND_SSL" => "ssl_pyramid_sand", "TEX_YELLOW_TRI_TTC" => "ttc_yellow_triangle", _ => "" };
            if (scene.TexturePaths.TryGetValue(textureName, out string? shared)) mesh.TexturePaths[texture] = shared;
            else if (textureName.Length > 0)
            {
                string sourcesFile = Path.Combine(projectRoot, "bin", "segment2.c");
                // Skipping textures that are already resolved avoids rereading segment2.c for
                // every triangle.
                if (!mesh.TexturePaths.ContainsKey(texture) && File.Exists(sourcesFile))
                {
                    var match = Regex.Match(File.ReadAllText(sourcesFile), $@"Texture\s+{textureName}\[\]\s*=\s*\{{\s*#include\s+""([^""]+)""");
                    if (match.Success)
                    {
                        // Swaps the included .inc.c file for the .png beside it, under the project
                        // root.
                        string resource = Path.Combine(projectRoot, match.Groups[1].Value.Replace(".inc.c", ".png"));
                        if (File.Exists(resource)) mesh.TexturePaths[texture] = resource;
                    }
                }
            }
        }
    }
}
