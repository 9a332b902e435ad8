/*
 * Pairs a surface name with its support flag and reason.
 */
namespace Sm64DecompLevelViewer.Services;

public sealed record CollisionSurfaceChoice(string Name, bool IsSupported, string Reason)
{
    public override string ToString() => Name;
}
