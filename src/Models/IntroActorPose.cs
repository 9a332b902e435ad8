/*
 * Immutable record of one actor's model name, position, rotation and animation frame.
 */
using OpenTK.Mathematics;

namespace Sm64DecompLevelViewer.Models;

public sealed record IntroActorPose(
    string ModelName,
    Vector3 Position,
    Vector3 Rotation,
    int AnimationFrame);
