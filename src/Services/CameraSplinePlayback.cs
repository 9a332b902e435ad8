/*
 * Plays back camera splines. Evaluate samples a uniform cubic B-spline over a four-point window,
 * and Advance moves Segment and Progress along the list on each call until the path ends. ToWorld
 * and WorldPose move splines whose name starts with sIntroStartToPipe into world space and limit
 * their pitch. Each instance holds playback state for one spline.
 */
using System;
using System.Collections.Generic;
using OpenTK.Mathematics;

namespace Sm64DecompLevelViewer.Services;

public sealed class CameraSplinePlayback(float initialProgress = 0)
{
    public static Vector3 ToWorld(string name, Vector3 point)
    {
        // Mirrors X and Z and offsets all three axes, so (0, 0, 0) maps to (-1328, 260, 4664).
        return name?.StartsWith("sIntroStartToPipe", StringComparison.Ordinal) == true
            ? new Vector3(-point.X - 1328, point.Y + 260, -point.Z + 4664)
            : point;
    }
    /// <summary>The spline position in world space, looking at a world-space focus.</summary>
    public static (Vector3 Position, Vector3 Focus) WorldPose(string name, Vector3 position, Vector3 focus)
    {
        position = ToWorld(name, position);
        if (name.StartsWith("sIntroStartToPipe", StringComparison.Ordinal))
        {
            var direction = focus - position;
            var distance = direction.Length;
            var horizontal = new Vector2(direction.X, direction.Z).Length;
            // Pitch is clamped to ±1.4480779 radians, and the focus is rebuilt at the original
            // distance along the clamped direction. A purely vertical look falls back to a heading
            // of +Z.
            var pitch = Math.Clamp(MathF.Atan2(direction.Y, horizontal), -1.4480779f, 1.4480779f);
            var heading = horizontal > 0 ? new Vector2(direction.X, direction.Z) / horizontal : Vector2.UnitY;
            focus = position + new Vector3(heading.X * MathF.Cos(pitch), MathF.Sin(pitch),
                heading.Y * MathF.Cos(pitch)) * distance;
        }
        return (position, focus);
    }

    public int Segment { get; private set; }
    public float Progress { get; private set; } = initialProgress;
    public bool Finished { get; private set; }

    public static Vector3 Evaluate(IReadOnlyList<SplinePoint> points, int segment, float u)
    {
        u = Math.Clamp(u, 0, 1);
        var invT = 1 - u;
        // Uniform cubic B-spline weights that always sum to 1. At u = 0 they are 1/6, 2/3, 1/6, 0,
        // so the sample sits near the second window point.
        float[] b = [
            invT * invT * invT / 6,
            u * u * u / 2 - u * u + 2f / 3,
            (-u * u * u / 2) + (u * u / 2) + u / 2 + 1f / 6,
            u * u * u / 6
        ];
        var value = Vector3.Zero;
        for (var i = 0; i < 4; i++)
        {
            var point = points[Math.Clamp(segment + i, 0, points.Count - 1)];
            value += new Vector3((float)point.X, (float)point.Y, (float)point.Z) * b[i];
        }
        return value;
    }

    public Vector3 Advance(IReadOnlyList<SplinePoint> points)
    {
        // Playback ends when the window lacks four points or one of its first three points carries
        // the Index -1 terminator. The result is then the u = 1 end of the last full window.
        if (points.Count < 4 || Segment + 3 >= points.Count || points[Segment].Index == -1 ||
            points[Segment + 1].Index == -1 || points[Segment + 2].Index == -1)
        {
            Finished = true;
            return points.Count == 0
                ? Vector3.Zero
                : Evaluate(points, Math.Max(0, points.Count - 4), 1);
        }
        var sampled = Evaluate(points, Segment, Progress);
        var first = points[Segment + 1].Speed == 0 ? 0 : 1f / points[Segment + 1].Speed;
        var second = points[Segment + 2].Speed == 0 ? 0 : 1f / points[Segment + 2].Speed;
        // The step uses the speeds of points Segment + 1 and Segment + 2. With both at 10 it
        // advances by 0.1 per call, giving ten calls per segment; a zero speed adds nothing.
        Progress += (second - first) * Progress + first;
        if (Progress >= 1)
        {
            Segment++;
            Progress -= 1;
            if (Segment + 3 >= points.Count || points[Segment + 3].Index == -1)
                Finished = true;
        }
        return sampled;
    }
}
