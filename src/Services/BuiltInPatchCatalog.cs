/*
 * Turns selected built-in patch ids into source edits collected in a SourceEditPlan, reading each
 * target file through that plan. A patch either rewrites one recognized C assignment found by
 * regex, or retargets one level-script transition call to the main menu. A patch whose result is
 * already present is skipped. A missing file, an unknown id, or an unrecognized or ambiguous
 * target throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Sm64DecompLevelViewer.Services;

public static class BuiltInPatchCatalog
{
    public static SourceEditPlan Prepare(string root, IEnumerable<string> selected)
    {
        var plan = new SourceEditPlan();
        // Duplicate ids are prepared once. An unknown id throws even after earlier ids were
        // already added to the plan.
        foreach (var id in selected.Distinct())
        {
            switch (id)
            {
                case "skip-head":
                    PrepareSkipIntroMarioHead("levels/intro/script.c", "EXIT_AND_EXECUTE", "level_intro_mario_head_regular", root, plan); break;
                case "skip-title":
                    PrepareSkipIntroMarioHead(File.Exists(Path.Combine(root, "levels", "entry.c")) ? "levels/entry.c" : "levels/entry/script.c", "EXECUTE", "level_intro_splash_screen", root, plan); break;
                case "lives":
                    PrepareLiteral("src/game/mario.c", @"(?<target>(?:m|gMarioState)\s*->\s*numLives)\s*=\s*4\s*;", @"(?:m|gMarioState)\s*->\s*numLives\s*=\s*99\s*;", "${target} = 99;", root, plan); break;
                case "stage-select":
                    PrepareLiteral("src/game/main.c", @"gDebugLevelSelect\s*=\s*FALSE\s*;", @"gDebugLevelSelect\s*=\s*TRUE\s*;", "gDebugLevelSelect = TRUE;", root, plan); break;
                default:
                    throw new InvalidDataException("retired or unknown built-in patch: " + id);
            }
        }
        return plan;
    }
    static string Read(string relative, string root, SourceEditPlan plan)
    {
        var path = Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(path)) throw new FileNotFoundException("patch target is missing", path);
        return plan.Read(path);
    }
    static void PrepareLiteral(string relative, string oldPattern, string newPattern, string replacement, string root, SourceEditPlan plan)
    {
        var source = Read(relative, root, plan);
        var masked = CSourceCalls.MaskComments(source);
        // Searching the comment-masked text ignores assignments inside comments. The match offsets
        // are then applied to the unmasked source.
        var matches = Regex.Matches(masked, oldPattern);
        // Treated as already patched when there is no old assignment and exactly one new one, so
        // nothing is written.
        if (matches.Count == 0 && Regex.Matches(masked, newPattern).Count == 1) return;
        if (matches.Count != 1)
            throw new InvalidDataException("patch requires one recognized assignment; target is unsupported or ambiguous: " + relative);
        var match = matches[0];
        // ${target} keeps the matched left side, so "m -> numLives = 4 ;" becomes "m -> numLives =
        // 99;".
        plan.Write(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)), source.Remove(match.Index, match.Length).Insert(match.Index, match.Result(replacement)));
    }
    static void PrepareSkipIntroMarioHead(string relative, string command, string oldEntry, string root, SourceEditPlan plan)
    {
        var source = Read(relative, root, plan);
        // Only four-argument calls are kept. The target must have the old entry as argument 3 and
        // the intro segment start and end symbols as arguments 1 and 2.
        var calls = CSourceCalls.Read(source, name => name == command).Where(call => call.Arguments.Count == 4).ToList();
        var targets = calls.Where(call => call.Argument(source, 3) == oldEntry && call.Argument(source, 1) == "_introSegmentRomStart" && call.Argument(source, 2) == "_introSegmentRomEnd").ToList();
        // A call that already uses the menu segment and level_main_menu_entry_1 counts as applied,
        // so the method returns without writing.
        if (targets.Count == 0 && calls.Any(call => call.Argument(source, 3) == "level_main_menu_entry_1" && call.Argument(source, 1) == "_menuSegmentRomStart" && call.Argument(source, 2) == "_menuSegmentRomEnd")) return;
        if (targets.Count != 1)
            throw new InvalidDataException("patch requires one recognized level transition: " + relative);
        var target = targets[0];
        var replacement = CSourceCalls.ReplaceArguments(source, target, new() { [1] = "_menuSegmentRomStart", [2] = "_menuSegmentRomEnd", [3] = "level_main_menu_entry_1" });
        source = source.Remove(target.Start, target.End - target.Start).Insert(target.Start, replacement);
        // The include is prepended only when the header is not referenced yet, so preparing the
        // patch again does not duplicate it.
        if (!source.Contains("\"levels/menu/header.h\"")) source = "#include \"levels/menu/header.h\"\n" + source;
        plan.Write(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)), source);
    }
}
