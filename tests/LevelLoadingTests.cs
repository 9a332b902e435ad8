/*
 * Builds a small bob level on disk and checks that the level scanner, collision parser, scene
 * loader, editor object loader and project object index read it back with the expected order,
 * positions, resolutions and source offsets. The shared Script, Model and Geo texts go through
 * Level(), which gives each level test a fresh tree to dispose at test end. Collision takes one
 * extra special line, so a test can add a placement that fails to parse. The later tests build
 * their own trees or meshes to check actor preview, animation frames, sprite facing, movtex lookup
 * and chunk includes.
 */
using Sm64DecompLevelViewer.Models;
using Sm64DecompLevelViewer.Services;
using Sm64DecompLevelViewer.Services.Levels;
using Xunit;

namespace Sm64DecompLevelViewer.Tests;

public class LevelLoadingTests
{
    /// <summary>
    /// Area 1 places a star with acts, a commented-out OBJECT that must be skipped, and a warp
    /// whose X is the expression FOO + 1, and jumps to script_func_local_1 for the tree; area 2
    /// holds one star. MARIO_POS comes after the last END_AREA, but its first argument is area 1,
    /// and the test expects Mario among area 1's objects.
    /// </summary>
    const string Script = """
        #include "levels/bob/header.h"
        static const LevelScript script_func_local_1[] = {
            OBJECT(/*model*/ MODEL_BOB_TREE, /*pos*/ 100, 200, -300, /*angle*/ 0, 90, 0, /*behParam*/ 0x01000000, /*beh*/ bhvTree),
            RETURN(),
        };
        const LevelScript level_bob_entry[] = {
            LOAD_MODEL_FROM_GEO(MODEL_BOB_TREE, bubbly_tree_geo),
            AREA(/*index*/ 1, bob_geo_area_1),
                JUMP_LINK(script_func_local_1),
                OBJECT_WITH_ACTS(MODEL_STAR, 10, 20, 30, 0, 0, 0, 0x02000000, bhvStar, ACT_1 | ACT_2),
                // OBJECT(MODEL_STAR, 1, 1, 1, 0, 0, 0, 0, bhvCommented),
                OBJECT(MODEL_NONE, FOO + 1, 0, 0, 0, 0, 0, 0x00000000, bhvWarp),
                TERRAIN(bob_collision),
                MACRO_OBJECTS(bob_macro_objs),
            END_AREA(),
            AREA(2, bob_geo_area_2),
                OBJECT(MODEL_STAR, 7, 7, 7, 0, 0, 0, 0, bhvStar),
            END_AREA(),
            FREE_LEVEL_POOL(),
            MARIO_POS(/*area*/ 1, /*yaw*/ 135, /*pos*/ -6558, 0, 6464),
        };
        """;

    /// <summary>
    /// The outer list bob_dl_ground reaches the vertices only through gsSPDisplayList, so the scene
    /// loader has to follow nested lists. The texture include names a .rgba16.inc.c file, while the
    /// tree holds the matching .rgba16.png, which the test expects as the texture path.
    /// </summary>
    const string Model = """
        static const Lights1 bob_lights = gdSPDefLights1(0x3f, 0x3f, 0x3f, 0xff, 0x80, 0x00, 0x28, 0x28, 0x28);
        ALIGNED8 static const Texture bob_texture_grass[] = {
        #include "levels/bob/grass.rgba16.inc.c"
        };
        static const Vtx bob_vertex_ground[] = {
            {{{ -100, 0, -100}, 0, {0, 0}, {0x00, 0x7f, 0x00, 0xff}}},
            {{{  100, 0, -100}, 0, {992, 0}, {0x00, 0x7f, 0x00, 0xff}}},
            {{{  100, 0,  100}, 0, {992, 992}, {0x00, 0x7f, 0x00, 0xff}}},
            {{{ -100, 0,  100}, 0, {0, 992}, {0x00, 0x7f, 0x00, 0xff}}},
        };
        static const Gfx bob_dl_ground_mesh[] = {
            gsDPSetTextureImage(G_IM_FMT_RGBA, G_IM_SIZ_16b, 1, bob_texture_grass),
            gsDPLoadSync(),
            gsDPLoadBlock(G_TX_LOADTILE, 0, 0, 32 * 32 - 1, CALC_DXT(32, G_IM_SIZ_16b_BYTES)),
            gsSPLight(&bob_lights.l, 1),
            gsSPLight(&bob_lights.a, 2),
            gsSPVertex(bob_vertex_ground, 4, 0),
            gsSP2Triangles( 0,  1,  2, 0x0,  0,  2,  3, 0x0),
            gsSPEndDisplayList(),
        };
        const Gfx bob_dl_ground[] = {
            gsSPTexture(0xFFFF, 0xFFFF, 0, G_TX_RENDERTILE, G_ON),
            gsSPDisplayList(bob_dl_ground_mesh),
            gsSPEndDisplayList(),
        };
        """;

    /// <summary>
    /// The translate node of (0, 50, 0) wraps bob_dl_ground, so every scene vertex is expected at Y
    /// 50 instead of the model's 0.
    /// </summary>
    const string Geo = """
        const GeoLayout bob_geo_area_1[] = {
            GEO_NODE_SCREEN_AREA(10, SCREEN_WIDTH/2, SCREEN_HEIGHT/2, SCREEN_WIDTH/2, SCREEN_HEIGHT/2),
            GEO_OPEN_NODE(),
                GEO_CAMERA_FRUSTUM_WITH_FUNC(45, 100, 12800, geo_camera_fov),
                GEO_OPEN_NODE(),
                    GEO_TRANSLATE_NODE(LAYER_OPAQUE, 0, 50, 0),
                    GEO_OPEN_NODE(),
                        GEO_DISPLAY_LIST(LAYER_OPAQUE, bob_dl_ground),
                    GEO_CLOSE_NODE(),
                GEO_CLOSE_NODE(),
            GEO_CLOSE_NODE(),
            GEO_END(),
        };
        """;

    /// <summary>
    /// Windows line ends and a preprocessor line, so offsets from a reader that drops or rewrites
    /// lines would miss the raw text.
    /// </summary>
    static string Collision(string extraSpecial) => string.Join("\r\n", [
        "#include \"surface_terrains.h\"",
        "const Collision bob_collision[] = {",
        "    COL_INIT(),",
        "    COL_VERTEX_INIT(4),",
        "    COL_VERTEX(-100, 0, -100), COL_VERTEX(100, 0, -100), COL_VERTEX(100, 0, 100), COL_VERTEX(-100, 0, 100),",
        "    COL_TRI_INIT(SURFACE_DEFAULT, 1),",
        "    COL_TRI(0, 1, 2),",
        "    COL_TRI_INIT(SURFACE_HORIZONTAL_WIND, 1),",
        "    COL_TRI_SPECIAL(0, 2, 3, WIND_FORCE),",
        "    COL_TRI_STOP(),",
        "    COL_SPECIAL_INIT(1),",
        "    SPECIAL_OBJECT_WITH_YAW(special_null_start, 1, 2, 3, 64),",
        extraSpecial,
        "    COL_WATER_BOX_INIT(1),",
        "    COL_WATER_BOX(0, -50, -50, 50, 50, 10),",
        "    COL_END(),",
        "};", ""]);

    /// <summary>
    /// Writes every area 1 file under the folder the loaders search, plus the include tables for
    /// macro presets, special presets and model ids. Only macro_yellow_coin has a preset entry, so
    /// macro_unknown stays unresolved. The PNG content is never read by these tests, only its path.
    /// The caller owns the returned tree and must dispose it.
    /// </summary>
    static TestTree Level(string extraSpecial = "")
    {
        var tree = new TestTree();
        tree.Write("levels/bob/script.c", Script);
        tree.Write("levels/bob/areas/1/model.inc.c", Model);
        tree.Write("levels/bob/areas/1/geo.inc.c", Geo);
        tree.Write("levels/bob/areas/1/collision.inc.c", Collision(extraSpecial));
        tree.Write("levels/bob/areas/1/macro.inc.c", """
            const MacroObject bob_macro_objs[] = {
                MACRO_OBJECT(/*preset*/ macro_yellow_coin, /*yaw*/ 0, /*pos*/ 1, 2, 3),
                MACRO_OBJECT_WITH_BHV_PARAM(macro_unknown, 45, 4, 5, 6, 7),
                MACRO_OBJECT_END(),
            };
            """);
        tree.Write("levels/bob/grass.rgba16.png", new byte[] { 0x89, 0x50 });
        tree.Write("include/macro_presets.inc.c", "/* macro_yellow_coin */ { bhvYellowCoin, MODEL_YELLOW_COIN, 0 },\n");
        // The special preset gives special_null_start MODEL_NONE and bhvStaticObject, which is why
        // the special shows up as MODEL_NONE here and under the key bhvStaticObject@1 in the
        // index.
        tree.Write("include/special_presets.inc.c", "{ special_null_start, SPTYPE_YROT_NO_PARAMS, 0x00, MODEL_NONE, bhvStaticObject },\n");
        tree.Write("include/model_ids.h", "#define MODEL_NONE 0x00\n#define MODEL_BOB_TREE 0x17 // bubbly_tree_geo\n");
        return tree;
    }

    [Fact]
    public void OpeningAnAreaLoadsItsObjectsCollisionAndScene()
    {
        using var tree = Level();
        // Single() holds because levels/bob is the only level folder written.
        var level = new LevelScanner().ScanLevels(tree.Root).Single();
        string collision = new CollisionParser().FindCollisionFiles(level.LevelPath)["Area 1"];
        // The ! asserts that a collision array was found; a null mesh would fail at the first mesh
        // check below.
        var mesh = new CollisionParser().ParseCollisionFile(collision, "Area 1", level.ShortName)!;
        var scene = LevelSceneLoader.Load(tree.Root, level.LevelPath, 1);
        // The area is named "Area 1" for collision lookup and given as index 1 for the script, and
        // both have to refer to the same area.
        var objects = LevelEditorLaunchData.LoadObjects(level, tree.Root, "Area 1", collision, 1, new MacroObjectParser());

        // Script objects come first (the area's own, then those it jumps to, then the Mario start
        // that stands after END_AREA), then macros, then specials.
        Assert.Equal(["MODEL_STAR", "MODEL_NONE", "MODEL_BOB_TREE", "MODEL_MARIO", "MODEL_YELLOW_COIN", "MODEL_NONE"], objects.Select(o => o.ModelName));
        var treeObject = objects[2];
        // The tree's angle (0, 90, 0) yields RY 90, and behParam 0x01000000 is kept as the
        // unsigned Params.
        Assert.Equal((100, 200, -300, 90, 0x01000000u, "bhvTree", ObjectSourceType.Normal), (treeObject.X, treeObject.Y, treeObject.Z, treeObject.RY, treeObject.Params, treeObject.Behavior, treeObject.SourceType));
        // Acts stay as the raw expression text and are not evaluated.
        Assert.Equal("ACT_1 | ACT_2", objects[0].RawActs);
        // MARIO_POS gives area, yaw and then position, so 135 becomes RY and (-6558, 0, 6464)
        // becomes the position.
        Assert.Equal((-6558, 0, 6464, 135, ObjectSourceType.Mario), (objects[3].X, objects[3].Y, objects[3].Z, objects[3].RY, objects[3].SourceType));
        // The macro keeps its own position and takes its behavior from the preset table.
        Assert.Equal((1, 2, 3, ObjectSourceType.Macro, "bhvYellowCoin"), (objects[4].X, objects[4].Y, objects[4].Z, objects[4].SourceType, objects[4].Behavior));
        // Yaw 64 is a quarter turn.
        var special = objects[5];
        // Yaw units run 256 to a turn, so 64 × 360 / 256 = 90 for RY; AreaIndex 1 comes from the
        // collision file's area.
        Assert.Equal((1, 2, 3, 90, 1, ObjectSourceType.Special), (special.X, special.Y, special.Z, special.RY, special.AreaIndex, special.SourceType));
        // SourceIndex is a character offset into the raw file, so it has to count the CRLF line
        // ends and the #include line as written.
        Assert.StartsWith("SPECIAL_OBJECT_WITH_YAW(special_null_start", File.ReadAllText(collision)[special.SourceIndex..]);
        // The tree's SourceFile is script.c, which holds the jumped-to function, not an area 1
        // file.
        Assert.StartsWith("OBJECT(/*model*/ MODEL_BOB_TREE", File.ReadAllText(treeObject.SourceFile)[treeObject.SourceIndex..]);

        Assert.Equal(4, mesh.Vertices.Count);
        // Each COL_TRI_INIT group adds one triangle, tagged with that group's surface type.
        Assert.Equal([(0, 1, 2, "SURFACE_DEFAULT"), (0, 2, 3, "SURFACE_HORIZONTAL_WIND")], mesh.Triangles.Select(t => (t.V1, t.V2, t.V3, t.SurfaceType)));
        // WIND_FORCE has no numeric value, so it is kept as raw text and SpecialParam stays null.
        Assert.Equal(("WIND_FORCE", (int?)null), (mesh.Triangles[1].RawSpecialParam, mesh.Triangles[1].SpecialParam));
        // From COL_WATER_BOX(0, -50, -50, 50, 50, 10), the test checks X1 -50, X2 50 and height
        // 10.
        Assert.Equal((-50, 50, 10), (mesh.WaterBoxes.Single().X1, mesh.WaterBoxes.Single().X2, mesh.WaterBoxes.Single().Y));

        // The geo translation lifts the ground by 50.
        Assert.Equal([(-100, 50, -100), (100, 50, -100), (100, 50, 100), (-100, 50, 100)], scene.Vertices.Select(v => (v.X, v.Y, v.Z)));
        // The indices match the gsSP2Triangles pairs, so the loader keeps the model's vertex
        // order.
        Assert.Equal([(0, 1, 2), (0, 2, 3)], scene.Triangles.Select(t => (t.V1, t.V2, t.V3)));
        // Both triangles take the texture named by gsDPSetTextureImage earlier in the mesh list.
        Assert.All(scene.Triangles, t => Assert.Equal("bob_texture_grass", t.TextureName));
        Assert.Equal(tree.Path("levels/bob/grass.rgba16.png"), scene.TexturePaths["bob_texture_grass"]);
        Assert.Equal((1, "bob"), (scene.AreaIndex, scene.LevelName));
    }

    [Fact]
    public void ObjectSearchListsPlacementsAtTheirSourceOffsets()
    {
        using var tree = Level();
        var errors = new List<string>();
        // Scan problems go into errors instead of stopping the scan, so the test checks that the
        // list is empty at the end.
        var entries = ProjectObjectIndex.Scan(tree.Root, CancellationToken.None, null, errors);

        string script = tree.Read("levels/bob/script.c"), collision = tree.Read("levels/bob/areas/1/collision.inc.c");
        var starts = entries.ToDictionary(e => e.Object.Behavior + "@" + e.Area, e => e.Reference.Start);
        // Start is the character offset of the placement macro's first character in its file.
        Assert.Equal(script.IndexOf("OBJECT(/*model*/ MODEL_BOB_TREE"), starts["bhvTree@1"]);
        Assert.Equal(script.IndexOf("OBJECT_WITH_ACTS"), starts["bhvStar@1"]);
        // Area 2's star gets its own key, so the same behavior in two areas stays separate.
        Assert.Equal(script.IndexOf("OBJECT(MODEL_STAR, 7"), starts["bhvStar@2"]);
        // The special is found in the collision file, not the script.
        Assert.Equal(collision.IndexOf("SPECIAL_OBJECT_WITH_YAW"), starts["bhvStaticObject@1"]);
        // A placement inside a // comment must not be indexed.
        Assert.DoesNotContain("bhvCommented@1", starts.Keys);
        Assert.Empty(errors);
    }

    [Fact]
    public void UnresolvedPresetsAndExpressionsAreKeptAsSourceReferences()
    {
        // The extra special has SPOT_X, an identifier with no value, as its X coordinate.
        using var tree = Level("    SPECIAL_OBJECT_WITH_YAW(special_null_start, SPOT_X, 2, 3, 0),");
        var errors = new List<string>();
        var entries = ProjectObjectIndex.Scan(tree.Root, CancellationToken.None, null, errors);

        // An unknown macro preset is listed with placeholders, and an OBJECT at an expression is
        // listed without coordinates.
        var unknown = entries.Single(e => e.Object.PresetName == "macro_unknown");
        // macro_unknown has no preset entry, so its behavior is a placeholder, while its last
        // argument 7 still becomes Params.
        Assert.Equal(("(unresolved preset)", 7u, "unresolved preset, model or behavior"), (unknown.Object.Behavior, unknown.Object.Params, unknown.Resolution));
        Assert.Equal("unresolved coordinate expression", entries.Single(e => e.Object.Behavior == "bhvWarp").Resolution);
        // Every other entry, including the unresolved preset, has numeric coordinates.
        Assert.All(entries.Where(e => e.Object.Behavior != "bhvWarp"), e => Assert.True(e.CoordinatesResolved));
        // A special at an expression is reported at its offset while the other special still loads.
        int bad = tree.Read("levels/bob/areas/1/collision.inc.c").IndexOf("SPECIAL_OBJECT_WITH_YAW(special_null_start, SPOT_X");
        // The error names the bad special by its character offset, written as "at N:".
        Assert.Contains(errors, e => e.Contains($"at {bad}:"));
        // Only the good special is indexed; the failed one adds an error and no entry.
        Assert.Single(entries, e => e.Object.SourceType == ObjectSourceType.Special);

        // The editor loader leaves the unknown macro preset out instead.
        var level = new LevelScanner().ScanLevels(tree.Root).Single();
        var objects = LevelEditorLaunchData.LoadObjects(level, tree.Root, "Area 1", tree.Path("levels/bob/areas/1/collision.inc.c"), 1, new MacroObjectParser());
        Assert.DoesNotContain(objects, o => o.PresetName == "macro_unknown");
    }
    // J10: the actor behind a model id loads with its joints and default clip, and a clip frame
    // turns the joint's vertices.
    [Fact]
    public void ActorPreviewLoadsTheActorAndAnimatesItsJoint()
    {
        using var tree = new TestTree();
        tree.Write("include/model_ids.h", "#define MODEL_GOOMBA 0xC0\n");
        // LOAD_MODEL_FROM_GEO in the global script ties MODEL_GOOMBA to goomba_geo. The actor name
        // expected below is goomba, the folder holding that geo.
        tree.Write("levels/scripts.c", "const LevelScript script_func_global_1[] = {\n    LOAD_MODEL_FROM_GEO(MODEL_GOOMBA, goomba_geo),\n    RETURN(),\n};\n");
        // A single GEO_ANIMATED_PART gives the one joint the test expects.
        tree.Write("actors/goomba/geo.inc.c", "const GeoLayout goomba_geo[] = {\n    GEO_NODE_START(),\n    GEO_OPEN_NODE(),\n        GEO_ANIMATED_PART(LAYER_OPAQUE, 0, 0, 0, goomba_dl),\n    GEO_CLOSE_NODE(),\n    GEO_END(),\n};\n");
        tree.Write("actors/goomba/model.inc.c", "static const Vtx goomba_vertex[] = {\n    {{{ 0, 0, 0}, 0, {0, 0}, {0x00, 0x7f, 0x00, 0xff}}},\n    {{{ 100, 0, 0}, 0, {0, 0}, {0x00, 0x7f, 0x00, 0xff}}},\n    {{{ 0, 0, 100}, 0, {0, 0}, {0x00, 0x7f, 0x00, 0xff}}},\n};\nconst Gfx goomba_dl[] = {\n    gsSPVertex(goomba_vertex, 3, 0),\n    gsSP1Triangle(0, 2, 1, 0x0),\n    gsSPEndDisplayList(),\n};\n");
        // Two frames: the joint's Y angle goes from 0 to a quarter turn (0x4000).
        tree.Write("actors/goomba/anims/walk.inc.c", "static const s16 goomba_seg8_animvalue_walk[] = { 0x0000, 0x0000, 0x4000, };\nstatic const u16 goomba_seg8_animindex_walk[] = {\n    0x0001, 0x0000, 0x0001, 0x0000, 0x0001, 0x0000,\n    0x0001, 0x0000, 0x0002, 0x0001, 0x0001, 0x0000,\n};\nstatic const struct Animation goomba_seg8_anim_walk = {\n    0, 0, 0, 0, 0x02, ANIMINDEX_NUMPARTS(goomba_seg8_animindex_walk), goomba_seg8_animvalue_walk, goomba_seg8_animindex_walk, 0,\n};\n");

        // The level script is empty, so MODEL_GOOMBA can be found only through levels/scripts.c.
        tree.Write("levels/bob/script.c", "");
        var catalog = new LevelActorCatalog(tree.Root, tree.Path("levels/bob"));
        // Resolve returns a nullable pair; .Value asserts that the model resolved.
        var (mesh, animation) = catalog.Resolve("MODEL_GOOMBA")!.Value;
        Assert.Equal(("goomba", 1), (catalog.GetActorName("MODEL_GOOMBA"), catalog.GetJointCount("MODEL_GOOMBA")));
        // The default clip is goomba_seg8_anim_walk, the only Animation written, and it has two
        // frames.
        Assert.Equal(("goomba_seg8_anim_walk", 2), (animation!.Symbol, animation.FrameCount));
        // At rest the vertex at (100, 0, 0) is unrotated.
        Assert.Contains(mesh.Vertices, v => (v.X, v.Y, v.Z) == (100, 0, 0));
        // ApplyFrame rewrites the mesh's vertices in place, and frame 1 is the second frame, the
        // quarter turn.
        new AnimationParser().ApplyFrame(mesh, animation, 1);
        // A quarter turn about Y takes +X to -Z and +Z to +X.
        Assert.Equal([(0, 0, 0), (0, 0, -100), (100, 0, 0)], mesh.Vertices.Select(v => (v.X, v.Y, v.Z)));
    }

    // J10: a posed flat sprite still turns about the base centre of its rest shape.
    [Fact]
    public void PosedSpriteTurnsAboutItsRestBase()
    {
        var mesh = new VisualMesh();
        foreach (var (x, y) in new[] { (0, 0), (100, 0), (100, 100), (0, 100) })
            mesh.Vertices.Add(new ModelVertex(x, y, 0, 0, 0, 0, 0, 127, 255) { X = x + 50 });
        // Both triangles carry DecalTexture, and the test expects FaceCamera to give their
        // vertices a BillboardPosition.
        mesh.Triangles.Add(new ModelTriangle(0, 1, 2) { DecalTexture = true });
        mesh.Triangles.Add(new ModelTriangle(0, 2, 3) { DecalTexture = true });
        ActorSpritePreview.FaceCamera(mesh);
        // Rest X values 0 and 100 minus the base centre 50 give -50 and 50, so the 50 shift from
        // the initializer does not appear.
        Assert.Equal([-50f, 50f, 50f, -50f], mesh.Vertices.Select(v => v.BillboardPosition.X));
    }

    // J1: a display list without vertex loads takes the movtex array named after it.
    [Fact]
    public void ListWithoutVerticesTakesItsOwnMovtexArray()
    {
        // The template is filled twice, lava at Y 10 and water at Y 20, so the array that was
        // picked shows in the vertex heights.
        const string Movtex = """
            static const Vtx bob_movtex_tris_NAME_data[] = {
                {{{ 0, Y, 0}, 0, {0, 0}, {0x00, 0x7f, 0x00, 0xff}}},
                {{{ 100, Y, 0}, 0, {0, 0}, {0x00, 0x7f, 0x00, 0xff}}},
                {{{ 0, Y, 100}, 0, {0, 0}, {0x00, 0x7f, 0x00, 0xff}}},
            };

            """;
        // bob_dl_water draws a triangle with no gsSPVertex before it, so its vertices have to come
        // from the movtex array carrying "water" in its name.
        string source = Movtex.Replace("NAME", "lava").Replace("Y", "10") + Movtex.Replace("NAME", "water").Replace("Y", "20")
            + "const Gfx bob_dl_water[] = {\n    gsSP1Triangle(0, 1, 2, 0x0),\n    gsSPEndDisplayList(),\n};\n";
        // The ! asserts that a mesh came back from the given source text.
        var mesh = new ModelParser().ParseModelFile("model.inc.c", "", "", sourceText: source)!;
        var triangle = Assert.Single(mesh.Triangles);
        Assert.Equal("water_09000000", triangle.TextureName);
        // All three vertices at Y 20 show that the water array was used and not the lava one
        // written first.
        Assert.Equal([20, 20, 20], new[] { triangle.V1, triangle.V2, triangle.V3 }.Select(i => mesh.Vertices[i].Y));
    }

    // A chunk file expanded into its includer keeps its defines when they are asked for.
    [Fact]
    public void ExpandedChunkKeepsItsDefines()
    {
        using var tree = new TestTree();
        // The include names the chunk by its bare file name, and the chunk sits in the same folder
        // as the includer.
        string main = tree.Write("actors/koopa/anims/data.inc.c", "#define KOOPA_PARTS 1\n#include \"chunk.inc.c\"\n");
        tree.Write("actors/koopa/anims/chunk.inc.c", "#define KOOPA_FRAMES 2\n");
        // keepDefines: true is what lets both #define lines appear in the expanded text.
        string text = ActorSourceReader.Read(main, keepDefines: true);
        Assert.Contains("#define KOOPA_PARTS 1", text);
        Assert.Contains("#define KOOPA_FRAMES 2", text);
    }

    // An actor with detail levels draws and counts joints only for the near one (as the game at
    // close range), and clip data split into an included chunk file is read whole.
    [Fact]
    public void ActorPreviewTakesTheNearDetailLevelAndChunkedClipData()
    {
        using var tree = new TestTree();
        tree.Write("include/model_ids.h", "#define MODEL_KOOPA 0x68\n");
        tree.Write("levels/scripts.c", "const LevelScript script_func_global_1[] = {\n    LOAD_MODEL_FROM_GEO(MODEL_KOOPA, koopa_geo),\n};\n");
        // The near range (-2048 to 1600) holds koopa_dl and the far range holds koopa_far_dl, and
        // only the near branch should be drawn and counted.
        tree.Write("actors/koopa/geo.inc.c", """
            const GeoLayout koopa_geo[] = {
                GEO_NODE_START(),
                GEO_OPEN_NODE(),
                    GEO_RENDER_RANGE(-2048, 1600),
                    GEO_OPEN_NODE(),
                        GEO_ANIMATED_PART(LAYER_OPAQUE, 0, 0, 0, koopa_dl),
                    GEO_CLOSE_NODE(),
                    GEO_RENDER_RANGE(1600, 32767),
                    GEO_OPEN_NODE(),
                        GEO_ANIMATED_PART(LAYER_OPAQUE, 0, 0, 0, koopa_far_dl),
                    GEO_CLOSE_NODE(),
                GEO_CLOSE_NODE(),
                GEO_END(),
            };
            """);
        // koopa_far_dl calls koopa_dl, so drawing both ranges would give two triangles and two
        // joints instead of one each.
        tree.Write("actors/koopa/model.inc.c", "static const Vtx koopa_vertex[] = {\n    {{{ 0, 0, 0}, 0, {0, 0}, {0, 127, 0, 255}}},\n    {{{ 100, 0, 0}, 0, {0, 0}, {0, 127, 0, 255}}},\n    {{{ 0, 0, 100}, 0, {0, 0}, {0, 127, 0, 255}}},\n};\n"
            + "const Gfx koopa_dl[] = {\n    gsSPVertex(koopa_vertex, 3, 0),\n    gsSP1Triangle(0, 2, 1, 0x0),\n    gsSPEndDisplayList(),\n};\nconst Gfx koopa_far_dl[] = {\n    gsSPDisplayList(koopa_dl),\n    gsSPEndDisplayList(),\n};\n");
        // The value array's body arrives through an #include of walk_values.inc.c, so Values holds
        // its three numbers only if the chunk is expanded.
        tree.Write("actors/koopa/anims/walk.inc.c", "static const s16 koopa_seg6_animvalue_walk[] = {\n#include \"walk_values.inc.c\"\n};\nstatic const u16 koopa_seg6_animindex_walk[] = {\n    1, 0, 1, 0, 1, 0, 1, 0, 2, 1, 1, 0,\n};\n"
            + "static const struct Animation koopa_seg6_anim_walk = {\n    0, 0, 0, 0, 2, ANIMINDEX_NUMPARTS(koopa_seg6_animindex_walk), koopa_seg6_animvalue_walk, koopa_seg6_animindex_walk, 0,\n};\n");
        tree.Write("actors/koopa/anims/walk_values.inc.c", "    0x0000, 0x0000, 0x4000,\n");

        var catalog = new LevelActorCatalog(tree.Root, null!);
        var (mesh, animation) = catalog.Resolve("MODEL_KOOPA")!.Value;
        // One joint and one triangle show that only the near range was used.
        Assert.Equal((1, 1), (catalog.GetJointCount("MODEL_KOOPA"), mesh.Triangles.Count));
        Assert.Equal([0, 0, 0x4000], animation!.Values.Select(v => (int)v));
    }
}
