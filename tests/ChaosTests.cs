/*
 * Checks the chaos corruptors, run plans, source patches, presets and display-list exclusion on
 * small files in a TestTree. Options builds a ChaosOptions from JSON with every setting neutral
 * and only the named ones set. Corrupt runs one corruptor over a single file with a seeded Random,
 * so tests can compare two runs byte for byte. The plan tests make edits in the plan's staging
 * folder and check what Commit does to the live files and backups.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Sm64DecompLevelViewer.Services.Chaos;
using Xunit;

namespace Sm64DecompLevelViewer.Tests;

public class ChaosTests
{
    // Every required option at its default (off, zero, empty), with the given fields set.
    static ChaosOptions Options(object? set = null)
    {
        var json = new JsonObject();
        // Each writable property gets a neutral value for its type: false, an empty string, 0 for
        // int and double, and an empty array for anything else.
        foreach (var p in typeof(ChaosOptions).GetProperties().Where(p => p.CanWrite))
        {
            var t = p.PropertyType;
            json[p.Name] = t == typeof(bool) ? JsonValue.Create(false) : t == typeof(string) ? JsonValue.Create("") : t == typeof(int) || t == typeof(double) ? JsonValue.Create(0) : new JsonArray();
        }
        // These properties are dropped, so they keep the values ChaosOptions gives them when they
        // are absent.
        json.Remove("IntensityOverrides"); json.Remove("MusicSettings"); json.Remove("GameLogicCycleFrames"); json.Remove("AudioDistortionModes"); json.Remove("SfxModes");
        // The fields of the given anonymous object replace the defaults; each value is deep-cloned
        // because a JsonNode can belong to only one parent.
        if (set is not null) foreach (var (key, value) in JsonSerializer.SerializeToNode(set)!.AsObject()) json[key] = value?.DeepClone();
        return json.Deserialize<ChaosOptions>()!;
    }

    /// <summary>
    /// Three vertices and a display list that loads them and draws triangles over them.
    /// </summary>
    const string Model = "static const Vtx bob_vtx[] = {\n    {{{ -100, 0, 200}, 0, { 0, 990}, {0xff, 0xff, 0xff, 0xff}}},\n    {{{ 300, 40, -50}, 0, { 512, 0}, {0x20, 0x30, 0x40, 0xff}}},\n    {{{ 7, 8, 9}, 0, { 32, 64}, {0x00, 0x7f, 0x00, 0xff}}},\n};\nconst Gfx bob_dl[] = {\n    gsSPVertex(bob_vtx, 3, 0),\n    gsSP1Triangle( 0,  1,  2, 0x0),\n    gsSP2Triangles( 0,  1,  2, 0x0,  2,  1,  0, 0x0),\n    gsSPEndDisplayList(),\n};\n";

    // One small file per corruptor, routed as the file stage routes it (text goes through the text
    // stage), with the options that select the corruptor.
    public static TheoryData<string, string, object> Corruptors => new()
    {
        { "sound/sequences/x.m64", "m64", new { TargetMusic = true, M64KeepStructure = true, M64Modes = new[] { 6 }, Intensity = 100.0 } },
        { "levels/bob/areas/1/collision.inc.c", "COL_VERTEX(1, 2, 3),\nCOL_VERTEX(400, 500, 600),\nCOL_TRI_INIT(SURFACE_DEFAULT, 1),\n", new { RandomizeCollision = true, CollisionMode = 7, Intensity = 100.0 } },
        { "text/us/dialogs.h", "DEFINE_DIALOG(DIALOG_000, 1, 6, 30, 200, _(\"WELCOME TO THE CASTLE\"))\n", new { RandomizeText = true, TextMode = 0 } },
        { "src/goddard/dynlists/dynlist_test.c", "{ 10, 20, 30 },\n{ -40, 50, 60 },\n", new { TargetGoddard = true, GoddardMode = 0, Intensity = 500.0 } },
        { "actors/mario/model.inc.c", "static const Lights1 mario_blue_lights_group = gdSPDefLights1(\n    0x00, 0x00, 0x7f,\n    0x00, 0x00, 0xff, 0x28, 0x28, 0x28);\n", new { RandomizeMarioColors = true } },
        { "assets/anims/walk.inc.c", "static const s16 anim_walk_values[] = {\n    0x0001, 0x0002, 0x0003,\n};\nstatic const s16 anim_run_values[] = {\n    0x0009, 0x0008,\n};\n", new { GlitchAnimations = true, AnimMode = 4, Intensity = 500.0 } },
        // Values of -32768 are common in animation tables and must not stop the jitter mode.
        { "assets/anims/jump.inc.c", "static const s16 anim_jump_values[] = {\n    0x8000, 0x8000,\n};\n", new { GlitchAnimations = true, AnimMode = 7, Intensity = 500.0 } },
        { "src/game/hud.c", "#define HUD_TOP_Y 209\n", new { GlitchHud = true, HudMode = 0 } },
        { "levels/bob/areas/1/model.inc.c", Model, new { RandomizeDl = true, DlMode = 1, Intensity = 500.0 } },
        { "actors/goomba/anims/model.inc.c", Model, new { TargetModels = true, Mode = 4, Intensity = 500.0 } },
        { "textures/x.png", "tga", new { RandomizeTextures = true, TextureMode = 1, Intensity = 500.0 } },
        // Pixels trade places in colour only, so a cut-out keeps its shape.
        { "actors/x/skin.png", "tga", new { RandomizeTextures = true, TextureMode = 5, Intensity = 500.0 } },
    };

    /// <summary>
    /// m64 gives the same bytes as the audio tests' sequence; tga gives an 18-byte TGA header (type
    /// 2, 4 × 2 pixels, 32 bits, descriptor 40 for 8 alpha bits and top-left origin) and 32 pixel
    /// bytes; any other kind is used as the file's text.
    /// </summary>
    static byte[] Input(string kind) => kind switch
    {
        "m64" => [0xD3, 0x80, 0xD7, 0x00, 0x01, 0xDD, 120, 0x90, 0x00, 0x0F, 0xFD, 0x60, 0xFB, 0x00, 0x07, 0xC4, 0xC6, 0x00, 0xC1, 0x00, 0xDF, 0x7F, 0x90, 0x00, 0x1C, 0xFD, 0x60, 0xFF, 0x27, 0x30, 0x50, 0x40, 0x2B, 0x30, 0x50, 0x40, 0xFF],
        // An uncompressed 4x2 RGBA image, top row first; the decoder reads it whatever the file is called.
        "tga" => [0, 0, 2, 0, 0, 0, 0, 0, 0, 0, 0, 0, 4, 0, 2, 0, 32, 40, .. Enumerable.Range(0, 32).Select(i => (byte)(i * 8))],
        _ => System.Text.Encoding.UTF8.GetBytes(kind),
    };

    static byte[] Corrupt(string relative, string kind, object set, int seed)
    {
        using var tree = new TestTree();
        var file = tree.Write(relative, Input(kind));
        var options = Options(set);
        var progress = new Progress<ChaosProgress>();
        // Text corruption works over the whole root rather than a file list, so text options go
        // through ChaosTextProcessor and all others through ChaosFileProcessor with the one file.
        if (options.RandomizeText) new ChaosTextProcessor(tree.Root, new Random(seed), new ChaosQueueState()).Apply(options, progress);
        else new ChaosFileProcessor(tree.Root, new Random(seed), new ChaosQueueState()).Apply([file], options, progress);
        // Every corruptor leaves a .bak of its input next to the file.
        Assert.True(File.Exists(file + ".bak"));
        return File.ReadAllBytes(file);
    }

    [Theory]
    [MemberData(nameof(Corruptors))]
    public void EachCorruptorChangesItsFileTheSameWayForASeed(string relative, string kind, object set)
    {
        var first = Corrupt(relative, kind, set, 7);
        Assert.NotEqual(Input(kind), first);
        // The same seed must give the same bytes again.
        Assert.Equal(first, Corrupt(relative, kind, set, 7));
        string text = System.Text.Encoding.UTF8.GetString(first);
        // Only the first animation table is rewritten; the second keeps its own values.
        if (relative.EndsWith("walk.inc.c")) Assert.Contains("anim_run_values[] = {\n    0x0009, 0x0008,\n};", text);
        // A model under an actor's anims folder is still a model: its vertices collapse and it
        // is not rewritten as an animation table.
        if (relative.Contains("goomba")) Assert.Equal(3, text.Split("{{{0, 0, 0}").Length - 1);
        // Images must keep their size and alpha. Decoded as RGBA, every fourth byte is compared
        // with the input pixels' alpha, which TGA also stores fourth in each 32-bit pixel.
        if (kind == "tga")
        {
            var png = StbImageSharp.ImageResult.FromMemory(first, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            Assert.Equal((4, 2), (png.Width, png.Height));
            Assert.Equal(Input(kind)[18..].Where((_, i) => i % 4 == 3), png.Data.Where((_, i) => i % 4 == 3));
        }
    }

    [Fact]
    public void DisplayListCallsOnlyTakeTargetsDeclaredAboveThem()
    {
        // b_part is declared below a_dl, so a_dl calling it would not compile.
        const string lists = "static const Gfx a_part[] = {\n    gsSPEndDisplayList(),\n};\nconst Gfx a_dl[] = {\n    gsSPDisplayList(a_part),\n    gsSPEndDisplayList(),\n};\nstatic const Gfx b_part[] = {\n    gsSPEndDisplayList(),\n};\nconst Gfx b_dl[] = {\n    gsSPDisplayList(b_part),\n    gsSPEndDisplayList(),\n};\n";
        // The same two-list file is corrupted under eight seeds with DlMode 9.
        var texts = Enumerable.Range(0, 8).Select(seed => System.Text.Encoding.UTF8.GetString(Corrupt("levels/bob/areas/1/model.inc.c", lists, new { RandomizeDl = true, DlMode = 9, Intensity = 500.0 }, seed))).ToArray();
        // a_dl can only call a_part, the one list declared above it, so it keeps that call under
        // every seed.
        Assert.All(texts, text => Assert.Contains("a_dl[] = {\n    gsSPDisplayList(a_part),", text));
        // b_dl has both a_part and b_part above it, and at least one seed gives it a_part.
        Assert.Contains(texts, text => text.Contains("b_dl[] = {\n    gsSPDisplayList(a_part),"));
    }

    [Fact]
    public void TextCorruptionKeepsEveryWordAndEscapedQuotes()
    {
        // Mode 1 reorders words, and sorting them shows the same three words come back; mode 4
        // changes letter case inside the _("...") literal and leaves the escaped quotes and
        // parentheses in place.
        var corruptor = new GameTextCorruptor(new Random(1));
        // A word directly before an escape is shuffled along with the others, not dropped.
        Assert.Equal(new[] { "ONE", "THREE", "TWO" }, corruptor.CorruptTextString("ONE\\nTWO THREE", 1).Split("\\n").SelectMany(w => w.Split(' ')).Order());
        // An escaped quote before a parenthesis does not end the literal.
        Assert.Equal("_(\"(SaY \\\"hI\\\") nOw\")", corruptor.RandomizeGameText("_(\"(SAY \\\"HI\\\") NOW\")", 4));
    }

    [Fact]
    public void MusicScanEndsOnChannelLoopsAndBackwardBranches()
    {
        // A channel started at 6 sets its volume inside a loop, then inside a branch back to 6.
        Assert.Equal(9, Assert.Single(M64CommandScanner.Scan([0x90, 0x00, 0x06, 0xFD, 0x60, 0xFF, 0xF8, 0x02, 0xDF, 0x7F, 0xFD, 0x10, 0xF7, 0xFF], "us")).Offset);
        // Here a single value, at 7, is reported; the scan stops at the backward branch to 6
        // instead of walking the channel again.
        Assert.Equal(7, Assert.Single(M64CommandScanner.Scan([0x90, 0x00, 0x06, 0xFD, 0x60, 0xFF, 0xDF, 0x7F, 0xFD, 0x10, 0xF9, 0x00, 0x06, 0xFF], "us")).Offset);
    }

    [Fact]
    public void PlanCommitsStagedChangesWithBackupsAndKeepsItsReport()
    {
        using var tree = new TestTree();
        tree.Write("src/game/a.c", "int a = 1;\n");
        // Create copies the listed folders into StageRoot; the test then does a corruptor's part
        // by writing the .bak and the new text in the stage.
        var plan = ChaosRunPlan.Create(tree.Root, default, ["src"]);
        var staged = Path.Combine(plan.StageRoot, "src", "game", "a.c");
        File.Copy(staged, staged + ".bak");
        File.WriteAllText(staged, "int a = 2;\n");
        // Seal comes after the staged edits are done and before Commit.
        plan.Seal(default);
        var result = plan.Commit(default);
        plan.Dispose();
        Assert.Equal(ChaosRunStatus.Completed, result.Status);
        Assert.Equal("int a = 2;\n", tree.Read("src/game/a.c"));
        Assert.Equal("int a = 1;\n", tree.Read("src/game/a.c.bak"));
        // Commit moves the staged file and its backup into the live tree and writes a recovery
        // report whose status reads completed; the test deletes that report itself.
        Assert.Contains("\"completed\"", File.ReadAllText(result.RecoveryPath!));
        File.Delete(result.RecoveryPath!);
    }

    [Fact]
    public void PlanRefusesWhenTheLiveFileChangedAfterPreparing()
    {
        using var tree = new TestTree();
        tree.Write("src/game/a.c", "int a = 1;\n");
        using var plan = ChaosRunPlan.Create(tree.Root, default, ["src"]);
        var staged = Path.Combine(plan.StageRoot, "src", "game", "a.c");
        File.Copy(staged, staged + ".bak");
        File.WriteAllText(staged, "int a = 2;\n");
        plan.Seal(default);
        // The live file changes after Create took its copy.
        tree.Write("src/game/a.c", "int a = 3;\n");
        var result = plan.Commit(default);
        // Commit sees the change and fails without writing the staged text or its backup.
        Assert.Equal(ChaosRunStatus.Failed, result.Status);
        Assert.Equal("int a = 3;\n", tree.Read("src/game/a.c"));
        Assert.False(File.Exists(tree.Path("src/game/a.c.bak")));
    }

    [Fact]
    public void SourcePatchesWriteTheConfigAndHookTheChosenFunctions()
    {
        using var tree = new TestTree();
        // mario.c has the two functions the jump options hook, and seqplayer.c has the note-decay
        // block the audio distortion option patches.
        tree.Write("src/game/mario.c", "#include <PR/ultratypes.h>\n#include \"mario.h\"\n\nstatic void set_mario_y_vel_based_on_fspeed(struct MarioState *m, f32 initialVelY, f32 multiplier) {\n    m->vel[1] = initialVelY + m->forwardVel * multiplier;\n}\n\nstatic u32 set_mario_action_airborne(struct MarioState *m, u32 action, u32 actionArg) {\n    f32 forwardVel;\n    return 1;\n}\n");
        tree.Write("src/audio/seqplayer.c", "#include \"seqplayer.h\"\n\nvoid f(struct SequenceChannelLayer *layer) {\n        if (!layer->stopSomething && layer->delay <= layer->duration) {\n            seq_channel_layer_note_decay(layer);\n            layer->stopSomething = TRUE;\n        }\n}\n");
        var options = Options(new { JumpWeird = true, JumpDeath = true, AudioDistortion = true, AlienSound = true, Seed = 3 });
        var queue = new ChaosQueueState { IsRunning = true };
        // A macro left over from an earlier run must not reach the new config.
        queue.Macros["CHAOS_OLD_RUN"] = "1";
        new ChaosSourcePatchService(tree.Root, new Random(3), queue).Apply(options, default);

        string config = tree.Read("include/chaos_config.h");
        Assert.Contains("#define CHAOS_AUDIO_DISTORTION_MASK 0x40\n", config);
        Assert.Contains("#define CHAOS_LONG_NOTES_DISTORTION 1\n", config);
        Assert.Contains("#define CHAOS_JUMP_DEATH 1\n", config);
        // CHAOS_JUMP_WEIRD is a factor written as one digit and two decimals, such as 1.37f.
        Assert.Matches(@"#define CHAOS_JUMP_WEIRD \d\.\d\df\n", config);
        Assert.DoesNotContain("CHAOS_OLD_RUN", config);
        // The config has one more "#define CHAOS_" line than there are macros in the queue after
        // the run.
        Assert.Equal(queue.Macros.Count, config.Split("#define CHAOS_").Length - 2);

        string mario = tree.Read("src/game/mario.c");
        // The config header is included right after the file's first include.
        Assert.Contains("#include <PR/ultratypes.h>\n#include \"chaos_config.h\"\n", mario);
        // A hooked function keeps its name as a wrapper that changes its arguments under #ifdef
        // and then calls the old body, renamed with a chaos_original_ prefix.
        Assert.Contains("#ifdef CHAOS_JUMP_WEIRD\n    initialVelY *= CHAOS_JUMP_WEIRD;\n#endif\n    chaos_original_set_mario_y_vel_based_on_fspeed(m, initialVelY, multiplier);\n}\nstatic void chaos_original_set_mario_y_vel_based_on_fspeed(struct MarioState *m, f32 initialVelY, f32 multiplier) {\n    m->vel[1]", mario);
        // The airborne hook adds a death warp and then returns the result of the renamed body.
        Assert.Contains("level_trigger_warp(m, WARP_OP_DEATH);\n#endif\n    return chaos_original_set_mario_action_airborne(m, action, actionArg);\n}", mario);
        Assert.Contains("#ifdef CHAOS_LONG_NOTES_DISTORTION", tree.Read("src/audio/seqplayer.c"));
        Assert.True(File.Exists(tree.Path("src/game/mario.c.bak")));
        // Every patched file is listed for a later restore from its .bak.
        Assert.Equal(new[] { "src/audio/seqplayer.c", "src/game/mario.c" }, queue.FilesModified.Select(f => Path.GetRelativePath(tree.Root, f).Replace('\\', '/')).Order());

        // A second run over the patched source wraps nothing twice.
        new ChaosSourcePatchService(tree.Root, new Random(3), new ChaosQueueState()).Apply(options, default);
        // The second run finds the wrappers already there and leaves mario.c as it was.
        Assert.Equal(mario, tree.Read("src/game/mario.c"));
    }

    [Fact]
    public void SkyboxShuffleOutlivesTheFileStageAndStartsFromTheBackups()
    {
        using var tree = new TestTree();
        string[] originals = ["water", "cloud_floor", "ccm", "water"];
        // Four level scripts each load a skybox by name, and water appears twice.
        var scripts = originals.Select((name, i) => tree.Write($"levels/l{i}/script.c", $"LOAD_MIO0(0x0A, _{name}_skybox_mio0SegmentRomStart, _{name}_skybox_mio0SegmentRomEnd),\n")).ToList();
        var options = Options(new { RandomizeSkybox = true, RandomizeDl = true, DlMode = 1 });
        // One run as the engine joins the stages; the second runs over the first one's output.
        string[] Run()
        {
            // Each run gets a fresh Random(1) and queue, which both stages share.
            var (random, queue) = (new Random(1), new ChaosQueueState { IsRunning = true });
            new ChaosSourcePatchService(tree.Root, random, queue).Apply(options, default);
            new ChaosFileProcessor(tree.Root, random, queue).Apply(scripts, options, new Progress<ChaosProgress>());
            // Takes the skybox name out of each script's LOAD_MIO0 line.
            return scripts.Select(f => File.ReadAllText(f).Split(", _")[1].Split("_skybox")[0]).ToArray();
        }
        var first = Run();
        // The names move away from the order they had.
        Assert.NotEqual(originals, first);
        // The second run starts from the .bak copies left by the first run, not from the shuffled
        // scripts, so the same seed gives the same names.
        Assert.Equal(first, Run());
    }

    [Fact]
    public void PresetSavesAndLoadsTheSameOptionsAndSeedsResolve()
    {
        using var tree = new TestTree();
        // Scalars, arrays, a dictionary and a list of rule objects, so every kind of field goes
        // through the preset file.
        var options = Options(new { Seed = 99, Intensity = 250.5, TargetMusic = true, M64Modes = new[] { 1, 38 }, SelectedLevel = "bob", IntensityOverrides = new Dictionary<string, double> { ["HUD"] = 12 }, SfxReplacementRules = new[] { new { TargetPath = "a.aiff", ReplacementPath = "b.aiff" } } });
        ChaosPresetStore.Save(tree.Path("preset.json"), new ChaosPreset(options));
        var loaded = ChaosPresetStore.Load(tree.Path("preset.json"));
        // Comparing the serialized JSON checks every field at once.
        Assert.Equal(JsonSerializer.Serialize(options), JsonSerializer.Serialize(loaded.Options));

        // Seed text is trimmed and read as a signed integer.
        Assert.Equal(-42, ChaosSeed.Resolve(" -42 "));
        // Text that is not a number gives a fixed value worked out from the text.
        Assert.Equal(unchecked((int)0xE40C292C), ChaosSeed.Resolve("a"));
    }

    /// <summary>
    /// Commits the plan, checks that it completed, deletes its recovery report and disposes of the
    /// plan.
    /// </summary>
    static void CommitAndDiscardReport(ChaosRunPlan plan)
    {
        using (plan)
        {
            var run = plan.Commit(default);
            Assert.Equal(ChaosRunStatus.Completed, run.Status);
            File.Delete(run.RecoveryPath!);
        }
    }

    /// <summary>
    /// A gbi.h with just these four macros, written before each exclusion run.
    /// </summary>
    const string Gbi = "#define gsSPDisplayList(dl) x\n#define gsDPNoOp() x\n#define gsSPEndDisplayList() x\n#define gsSPBranchList(dl) x\n";

    [Fact]
    public void ExclusionCommitsAndLevelZeroRestores()
    {
        using var tree = new TestTree();
        tree.Write("include/PR/gbi.h", Gbi);
        // One display list of eight calls, a_part_0 to a_part_7, then the end command.
        string model = "const Gfx a_dl[] = {\n" + string.Concat(Enumerable.Range(0, 8).Select(i => $"    gsSPDisplayList(a_part_{i}),\n")) + "    gsSPEndDisplayList(),\n};\n";
        tree.Write("actors/a/model.inc.c", model);

        var (plan, result) = DisplayListExclusionService.Prepare(tree.Root, 9, 1, true);
        CommitAndDiscardReport(plan);
        Assert.Equal((8, 1), (result.TotalCalls, result.ChangedFiles));
        // Some, not necessarily all, of the eight calls are excluded; the changed file carries the
        // LANNERIX_DL_EXCLUDED marker, and its earlier text is kept in the .bak.
        Assert.InRange(result.ExcludedCalls, 1, 8);
        Assert.Contains("LANNERIX_DL_EXCLUDED", tree.Read("actors/a/model.inc.c"));
        Assert.Equal(model, tree.Read("actors/a/model.inc.c.bak"));

        (plan, result) = DisplayListExclusionService.Prepare(tree.Root, 0, 1, true);
        // The run prepared with 0 in place of 9 brings back the text from before the exclusion.
        CommitAndDiscardReport(plan);
        Assert.Equal(model, tree.Read("actors/a/model.inc.c"));
    }

    [Fact]
    public void FirstAlternativeHidesOverlays()
    {
        using var tree = new TestTree();
        tree.Write("include/PR/gbi.h", Gbi);
        tree.Write("src/game/hud.c", "void render_hud(void) {\n    s16 hudDisplayFlags = gHudDisplay.flags;\n    draw();\n}\n");
        tree.Write("src/game/ingame_menu.c", "s16 render_menus_and_dialogs(void) {\n    draw();\n    return 0;\n}\n");
        tree.Write("src/game/print.c", "void render_text_labels(void) {\n    if (sTextLabelsCount == 0) return;\n    draw();\n}\n");

        // The first alternative changes all three overlay files.
        var (plan, result) = DisplayListExclusionService.Prepare(tree.Root, 5, 1, false, default, alternative: 1);
        CommitAndDiscardReport(plan);
        Assert.Equal(3, result.ChangedFiles);
        // render_hud returns right after reading its flags, before drawing.
        Assert.Contains("s16 hudDisplayFlags = gHudDisplay.flags;\n    return;", tree.Read("src/game/hud.c"));
        // render_menus_and_dialogs sets gDisplayListHead back to lannerixOverlayStart and then
        // returns 0.
        Assert.Contains("{ gDisplayListHead = lannerixOverlayStart; return 0; }", tree.Read("src/game/ingame_menu.c"));
        // A return guarded by a braceless if stays guarded.
        Assert.Contains("if (sTextLabelsCount == 0) { gDisplayListHead = lannerixOverlayStart; return; }", tree.Read("src/game/print.c"));
    }
}
