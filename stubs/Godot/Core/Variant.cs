// Stand-in for the Godot engine, written from the game's callers: Variant is a plain box around a managed value.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Godot;

public readonly partial struct Variant : IEquatable<Variant>
{
    public enum Type
    {
        Nil = 0, Bool = 1, Int = 2, Float = 3, String = 4, Vector2 = 5, Vector2I = 6, Rect2 = 7, Rect2I = 8, Vector3 = 9,
        Vector3I = 10, Transform2D = 11, Vector4 = 12, Vector4I = 13, Plane = 14, Quaternion = 15, Aabb = 16, Basis = 17,
        Transform3D = 18, Projection = 19, Color = 20, StringName = 21, NodePath = 22, Rid = 23, Object = 24, Callable = 25,
        Signal = 26, Dictionary = 27, Array = 28, PackedByteArray = 29, PackedInt32Array = 30, PackedInt64Array = 31,
        PackedFloat32Array = 32, PackedFloat64Array = 33, PackedStringArray = 34, PackedVector2Array = 35,
        PackedVector3Array = 36, PackedColorArray = 37, PackedVector4Array = 38, Max = 39
    }

    private readonly object _obj;
    private Variant(object obj) { _obj = obj; }

    /// <summary>The boxed managed value (stand-in only).</summary>
    public object Obj => _obj;
    public Type VariantType => _obj switch
    {
        null => Type.Nil,
        bool => Type.Bool,
        long or int or uint or ulong or short or ushort or byte or sbyte or Enum => Type.Int,
        float or double => Type.Float,
        string => Type.String,
        StringName => Type.StringName,
        NodePath => Type.NodePath,
        Rid => Type.Rid,
        GodotObject => Type.Object,
        Callable => Type.Callable,
        Collections.Dictionary => Type.Dictionary,
        Collections.Array => Type.Array,
        string[] => Type.PackedStringArray,
        byte[] => Type.PackedByteArray,
        int[] => Type.PackedInt32Array,
        long[] => Type.PackedInt64Array,
        float[] => Type.PackedFloat32Array,
        double[] => Type.PackedFloat64Array,
        _ => MathType(_obj),
    };

    public static Variant From<T>(T from) => CreateFrom(from);
    internal static Variant CreateFrom(object from) => from is Variant v ? v : new Variant(from);

    public T As<T>() => (T)ConvertTo(_obj, typeof(T));
    public bool Equals(Variant other) => Equals(_obj, other._obj) || (IsNumber(_obj) && IsNumber(other._obj) && Convert.ToDouble(_obj) == Convert.ToDouble(other._obj));
    public override bool Equals(object obj) => obj is Variant v && Equals(v);
    public override int GetHashCode() => _obj == null ? 0 : IsNumber(_obj) ? Convert.ToDouble(_obj).GetHashCode() : _obj.GetHashCode();
    public static bool operator ==(Variant a, Variant b) => a.Equals(b);
    public static bool operator !=(Variant a, Variant b) => !a.Equals(b);
    private static bool IsNumber(object o) => o is long or int or double or float;
    public override string ToString() => _obj switch
    {
        null => "<null>",
        bool b => b ? "true" : "false",
        float f => f.ToString(CultureInfo.InvariantCulture),
        double d => d.ToString(CultureInfo.InvariantCulture),
        _ => _obj.ToString(),
    };

    /// <summary>Converts a managed value to a target type the way Godot's marshalling would (lenient numbers).</summary>
    internal static object ConvertTo(object value, System.Type type)
    {
        if (value is Variant v) value = v._obj;
        if (type == typeof(Variant)) return new Variant(value);
        if (type == typeof(object)) return value;
        if (value == null)
        {
            if (type == typeof(string)) return "";
            if (type == typeof(StringName)) return new StringName();
            if (type == typeof(NodePath)) return new NodePath();
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }
        if (type.IsInstanceOfType(value)) return value;
        var under = Nullable.GetUnderlyingType(type);
        if (under != null) return ConvertTo(value, under);
        if (type.IsEnum) return Enum.ToObject(type, Convert.ToInt64(value is Enum ? Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType())) : value, CultureInfo.InvariantCulture));
        if (type == typeof(string)) return value is bool b ? (b ? "true" : "false") : new Variant(value).ToString();
        if (type == typeof(StringName)) return new StringName(value.ToString());
        if (type == typeof(NodePath)) return new NodePath(value.ToString());
        if (type == typeof(bool))
            return value switch { string s => s.Length > 0 && s != "false", IConvertible c => c.ToDouble(CultureInfo.InvariantCulture) != 0, _ => true };
        if (type.IsPrimitive && value is IConvertible conv)
        {
            if (value is Enum) conv = (IConvertible)Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType()));
            if ((type == typeof(int) || type == typeof(long) || type == typeof(uint) || type == typeof(ulong)) && value is float or double)
                return Convert.ChangeType(Math.Truncate(conv.ToDouble(CultureInfo.InvariantCulture)), type, CultureInfo.InvariantCulture);
            return Convert.ChangeType(conv, type, CultureInfo.InvariantCulture);
        }
        if (type.IsArray && value is IEnumerable items)
        {
            var elem = type.GetElementType();
            var list = items.Cast<object>().Select(o => ConvertTo(o, elem)).ToList();
            var arr = System.Array.CreateInstance(elem, list.Count);
            for (int i = 0; i < list.Count; i++) arr.SetValue(list[i], i);
            return arr;
        }
        if (typeof(Collections.IGodotArray).IsAssignableFrom(type) && value is IEnumerable seq && value is not string)
        {
            var arr = (Collections.IGodotArray)Activator.CreateInstance(type);
            foreach (var o in seq) arr.AddObject(o is Variant iv ? iv._obj : o);
            return arr;
        }
        if (type == typeof(Collections.Dictionary) && value is Collections.IGodotDictionary gd)
            return gd.ToUntyped();
        if (typeof(Collections.IGodotDictionary).IsAssignableFrom(type) && value is Collections.IGodotDictionary src)
        {
            var dict = (Collections.IGodotDictionary)Activator.CreateInstance(type);
            foreach (var (k, val) in src.Pairs()) dict.SetObject(k, val);
            return dict;
        }
        var math = ConvertMath(value, type);
        if (math != null) return math;
        if (!type.IsValueType) return null; // object of another class: like Godot's As<T>, nothing
        throw new InvalidCastException($"Cannot convert {value.GetType().Name} to {type.Name}");
    }

    public bool AsBool() => As<bool>();
    public int AsInt32() => As<int>();
    public long AsInt64() => As<long>();
    public float AsSingle() => As<float>();
    public double AsDouble() => As<double>();
    public string AsString() => As<string>();
    public StringName AsStringName() => As<StringName>();
    public NodePath AsNodePath() => As<NodePath>();
    public GodotObject AsGodotObject() => _obj as GodotObject;
    public Rid AsRid() => As<Rid>();
    public string[] AsStringArray() => As<string[]>();
    public Collections.Dictionary AsGodotDictionary() => As<Collections.Dictionary>();
    public Collections.Array AsGodotArray() => As<Collections.Array>();
    public Callable AsCallable() => As<Callable>();

    public static implicit operator Variant(bool from) => new(from);
    public static implicit operator Variant(int from) => new((long)from);
    public static implicit operator Variant(long from) => new(from);
    public static implicit operator Variant(uint from) => new((long)from);
    public static implicit operator Variant(ulong from) => new((long)from);
    public static implicit operator Variant(short from) => new((long)from);
    public static implicit operator Variant(byte from) => new((long)from);
    public static implicit operator Variant(float from) => new((double)from);
    public static implicit operator Variant(double from) => new(from);
    public static implicit operator Variant(string from) => new(from);
    public static implicit operator Variant(StringName from) => new(from);
    public static implicit operator Variant(NodePath from) => new(from);
    public static implicit operator Variant(Rid from) => new(from);
    public static implicit operator Variant(GodotObject from) => new(from);
    public static implicit operator Variant(Callable from) => new(from);
    public static implicit operator Variant(Collections.Array from) => new(from);
    public static implicit operator Variant(Collections.Dictionary from) => new(from);
    public static implicit operator Variant(string[] from) => new(from);
    public static implicit operator Variant(byte[] from) => new(from);
    public static implicit operator Variant(int[] from) => new(from);
    public static implicit operator Variant(long[] from) => new(from);
    public static implicit operator Variant(float[] from) => new(from);
    public static implicit operator Variant(double[] from) => new(from);
    public static implicit operator Variant(Variant[] from) => new(new Collections.Array(from));

    public static explicit operator bool(Variant from) => from.As<bool>();
    public static explicit operator int(Variant from) => from.As<int>();
    public static explicit operator long(Variant from) => from.As<long>();
    public static explicit operator uint(Variant from) => from.As<uint>();
    public static explicit operator ulong(Variant from) => from.As<ulong>();
    public static explicit operator float(Variant from) => from.As<float>();
    public static explicit operator double(Variant from) => from.As<double>();
    public static explicit operator string(Variant from) => from.As<string>();
    public static explicit operator StringName(Variant from) => from.As<StringName>();
    public static explicit operator NodePath(Variant from) => from.As<NodePath>();
    public static explicit operator Rid(Variant from) => from.As<Rid>();
    public static explicit operator GodotObject(Variant from) => from.AsGodotObject();
    public static explicit operator Collections.Array(Variant from) => from.As<Collections.Array>();
    public static explicit operator Collections.Dictionary(Variant from) => from.As<Collections.Dictionary>();
    public static explicit operator string[](Variant from) => from.As<string[]>();
    public static explicit operator float[](Variant from) => from.As<float[]>();

    // Math structs (Vector2..Color) come from the math part; these hooks stay null until it exists.
    static partial void MathTypeOf(object value, ref Type type);
    static partial void ConvertMathTo(object value, System.Type type, ref object result);
    private static Type MathType(object value) { var t = Type.Object; MathTypeOf(value, ref t); return t; }
    private static object ConvertMath(object value, System.Type type) { object r = null; ConvertMathTo(value, type, ref r); return r; }
}
