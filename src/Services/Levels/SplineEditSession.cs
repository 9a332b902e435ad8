/*
 * Holds one spline being edited and writes it through CutsceneService, but only when both a name
 * and a point list are set. Path is passed on unchanged.
 */
using Sm64DecompLevelViewer.Models;

namespace Sm64DecompLevelViewer.Services.Levels;

internal sealed class SplineEditSession
{
    public CutsceneService Service { get; } = new();
    public string Path { get; set; } = "";
    public string? Name { get; set; }
    public List<SplinePoint>? Points { get; set; }

    public void Save()
    {
        if (Name != null && Points != null)
            Service.SaveSpline(Path, Name, Points);
    }
}
