/*
 * Holds one spline control point, with an index, a speed and integer X, Y, Z coordinates that
 * ToString formats for display.
 */
using System;

namespace Sm64DecompLevelViewer.Services
{
    public class SplinePoint
    {
        public int Index { get; set; }
        public int Speed { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Z { get; set; }

        public override string ToString()
        {
            return $"Point {Index} (Speed: {Speed}) -> ({X}, {Y}, {Z})";
        }
    }
}
