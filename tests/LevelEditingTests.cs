/*
 * Exercises the level-editing services against small C source files and checks the exact text they
 * write back. Most tests build the one-area "bob" level through Level(), load or scan its objects,
 * edit them in memory, save, and then compare file contents or reload to confirm the edit
 * survives. Object saves go through LevelSaver, which must capture the sources before edits and
 * refuses files changed since that capture. The other tests cover mesh edits, appended and moved
 * meshes, intro and music settings, the TCP live bridge, collision checks and camera splines.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Sm64DecompLevelViewer.Models;
using Sm64DecompLevelViewer.Services;
using Sm64DecompLevelViewer.Services.Levels;
using Xunit;

namespace Sm64DecompLevelViewer.Tests;

public class LevelEditingTests
{
    /// <summary>
    /// Three OBJECT lines and a macro-list reference in area 1; the star's 0x01000000 top byte is
    /// what the star editor test replaces.
    /// </summary>
    private const string Script = "const LevelScript level_bob_entry[] = {\n    AREA(1, bob_geo),\n        OBJECT(MODEL_NONE, 100, 200, 300, 0, 0, 0, 0x00000000, bhvA),\n        OBJECT(MODEL_NONE, 1, 2, 3, 0, 0, 0, 0x00000000, bhvB),\n        OBJECT(MODEL_STAR, 9, 9, 9, 0, 0, 0, 0x01000000, bhvStar),\n        MACRO_OBJECTS(bob_macro_objs),\n    END_AREA(),\n    RETURN(),\n};\n";
    /// <summary>
    /// Three vertices, one SURFACE_DEFAULT triangle and one special; vertex (100, 0, 0) is the
    /// corner the mesh test moves.
    /// </summary>
    private const string Collision = "const Collision bob_collision[] = {\n    COL_INIT(),\n    COL_VERTEX_INIT(3),\n    COL_VERTEX(0, 0, 0),\n    COL_VERTEX(100, 0, 0),\n    COL_VERTEX(0, 0, 100),\n    COL_TRI_INIT(SURFACE_DEFAULT, 1),\n    COL_TRI(0, 2, 1),\n    COL_TRI_STOP(),\n    COL_SPECIAL_INIT(1),\n    SPECIAL_OBJECT(special_null_start, 0, 0, 0),\n    COL_END(),\n};\n";

    /// <summary>A one-area level: script, macro list, collision with one special, and a one-triangle model.</summary>
    private static TestTree Level()
    {
        // The caller owns the returned tree and disposes it, which is why every test takes it with
        // using var.
        var tree = new TestTree();
        tree.Write("include/macro_presets.inc.c", "/* macro_yellow_coin */ { bhvYellowCoin, MODEL_YELLOW_COIN, 0 },\n");
        // special_yellow_coin is the yaw-carrying preset, which the save writes as
        // SPECIAL_OBJECT_WITH_YAW.
        tree.Write("include/special_presets.inc.c", "{ special_null_start, SPTYPE_NO_YROT_OR_PARAMS, 0, MODEL_NONE, bhvNull },\n{ special_yellow_coin, SPTYPE_YROT_NO_PARAMS, 0, MODEL_YELLOW_COIN, bhvYellowCoin },\n");
        tree.Write("levels/bob/script.c", Script);
        tree.Write("levels/bob/areas/1/macro.inc.c", "const MacroObject bob_macro_objs[] = {\n    MACRO_OBJECT(macro_yellow_coin, 0, 10, 20, 30),\n    MACRO_OBJECT_END(),\n};\n");
        tree.Write("levels/bob/areas/1/collision.inc.c", Collision);
        tree.Write("levels/bob/areas/1/geo.inc.c", "const GeoLayout bob_geo[] = {\n    GEO_NODE_SCREEN_AREA(10, 160, 120, 160, 120),\n    GEO_OPEN_NODE(),\n        GEO_CAMERA(1, 0, 2000, 6000, 0, 0, 0, geo_camera_main),\n        GEO_OPEN_NODE(),\n            GEO_DISPLAY_LIST(LAYER_OPAQUE, bob_dl),\n        GEO_CLOSE_NODE(),\n    GEO_CLOSE_NODE(),\n    GEO_END(),\n};\n");
        // The vertices match the collision points, so the mesh test can find one corner in both
        // files.
        tree.Write("levels/bob/areas/1/model.inc.c", "static const Vtx bob_vertex[] = {\n    {{{     0,      0,      0}, 0, {     0,      0}, {0x00, 0x7f, 0x00, 0xff}}},\n    {{{   100,      0,      0}, 0, {     0,      0}, {0x00, 0x7f, 0x00, 0xff}}},\n    {{{     0,      0,    100}, 0, {     0,      0}, {0x00, 0x7f, 0x00, 0xff}}},\n};\n\nconst Gfx bob_dl[] = {\n    gsSPVertex(bob_vertex, 3, 0),\n    gsSP1Triangle( 0,  2,  1, 0x0),\n    gsSPEndDisplayList(),\n};\n");
        return tree;
    }

    /// <summary>
    /// Reads area 1's objects from script.c, the macro list and the collision file's specials into
    /// one list that keeps each object's source type.
    /// </summary>
    private static List<LevelObject> Load(TestTree tree) =>
        LevelEditorLaunchData.LoadObjects(new LevelMetadata { LevelPath = tree.Path("levels/bob"), ShortName = "bob" }, tree.Root, "Area 1", tree.Path("levels/bob/areas/1/collision.inc.c"), 1, new MacroObjectParser());

    // J2: moves, deletions and additions in script.c, the macro list and the special list land in
    // place, and the reloaded level shows them.
    [Fact]
    public void ObjectEditsSaveToEachSourceAndReload()
    {
        using var tree = Level();
        var objects = Load(tree);
        var saver = new LevelSaver();
        // Captured before any edit, so a later save can detect sources that changed on disk in the
        // meantime.
        saver.CaptureSources(objects);
        objects.Single(o => o.Behavior == "bhvA").X = 150;
        objects.Single(o => o.Behavior == "bhvB").IsDeleted = true;
        objects.Single(o => o.SourceType == ObjectSourceType.Macro).Y = 25;
        objects.Single(o => o.SourceType == ObjectSourceType.Special).IsDeleted = true;
        var session = new LevelObjectEditSession();
        // Two copies of loaded objects plus a new special; its RY of 90 degrees is saved as yaw
        // 64, since 90 / 360 × 256 = 64.
        var added = new[] { session.Copy(objects.Single(o => o.Behavior == "bhvStar")), session.Copy(objects.Single(o => o.SourceType == ObjectSourceType.Macro)), new LevelObject { SourceType = ObjectSourceType.Special, PresetName = "special_yellow_coin", ModelName = "MODEL_YELLOW_COIN", RY = 90 } };
        // Prepare binds each new object to area 1, the level folder and the collision file, so the
        // saver knows where its record goes.
        foreach (var o in added) { o.X = 5; o.Y = 6; o.Z = 7; LevelObjectEditSession.Prepare(o, objects, 1, tree.Path("levels/bob"), tree.Path("levels/bob/areas/1/collision.inc.c")); }
        objects.AddRange(added);
        Assert.True(saver.SaveLevel(objects), saver.LastError);
        // bhvA's X goes from 100 to 150, bhvB's line disappears and the new star is inserted just
        // before END_AREA.
        Assert.Equal(Script.Replace("100, 200", "150, 200").Replace("        OBJECT(MODEL_NONE, 1, 2, 3, 0, 0, 0, 0x00000000, bhvB),\n", "").Replace("    END_AREA", "    OBJECT(MODEL_STAR, 5, 6, 7, 0, 0, 0, 0x01000000, bhvStar),\n    END_AREA"), tree.Read("levels/bob/script.c"));
        // MACRO_OBJECT's Y is its fourth argument (20 becomes 25), and the macro copy lands just
        // before MACRO_OBJECT_END.
        Assert.Equal("const MacroObject bob_macro_objs[] = {\n    MACRO_OBJECT(macro_yellow_coin, 0, 10, 25, 30),\n    MACRO_OBJECT(macro_yellow_coin, 0, 5, 6, 7),\n    MACRO_OBJECT_END(),\n};\n", tree.Read("levels/bob/areas/1/macro.inc.c"));
        // The deleted special and the added one cancel out, so COL_SPECIAL_INIT(1) keeps its
        // count.
        Assert.Equal(Collision.Replace("SPECIAL_OBJECT(special_null_start, 0, 0, 0)", "SPECIAL_OBJECT_WITH_YAW(special_yellow_coin, 5, 6, 7, 64)"), tree.Read("levels/bob/areas/1/collision.inc.c"));
        var reloaded = Load(tree).Select(o => $"{o.SourceType} {o.X} {o.Y} {o.Z} {o.RY}").Order();
        // Both sides are sorted strings, so load order does not affect the comparison.
        Assert.Equal(objects.Where(o => !o.IsDeleted).Select(o => $"{o.SourceType} {o.X} {o.Y} {o.Z} {o.RY}").Order(), reloaded);
        // A second save from the same session starts from the written files.
        added[0].Z = 8;
        Assert.True(saver.SaveLevel(objects), saver.LastError);
        // The star added by the first save now carries Z 8.
        Assert.Contains("OBJECT(MODEL_STAR, 5, 6, 8,", tree.Read("levels/bob/script.c"));
    }

    [Fact]
    public void SaveRefusesSourceChangedSinceCapture()
    {
        using var tree = Level();
        var objects = Load(tree);
        var saver = new LevelSaver();
        saver.CaptureSources(objects);
        // Write returns the full path; the file changes after CaptureSources, which sets up the
        // conflict.
        string changed = tree.Write("levels/bob/script.c", Script + "// edited elsewhere\n");
        objects.Single(o => o.Behavior == "bhvA").X = 150;
        Assert.False(saver.SaveLevel(objects));
        Assert.Contains("changed", saver.LastError);
        // The refusal leaves the externally edited text exactly as written.
        Assert.Equal(Script + "// edited elsewhere\n", File.ReadAllText(changed));
    }

    [Fact]
    public void SaveAfterARefusedSaveWritesEachNewRecordOnce()
    {
        using var tree = Level();
        var objects = Load(tree);
        var saver = new LevelSaver();
        saver.CaptureSources(objects);
        var added = new LevelObject { SourceType = ObjectSourceType.Normal, ModelName = "MODEL_NONE", Behavior = "bhvC" };
        // special_unknown is absent from special_presets.inc.c, which makes the first save fail.
        var unknown = new LevelObject { SourceType = ObjectSourceType.Special, PresetName = "special_unknown" };
        foreach (var o in new[] { added, unknown }) LevelObjectEditSession.Prepare(o, objects, 1, tree.Path("levels/bob"), tree.Path("levels/bob/areas/1/collision.inc.c"));
        objects.AddRange([added, unknown]);
        // script.c is prepared before the collision file refuses the unknown preset.
        Assert.False(saver.SaveLevel(objects));
        // Deleting the unknown special removes the only cause of refusal.
        unknown.IsDeleted = true;
        Assert.True(saver.SaveLevel(objects), saver.LastError);
        // Exactly one OBJECT call names bhvC, so the refused save left nothing behind to write
        // twice.
        Assert.Single(CSourceCalls.Read(tree.Read("levels/bob/script.c"), n => n == "OBJECT"), c => c.Text(tree.Read("levels/bob/script.c")).Contains("bhvC"));
    }

    // J2: a macro or special placement takes its model from its preset, so a model change is refused
    // with that reason rather than accepted and lost on save.
    [Fact]
    public void PresetPlacementsRefuseAModelChange()
    {
        using var tree = Level();
        // Rejection returns a reason string, or null when the change is allowed.
        var rules = new LevelObjectModelRules(tree.Root, ["MODEL_GOOMBA"], tree.Path("levels/bob"));
        var reasons = Load(tree).Where(o => o.SourceType is ObjectSourceType.Macro or ObjectSourceType.Special).Select(o => rules.Rejection(o, "MODEL_GOOMBA"));
        // Level() has one macro and one special placement, so both must give the preset reason.
        Assert.Equal(2, reasons.Count(r => r?.StartsWith("This model is defined by its preset") == true));
    }

    // J24: the star editor captures one placement, sets its star byte and acts, and saves it.
    [Fact]
    public void StarEditorWritesStarByteAndActs()
    {
        using var tree = Level();
        // Scan finds placements across the project; the star is picked out by behavior.
        var entry = ProjectObjectIndex.Scan(tree.Root, CancellationToken.None, null, [], tree.Path("levels/bob")).Single(e => e.Behavior == "bhvStar");
        ProjectObjectIndex.Validate(entry.Reference);
        var saver = new LevelSaver();
        saver.CaptureSources([entry.Object]);
        // Keeps the low 24 bits and sets the top byte to 3, so 0x01000000 becomes 0x03000000;
        // RawParams is kept as eight hex digits to match.
        entry.Object.Params = entry.Object.Params & 0x00FFFFFFu | 3u << 24; entry.Object.RawParams = $"0x{entry.Object.Params:X8}";
        entry.Object.RawActs = "ACT_1 | ACT_2";
        Assert.True(saver.SaveLevel([entry.Object]), saver.LastError);
        // Setting RawActs makes the saver write OBJECT_WITH_ACTS, with the acts expression as the
        // last argument.
        Assert.Contains("OBJECT_WITH_ACTS(MODEL_STAR, 9, 9, 9, 0, 0, 0, 0x03000000, bhvStar, ACT_1 | ACT_2),", tree.Read("levels/bob/script.c"));
    }

    // J4: a moved vertex and a repainted collision surface are written by Save.
    [Fact]
    public void MeshEditMovesVertexAndPaintsCollision()
    {
        using var tree = Level();
        string level = tree.Path("levels/bob"), collisionPath = tree.Path("levels/bob/areas/1/collision.inc.c");
        var scene = LevelSceneLoader.Load(tree.Root, level, 1);
        var edit = new MeshEditSession(scene, tree.Root, null, new CollisionParser().ParseCollisionFile(collisionPath), collisionPath);
        // The model vertex at X 100 is the corner matching COL_VERTEX(100, 0, 0).
        int corner = Enumerable.Range(0, edit.Vertices.Length).Single(i => edit.Vertices[i].X == 100);
        // A collision-only move of the selected corner takes the collision point under it.
        Assert.True(edit.PreviewMove(edit.BeginMove([corner], GeometryEditTarget.CollisionOnly), new OpenTK.Mathematics.Vector3(0, 10, 0)));
        // The expected files show the model corner at (120, 0, 0) and the collision point at (100,
        // 10, 0), so each of the two moves changed only one file.
        Assert.True(edit.PreviewMove(edit.BeginMove([corner]), new OpenTK.Mathematics.Vector3(20, 0, 0)));
        // Triangle 0 is the only member of its COL_TRI_INIT group, so repainting it rewrites that
        // group's surface.
        Assert.True(edit.PaintCollisionSurface(0, "SURFACE_SLIPPERY", null));
        edit.Save();
        Assert.Contains("{{{   120,      0,      0}, 0,", tree.Read("levels/bob/areas/1/model.inc.c"));
        Assert.Contains("COL_VERTEX(100, 10, 0),", tree.Read("levels/bob/areas/1/collision.inc.c"));
        Assert.Contains("COL_TRI_INIT(SURFACE_SLIPPERY, 1),", tree.Read("levels/bob/areas/1/collision.inc.c"));
    }

    // J5: a primitive and an imported OBJ mesh are appended as model, geo and collision source.
    [Fact]
    public void PrimitiveAndObjAppendModelGeoAndCollision()
    {
        using var tree = Level();
        string model = tree.Path("levels/bob/areas/1/model.inc.c"), geo = tree.Path("levels/bob/areas/1/geo.inc.c"), collision = tree.Path("levels/bob/areas/1/collision.inc.c");
        // The collision grows from 3 vertices and 1 triangle to 11 and 13, so this box adds 8
        // vertices and 12 triangles, while the OBJ below adds none.
        string box = LevelMeshCreation.Append(model, geo, collision, LevelMeshCreation.Primitive(new(0, 0, 0), 200, true), true, tree.Root);
        var imported = ModelImportService.Load(tree.Write("import/tri.obj", "v 0 0 0\nv 10 0 0\nv 0 0 10\nf 1 3 2\n"));
        // The OBJ triangle is moved to (500, 0, 500); its false argument leaves no collision,
        // which the "none" marker records.
        string obj = LevelMeshCreation.Append(model, geo, collision, ModelImportService.Transform(imported, new(500, 0, 500), OpenTK.Mathematics.Vector3.One, OpenTK.Mathematics.Vector3.Zero), false, tree.Root);
        Assert.Contains($"/* Imported collision: {box} 3 8 */", tree.Read("levels/bob/areas/1/model.inc.c"));
        Assert.Contains($"/* Imported collision: {obj} none */", tree.Read("levels/bob/areas/1/model.inc.c"));
        // The geo layout gains a display list named after the returned symbol with an _m0 suffix.
        Assert.Contains($"GEO_DISPLAY_LIST(LAYER_OPAQUE, {box}_m0),", tree.Read("levels/bob/areas/1/geo.inc.c"));
        var parsed = new CollisionParser().ParseCollisionFile(collision)!;
        Assert.Equal((11, 13), (parsed.Vertices.Count, parsed.Triangles.Count));
    }

    // J6: an earlier import is found, read back, moved and saved with its collision.
    [Fact]
    public void ImportedModelFoundMovedAndSaved()
    {
        using var tree = Level();
        string model = tree.Path("levels/bob/areas/1/model.inc.c"), geo = tree.Path("levels/bob/areas/1/geo.inc.c"), collision = tree.Path("levels/bob/areas/1/collision.inc.c");
        string symbol = LevelMeshCreation.Append(model, geo, collision, LevelMeshCreation.Primitive(new(0, 0, 0), 100, false), true, tree.Root);
        var entry = ImportedModelPlacement.Find([model]).Single(e => e.Symbol == symbol);
        var before = ImportedModelPlacement.Read(entry, tree.Root);
        var moved = ModelImportService.Transform(before, new(0, 300, 0), OpenTK.Mathematics.Vector3.One, OpenTK.Mathematics.Vector3.Zero);
        ImportedModelPlacement.Save(entry, geo, collision, before, moved, tree.Root);
        // After a 300-unit lift every read-back vertex sits at Y 300, so this primitive is flat at
        // its centre's height.
        Assert.All(ImportedModelPlacement.Read(entry, tree.Root).Vertices, v => Assert.Equal(300, v.Y));
        // Save also lifts the primitive's four collision points by the same amount.
        Assert.Equal(4, new CollisionParser().ParseCollisionFile(collision)!.Vertices.Count(v => v.Y == 300));
    }

    // J5, J6: on the usual layout (areas/1/1/model.inc.c) a primitive goes to the area's model
    // file, and the area's model files list it for a move.
    [Fact]
    public void PrimitiveGoesToTheAreaModelOfTheUsualLayout()
    {
        using var tree = Level();
        string level = tree.Path("levels/bob"), model = tree.Path("levels/bob/areas/1/1/model.inc.c");
        // Overwrites the empty file Write creates, so the model ends up only under areas/1/1.
        File.Move(tree.Path("levels/bob/areas/1/model.inc.c"), tree.Write("levels/bob/areas/1/1/model.inc.c", ""), true);
        string symbol = LevelMeshCreation.Append(LevelSceneLoader.AreaModelFile(level, 1), tree.Path("levels/bob/areas/1/geo.inc.c"), tree.Path("levels/bob/areas/1/collision.inc.c"), LevelMeshCreation.Primitive(new(0, 0, 0), 100, false), true, tree.Root);
        Assert.Equal(new ImportedModelEntry(symbol, model), Assert.Single(ImportedModelPlacement.Find(LevelSceneLoader.GetModelSourceFiles(tree.Path("levels/bob/areas/1")))));
        // The moved model has one triangle, so the area model now holds 3 triangles.
        Assert.Equal(3, LevelSceneLoader.Load(tree.Root, level, 1).Triangles.Count);
    }

    // J9: Peach's intro position is written as distance and angles, and reads back the same.
    [Fact]
    public void IntroPeachPositionSaved()
    {
        using var tree = new TestTree();
        // The preprocessor block at the top must survive the save unchanged.
        tree.Write("src/game/behaviors/intro_peach.inc.c", "#ifdef VERSION_EU\n#define X 1\n#endif\nvoid bhv_intro_peach_loop(void) {\n    o->oIntroPeachDistToCamera = 186.f;\n    o->oIntroPeachPitchFromFocus = -9984.f;\n    o->oIntroPeachYawFromFocus = -768.f;\n}\n");
        const string spline = "{ 0, 50, { 0, 0, 0 } }, { 0, 50, { 0, 0, 0 } }, { 0, 50, { 0, 0, 0 } }, { -1, 50, { 0, 0, 0 } }";
        // The position spline sits at the origin and the focus spline at (0, 0, -1000); index -1
        // ends each spline.
        tree.Write("src/game/camera.c", $"struct CutsceneSplinePoint sIntroStartToPipePosition[] = {{ {spline} }};\nstruct CutsceneSplinePoint sIntroStartToPipeFocus[] = {{ {spline.Replace("{ 0, 0, 0 }", "{ 0, 0, -1000 }")} }};\n");
        var target = new IntroActorService(tree.Root).PeachWorldPosition + new OpenTK.Mathematics.Vector3(100, 50, 0);
        new IntroActorService(tree.Root).SavePeachPosition(target);
        // The position is stored as distance and angles, so it reads back within 1 unit rather
        // than exactly.
        Assert.True((new IntroActorService(tree.Root).PeachWorldPosition - target).Length < 1);
        Assert.StartsWith("#ifdef VERSION_EU\n#define X 1\n#endif\n", tree.Read("src/game/behaviors/intro_peach.inc.c"));
    }

    // J11: the chosen sequence replaces the area's music command, past preprocessor lines.
    [Fact]
    public void LevelMusicSavesChosenSequence()
    {
        using var tree = new TestTree();
        tree.Write("include/seq_ids.h", "enum SeqId {\n    SEQ_SOUND_PLAYER,\n    SEQ_LEVEL_GRASS,\n    SEQ_LEVEL_WATER,\n    SEQ_COUNT\n};\n");
        string script = "#include \"levels/bob/header.h\"\n#ifdef VERSION_JP\n#define OLD 1\n#endif\nconst LevelScript level_bob_entry[] = {\n    AREA(1, bob_geo),\n        SET_BACKGROUND_MUSIC(0x0000, SEQ_LEVEL_GRASS),\n    END_AREA(),\n};\n";
        tree.Write("levels/bob/script.c", script);
        var music = new LevelMusicService(tree.Root, tree.Path("levels/bob"), 1);
        // The script has one SET_BACKGROUND_MUSIC call, so exactly one binding is found.
        var binding = Assert.Single(music.LoadBindings());
        Assert.Equal("SEQ_LEVEL_GRASS", music.Resolve(binding.Expression)!.Symbol);
        music.Save(binding, music.Sequences.Single(s => s.Symbol == "SEQ_LEVEL_WATER"));
        // Only the sequence symbol changes; the include and #ifdef lines before the script stay
        // byte-identical.
        Assert.Equal(script.Replace("SEQ_LEVEL_GRASS", "SEQ_LEVEL_WATER"), tree.Read("levels/bob/script.c"));
    }

    // J3: a transform preview reaches the emulator, and a closed port is reported as unavailable.
    [Fact]
    public async Task LiveBridgeSendsTransformAndReportsMissingEmulator()
    {
        using var tree = new TestTree();
        tree.Write("include/types.h", "/*0x1F6*/ s16 respawnInfoType;\n/*0x25C*/ void *respawnInfo;\n");
        tree.Write("levels/level_defines.h", "STUB_LEVEL(a, b, c, d, e, f, g, h, i)\nDEFINE_LEVEL(\"BOB\", LEVEL_BOB, COURSE_BOB, bob, generic, 0, 0, 0, 0, 0)\n");
        // These ROM bytes are only hashed below.
        string rom = tree.Write("build/game.z64", new byte[] { 1, 2, 3, 4 });
        // The map file supplies addresses, such as 0x13000000 for bhvStar.
        tree.Write("build/game.map", "0x80331370 gObjectPool\n0x8032DDF8 gCurrLevelNum\n0x8033BAC8 gCurrAreaIndex\n0x13000000 bhvStar\n");
        var star = new LevelObject { SourceType = ObjectSourceType.Normal, Behavior = "bhvStar", X = 1, Y = 2, Z = 3, AreaIndex = 1, SourceFile = tree.Path("levels/bob/script.c") };
        // Convert.ToHexString gives uppercase hex of the ROM's SHA-256 digest, which the stub host
        // is given.
        string hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(rom)));
        using (var emulator = new Stubs.EmulatorBridgeHost(0, hash))
        {
            // Capture runs before X changes to 500, so the send carries a moved object.
            var bridge = new KernelLiveBridge(tree.Root, rom, KernelLiveBridge.Capture([star]), emulator.Port);
            star.X = 500;
            await bridge.SendAsync(star, 1);
            var request = Assert.Single(emulator.Requests);
            // Among the checked request words are bhvStar's map address and the new X of 500.
            Assert.Equal([2, 1, 0x13000000, 1, 500], new[] { request[3], request[4], request[5], request[7], request[13] });
        }
        var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
        // Stopping the listener right after it gets a port leaves a port with nothing listening.
        int closed = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
        var offline = new KernelLiveBridge(tree.Root, rom, KernelLiveBridge.Capture([star]), closed);
        // A refused connection must surface as LiveBridgeUnavailableException.
        await Assert.ThrowsAsync<LiveBridgeUnavailableException>(() => offline.SendAsync(star, 1));
    }

    // J7: an open edge and a doubled triangle in a small collision mesh are reported.
    [Fact]
    public void CollisionDiagnosticsReportsGapAndDuplicate()
    {
        var mesh = new CollisionMesh();
        // A 100 × 100 square of four vertices, all at Y 0.
        foreach (var (x, z) in new[] { (0, 0), (100, 0), (0, 100), (100, 100) }) mesh.Vertices.Add(new CollisionVertex(x, 0, z));
        mesh.Triangles.Add(new CollisionTriangle(0, 2, 1, "SURFACE_DEFAULT", null));
        // Same three vertices as the first triangle in another order, so the pair is a duplicate.
        mesh.Triangles.Add(new CollisionTriangle(1, 0, 2, "SURFACE_DEFAULT", null));
        mesh.Triangles.Add(new CollisionTriangle(1, 2, 3, "SURFACE_DEFAULT", null));
        var findings = CollisionDiagnostics.Analyze(mesh, null, new CollisionDiagnosticSettings());
        Assert.Contains(findings, f => f.Kind == "duplicate");
        // Only the third triangle's two outer edges are used once.
        Assert.Equal([2, 2], findings.Where(f => f.Kind == "possible gap").Select(f => f.Triangle));
    }

    // J8: the spline session writes its points into camera.c and they read back unchanged.
    [Fact]
    public void SplineSavedAndLoadedAgain()
    {
        using var tree = new TestTree();
        // sOther comes before sPath and must stay untouched.
        string camera = tree.Write("src/game/camera.c", "struct CutsceneSplinePoint sOther[] = {\n    { 0, 0, { 1, 2, 3 } },\n};\n\nstruct CutsceneSplinePoint sPath[] = {\n    { 0, 10, { 0, 0, 0 } },\n    { -1, 0, { 0, 0, 0 } }\n};\n");
        var session = new SplineEditSession { Path = camera, Name = "sPath", Points = Points() };
        // -0x20 is -32, the X shown for point 1 after loading.
        session.Points[1].X = -0x20;
        session.Save();
        var loaded = new CutsceneService().LoadSpline(camera, "sPath");
        Assert.Equal(["Point 0 (Speed: 10) -> (0, 0, 0)", "Point 1 (Speed: 20) -> (-32, 5, 6)", "Point -1 (Speed: 0) -> (7, 8, 9)"], loaded.Select(p => p.ToString()));
        Assert.StartsWith("struct CutsceneSplinePoint sOther[] = {\n    { 0, 0, { 1, 2, 3 } },\n};", tree.Read("src/game/camera.c"));
        // The end point keeps its -1 index and default speed 0, with the coordinates given to it.
        Assert.EndsWith("    { -1, 0, { 7, 8, 9 } }\n};\n", tree.Read("src/game/camera.c"));

        // Point 1 has speed 20 and Y, Z of 5, 6; its X is set to -32 after construction.
        static List<SplinePoint> Points() => [new() { Index = 0, Speed = 10 }, new() { Index = 1, Speed = 20, Y = 5, Z = 6 }, new() { Index = -1, X = 7, Y = 8, Z = 9 }];
    }
}
