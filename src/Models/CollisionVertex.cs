/*
 * Holds an integer X, Y, Z position, which ToString prints as "(X, Y, Z)", for example "(1, -2,
 * 3)".
 */
namespace Sm64DecompLevelViewer.Models;

public class CollisionVertex
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Z { get; set; }

    public CollisionVertex(int x, int y, int z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public override string ToString() => $"({X}, {Y}, {Z})";
}
