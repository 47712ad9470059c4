// Stand-in for OpenTK.Mathematics (not served by any registry here): only the members this program calls, written for it.
using System;

namespace OpenTK.Mathematics;

public struct Quaternion : IEquatable<Quaternion>
{
    public float X, Y, Z, W;

    public Quaternion(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
    public Quaternion(Vector3 v, float w) { X = v.X; Y = v.Y; Z = v.Z; W = w; }

    public static readonly Quaternion Identity = new(0, 0, 0, 1);

    public Vector3 Xyz { readonly get => new(X, Y, Z); set { X = value.X; Y = value.Y; Z = value.Z; } }
    public readonly float Length => MathF.Sqrt(LengthSquared);
    public readonly float LengthSquared => X * X + Y * Y + Z * Z + W * W;

    public readonly Quaternion Normalized() { var q = this; q.Normalize(); return q; }
    public void Normalize() { float s = 1f / Length; X *= s; Y *= s; Z *= s; W *= s; }
    public readonly Quaternion Inverted() => Invert(this);
    public void Invert() => this = Invert(this);
    public void Conjugate() { X = -X; Y = -Y; Z = -Z; }

    public static Quaternion Conjugate(Quaternion q) => new(-q.X, -q.Y, -q.Z, q.W);
    // Conjugate over squared length; a zero quaternion comes back unchanged.
    public static Quaternion Invert(Quaternion q)
    {
        float l2 = q.LengthSquared;
        return l2 == 0 ? q : new Quaternion(-q.X / l2, -q.Y / l2, -q.Z / l2, q.W / l2);
    }

    public static Quaternion FromAxisAngle(Vector3 axis, float angle)
    {
        if (axis.LengthSquared == 0) return Identity;
        float h = angle * 0.5f;
        return new Quaternion(axis.Normalized() * MathF.Sin(h), MathF.Cos(h)).Normalized();
    }

    // Spherical interpolation along the shorter arc, plain lerp when the two are nearly equal; result normalised.
    public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
    {
        if (a.LengthSquared == 0) return b.LengthSquared == 0 ? Identity : b;
        if (b.LengthSquared == 0) return a;
        float cos = a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;
        if (cos >= 1 || cos <= -1) return a;
        float sign = 1;
        if (cos < 0) { sign = -1; cos = -cos; }
        float wa, wb;
        if (cos < 0.99f)
        {
            float ang = MathF.Acos(cos), inv = 1f / MathF.Sin(ang);
            wa = MathF.Sin(ang * (1 - t)) * inv;
            wb = MathF.Sin(ang * t) * inv;
        }
        else { wa = 1 - t; wb = t; }
        var r = wa * a + sign * wb * b;
        return r.LengthSquared > 0 ? r.Normalized() : Identity;
    }

    // Hamilton product: rotating by a * b applies b first, then a.
    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
        a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
        a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
        a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);
    public static Vector3 operator *(Quaternion q, Vector3 v) => Vector3.Transform(v, q);
    public static Quaternion operator *(Quaternion q, float s) => new(q.X * s, q.Y * s, q.Z * s, q.W * s);
    public static Quaternion operator *(float s, Quaternion q) => new(q.X * s, q.Y * s, q.Z * s, q.W * s);
    public static Quaternion operator +(Quaternion a, Quaternion b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z, a.W + b.W);
    public static Quaternion operator -(Quaternion a, Quaternion b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z, a.W - b.W);
    public static bool operator ==(Quaternion a, Quaternion b) => a.Equals(b);
    public static bool operator !=(Quaternion a, Quaternion b) => !a.Equals(b);

    public readonly bool Equals(Quaternion o) => X == o.X && Y == o.Y && Z == o.Z && W == o.W;
    public override readonly bool Equals(object? o) => o is Quaternion q && Equals(q);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z, W);
    public override readonly string ToString() => $"V: {Xyz}, W: {W}";
}
