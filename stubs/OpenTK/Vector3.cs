// Stand-in for OpenTK.Mathematics (not served by any registry here): only the members this program calls, written for it.
using System;

namespace OpenTK.Mathematics;

public struct Vector3 : IEquatable<Vector3>
{
    public float X, Y, Z;

    public Vector3(float value) { X = value; Y = value; Z = value; }
    public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

    public static readonly Vector3 Zero = new(0, 0, 0);
    public static readonly Vector3 One = new(1, 1, 1);
    public static readonly Vector3 UnitX = new(1, 0, 0);
    public static readonly Vector3 UnitY = new(0, 1, 0);
    public static readonly Vector3 UnitZ = new(0, 0, 1);

    public float this[int i]
    {
        readonly get => i switch { 0 => X, 1 => Y, 2 => Z, _ => throw new IndexOutOfRangeException($"Vector3 index {i}") };
        set { switch (i) { case 0: X = value; break; case 1: Y = value; break; case 2: Z = value; break; default: throw new IndexOutOfRangeException($"Vector3 index {i}"); } }
    }

    public readonly float Length => MathF.Sqrt(X * X + Y * Y + Z * Z);
    public readonly float LengthSquared => X * X + Y * Y + Z * Z;

    public Vector2 Xz { readonly get => new(X, Z); set { X = value.X; Z = value.Y; } }

    public readonly Vector3 Normalized() { var v = this; v.Normalize(); return v; }
    public void Normalize() { float s = 1f / Length; X *= s; Y *= s; Z *= s; }

    public static Vector3 Normalize(Vector3 v) => v.Normalized();
    public static float Dot(Vector3 a, Vector3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => new(a.X + t * (b.X - a.X), a.Y + t * (b.Y - a.Y), a.Z + t * (b.Z - a.Z));
    public static float Distance(Vector3 a, Vector3 b) => (b - a).Length;
    public static float DistanceSquared(Vector3 a, Vector3 b) => (b - a).LengthSquared;
    public static Vector3 ComponentMin(Vector3 a, Vector3 b) => new(MathF.Min(a.X, b.X), MathF.Min(a.Y, b.Y), MathF.Min(a.Z, b.Z));
    public static Vector3 ComponentMax(Vector3 a, Vector3 b) => new(MathF.Max(a.X, b.X), MathF.Max(a.Y, b.Y), MathF.Max(a.Z, b.Z));
    public static Vector3 Clamp(Vector3 v, Vector3 min, Vector3 max)
        => new(C(v.X, min.X, max.X), C(v.Y, min.Y, max.Y), C(v.Z, min.Z, max.Z));
    private static float C(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;

    // Row-vector convention: v' = v * M.
    public static Vector3 TransformPosition(Vector3 v, Matrix4 m) => new(
        v.X * m.Row0.X + v.Y * m.Row1.X + v.Z * m.Row2.X + m.Row3.X,
        v.X * m.Row0.Y + v.Y * m.Row1.Y + v.Z * m.Row2.Y + m.Row3.Y,
        v.X * m.Row0.Z + v.Y * m.Row1.Z + v.Z * m.Row2.Z + m.Row3.Z);
    public static Vector3 TransformVector(Vector3 v, Matrix4 m) => new(
        v.X * m.Row0.X + v.Y * m.Row1.X + v.Z * m.Row2.X,
        v.X * m.Row0.Y + v.Y * m.Row1.Y + v.Z * m.Row2.Y,
        v.X * m.Row0.Z + v.Y * m.Row1.Z + v.Z * m.Row2.Z);
    public static Vector3 TransformNormal(Vector3 n, Matrix4 m) => TransformNormalInverse(n, m.Inverted());
    public static Vector3 TransformNormalInverse(Vector3 n, Matrix4 inv)
        => new(Dot(n, inv.Row0.Xyz), Dot(n, inv.Row1.Xyz), Dot(n, inv.Row2.Xyz));
    public static Vector3 Transform(Vector3 v, Matrix3 m) => new(
        v.X * m.Row0.X + v.Y * m.Row1.X + v.Z * m.Row2.X,
        v.X * m.Row0.Y + v.Y * m.Row1.Y + v.Z * m.Row2.Y,
        v.X * m.Row0.Z + v.Y * m.Row1.Z + v.Z * m.Row2.Z);
    // Rotation by q (q v q* for a unit q).
    public static Vector3 Transform(Vector3 v, Quaternion q)
    {
        var u = q.Xyz;
        var t = 2f * Cross(u, v);
        return v + q.W * t + Cross(u, t);
    }

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3 operator -(Vector3 v) => new(-v.X, -v.Y, -v.Z);
    public static Vector3 operator *(Vector3 v, float s) => new(v.X * s, v.Y * s, v.Z * s);
    public static Vector3 operator *(float s, Vector3 v) => new(v.X * s, v.Y * s, v.Z * s);
    public static Vector3 operator *(Vector3 a, Vector3 b) => new(a.X * b.X, a.Y * b.Y, a.Z * b.Z);
    public static Vector3 operator /(Vector3 v, float s) => new(v.X / s, v.Y / s, v.Z / s);
    public static Vector3 operator /(Vector3 a, Vector3 b) => new(a.X / b.X, a.Y / b.Y, a.Z / b.Z);
    public static Vector3 operator *(Vector3 v, Matrix3 m) => Transform(v, m);
    public static Vector3 operator *(Matrix3 m, Vector3 v) => new(Dot(m.Row0, v), Dot(m.Row1, v), Dot(m.Row2, v));
    public static bool operator ==(Vector3 a, Vector3 b) => a.Equals(b);
    public static bool operator !=(Vector3 a, Vector3 b) => !a.Equals(b);

    public readonly bool Equals(Vector3 o) => X == o.X && Y == o.Y && Z == o.Z;
    public override readonly bool Equals(object? o) => o is Vector3 v && Equals(v);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override readonly string ToString() => $"({X}, {Y}, {Z})";
}
