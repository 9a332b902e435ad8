/*
 * Exercises the source-editing services end to end. A block design is turned into C, staged
 * through an edit plan, previewed, committed, and then read back from between markers.
 * GameCodeEditSession finds statements in an existing function and updates, removes or inserts
 * them by their spans. A block project round-trips through JSON, and the built-in patch catalog
 * applies a change only once. Tests that touch files work inside a disposable TestTree.
 */
using System.IO;
using Sm64DecompLevelViewer.Services;
using Xunit;

namespace Sm64DecompLevelViewer.Tests;

public class SourceEditingTests
{
    /// <summary>
    /// Sample C function with one declaration, one assignment and one call, so each of these
    /// statement kinds appears once and the Single lookups below succeed.
    /// </summary>
    const string Mario = "#include \"sm64.h\"\n\nvoid mario_tick(struct MarioState *m) {\n    s32 speed = 2;\n    m->forwardVel = speed;\n    play_sound(1, m->pos);\n}\n";

    [Fact]
    public void BlockProgramIsSavedBetweenMarkersAndReadBack()
    {
        using var tree = new TestTree();
        string path = tree.Write("src/game/mario_step.c", Mario);
        var target = Assert.Single(SourceBlocks.Functions(Mario));
        Assert.Equal("mario_tick", target.Name);
        // The Else is a child of the if, not a sibling, and holds a default Call made by Create.
        var design = new List<SourceCodeBlock>
        {
            new() { Kind = SourceBlockKind.Declare, First = "boost", Second = "3" },
            new() { Kind = SourceBlockKind.If, First = "m->forwardVel < 10", Children = { new() { Kind = SourceBlockKind.Add, First = "m->forwardVel", Second = "boost" }, new() { Kind = SourceBlockKind.Else, Children = { SourceCodeBlock.Create(SourceBlockKind.Call) } } } },
        };
        var plan = new SourceEditPlan();
        // Apply rebuilds mario_tick from the text the plan reads, and Write stages the result
        // until Commit.
        plan.Write(path, SourceBlocks.Apply(plan.Read(path), "mario_tick", design));
        // Preview names the file relative to the root it is given, using the platform separator,
        // so the expected path is built with Path.Combine.
        Assert.Contains("file: " + Path.Combine("src", "game", "mario_step.c"), plan.Preview(tree.Root));
        plan.Commit();

        string saved = tree.Read("src/game/mario_step.c");
        Assert.Contains("/* LANNERIX_BLOCKS_BEGIN mario_tick */", saved);
        Assert.Contains("m->forwardVel += boost;", saved);
        // Commit leaves the original text in a .bak file beside the target.
        Assert.Equal(Mario, tree.Read("src/game/mario_step.c.bak"));
        var read = SourceBlocks.ReadManaged(saved, "mario_tick")!;
        // Designs are compared by the code they generate, not by object equality.
        Assert.Equal(SourceBlocks.Generate(design), SourceBlocks.Generate(read));
        // Index 1 is the if and its child at index 1 is the Else, so nesting survives the round
        // trip.
        Assert.Equal(SourceBlockKind.Else, read[1].Children[1].Kind);
        // Applying the design read back changes nothing; a hand edit inside the section is refused.
        Assert.Equal(saved, SourceBlocks.Apply(saved, "mario_tick", read));
        Assert.Throws<InvalidDataException>(() => SourceBlocks.ReadManaged(saved.Replace("+= boost", "+= 9"), "mario_tick"));
    }

    [Fact]
    public void GameCodeSessionInsertsUpdatesAndRemovesOneStatement()
    {
        // Each edit returns new text built from the original source and leaves the session
        // unchanged, which is why the later Remove result still contains "= speed;".
        var session = new GameCodeEditSession(Mario, "mario_tick");
        var assignment = session.Blocks.Single(b => b.Kind == "assignment");
        var fields = session.Fields(assignment)!;
        // For an assignment, First is the left side and Second is the value.
        Assert.Equal(("m->forwardVel", "speed"), (fields.First, fields.Second));

        string updated = session.Update(assignment, "m->forwardVel", "speed * 2", "");
        Assert.Equal(Mario.Replace("= speed;", "= speed * 2;"), updated);

        var call = session.Blocks.Single(b => b.Kind == "call");
        // Only the statement text is cut; its indentation and newline stay, as the expected string
        // shows.
        string removed = session.Remove(call);
        Assert.Equal(Mario.Replace("play_sound(1, m->pos);", ""), removed);

        // The call block still carries offsets into the original Mario text, and the new statement
        // is spliced in at call.End.
        string inserted = session.Insert(call, [new SourceCodeBlock { Kind = SourceBlockKind.Set, First = "m->vel[1]", Second = "0" }], "after selected");
        // Equal prefixes before call.End and equal suffixes of length Mario.Length - call.End
        // prove that everything inserted sits at that one offset.
        Assert.Equal(Mario[..call.End], inserted[..call.End]);
        Assert.Equal(Mario[call.End..], inserted[^(Mario.Length - call.End)..]);
        Assert.Contains("m->vel[1] = 0;", inserted[call.End..]);
        // A declaration may not be placed after a statement (C89).
        Assert.Throws<InvalidDataException>(() => session.Insert(call, [SourceCodeBlock.Create(SourceBlockKind.Declare)], "after selected"));
        // A hash inside a string literal does not protect the statement.
        var hashed = new GameCodeEditSession(Mario.Replace("1, m->pos", "\"#1\""), "mario_tick");
        Assert.NotNull(hashed.Fields(hashed.Blocks.Single(b => b.Kind == "call")));
    }

    [Fact]
    public void BlockDesignFileSavesAndLoads()
    {
        using var tree = new TestTree();
        // A Repeat with count 3 holding a default Multiply block.
        var project = new SourceBlockProject { TargetFile = "src/game/mario_step.c", Function = "mario_tick", Blocks = { new() { Kind = SourceBlockKind.Repeat, First = "3", Children = { SourceCodeBlock.Create(SourceBlockKind.Multiply) } } } };
        string path = tree.Write("design.randblocks.json", project.ToJson());
        // The kind is stored by number, so the order of SourceBlockKind is part of the file format.
        Assert.Contains("\"Kind\": 7", File.ReadAllText(path));
        var loaded = SourceBlockProject.Parse(File.ReadAllText(path));
        Assert.Equal(("src/game/mario_step.c", "mario_tick"), (loaded.TargetFile, loaded.Function));
        Assert.Equal(SourceBlocks.Generate(project.Blocks), SourceBlocks.Generate(loaded.Blocks));
        // Parse refuses a file whose stored kind number has been altered.
        Assert.Throws<InvalidDataException>(() => SourceBlockProject.Parse(project.ToJson().Replace("\"Kind\": 7", "\"Kind\": 6")));
    }

    [Fact]
    public void GameCodeBlocksFollowTheLayoutRules()
    {
        // Mixes a comment before an unbraced if, a braced else, a do-while, an unbraced while, an
        // #ifdef region and a return.
        const string source = "void f(void) {\n    int a;\n    /* step */ if (a) a = 1;\n    else {\n        g();\n    }\n    do {\n        a--;\n    } while (a > 0);\n    while (a)\n        a = 0;\n#ifdef VERSION_JP\n    a = 2;\n#endif\n    return;\n}\n";
        var blocks = GameCodeBlocks.Read(source, "f");
        var body = SourceBlocks.Functions(source).Single();
        // Top-level spans are contiguous and cover the body byte for byte.
        Assert.Equal(source[body.BodyStart..body.BodyEnd], string.Concat(blocks.Select(b => b.Text(source))));
        // In order, these are the declaration, the if with its else, the do-while, the unbraced
        // while, the #ifdef region, the return, and the trailing text before the closing brace.
        Assert.Equal(["declaration", "if", "do", "while", "source", "flow", "source"], blocks.Select(b => b.Kind));

        var ifBlock = blocks[1];
        // Each block starts where the previous one ends, so the if's span includes the newline,
        // the indentation and the leading comment.
        Assert.StartsWith("\n    /* step */ if", ifBlock.Text(source));
        Assert.EndsWith("}", ifBlock.Text(source));
        var elseBlock = ifBlock.Children.Last();
        Assert.Equal("else", elseBlock.Kind);
        // The else hangs under the if and shares its end, which is the else's closing brace.
        Assert.Equal(ifBlock.End, elseBlock.End);
        // The else block's text starts before the keyword, so the keyword is located by offset
        // from Start.
        Assert.Equal("else", source.Substring(elseBlock.Start + elseBlock.Text(source).IndexOf('e'), 4));
        Assert.Equal("assignment", ifBlock.Children[0].Kind);
        Assert.Equal("call", elseBlock.Children.First(c => c.Kind != "source").Kind);
        Assert.EndsWith("while (a > 0);", blocks[2].Text(source));
        Assert.StartsWith("#ifdef", blocks[4].Text(source).Trim());

        var session = new GameCodeEditSession(source, "f");
        // Here index 2 is the do, 3 the while and 4 the #ifdef region.
        blocks = session.Blocks;
        // The do header is its trailing while; an unbraced body keeps a statement when its only one is removed.
        Assert.Equal("a > 0", session.Fields(blocks[2])!.First);
        // The result replaces "a = 0;" with an empty pair of braces.
        Assert.Equal(source.Replace("a = 0;", "{}"), session.Remove(blocks[3].Children[0]));
        string wrapped = session.Insert(blocks[3], [SourceCodeBlock.Create(SourceBlockKind.Call)], "inside selected");
        // Inserting inside an unbraced body braces the existing statement together with the new
        // one, and the default Call generates function_name(); inside its own braces.
        Assert.Matches(@"while \(a\) \{\s+a = 0;\s+\{\s+function_name\(\);\s+\}\s+\}", wrapped);
        // Regional sections stay protected.
        Assert.Null(session.Fields(blocks[4]));
        Assert.Throws<InvalidDataException>(() => session.Remove(blocks[4]));

        // An else with no preceding if is rejected, and so is a function name that is not in the
        // source.
        Assert.Throws<InvalidDataException>(() => GameCodeBlocks.Read("void f(void) {\n    else a = 1;\n}\n", "f"));
        Assert.Throws<InvalidDataException>(() => GameCodeBlocks.Read(source, "missing"));
    }

    [Fact]
    public void SwitchWithADefaultCaseIsEditableAndALabelIsNot()
    {
        const string source = "void f(int a) {\n    switch (a) {\n        case 1: a = 2; break;\n        default: a = 3;\n    }\n    if (a) {\n    done:\n        a = 0;\n    }\n}\n";
        var session = new GameCodeEditSession(source, "f");
        var blocks = session.Blocks.Where(b => b.Kind != "source").ToList();
        Assert.Equal(["switch", "if"], blocks.Select(b => b.Kind));
        // For a switch, Update replaces only the controlling expression, and the other two fields
        // are blank.
        Assert.Equal(source.Replace("switch (a)", "switch (a + 1)"), session.Update(blocks[0], "a + 1", "", ""));
        // The if holds a label, so Fields gives null and the block cannot be edited.
        Assert.Null(session.Fields(blocks[1]));
    }

    [Fact]
    public void FunctionAfterAMacroAndItsQualifiedLocalsAreRead()
    {
        const string source = "#define MAX(a, b) ((a) >= (b) ? (a) : (b))\nvoid f(void) {\n    s32 i;\n    UNUSED s32 pad;\n    i = 0;\n}\n";
        // The '=' of a macro line before the function is not an initializer.
        Assert.Equal("f", Assert.Single(SourceBlocks.Functions(source)).Name);
        var session = new GameCodeEditSession(source, "f");
        // "UNUSED s32 pad" is read as a declaration, so the first two blocks are both
        // declarations.
        Assert.Equal(["declaration", "declaration", "assignment", "source"], session.Blocks.Select(b => b.Kind));
        // So no statement may be put between the two declarations (C89).
        Assert.Throws<InvalidDataException>(() => session.Insert(session.Blocks[0], [SourceCodeBlock.Create(SourceBlockKind.Set)], "after selected"));
    }

    [Fact]
    public void BuiltInPatchIsStagedOnceAndThenSeenAsApplied()
    {
        using var tree = new TestTree();
        tree.Write("src/game/main.c", "// gDebugLevelSelect = FALSE;\ns8 gDebugLevelSelect = FALSE;\n");
        // The same id is requested twice, yet the committed file below shows a single change.
        var plan = BuiltInPatchCatalog.Prepare(tree.Root, ["stage-select", "stage-select"]);
        Assert.Contains("+ s8 gDebugLevelSelect = TRUE;", plan.Preview(tree.Root));
        plan.Commit();
        // Only the real definition changes; the commented-out line keeps FALSE.
        Assert.Equal("// gDebugLevelSelect = FALSE;\ns8 gDebugLevelSelect = TRUE;\n", tree.Read("src/game/main.c"));
        // Once committed, the patch is seen as applied and preparing it again stages no writes.
        Assert.Empty(BuiltInPatchCatalog.Prepare(tree.Root, ["stage-select"]).Writes);
        // In this tree, which holds only main.c, "lives" gives FileNotFoundException, while an
        // unknown id gives InvalidDataException.
        Assert.Throws<FileNotFoundException>(() => BuiltInPatchCatalog.Prepare(tree.Root, ["lives"]));
        Assert.Throws<InvalidDataException>(() => BuiltInPatchCatalog.Prepare(tree.Root, ["unknown"]));
    }
}
