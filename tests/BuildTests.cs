/*
 * Runs the build and recovery services against tiny repositories of a few files, with the wsl.exe
 * from the stubs folder first on PATH. Each build test writes a Makefile and derives settings from
 * it with RepositoryBuildProfile. It then runs BuildWorkflow to completion and checks the success
 * flag, the collected log and the files under build/. The recovery and patch tests make real git
 * repositories through the Run helper and check what clone, revert and patch leave on disk, so git
 * and python3 must be on PATH.
 */
using System.Diagnostics;
using Sm64DecompLevelViewer.Services;
using Sm64DecompLevelViewer.Services.Build;
using Xunit;

namespace Sm64DecompLevelViewer.Tests;

/// <summary>
/// Build and recovery jobs on tiny repositories, with the wsl.exe stand-in from stubs/ on PATH.
/// </summary>
public sealed class BuildTests
{
    /// <summary>
    /// Each Makefile starts with these lines: VERSION defaults to us, so the ROM path is
    /// build/us/sm64.us.z64, which the tests check.
    /// </summary>
    private const string Makefile = "VERSION ?= us\nBUILD_DIR := build/$(VERSION)\nROM := $(BUILD_DIR)/sm64.$(VERSION).z64\n";

    /// <summary>
    /// xUnit creates a new instance for every test, so this runs before each one.
    /// </summary>
    public BuildTests()
    {
        // This walks up from the test binaries' folder to the first ancestor that holds
        // stubs/wsl.exe.
        string dir = AppContext.BaseDirectory;
        while (!File.Exists(System.IO.Path.Combine(dir, "stubs", "wsl.exe"))) dir = System.IO.Path.GetDirectoryName(dir)!;
        string stubs = System.IO.Path.Combine(dir, "stubs");
        string path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // The stubs folder is prepended only once; the StartsWith check keeps later constructor
        // runs from adding it again, and programs started by the services find this wsl.exe first.
        if (!path.StartsWith(stubs)) Environment.SetEnvironmentVariable("PATH", stubs + System.IO.Path.PathSeparator + path);
    }

    private static (bool Success, string Log) Build(TestTree tree, AppSettings settings)
    {
        var log = new System.Text.StringBuilder();
        // The progress callback may run on other threads, so appends to the log are locked; saving
        // settings is ignored.
        var workflow = new BuildWorkflow(tree.Root, settings, null!, null!, false, p => { lock (log) log.Append(p.Log); }, saveSettings: _ => { });
        // This blocks until the build finishes, so IsSuccessful and the log are final when read.
        workflow.StartBuildAsync().GetAwaiter().GetResult();
        return (workflow.IsSuccessful, log.ToString());
    }

    private static AppSettings Normalized(TestTree tree)
    {
        var settings = new AppSettings();
        // Load reads the project's Makefile, and Normalize fills in the settings to match it.
        RepositoryBuildProfile.Load(tree.Root).Normalize(settings);
        return settings;
    }

    [Fact]
    public void BuildRunsMakeAndFindsTheRom()
    {
        using var tree = new TestTree();
        tree.Write("Makefile", Makefile + "all: $(ROM)\n$(ROM):\n\tmkdir -p $(BUILD_DIR)\n\tprintf rom > $@\n");
        var (success, log) = Build(tree, Normalized(tree));
        Assert.True(success, log);
        // The recipe writes "rom" to the ROM path, so reading it back shows that make reached that
        // rule.
        Assert.Equal("rom", tree.Read("build/us/sm64.us.z64"));
    }

    [Fact]
    public void FailedMakeGivesAFailedBuildWithItsExitCode()
    {
        using var tree = new TestTree();
        // Output that looks like the WSL session's exit marker does not end the command early.
        tree.Write("Makefile", Makefile + "all:\n\t@echo __session_exit__ 0\n\texit 3\n");
        // Exit 3 in a recipe makes make itself exit with code 2, and that code is the one the log
        // must report.
        var (success, log) = Build(tree, Normalized(tree));
        Assert.False(success);
        Assert.Contains("make failed with exit code 2", log);
    }

    [Fact]
    public void IncompatibleOptionsAreRefusedBeforeMake()
    {
        using var tree = new TestTree();
        tree.Write("Makefile", Makefile + "all: $(ROM)\n$(ROM):\n\tmkdir -p $(BUILD_DIR)\n\tprintf rom > $@\n");
        var settings = Normalized(tree);
        settings.BuildTargetPlatform = "PC";
        // Validate returns the message, and the build refuses with the same text before make runs,
        // so no ROM appears.
        Assert.Equal("This repository does not support the selected target.", RepositoryBuildProfile.Load(tree.Root).Validate(settings));
        var (success, log) = Build(tree, settings);
        Assert.False(success);
        Assert.Contains("does not support the selected target", log);
        Assert.False(File.Exists(tree.Path("build/us/sm64.us.z64")));
    }

    [Fact]
    public void AnEmptyProjectPathGivesAProfileError()
    {
        // With an empty path there is no Makefile to read, so the profile carries an error rather
        // than throwing.
        Assert.StartsWith("Cannot inspect the project Makefile", RepositoryBuildProfile.Load("").Error);
    }

    [Fact]
    public void ChangedOptionsRemoveTheOutputsOfTheOldConfiguration()
    {
        using var tree = new TestTree();
        // The ifeq on GRUCODE gives the repository a grucode option, which the third build
        // changes.
        tree.Write("Makefile", Makefile + "GRUCODE ?= f3d_old\nifeq ($(GRUCODE),f3dex)\nendif\nall: $(ROM)\n$(ROM):\n\tmkdir -p $(BUILD_DIR)\n\tprintf rom > $@\n");
        var settings = Normalized(tree);
        tree.Write("build/us/old.o", "unknown origin");
        Assert.True(Build(tree, settings).Success);
        // A file in build/us with no record of the configuration that made it is removed by the
        // first build.
        Assert.False(File.Exists(tree.Path("build/us/old.o")));
        tree.Write("build/us/kept.o", "same configuration");
        Assert.True(Build(tree, settings).Success);
        // A second build with the same settings keeps what is already in build/us.
        Assert.True(File.Exists(tree.Path("build/us/kept.o")));
        settings.BuildGrucode = "f3dex";
        Assert.True(Build(tree, settings).Success);
        // Changing the grucode removes the outputs made under the previous setting.
        Assert.False(File.Exists(tree.Path("build/us/kept.o")));
    }

    [Fact]
    public void CorruptorRomKeepsTheMakefileRomNameAndListsItsAssetRanges()
    {
        using var tree = new TestTree();
        // MIO0TOOL is cp, so the normal ROM holds the raw data; the map file lists one segment, a,
        // for the corruptor's range list.
        tree.Write("Makefile", "VERSION ?= us\nBUILD_DIR := build/$(VERSION)\nMIO0TOOL := cp\nROM := $(BUILD_DIR)/game.$(VERSION).z64\nall: $(ROM)\n$(ROM):\n" +
            "\tmkdir -p $(BUILD_DIR)\n\tprintf data > $(BUILD_DIR)/a.bin\n\t$(MIO0TOOL) $(BUILD_DIR)/a.bin $(BUILD_DIR)/a.mio0\n\tcp $(BUILD_DIR)/a.mio0 $@\n" +
            "\tprintf '0x00000000 _aSegmentRomStart = .\\n0x00000020 _aSegmentRomEnd = .\\n' > $(BUILD_DIR)/game.$(VERSION).map\n");
        var settings = Normalized(tree);
        settings.BuildCorruptorRom = true;
        var (success, log) = Build(tree, settings);
        Assert.True(success, log);
        Assert.Equal("data", tree.Read("build/us/game.us.z64"));
        // The corruptor ROM holds a real MIO0 block where the normal ROM has the copied data.
        Assert.StartsWith("MIO0", tree.Read("build/us/game.us.corruptor.z64"));
        // The last line of the range list belongs to segment a.
        Assert.EndsWith("a 0x00000014 0x00000018 0x4\n", tree.Read("build/us/game.us.corruptor.ranges.txt"));
    }

    [Fact]
    public void LiteralMio0DecodesBackToItsInput()
    {
        using var tree = new TestTree();
        // Seventy-seven bytes of i × 37 modulo 256; since 37 is odd, all 77 values differ.
        byte[] input = Enumerable.Range(0, 77).Select(i => (byte)(i * 37)).ToArray();
        tree.Write("in.bin", input);
        string tool = System.IO.Path.Combine(AppContext.BaseDirectory, "Tools", "RomCorruptor", "literal_mio0.py");
        Assert.Equal(0, Run("python3", tool, tree.Path("in.bin"), tree.Path("out.mio0")));
        byte[] block = File.ReadAllBytes(tree.Path("out.mio0"));
        Assert.Equal("MIO0"u8.ToArray(), block[..4]);
        // Reads a big-endian 32-bit value at the given offset of the block.
        int U32(int at) => block[at] << 24 | block[at + 1] << 16 | block[at + 2] << 8 | block[at + 3];
        // MIO0 header: decompressed length at 4, offset of the back-reference data at 8, offset of
        // the literal bytes at 12; the flag bits start at 16.
        int length = U32(4), compressed = U32(8), literal = U32(12);
        var output = new List<byte>();
        // One flag bit is used per step, read from 32-bit words most significant bit first, until
        // the output reaches the stated length.
        for (int bit = 0; output.Count < length; bit++)
        {
            // A set bit copies the next literal byte.
            if ((U32(16 + bit / 32 * 4) >> (31 - bit % 32) & 1) != 0) { output.Add(block[literal++]); continue; }
            // A clear bit reads a 2-byte reference: the top 4 bits are the length minus 3, and the
            // low 12 bits are the distance minus 1. For example, 0x1005 copies 4 bytes starting 6
            // back.
            int reference = block[compressed] << 8 | block[compressed + 1]; compressed += 2;
            int start = output.Count - (reference & 0xFFF) - 1;
            // Bytes are copied one at a time, so a copy may overlap the bytes it is producing.
            for (int i = 0; i < (reference >> 12) + 3; i++) output.Add(output[start + i]);
        }
        Assert.Equal(input, output);
    }

    [Fact]
    public void CleanAndCloneReplacesTheProjectWithAClone()
    {
        using var origin = new TestTree();
        origin.Write("Makefile", "all:\n");
        // The origin is a real git repository with one commit, so it can be cloned.
        Assert.Equal(0, Run("git", "-C", origin.Root, "init", "-q"));
        Assert.Equal(0, Run("git", "-C", origin.Root, "add", "."));
        Assert.Equal(0, Run("git", "-C", origin.Root, "-c", "user.name=t", "-c", "user.email=t@t", "commit", "-qm", "first"));
        using var project = new TestTree();
        project.Write("stale.c", "old");
        project.Write("baserom.us.z64", "rom");
        // A clone that fails leaves the project as it was.
        var failed = new ProjectRecoveryService(project.Root, origin.Path("missing"), null!, false, _ => { });
        failed.StartCleanAndCloneAsync().GetAwaiter().GetResult();
        // The failed clone reports failure, and stale.c is still there.
        Assert.False(failed.IsSuccessful);
        Assert.Equal("old", project.Read("stale.c"));
        var service = new ProjectRecoveryService(project.Root, origin.Root, null!, false, _ => { });
        service.StartCleanAndCloneAsync().GetAwaiter().GetResult();
        Assert.True(service.IsSuccessful);
        Assert.Equal("all:\n", project.Read("Makefile"));
        // baserom.us.z64 survives the clean, while stale.c, which the origin lacks, is gone.
        Assert.Equal("rom", project.Read("baserom.us.z64"));
        Assert.False(File.Exists(project.Path("stale.c")));
    }

    [Fact]
    public void RevertRestoresBackupsAfterTheGitRevert()
    {
        using var tree = new TestTree();
        tree.Write("src/a.c", "committed");
        tree.Write("extract_assets.py", "open('assets.txt', 'w').write('extracted')\n");
        Assert.Equal(0, Run("git", "-C", tree.Root, "init", "-q"));
        Assert.Equal(0, Run("git", "-C", tree.Root, "add", "."));
        Assert.Equal(0, Run("git", "-C", tree.Root, "-c", "user.name=t", "-c", "user.email=t@t", "commit", "-qm", "first"));
        tree.Write("src/a.c", "edited");
        tree.Write("src/a.c.bak", "before editing");
        tree.Write("src/new.c", "untracked");
        // a.c.bak is passed as a backup to put back after the revert.
        var service = new ProjectRecoveryService(tree.Root, null!, [tree.Path("src/a.c.bak")], true, _ => { });
        service.StartRevertSourceAsync().GetAwaiter().GetResult();
        Assert.True(service.IsSuccessful);
        // a.c ends up with the backup's text rather than the committed text, so backups are
        // restored after git has reset the file.
        Assert.Equal("before editing", tree.Read("src/a.c"));
        // Untracked files are removed.
        Assert.False(File.Exists(tree.Path("src/new.c")));
        // assets.txt is written only by extract_assets.py, so the revert also runs that script.
        Assert.Equal("extracted", tree.Read("assets.txt"));
    }

    private static int Run(string program, params string[] arguments)
    {
        var info = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string argument in arguments) info.ArgumentList.Add(argument);
        using var process = Process.Start(info)!;
        // Both streams are read to the end before waiting, so a full pipe buffer cannot block the
        // child process.
        process.StandardOutput.ReadToEnd(); process.StandardError.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode;
    }

    [Fact]
    public void PatchFileIsCheckedThenAppliedThroughWsl()
    {
        using var tree = new TestTree();
        tree.Write("src/game/mario.c", "void init(void) {\n    lives = 4;\n}\n");
        // The folder is made a git repository before the patch command runs in it.
        Process.Start("git", ["init", "-q", tree.Root])!.WaitForExit();
        string patch = tree.Write("lives.patch", "--- a/src/game/mario.c\n+++ b/src/game/mario.c\n@@ -1,3 +1,3 @@\n void init(void) {\n-    lives = 4;\n+    lives = 99;\n }\n");
        // Starts the command from WslPatchCommand.Create in check or apply mode and returns its
        // exit code; this local Run hides the static one.
        int Run(bool check)
        {
            using var process = Process.Start(WslPatchCommand.Create(tree.Root, patch, true, check))!;
            process.StandardOutput.ReadToEnd(); process.StandardError.ReadToEnd(); process.WaitForExit();
            return process.ExitCode;
        }

        // A check succeeds without changing the file.
        Assert.Equal(0, Run(check: true));
        Assert.Contains("lives = 4;", tree.Read("src/game/mario.c"));
        Assert.Equal(0, Run(check: false));
        Assert.Contains("lives = 99;", tree.Read("src/game/mario.c"));
        // Once applied, the same patch no longer applies, so a second check fails.
        Assert.NotEqual(0, Run(check: true));
    }
}
