// Stand-in for the Godot engine, written from the game's callers: Variant is a plain box around a managed value.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Godot;

public readonly partial struct Variant : IEquatable<Variant>
{
    private readonly object _obj;
    private Variant(object obj) { _obj = obj; }

    /// <summary>The boxed managed value (stand-in only).</summary>
    public object Obj => _obj;

    internal static Variant CreateFrom(object from) => from is Variant v ? v : new Variant(from);

    public T As<T>() => (T)ConvertTo(_obj, typeof(T));
    public bool Equals(Variant other) => Equals(_obj, other._obj) || (IsNumber(_obj) && IsNumber(other._obj) && Convert.ToDouble(_obj) == Convert.ToDouble(other._obj));
    public override bool Equals(object obj) => obj is Variant v && Equals(v);
    public override int GetHashCode() => _obj == null ? 0 : IsNumber(_obj) ? Convert.ToDouble(_obj).GetHashCode() : _obj.GetHashCode();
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

    public int AsInt32() => As<int>();
    public float AsSingle() => As<float>();
    public string AsString() => As<string>();
    public GodotObject AsGodotObject() => _obj as GodotObject;
    public Collections.Array AsGodotArray() => As<Collections.Array>();

    public static implicit operator Variant(bool from) => new(from);
    public static implicit operator Variant(int from) => new((long)from);
    public static implicit operator Variant(float from) => new((double)from);
    public static implicit operator Variant(double from) => new(from);
    public static implicit operator Variant(string from) => new(from);
    public static implicit operator Variant(GodotObject from) => new(from);

    public static explicit operator bool(Variant from) => from.As<bool>();
    public static explicit operator int(Variant from) => from.As<int>();
    public static explicit operator double(Variant from) => from.As<double>();
    public static explicit operator string(Variant from) => from.As<string>();

    // Math structs (Vector2..Color) come from the math part; this hook stays null until it exists.
    static partial void ConvertMathTo(object value, System.Type type, ref object result);
    private static object ConvertMath(object value, System.Type type) { object r = null; ConvertMathTo(value, type, ref r); return r; }
}
