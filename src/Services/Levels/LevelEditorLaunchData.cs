/*
 * Builds the object list for one area of a level by merging three sources in order. It starts with
 * placements parsed from the level's script.c, then adds macro objects from the macro.inc.c file
 * holding the area's macro list, then special objects found in the area's collision source. Macro
 * and special objects are appended to the list returned by script parsing. A failure in the macro
 * or special stage is caught and printed to the console, and objects added before the failure are
 * still returned. Errors from the script.c stage are not caught here.
 */
using Sm64DecompLevelViewer.Models;

namespace Sm64DecompLevelViewer.Services.Levels;

internal static class LevelEditorLaunchData
{
    public static List<LevelObject> LoadObjects(LevelMetadata selectedLevel, string projectRoot, string areaName, string collisionFilePath, int areaIndex, MacroObjectParser macroParser)
    {
        // Load script.c
        string scriptPath = Path.Combine(selectedLevel.LevelPath, "script.c");
        var parser = new ObjectParser();
        var objects = parser.ParseScriptFile(scriptPath, areaIndex);
        
        // Load model_ids.h and LoadModel mappings for proper model names
        string? modelIdsPath = ProjectCatalog.ResolveIncludePath(selectedLevel.LevelPath, projectRoot, "model_ids.h");
        // A missing model_ids.h leaves this mapping empty, so no special-object model can later be
        // resolved by numeric ID.
        var modelIdMapping = modelIdsPath != null ? parser.ParseModelIds(modelIdsPath) : new Dictionary<string, int>();
        var modelToGeo = parser.ParseLoadModels(scriptPath);

        // Create reverse lookups for normalization
        var idToGeo = new Dictionary<int, string>();
        // Only LoadModel names that are also defined in model_ids.h get an entry; when two names
        // share an ID, the later one in the LoadModel map wins.
        foreach (var kvp in modelToGeo)
        {
            if (modelIdMapping.TryGetValue(kvp.Key, out int id))
            {
                idToGeo[id] = kvp.Value;
            }
        }

        // Parse macros.inc.c for MARIO_SPAWNs etc
        try
        {
            string macroName = parser.ParseMacroListName(scriptPath, areaIndex);
            // A null list name or an empty project root skips macro loading entirely.
            if (macroName != null && !string.IsNullOrEmpty(projectRoot))
            {
                var presets = new Dictionary<string, MacroPreset>();
                string presetsPath = Path.Combine(projectRoot, "include", "macro_presets.inc.c");
                // Presets are looked up under include first, then under howtomake/include; if
                // neither exists, the macro parser receives an empty preset map.
                if (!File.Exists(presetsPath))
                    presetsPath = Path.Combine(projectRoot, "howtomake", "include", "macro_presets.inc.c");

                if (File.Exists(presetsPath))
                {
                    presets = macroParser.ParsePresets(presetsPath);
                }

                string levelDir = selectedLevel.LevelPath;
                var allMacroFiles = Directory.GetFiles(levelDir, "macro.inc.c", SearchOption.AllDirectories);
                
                foreach (var macroFile in allMacroFiles)
                {
                    string content = File.ReadAllText(macroFile);
                    // Files are matched by plain substring on the list name, and only the first
                    // match in Directory.GetFiles order is parsed.
                    if (content.Contains(macroName))
                    {
                        var macroObjects = macroParser.ParseMacroFile(macroFile, presets);
                        objects.AddRange(macroObjects);
                        break;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"Error loading macro objects: {ex.Message}");
        }
        
        // Parse collision.inc.c for special objects
        try
        {
            // Both must be non-null. areaName is only tested here, while the collision path
            // supplies the text and becomes each special object's SourceFile.
            if (areaName != null && collisionFilePath != null)
            {
                var specialParser = new SpecialObjectParser();
                
                // Load special_presets.inc.c from level base or project base folder
                var presetMapping = new Dictionary<string, string>();
                string? special_presetsPath = ProjectCatalog.ResolveIncludePath(selectedLevel.LevelPath, projectRoot, "special_presets.inc.c");
                if (special_presetsPath != null)
                {
                    presetMapping = specialParser.ParsePresets(special_presetsPath);
                }

                // Parse collision.inc.c for special objects
                string colContent = ActorSourceReader.Read(collisionFilePath, null, true, false, false, null);
                
                // Reads argument i of a call out of the collision text.
                string Argument(int i, CSourceCall call) => call.Argument(colContent, i);

                // All three special-object macro forms are gathered together; the loop below tells
                // them apart by argument count.
                var spots = CSourceCalls
                    .Read(colContent, n => n is "SPECIAL_OBJECT" or "SPECIAL_OBJECT_WITH_YAW" or "SPECIAL_OBJECT_WITH_YAW_AND_PARAM");
                foreach (var call in spots)
                {
                    // A fifth argument is a yaw in 256ths of a turn, converted to degrees: 64 ×
                    // 360/256 = 90, and 192 gives 270. Without that argument the yaw is 0.
                    int Ry = call.Arguments.Count > 4 ? (int)Math.Round(int.Parse(Argument(4, call)) * (360.0 / 256.0)) : 0;
                    // Coordinates must be integer literals, because int.Parse throws on anything
                    // else. The outer catch logs that error and ends this stage, keeping the
                    // specials already added. The call's start offset and length are stored so the
                    // object maps back to its text.
                    AddSpecial(Argument(0, call), int.Parse(Argument(1, call)), int.Parse(Argument(2, call)), int.Parse(Argument(3, call)), Ry, call.Arguments.Count > 5 ? Argument(5, call) : null, collisionFilePath, call.Start, call.End - call.Start);
                }

                void AddSpecial(string preset, int x, int y, int z, int ry, string? rawParams, string sourceFile, int sourceIndex, int sourceLength)
                {
                    // Presets with no entry in special_presets.inc.c are skipped without any
                    // message.
                    if (presetMapping.TryGetValue(preset, out string? modelName))
                    {
                        // Geo layout name to correct model name since we might be using an orphaned geo layout
                        string resolvedModelName = modelName;
                        int targetId = -1;
                        // A preset model given as a number, either 0x-prefixed hex or decimal,
                        // goes into targetId; a symbolic name leaves it at -1.
                        if (modelName.StartsWith("0x")) int.TryParse(modelName.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out targetId);
                        else if (int.TryParse(modelName, out int legacyIntPreset)) targetId = legacyIntPreset;

                        // A model that script.c already loads by this name is used unchanged.
                        // Otherwise the model's numeric ID, taken from the preset or from
                        // model_ids.h, picks the first LoadModel name with that same ID. Example:
                        // preset model 0x1F gives id 31; if a LoadModel name maps to 31 in
                        // model_ids.h, that name replaces the preset's.
                        if (!modelToGeo.ContainsKey(modelName))
                        {
                            int id = targetId;
                            if (id == -1 && modelIdMapping.TryGetValue(modelName, out int parsedId))
                            {
                                id = parsedId;
                            }
                            
                            if (id != -1 && idToGeo.TryGetValue(id, out string? geoName))
                            {
                                resolvedModelName = modelToGeo.Keys.FirstOrDefault(k => modelIdMapping.TryGetValue(k, out int mId) && mId == id) ?? modelName;
                            }
                        }

                        uint paramVal = 0;
                        // Params accept 0x-prefixed hex or decimal. A value that fails to parse
                        // leaves Params at 0, while RawParams keeps the original text.
                        if (rawParams != null)
                        {
                            if (rawParams.StartsWith("0x")) uint.TryParse(rawParams.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out paramVal);
                            else uint.TryParse(rawParams, out paramVal);
                        }
                        
                        objects.Add(new LevelObject
                        {
                            ModelName = resolvedModelName,
                            PresetName = preset,
                            Behavior = "(Special Object)",
                            X = x,
                            Y = y,
                            Z = z,
                            RY = ry,
                            Params = paramVal,
                            RawParams = rawParams,
                            SourceFile = sourceFile,
                            SourceIndex = sourceIndex,
                            SourceLength = sourceLength,
                            AreaIndex = areaIndex,
                            SourceType = ObjectSourceType.Special
                        });
                    }
                }
            }
        }
        catch (Exception ex) { Console.WriteLine("Error loading special objects: " + ex.Message); }

        // Script objects come first, followed by macro objects and then special objects in
        // collision-file order.
        return objects;
    }

    private static readonly System.Text.RegularExpressions.Regex SpecialObjectPattern = new(@"SPECIAL_OBJECT\s*\(\s*(?:/\*.*?\*/\s*)?([^,]+)\s*,\s*(?:/\*.*?\*/\s*)?(-?\d+)\s*,\s*(?:/\*.*?\*/\s*)?(-?\d+)\s*,\s*(?:/\*.*?\*/\s*)?(-?\d+)\s*\)[\s,]*", System.Text.RegularExpressions.RegexOptions.Compiled);
    private static readonly System.Text.RegularExpressions.Regex SpecialObjectWithYawPattern = new(@"SPECIAL_OBJECT_WITH_YAW\s*\(\s*(?:/\*.*?\*/\s*)?([^,]+)\s*,\s*(?:/\*.*?\*/\s*)?(-?\d+)\s*,\s*(?:/\*.*?\*/\s*)?(-?\d+)\s*,\s*(?:/\*.*?\*/\s*)?(-?\d+)\s*,\s*(?:/\*.*?\*/\s*)?(-?\d+)\s*\)[\s,]*", System.Text.RegularExpressions.RegexOptions.Compiled);
    private static readonly System.Text.RegularExpressions.Regex SpecialObjectWithYawAndParamPattern = new(@"SPECIAL_OBJECT_WITH_YAW_AND_PARAM\s*\(\s*(?:/\*.*?\*/\s*)?([^,]+)\s*,\s*(?:/\*.*?\*/\s*)?(-?\d+)\s*,\s*(?:/\*.*?\*/\s*)?(-?\d+)\s*,\s*(?:/\*.*?\*/\s*)?(-?\d+)\s*,\s*(?:/\*.*?\*/\s*)?(-?\d+)\s*,\s*(?:/\*.*?\*/\s*)?([^)]+)\)[\s,]*", System.Text.RegularExpressions.RegexOptions.Compiled);
}
