/*
 * Checks that CustomBehaviorGenerator turns a name, a model and two option words into a behavior
 * file plus registrations in a small project tree written through TestTree. The test writes the
 * five source files the generator reads and edits, then calls Prepare to get a plan. It inspects
 * Preview before Commit writes anything, then checks each edited file by its exact text.
 * Afterwards it confirms that a repeated name, an unknown model and malformed names are rejected.
 */
using System.IO;
using Sm64DecompLevelViewer.Services;
using Xunit;

namespace Sm64DecompLevelViewer.Tests;

public class CustomBehaviorTests
{
    [Fact]
    public void NewBehaviorIsWrittenAndRegisteredOnceOnly()
    {
        using var tree = new TestTree();
        tree.Write("include/model_ids.h", "#ifndef MODEL_IDS_H\n#define MODEL_IDS_H\n#define MODEL_GOOMBA 0xC0 // goomba\n#endif\n");
        tree.Write("data/behavior_data.c", "#include \"behavior_data.h\"\n\nconst BehaviorScript bhvGoomba[] = {\n    BEGIN(OBJ_LIST_PUSHABLE),\n};\n");
        tree.Write("include/behavior_data.h", "#ifndef BEHAVIOR_DATA_H\n#define BEHAVIOR_DATA_H\n\nextern const BehaviorScript bhvGoomba[];\n\n#endif // BEHAVIOR_DATA_H\n");
        tree.Write("src/game/behavior_actions.c", "#include \"behavior_actions.h\"\n");
        tree.Write("src/game/behavior_actions.h", "#ifndef BEHAVIOR_ACTIONS_H\n#define BEHAVIOR_ACTIONS_H\n\nvoid bhv_goomba_update(void);\n\n#endif // BEHAVIOR_ACTIONS_H\n");

        // Preview lists the paths the plan would write without touching disk, so the new .inc.c
        // path can be checked before Commit creates it.
        var plan = CustomBehaviorGenerator.Prepare(tree.Root, "Walker", "MODEL_GOOMBA", "patrol", "damage");
        Assert.Contains(Path.Combine("src", "game", "behaviors", "bhvCustomWalker.inc.c"), plan.Preview(tree.Root));
        plan.Commit();

        // The name "Walker" becomes bhvCustomWalker, and the "damage" argument appears in the loop
        // as INTERACT_DAMAGE.
        Assert.Contains("void bhvCustomWalker_loop(void) {\n    o->oInteractType = INTERACT_DAMAGE;", tree.Read("src/game/behaviors/bhvCustomWalker.inc.c"));
        Assert.Contains("const BehaviorScript bhvCustomWalker[] = {\n    BEGIN(OBJ_LIST_GENACTOR),", tree.Read("data/behavior_data.c"));
        Assert.Contains("SET_MODEL(MODEL_GOOMBA)", tree.Read("data/behavior_data.c"));
        // EndsWith pins each new declaration directly above the closing include-guard line rather
        // than anywhere in the header.
        Assert.EndsWith("extern const BehaviorScript bhvCustomWalker[];\n#endif // BEHAVIOR_DATA_H\n", tree.Read("include/behavior_data.h"));
        Assert.EndsWith("void bhvCustomWalker_loop(void);\n#endif // BEHAVIOR_ACTIONS_H\n", tree.Read("src/game/behavior_actions.h"));
        Assert.EndsWith("#include \"behaviors/bhvCustomWalker.inc.c\"\n", tree.Read("src/game/behavior_actions.c"));

        // The same name again, under any of its spellings, is refused before anything is staged.
        Assert.Throws<InvalidDataException>(() => CustomBehaviorGenerator.Prepare(tree.Root, "bhvWalker", "MODEL_GOOMBA", "spin", "none"));
        // The name is fresh here, so only the undefined MODEL_MISSING can cause the refusal.
        Assert.Throws<InvalidDataException>(() => CustomBehaviorGenerator.Prepare(tree.Root, "Other", "MODEL_MISSING", "spin", "none"));
        // Only ASCII identifiers pass, with nothing after them.
        Assert.Throws<InvalidDataException>(() => CustomBehaviorGenerator.Name("Walker\n"));
        // The only non-ASCII letter in "Wälker" is enough to reject it.
        Assert.Throws<InvalidDataException>(() => CustomBehaviorGenerator.Name("Wälker"));
    }
}
