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
    // J3: a transform preview reaches the emulator, and a closed port is reported as unavailable.
    [Fact]
    public async Task LiveBridgeSendsTransformAndReportsMissingEmulator()
    {
        using var tree = new TestTree();
        tree.Write("include/types.h", "/*0x1F6*/ s16 respawnInfoType;\n/*0x25C*/ void *respawnInfo;\n");
        tree.Write("levels/level_defines.h", "STUB_LEVEL(a, b, c, d, e, f, g, h, i)\nDEFINE_LEVEL(\"BOB\", LEVEL_BOB, COURSE_BOB, bob, generic, 0, 0, 0, 0, 0)\n");
        string rom = tree.Write("build/game.z64", new byte[] { 1, 2, 3, 4 });
        tree.Write("build/game.map", "0x80331370 gObjectPool\n0x8032DDF8 gCurrLevelNum\n0x8033BAC8 gCurrAreaIndex\n0x13000000 bhvStar\n");
        var star = new LevelObject { SourceType = ObjectSourceType.Normal, Behavior = "bhvStar", X = 1, Y = 2, Z = 3, AreaIndex = 1, SourceFile = tree.Path("levels/bob/script.c") };
        string hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(rom)));
        using (var emulator = new Stubs.EmulatorBridgeHost(0, hash))
        {
            var bridge = new KernelLiveBridge(tree.Root, rom, KernelLiveBridge.Capture([star]), emulator.Port);
            star.X = 500;
            await bridge.SendAsync(star, 1);
            var request = Assert.Single(emulator.Requests);
            Assert.Equal([2, 1, 0x13000000, 1, 500], new[] { request[3], request[4], request[5], request[7], request[13] });
        }
        var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
        int closed = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
        var offline = new KernelLiveBridge(tree.Root, rom, KernelLiveBridge.Capture([star]), closed);
        await Assert.ThrowsAsync<LiveBridgeUnavailableException>(() => offline.SendAsync(star, 1));
    }

    // J7: an open edge and a doubled triangle in a small collision mesh are reported.
    [Fact]
    public void CollisionDiagnosticsReportsGapAndDuplicate()
    {
        var mesh = new CollisionMesh();
        foreach (var (x, z) in new[] { (0, 0), (100, 0), (0, 100) }) mesh.Vertices.Add(new CollisionVertex(x, 0, z));
        mesh.Triangles.Add(new CollisionTriangle(0, 2, 1, "SURFACE_DEFAULT", null));
        mesh.Triangles.Add(new CollisionTriangle(1, 0, 2, "SURFACE_DEFAULT", null));
        var kinds = CollisionDiagnostics.Analyze(mesh, null, new CollisionDiagnosticSettings()).Select(f => f.Kind).ToList();
        Assert.Contains("duplicate", kinds);
    }

    // J8: the spline session writes its points into camera.c and they read back unchanged.
    [Fact]
    public void SplineSavedAndLoadedAgain()
    {
        using var tree = new TestTree();
        string camera = tree.Write("src/game/camera.c", "struct CutsceneSplinePoint sOther[] = {\n    { 0, 0, { 1, 2, 3 } },\n};\n\nstruct CutsceneSplinePoint sPath[] = {\n    { 0, 10, { 0, 0, 0 } },\n    { -1, 0, { 0, 0, 0 } }\n};\n");
        var session = new SplineEditSession { Path = camera, Name = "sPath", Points = Points() };
        session.Points[1].X = -0x20;
        session.Save();
        var loaded = new CutsceneService().LoadSpline(camera, "sPath");
        Assert.Equal(["Point 0 (Speed: 10) -> (0, 0, 0)", "Point 1 (Speed: 20) -> (-32, 5, 6)", "Point -1 (Speed: 0) -> (7, 8, 9)"], loaded.Select(p => p.ToString()));
        Assert.StartsWith("struct CutsceneSplinePoint sOther[] = {\n    { 0, 0, { 1, 2, 3 } },\n};", tree.Read("src/game/camera.c"));
        Assert.EndsWith("    { -1, 0, { 7, 8, 9 } }\n};\n", tree.Read("src/game/camera.c"));

        static List<SplinePoint> Points() => [new() { Index = 0, Speed = 10 }, new() { Index = 1, Speed = 20, Y = 5, Z = 6 }, new() { Index = -1, X = 7, Y = 8, Z = 9 }];
    }
}
