// Stand-in for OpenTK.Mathematics (not served by any registry here): only the members this program calls, written for it.
using System;

namespace OpenTK.Mathematics;

// Row-major, row vectors: v' = v * M, so a * b applies a first, then b; translation lives in Row3.
public struct Matrix4 : IEquatable<Matrix4>
{
    public Vector4 Row0, Row1, Row2, Row3;

    public Matrix4(Vector4 row0, Vector4 row1, Vector4 row2, Vector4 row3) { Row0 = row0; Row1 = row1; Row2 = row2; Row3 = row3; }
    public Matrix4(float m11, float m12, float m13, float m14, float m21, float m22, float m23, float m24,
        float m31, float m32, float m33, float m34, float m41, float m42, float m43, float m44)
    {
        Row0 = new(m11, m12, m13, m14); Row1 = new(m21, m22, m23, m24);
        Row2 = new(m31, m32, m33, m34); Row3 = new(m41, m42, m43, m44);
    }
    public Matrix4(Matrix3 m) { Row0 = new(m.Row0, 0); Row1 = new(m.Row1, 0); Row2 = new(m.Row2, 0); Row3 = Vector4.UnitW; }

    public static readonly Matrix4 Identity = new(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1);

    public float M11 { readonly get => Row0.X; set => Row0.X = value; }
    public float M12 { readonly get => Row0.Y; set => Row0.Y = value; }
    public float M13 { readonly get => Row0.Z; set => Row0.Z = value; }
    public float M14 { readonly get => Row0.W; set => Row0.W = value; }
    public float M21 { readonly get => Row1.X; set => Row1.X = value; }
    public float M22 { readonly get => Row1.Y; set => Row1.Y = value; }
    public float M23 { readonly get => Row1.Z; set => Row1.Z = value; }
    public float M24 { readonly get => Row1.W; set => Row1.W = value; }
    public float M31 { readonly get => Row2.X; set => Row2.X = value; }
    public float M32 { readonly get => Row2.Y; set => Row2.Y = value; }
    public float M33 { readonly get => Row2.Z; set => Row2.Z = value; }
    public float M34 { readonly get => Row2.W; set => Row2.W = value; }
    public float M41 { readonly get => Row3.X; set => Row3.X = value; }
    public float M42 { readonly get => Row3.Y; set => Row3.Y = value; }
    public float M43 { readonly get => Row3.Z; set => Row3.Z = value; }
    public float M44 { readonly get => Row3.W; set => Row3.W = value; }

    public Vector4 Column0 { readonly get => new(Row0.X, Row1.X, Row2.X, Row3.X); set { Row0.X = value.X; Row1.X = value.Y; Row2.X = value.Z; Row3.X = value.W; } }
    public Vector4 Column1 { readonly get => new(Row0.Y, Row1.Y, Row2.Y, Row3.Y); set { Row0.Y = value.X; Row1.Y = value.Y; Row2.Y = value.Z; Row3.Y = value.W; } }
    public Vector4 Column2 { readonly get => new(Row0.Z, Row1.Z, Row2.Z, Row3.Z); set { Row0.Z = value.X; Row1.Z = value.Y; Row2.Z = value.Z; Row3.Z = value.W; } }
    public Vector4 Column3 { readonly get => new(Row0.W, Row1.W, Row2.W, Row3.W); set { Row0.W = value.X; Row1.W = value.Y; Row2.W = value.Z; Row3.W = value.W; } }
    public readonly float Trace => Row0.X + Row1.Y + Row2.Z + Row3.W;

    public float this[int row, int col]
    {
        readonly get => row switch { 0 => Row0[col], 1 => Row1[col], 2 => Row2[col], 3 => Row3[col], _ => throw new IndexOutOfRangeException($"Matrix4 row {row}") };
        set
        {
            switch (row)
            {
                case 0: Row0[col] = value; break;
                case 1: Row1[col] = value; break;
                case 2: Row2[col] = value; break;
                case 3: Row3[col] = value; break;
                default: throw new IndexOutOfRangeException($"Matrix4 row {row}");
            }
        }
    }

    public readonly float Determinant
    {
        get
        {
            // Laplace expansion along the first row with 2x2 minors of the lower two rows.
            var (c, d) = (Row2, Row3);
            float zw = c.Z * d.W - c.W * d.Z, yw = c.Y * d.W - c.W * d.Y, yz = c.Y * d.Z - c.Z * d.Y;
            float xw = c.X * d.W - c.W * d.X, xz = c.X * d.Z - c.Z * d.X, xy = c.X * d.Y - c.Y * d.X;
            var b = Row1;
            return Row0.X * (b.Y * zw - b.Z * yw + b.W * yz) - Row0.Y * (b.X * zw - b.Z * xw + b.W * xz)
                + Row0.Z * (b.X * yw - b.Y * xw + b.W * xy) - Row0.W * (b.X * yz - b.Y * xz + b.Z * xy);
        }
    }

    public readonly Vector3 ExtractTranslation() => Row3.Xyz;
    public readonly Vector3 ExtractScale() => new(Row0.Xyz.Length, Row1.Xyz.Length, Row2.Xyz.Length);
    // Quaternion of the upper 3x3 (rows normalised first unless told not to); inverse of CreateFromQuaternion.
    public readonly Quaternion ExtractRotation(bool rowNormalise = true)
    {
        Vector3 r0 = Row0.Xyz, r1 = Row1.Xyz, r2 = Row2.Xyz;
        if (rowNormalise) { r0.Normalize(); r1.Normalize(); r2.Normalize(); }
        return Matrix3.ToQuaternion(r0, r1, r2);
    }
    public readonly Matrix4 ClearTranslation() { var m = this; m.Row3.Xyz = Vector3.Zero; return m; }
    public readonly Matrix4 ClearScale()
    {
        var m = this;
        m.Row0.Xyz = m.Row0.Xyz.Normalized(); m.Row1.Xyz = m.Row1.Xyz.Normalized(); m.Row2.Xyz = m.Row2.Xyz.Normalized();
        return m;
    }
    public readonly Matrix4 ClearRotation()
    {
        var m = this;
        m.Row0.Xyz = new(Row0.Xyz.Length, 0, 0); m.Row1.Xyz = new(0, Row1.Xyz.Length, 0); m.Row2.Xyz = new(0, 0, Row2.Xyz.Length);
        return m;
    }

    public readonly Matrix4 Inverted() => Invert(this);
    public void Invert() => this = Invert(this);
    public readonly Matrix4 Transposed() => Transpose(this);
    public void Transpose() => this = Transpose(this);

    // Gauss-Jordan elimination with partial pivoting, in double precision.
    public static Matrix4 Invert(Matrix4 mat)
    {
        var a = new double[4, 8];
        for (int i = 0; i < 4; i++)
        {
            for (int j = 0; j < 4; j++) a[i, j] = mat[i, j];
            a[i, 4 + i] = 1;
        }
        double det = 1;
        for (int col = 0; col < 4; col++)
        {
            int p = col;
            for (int r = col + 1; r < 4; r++) if (Math.Abs(a[r, col]) > Math.Abs(a[p, col])) p = r;
            double piv = a[p, col];
            det *= p == col ? piv : -piv;
            if (piv == 0) throw new InvalidOperationException("Matrix is singular and cannot be inverted.");
            if (p != col) for (int j = 0; j < 8; j++) (a[p, j], a[col, j]) = (a[col, j], a[p, j]);
            for (int j = 0; j < 8; j++) a[col, j] /= piv;
            for (int r = 0; r < 4; r++)
            {
                if (r == col || a[r, col] == 0) continue;
                double f = a[r, col];
                for (int j = 0; j < 8; j++) a[r, j] -= f * a[col, j];
            }
        }
        if (Math.Abs(det) < float.Epsilon) throw new InvalidOperationException("Matrix is singular and cannot be inverted.");
        var m = new Matrix4();
        for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) m[i, j] = (float)a[i, 4 + j];
        return m;
    }
    public static Matrix4 Transpose(Matrix4 m) => new(m.Column0, m.Column1, m.Column2, m.Column3);

    public static Matrix4 CreateTranslation(Vector3 v) { var m = Identity; m.Row3 = new(v, 1); return m; }
    public static Matrix4 CreateTranslation(float x, float y, float z) => CreateTranslation(new Vector3(x, y, z));
    public static Matrix4 CreateScale(float s) => CreateScale(s, s, s);
    public static Matrix4 CreateScale(Vector3 s) => CreateScale(s.X, s.Y, s.Z);
    public static Matrix4 CreateScale(float x, float y, float z) => new(new(x, 0, 0, 0), new(0, y, 0, 0), new(0, 0, z, 0), Vector4.UnitW);
    public static Matrix4 CreateRotationX(float a)
    {
        float c = MathF.Cos(a), s = MathF.Sin(a);
        return new(new(1, 0, 0, 0), new(0, c, s, 0), new(0, -s, c, 0), Vector4.UnitW);
    }
    public static Matrix4 CreateRotationY(float a)
    {
        float c = MathF.Cos(a), s = MathF.Sin(a);
        return new(new(c, 0, -s, 0), new(0, 1, 0, 0), new(s, 0, c, 0), Vector4.UnitW);
    }
    public static Matrix4 CreateRotationZ(float a)
    {
        float c = MathF.Cos(a), s = MathF.Sin(a);
        return new(new(c, s, 0, 0), new(-s, c, 0, 0), new(0, 0, 1, 0), Vector4.UnitW);
    }
    public static Matrix4 CreateFromAxisAngle(Vector3 axis, float angle) => new(Matrix3.CreateFromAxisAngle(axis, angle));
    public static Matrix4 CreateFromQuaternion(Quaternion q) => new(Matrix3.CreateFromQuaternion(q));

    // Right-handed view matrix: eye goes to the origin, target onto -Z, up into the +Y half.
    public static Matrix4 LookAt(Vector3 eye, Vector3 target, Vector3 up)
    {
        var z = Vector3.Normalize(eye - target);
        var x = Vector3.Normalize(Vector3.Cross(up, z));
        var y = Vector3.Normalize(Vector3.Cross(z, x));
        return new(new(x.X, y.X, z.X, 0), new(x.Y, y.Y, z.Y, 0), new(x.Z, y.Z, z.Z, 0),
            new(-Vector3.Dot(x, eye), -Vector3.Dot(y, eye), -Vector3.Dot(z, eye), 1));
    }

    // OpenGL clip space (z -1..1 after the divide by w = -z_view), row-vector form.
    public static Matrix4 CreatePerspectiveFieldOfView(float fovy, float aspect, float depthNear, float depthFar)
    {
        if (fovy <= 0 || fovy > MathF.PI) throw new ArgumentOutOfRangeException(nameof(fovy));
        if (aspect <= 0) throw new ArgumentOutOfRangeException(nameof(aspect));
        if (depthNear <= 0) throw new ArgumentOutOfRangeException(nameof(depthNear));
        if (depthFar <= 0) throw new ArgumentOutOfRangeException(nameof(depthFar));
        if (depthNear >= depthFar) throw new ArgumentOutOfRangeException(nameof(depthNear));
        float y = 1 / MathF.Tan(0.5f * fovy), d = depthFar - depthNear;
        return new(new(y / aspect, 0, 0, 0), new(0, y, 0, 0), new(0, 0, -(depthFar + depthNear) / d, -1), new(0, 0, -2 * depthFar * depthNear / d, 0));
    }

    public static Matrix4 operator *(Matrix4 a, Matrix4 b) => new(a.Row0 * b, a.Row1 * b, a.Row2 * b, a.Row3 * b);
    public static Matrix4 operator *(Matrix4 m, float s) => new(m.Row0 * s, m.Row1 * s, m.Row2 * s, m.Row3 * s);
    public static Matrix4 operator +(Matrix4 a, Matrix4 b) => new(a.Row0 + b.Row0, a.Row1 + b.Row1, a.Row2 + b.Row2, a.Row3 + b.Row3);
    public static Matrix4 operator -(Matrix4 a, Matrix4 b) => new(a.Row0 - b.Row0, a.Row1 - b.Row1, a.Row2 - b.Row2, a.Row3 - b.Row3);
    public static bool operator ==(Matrix4 a, Matrix4 b) => a.Equals(b);
    public static bool operator !=(Matrix4 a, Matrix4 b) => !a.Equals(b);

    public readonly bool Equals(Matrix4 o) => Row0 == o.Row0 && Row1 == o.Row1 && Row2 == o.Row2 && Row3 == o.Row3;
    public override readonly bool Equals(object? o) => o is Matrix4 m && Equals(m);
    public override readonly int GetHashCode() => HashCode.Combine(Row0, Row1, Row2, Row3);
    public override readonly string ToString() => $"{Row0}\n{Row1}\n{Row2}\n{Row3}";
}
