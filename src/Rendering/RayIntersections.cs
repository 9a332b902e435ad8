/*
 * Ray tests used by picking, each returning the distance along the ray direction. That is a world
 * distance when the direction has unit length, as GeometryRenderer.Ray provides.
 */
using System;
using OpenTK.Mathematics;

namespace Sm64DecompLevelViewer.Rendering;

internal static class RayIntersections
{
    internal static bool RayIntersectsBox(Vector3 rayOrigin, Vector3 rayDir, Vector3 boxCenter, float halfSize, out float distance)
    {
        distance = float.MaxValue;
        var min = boxCenter - new Vector3(halfSize);
        var max = boxCenter + new Vector3(halfSize);

        // Slab method: tMin starts at 0 so boxes behind the origin miss, and an origin inside the
        // box reports a distance of 0.
        float tMin = 0.0f;
        float tMax = float.MaxValue;

        for (int i = 0; i < 3; i++)
        {
            float origin = i == 0 ? rayOrigin.X : (i == 1 ? rayOrigin.Y : rayOrigin.Z);
            float dir = i == 0 ? rayDir.X : (i == 1 ? rayDir.Y : rayDir.Z);
            float boxMin = i == 0 ? min.X : (i == 1 ? min.Y : min.Z);
            float boxMax = i == 0 ? max.X : (i == 1 ? max.Y : max.Z);

            // A near-parallel axis cannot narrow the interval, so the ray misses unless its origin
            // already lies within that slab.
            if (MathF.Abs(dir) < 0.0001f)
            {
                if (origin < boxMin || origin > boxMax) return false;
            }
            else
            {
                // Example: origin x 0, direction x 0.5, slab 100..200 gives t 200..400, which then
                // intersects with the other axes' intervals.
                float t1 = (boxMin - origin) / dir;
                float t2 = (boxMax - origin) / dir;

                if (t1 > t2)
                {
                    var temp = t1;
                    t1 = t2;
                    t2 = temp;
                }

                tMin = Math.Max(tMin, t1);
                tMax = Math.Min(tMax, t2);

                if (tMin > tMax) return false;
            }
        }

        distance = tMin;
        return true;
    }

    internal static bool RayIntersectsTriangle(Vector3 rayOrigin, Vector3 rayDir, Vector3 v0, Vector3 v1, Vector3 v2, out float distance)
    {
        distance = 0.0f;
        var edge1 = v1 - v0;
        var edge2 = v2 - v0;
        var h = Vector3.Cross(rayDir, edge2);
        var a = Vector3.Dot(edge1, h);

        // A near-zero determinant means the ray is parallel to the triangle plane. There is no
        // back-face culling, so both sides hit.
        if (a > -0.000001f && a < 0.000001f) return false;

        var f = 1.0f / a;
        var s = rayOrigin - v0;
        var u = f * Vector3.Dot(s, h);

        // u and v are barycentric weights; the point lies inside when both are non-negative and
        // their sum is at most 1.
        if (u < 0.0f || u > 1.0f) return false;

        var q = Vector3.Cross(s, edge1);
        var v = f * Vector3.Dot(rayDir, q);

        if (v < 0.0f || u + v > 1.0f) return false;

        var t = f * Vector3.Dot(edge2, q);

        // Hits at or behind the origin (t up to 1e-6) are rejected.
        if (t > 0.000001f)
        {
            distance = t;
            return true;
        }

        return false;
    }
}
