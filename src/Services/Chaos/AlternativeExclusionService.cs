/*
 * Rewrites C sources in a staged project tree so chosen display lists, overlays, warp transitions,
 * shadows and moving surfaces draw nothing, and can undo those rewrites. Each change goes through
 * Save, which wraps the new text in a marker holding the Base64 original and a SHA-256 of the new
 * text. Restore and RestoreStage swap markers back and refuse to do so when a hash no longer
 * matches. ApplyToStage picks the edits for a preset from 1 to 8, with higher presets mostly
 * adding to lower ones. Each file passes through one local Apply step that keeps a .bak copy and
 * counts markers. The seed only drives which level batches are removed, for presets 7 and 8.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Sm64DecompLevelViewer.Services.Chaos;

/// <summary>Alternative display-list exclusions: hidden overlays, level geometry, textures and details.</summary>
internal static class AlternativeExclusionService
{
    /// <summary>
    /// Nine strings, so entries 1 to 8 can line up with the presets ApplyToStage accepts.
    /// </summary>
    internal static readonly string[] Descriptions =
    {
        "Seeded nested display-list exclusions.",
        "Hide all gameplay overlays, pause menus, dialog graphics and text. Menu input and pause logic still run.",
        "Hide overlays, warp transition masks (including Bowser), textured actor parts, level texture details, object shadows and waterfalls. Preserve transition timing, solid level surfaces and Mario.",
        "Also hide object models, water surfaces and other moving colored surfaces, keeping Mario visible.",
        "Also hide Mario left arm, hand, leg and foot across normal, metal and distance variants.",
        "Keep only Mario torso and hips. HUD and other actors remain missing.",
        "Keep only Mario torso; exclude its button details and level decal/alpha texture details. Main surface textures remain. Earlier exclusions remain active.",
        "Hide Mario completely. Keep skybox and surviving level geometry, with additional missing mesh batches (about one quarter).",
        "Hide roughly half the level mesh batches, preserving the stock castle exterior. Earlier overlay, actor, Mario and texture-detail exclusions remain active. The seed chooses the surviving batches."
    };

    /// <summary>
    /// Uppercase hex of the UTF-8 SHA-256, which is the form the Saved pattern's [A-F0-9]+ group
    /// expects.
    /// </summary>
    private static string Hash(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    private static string Save(string before, string after) =>
        before == after ? before :
        "/* LANNERIX_ALT_EXCLUSION " + Convert.ToBase64String(Encoding.UTF8.GetBytes(before)) + " " +
        Hash(after) + " */" + after + "/* LANNERIX_ALT_END */";

    /// <summary>
    /// Group 1 is the Base64 original, group 2 the hash and group 3 the live replacement; the lazy
    /// body stops at the first end marker.
    /// </summary>
    private static readonly Regex Saved = new(
        @"/\* LANNERIX_ALT_EXCLUSION ([A-Za-z0-9+/=]+) ([A-F0-9]+) \*/([\s\S]*?)/\* LANNERIX_ALT_END \*/");

    internal static string Restore(string text)
    {
        // Each marker is checked and replaced on its own; the first one whose body no longer
        // hashes to its stored value aborts the whole call.
        string restored = Saved.Replace(text, match =>
        {
            if (Hash(match.Groups[3].Value) != match.Groups[2].Value)
                throw new InvalidDataException("An alternative exclusion was externally edited; restore refused.");
            return Encoding.UTF8.GetString(Convert.FromBase64String(match.Groups[1].Value));
        });
        // Marker text that survives the replacement belongs to a marker the pattern could not
        // parse, so the text is rejected rather than returned half restored.
        if (restored.Contains("LANNERIX_ALT_EXCLUSION"))
            throw new InvalidDataException("Invalid alternative exclusion restore marker.");
        return restored;
    }

    /// <summary>
    /// Walks the three subtrees that ApplyToStage edits and restores every .c file, writing only
    /// files that held markers. A missing subtree is skipped. A refused restore throws, and files
    /// handled before it stay rewritten.
    /// </summary>
    internal static void RestoreStage(string root, CancellationToken token)
    {
        foreach (string subtree in new[] { "src", "actors", "levels" })
        {
            string source = Path.Combine(root, subtree);
            if (!Directory.Exists(source)) continue;
            foreach (string file in Directory.EnumerateFiles(source, "*.c", SearchOption.AllDirectories))
            {
                token.ThrowIfCancellationRequested();
                string content = File.ReadAllText(file);
                string restored = Restore(content);
                if (restored != content) File.WriteAllText(file, restored);
            }
        }
    }

    /// <summary>
    /// Edits the tree at root in place and returns the count of added markers and of changed files.
    /// A preset outside 1 to 8 throws before anything is touched, while a run that adds no markers
    /// throws only after all its writes.
    /// </summary>
    internal static DisplayListExclusionResult ApplyToStage(string root, int preset, uint seed,
        CancellationToken token)
    {
        if (preset is < 1 or > 8) throw new ArgumentOutOfRangeException(nameof(preset));
        int files = 0, edits = 0;

        // Applies one transform to one file relative to root; a missing file throws when required
        // and is skipped otherwise. The .bak is written only when none exists yet, so repeated
        // runs keep the first copy taken rather than overwrite it.
        void Apply(string relative, Func<string, string> transform, bool required = true)
        {
            token.ThrowIfCancellationRequested();
            string file = Path.Combine(root, relative);
            if (!File.Exists(file))
            {
                if (required) throw new FileNotFoundException("Required exclusion source is missing", file);
                return;
            }
            string before = File.ReadAllText(file);
            string after = transform(before);
            if (before == after) return;
            if (!File.Exists(file + ".bak")) File.Copy(file, file + ".bak");
            File.WriteAllText(file, after);
            files++;
            // Only the markers this call added are counted, so a file edited twice, such as the
            // renderer, does not count its earlier markers again.
            edits += Regex.Matches(after, "LANNERIX_ALT_EXCLUSION").Count - Regex.Matches(before, "LANNERIX_ALT_EXCLUSION").Count;
        }

        // Always true after the range check, so every preset hides the HUD, menus, dialogs and
        // text labels. The HUD edit returns right after the flags are read, while the two overlay
        // functions still run and only rewind the display list.
        if (preset >= 1)
        {
            Apply("src/game/hud.c", source => InsertAfter(source,
                "s16 hudDisplayFlags = gHudDisplay.flags;", "    return;"));
            Apply("src/game/ingame_menu.c", source => DiscardOverlay(source, "render_menus_and_dialogs"));
            Apply("src/game/print.c", source => DiscardOverlay(source, "render_text_labels"));
        }
        // Inserts an early return into geo_append_display_list. Presets 7 and 8 drop every list
        // appended while an object node is current, and presets 3 to 6 spare the node that belongs
        // to gMarioObject.
        if (preset >= 3)
            Apply("src/game/rendering_graph_node.c", source =>
            {
                string statement =
                    (preset is 7 or 8)
                        ? "    if (gCurGraphNodeObject != NULL) {\n        return;\n    }"
                        : "    if (gCurGraphNodeObject != NULL\n        && (gMarioObject == NULL || gCurGraphNodeObject != &gMarioObject->header.gfx)) {\n        return;\n    }";
                source = InsertAfter(source, "static void geo_append_display_list(void *displayList, s16 layer) {", statement);
                // Only the branch that spares Mario names gMarioObject, so the extra include is
                // added only for it, inside its own marker.
                if (preset <= 6)
                {
                    if (!source.Contains("#include \"rendering_graph_node.h\""))
                        throw new InvalidDataException("Renderer include anchor missing.");
                    source = source.Replace("#include \"rendering_graph_node.h\"",
                        Save("#include \"rendering_graph_node.h\"",
                            "#include \"rendering_graph_node.h\"\n#include \"object_list_processor.h\""));
                }
                return source;
            });
        // Presets 4 to 6 trim Mario's model lists; presets 7 and 8 already hide Mario through the
        // renderer edit.
        if (preset is >= 4 and <= 6)
            Apply("actors/mario/model.inc.c", source => Mario(source, preset));
        if (preset >= 2)
        {
            Apply("src/game/screen_transition.c", HideWarpTransition);
            Apply("src/game/rendering_graph_node.c", source =>
            {
                // The shadow call must occur exactly once, and it becomes a NULL assignment so no
                // shadow list is built.
                var shadow = new Regex(@"\bshadowList\s*=\s*create_shadow_below_xyz\s*\([^;]*\);");
                if (shadow.Matches(source).Count != 1)
                    throw new InvalidDataException("Unsupported shadow render source.");
                return shadow.Replace(source, match => Save(match.Value, "shadowList = NULL;"));
            });
            Apply("src/game/moving_texture.c", source =>
            {
                // The nocolor moving textures are hidden from preset 2 on; the water and colored
                // variants join at preset 3.
                source = HideMovingSurface(source, "geo_movtex_draw_nocolor");
                if (preset >= 3)
                {
                    foreach (string callback in new[]
                    {
                        "geo_movtex_draw_water_regions",
                        "geo_movtex_draw_colored",
                        "geo_movtex_draw_colored_no_update",
                        "geo_movtex_draw_colored_2_no_update"
                    })
                        source = HideMovingSurface(source, callback);
                }
                return source;
            });
            // Actor files are processed in ordinal order. Mario's folder is left to the Mario
            // transform, and every other file loses each display list that loads a texture image,
            // along with the lists it calls.
            string actors = Path.Combine(root, "actors");
            if (!Directory.Exists(actors)) throw new DirectoryNotFoundException(actors);
            foreach (string file in Directory.EnumerateFiles(actors, "*.c", SearchOption.AllDirectories)
                .Order(StringComparer.Ordinal))
            {
                string relative = Path.GetRelativePath(root, file);
                if (relative.Replace('\\', '/').StartsWith("actors/mario/", StringComparison.Ordinal)) continue;
                Apply(relative, ActorTextureParts);
            }
        }
        if (preset >= 2)
        {
            string levels = Path.Combine(root, "levels");
            if (!Directory.Exists(levels)) throw new DirectoryNotFoundException(levels);
            // The unchecked cast turns seeds above int.MaxValue into negative ints that still seed
            // deterministically. Together with the ordinal file order, the same seed and file set
            // remove the same batches.
            var batchRandom = new Random(unchecked((int)seed));
            foreach (string file in Directory.EnumerateFiles(levels, "*.c", SearchOption.AllDirectories)
                .Order(StringComparer.Ordinal))
            {
                string relative = Path.GetRelativePath(root, file);
                // For presets 7 and 8, Holes runs first, removing 25% or 50% of lists, except
                // under castle_grounds/areas/1/2/. Every level file then loses its decal and
                // alpha-style detail lists.
                Apply(relative,
                    source => TextureParts(
                        preset >= 7 && !relative.Replace('\\', '/').Contains("castle_grounds/areas/1/2/")
                            ? Holes(source, batchRandom, true, preset == 8 ? 0.5 : 0.25)
                            : source,
                        true));
            }
        }
        if (edits == 0) throw new InvalidDataException("No compatible draw targets found for this preset.");
        // Edits is passed twice because each marker stands for one exclusion. The file count grows
        // once per changing Apply call, so a file edited twice counts twice.
        return new DisplayListExclusionResult(edits, edits, files);
    }

    /// <summary>
    /// Keeps or empties each Gfx array in the Mario model by its name. Preset 4 empties only the
    /// left-side limb lists. Presets 5 and 6 keep only the torso, tshirt, pants_overalls and
    /// yellow_button lists; preset 5 also keeps _butt lists, and preset 6 drops the button. For
    /// example, a list named mario_left_hand_open is emptied under both 4 and 5. An emptied list
    /// keeps its other commands, but each triangle becomes a marked gsDPNoOp.
    /// </summary>
    internal static string Mario(string source, int preset)
    {
        return Regex.Replace(source,
            @"\b(?:static\s+)?const\s+Gfx\s+(?<name>\w+)\s*\[\s*\]\s*=\s*\{(?<body>[\s\S]*?)\};",
            match =>
            {
                string name = match.Groups["name"].Value;
                bool draw = preset == 4
                    ? !Regex.IsMatch(name, @"_left_(?:arm|forearm|hand|thigh|leg|foot)")
                    : Regex.IsMatch(name, @"_(?:torso|tshirt|pants_overalls|yellow_button)\b|_(?:torso|tshirt|pants_overalls|yellow_button)_") ||
                        (preset == 5 && name.Contains("_butt"));
                if (preset == 6 && name.Contains("yellow_button")) draw = false;
                if (draw) return match.Value;
                return Regex.Replace(match.Value,
                    @"\bgsSP(?:1Triangle|2Triangles)\s*\([^()]*\)",
                    triangle => Save(triangle.Value, "gsDPNoOp()"));
            });
    }

    /// <summary>
    /// Replaces every combine-mode command with a shade-only mode, so geometry keeps its vertex
    /// colors but samples no texture.
    /// </summary>
    internal static string Untexture(string source) =>
        Regex.Replace(source, @"\bgsDPSetCombineMode\s*\([^()]*\)",
            match => Save(match.Value, "gsDPSetCombineMode(G_CC_SHADE, G_CC_SHADE)"));

    /// <summary>
    /// Renames the original render_screen_transition to lannerix_transition_step and adds a wrapper
    /// under the old signature. The wrapper saves gDisplayListHead, runs the step and then resets
    /// the head, so later commands overwrite whatever the step emitted. The step's completion
    /// result, and with it the transition timing, is kept.
    /// </summary>
    internal static string HideWarpTransition(string source)
    {
        string code = DisplayListExclusionService.CodeMask(source);
        const string signature =
            "s32 render_screen_transition(s8 fadeTimer, s8 transType, u8 transTime, struct WarpTransitionData *transData)";
        int start = code.IndexOf(signature, StringComparison.Ordinal);
        if (start < 0) throw new InvalidDataException("Unsupported screen transition function.");
        int open = code.IndexOf('{', start), cursor = open + 1, depth = 1;
        if (open < 0) throw new InvalidDataException("Screen transition body missing.");
        // The loop ends one past the closing brace, so source[start..cursor] spans the whole
        // function.
        for (; cursor < code.Length && depth > 0; cursor++)
        { if (code[cursor] == '{') depth++; if (code[cursor] == '}') depth--; }
        if (depth != 0) throw new InvalidDataException("Unbalanced screen transition body.");
        // Slicing source with offsets found in the masked copy relies on both having equal length.
        string original = source[start..cursor];
        string renamed = original.Replace(signature,
            signature.Replace("render_screen_transition", "lannerix_transition_step"));
        string wrapper = "\n\ns32 render_screen_transition(s8 fadeTimer, s8 transType, u8 transTime, struct WarpTransitionData *transData) {\n" +
            "    Gfx *savedHead = gDisplayListHead;\n    s32 completed;\n\n" +
            "    completed = lannerix_transition_step(fadeTimer, transType, transTime, transData);\n" +
            "    gDisplayListHead = savedHead;\n    return completed;\n}";
        return source[..start] + Save(original, renamed + wrapper) + source[cursor..];
    }

    /// <summary>
    /// Rewrites a void or s16 function with no parameters so that it still runs but leaves
    /// gDisplayListHead where it found it. The whole function sits inside one marker, so Restore
    /// brings it back intact.
    /// </summary>
    internal static string DiscardOverlay(string source, string function)
    {
        string code = DisplayListExclusionService.CodeMask(source);
        var declaration = Regex.Match(code, @"\b(?:void|s16)\s+" + Regex.Escape(function) + @"\s*\(void\)\s*\{");
        if (!declaration.Success) throw new InvalidDataException("Overlay function not found: " + function);
        int open = code.IndexOf('{', declaration.Index), cursor = open + 1, depth = 1;
        for (; cursor < code.Length && depth > 0; cursor++)
        { if (code[cursor] == '{') depth++; if (code[cursor] == '}') depth--; }
        if (depth != 0) throw new InvalidDataException("Unbalanced overlay function: " + function);
        string original = source[declaration.Index..cursor];
        var body = source[(open + 1)..(cursor - 1)];
        string bodyCode = DisplayListExclusionService.CodeMask(body);
        var builder = new StringBuilder(body);
        // Insertions go from last to first so the offsets of the earlier return statements stay
        // valid. The offsets come from the masked body, which must match the raw body in length.
        // Each return is braced with its rewind, so a braceless if or else still guards both.
        foreach (Match ret in Regex.Matches(bodyCode, @"\breturn\b[^;]*;").Cast<Match>().Reverse())
            builder.Insert(ret.Index + ret.Length, " }").Insert(ret.Index, "{ gDisplayListHead = lannerixOverlayStart; ");
        // The saved head is declared at the top of the body, and a final rewind covers a body that
        // ends without a return.
        string replacement = source[declaration.Index..(open + 1)] +
            "\n    Gfx *lannerixOverlayStart = gDisplayListHead;" + builder +
            "\n    gDisplayListHead = lannerixOverlayStart;\n}";
        return source[..declaration.Index] + Save(original, replacement) + source[cursor..];
    }

    internal static string ActorTextureParts(string source) => TextureParts(source, false);

    /// <summary>
    /// The callback must begin at the start of a line and ends at the first later line that starts
    /// with "}". Exactly one such function and exactly one return of gfx or gfxHead are required,
    /// and that return becomes NULL so the callback hands back no display list.
    /// </summary>
    internal static string HideMovingSurface(string source, string callback)
    {
        var function = new Regex("^Gfx\\s*\\*\\s*" + Regex.Escape(callback) + @"\b[^{}]*\{[\s\S]*?^\}",
            RegexOptions.Multiline);
        if (function.Matches(source).Count != 1)
            throw new InvalidDataException("Unsupported moving surface callback: " + callback);
        return function.Replace(source, block =>
        {
            var returns = new Regex(@"\breturn\s+(?:gfx|gfxHead)\s*;");
            if (returns.Matches(block.Value).Count != 1)
                throw new InvalidDataException("Moving surface return anchor missing: " + callback);
            return returns.Replace(block.Value, ret => Save(ret.Value, "return NULL;"));
        });
    }

    /// <summary>
    /// First marks the display lists to empty, then empties them. With detailsOnly, the seed lists
    /// are those using decal or modulate-with-alpha combine modes; otherwise any list that loads a
    /// texture image. Each seed pulls in the lists it calls or branches to, so children of a marked
    /// list are emptied too.
    /// </summary>
    internal static string TextureParts(string source, bool detailsOnly)
    {
        var dlRegex = new Regex(@"\b(?:static\s+)?const\s+Gfx\s+(?<name>\w+)\s*\[\s*\]\s*=\s*\{(?<body>[\s\S]*?)\};");
        // Arrays that share a name are joined so that the child calls of all of them are followed.
        var lists = dlRegex.Matches(source).Cast<Match>()
            .GroupBy(match => match.Groups["name"].Value).ToDictionary(group => group.Key,
                group => string.Join("\n", group.Select(match => match.Value)));
        var hidden = new HashSet<string>();
        var pending = new Stack<string>(lists.Where(pair => detailsOnly
            ? Regex.IsMatch(pair.Value, @"\bgsDPSetCombineMode\s*\(\s*G_CC_(?:DECAL\w*|MODULATE(?:RGB|I)(?:A|DECALA|FADEA)\w*|BLENDRGBDECALA|BLENDRGBA)\b")
            : Regex.IsMatch(pair.Value, @"\bgsDPSetTextureImage\s*\(")).Select(pair => pair.Key));
        // The hidden set stops cycles and repeat visits. Names not defined in this file are
        // recorded but cannot be expanded or edited.
        while (pending.TryPop(out string name))
        {
            if (!hidden.Add(name)) continue;
            if (!lists.TryGetValue(name, out string? value)) continue;
            foreach (Match child in Regex.Matches(value, @"\bgsSP(?:DisplayList|BranchList)\s*\(\s*(\w+)\s*\)"))
                pending.Push(child.Groups[1].Value);
        }
        return dlRegex.Replace(source, list =>
        {
            if (!hidden.Contains(list.Groups["name"].Value)) return list.Value;
            return Regex.Replace(list.Value,
                @"\bgsSP(?:1Triangle|2Triangles)\s*\([^()]*\)",
                triangle => Save(triangle.Value, "gsDPNoOp()"));
        });
    }

    /// <summary>
    /// With batches on, one draw per display list decides, at the given density, whether all of its
    /// triangles go. Otherwise each triangle goes on its own with probability 0.2. For example, a
    /// density of 0.25 over 40 lists removes about 10 on average. Random values are drawn in list
    /// order, so reordering the lists changes which ones are chosen.
    /// </summary>
    internal static string Holes(string source, Random random, bool batches, double density = 0.5)
    {
        return Regex.Replace(source,
            @"\b(?:static\s+)?const\s+Gfx\s+\w+\s*\[\s*\]\s*=\s*\{[\s\S]*?\};",
            list =>
            {
                bool remove = batches && random.NextDouble() < density;
                return Regex.Replace(list.Value,
                    @"\bgsSP(?:1Triangle|2Triangles)\s*\([^()]*\)",
                    match =>
                    {
                        if (!(batches ? remove : random.NextDouble() < 0.2)) return match.Value;
                        return Save(match.Value, "gsDPNoOp()");
                    });
            });
    }

    /// <summary>
    /// Every occurrence of the anchor is replaced, each in its own marker; a missing anchor throws.
    /// </summary>
    internal static string InsertAfter(string source, string anchor, string statement)
    {
        if (!source.Contains(anchor))
            throw new InvalidDataException("Unsupported target source: exclusion anchor not found: " + anchor);
        return source.Replace(anchor, Save(anchor, anchor + "\n" + statement));
    }
}
