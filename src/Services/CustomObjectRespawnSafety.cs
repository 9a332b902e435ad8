/*
 * Stages two source edits into a SourceEditPlan under a project root: a new header that defines
 * two respawner fields, and a rewrite of corkbox.inc.c so a respawner stores the spawning object's
 * shared geometry and hands it to the object it respawns. Prepare makes a fresh plan and passes it
 * to Stage, which reads the behavior file through the plan and writes the result back through it.
 * Marker comments let a repeat run skip insertions that are already present.
 */
using System.IO;

namespace Sm64DecompLevelViewer.Services;

public static class CustomObjectRespawnSafety
{
    public static SourceEditPlan Prepare(string root)
    {
        SourceEditPlan plan = new();
        Stage(root, plan);
        return plan;
    }

    public static void Stage(string root, SourceEditPlan plan)
    {
        // These fields are owned by invisible respawner objects: VPTR 0x1E and
        // S32 0x1F are otherwise unused, so custom object geometry has no effect
        // on their behavior, collision or serialized gameplay state.
        plan.Write(Path.Combine(root, "include/lannerix_respawn.h"), """
#ifndef LANNERIX_RESPAWN_H
#define LANNERIX_RESPAWN_H
/* Private fields used only by invisible respawner objects. */
#define oLannerixRespawnModel OBJECT_FIELD_VPTR(0x1E)
#define oLannerixRespawnHasModel OBJECT_FIELD_S32(0x1F)
#endif

""");

        // Copy the compact visual state from the managed object. Do
        // not move the large model-animation/effect payload into respawners.
        string path = Path.Combine(root, "src/game/behaviors/corkbox.inc.c");
        // Line endings become LF first because every multi-line search string below is joined with
        // \n and would not match CRLF text; the file is written back with LF endings.
        string source = plan.Read(path).Replace("\r\n", "\n");
        // An include of the old animation header turns into the respawn include; if neither
        // include is present, the respawn include is added at the top.
        source = source.Replace("#include \"lannerix_model_animations.h\"", "#include \"lannerix_respawn.h\"");
        if (!source.Contains("#include \"lannerix_respawn.h\""))
        {
            source = "#include \"lannerix_respawn.h\"\n\n" + source;
        }
        source = source.Replace(
            "preserve registered custom geometry through respawning.",
            "preserve custom geometry through respawning.");
        // Replaces a condition on lannerix_resolve_model_animation with the behavior-only check; if
        // that text is absent, this does nothing.
        source = source.Replace(
            "    respawner->oLannerixRespawnModel = NULL;\n" +
            "    if (o->behavior == segmented_to_virtual(behToSpawn)\n" +
            "        && lannerix_resolve_model_animation(&o->header.gfx) != NULL) {",
            "    respawner->oLannerixRespawnModel = NULL;\n" +
            "    respawner->oLannerixRespawnHasModel = o->behavior == segmented_to_virtual(behToSpawn);\n" +
            "    if (respawner->oLannerixRespawnHasModel) {");
        // The restore check on the respawner now tests the flag instead of the pointer.
        source = source.Replace("if (o->oLannerixRespawnModel != NULL)", "if (o->oLannerixRespawnHasModel)");
        // This marker comment is what makes a second run skip the block; without the check the
        // fields would be assigned twice.
        if (!source.Contains("/* Lannerix: preserve custom geometry through respawning. */"))
        {
            // Splitting on the anchor gives exactly two parts only when it occurs once, so zero or
            // several matches throw instead of patching no place or several places.
            if (source.Split("    respawner->oRespawnerModelToRespawn = model;").Length != 2)
            {
                throw new InvalidDataException(
                    "Respawner initialization changed; no source files were saved.");
            }
            source = source.Replace(
                "    respawner->oRespawnerModelToRespawn = model;",
"    /* Lannerix: preserve custom geometry through respawning. */\n" +
"    respawner->oLannerixRespawnModel = NULL;\n" +
"    respawner->oLannerixRespawnHasModel = o->behavior == segmented_to_virtual(behToSpawn);\n" +
"    if (respawner->oLannerixRespawnHasModel) {\n" +
"        respawner->oLannerixRespawnModel = o->header.gfx.sharedChild;\n" +
"    }\n" +
"    respawner->oRespawnerModelToRespawn = model;");
        }
        if (!source.Contains("/* Lannerix: restore geometry before the new object's first behavior update. */"))
        {
            // The same single-occurrence rule applies here, so the restore is inserted once, just
            // before oBhvParams is copied.
            if (source.Split("        spawnedObject->oBhvParams = o->oBhvParams;").Length != 2)
            {
                throw new InvalidDataException(
                    "Respawner creation changed; no source files were saved.");
            }
            source = source.Replace(
                "        spawnedObject->oBhvParams = o->oBhvParams;",
"        /* Lannerix: restore geometry before the new object's first behavior update. */\n" +
"        if (o->oLannerixRespawnHasModel) {\n" +
"            spawnedObject->header.gfx.sharedChild = o->oLannerixRespawnModel;\n" +
"        }\n" +
"        spawnedObject->oBhvParams = o->oBhvParams;");
        }
        plan.Write(path, source);
    }
}
