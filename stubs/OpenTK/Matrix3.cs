// Stand-in for OpenTK.Mathematics (not served by any registry here): only the members this program calls, written for it.
using System;

namespace OpenTK.Mathematics;

// Row-major, row vectors (v' = v * M), like Matrix4.
public struct Matrix3 : IEquatable<Matrix3>
{
    public Vector3 Row0, Row1, Row2;

    public Matrix3(Vector3 row0, Vector3 row1, Vector3 row2) { Row0 = row0; Row1 = row1; Row2 = row2; }
    // Upper-left 3x3 of a Matrix4.
    public Matrix3(Matrix4 m) { Row0 = m.Row0.Xyz; Row1 = m.Row1.Xyz; Row2 = m.Row2.Xyz; }

    public static readonly Matrix3 Identity = new(Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ);

    public float M11 { readonly get => Row0.X; set => Row0.X = value; }
    public float M12 { readonly get => Row0.Y; set => Row0.Y = value; }
    public float M13 { readonly get => Row0.Z; set => Row0.Z = value; }
    public float M21 { readonly get => Row1.X; set => Row1.X = value; }
    public float M22 { readonly get => Row1.Y; set => Row1.Y = value; }
    public float M23 { readonly get => Row1.Z; set => Row1.Z = value; }
    public float M31 { readonly get => Row2.X; set => Row2.X = value; }
    public float M32 { readonly get => Row2.Y; set => Row2.Y = value; }
    public float M33 { readonly get => Row2.Z; set => Row2.Z = value; }

    public readonly Matrix3 Inverted() => Invert(this);
    public void Invert() => this = Invert(this);

    // Adjugate over determinant: column j of the inverse is the cross product of the other two rows.
    public static Matrix3 Invert(Matrix3 m)
    {
        Vector3 c0 = Vector3.Cross(m.Row1, m.Row2), c1 = Vector3.Cross(m.Row2, m.Row0), c2 = Vector3.Cross(m.Row0, m.Row1);
        float det = Vector3.Dot(m.Row0, c0);
        if (MathF.Abs(det) < float.Epsilon) throw new InvalidOperationException("Matrix is singular and cannot be inverted.");
        float k = 1f / det;
        return new(new Vector3(c0.X, c1.X, c2.X) * k, new Vector3(c0.Y, c1.Y, c2.Y) * k, new Vector3(c0.Z, c1.Z, c2.Z) * k);
    }
    public static Matrix3 Transpose(Matrix3 m)
        => new(new(m.Row0.X, m.Row1.X, m.Row2.X), new(m.Row0.Y, m.Row1.Y, m.Row2.Y), new(m.Row0.Z, m.Row1.Z, m.Row2.Z));

    // Rodrigues' formula, transposed for row vectors; agrees with Matrix4.CreateRotationX/Y/Z on the unit axes.
    public static Matrix3 CreateFromAxisAngle(Vector3 axis, float angle)
    {
        var n = axis.Normalized();
        float c = MathF.Cos(angle), s = MathF.Sin(angle), t = 1 - c;
        return new(
            new(t * n.X * n.X + c, t * n.X * n.Y + s * n.Z, t * n.X * n.Z - s * n.Y),
            new(t * n.X * n.Y - s * n.Z, t * n.Y * n.Y + c, t * n.Y * n.Z + s * n.X),
            new(t * n.X * n.Z + s * n.Y, t * n.Y * n.Z - s * n.X, t * n.Z * n.Z + c));
    }
    // Row-vector form of the rotation q v q*; a non-unit q is treated as normalised.
    public static Matrix3 CreateFromQuaternion(Quaternion q)
    {
        float k = 2f / q.LengthSquared;
        float xx = q.X * q.X, yy = q.Y * q.Y, zz = q.Z * q.Z, xy = q.X * q.Y, xz = q.X * q.Z, yz = q.Y * q.Z;
        float xw = q.X * q.W, yw = q.Y * q.W, zw = q.Z * q.W;
        return new(
            new(1 - k * (yy + zz), k * (xy + zw), k * (xz - yw)),
            new(k * (xy - zw), 1 - k * (xx + zz), k * (yz + xw)),
            new(k * (xz + yw), k * (yz - xw), 1 - k * (xx + yy)));
    }

    // Quaternion of a row-vector rotation matrix given by its rows; picks the best-conditioned component, W kept >= 0.
    internal static Quaternion ToQuaternion(Vector3 r0, Vector3 r1, Vector3 r2)
    {
        float tr = r0.X + r1.Y + r2.Z;
        Quaternion q;
        if (tr >= r0.X && tr >= r1.Y && tr >= r2.Z)
        {
            float s = 2 * MathF.Sqrt(MathF.Max(1 + tr, 0));
            q = new((r1.Z - r2.Y) / s, (r2.X - r0.Z) / s, (r0.Y - r1.X) / s, s / 4);
        }
        else if (r0.X >= r1.Y && r0.X >= r2.Z)
        {
            float s = 2 * MathF.Sqrt(MathF.Max(1 + r0.X - r1.Y - r2.Z, 0));
            q = new(s / 4, (r0.Y + r1.X) / s, (r0.Z + r2.X) / s, (r1.Z - r2.Y) / s);
        }
        else if (r1.Y >= r2.Z)
        {
            float s = 2 * MathF.Sqrt(MathF.Max(1 - r0.X + r1.Y - r2.Z, 0));
            q = new((r0.Y + r1.X) / s, s / 4, (r1.Z + r2.Y) / s, (r2.X - r0.Z) / s);
        }
        else
        {
            float s = 2 * MathF.Sqrt(MathF.Max(1 - r0.X - r1.Y + r2.Z, 0));
            q = new((r0.Z + r2.X) / s, (r1.Z + r2.Y) / s, s / 4, (r0.Y - r1.X) / s);
        }
        if (q.W < 0) q = new(-q.X, -q.Y, -q.Z, -q.W);
        q.Normalize();
        return q;
    }

    public static Matrix3 operator *(Matrix3 a, Matrix3 b) => new(a.Row0 * b, a.Row1 * b, a.Row2 * b);
    public static bool operator ==(Matrix3 a, Matrix3 b) => a.Equals(b);
    public static bool operator !=(Matrix3 a, Matrix3 b) => !a.Equals(b);

    public readonly bool Equals(Matrix3 o) => Row0 == o.Row0 && Row1 == o.Row1 && Row2 == o.Row2;
    public override readonly bool Equals(object? o) => o is Matrix3 m && Equals(m);
    public override readonly int GetHashCode() => HashCode.Combine(Row0, Row1, Row2);
    public override readonly string ToString() => $"{Row0}\n{Row1}\n{Row2}";
}
