// Stand-in for OpenTK.Mathematics (OpenTK 4 is not served here): a small working replacement with
// real vector/matrix math, only the members this program calls. Matrices follow the row-vector
// convention (v * M, translation in Row3), so model * view * projection composes left to right.
#nullable enable
using System;

namespace OpenTK.Mathematics;

public static class MathHelper
{
    public static float DegreesToRadians(float degrees) => degrees * (MathF.PI / 180f);
}

public struct Vector2 : IEquatable<Vector2>
{
    public float X, Y;

    public Vector2(float x, float y) { X = x; Y = y; }

    public static readonly Vector2 Zero = new(0, 0);
    public static readonly Vector2 One = new(1, 1);
    public static readonly Vector2 UnitY = new(0, 1);

    public readonly float Length => MathF.Sqrt(X * X + Y * Y);


    public static Vector2 ComponentMin(Vector2 a, Vector2 b) => new(MathF.Min(a.X, b.X), MathF.Min(a.Y, b.Y));
    public static Vector2 ComponentMax(Vector2 a, Vector2 b) => new(MathF.Max(a.X, b.X), MathF.Max(a.Y, b.Y));

    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2 operator *(Vector2 v, float f) => new(v.X * f, v.Y * f);
    public static Vector2 operator /(Vector2 v, float f) => new(v.X / f, v.Y / f);
    public static Vector2 operator /(Vector2 a, Vector2 b) => new(a.X / b.X, a.Y / b.Y);

    public readonly bool Equals(Vector2 other) => X == other.X && Y == other.Y;
    public override readonly bool Equals(object? obj) => obj is Vector2 other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => $"({X}, {Y})";
}

public struct Vector3 : IEquatable<Vector3>
{
    public float X, Y, Z;

    public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
    public Vector3(float value) : this(value, value, value) { }

    public static readonly Vector3 Zero = new(0, 0, 0);
    public static readonly Vector3 One = new(1, 1, 1);
    public static readonly Vector3 UnitX = new(1, 0, 0);
    public static readonly Vector3 UnitY = new(0, 1, 0);
    public static readonly Vector3 UnitZ = new(0, 0, 1);

    public readonly float this[int index] => index switch { 0 => X, 1 => Y, 2 => Z, _ => throw new IndexOutOfRangeException() };

    public readonly float LengthSquared => X * X + Y * Y + Z * Z;
    public readonly float Length => MathF.Sqrt(LengthSquared);

    /// <summary>Scales this vector to unit length in place; a zero vector becomes NaN.</summary>
    public void Normalize() => this = this / Length;

    public static Vector3 Normalize(Vector3 v) => v / v.Length;
    public static float Dot(Vector3 a, Vector3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    public static Vector3 Cross(Vector3 a, Vector3 b)
        => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    public static Vector3 ComponentMin(Vector3 a, Vector3 b)
        => new(MathF.Min(a.X, b.X), MathF.Min(a.Y, b.Y), MathF.Min(a.Z, b.Z));
    public static Vector3 ComponentMax(Vector3 a, Vector3 b)
        => new(MathF.Max(a.X, b.X), MathF.Max(a.Y, b.Y), MathF.Max(a.Z, b.Z));
    /// <summary>Componentwise; never throws, even when min exceeds max (max then wins).</summary>
    public static Vector3 Clamp(Vector3 v, Vector3 min, Vector3 max) => ComponentMin(ComponentMax(v, min), max);

    /// <summary>The point as (x, y, z, 1) times the matrix; w is dropped, not divided by.</summary>
    public static Vector3 TransformPosition(Vector3 v, Matrix4 m)
        => (v.X * m.Row0 + v.Y * m.Row1 + v.Z * m.Row2 + m.Row3).Xyz;
    /// <summary>The direction as (x, y, z, 0) times the matrix, so translation is ignored.</summary>
    public static Vector3 TransformVector(Vector3 v, Matrix4 m)
        => (v.X * m.Row0 + v.Y * m.Row1 + v.Z * m.Row2).Xyz;
    /// <summary>
    /// Times the inverse transpose, which keeps normals perpendicular under non-uniform scale; the
    /// result is not renormalized, and a singular matrix throws as Matrix4.Invert does.
    /// </summary>
    public static Vector3 TransformNormal(Vector3 n, Matrix4 m)
    {
        var inverse = Matrix4.Invert(m);
        return new(Dot(n, inverse.Row0.Xyz), Dot(n, inverse.Row1.Xyz), Dot(n, inverse.Row2.Xyz));
    }

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3 operator -(Vector3 v) => new(-v.X, -v.Y, -v.Z);
    public static Vector3 operator *(Vector3 v, float f) => new(v.X * f, v.Y * f, v.Z * f);
    public static Vector3 operator *(float f, Vector3 v) => v * f;
    public static Vector3 operator /(Vector3 v, float f) => new(v.X / f, v.Y / f, v.Z / f);
    public static bool operator ==(Vector3 a, Vector3 b) => a.Equals(b);
    public static bool operator !=(Vector3 a, Vector3 b) => !a.Equals(b);

    public readonly bool Equals(Vector3 other) => X == other.X && Y == other.Y && Z == other.Z;
    public override readonly bool Equals(object? obj) => obj is Vector3 other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override readonly string ToString() => $"({X}, {Y}, {Z})";
}

public struct Vector4 : IEquatable<Vector4>
{
    public float X, Y, Z, W;

    public Vector4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
    public Vector4(Vector3 xyz, float w) : this(xyz.X, xyz.Y, xyz.Z, w) { }

    public static readonly Vector4 Zero = new(0, 0, 0, 0);
    public static readonly Vector4 One = new(1, 1, 1, 1);

    public readonly Vector3 Xyz => new(X, Y, Z);

    public static Vector4 Clamp(Vector4 v, Vector4 min, Vector4 max) => new(
        MathF.Min(MathF.Max(v.X, min.X), max.X), MathF.Min(MathF.Max(v.Y, min.Y), max.Y),
        MathF.Min(MathF.Max(v.Z, min.Z), max.Z), MathF.Min(MathF.Max(v.W, min.W), max.W));

    public static Vector4 operator +(Vector4 a, Vector4 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z, a.W + b.W);
    public static Vector4 operator *(Vector4 a, Vector4 b) => new(a.X * b.X, a.Y * b.Y, a.Z * b.Z, a.W * b.W);
    public static Vector4 operator *(Vector4 v, float f) => new(v.X * f, v.Y * f, v.Z * f, v.W * f);
    public static Vector4 operator *(float f, Vector4 v) => v * f;
    public static Vector4 operator /(Vector4 v, float f) => new(v.X / f, v.Y / f, v.Z / f, v.W / f);
    public static bool operator ==(Vector4 a, Vector4 b) => a.Equals(b);
    public static bool operator !=(Vector4 a, Vector4 b) => !a.Equals(b);

    public readonly bool Equals(Vector4 other) => X == other.X && Y == other.Y && Z == other.Z && W == other.W;
    public override readonly bool Equals(object? obj) => obj is Vector4 other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z, W);
    public override readonly string ToString() => $"({X}, {Y}, {Z}, {W})";
}

/// <summary>Integer size, used by the window stand-in for ClientSize and Size.</summary>
public struct Vector2i
{
    public int X, Y;

    public Vector2i(int x, int y) { X = x; Y = y; }
}

/// <summary>
/// A 4x4 matrix stored as four row vectors. Points are row vectors multiplied on the left
/// (p' = p * M), so a * b applies a first, then b.
/// </summary>
public struct Matrix4 : IEquatable<Matrix4>
{
    public Vector4 Row0, Row1, Row2, Row3;

    public Matrix4(Vector4 row0, Vector4 row1, Vector4 row2, Vector4 row3)
    {
        Row0 = row0; Row1 = row1; Row2 = row2; Row3 = row3;
    }

    public static readonly Matrix4 Identity = new(
        new Vector4(1, 0, 0, 0), new Vector4(0, 1, 0, 0), new Vector4(0, 0, 1, 0), new Vector4(0, 0, 0, 1));

    public static Matrix4 CreateTranslation(Vector3 t)
    {
        var m = Identity;
        m.Row3 = new Vector4(t, 1);
        return m;
    }

    public static Matrix4 CreateScale(Vector3 s) => new(
        new Vector4(s.X, 0, 0, 0), new Vector4(0, s.Y, 0, 0), new Vector4(0, 0, s.Z, 0), new Vector4(0, 0, 0, 1));

    // Counter-clockwise when looking down the axis toward the origin (right-handed), written for
    // row vectors: each matrix is the transpose of the usual column-vector rotation.
    public static Matrix4 CreateRotationX(float radians)
    {
        float c = MathF.Cos(radians), s = MathF.Sin(radians);
        return new(new Vector4(1, 0, 0, 0), new Vector4(0, c, s, 0), new Vector4(0, -s, c, 0), new Vector4(0, 0, 0, 1));
    }

    public static Matrix4 CreateRotationY(float radians)
    {
        float c = MathF.Cos(radians), s = MathF.Sin(radians);
        return new(new Vector4(c, 0, -s, 0), new Vector4(0, 1, 0, 0), new Vector4(s, 0, c, 0), new Vector4(0, 0, 0, 1));
    }

    public static Matrix4 CreateRotationZ(float radians)
    {
        float c = MathF.Cos(radians), s = MathF.Sin(radians);
        return new(new Vector4(c, s, 0, 0), new Vector4(-s, c, 0, 0), new Vector4(0, 0, 1, 0), new Vector4(0, 0, 0, 1));
    }

    /// <summary>View matrix looking from eye toward target, as OpenTK builds it for row vectors.</summary>
    public static Matrix4 LookAt(Vector3 eye, Vector3 target, Vector3 up)
    {
        var z = Vector3.Normalize(eye - target);
        var x = Vector3.Normalize(Vector3.Cross(up, z));
        var y = Vector3.Normalize(Vector3.Cross(z, x));
        return new(new Vector4(x.X, y.X, z.X, 0), new Vector4(x.Y, y.Y, z.Y, 0), new Vector4(x.Z, y.Z, z.Z, 0),
            new Vector4(-Vector3.Dot(x, eye), -Vector3.Dot(y, eye), -Vector3.Dot(z, eye), 1));
    }

    /// <summary>Perspective projection with a vertical field of view in radians, as OpenTK builds it.</summary>
    public static Matrix4 CreatePerspectiveFieldOfView(float fovy, float aspect, float near, float far)
    {
        float top = near * MathF.Tan(fovy / 2), right = top * aspect;
        return new(new Vector4(near / right, 0, 0, 0), new Vector4(0, near / top, 0, 0),
            new Vector4(0, 0, -(far + near) / (far - near), -1), new Vector4(0, 0, -2 * far * near / (far - near), 0));
    }

    public readonly float Determinant => (float)Eliminate(this, out _);

    /// <summary>Throws InvalidOperationException when the matrix is singular.</summary>
    public static Matrix4 Invert(Matrix4 m)
    {
        if (Eliminate(m, out var inverse) == 0)
            throw new InvalidOperationException("Matrix is singular and cannot be inverted.");
        return FromArray(inverse);
    }

    public static Matrix4 operator *(Matrix4 a, Matrix4 b) => new(Times(a.Row0, b), Times(a.Row1, b), Times(a.Row2, b), Times(a.Row3, b));
    public static bool operator ==(Matrix4 a, Matrix4 b) => a.Equals(b);
    public static bool operator !=(Matrix4 a, Matrix4 b) => !a.Equals(b);

    public readonly bool Equals(Matrix4 other)
        => Row0 == other.Row0 && Row1 == other.Row1 && Row2 == other.Row2 && Row3 == other.Row3;
    public override readonly bool Equals(object? obj) => obj is Matrix4 other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(Row0, Row1, Row2, Row3);
    public override readonly string ToString() => $"{Row0}\n{Row1}\n{Row2}\n{Row3}";

    // A row vector times a matrix: the rows of b weighted by the components of v.
    private static Vector4 Times(Vector4 v, Matrix4 b) => v.X * b.Row0 + v.Y * b.Row1 + v.Z * b.Row2 + v.W * b.Row3;

    /// <summary>
    /// Gauss-Jordan elimination with partial pivoting in double precision. Returns the determinant
    /// (exactly 0 when a column has no non-zero pivot) and, when it is non-zero, the inverse.
    /// </summary>
    private static double Eliminate(Matrix4 m, out double[,] inverse)
    {
        var a = ToArray(m);
        inverse = ToArray(Identity);
        double determinant = 1;
        for (int col = 0; col < 4; col++)
        {
            int pivot = col;
            for (int row = col + 1; row < 4; row++)
                if (Math.Abs(a[row, col]) > Math.Abs(a[pivot, col])) pivot = row;
            if (a[pivot, col] == 0) return 0;
            if (pivot != col)
            {
                SwapRows(a, pivot, col);
                SwapRows(inverse, pivot, col);
                determinant = -determinant;
            }
            double p = a[col, col];
            determinant *= p;
            for (int j = 0; j < 4; j++) { a[col, j] /= p; inverse[col, j] /= p; }
            for (int row = 0; row < 4; row++)
            {
                if (row == col) continue;
                double factor = a[row, col];
                if (factor == 0) continue;
                for (int j = 0; j < 4; j++)
                {
                    a[row, j] -= factor * a[col, j];
                    inverse[row, j] -= factor * inverse[col, j];
                }
            }
        }
        return determinant;
    }

    private static void SwapRows(double[,] a, int r1, int r2)
    {
        for (int j = 0; j < 4; j++) (a[r1, j], a[r2, j]) = (a[r2, j], a[r1, j]);
    }

    private static double[,] ToArray(Matrix4 m)
    {
        var a = new double[4, 4];
        Vector4[] rows = [m.Row0, m.Row1, m.Row2, m.Row3];
        for (int i = 0; i < 4; i++)
        {
            a[i, 0] = rows[i].X; a[i, 1] = rows[i].Y; a[i, 2] = rows[i].Z; a[i, 3] = rows[i].W;
        }
        return a;
    }

    private static Matrix4 FromArray(double[,] a)
    {
        Vector4 Row(int i) => new((float)a[i, 0], (float)a[i, 1], (float)a[i, 2], (float)a[i, 3]);
        return new(Row(0), Row(1), Row(2), Row(3));
    }
}
