/*
 * Stores one mesh vertex: integer position, texture coordinates S and T, and four bytes NX, NY, NZ
 * and Alpha read either as a packed normal or as a color, plus source, joint and billboard data.
 * The position is kept three times, as current, Ref and Rest, all equal at construction. SetNormal
 * and GetNormalizedNormal convert between a float normal and signed bytes scaled by 127.
 */
using System;
using OpenTK.Mathematics;
using Sm64DecompLevelViewer.Models.Levels;

namespace Sm64DecompLevelViewer.Models;

public class ModelVertex : IMeshPosition
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Z { get; set; }
    public int S { get; set; }
    public int T { get; set; }
    public string? SourceArrayName { get; set; }
    public int SourceArrayIndex { get; set; }
    public Matrix4 SourceTransform { get; set; } = Matrix4.Identity;
    public Vector2 SourceUvScale { get; set; } = Vector2.One;
    public int JointIndex { get; set; } = -1;
    public byte NX { get; set; }
    public byte NY { get; set; }
    public byte NZ { get; set; }
    public byte Alpha { get; set; }
    public int RefX { get; set; }
    public int RefY { get; set; }
    public int RefZ { get; set; }
    public int RestX { get; set; }
    public int RestY { get; set; }
    public int RestZ { get; set; }
    public Vector3 ReferenceNormal { get; set; }
    public Vector4 VertexColor { get; set; }
    public GeoBillboard? Billboard { get; set; }
    public Vector3 BillboardPosition { get; set; }

    public ModelVertex(int x, int y, int z, int s, int t, byte nx, byte ny, byte nz, byte alpha)
    {
        X = x;
        Y = y;
        Z = z;
        RefX = x;
        RefY = y;
        RefZ = z;
        RestX = x;
        RestY = y;
        RestZ = z;
        S = s;
        T = t;
        NX = nx;
        NY = ny;
        NZ = nz;
        Alpha = alpha;
        // The same bytes are read two ways: signed over 127 for a normal (byte 129 is -127, giving
        // -1), and unsigned over 255 for a color.
        ReferenceNormal = new Vector3(unchecked((sbyte)nx), unchecked((sbyte)ny), unchecked((sbyte)nz)) / 127f;
        VertexColor = new Vector4(nx, ny, nz, alpha) / 255f;
    }

    /// <summary>
    /// Changes only NX, NY and NZ; ReferenceNormal and VertexColor keep their construction values.
    /// </summary>
    public void SetNormal(Vector3 normal)
    {
        // A zero vector skips Normalize and is stored as 0, 0, 0.
        if (normal.LengthSquared > 0) normal.Normalize();
        // Scales to -127..127, rounds, clamps, then reinterprets as a byte; for example -0.5 gives
        // round(-63.5) = -64, stored as 192.
        NX = unchecked((byte)(sbyte)Math.Clamp((int)MathF.Round(normal.X * 127f), -127, 127));
        NY = unchecked((byte)(sbyte)Math.Clamp((int)MathF.Round(normal.Y * 127f), -127, 127));
        NZ = unchecked((byte)(sbyte)Math.Clamp((int)MathF.Round(normal.Z * 127f), -127, 127));
    }

    public (float nx, float ny, float nz) GetNormalizedNormal()
    {
        // Reads the bytes as signed, so -127..127 maps back to -1..1; byte 128 (-128) yields
        // slightly below -1.
        sbyte nx = unchecked((sbyte)NX);
        sbyte ny = unchecked((sbyte)NY);
        sbyte nz = unchecked((sbyte)NZ);
        return (nx / 127f, ny / 127f, nz / 127f);
    }
}
