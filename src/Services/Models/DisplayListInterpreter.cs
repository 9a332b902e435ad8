/*
 * Turns the display-list text of an SM64 model source into mesh vertices and triangles.
 * ParseDisplayLists first cuts each named list body out of the text and records its light, texture
 * and sub-list calls in order. It then walks the call graph to push joint index, matrix, light and
 * texture state from callers down to callees, and writes the joint and matrix results back into
 * the mesh and the transformation map. When geo instances are supplied, ExecuteDisplayList replays
 * each one recursively in render-layer order with full material state; otherwise
 * ProcessDisplayList replays each reachable list once with the light and texture it inherited.
 * Both emitters keep an RSP vertex-buffer array that maps slot numbers to mesh vertex indices,
 * which is how triangle commands find their vertices.
 */
using OpenTK.Mathematics;
using Sm64DecompLevelViewer.Models;
using System.Text.RegularExpressions;

namespace Sm64DecompLevelViewer.Services.Models;

/// <summary>
/// Resolves the authored SM64 display-list graph and material state.
/// </summary>
internal sealed class DisplayListInterpreter
{
    /// <summary>
    /// Fills mesh from content. mesh.DlToJointIndex and transformations, when present, are read as
    /// seeds and are also updated in place with every joint and matrix the graph walk derives, so
    /// callers see the propagated entries after return. With a non-empty instance list, geometry
    /// comes only from ExecuteDisplayList and the method returns early. Otherwise it falls back to
    /// one ProcessDisplayList call per parsed list.
    /// </summary>
    internal void ParseDisplayLists(string content, Dictionary<string, List<ModelVertex>> vertexArrays,
        VisualMesh mesh, Dictionary<string, Matrix4>? transformations,
        List<GeoDisplayListInstance>? displayListInstances = null)
    {
        // Match gsSPDisplayList commands with proper brace matching
        MatchCollection displayListMatches = ModelSourcePatterns.DisplayListPattern.Matches(content);


        // Maps each list name to its body text; a name authored twice keeps the body found last.
        Dictionary<string, string> dlContents = [];


        // Extract display list contents with proper brace matching
        foreach (Match match in displayListMatches)
        {
            string dlName = match.Groups[1].Value;
            int startIndex = match.Index + match.Length;
            // The count starts at one because the scan is taken to begin just inside the list's
            // opening brace. It stops as soon as the count returns to zero, so nested braces
            // inside the body are skipped over.
            int braceCount = 1;
            int endIndex = startIndex;


            // Find matching closing brace
            for (int i = startIndex; i < content.Length && braceCount > 0; i++)
            {
                if (content[i] == '{') braceCount++;
                if (content[i] == '}') braceCount--;
                // endIndex ends on the closing brace itself, so the slice below excludes it. For
                // example, if the text after the match is " A, B };", the loop stops on the brace
                // and the body is " A, B ".
                endIndex = i;
            }


            string dlContent = content[startIndex..endIndex];
            dlContents[dlName] = dlContent;
        }


        // Find sub-display list calls
        Regex callDlPattern = new(@"gsSPDisplayList\(\s*(\w+)\s*\)", RegexOptions.Compiled);


        // Holds, per list, the ordered (kind, value) pairs used by both graph walks. Only light,
        // texture and sub-list call commands are kept here; vertex and triangle commands are read
        // later by the emitters.
        Dictionary<string, List<(string, string)>> displayListSequences = [];
        // 1. Get every 'gsSPSetLights' command in order
        // 2. Get every 'gsDPSetTextureImage' command in order (Material switches)
        // 3. Get sub-display list calls that are nested

        foreach (KeyValuePair<string, string> kvp in dlContents)
        {
            string dlName = kvp.Key;
            string dlBody = kvp.Value;
            // Step 1: Collect all command matches with their positions
            MatchCollection lightMatches = ModelSourcePatterns.SpLightPattern.Matches(dlBody);

            MatchCollection textureMatches = ModelSourcePatterns.SetTextureImagePattern.Matches(dlBody);

            MatchCollection dlCallMatches = callDlPattern.Matches(dlBody);
            // Step 2: Combine and sort by position in file
            List<(int Position, string Type, string Value)> commands = [];
            foreach (Match m in lightMatches) commands.Add((m.Index, "light", m.Groups[1].Value));
            foreach (Match m in textureMatches) commands.Add((m.Index, "texture", m.Groups[1].Value));
            foreach (Match m in dlCallMatches) commands.Add((m.Index, "calldl", m.Groups[1].Value));
            // Sorting by character offset restores authored order. The walk depends on that order,
            // because a light or texture only affects the calls that come after it in the same
            // list.
            commands.Sort((a, b) => a.Position.CompareTo(b.Position));

            // Step 3: Store the ordered sequence for this DL
            displayListSequences[dlName] = commands.Select(c => (c.Type, c.Value)).ToList();
        }


        // Holds the light and texture symbols handed down to each callee by its callers. The first
        // walk fills these, and ProcessDisplayList later reads them as each list's starting
        // material.
        Dictionary<string, string> inheritedTextures = [];
        Dictionary<string, string> inheritedLights = [];

        // Graph-walking variables. Edges carry persistent light/texture state
        // from calling DL to callee.

        Dictionary<string, int> dlJointState = [];
        // Holds the matrix per list, seeded from transformations and copied to callees. After the
        // walk the entries are copied back into transformations.
        Dictionary<string, Matrix4> dlMatrixState = [];
        // Work queue of lists whose state must be passed on to their callees; a list may be queued
        // more than once.
        Queue<string> dlTraversalQueue = new();

        // Seed the traversal with the known joint bindings.
        if (mesh.DlToJointIndex != null)
        {
            foreach (KeyValuePair<string, int> kvp in mesh.DlToJointIndex)
            {
                dlJointState[kvp.Key] = kvp.Value;
                dlTraversalQueue.Enqueue(kvp.Key);
            }
        }

        // Seed the known transformation matrices, then copy them
        // down the authored DL-call graph below.
        if (transformations != null)
        {
            foreach (KeyValuePair<string, Matrix4> kvp in transformations)
            {
                dlMatrixState[kvp.Key] = kvp.Value;
                // A list already queued from the joint map is not queued a second time here, but
                // its matrix is still recorded.
                if (!dlJointState.ContainsKey(kvp.Key))
                {
                    dlTraversalQueue.Enqueue(kvp.Key);
                }
            }
        }

        // Some authored display lists have underscore and `_dl` spellings and
        // both can carry the proven joint state before traversal.
        foreach (string dlName in dlContents.Keys)
        {
            // Copying only goes from a plain name to its '_dl' counterpart, so names that already
            // carry the suffix are skipped.
            if (dlName.EndsWith("_dl")) continue;

            string dlNameWithSuffix = dlName + "_dl";

            if (dlContents.ContainsKey(dlNameWithSuffix))
            {
                bool changed = false;

                // The copy happens only when the suffixed name has no joint of its own, so a
                // binding authored for it is never overwritten. Example: 'body' bound to joint 3
                // with 'body_dl' unbound gives 'body_dl' joint 3, and 'body_dl' is then queued.
                if (dlJointState.TryGetValue(dlName, out int jointIndex) && !dlJointState.ContainsKey(dlNameWithSuffix))
                {
                    dlJointState[dlNameWithSuffix] = jointIndex;
                    changed = true;
                }

                if (dlMatrixState.TryGetValue(dlName, out Matrix4 dlMatrix) && !dlMatrixState.ContainsKey(dlNameWithSuffix))
                {
                    dlMatrixState[dlNameWithSuffix] = dlMatrix;
                    changed = true;
                }

                if (changed)
                {
                    dlTraversalQueue.Enqueue(dlNameWithSuffix);
                }
            }
        }

        // Traverse the DL-call graph with edge propagation. Reaching the same DL
        // from different parents can unlock new light/texture state, so the
        // join is re-queued until no state changes or the DL hits its cap.
        Dictionary<string, int> dlVisitCount = [];
        // Each dequeue re-reads the list's inherited and own state, so a list queued twice sees
        // the latest values on both visits.
        while (dlTraversalQueue.Count > 0)
        {
            string currentDl = dlTraversalQueue.Dequeue();

            // A called name with no parsed body keeps the state given to it, but it has no calls
            // through which to pass that state on.
            if (!displayListSequences.TryGetValue(currentDl, out List<(string Type, string Value)>? sequence))
                continue;

            // State carried into this DL from its parent (edge propagation).
            // Local light/texture commands below still win.
            string? currentLight = inheritedLights.TryGetValue(currentDl, out string? incomingLight) ? incomingLight : null;
            string? currentTexture = inheritedTextures.TryGetValue(currentDl, out string? incomingTexture) ? incomingTexture : null;

            // Capture parent state before processing commands so this DL's own
            // local light/texture sets don't leak backward into it later.
            int? parentJointIndex = dlJointState.TryGetValue(currentDl, out int idx) ? idx : null;
            Matrix4? parentMatrix = dlMatrixState.TryGetValue(currentDl, out Matrix4 mat) ? mat : null;

            // Walk the ordered command stream of this display list.
            foreach ((string type, string value) in sequence)
            {
                // A light or texture command replaces the current value only for the calls that
                // follow it in this list. The entry in inheritedLights or inheritedTextures for
                // this list itself is left unchanged.
                if (type == "light")
                {
                    currentLight = value;
                    continue;
                }

                if (type == "texture")
                {
                    currentTexture = value;
                    continue;
                }

                // Call a sub-display-list and carry the current parent material
                // plus the resolved joint/matrix state into it.
                if (type == "calldl")
                {
                    string subListName = value;
                    bool changed = false;

                    // Propagate current material state into the child (without leaking back into us).
                    if (currentLight != null)
                    {
                        // Overwrites whatever another caller stored before, so when two callers
                        // pass different lights the one processed last wins. The child is flagged
                        // for a revisit only when the value actually differs.
                        if (!inheritedLights.TryGetValue(subListName, out string? existingSubLight) ||
                            existingSubLight != currentLight)
                        {
                            inheritedLights[subListName] = currentLight;
                            changed = true;
                        }
                    }
                    if (currentTexture != null)
                    {
                        if (!inheritedTextures.TryGetValue(subListName, out string? existingSubTexture) ||
                            existingSubTexture != currentTexture)
                        {
                            inheritedTextures[subListName] = currentTexture;
                            changed = true;
                        }
                    }


                    // Propagate transformation matrix
                    if (parentJointIndex.HasValue)
                    {
                        // Same last-writer rule for the joint: the child takes the joint its
                        // caller held on entry, replacing any different joint stored earlier.
                        if (!dlJointState.TryGetValue(subListName, out int existingIdx) || existingIdx != parentJointIndex.Value)
                        {
                            dlJointState[subListName] = parentJointIndex.Value;
                            changed = true;
                        }
                    }

                    if (parentMatrix.HasValue)
                    {
                        if (!dlMatrixState.TryGetValue(subListName, out Matrix4 existingMat) || existingMat != parentMatrix.Value)
                        {
                            dlMatrixState[subListName] = parentMatrix.Value;
                            changed = true;
                        }
                    }


                    // Re-visit the child when we learned something new (e.g. a
                    // later parent path supplies different material/joint state).
                    // Cap revisits so cyclic call graphs can't loop forever.
                    if (changed)
                    {
                        // Only re-queues caused by a change count toward the cap, and seed entries
                        // are not counted. After ten such re-queues a list is no longer revisited
                        // even if its state keeps changing, which bounds the walk over cyclic call
                        // graphs.
                        int visits = dlVisitCount.TryGetValue(subListName, out int v) ? v : 0;
                        if (visits < 10)
                        {
                            dlVisitCount[subListName] = visits + 1;
                            dlTraversalQueue.Enqueue(subListName);
                        }
                    }
                }
            }
        }



        // Collects the lists reachable from the joint map through sub-list calls, under either
        // spelling. The set is used only to filter the fallback path below.
        HashSet<string> traversedDLs = [];

        if (mesh.DlToJointIndex != null && mesh.DlToJointIndex.Count > 0)
        {
            Queue<string> traversalQueue = new();

            // Seed the traversal with every DL the joint mapping references.
            foreach (string key in mesh.DlToJointIndex.Keys)
            {
                // Seed names are added even when no body exists for them. Such names do no harm
                // later, because the fallback loop iterates only over parsed bodies.
                if (traversedDLs.Add(key))
                    traversalQueue.Enqueue(key);
            }

            // Seed both spelling variants that exist in the model so whichever
            // one joint binding happens to use as the traversal root is covered.
            foreach (string key in mesh.DlToJointIndex.Keys)
            {
                if (!key.EndsWith("_dl"))
                {
                    // If key is 'name', try name_dl
                    string keyWithSuffix = key + "_dl";
                    if (dlContents.ContainsKey(keyWithSuffix) && traversedDLs.Add(keyWithSuffix))
                        traversalQueue.Enqueue(keyWithSuffix);
                }
                else
                {
                    // If key is 'name_dl', try name
                    string keyWithoutSuffix = key[..^3];
                    // key[..^3] drops the three characters '_dl'. Unlike the seeds above, the
                    // other spelling is queued only when a body with that name exists.
                    if (dlContents.ContainsKey(keyWithoutSuffix) && traversedDLs.Add(keyWithoutSuffix))
                        traversalQueue.Enqueue(keyWithoutSuffix);
                }
            }

            // Runs a breadth-first reachability walk. traversedDLs.Add both marks and tests a
            // name, so each name is queued at most once and cycles terminate.
            while (traversalQueue.Count > 0)
            {
                string currentDl = traversalQueue.Dequeue();

                // Add the other spelling variant
                if (!currentDl.EndsWith("_dl"))
                {
                    string dlWithSuffix = currentDl + "_dl";
                    if (dlContents.ContainsKey(dlWithSuffix) && traversedDLs.Add(dlWithSuffix))
                        traversalQueue.Enqueue(dlWithSuffix);
                }
                else
                {
                    string dlWithoutSuffix = currentDl[..^3];
                    if (dlContents.ContainsKey(dlWithoutSuffix) && traversedDLs.Add(dlWithoutSuffix))
                        traversalQueue.Enqueue(dlWithoutSuffix);
                }

                // Walk the ordered commands for sub-DL calls
                if (displayListSequences.TryGetValue(currentDl, out List<(string Type, string Value)>? sequence))
                {
                    foreach ((string Type, string Value) in sequence)
                    {
                        if (Type == "calldl")
                        {
                            string subListName = Value;
                            // Calls to names with no parsed body are not followed.
                            if (dlContents.ContainsKey(subListName) && traversedDLs.Add(subListName))
                                traversalQueue.Enqueue(subListName);
                        }
                    }
                }
            }
        }

        // Save the discovered joint bindings before render layers execute.
        foreach (KeyValuePair<string, int> kvp in dlJointState)
        {
            // dlJointState gets entries only when they are seeded from mesh.DlToJointIndex or
            // derived from those seeds, so this loop runs only when that map is non-null. Existing
            // entries are overwritten with the propagated joint.
            mesh.DlToJointIndex[kvp.Key] = kvp.Value;
        }

        if (transformations != null)
        {
            foreach (KeyValuePair<string, Matrix4> kvp in dlMatrixState)
            {
                transformations[kvp.Key] = kvp.Value;
            }
        }
        // Sixty-four slots, each holding the mesh vertex index last loaded into that RSP buffer
        // position. The array is shared by every ProcessDisplayList call, and each call clears it
        // first.
        int[] rspVertexBuffer = new int[64];
        // Instance path: material state lives in the locals below, is passed by ref through
        // ExecuteDisplayList, and carries over from one instance to the next until the render
        // layer changes.
        if (displayListInstances != null && displayListInstances.Count > 0)
        {
            HashSet<string> executedPaths = [];
            string? textureSymbol = null;
            string? lightSymbol = null;
            bool textureEnabled = false;
            Vector2 textureScale = Vector2.One;
            bool blendTextureWithShade = false;
            TextureAddressMode sInput = TextureAddressMode.Repeat, tInput = TextureAddressMode.Repeat;
            bool lightingEnabled = true;
            bool decalTexture = false;
            TextureCommandState textureCommands = new();
            // Starts as a no-layer marker, so the first instance with any other layer value
            // triggers the reset below.
            int currentRenderLayer = -1;

            // Execute the linked model graph in render-layer order. Keep material,
            // vertex-buffer, geometry-mode and texture-command state per layer so
            // one layer does not inherit settings from an earlier layer.
            foreach (GeoDisplayListInstance instance in displayListInstances.OrderBy(instance => instance.RenderLayer))
            {
                // OrderBy is stable, so instances of one layer run in their list order and share
                // material state. Instances with no display-list name are skipped without touching
                // that state.
                if (string.IsNullOrEmpty(instance.DisplayListName)) continue;
                // Entering a new layer resets every material flag and the texture-command tracker
                // to their defaults: lighting on, texturing off, unit UV scale and Repeat
                // addressing.
                if (currentRenderLayer != instance.RenderLayer)
                {
                    currentRenderLayer = instance.RenderLayer;
                    textureSymbol = null;
                    lightSymbol = null;
                    textureEnabled = false;
                    textureScale = Vector2.One;
                    blendTextureWithShade = false;
                    sInput = tInput = TextureAddressMode.Repeat;
                    lightingEnabled = true;
                    decalTexture = false;
                    textureCommands = new();
                }
                mesh.DisplayListNames.Add(instance.DisplayListName);
                mesh.MainDisplayListName ??= instance.DisplayListName;
                // Each instance gets its own empty vertex buffer, so its triangles never index
                // vertices loaded by another instance.
                int[] executionVertexBuffer = new int[64];
                // executedPaths acts as the call stack of the current instance, starting with its
                // root, so recursion cannot re-enter a list that is already being executed.
                executedPaths.Clear();
                executedPaths.Add(instance.DisplayListName);
                ExecuteDisplayList(instance.DisplayListName, instance, dlContents, vertexArrays, mesh,
                    executionVertexBuffer, ref textureSymbol, ref lightSymbol, ref textureEnabled,
                    ref textureScale, ref blendTextureWithShade, ref sInput, ref tInput,
                    ref lightingEnabled, ref decalTexture, executedPaths, 0, textureCommands);
            }
            // The fallback per-list path below runs only when no instances are given.
            return;
        }


        // Now process each DL, being careful not to duplicate vertices
        foreach (KeyValuePair<string, string> kvp in dlContents)
        {
            string dlName = kvp.Key;
            string dlBody = kvp.Value;

            // If we have joint bindings, only process DLs reached from them
            if (mesh.DlToJointIndex != null && mesh.DlToJointIndex.Count > 0 && !traversedDLs.Contains(dlName))
                continue;


            // With a non-empty joint map, lists the reachability walk did not reach were skipped
            // above; without a map, every parsed list is emitted.
            mesh.DisplayListNames.Add(dlName);


            // Set main display list for compatibility
            mesh.MainDisplayListName ??= dlName;


            // Each list is emitted once here, however many callers it has, using its inherited
            // texture and light and the matrix propagated to it.
            ProcessDisplayList(dlBody, vertexArrays, mesh, dlName,
                transformations, inheritedTextures, inheritedLights, rspVertexBuffer);
        }


    }

    /// <summary>
    /// Replays one list's commands in authored order and appends vertices and triangles to mesh.
    /// All material state is passed by ref, and the vertex buffer and textureCommands are shared,
    /// so changes made inside a callee stay in effect for the caller after the call returns.
    /// callStack holds the lists on the current path, and depth counts how far the current list is
    /// nested below the root.
    /// </summary>
    internal void ExecuteDisplayList(string dlName, GeoDisplayListInstance instance,
        Dictionary<string, string> dlContents,
        Dictionary<string, List<ModelVertex>> vertexArrays,
        VisualMesh mesh, int[] rspVertexBuffer,
        ref string? currentTextureSymbol, ref string? currentLightSymbol, ref bool textureEnabled,
        ref Vector2 textureScale, ref bool blendTextureWithShade, ref TextureAddressMode addressS,
        ref TextureAddressMode addressT, ref bool lightingEnabled, ref bool decalTexture,
        HashSet<string> callStack, int depth, TextureCommandState textureCommands)
    {
        // Calls nested more than 16 levels below the root are ignored; together with callStack
        // this bounds the recursion.
        if (depth > 16) return;
        string resolvedDlName = dlName;
        // Falls back to the other spelling: 'x' resolves to 'x_dl', and 'x_dl' resolves to 'x'. A
        // name found under neither spelling is skipped. Triangles record the resolved name as
        // their source list.
        if (!dlContents.TryGetValue(resolvedDlName, out string? content))
        {
            if (dlContents.TryGetValue(dlName + "_dl", out content)) resolvedDlName = dlName + "_dl";
            else if (dlName.EndsWith("_dl") && dlContents.TryGetValue(dlName[..^3], out content)) resolvedDlName = dlName[..^3];
            else return;
        }

        // Execute one display list
        MatchCollection vertexMatches = ModelSourcePatterns.SpVertexPattern.Matches(content);
        MatchCollection tri2Matches = ModelSourcePatterns.Sp2TrianglesPattern.Matches(content);
        MatchCollection tri1Matches = ModelSourcePatterns.Sp1TrianglePattern.Matches(content);
        MatchCollection textureMatches = ModelSourcePatterns.SetTextureImagePattern.Matches(content);
        MatchCollection lightMatches = ModelSourcePatterns.SpLightPattern.Matches(content);
        MatchCollection callMatches = new Regex(@"gsSPDisplayList\(\s*(\w+)\s*\)", RegexOptions.Compiled).Matches(content);
        // Takes only the last argument of gsSPTexture, its on/off flag. The scale arguments are
        // read by a separate pattern below.
        MatchCollection textureStateMatches = Regex.Matches(content, @"gsSPTexture\([^)]*,\s*(G_ON|G_OFF|1|0)\s*\)");
        MatchCollection combineMatches = Regex.Matches(content, @"gsDPSetCombineMode\(\s*(\w+)\s*,[^)]*\)");
        MatchCollection geometryMatches = Regex.Matches(content, @"gsSP(Set|Clear)GeometryMode\(([^)]*)\)");
        MatchCollection lights1Matches = Regex.Matches(content, @"gsSPSetLights1\(\s*(\w+)\s*\)");
        MatchCollection branchMatches = Regex.Matches(content, @"gsSPBranchList\(\s*(\w+)\s*\)");

        List<(int Pos, string Type, Match M)> commands = [];
        foreach (Match match in vertexMatches) commands.Add((match.Index, "vertex", match));
        foreach (Match match in tri2Matches) commands.Add((match.Index, "tri2", match));
        foreach (Match match in tri1Matches) commands.Add((match.Index, "tri1", match));
        foreach (Match match in textureMatches) commands.Add((match.Index, "texture", match));
        // Tile and texture-load commands are read as whole C calls rather than matched by regex,
        // so arguments spread over several lines are kept.
        foreach (CSourceCall texturePreamble in CSourceCalls.Read(content, name =>
            name is "gsDPSetTile" or "gsDPLoadBlock" or "gsDPLoadTile" or "gsDPSetTileSize" || name.StartsWith("gsDPLoadTexture")))
        {
            // gsDPSetTile becomes 'tile', and any gsDPLoadTexture* macro becomes 'loadTexture',
            // with group 1 the image symbol and group 2 the remaining arguments. All other matched
            // calls become 'textureRestore', which reaches only textureCommands.Track.
            string authoredCommand = texturePreamble.Text(content); if (texturePreamble.Name is "gsDPSetTile") commands.Add((texturePreamble.Start, "tile", Regex.Match(authoredCommand, @"gsDPSetTile\(([\s\S]*)\)"))); else if (texturePreamble.Name.StartsWith("gsDPLoadTexture")) commands.Add((texturePreamble.Start, "loadTexture", Regex.Match(authoredCommand, @"gsDPLoadTexture\w*\(\s*([^,]+)\s*,([\s\S]*)\)"))); else commands.Add((texturePreamble.Start, "textureRestore", Regex.Match(authoredCommand, @"[\s\S]+")));
        }
        foreach (Match match in lightMatches) commands.Add((match.Index, "light", match));
        foreach (Match match in callMatches) commands.Add((match.Index, "calldl", match));
        foreach (Match match in textureStateMatches) commands.Add((match.Index, "textureState", match));
        // Each entry shares its position with the textureState entry of the same gsSPTexture. The
        // two set unrelated fields, so their relative order after sorting does not matter.
        foreach (Match match in Regex.Matches(content, @"gsSPTexture\(\s*(0x[\da-fA-F]+|\d+)\s*,\s*(0x[\da-fA-F]+|\d+)\s*,")) commands.Add((match.Index, "textureScale", match));
        foreach (Match match in combineMatches) commands.Add((match.Index, "combine", match));
        foreach (Match match in geometryMatches) commands.Add((match.Index, "geometry", match));
        foreach (Match match in lights1Matches) commands.Add((match.Index, "light", match));
        foreach (Match match in branchMatches) commands.Add((match.Index, "branchdl", match));
        commands.Sort((a, b) => a.Pos.CompareTo(b.Pos));
        // Numbers each triangle command within this list, keyed by position. Example: a vertex
        // load, a tri2 at offset 100 and a tri1 at offset 140 give ordinals 0 and 1.
        Dictionary<int, int> commandOrdinal = commands.Where(c => c.Type is "tri1" or "tri2").Select((c, i) => (c.Pos, i)).ToDictionary(c => c.Pos, c => c.i);
        // Reads a gsSPTexture scale in hex or decimal as a fraction of 65536, with 0xffff treated
        // as exactly 1. Example: 0x8000 gives 32768 / 65536 = 0.5.
        static float Scale(string value) { int raw = value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? Convert.ToInt32(value[2..], 16) : int.Parse(value); return raw == 0xffff ? 1 : raw / 65536f; }

        foreach ((int pos, string type, Match match) in commands)
        {
            // Every command, including those handled below, is reported to textureCommands in
            // order before its own handling.
            textureCommands.Track(type, match.Value);
            if (type == "geometry")
            {
                // Geometry mode only toggles texture generation and lighting here.
                if (Regex.IsMatch(match.Groups[2].Value, @"\bG_TEXTURE_GEN\b")) textureCommands.TextureGenerated = match.Groups[1].Value == "Set";
                if (Regex.IsMatch(match.Groups[2].Value, @"\bG_LIGHTING\b")) lightingEnabled = match.Groups[1].Value == "Set";
                continue;
            }
            if (type == "tile")
            {
                string[] fields = match.Groups[1].Value.Split(',').Select(f => f.Trim()).ToArray();
                // Follows the gsDPSetTile argument order: field 4 is the tile, field 6 holds the T
                // clamp/mirror flags and field 9 the S flags. Only the render tile, written as
                // G_TX_RENDERTILE or 0, changes addressing, and a call without exactly 12
                // arguments is ignored.
                if (fields.Length == 12 && (fields[4] == "G_TX_RENDERTILE" || fields[4] == "0")) { addressT = Address(fields[6]); addressS = Address(fields[9]); }
                continue;
            }
            // Only the first combine argument is inspected. BLENDRGBA and BLENDRGBFADEA mark
            // texture-shade blending; any DECAL mode or G_CC_REPLACE marks a decal texture.
            if (type == "combine") { string fields = match.Groups[1].Value; blendTextureWithShade = fields is "G_CC_BLENDRGBA" or "G_CC_BLENDRGBFADEA"; decalTexture = match.Groups[1].Value.StartsWith("G_CC_DECAL") || match.Groups[1].Value == "G_CC_REPLACE"; continue; }
            if (type == "textureScale") { textureScale = new Vector2(Scale(match.Groups[1].Value), Scale(match.Groups[2].Value)); continue; }
            // 1 and G_ON enable texturing; the other matched values, G_OFF and 0, disable it.
            if (type == "textureState") { textureEnabled = match.Groups[1].Value is "G_ON" or "1"; continue; }
            if (type == "loadTexture")
            {
                string[] fields = match.Groups[2].Value.Split(',').Select(s => s.Trim()).ToArray();
                bool is4b = match.Value.StartsWith("gsDPLoadTextureBlock_4b");
                int addressIndex = is4b ? 4 : 5;
                // A 4b block load is fixed at 4 bits per texel. Other macros take their size from
                // field 1, so G_IM_SIZ_16b gives 16, and an unknown size or a too-short list gives
                // 0.
                int size = is4b ? 4 : fields.Length > 1 ? fields[1] switch { "G_IM_SIZ_4b" => 4, "G_IM_SIZ_8b" => 8, "G_IM_SIZ_16b" => 16, "G_IM_SIZ_32b" => 32, _ => 0 } : 0;
                // Width is field 1 for 4b loads and field 2 otherwise; it falls back to 0 when it
                // is missing or not a plain integer, such as a macro name.
                int widthIndex = is4b ? 1 : 2, width = fields.Length > widthIndex && int.TryParse(fields[widthIndex], out int authoredWidth) ? authoredWidth : 0;
                // SetImageAddress gets the image symbol plus the parsed size and width, and its
                // return value becomes the current texture symbol.
                currentTextureSymbol = textureCommands.SetImageAddress(match.Groups[1].Value, size, width);
                // 4b block loads carry no size argument, so their address flags come one field earlier.
                if (fields.Length > addressIndex + 1) { addressS = AddressU(fields[addressIndex]); addressT = AddressU(fields[addressIndex + 1]); }
                continue;
            }
            // A bare gsDPSetTextureImage passes no size or width.
            if (type == "texture") { currentTextureSymbol = textureCommands.SetImageAddress(match.Groups[1].Value, 0, 0); continue; }
            if (type == "light") { currentLightSymbol = match.Groups[1].Value; continue; }
            if (type == "calldl" || type == "branchdl")
            {
                string subDl = match.Groups[1].Value;
                // Recursion into a list already on the path is skipped. The name is removed again
                // after the call, so sibling calls can still run the same list.
                if (!callStack.Contains(subDl)) { callStack.Add(subDl); ExecuteDisplayList(subDl, instance, dlContents, vertexArrays, mesh, rspVertexBuffer, ref currentTextureSymbol, ref currentLightSymbol, ref textureEnabled, ref textureScale, ref blendTextureWithShade, ref addressS, ref addressT, ref lightingEnabled, ref decalTexture, callStack, depth + 1, textureCommands); callStack.Remove(subDl); }
                // A branch never returns to this list, so the rest of its commands are skipped,
                // even when the branch target was already on the call stack.
                if (type == "branchdl") break;
                continue;
            }
            if (type == "vertex")
            {
                string arrayName = match.Groups[1].Value;
                // Without a start argument the load begins at array element 0.
                int v0 = match.Groups[2].Success && !string.IsNullOrEmpty(match.Groups[2].Value) ? int.Parse(match.Groups[2].Value) : 0;
                int vCount = int.Parse(match.Groups[3].Value);
                int vBufferStart = int.Parse(match.Groups[4].Value);
                // An unknown array name leaves the buffer slots as they were.
                if (!vertexArrays.TryGetValue(arrayName, out List<ModelVertex>? authoredVertices)) continue;

                // Convert from the joint's local space into the instance
                // transform relative to the joint's world matrix.
                Matrix4 referenceToWorld = Matrix4.Identity;
                // Places the vertex by the instance transform and then maps it back through the
                // inverse joint world matrix, so reference positions are expressed relative to the
                // joint. Vertices without a joint keep the identity here.
                if (instance.JointIndex >= 0)
                {
                    // If the joint matrix cannot be inverted, the reference frame falls back to
                    // identity.
                    try { referenceToWorld = instance.Transform * Matrix4.Invert(instance.JointWorldMatrix); }
                    catch { referenceToWorld = Matrix4.Identity; }
                }
                // Stops at the end of the authored array, so a count that runs past the end loads
                // fewer vertices.
                for (int i = 0; i < vCount && i + v0 < authoredVertices.Count; i++)
                {
                    ModelVertex vertex = authoredVertices[i + v0];
                    // The reference position uses the joint-relative matrix; the
                    // render position applies instance.Transform exactly once.
                    Vector3 localPosition = new(vertex.X, vertex.Y, vertex.Z);
                    Vector3 lightedPosition = Vector3.TransformPosition(localPosition, referenceToWorld);
                    Vector3 renderPosition = Vector3.TransformPosition(localPosition, instance.Transform);
                    // Coordinates are rounded to integers, while UVs are multiplied by the
                    // gsSPTexture scale and truncated. Example: S = 2047 at scale 0.5 gives 1023.
                    ModelVertex transformed = new((int)Math.Round(renderPosition.X), (int)Math.Round(renderPosition.Y),
                        (int)Math.Round(renderPosition.Z), (int)(vertex.S * textureScale.X), (int)(vertex.T * textureScale.Y),
                        vertex.NX, vertex.NY, vertex.NZ, vertex.Alpha)
                    {
                        SourceArrayName = arrayName,
                        SourceTransform = instance.Transform,
                        SourceUvScale = textureScale,
                        SourceArrayIndex = v0 + i,
                        RefX = (int)Math.Round(lightedPosition.X),
                        RefY = (int)Math.Round(lightedPosition.Y),
                        RefZ = (int)Math.Round(lightedPosition.Z),
                        RestX = (int)Math.Round(renderPosition.X),
                        RestY = (int)Math.Round(renderPosition.Y),
                        RestZ = (int)Math.Round(renderPosition.Z),
                        JointIndex = instance.JointIndex
                    };
                    // The reference normal follows the joint-relative matrix, and the render
                    // normal follows the instance transform, matching the two positions above.
                    transformed.ReferenceNormal = Vector3.TransformNormal(vertex.ReferenceNormal, referenceToWorld);
                    transformed.SetNormal(Vector3.TransformNormal(vertex.ReferenceNormal, instance.Transform));
                    transformed.VertexColor = vertex.VertexColor;
                    transformed.Billboard = instance.Billboard;
                    // BillboardPosition is the vertex expressed relative to the billboard's rest
                    // world frame.
                    if (instance.Billboard != null)
                        transformed.BillboardPosition = Vector3.TransformPosition(localPosition, instance.Transform * Matrix4.Invert(instance.Billboard.RestWorldMatrix));
                    mesh.Vertices.Add(transformed);
                    int meshVertexIndex = mesh.Vertices.Count - 1;
                    // Slots at 64 or above are not recorded, although the vertex is still added to
                    // the mesh.
                    if (vBufferStart + i < rspVertexBuffer.Length) rspVertexBuffer[vBufferStart + i] = meshVertexIndex;
                }
                continue;
            }
            if (type == "tri2")
            {
                int i1 = int.Parse(match.Groups[1].Value), i2 = int.Parse(match.Groups[2].Value), i3 = int.Parse(match.Groups[3].Value);
                int i4 = int.Parse(match.Groups[4].Value), i5 = int.Parse(match.Groups[5].Value), i6 = int.Parse(match.Groups[6].Value);
                // The triangle's material symbol is the texture when texturing is on, falling back
                // to the light when no texture is set. When texturing is off, only the light is
                // used.
                string? shadeLight = textureEnabled ? currentTextureSymbol ?? currentLightSymbol : currentLightSymbol; // The texture symbol applies only when G_TEXTURE is active.
                // Each half of the tri2 is bounds-checked on its own, so one half can be dropped
                // while the other is kept. Both halves share a command ordinal and differ only in
                // SourceTrianglePart.
                if (i1 < rspVertexBuffer.Length && i2 < rspVertexBuffer.Length && i3 < rspVertexBuffer.Length) mesh.Triangles.Add(new ModelTriangle(rspVertexBuffer[i1], rspVertexBuffer[i2], rspVertexBuffer[i3], shadeLight) { SourceTextureRestore = textureCommands.Snapshot(), SourceTextureImage = currentTextureSymbol, SourceTextureEnabled = textureEnabled, SourceDisplayList = resolvedDlName, SourceCommandIndex = commandOrdinal[pos], SourceTrianglePart = 0, ShadeLightSymbol = currentLightSymbol, BlendTextureWithShade = textureEnabled && blendTextureWithShade, TextureOffset = textureEnabled ? textureCommands.ImageOffset : Vector2.Zero, TextureAddressS = addressS, TextureAddressT = addressT, TextureGenerated = textureEnabled && textureCommands.TextureGenerated, LightingEnabled = lightingEnabled, DecalTexture = textureEnabled && decalTexture });
                if (i4 < rspVertexBuffer.Length && i5 < rspVertexBuffer.Length && i6 < rspVertexBuffer.Length) mesh.Triangles.Add(new ModelTriangle(rspVertexBuffer[i4], rspVertexBuffer[i5], rspVertexBuffer[i6], shadeLight) { SourceTextureRestore = textureCommands.Snapshot(), SourceTextureImage = currentTextureSymbol, SourceTextureEnabled = textureEnabled, SourceDisplayList = resolvedDlName, SourceCommandIndex = commandOrdinal[pos], SourceTrianglePart = 1, ShadeLightSymbol = currentLightSymbol, BlendTextureWithShade = textureEnabled && blendTextureWithShade, TextureOffset = textureEnabled ? textureCommands.ImageOffset : Vector2.Zero, TextureAddressS = addressS, TextureAddressT = addressT, TextureGenerated = textureEnabled && textureCommands.TextureGenerated, LightingEnabled = lightingEnabled, DecalTexture = textureEnabled && decalTexture });
            }
            else if (type == "tri1")
            {
                int i1 = int.Parse(match.Groups[1].Value), i2 = int.Parse(match.Groups[2].Value), i3 = int.Parse(match.Groups[3].Value);
                string? shadeLight = textureEnabled ? currentTextureSymbol ?? currentLightSymbol : currentLightSymbol; // The texture symbol applies only when G_TEXTURE is active.
                // Same record as a tri2 half, with part 0; the texture-dependent flags are cleared
                // whenever texturing is off.
                if (i1 < rspVertexBuffer.Length && i2 < rspVertexBuffer.Length && i3 < rspVertexBuffer.Length) mesh.Triangles.Add(new ModelTriangle(rspVertexBuffer[i1], rspVertexBuffer[i2], rspVertexBuffer[i3], shadeLight) { SourceTextureRestore = textureCommands.Snapshot(), SourceTextureImage = currentTextureSymbol, SourceTextureEnabled = textureEnabled, SourceDisplayList = resolvedDlName, SourceCommandIndex = commandOrdinal[pos], SourceTrianglePart = 0, ShadeLightSymbol = currentLightSymbol, BlendTextureWithShade = textureEnabled && blendTextureWithShade, TextureOffset = textureEnabled ? textureCommands.ImageOffset : Vector2.Zero, TextureAddressS = addressS, TextureAddressT = addressT, TextureGenerated = textureEnabled && textureCommands.TextureGenerated, LightingEnabled = lightingEnabled, DecalTexture = textureEnabled && decalTexture });
            }
        }
    }

    /// <summary>
    /// Emits one list in the simpler mode used when no instances exist. It reads only vertex,
    /// triangle, texture and light commands, does not follow sub-list calls, and bakes the matrix
    /// propagated to this list into each vertex. Texture and light start from what the graph walk
    /// handed down to this list.
    /// </summary>
    internal void ProcessDisplayList(string dlContent, Dictionary<string, List<ModelVertex>> vertexArrays,
        VisualMesh mesh, string dlName, Dictionary<string, Matrix4>? transformations, Dictionary<string, string> inheritedTextures, Dictionary<string, string> inheritedLights, int[] rspVertexBuffer)
    {
        // The buffer is shared across calls, so clearing it keeps this list's triangles from
        // indexing vertices loaded by the previous list.
        Array.Clear(rspVertexBuffer, 0, rspVertexBuffer.Length);
        List<ModelVertex>? currentVertices = null;

        // Determine the correct texture and light symbols for this display list
        string? currentTexture = inheritedTextures.TryGetValue(dlName, out string? inheritedTex) ? inheritedTex : null;
        string? currentLight = inheritedLights.TryGetValue(dlName, out string? inheritedLight) ? inheritedLight : null;

        // Find all commands in order
        MatchCollection vertexMatches = ModelSourcePatterns.SpVertexPattern.Matches(dlContent);
        MatchCollection tri2Matches = ModelSourcePatterns.Sp2TrianglesPattern.Matches(dlContent);
        MatchCollection tri1Matches = ModelSourcePatterns.Sp1TrianglePattern.Matches(dlContent);
        MatchCollection textureMatches = ModelSourcePatterns.SetTextureImagePattern.Matches(dlContent);
        MatchCollection lightMatches = ModelSourcePatterns.SpLightPattern.Matches(dlContent);


        // Create a combined list with command types and their positions
        List<(int Position, string Type, Match M)> commands = [];


        // Add vertex commands
        foreach (Match match in vertexMatches)
        {
            commands.Add((match.Index, "vertex", match));
        }


        // Add triangle commands
        foreach (Match match in tri2Matches)
        {
            commands.Add((match.Index, "tri2", match));
        }


        foreach (Match match in tri1Matches)
        {
            commands.Add((match.Index, "tri1", match));
        }


        // Add texture commands
        foreach (Match match in textureMatches)
        {
            commands.Add((match.Index, "texture", match));
        }


        // Add light commands
        foreach (Match match in lightMatches)
        {
            commands.Add((match.Index, "light", match));
        }


        // Sort commands by their position in the display list
        commands.Sort((a, b) => a.Position.CompareTo(b.Position));


        // Ordinal of each triangle command within this display list, keyed by position.
        Dictionary<int, int> commandOrdinal = commands.Where(c => c.Type is "tri1" or "tri2").Select((c, i) => (c.Position, i)).ToDictionary(c => c.Position, c => c.i);
        // A display list without gsSPVertex borrows a matching movtex vertex
        // array and a default lava or water texture.
        if (!commands.Any(c => c.Type == "vertex") && vertexArrays.Count > 0)
        {
            // A list with no gsSPVertex of its own borrows the vertices of a matching movtex
            // array.
            foreach (KeyValuePair<string, List<ModelVertex>> arrayEntry in vertexArrays)
            {
                // Example: key 'movtex_tris_pool_data' becomes 'dl_pool' and matches any list
                // whose name contains that text. The first matching key wins because of the break
                // below.
                if (arrayEntry.Key.Contains("movtex") && dlName.Contains(arrayEntry.Key.Replace("movtex_tris_", "dl_").Replace("_data", "")))
                {
                    // The default is used only when no texture was inherited. 'lava' in either
                    // name picks the fire symbol first, then 'water' picks the water symbol;
                    // otherwise no texture is set.
                    currentTexture ??= arrayEntry.Key.Contains("lava") || dlName.Contains("lava") ? "fire_09001800" : arrayEntry.Key.Contains("water") || dlName.Contains("water") ? "water_09000000" : null;
                    for (int k = 0; k < arrayEntry.Value.Count; k++)
                    {
                        ModelVertex sourceVertex = arrayEntry.Value[k];
                        ModelVertex vertex = new(sourceVertex.X, sourceVertex.Y, sourceVertex.Z,
                            sourceVertex.S, sourceVertex.T, sourceVertex.NX, sourceVertex.NY, sourceVertex.NZ,
                            sourceVertex.Alpha) { RefX = sourceVertex.X, RefY = sourceVertex.Y, RefZ = sourceVertex.Z };
                        mesh.Vertices.Add(vertex);
                        // Vertices fill buffer slots from 0 upward. All of them are added to the
                        // mesh, but triangles can index only the first 64.
                        if (k < rspVertexBuffer.Length) rspVertexBuffer[k] = mesh.Vertices.Count - 1;
                    }
                    break;
                }
            }
        }


        // Execute commands in order
        foreach ((int _, string type, Match match) in commands)
        {
            if (type == "texture")
            {
                // A new material command only changes the symbol used by
                // the triangle commands that follow it.
                currentTexture = match.Groups[1].Value;
            }
            else if (type == "light")
            {
                // Replaces the light for the triangles that follow; it is used only when no
                // texture symbol is set.
                currentLight = match.Groups[1].Value;
            }
            else if (type == "vertex")
            {
                string arrayName = match.Groups[1].Value;
                int v0 = match.Groups[2].Success && !string.IsNullOrEmpty(match.Groups[2].Value) ? int.Parse(match.Groups[2].Value) : 0;
                int vCount = int.Parse(match.Groups[3].Value);
                int vBufferStart = int.Parse(match.Groups[4].Value);

                if (vertexArrays.TryGetValue(arrayName, out List<ModelVertex>? vertices))
                {
                    currentVertices = vertices;

                    Matrix4? jointTransform = null;
                    // Uses the matrix propagated to this list during the graph walk. Lists without
                    // one keep their authored coordinates.
                    if (transformations != null && dlName != null && transformations.TryGetValue(dlName, out Matrix4 jointMatrix))
                    {
                        jointTransform = jointMatrix;
                    }



                    for (int i = 0; i < vCount && i + v0 < vertices.Count; i++)
                    {
                        ModelVertex sourceVertex = vertices[i + v0];
                        // Ref keeps the authored coordinates as copied, while Rest below is set
                        // after any transform.
                        ModelVertex vertex = new(sourceVertex.X, sourceVertex.Y, sourceVertex.Z,
                            sourceVertex.S, sourceVertex.T, sourceVertex.NX, sourceVertex.NY, sourceVertex.NZ,
                            sourceVertex.Alpha) { RefX = sourceVertex.X, RefY = sourceVertex.Y, RefZ = sourceVertex.Z };

                        if (mesh.DlToJointIndex != null && dlName != null && mesh.DlToJointIndex.TryGetValue(dlName, out int jointIndex))
                        {
                            vertex.JointIndex = jointIndex;
                        }


                        if (jointTransform.HasValue)
                        {
                            // Bakes the joint matrix into the vertex itself, because this path
                            // keeps no per-instance transform.
                            vertex = ModelParsingPrimitives.ApplySingleTransform(vertex, jointTransform.Value);
                        }

                        // Rest records the position after the transform, so it matches the
                        // position that is rendered.
                        vertex.RestX = vertex.X;
                        vertex.RestY = vertex.Y;
                        vertex.RestZ = vertex.Z;


                        mesh.Vertices.Add(vertex);


                        // Calculate the index of this vertex in the mesh.Vertices list
                        int meshVertexIndex = mesh.Vertices.Count - 1;


                        // Map this vertex to the RSP buffer position with bounds checking
                        if (vBufferStart + i < rspVertexBuffer.Length)
                        {
                            // Writes past slot 63 are dropped; the vertex remains in the mesh but
                            // no triangle can reach it.
                            rspVertexBuffer[vBufferStart + i] = meshVertexIndex;
                        }
                    }
                }
            }
            else if (type == "tri2")
            {
                int i1 = int.Parse(match.Groups[1].Value);
                int i2 = int.Parse(match.Groups[2].Value);
                int i3 = int.Parse(match.Groups[3].Value);
                int i4 = int.Parse(match.Groups[4].Value);
                int i5 = int.Parse(match.Groups[5].Value);
                int i6 = int.Parse(match.Groups[6].Value);


                // Unlike ExecuteDisplayList, no texture-enable flag is checked here: any texture
                // symbol seen wins over the light.
                string? textureToUse = currentTexture ?? currentLight;


                // Each half is kept only if all three of its indices fall within the 64-slot
                // buffer.
                if (i1 < rspVertexBuffer.Length && i2 < rspVertexBuffer.Length && i3 < rspVertexBuffer.Length)
                {
                    mesh.Triangles.Add(new ModelTriangle(rspVertexBuffer[i1], rspVertexBuffer[i2], rspVertexBuffer[i3], textureToUse)
                    { SourceDisplayList = dlName, SourceCommandIndex = commandOrdinal[match.Index], SourceTrianglePart = 0 });
                }
                if (i4 < rspVertexBuffer.Length && i5 < rspVertexBuffer.Length && i6 < rspVertexBuffer.Length)
                {
                    mesh.Triangles.Add(new ModelTriangle(rspVertexBuffer[i4], rspVertexBuffer[i5], rspVertexBuffer[i6], textureToUse)
                    { SourceDisplayList = dlName, SourceCommandIndex = commandOrdinal[match.Index], SourceTrianglePart = 1 });
                }
            }
            else if (type == "tri1")
            {
                int i1 = int.Parse(match.Groups[1].Value);
                int i2 = int.Parse(match.Groups[2].Value);
                int i3 = int.Parse(match.Groups[3].Value);


                // Same texture-over-light choice as for tri2.
                string? textureToUse = currentTexture ?? currentLight;


                if (i1 < rspVertexBuffer.Length && i2 < rspVertexBuffer.Length && i3 < rspVertexBuffer.Length)
                {
                    mesh.Triangles.Add(new ModelTriangle(rspVertexBuffer[i1], rspVertexBuffer[i2], rspVertexBuffer[i3], textureToUse)
                    { SourceDisplayList = dlName, SourceCommandIndex = commandOrdinal[match.Index], SourceTrianglePart = 0 });
                }
            }
        }
    }
    /// <summary>
    /// Clamp wins whenever the text contains G_TX_CLAMP, even when mirror is also named.
    /// G_TX_MIRROR must appear as a whole word, and anything else is Repeat. This form is used for
    /// gsDPSetTile flags.
    /// </summary>
    internal static TextureAddressMode Address(string flags) => flags.Contains("G_TX_CLAMP") ? TextureAddressMode.Clamp : Regex.IsMatch(flags, @"\bG_TX_MIRROR\b") ? TextureAddressMode.Mirror : TextureAddressMode.Repeat;
    /// <summary>
    /// Applies the same clamp, mirror and repeat mapping to the S and T flag arguments of
    /// gsDPLoadTexture* macros.
    /// </summary>
    internal static TextureAddressMode AddressU(string flags) => flags.Contains("G_TX_CLAMP") ? TextureAddressMode.Clamp : Regex.IsMatch(flags, @"\bG_TX_MIRROR\b") ? TextureAddressMode.Mirror : TextureAddressMode.Repeat;

}
