using Xunit;
using OpenTK.Mathematics;
using Sm64DecompLevelViewer.Models;
using Sm64DecompLevelViewer.Rendering;
using Sm64DecompLevelViewer.Services;

namespace Sm64DecompLevelViewer.Tests;

public class LevelWindowTests
{
    /// <summary>
    /// J1/J2: a click at the middle of the 3D view picks the object the camera looks at, and the
    /// floor point under it; an object hidden below the floor is not picked.
    /// </summary>
    [Fact]
    public void ClickPicksTheObjectInFrontOfTheTerrain()
    {
        using var tree = new TestTree();
        var scene = new VisualMesh();
        var collision = new CollisionMesh();
        foreach (var (x, z) in new[] { (-2000, -2000), (2000, -2000), (0, 2000) })
        {
            scene.Vertices.Add(new ModelVertex(x, 0, z, 0, 0, 0, 127, 0, 255));
            collision.Vertices.Add(new CollisionVertex(x, 0, z));
        }
        scene.Triangles.Add(new ModelTriangle(0, 1, 2));
        collision.Triangles.Add(new CollisionTriangle(0, 1, 2, "SURFACE_DEFAULT", null));
        var goomba = new LevelObject { ModelName = "MODEL_GOOMBA", Behavior = "bhvGoomba" };
        using var view = new GeometryRenderer(tree.Root, scene, collision, [goomba], null);
        view.LookAt(new Vector3(0, 1000, 1000), Vector3.Zero);
        var middle = new Vector2(view.ClientSize.X / 2f, view.ClientSize.Y / 2f);

        var pick = view.Pick(middle);

        Assert.Same(goomba, pick.Object);
        Assert.Equal(0, pick.Triangle);
        Assert.Equal(0, pick.CollisionTriangle);
        Assert.True((pick.Point!.Value - Vector3.Zero).Length < 1);

        goomba.Y = -500;
        Assert.Null(view.Pick(middle).Object);
    }

    // J8: "Play" converts the spline position only; the view's world-space target stays the focus.
    [Fact]
    public void SplinePlaybackKeepsTheWorldFocus()
    {
        var spline = Enumerable.Range(0, 4).Select(i => new SplinePoint { Index = i, Speed = 30 }).ToList();
        var target = new Vector3(100, 520, -100);
        var pose = CameraSplinePlayback.WorldPose("sIntroStartToPipePosition", new CameraSplinePlayback().Advance(spline), target);
        Assert.Equal(new Vector3(-1328, 260, 4664), pose.Position);
        Assert.True((pose.Focus - target).Length < 1);
    }
}
