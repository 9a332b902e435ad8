/*
 * Stages two guarded edits to the game's rendering sources. geo_process_held_object returns early
 * while a held object is already being drawn. geo_switch_mario_hand_grab_pos acts only for the
 * player object or its mirror, and only while no held object is being drawn. Each edit is skipped
 * when its marker comment is present and throws unless its anchor occurs exactly once. Prepare
 * wraps Stage in a new plan; Stage adds to a plan the caller already has.
 */
namespace Sm64DecompLevelViewer.Services;

using System.IO;
using System.Text.RegularExpressions;

public static class CustomObjectPickupSafety {
    public static SourceEditPlan Prepare(string root) {
        var plan = new SourceEditPlan();
        Stage(root, plan);
        return plan;
    }

    public static void Stage(string root, SourceEditPlan plan) {
        var renderingPath = Path.Combine(root, "src/game/rendering_graph_node.c");
        // Normalize the line endings of the whole in-memory file before editing it.
        var rendering = plan.Read(renderingPath).Replace("\r\n", "\n");
        rendering = EditFunction(rendering, "geo_process_held_object", body => {
            if (body.Contains("/* Lannerix: held object traversal is not reentrant. */")) {
                return body;
            }

            if (body.Split("Mtx *mtx = alloc_display_list(sizeof(*mtx));", StringSplitOptions.None).Length != 2) {
                throw new InvalidDataException("Held-object renderer has changed; no source files were saved.");
            }

            // The declaration is split from the allocation so the early return comes first, and a
            // skipped traversal allocates no display list memory.
            return body.Replace("Mtx *mtx = alloc_display_list(sizeof(*mtx));",
                "Mtx *mtx;\n\n    /* Lannerix: held object traversal is not reentrant. */\n"
                + "    if (gCurGraphNodeHeldObject != NULL) {\n        return;\n    }\n    mtx = alloc_display_list(sizeof(*mtx));");
        });
        plan.Write(renderingPath, rendering);

        var miscPath = Path.Combine(root, "src/game/mario_misc.c");
        var misc = plan.Read(miscPath).Replace("\r\n", "\n");
        misc = EditFunction(misc, "geo_switch_mario_hand_grab_pos", body => {
            if (body.Contains("/* Lannerix: only the player and its mirror own the player's held object. */")) {
                return body;
            }

            if (body.Split("if (marioState->heldObj != NULL) {", StringSplitOptions.None).Length != 2) {
                throw new InvalidDataException("Mario held-object callback has changed; no source files were saved.");
            }

            return body.Replace("if (marioState->heldObj != NULL) {",
                "/* Lannerix: only the player and its mirror own the player's held object. */\n"
                + "        if (marioState->heldObj != NULL && marioState->marioObj != NULL\n"
                + "            && gCurGraphNodeHeldObject == NULL\n"
                + "            && (gCurGraphNodeObject == &marioState->marioObj->header.gfx\n"
                + "                || gCurGraphNodeObject == &gMirrorMario)) {");
        });
        plan.Write(miscPath, misc);
    }

    /// <summary>
    /// A prototype ends in ';', so it is not matched: the pattern needs a parameter list free of
    /// ';', '{' and '}' followed by an opening brace. The edit receives the text from just after
    /// that brace up to the matching closing brace, which is kept outside the edit.
    /// </summary>
    private static string EditFunction(string source, string name, Func<string, string> edit) {
        var masked = CSourceCalls.MaskComments(source);
        var match = Regex.Match(masked, @"\b" + Regex.Escape(name) + @"\s*\([^;{}]*\)\s*\{");
        if (!match.Success) {
            throw new InvalidDataException("Held-object function not found: " + name);
        }

        var bodyStart = match.Index + match.Length;
        var bodyEnd = bodyStart;
        var depth = 1;
        for (; bodyEnd < masked.Length && depth > 0; bodyEnd++) {
            if (masked[bodyEnd] == '{') {
                depth++;
            } else if (masked[bodyEnd] == '}') {
                depth--;
            }
        }

        if (depth != 0) {
            throw new InvalidDataException("Unbalanced held-object function: " + name);
        }

        return source[..bodyStart]
            + edit(source[bodyStart..(bodyEnd - 1)])
            + source[(bodyEnd - 1)..];
    }
}
