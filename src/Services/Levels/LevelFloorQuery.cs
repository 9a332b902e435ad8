using Sm64DecompLevelViewer.Models;

namespace Sm64DecompLevelViewer.Services.Levels;

internal static class LevelFloorQuery
{
    internal static double? FindFloorY(CollisionMesh? _collisionMesh, double x, double currentY, double z)
    {
        if (_collisionMesh == null) return null;
        double? bestFloor = null;
        double bestDist = double.MaxValue;
        
        // Find all floors for these X/Z coordinates
        foreach (var t in _collisionMesh.Triangles)
        {
            // Triangles that index past the vertex list are ignored instead of throwing.
            if (t.V1 >= _collisionMesh.Vertices.Count || t.V2 >= _collisionMesh.Vertices.Count || t.V3 >= _collisionMesh.Vertices.Count) continue;

            var v1 = _collisionMesh.Vertices[t.V1];
            var v2 = _collisionMesh.Vertices[t.V2];
            var v3 = _collisionMesh.Vertices[t.V3];

            double e1x = v2.X - v1.X, e1y = v2.Y - v1.Y, e1z = v2.Z - v1.Z;
            double e2x = v3.X - v1.X, e2y = v3.Y - v1.Y, e2z = v3.Z - v1.Z;
            
            // Normal Y (a * b - a * b)
            double nY = e1z * e2x - e1x * e2z;

            // Only consider surfaces we are standing ON (floors) or can reach up to
            if (nY <= 0.01) continue;
            
            // Check if our X/Z is actually inside this triangle (2D barycentric)
            if (!IsPointInTriangle2D(x, z, v1.X, v1.Z, v2.X, v2.Z, v3.X, v3.Z)) continue;
            
            // Normal X, Normal Z
            double nX = e1y * e2z - e1z * e2y;
            double nZ = e1x * e2y - e1y * e2x;

            // Plane equation: Ax + By + Cz = D => y = (D - Ax - Cz) / B
            // D = -(A * x1 + B * y1 + C * z1)
            double floorY = v1.Y - (nX * (x - v1.X) + nZ * (z - v1.Z)) / nY;

            // Allow some step up, but maybe is should fall down? For placement moving
            // down is just as valid to represent a drop
            if (floorY <= currentY + 50)
            {
                double dist = currentY - floorY;
                if (dist < bestDist)
                {
                    bestDist = dist;
                    bestFloor = floorY;
                }
            }
        }

        // When no floor lies below or within step height, settle onto the
        // nearest floor at this X/Z.
        if (bestFloor == null)
        {
            double nearest = double.MaxValue;
            foreach (var t in _collisionMesh.Triangles)
            {
                if (t.V1 >= _collisionMesh.Vertices.Count || t.V2 >= _collisionMesh.Vertices.Count || t.V3 >= _collisionMesh.Vertices.Count) continue;

                var v1 = _collisionMesh.Vertices[t.V1];
                var v2 = _collisionMesh.Vertices[t.V2];
                var v3 = _collisionMesh.Vertices[t.V3];

                double e1x = v2.X - v1.X, e1y = v2.Y - v1.Y, e1z = v2.Z - v1.Z;
                double e2x = v3.X - v1.X, e2y = v3.Y - v1.Y, e2z = v3.Z - v1.Z;

                double nY = e1z * e2x - e1x * e2z;
                if (nY <= 0.01) continue;
                if (!IsPointInTriangle2D(x, z, v1.X, v1.Z, v2.X, v2.Z, v3.X, v3.Z)) continue;

                double nX = e1y * e2z - e1z * e2y;
                double nZ = e1x * e2y - e1y * e2x;
                double floorY = v1.Y - (nX * (x - v1.X) + nZ * (z - v1.Z)) / nY;
                // The fallback uses absolute distance, so a floor far above can be chosen. The
                // result stays null only when no floor triangle covers X/Z.
                double dist = Math.Abs(currentY - floorY);
                if (dist < nearest)
                {
                    nearest = dist;
                    bestFloor = floorY;
                }
            }
        }

        return bestFloor;
    }

    /// <summary>
    /// A point lies inside when the three edge signs never disagree. Points exactly on an edge or
    /// vertex count as inside, and degenerate triangles accept points on their line.
    /// </summary>
    internal static bool IsPointInTriangle2D(double px, double pz, double x1, double z1, double x2, double z2, double x3, double z3)
    {
        double d1 = (px - x2) * (z1 - z2) - (x1 - x2) * (pz - z2);
        double d2 = (px - x3) * (z2 - z3) - (x2 - x3) * (pz - z3);
        double d3 = (px - x1) * (z3 - z1) - (x3 - x1) * (pz - z1);

        bool has_neg = (d1 < 0) || (d2 < 0) || (d3 < 0);
        bool has_pos = (d1 > 0) || (d2 > 0) || (d3 > 0);

        return !(has_neg && has_pos);
    }
}
