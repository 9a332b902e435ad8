/*
 * Declares a collision finding record and a settings record with default threshold values.
 */
namespace Sm64DecompLevelViewer.Services;

public sealed record CollisionFinding(string Kind, int Triangle, int Vertex, string Detail);

public sealed record CollisionDiagnosticSettings(double SmallArea = 1, double SteepDegrees = 38,
    double VisualDistance = 5);
