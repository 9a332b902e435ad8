/*
 * Binds the model and behavior pairs of placed objects to an actor's animations and stages the C
 * that plays them. Prepare merges new bindings into a JSON registry, then stages a generated
 * payload of animation tables with a resolver and an updater, plus a header declaring both. It
 * patches both animation init functions in graph_node.c to prefer the resolver's animation, adds a
 * per-frame updater call at the end of cur_obj_update, and includes the payload in
 * behavior_actions.c. Each patch is skipped when its marker text is present and throws when its
 * anchors do not appear the expected number of times.
 */
namespace Sm64DecompLevelViewer.Services;

using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

public static class CustomObjectAnimations {
    public const string Registry = "include/lannerix_model_animations.json";
    public const string Payload = "src/game/behaviors/lannerix_model_animations.inc.c";

    private sealed record Binding(string Model, string Behavior, string Actor);

    /// <summary>
    /// Returns true only when the registry and the payload both exist and the registry lists this
    /// exact model and behavior pair; read, permission and JSON errors give false instead of
    /// throwing.
    /// </summary>
    public static bool IsInstalled(string root, string model, string behavior) {
        try {
            var path = Path.Combine(root, Registry);
            return File.Exists(path)
                && File.Exists(Path.Combine(root, Payload))
                && (JsonSerializer.Deserialize<List<Binding>>(File.ReadAllText(path))?.Any(b => b.Model == model && b.Behavior == behavior) == true);
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) {
            return false;
        }
    }

    public static SourceEditPlan Prepare(string root, string levelDirectory, IEnumerable<Sm64DecompLevelViewer.Models.LevelObject> objects) {
        var plan = new SourceEditPlan();
        // Only objects that are not deleted, are of normal source type and have a model count, and
        // each model and behavior pair is handled once however many copies are placed.
        var placed = objects.Where(o => !o.IsDeleted && o.SourceType == Sm64DecompLevelViewer.Models.ObjectSourceType.Normal && o.ModelName != "MODEL_NONE")
            .DistinctBy(o => (o.ModelName, o.Behavior)).ToList();
        var registryPath = Path.Combine(root, Registry);
        var registry = plan.Read(registryPath);
        // Blank registry text starts an empty list, while JSON that deserializes to null is
        // rejected.
        var bindings = string.IsNullOrWhiteSpace(registry)
            ? new List<Binding>()
            : JsonSerializer.Deserialize<List<Binding>>(registry) ?? throw new InvalidDataException("Invalid custom animation registry.");

        if (placed.Count > 0) {
            var compatibility = new BehaviorCompatibility(root, placed.Select(o => o.ModelName), levelDirectory);
            var parser = new AnimationParser();
            var actors = new Lazy<LevelActorCatalog>(() => new LevelActorCatalog(root, levelDirectory));
            foreach (var obj in placed) {
                var actor = compatibility.CustomAnimationActor(obj.Behavior, obj.ModelName);
                if (actor == null) {
                    continue;
                }

                // A binding is recorded only when a default animation loads for the actor; an
                // unknown joint count is passed as 0.
                if (parser.LoadDefaultActorAnimation(root, actor, actors.Value.GetJointCount(obj.ModelName) ?? 0) != null) {
                    // An existing binding for the same model and behavior is replaced, while bindings of
                    // the same model with other behaviors remain untouched.
                    bindings.RemoveAll(b => b.Model == obj.ModelName && b.Behavior == obj.Behavior);
                    bindings.Add(new(obj.ModelName, obj.Behavior, actor));
                }
            }
        }

        // With nothing bound, no payload or hooks are staged; only the respawn safety edits are.
        if (bindings.Count == 0) {
            CustomObjectRespawnSafety.Stage(root, plan);
            return plan;
        }

        // Sorting fixes the order of the registry entries and of the resolver's checks, whatever
        // order the objects were placed in.
        bindings = bindings.OrderBy(b => b.Model, StringComparer.Ordinal)
            .ThenBy(b => b.Behavior, StringComparer.Ordinal).ToList();
        foreach (var binding in bindings) {
            // Each value is checked against an identifier pattern here because it is spliced
            // directly into C source and JSON below.
            if (!Regex.IsMatch(binding.Model, @"^MODEL_\w+$") || !Regex.IsMatch(binding.Behavior, @"^bhv\w+$")
                || !Regex.IsMatch(binding.Actor, @"^\w+$")) {
                throw new InvalidDataException("Invalid custom animation binding.");
            }
        }

        plan.Write(registryPath, JsonSerializer.Serialize(bindings, new JsonSerializerOptions { WriteIndented = true }).Replace("\r\n", "\n") + "\n");
        plan.Write(Path.Combine(root, Payload), Generate(root, levelDirectory, bindings));
        plan.Write(Path.Combine(root, "include/lannerix_model_animations.h"),
            "#ifndef LANNERIX_MODEL_ANIMATIONS_H\n#define LANNERIX_MODEL_ANIMATIONS_H\nstruct Object;\nstruct Animation;\nstruct GraphNodeObject;\nstruct Animation *lannerix_resolve_model_animation(struct GraphNodeObject *graphNode);\nvoid lannerix_update_model_animation(struct Object *obj);\n#endif\n");

        var graphPath = Path.Combine(root, "src/engine/graph_node.c");
        var graph = plan.Read(graphPath).Replace("\r\n", "\n");
        // A previous defective save may have inserted a root-relative quoted include. Replace it with
        // the declaration header include.
        graph = graph.Replace("#include \"lannerix/model_animations.inc.c\"", "#include \"lannerix_model_animations.h\"");
        if (!graph.Contains("struct Animation *modelAnim = lannerix_resolve_model_animation(graphNode);")) {
            graph = IncludeAfter(graph, "#include \"geo_layout.h\"", "#include \"lannerix_model_animations.h\"");
            // Splitting into three parts means the two-line initializer occurs exactly twice, once
            // per init function. Both copies are replaced so that a resolved model animation takes
            // the place of the segmented lookup.
            if (graph.Split("    struct Animation **animSegmented = segmented_to_virtual(animPtrAddr);\n    struct Animation *anim = segmented_to_virtual(*animSegmented);", StringSplitOptions.None).Length != 3) {
                throw new InvalidDataException("The animation initializers have changed; no source files were saved.");
            }

            graph = graph.Replace("    struct Animation **animSegmented = segmented_to_virtual(animPtrAddr);\n    struct Animation *anim = segmented_to_virtual(*animSegmented);",
                "    struct Animation **animSegmented;\n    struct Animation *anim;\n    struct Animation *modelAnim = lannerix_resolve_model_animation(graphNode);\n\n    if (modelAnim != NULL) {\n        anim = modelAnim;\n    } else {\n        animSegmented = segmented_to_virtual(animPtrAddr);\n        anim = segmented_to_virtual(*animSegmented);\n    }");

            // Each init function must hold exactly one zero animYTrans assignment. It is changed
            // to use the model animation's divisor when one was resolved, which relies on the
            // modelAnim declaration added just above.
            foreach (var function in new[] { "geo_obj_init_animation", "geo_obj_init_animation_accel" }) {
                var (bodyStart, bodyEnd) = FunctionBody(graph, function);
                var body = graph[bodyStart..bodyEnd];
                if (body.Split("graphNode->animInfo.animYTrans = 0;", StringSplitOptions.None).Length != 2) {
                    throw new InvalidDataException("Animation translation initializer changed: " + function);
                }

                body = body.Replace("graphNode->animInfo.animYTrans = 0;",
                    "graphNode->animInfo.animYTrans = modelAnim != NULL ? anim->animYTransDivisor : 0;");
                graph = graph[..bodyStart] + body + graph[bodyEnd..];
            }
        } else if (graph.Split("struct Animation *modelAnim = lannerix_resolve_model_animation(graphNode);", StringSplitOptions.None).Length != 3) {
            throw new InvalidDataException("The custom animation initializer hooks are incomplete.");
        }

        plan.Write(graphPath, graph);

        var behaviorPath = Path.Combine(root, "src/engine/behavior_script.c");
        var behavior = plan.Read(behaviorPath).Replace("\r\n", "\n");
        // The header include and a call placed just before the closing brace of cur_obj_update are
        // added once; the presence of the call acts as the marker.
        if (!behavior.Contains("lannerix_update_model_animation(gCurrentObject);")) {
            behavior = IncludeAfter(behavior, "#include \"graph_node.h\"", "#include \"lannerix_model_animations.h\"");
            var (_, updateEnd) = FunctionBody(behavior, "cur_obj_update");
            behavior = behavior.Insert(updateEnd, "    lannerix_update_model_animation(gCurrentObject);\n");
        }

        plan.Write(behaviorPath, behavior);
        var nativePath = Path.Combine(root, "src/game/behavior_actions.c");
        var native = plan.Read(nativePath);
        // The payload include is appended once, and only to a file that already includes other
        // behavior files, which shows it is the unit that compiles them.
        if (!native.Contains("#include \"behaviors/lannerix_model_animations.inc.c\"")) {
            // Keep all custom C bodies in the existing explicit compilation unit.
            if (!native.Contains("#include \"behaviors/")) {
                throw new InvalidDataException("The native behavior compilation unit could not be identified.");
            }

            plan.Write(nativePath, native.TrimEnd() + "\n\n#include \"behaviors/lannerix_model_animations.inc.c\"\n");
        }

        CustomObjectPickupSafety.Stage(root, plan);
        CustomObjectRespawnSafety.Stage(root, plan);
        return plan;
    }

    /// <summary>
    /// The anchor must occur exactly once; the include is placed on the line right after it.
    /// </summary>
    private static string IncludeAfter(string source, string anchor, string include) {
        if (source.Split(anchor, StringSplitOptions.None).Length != 2) {
            throw new InvalidDataException("Cannot identify the source include anchor: " + anchor);
        }

        return source.Replace(anchor, anchor + "\n" + include);
    }

    /// <summary>
    /// Matches on comment-masked text so that braces inside comments are not counted, then applies
    /// those indices to the original, which relies on masking keeping every character in place.
    /// Returns the index just past the opening brace and the index of the matching closing brace.
    /// </summary>
    private static (int Start, int End) FunctionBody(string source, string name) {
        var masked = CSourceCalls.MaskComments(source);
        var match = Regex.Match(masked, @"\bvoid\s+" + name + @"\s*\([^)]*\)\s*\{");
        if (!match.Success) {
            throw new InvalidDataException("Animation update function not found: " + name);
        }

        // Worked case: the match ends at 10 and the text "a{b}c}" follows. '{' at 11 raises depth
        // to 2, '}' at 13 lowers it to 1, and '}' at 15 reaches 0. The loop stops at 16, so the
        // result is (10, 15).
        var depth = 1;
        var index = match.Index + match.Length;
        for (; index < masked.Length && depth > 0; index++) {
            if (masked[index] == '{') {
                depth++;
            } else if (masked[index] == '}') {
                depth--;
            }
        }

        if (depth != 0) {
            throw new InvalidDataException("Unbalanced animation update function.");
        }

        return (match.Index + match.Length, index - 1);
    }

    /// <summary>
    /// Emits each actor's animation tables once, then a resolver that maps a graph node back to its
    /// object and picks a bound animation, and an updater that reinitializes the animation when one
    /// applies.
    /// </summary>
    private static string Generate(string root, string levelDirectory, List<Binding> bindings) {
        var builder = new StringBuilder("/* Generated model-owned animations for custom objects. */\n"
            + "#include \"sm64.h\"\n#include \"behavior_data.h\"\n#include \"model_ids.h\"\n#include \"engine/graph_node.h\"\n#include \"game/area.h\"\n"
            + "#include \"game/memory.h\"\n#include \"game/object_list_processor.h\"\n#include \"lannerix_model_animations.h\"\n\n");
        var parser = new AnimationParser();
        var actors = new LevelActorCatalog(root, levelDirectory);
        var emittedNames = new Dictionary<string, (string Walk, string Swim)>();
        foreach (var actor in bindings.Select(b => b.Actor).Distinct().Order(StringComparer.Ordinal)) {
            var available = parser.ScanActorAnimations(root, actor);
            // An actor shared by several models uses the largest joint count among them, so the
            // chosen walk animation must cover every one of those models.
            var joints = bindings.Where(b => b.Actor == actor).Max(b => actors.GetJointCount(b.Model) ?? 0);
            var fallback = parser.LoadDefaultActorAnimation(root, actor, joints) ?? throw new InvalidDataException("No animations for custom model: " + actor);
            var walking = available.FirstOrDefault(a => a.Name.EndsWith(": walking") || a.Name.EndsWith(": walk")) ?? fallback;
            parser.LoadAnimationData(walking);
            // An index table holds six entries for the root translation and six per joint, so 66
            // indices cover (66 - 6) / 6 = 10 joints. A walk animation covering fewer joints than
            // needed is replaced by the default one.
            if ((walking.Indices.Length - 6) / 6 < joints) {
                walking = fallback;
            }

            foreach (var animation in new[] { fallback, walking }.DistinctBy(a => a.Symbol)) {
                parser.LoadAnimationData(animation);
                var name = "lannerix_" + actor + "_" + animation.Symbol;
                builder.AppendLine($"static const s16 {name}_values[] = {{ {string.Join(",", animation.Values)} }};");
                builder.AppendLine($"static const u16 {name}_indices[] = {{ {string.Join(",", animation.Indices)} }};");
                // The values and index pointers start as NULL; the resolver assigns them each time
                // it returns this animation.
                builder.AppendLine($"static struct Animation {name} = {{ {animation.Flags}, {animation.TranslationDivisor}, {animation.StartFrame}, {animation.LoopStart}, {animation.FrameCount}, {(animation.Indices.Length - 6) / 6}, NULL, NULL, 0 }};");
            }

            emittedNames[actor] = ("lannerix_" + actor + "_" + fallback.Symbol, "lannerix_" + actor + "_" + walking.Symbol);
        }

        // The resolver accepts only addresses that fall exactly on an object's start inside
        // gObjectPool, so the node can be cast to its object. It returns NULL for the player
        // object.
        builder.AppendLine("""

            struct Animation *lannerix_resolve_model_animation(struct GraphNodeObject *graphNode) {
                struct Object *obj;
                struct Animation *anim;
                uintptr_t address = (uintptr_t) graphNode;
                uintptr_t base = (uintptr_t) &gObjectPool[0];

                if (address < base || address >= base + sizeof(struct Object) * OBJECT_POOL_CAPACITY
                    || (address - base) % sizeof(struct Object) != 0) {
                    return NULL;
                }
                obj = (struct Object *) graphNode;
                if (obj == gMarioObject) {
                    return NULL;
                }
            """);
        foreach (var binding in bindings) {
            var (idle, motion) = emittedNames[binding.Actor];
            // A binding matches when the model's loaded graph node is this node's shared child and
            // the object runs that behavior. A forward speed beyond 0.5 in either direction
            // selects the motion animation; otherwise the idle one is used.
            builder.AppendLine($"    if (gLoadedGraphNodes[{binding.Model}] != NULL && graphNode->sharedChild == gLoadedGraphNodes[{binding.Model}]\n        && obj->behavior == segmented_to_virtual({binding.Behavior})) {{");
            builder.AppendLine($"        anim = obj->oForwardVel > 0.5f || obj->oForwardVel < -0.5f ? &{motion} : &{idle};");
            foreach (var name in new[] { idle, motion }.Distinct()) {
                builder.AppendLine($"        {name}.values = {name}_values;\n        {name}.index = {name}_indices;");
                // When NO_SEGMENTED_MEMORY is not defined, the pointers just assigned are
                // overwritten with their physical addresses.
                builder.AppendLine($"#ifndef NO_SEGMENTED_MEMORY\n        {name}.values = (const s16 *) VIRTUAL_TO_PHYSICAL({name}_values);\n        {name}.index = (const u16 *) VIRTUAL_TO_PHYSICAL({name}_indices);\n#endif");
            }

            builder.AppendLine("        return anim;\n    }");
        }

        // The updater passes NULL as the animation pointer, relying on the patched initializer
        // using the resolver's result, which the guarding call has just found to be non-null.
        builder.AppendLine("""
                return NULL;
            }

            void lannerix_update_model_animation(struct Object *obj) {
                if (lannerix_resolve_model_animation(&obj->header.gfx) != NULL) {
                    geo_obj_init_animation(&obj->header.gfx, NULL);
                }
            }
            """);
        return builder.ToString().Replace("\r\n", "\n");
    }
}
