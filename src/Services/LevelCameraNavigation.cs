/*
 * Turns input into world motion for a camera set by yaw and pitch: keyboard flight, drag panning
 * scaled to screen pixels, and exponential wheel zoom.
 */
using OpenTK.Mathematics;

namespace Sm64DecompLevelViewer.Services;

// Pure geometry for world level camera.
public static class LevelCameraNavigation
{
    public static Vector3 Movement(float yaw, Vector3 input, float speed, float elapsed,
        bool fast, bool precise)
    {
        float azimuth = MathHelper.DegreesToRadians(yaw);
        Vector3 forward = new(-MathF.Cos(azimuth), 0, -MathF.Sin(azimuth));
        Vector3 right = new(MathF.Sin(azimuth), 0, -MathF.Cos(azimuth));
        Vector3 desired = right * input.X + Vector3.UnitY * input.Y + forward * input.Z;
        // Only vectors longer than 1 are normalised, so diagonal keys are not faster but partial
        // analog input stays partial.
        if (desired.LengthSquared > 1f) desired.Normalize();
        // Elapsed is capped at 0.1 s so a stalled frame cannot jump far; precise (×0.25) wins over
        // fast (×4) when both are set.
        return desired * Math.Max(0f, speed) * Math.Clamp(elapsed, 0f, .1f)
            * (precise ? .25f : fast ? 4f : 1f);
    }

    public static Vector3 Pan(float yaw, float pitch, float distance, int height, Vector2 pixels)
    {
        float azimuth = MathHelper.DegreesToRadians(yaw);
        float elevation = MathHelper.DegreesToRadians(pitch);
        Vector3 forward = new(MathF.Sin(azimuth), 0, -MathF.Cos(azimuth));
        Vector3 fly = new(-MathF.Cos(elevation) * MathF.Cos(azimuth), -MathF.Sin(elevation),
            -MathF.Cos(elevation) * MathF.Sin(azimuth));
        Vector3 up = Vector3.Cross(forward, fly);
        // Visible height at this distance for a 45 degree vertical view, divided by viewport
        // height, e.g. distance 1000 and height 1000 give about 0.83 units per pixel.
        float worldPerPixel = 2f * distance * MathF.Tan(MathHelper.DegreesToRadians(22.5f)) / Math.Max(1, height);
        return (-forward * pixels.X + up * pixels.Y) * worldPerPixel;
    }

    /// <summary>
    /// Each wheel step scales distance by e^-0.15, so 1000 becomes about 861; the result is clamped
    /// to 100–100000.
    /// </summary>
    public static float Zoom(float distance, float wheel, bool precise)
        => wheel == 0 ? distance
            : Math.Clamp(distance * MathF.Exp(-wheel * (precise ? .03f : .15f)), 100f, 100000f);
}
