// Stand-in for the Godot engine: written from the game's callers (src/), not from GodotSharp.
using System;

namespace Godot;

// 3x3 matrix kept as its three columns (the local X, Y and Z axes).
public struct Basis : IEquatable<Basis>
{
    public Vector3 X { readonly get; set; }
    public Vector3 Y { readonly get; set; }
    public Vector3 Z { readonly get; set; }

    public Basis(Vector3 column0, Vector3 column1, Vector3 column2) { X = column0; Y = column1; Z = column2; }
    public Basis(float xx, float yx, float zx, float xy, float yy, float zy, float xz, float yz, float zz)
        : this(new Vector3(xx, xy, xz), new Vector3(yx, yy, yz), new Vector3(zx, zy, zz)) { }
    public Basis(Vector3 axis, float angle) : this(new Quaternion(axis, angle)) { }
    public Basis(Quaternion quaternion)
    {
        var q = quaternion;
        float s = 2f / q.LengthSquared();
        float xs = q.X * s, ys = q.Y * s, zs = q.Z * s;
        float wx = q.W * xs, wy = q.W * ys, wz = q.W * zs;
        float xx = q.X * xs, xy = q.X * ys, xz = q.X * zs;
        float yy = q.Y * ys, yz = q.Y * zs, zz = q.Z * zs;
        X = new Vector3(1f - (yy + zz), xy + wz, xz - wy);
        Y = new Vector3(xy - wz, 1f - (xx + zz), yz + wx);
        Z = new Vector3(xz + wy, yz - wx, 1f - (xx + yy));
    }

    public static Basis Identity => new(Vector3.Right, Vector3.Up, Vector3.Back);

    // Element at row r, column c.
    internal readonly float M(int r, int c) => (c == 0 ? X : c == 1 ? Y : Z)[r];
    internal readonly Vector3 Row(int r) => new(X[r], Y[r], Z[r]);
    internal static Basis FromRows(Vector3 r0, Vector3 r1, Vector3 r2) =>
        new(new Vector3(r0.X, r1.X, r2.X), new Vector3(r0.Y, r1.Y, r2.Y), new Vector3(r0.Z, r1.Z, r2.Z));

    public readonly float Determinant() => X.Dot(Y.Cross(Z));
    public readonly Basis Inverse()
    {
        // A zero determinant is not caught here, so inv becomes infinite. Godot throws
        // InvalidOperationException instead.
        float inv = 1f / Determinant();
        return FromRows(Y.Cross(Z) * inv, Z.Cross(X) * inv, X.Cross(Y) * inv);
    }
    public readonly Basis Orthonormalized()
    {
        Vector3 x = X.Normalized();
        Vector3 y = (Y - x * x.Dot(Y)).Normalized();
        Vector3 z = (Z - x * x.Dot(Z) - y * y.Dot(Z)).Normalized();
        return new Basis(x, y, z);
    }
    // Scales in parent space: each row by the matching component.
    public readonly Basis Scaled(Vector3 scale) => FromRows(Row(0) * scale.X, Row(1) * scale.Y, Row(2) * scale.Z);

    public readonly Basis Slerp(Basis target, float weight)
    {
        var b = new Basis(new Quaternion(this).Slerp(new Quaternion(target), weight));
        return FromRows(b.Row(0) * Mathf.Lerp(Row(0).Length(), target.Row(0).Length(), weight),
                        b.Row(1) * Mathf.Lerp(Row(1).Length(), target.Row(1).Length(), weight),
                        b.Row(2) * Mathf.Lerp(Row(2).Length(), target.Row(2).Length(), weight));
    }

    // -Z (or +Z with useModelFront) points at target.
    public static Basis LookingAt(Vector3 target, Vector3? up = null, bool useModelFront = false)
    {
        // A zero target, or an up vector parallel to it, is not checked here, while Godot throws
        // ArgumentException for both.
        Vector3 z = target.Normalized();
        if (!useModelFront) z = -z;
        Vector3 x = (up ?? Vector3.Up).Cross(z).Normalized();
        Vector3 y = z.Cross(x);
        return new Basis(x, y, z);
    }
    public static Basis LookingAt(Vector3 target, Vector3 up) => LookingAt(target, up, false);

    public static Basis operator *(Basis a, Basis b) => new(a * b.X, a * b.Y, a * b.Z);
    public static Vector3 operator *(Basis b, Vector3 v) => b.X * v.X + b.Y * v.Y + b.Z * v.Z;
    public static bool operator ==(Basis a, Basis b) => a.Equals(b);
    public static bool operator !=(Basis a, Basis b) => !a.Equals(b);
    public readonly bool Equals(Basis o) => X == o.X && Y == o.Y && Z == o.Z;
    public override readonly bool Equals(object obj) => obj is Basis o && Equals(o);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override readonly string ToString() => $"[X: {X}, Y: {Y}, Z: {Z}]";
}

public struct Quaternion : IEquatable<Quaternion>
{
    public float X;
    public float Y;
    public float Z;
    public float W;

    public Quaternion(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
    // axis must be normalized.
    public Quaternion(Vector3 axis, float angle)
    {
        // The axis is not checked for unit length here, so a non-unit axis gives a quaternion that
        // is not unit length. Godot throws ArgumentException instead.
        float s = MathF.Sin(angle * 0.5f);
        X = axis.X * s; Y = axis.Y * s; Z = axis.Z * s; W = MathF.Cos(angle * 0.5f);
    }
    // Shortest arc turning arcFrom onto arcTo (both normalized).
    public Quaternion(Vector3 arcFrom, Vector3 arcTo)
    {
        float d = arcFrom.Dot(arcTo);
        if (d < -1f + 1e-6f)
        {
            // Opposite: half a turn about any axis perpendicular to arcFrom.
            Vector3 axis = (MathF.Abs(arcFrom.X) < 0.9f ? arcFrom.Cross(Vector3.Right) : arcFrom.Cross(Vector3.Up)).Normalized();
            X = axis.X; Y = axis.Y; Z = axis.Z; W = 0;
            return;
        }
        Vector3 c = arcFrom.Cross(arcTo);
        float s = MathF.Sqrt((1f + d) * 2f);
        X = c.X / s; Y = c.Y / s; Z = c.Z / s; W = s * 0.5f;
    }
    // basis must be a pure rotation.
    public Quaternion(Basis basis)
    {
        float m00 = basis.M(0, 0), m11 = basis.M(1, 1), m22 = basis.M(2, 2);
        float trace = m00 + m11 + m22;
        if (trace > 0)
        {
            float s = MathF.Sqrt(trace + 1f) * 2f;
            W = 0.25f * s;
            X = (basis.M(2, 1) - basis.M(1, 2)) / s;
            Y = (basis.M(0, 2) - basis.M(2, 0)) / s;
            Z = (basis.M(1, 0) - basis.M(0, 1)) / s;
        }
        else if (m00 > m11 && m00 > m22)
        {
            float s = MathF.Sqrt(1f + m00 - m11 - m22) * 2f;
            W = (basis.M(2, 1) - basis.M(1, 2)) / s;
            X = 0.25f * s;
            Y = (basis.M(0, 1) + basis.M(1, 0)) / s;
            Z = (basis.M(0, 2) + basis.M(2, 0)) / s;
        }
        else if (m11 > m22)
        {
            float s = MathF.Sqrt(1f + m11 - m00 - m22) * 2f;
            W = (basis.M(0, 2) - basis.M(2, 0)) / s;
            X = (basis.M(0, 1) + basis.M(1, 0)) / s;
            Y = 0.25f * s;
            Z = (basis.M(1, 2) + basis.M(2, 1)) / s;
        }
        else
        {
            float s = MathF.Sqrt(1f + m22 - m00 - m11) * 2f;
            W = (basis.M(1, 0) - basis.M(0, 1)) / s;
            X = (basis.M(0, 2) + basis.M(2, 0)) / s;
            Y = (basis.M(1, 2) + basis.M(2, 1)) / s;
            Z = 0.25f * s;
        }
    }

    public readonly float Dot(Quaternion b) => X * b.X + Y * b.Y + Z * b.Z + W * b.W;
    public readonly float LengthSquared() => Dot(this);

    public readonly Quaternion Slerp(Quaternion to, float weight)
    {
        float cos = Dot(to);
        if (cos < 0) { cos = -cos; to = to * -1f; }
        float a, b;
        if (1f - cos > 1e-6f)
        {
            float omega = MathF.Acos(cos), sin = MathF.Sin(omega);
            a = MathF.Sin((1f - weight) * omega) / sin;
            b = MathF.Sin(weight * omega) / sin;
        }
        else { a = 1f - weight; b = weight; }
        return new Quaternion(a * X + b * to.X, a * Y + b * to.Y, a * Z + b * to.Z, a * W + b * to.W);
    }

    public static Quaternion operator *(Quaternion a, float s) => new(a.X * s, a.Y * s, a.Z * s, a.W * s);
    public readonly bool Equals(Quaternion o) => X == o.X && Y == o.Y && Z == o.Z && W == o.W;
    public override readonly bool Equals(object obj) => obj is Quaternion o && Equals(o);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z, W);
    public override readonly string ToString() => $"({X}, {Y}, {Z}, {W})";
}

public struct Transform3D : IEquatable<Transform3D>
{
    public Basis Basis;
    public Vector3 Origin;

    public Transform3D(Basis basis, Vector3 origin) { Basis = basis; Origin = origin; }
    public Transform3D(float xx, float yx, float zx, float xy, float yy, float zy, float xz, float yz, float zz, float ox, float oy, float oz)
        : this(new Basis(xx, yx, zx, xy, yy, zy, xz, yz, zz), new Vector3(ox, oy, oz)) { }

    public static Transform3D Identity => new(Basis.Identity, Vector3.Zero);

    public readonly Transform3D AffineInverse()
    {
        Basis inv = Basis.Inverse();
        return new Transform3D(inv, inv * -Origin);
    }

    public static Transform3D operator *(Transform3D a, Transform3D b) => new(a.Basis * b.Basis, a * b.Origin);
    public static Vector3 operator *(Transform3D t, Vector3 v) => t.Basis * v + t.Origin;
    public readonly bool Equals(Transform3D o) => Basis == o.Basis && Origin == o.Origin;
    public override readonly bool Equals(object obj) => obj is Transform3D o && Equals(o);
    public override readonly int GetHashCode() => HashCode.Combine(Basis, Origin);
    public override readonly string ToString() => $"[X: {Basis.X}, Y: {Basis.Y}, Z: {Basis.Z}, O: {Origin}]";
}

// 2x3 matrix: two axis columns and an origin.
public struct Transform2D : IEquatable<Transform2D>
{
    public Vector2 X;
    public Vector2 Y;
    public Vector2 Origin;

    public Transform2D(Vector2 xAxis, Vector2 yAxis, Vector2 originPos) { X = xAxis; Y = yAxis; Origin = originPos; }
    public Transform2D(float rotation, Vector2 scale, float skew, Vector2 origin)
    {
        X = new Vector2(MathF.Cos(rotation), MathF.Sin(rotation)) * scale.X;
        Y = new Vector2(-MathF.Sin(rotation + skew), MathF.Cos(rotation + skew)) * scale.Y;
        Origin = origin;
    }

    public static Transform2D Identity => new(new Vector2(1, 0), new Vector2(0, 1), Vector2.Zero);

    public readonly Vector2 BasisXform(Vector2 v) => X * v.X + Y * v.Y;
    public readonly Transform2D AffineInverse()
    {
        // A zero determinant is not caught here, so the division gives infinities or NaN, while
        // Godot throws InvalidOperationException.
        float det = X.X * Y.Y - X.Y * Y.X;
        var inv = new Transform2D(new Vector2(Y.Y, -X.Y) / det, new Vector2(-Y.X, X.X) / det, Vector2.Zero);
        inv.Origin = inv.BasisXform(-Origin);
        return inv;
    }

    public static Transform2D operator *(Transform2D a, Transform2D b) => new(a.BasisXform(b.X), a.BasisXform(b.Y), a * b.Origin);
    public static Vector2 operator *(Transform2D t, Vector2 v) => t.BasisXform(v) + t.Origin;
    // Bounding rect of the transformed corners.
    public static Rect2 operator *(Transform2D t, Rect2 r)
    {
        Vector2 a = t * r.Position, b = t * new Vector2(r.End.X, r.Position.Y), c = t * r.End, d = t * new Vector2(r.Position.X, r.End.Y);
        var min = new Vector2(MathF.Min(MathF.Min(a.X, b.X), MathF.Min(c.X, d.X)), MathF.Min(MathF.Min(a.Y, b.Y), MathF.Min(c.Y, d.Y)));
        var max = new Vector2(MathF.Max(MathF.Max(a.X, b.X), MathF.Max(c.X, d.X)), MathF.Max(MathF.Max(a.Y, b.Y), MathF.Max(c.Y, d.Y)));
        return new Rect2(min, max - min);
    }
    public readonly bool Equals(Transform2D o) => X == o.X && Y == o.Y && Origin == o.Origin;
    public override readonly bool Equals(object obj) => obj is Transform2D o && Equals(o);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Origin);
    public override readonly string ToString() => $"[X: {X}, Y: {Y}, O: {Origin}]";
}
