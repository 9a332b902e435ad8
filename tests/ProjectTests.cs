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
        tree.Write("levels/bob/areas/3/geo.inc.c", "");
        tree.Write("levels/wf/script.c", "");
        tree.Write("levels/include/level_headers.h", "");

        var levels = ProjectCatalog.ScanLevels(tree.Root);

        Assert.Equal(new[] { "bob", "wf" }, levels.Select(l => l.ShortName));
        Assert.Equal(new[] { "Area 1", "Area 2" }, new CollisionParser().FindCollisionFiles(levels[0].LevelPath).Keys);
    }

    [Fact]
    public void DialogTextIsEditedAndSavedKeepingItsMacros()
    {
        using var tree = new TestTree();
        string path = tree.Write("text/us/dialogs.h",
            "DEFINE_DIALOG(DIALOG_000, 1, 4, 30, 200, _(\"Hello\\n\" COLOR \"world\"))\n" +
            "DEFINE_DIALOG(DIALOG_001, 1, 2, 30, 200, _(\"Bye\"))\n");
        var document = ProjectFileDocument.Open(path);
        var entry = DialogTextDocument.Parse(document.Text)[0];
        Assert.Equal("Hello\n[[macro:0]]world", entry.Text);

        string text = document.Text.Remove(entry.Start, entry.Length).Insert(entry.Start, DialogTextDocument.Encode(entry, "Hi\n[[macro:0]]there"));
        document.Save(text);

        var reloaded = DialogTextDocument.Parse(File.ReadAllText(path));
        Assert.Equal(new[] { "Hi\n[[macro:0]]there", "Bye" }, reloaded.Select(e => e.Text));
        Assert.Equal("COLOR", reloaded[0].Macros[0].Trim());
        Assert.Throws<InvalidOperationException>(() => DialogTextDocument.Encode(reloaded[0], "Hi there"));
    }
}
