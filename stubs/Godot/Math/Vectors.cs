// Stand-in for the Godot engine: written from the game's callers (src/), not from GodotSharp.
using System;
using System.Globalization;

namespace Godot;

public struct Vector2 : IEquatable<Vector2>
{
    public float X;
    public float Y;

    public Vector2(float x, float y) { X = x; Y = y; }

    public static Vector2 Zero => new(0, 0);
    public static Vector2 One => new(1, 1);
    public static Vector2 Up => new(0, -1);
    public static Vector2 Down => new(0, 1);
    public static Vector2 Left => new(-1, 0);
    public static Vector2 Right => new(1, 0);

    public readonly Vector2 Abs() => new(MathF.Abs(X), MathF.Abs(Y));
    public readonly float Angle() => MathF.Atan2(Y, X);
    public static Vector2 FromAngle(float angle) => new(MathF.Cos(angle), MathF.Sin(angle));
    public readonly Vector2 Clamp(Vector2 min, Vector2 max) => new(Mathf.Clamp(X, min.X, max.X), Mathf.Clamp(Y, min.Y, max.Y));
    public readonly float DistanceSquaredTo(Vector2 to) => (to - this).LengthSquared();
    public readonly float DistanceTo(Vector2 to) => (to - this).Length();
    public readonly float Length() => MathF.Sqrt(X * X + Y * Y);
    public readonly float LengthSquared() => X * X + Y * Y;
    public readonly Vector2 Max(Vector2 with) => new(MathF.Max(X, with.X), MathF.Max(Y, with.Y));
    public readonly Vector2 Normalized()
    {
        float l = LengthSquared();
        return l == 0 ? Zero : this / MathF.Sqrt(l);
    }

    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2 operator -(Vector2 v) => new(-v.X, -v.Y);
    public static Vector2 operator *(Vector2 a, Vector2 b) => new(a.X * b.X, a.Y * b.Y);
    public static Vector2 operator *(Vector2 v, float s) => new(v.X * s, v.Y * s);
    public static Vector2 operator /(Vector2 a, Vector2 b) => new(a.X / b.X, a.Y / b.Y);
    public static Vector2 operator /(Vector2 v, float s) => new(v.X / s, v.Y / s);
    public static bool operator ==(Vector2 a, Vector2 b) => a.Equals(b);
    public static bool operator !=(Vector2 a, Vector2 b) => !a.Equals(b);

    public readonly bool Equals(Vector2 o) => X == o.X && Y == o.Y;
    public override readonly bool Equals(object obj) => obj is Vector2 o && Equals(o);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => ToString(null);
    public readonly string ToString(string format) =>
        $"({X.ToString(format, CultureInfo.InvariantCulture)}, {Y.ToString(format, CultureInfo.InvariantCulture)})";
}

public struct Vector2I : IEquatable<Vector2I>
{
    public int X;
    public int Y;

    public Vector2I(int x, int y) { X = x; Y = y; }

    public static Vector2I operator +(Vector2I a, Vector2I b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2I operator -(Vector2I a, Vector2I b) => new(a.X - b.X, a.Y - b.Y);
    public static bool operator ==(Vector2I a, Vector2I b) => a.Equals(b);
    public static bool operator !=(Vector2I a, Vector2I b) => !a.Equals(b);

    public readonly bool Equals(Vector2I o) => X == o.X && Y == o.Y;
    public override readonly bool Equals(object obj) => obj is Vector2I o && Equals(o);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => $"({X}, {Y})";
}

public struct Vector3 : IEquatable<Vector3>
{
    public float X;
    public float Y;
    public float Z;

    public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

    public static Vector3 Zero => new(0, 0, 0);
    public static Vector3 One => new(1, 1, 1);
    public static Vector3 Up => new(0, 1, 0);
    public static Vector3 Down => new(0, -1, 0);
    public static Vector3 Left => new(-1, 0, 0);
    public static Vector3 Right => new(1, 0, 0);
    public static Vector3 Forward => new(0, 0, -1);
    public static Vector3 Back => new(0, 0, 1);

    public float this[int index]
    {
        readonly get => index switch { 0 => X, 1 => Y, 2 => Z, _ => throw new ArgumentOutOfRangeException(nameof(index)) };
        set { switch (index) { case 0: X = value; break; case 1: Y = value; break; case 2: Z = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
    }

    public readonly float AngleTo(Vector3 to) => MathF.Atan2(Cross(to).Length(), Dot(to));
    public readonly Vector3 Cross(Vector3 with) => new(Y * with.Z - Z * with.Y, Z * with.X - X * with.Z, X * with.Y - Y * with.X);
    public readonly Vector3 DirectionTo(Vector3 to) => (to - this).Normalized();
    public readonly float DistanceSquaredTo(Vector3 to) => (to - this).LengthSquared();
    public readonly float DistanceTo(Vector3 to) => (to - this).Length();
    public readonly float Dot(Vector3 with) => X * with.X + Y * with.Y + Z * with.Z;
    public readonly bool IsEqualApprox(Vector3 other) =>
        Mathf.IsEqualApprox(X, other.X) && Mathf.IsEqualApprox(Y, other.Y) && Mathf.IsEqualApprox(Z, other.Z);
    public readonly float Length() => MathF.Sqrt(X * X + Y * Y + Z * Z);
    public readonly float LengthSquared() => X * X + Y * Y + Z * Z;
    public readonly Vector3 Lerp(Vector3 to, float weight) =>
        new(Mathf.Lerp(X, to.X, weight), Mathf.Lerp(Y, to.Y, weight), Mathf.Lerp(Z, to.Z, weight));
    public readonly Vector3 LimitLength(float length = 1)
    {
        float l = Length();
        return l > 0 && length < l ? this / l * length : this;
    }
    public readonly Vector3 MoveToward(Vector3 to, float delta)
    {
        Vector3 d = to - this;
        float l = d.Length();
        return l <= delta || l < Mathf.Epsilon ? to : this + d / l * delta;
    }
    public readonly Vector3 Normalized()
    {
        float l = LengthSquared();
        return l == 0 ? Zero : this / MathF.Sqrt(l);
    }
    /// <summary>
    /// This stub accepts a non-normalized axis and returns a scaled, skewed result. Godot's
    /// Vector3.Rotated throws for such an axis.
    /// </summary>
    public readonly Vector3 Rotated(Vector3 axis, float angle) => new Basis(axis, angle) * this;
    public readonly Vector3 Slide(Vector3 normal) => this - normal * Dot(normal);

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3 operator -(Vector3 v) => new(-v.X, -v.Y, -v.Z);
    public static Vector3 operator *(Vector3 v, float s) => new(v.X * s, v.Y * s, v.Z * s);
    public static Vector3 operator /(Vector3 a, Vector3 b) => new(a.X / b.X, a.Y / b.Y, a.Z / b.Z);
    public static Vector3 operator /(Vector3 v, float s) => new(v.X / s, v.Y / s, v.Z / s);
    public static bool operator ==(Vector3 a, Vector3 b) => a.Equals(b);
    public static bool operator !=(Vector3 a, Vector3 b) => !a.Equals(b);

    public readonly bool Equals(Vector3 o) => X == o.X && Y == o.Y && Z == o.Z;
    public override readonly bool Equals(object obj) => obj is Vector3 o && Equals(o);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override readonly string ToString() => ToString(null);
    public readonly string ToString(string format) =>
        $"({X.ToString(format, CultureInfo.InvariantCulture)}, {Y.ToString(format, CultureInfo.InvariantCulture)}, {Z.ToString(format, CultureInfo.InvariantCulture)})";
}

public struct Vector3I : IEquatable<Vector3I>
{
    public int X;
    public int Y;
    public int Z;

    public Vector3I(int x, int y, int z) { X = x; Y = y; Z = z; }

    public readonly float DistanceTo(Vector3I to) => ((Vector3)(to - this)).Length();

    public static Vector3I operator -(Vector3I a, Vector3I b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static implicit operator Vector3(Vector3I v) => new(v.X, v.Y, v.Z);

    public readonly bool Equals(Vector3I o) => X == o.X && Y == o.Y && Z == o.Z;
    public override readonly bool Equals(object obj) => obj is Vector3I o && Equals(o);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override readonly string ToString() => $"({X}, {Y}, {Z})";
}

public struct Vector4 : IEquatable<Vector4>
{
    public float X;
    public float Y;
    public float Z;
    public float W;

    public Vector4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }

    public static Vector4 Zero => new(0, 0, 0, 0);

    public static bool operator ==(Vector4 a, Vector4 b) => a.Equals(b);
    public static bool operator !=(Vector4 a, Vector4 b) => !a.Equals(b);

    public readonly bool Equals(Vector4 o) => X == o.X && Y == o.Y && Z == o.Z && W == o.W;
    public override readonly bool Equals(object obj) => obj is Vector4 o && Equals(o);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z, W);
    public override readonly string ToString() =>
        $"({X.ToString(CultureInfo.InvariantCulture)}, {Y.ToString(CultureInfo.InvariantCulture)}, {Z.ToString(CultureInfo.InvariantCulture)}, {W.ToString(CultureInfo.InvariantCulture)})";
}
