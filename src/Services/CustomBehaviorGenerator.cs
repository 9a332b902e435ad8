/*
 * Creates a new custom object behavior from a name, a model, a movement template and an
 * interaction kind, and stages every edit in a SourceEditPlan. Name normalizes the identifier.
 * Prepare checks the model and the four integration files and rejects names already in use. It
 * then builds a native loop function and a behavior script that calls it. The script goes into
 * behavior_data.c, Declaration adds prototypes to both headers, and behavior_actions.c includes
 * the generated .inc.c file so the loop function is compiled there.
 */
namespace Sm64DecompLevelViewer.Services;

using System.IO;
using System.Text.RegularExpressions;

public static class CustomBehaviorGenerator {
    public static string Name(string input) {
        // Only actual C identifier characters can be accepted. Path separators are not valid and cannot
        // influence the native source path built by the generator.
        if (!Regex.IsMatch(input, @"^[A-Za-z_][A-Za-z0-9_]*\z")) {
            throw new InvalidDataException("use a C identifier with letters, digits and underscores");
        }

        // The bhvCustom prefix is added, replacing a leading bhv: "Rock" and "bhvRock" both become
        // "bhvCustomRock", and "bhvCustomRock" stays as it is. The \z anchor also rejects a
        // trailing newline that $ would accept.
        return input.StartsWith("bhvCustom", StringComparison.Ordinal)
            ? input
            : "bhvCustom" + (input.StartsWith("bhv", StringComparison.Ordinal) ? input[3..] : input);
    }

    public static SourceEditPlan Prepare(string root, string input, string model, string action, string interaction) {
        var name = Name(input);
        var loop = name + "_loop";
        var ids = new ObjectParser().ParseModelIds(Path.Combine(root, "include", "model_ids.h"));
        // MODEL_NONE passes without a lookup; any other model must be a key parsed from the
        // project's model_ids.h.
        if (model != "MODEL_NONE" && !ids.ContainsKey(model)) {
            throw new InvalidDataException("select a model defined by this project");
        }

        var plan = new SourceEditPlan();
        var data = Path.Combine(root, "data", "behavior_data.c");
        var dataHeader = Path.Combine(root, "include", "behavior_data.h");
        var actions = Path.Combine(root, "src", "game", "behavior_actions.c");
        var actionsHeader = Path.Combine(root, "src", "game", "behavior_actions.h");

        // All four files are checked before anything is staged, so a missing one throws and no
        // plan is returned.
        foreach (var path in new[] { data, dataHeader, actions, actionsHeader }) {
            if (!File.Exists(path)) {
                throw new FileNotFoundException("required behavior integration file is missing", path);
            }
        }

        var behaviorData = plan.Read(data);
        var dataHeaderText = plan.Read(dataHeader);
        // Comments are masked, so a name that appears only in a comment is not a clash. The word
        // boundaries keep bhvCustomRock from matching inside bhvCustomRockBig.
        if (Regex.IsMatch(CSourceCalls.MaskComments(behaviorData + "\n" + dataHeaderText), @"\b" + Regex.Escape(name) + @"\b")) {
            throw new InvalidDataException("this behavior name already exists");
        }

        var file = Path.Combine(root, "src", "game", "behaviors", name + ".inc.c");
        if (File.Exists(file)) {
            throw new InvalidDataException("the native behavior file already exists");
        }

        // Each template is the movement part of the per-frame loop body; an unknown key throws
        // before any write is staged.
        var movement = action switch {
            "patrol" => "    o->oForwardVel = 4.0f;\n"
                + "    cur_obj_update_floor_and_walls();\n"
                + "    cur_obj_move_standard(-78);\n"
                + "    if (o->oMoveFlags & OBJ_MOVE_HIT_WALL) {\n"
                + "        o->oMoveAngleYaw += 0x8000;\n"
                + "    }",
            "chase" => "    if (gMarioObject != NULL) {\n"
                + "        obj_turn_toward_object(o, gMarioObject, O_MOVE_ANGLE_YAW_INDEX, 0x400);\n"
                + "    }\n"
                + "    o->oForwardVel = 5.5f;\n"
                + "    cur_obj_update_floor_and_walls();\n"
                + "    cur_obj_move_standard(-78);",
            "jump" => "    cur_obj_update_floor_and_walls();\n"
                + "    if (o->oMoveFlags & OBJ_MOVE_ON_GROUND) {\n"
                + "        o->oVelY = 14.0f;\n"
                + "    }\n"
                + "    cur_obj_move_standard(-78);",
            "spin" => "    o->oFaceAngleYaw += 0x300;",
            "float" => "    o->oPosY = o->oHomeY + sins(o->oTimer * 0x350) * 120.0f;",
            "passive" => "    o->oForwardVel = 0.0f;",
            _ => throw new InvalidDataException("unknown movement template"),
        };

        var interact = interaction switch {
            "none" => "0",
            "solid" => "0",
            "damage" => "INTERACT_DAMAGE",
            "coin" => "INTERACT_COIN",
            _ => throw new InvalidDataException("select one supported interaction"),
        };
        // The setup text sits inside the loop function, so it runs again every frame. "none" and
        // "solid" set no interaction type; "solid" instead pushes the player out of an 80 by 100
        // cylinder, the same size as the other kinds' hitbox.
        var setup = interaction is "none" or "solid"
            ? string.Empty
            : $"    o->oInteractType = {interact};\n    o->oDamageOrCoinValue = 1;\n    cur_obj_set_hitbox_radius_and_height(80.0f, 100.0f);\n";
        var response = interaction == "solid"
            ? "    if (gMarioObject != NULL) {\n"
                + "        cur_obj_push_mario_away_from_cylinder(80.0f, 100.0f);\n"
                + "    }\n"
            : string.Empty;
        var collect = interaction == "coin"
            ? "    if (o->oInteractStatus & INT_STATUS_INTERACTED) {\n"
                + "        obj_mark_for_deletion(o);\n"
                + "    }\n"
            : string.Empty;

        // The body runs setup, movement, the solid push, the coin check, then clears
        // oInteractStatus, so the coin check reads the status before it is reset for the next
        // frame.
        var source = "#include \"engine/math_util.h\"\n\n"
            + $"void {loop}(void) {{\n{setup}{movement}\n{response}{collect}    o->oInteractStatus = 0;\n}}\n";

        var script = $"\n/* Lannerix template: {action}; preferred model {model}. */\n"
            + $"const BehaviorScript {name}[] = {{\n"
            + "    BEGIN(OBJ_LIST_GENACTOR),\n"
            + "    OR_INT(oFlags, OBJ_FLAG_UPDATE_GFX_POS_AND_ANGLE),\n"
            + $"    SET_MODEL({model}),\n"
            + "    SET_HOME(),\n"
            + "    SET_INT(oIntangibleTimer, 0),\n"
            + "    SET_FLOAT(oGravity, -4),\n"
            + "    BEGIN_LOOP(),\n"
            + $"        CALL_NATIVE({loop}),\n"
            + "    END_LOOP(),\n"
            + "};\n";

        plan.Write(file, source);
        plan.Write(data, behaviorData + script);
        plan.Write(dataHeader, Declaration(dataHeaderText, $"extern const BehaviorScript {name}[];"));
        plan.Write(actionsHeader, Declaration(plan.Read(actionsHeader), $"void {loop}(void);"));
        plan.Write(actions, plan.Read(actions) + $"\n#include \"behaviors/{name}.inc.c\"\n");
        return plan;
    }

    /// <summary>Add its prototype at the end of an existing include guard.</summary>
    private static string Declaration(string source, string declaration) {
        // The prototype goes just before the last #endif, which keeps it inside a trailing include
        // guard; text with no #endif gets it appended on its own line.
        var guardEnd = source.LastIndexOf("#endif", StringComparison.Ordinal);
        return guardEnd < 0 ? source + "\n" + declaration + "\n" : source.Insert(guardEnd, declaration + "\n");
    }
}
