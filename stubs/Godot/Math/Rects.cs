// Stand-in for the Godot engine: written from the game's callers (src/), not from GodotSharp.
using System;

namespace Godot;

public struct Rect2 : IEquatable<Rect2>
{
    public Vector2 Position { readonly get; set; }
    public Vector2 Size { readonly get; set; }
    public Vector2 End { readonly get => Position + Size; set => Size = value - Position; }

    public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }
    public Rect2(float x, float y, float width, float height) : this(new Vector2(x, y), new Vector2(width, height)) { }

    public readonly Vector2 GetCenter() => Position + Size * 0.5f;
    public readonly Rect2 Grow(float by) => new(Position - new Vector2(by, by), Size + new Vector2(by, by) * 2f);
    public readonly bool HasPoint(Vector2 point) =>
        point.X >= Position.X && point.Y >= Position.Y && point.X < End.X && point.Y < End.Y;
    public readonly bool Encloses(Rect2 b) =>
        b.Position.X >= Position.X && b.Position.Y >= Position.Y && b.End.X <= End.X && b.End.Y <= End.Y;
    public readonly bool Intersects(Rect2 b, bool includeBorders = false)
    {
        if (includeBorders)
            return !(Position.X > b.End.X || End.X < b.Position.X || Position.Y > b.End.Y || End.Y < b.Position.Y);
        return !(Position.X >= b.End.X || End.X <= b.Position.X || Position.Y >= b.End.Y || End.Y <= b.Position.Y);
    }
    public readonly Rect2 Intersection(Rect2 b)
    {
        if (!Intersects(b)) return new Rect2();
        var pos = new Vector2(MathF.Max(Position.X, b.Position.X), MathF.Max(Position.Y, b.Position.Y));
        var end = new Vector2(MathF.Min(End.X, b.End.X), MathF.Min(End.Y, b.End.Y));
        return new Rect2(pos, end - pos);
    }

    public readonly bool Equals(Rect2 o) => Position == o.Position && Size == o.Size;
    public override readonly bool Equals(object obj) => obj is Rect2 o && Equals(o);
    public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
    public override readonly string ToString() => $"{Position}, {Size}";
}

public struct Rect2I : IEquatable<Rect2I>
{
    public Vector2I Position { readonly get; set; }
    public Vector2I Size { readonly get; set; }
    public Vector2I End { readonly get => Position + Size; set => Size = value - Position; }

    public Rect2I(Vector2I position, Vector2I size) { Position = position; Size = size; }
    public Rect2I(int x, int y, int width, int height) : this(new Vector2I(x, y), new Vector2I(width, height)) { }

    public readonly bool Equals(Rect2I o) => Position == o.Position && Size == o.Size;
    public override readonly bool Equals(object obj) => obj is Rect2I o && Equals(o);
    public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
    public override readonly string ToString() => $"{Position}, {Size}";
}

public struct Aabb : IEquatable<Aabb>
{
    public Vector3 Position { readonly get; set; }
    public Vector3 Size { readonly get; set; }

    public Aabb(Vector3 position, Vector3 size) { Position = position; Size = size; }
    public Aabb(float x, float y, float z, float width, float height, float depth)
        : this(new Vector3(x, y, z), new Vector3(width, height, depth)) { }

    // Corner idx (0..7): bit 2 picks the far x, bit 1 the far y, bit 0 the far z.
    public readonly Vector3 GetEndpoint(int idx) => Position + new Vector3(
        (idx & 4) != 0 ? Size.X : 0, (idx & 2) != 0 ? Size.Y : 0, (idx & 1) != 0 ? Size.Z : 0);

    public readonly bool Equals(Aabb o) => Position == o.Position && Size == o.Size;
    public override readonly bool Equals(object obj) => obj is Aabb o && Equals(o);
    public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
    public override readonly string ToString() => $"{Position}, {Size}";
}
