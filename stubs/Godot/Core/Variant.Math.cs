// Stand-in for the Godot engine, written from the game's callers: Variant conversions for the math structs.

namespace Godot;

public readonly partial struct Variant
{
    public static implicit operator Variant(Vector2 from) => new(from);
    public static implicit operator Variant(Vector3 from) => new(from);
    public static explicit operator Vector3(Variant from) => from.As<Vector3>();
    public Vector3 AsVector3() => As<Vector3>();
    public static implicit operator Variant(Vector4 from) => new(from);
    public Vector4 AsVector4() => As<Vector4>();
    public static implicit operator Variant(Rect2 from) => new(from);
    public static implicit operator Variant(Color from) => new(from);
    public static implicit operator Variant(Vector2[] from) => new(from);
    public static implicit operator Variant(Vector3[] from) => new(from);
    public Color[] AsColorArray() => As<Color[]>();

    // Godot converts between the float and int vector kinds.
    static partial void ConvertMathTo(object value, System.Type type, ref object result)
    {
        // Only these vector pairs convert. Godot also converts Rect2 and Vector4 to their int
        // kinds and back, which leave result null here.
        result = (value, type) switch
        {
            (Vector2I v, var t) when t == typeof(Vector2) => new Vector2(v.X, v.Y),
            (Vector2 v, var t) when t == typeof(Vector2I) => new Vector2I((int)v.X, (int)v.Y),
            (Vector3I v, var t) when t == typeof(Vector3) => new Vector3(v.X, v.Y, v.Z),
            (Vector3 v, var t) when t == typeof(Vector3I) => new Vector3I((int)v.X, (int)v.Y, (int)v.Z),
            _ => null,
        };
    }
}
