/*
 * Writes small project trees and checks three project services: the listing of levels and areas,
 * the warp graph between levels, and dialog text editing, where macros must survive save and
 * reload. Each test owns and disposes its tree.
 */
using Sm64DecompLevelViewer.Services;
using Sm64DecompLevelViewer.Services.Levels;
using Xunit;

namespace Sm64DecompLevelViewer.Tests;

public class ProjectTests
{
    [Fact]
    public void LevelsAndAreasAreListedFromTheLevelsFolder()
    {
        using var tree = new TestTree();
        tree.Write("levels/bob/script.c", "");
        tree.Write("levels/bob/areas/1/collision.inc.c", "");
        tree.Write("levels/bob/areas/2/collision.inc.c", "");
        // Area 3 has only a geo file, so FindCollisionFiles lists areas 1 and 2 only.
        tree.Write("levels/bob/areas/3/geo.inc.c", "");
        tree.Write("levels/wf/script.c", "");
        // levels/include has no script.c, and the expected list leaves it out.
        tree.Write("levels/include/level_headers.h", "");

        var levels = ProjectCatalog.ScanLevels(tree.Root);

        Assert.Equal(new[] { "bob", "wf" }, levels.Select(l => l.ShortName));
        Assert.Equal(new[] { "Area 1", "Area 2" }, new CollisionParser().FindCollisionFiles(levels[0].LevelPath).Keys);
    }

    [Fact]
    public void WarpGraphFindsTheEdgesBetweenLevelsAndReportsAMissingDestination()
    {
        using var tree = new TestTree();
        // The DEFINE_LEVEL lines tie each LEVEL_ constant to a folder name, which turns a
        // WARP_NODE destination such as LEVEL_WF into the level "wf".
        tree.Write("include/level_defines.h",
            "DEFINE_LEVEL(_(\"BOB\"), LEVEL_BOB, COURSE_BOB, bob, generic, 1, 1, 1, 1, 1)\n" +
            "DEFINE_LEVEL(_(\"WF\"), LEVEL_WF, COURSE_WF, wf, generic, 1, 1, 1, 1, 1)\n" +
            "DEFINE_LEVEL(_(\"JRB\"), LEVEL_JRB, COURSE_JRB, jrb, generic, 1, 1, 1, 1, 1)\n");
        // JRB is defined but never given a script.c, so bob's second warp has no destination.
        tree.Write("levels/bob/script.c",
            "const LevelScript level_bob_entry[] = {\n    AREA(1, bob_geo),\n        WARP_NODE(0x0A, LEVEL_WF, 1, 0x0B, WARP_NO_CHECKPOINT),\n" +
            "        WARP_NODE(0x0C, LEVEL_JRB, 1, 0x0A, WARP_NO_CHECKPOINT),\n    END_AREA(),\n};\n");
        tree.Write("levels/wf/script.c",
            "const LevelScript level_wf_entry[] = {\n    AREA(1, wf_geo),\n        WARP_NODE(0x0B, LEVEL_BOB, 1, 0x0A, WARP_NO_CHECKPOINT),\n    END_AREA(),\n};\n");

        var graph = WarpGraph.Load(tree.Root);

        Assert.Empty(graph.Errors);
        var bobToWf = graph.Connections.Single(c => c.Source.Level == "bob" && c.Node.DestLevel == "LEVEL_WF");
        var wfToBob = graph.Connections.Single(c => c.Source.Level == "wf");
        // A resolved destination leaves Warning as an empty string, not null.
        Assert.Equal(("wf", ""), (bobToWf.Destination?.Level, bobToWf.Warning));
        Assert.Equal(("bob", ""), (wfToBob.Destination?.Level, wfToBob.Warning));
        var missing = graph.Connections.Single(c => c.Node.DestLevel == "LEVEL_JRB");
        Assert.Null(missing.Destination);
        Assert.Equal("Destination script is missing or unreadable", missing.Warning);
    }

    [Fact]
    public void DialogTextIsEditedAndSavedKeepingItsMacros()
    {
        using var tree = new TestTree();
        // The first dialog mixes an escaped \n with COLOR, a macro between two literals, which
        // Parse shows as [[macro:0]].
        string path = tree.Write("text/us/dialogs.h",
            "DEFINE_DIALOG(DIALOG_000, 1, 4, 30, 200, _(\"Hello\\n\" COLOR \"world\"))\n" +
            "DEFINE_DIALOG(DIALOG_001, 1, 2, 30, 200, _(\"Bye\"))\n");
        var document = ProjectFileDocument.Open(path);
        var entry = DialogTextDocument.Parse(document.Text)[0];
        Assert.Equal("Hello\n[[macro:0]]world", entry.Text);

        // entry.Start and Length mark the dialog's text in the file, so the encoded text is
        // spliced in place and DIALOG_001 stays intact.
        string text = document.Text.Remove(entry.Start, entry.Length).Insert(entry.Start, DialogTextDocument.Encode(entry, "Hi\n[[macro:0]]there"));
        document.Save(text);

        var reloaded = DialogTextDocument.Parse(File.ReadAllText(path));
        Assert.Equal(new[] { "Hi\n[[macro:0]]there", "Bye" }, reloaded.Select(e => e.Text));
        Assert.Equal(entry.Macros[0], reloaded[0].Macros[0]);
        // Encoding text that drops the [[macro:0]] placeholder throws, so a macro can't be lost on
        // save.
        Assert.Throws<InvalidOperationException>(() => DialogTextDocument.Encode(reloaded[0], "Hi there"));
        // Escapes shown as written are saved as written; a backslash before a newline is still doubled.
        var escaped = DialogTextDocument.Parse("DEFINE_DIALOG(DIALOG_002, 1, 2, 30, 200, _(\"Don\\'t go\\041\\\\\\n\"))\n")[0];
        // After the \n escape the encoder starts a new literal on the next line, which leaves an
        // empty trailing literal here.
        Assert.Equal("\"Don\\'t stop\\041\\\\\\n\"\n\"\"", DialogTextDocument.Encode(escaped, escaped.Text.Replace("go", "stop")));
    }
}
