// Stand-in for the Godot engine, written from the game's callers: Variant conversions for the math structs.

namespace Godot;

public readonly partial struct Variant
{
    public static implicit operator Variant(Vector2 from) => new(from);
    public static explicit operator Vector2(Variant from) => from.As<Vector2>();
    public Vector2 AsVector2() => As<Vector2>();
    public static implicit operator Variant(Vector2I from) => new(from);
    public static explicit operator Vector2I(Variant from) => from.As<Vector2I>();
    public Vector2I AsVector2I() => As<Vector2I>();
    public static implicit operator Variant(Vector3 from) => new(from);
    public static explicit operator Vector3(Variant from) => from.As<Vector3>();
    public Vector3 AsVector3() => As<Vector3>();
    public static implicit operator Variant(Vector3I from) => new(from);
    public static explicit operator Vector3I(Variant from) => from.As<Vector3I>();
    public Vector3I AsVector3I() => As<Vector3I>();
    public static implicit operator Variant(Vector4 from) => new(from);
    public static explicit operator Vector4(Variant from) => from.As<Vector4>();
    public Vector4 AsVector4() => As<Vector4>();
    public static implicit operator Variant(Rect2 from) => new(from);
    public static explicit operator Rect2(Variant from) => from.As<Rect2>();
    public Rect2 AsRect2() => As<Rect2>();
    public static implicit operator Variant(Rect2I from) => new(from);
    public static explicit operator Rect2I(Variant from) => from.As<Rect2I>();
    public Rect2I AsRect2I() => As<Rect2I>();
    public static implicit operator Variant(Aabb from) => new(from);
    public static explicit operator Aabb(Variant from) => from.As<Aabb>();
    public Aabb AsAabb() => As<Aabb>();
    public static implicit operator Variant(Basis from) => new(from);
    public static explicit operator Basis(Variant from) => from.As<Basis>();
    public Basis AsBasis() => As<Basis>();
    public static implicit operator Variant(Quaternion from) => new(from);
    public static explicit operator Quaternion(Variant from) => from.As<Quaternion>();
    public Quaternion AsQuaternion() => As<Quaternion>();
    public static implicit operator Variant(Transform2D from) => new(from);
    public static explicit operator Transform2D(Variant from) => from.As<Transform2D>();
    public Transform2D AsTransform2D() => As<Transform2D>();
    public static implicit operator Variant(Transform3D from) => new(from);
    public static explicit operator Transform3D(Variant from) => from.As<Transform3D>();
    public Transform3D AsTransform3D() => As<Transform3D>();
    public static implicit operator Variant(Color from) => new(from);
    public static explicit operator Color(Variant from) => from.As<Color>();
    public Color AsColor() => As<Color>();
    public static implicit operator Variant(Vector2[] from) => new(from);
    public static explicit operator Vector2[](Variant from) => from.As<Vector2[]>();
    public Vector2[] AsVector2Array() => As<Vector2[]>();
    public static implicit operator Variant(Vector3[] from) => new(from);
    public static explicit operator Vector3[](Variant from) => from.As<Vector3[]>();
    public Vector3[] AsVector3Array() => As<Vector3[]>();
    public static implicit operator Variant(Color[] from) => new(from);
    public static explicit operator Color[](Variant from) => from.As<Color[]>();
    public Color[] AsColorArray() => As<Color[]>();
    public static implicit operator Variant(Vector4[] from) => new(from);
    public static explicit operator Vector4[](Variant from) => from.As<Vector4[]>();
    public Vector4[] AsVector4Array() => As<Vector4[]>();

    static partial void MathTypeOf(object value, ref Type type) => type = value switch
    {
        Vector2 => Type.Vector2,
        Vector2I => Type.Vector2I,
        Vector3 => Type.Vector3,
        Vector3I => Type.Vector3I,
        Vector4 => Type.Vector4,
        Rect2 => Type.Rect2,
        Rect2I => Type.Rect2I,
        Aabb => Type.Aabb,
        Basis => Type.Basis,
        Quaternion => Type.Quaternion,
        Transform2D => Type.Transform2D,
        Transform3D => Type.Transform3D,
        Color => Type.Color,
        Vector2[] => Type.PackedVector2Array,
        Vector3[] => Type.PackedVector3Array,
        Color[] => Type.PackedColorArray,
        Vector4[] => Type.PackedVector4Array,
        _ => type,
    };

    // Godot converts between the float and int vector kinds.
    static partial void ConvertMathTo(object value, System.Type type, ref object result)
    {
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
