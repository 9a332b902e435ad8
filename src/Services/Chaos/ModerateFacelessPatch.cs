/*
 * Applies a camera-dependent tint patch to the castle grounds. It swaps the renderer's
 * display-list draw call for code that sets an environment colour from the camera position. It
 * also adjusts material commands in two castle-grounds area models and three actor models. Every
 * file goes through the local Edit helper, which compares text with LF endings, skips unchanged
 * files, backs up once and records each rewritten path in the queue. Marker comments make a second
 * application leave files unchanged.
 */
namespace Sm64DecompLevelViewer.Services.Chaos;

using System;
using System.IO;

internal static class ModerateFacelessPatch
{
    /// <summary>
    /// The exact line, including its leading spaces, has to exist for the replacement to work.
    /// </summary>
    internal const string Draw = "                gSPDisplayList(gDisplayListHead++, currList->displayList);";
    /// <summary>
    /// The phase is the camera's x + y + z divided by 160 and truncated. A sum of 480 gives phase
    /// 3, which is odd and tints red (192, 48, 48); even phases stay grey. The environment colour
    /// is reset to white after the draw so that later draws are untinted.
    /// </summary>
    internal static readonly string CameraDraw = """
                /* LANNERIX_MODERATE_FACELESS: colors depend on camera position, never time. */
                {
                    s32 phase = 0;
                    u8 red = 160;
                    u8 green = 160;
                    u8 blue = 160;
                    if (gCurrLevelNum == LEVEL_CASTLE_GROUNDS && gCurGraphNodeCamera != NULL) {
                        phase = (s32) ((gCurGraphNodeCamera->pos[0]
                                     + gCurGraphNodeCamera->pos[1]
                                     + gCurGraphNodeCamera->pos[2]) / 160.0f);
                        if (phase & 1) {
                            red = 192;
                            green = 48;
                            blue = 48;
                        }
                    }
                    if (gCurrLevelNum == LEVEL_CASTLE_GROUNDS) {
                        gDPPipeSync(gDisplayListHead++);
                        gDPSetEnvColor(gDisplayListHead++, red, green, blue, 255);
                    }
                    gSPDisplayList(gDisplayListHead++, currList->displayList);
                    if (gCurrLevelNum == LEVEL_CASTLE_GROUNDS) {
                        gDPPipeSync(gDisplayListHead++);
                        gDPSetEnvColor(gDisplayListHead++, 255, 255, 255, 255);
                    }
                }
""";

    /// <summary>
    /// The marker makes the function idempotent. With castle set, it only swaps the combiner modes.
    /// Otherwise it sets texture generation after each texture-on command, clears it after each
    /// texture-off command, and turns lighting-clear into lighting-set.
    /// </summary>
    internal static string MapMaterial(string source, bool castle)
    {
        if (source.Contains("LANNERIX_MODERATE_MATERIAL")) return source;
        source = "/* LANNERIX_MODERATE_MATERIAL */\n" + source;
        if (castle)
            return source.Replace("G_CC_MODULATERGB, G_CC_MODULATERGB", "G_CC_FADEA, G_CC_FADEA");
        source = System.Text.RegularExpressions.Regex.Replace(
            source, @"(gsSPTexture\([^\r\n]*G_ON\),)", "$1\n    gsSPSetGeometryMode(G_TEXTURE_GEN),");
        source = System.Text.RegularExpressions.Regex.Replace(
            source, @"(gsSPTexture\([^\r\n]*G_OFF\),)",
            "$1\n    gsSPClearGeometryMode(G_TEXTURE_GEN | G_TEXTURE_GEN_LINEAR),");
        return source.Replace("gsSPClearGeometryMode(G_LIGHTING)", "gsSPSetGeometryMode(G_LIGHTING)");
    }

    internal static void Apply(string root, ChaosQueueState queue)
    {
        void Edit(string relative, Func<string, string> transform)
        {
            string path = Path.Combine(root, relative);
            string original = File.ReadAllText(path);
            // Text is compared with LF line endings, so a CRLF file the patch leaves alone is not
            // rewritten; a changed file is saved with LF endings.
            string normalized = original.Replace("\r\n", "\n");
            string modified = transform(normalized);
            if (modified == normalized) return;
            if (!File.Exists(path + ".bak")) File.Copy(path, path + ".bak");
            File.WriteAllText(path, modified); queue.FilesModified.Add(path);
        }
        // The renderer is edited first, so if it fails the checks the exception leaves every other
        // file untouched.
        Edit("src/game/rendering_graph_node.c", source =>
        {
            if (source.Contains("LANNERIX_MODERATE_FACELESS")) return source;
            if (source.Contains("CHAOS_FACELESS_V2"))
                throw new InvalidDataException("Restore faceless v2 before applying the moderate variant.");
            if (!source.Contains(Draw))
                throw new InvalidDataException("Unsupported renderer: display list draw site was not found.");
            return source.Replace(Draw, CameraDraw);
        });
        Edit("levels/castle_grounds/areas/1/1/model.inc.c", source => MapMaterial(source, false));
        // Only this area model takes the castle variant, which changes combiner modes instead of
        // geometry modes.
        Edit("levels/castle_grounds/areas/1/2/model.inc.c", source => MapMaterial(source, true));
        foreach (var actor in new[] { "wooden_signpost", "cannon_base", "cannon_barrel" })
            Edit($"actors/{actor}/model.inc.c", source => MapMaterial(source, false));
    }
}
