// Stand-in for the Godot engine, written from the game's callers: reads and writes Godot's text value syntax
// (project.godot, ConfigFile, .tres).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Godot;

internal sealed class VariantText
{
    /// <summary>ExtResource("id") / SubResource("id") as written in a .tres.</summary>
    internal sealed record ResourceRef(bool External, string Id);

    private readonly string _s;
    private int _i;
    private VariantText(string s) { _s = s; }

    /// <summary>Parses a value that may span lines; returns where it ended.</summary>
    internal static object Parse(string text, ref int pos)
    {
        var p = new VariantText(text) { _i = pos };
        var v = p.Value();
        pos = p._i;
        return v;
    }

    private void Ws() { while (_i < _s.Length && char.IsWhiteSpace(_s[_i])) _i++; }
    private char Peek() { Ws(); return _i < _s.Length ? _s[_i] : '\0'; }
    private void Expect(char c) { if (Peek() != c) throw new FormatException($"Expected '{c}' at {_i} in: {_s}"); _i++; }

    private object Value()
    {
        char c = Peek();
        if (c == '"') return Str();
        if (c == '&') { _i++; return new StringName(Str()); }
        if (c == '^') { _i++; return new NodePath(Str()); }
        if (c == '[') return List();
        if (c == '{') return Dict();
        if (c == '-' || c == '+' || c == '.' || char.IsDigit(c)) return Number();
        var word = Word();
        switch (word)
        {
            case "true": return true;
            case "false": return false;
            case "null": case "nil": return null;
            // Only positive infinity is a keyword here; inf_neg, which Godot writes for negative
            // infinity, goes on to the constructor path and throws a FormatException.
            case "inf": return double.PositiveInfinity;
            case "nan": return double.NaN;
        }
        // The element type is read and dropped, so the result is an untyped array where Godot's
        // parser builds a typed one.
        if (word == "Array" && Peek() == '[') { _i++; Word(); Expect(']'); } // Array[NodePath]([...]): typed array
        Expect('(');
        object result = Constructor(word);
        Expect(')');
        return result;
    }

    private string Word()
    {
        int start = _i;
        while (_i < _s.Length && (char.IsLetterOrDigit(_s[_i]) || _s[_i] == '_')) _i++;
        if (start == _i) throw new FormatException($"Unexpected '{(_i < _s.Length ? _s[_i] : ' ')}' at {_i} in: {_s}");
        return _s[start.._i];
    }

    private string Str()
    {
        Expect('"');
        var sb = new StringBuilder();
        while (_s[_i] != '"')
        {
            char c = _s[_i++];
            if (c == '\\')
            {
                char e = _s[_i++];
                sb.Append(e switch { 'n' => '\n', 't' => '\t', 'r' => '\r', _ => e });
            }
            else sb.Append(c);
        }
        _i++;
        return sb.ToString();
    }

    private object Number()
    {
        Ws();
        int start = _i;
        while (_i < _s.Length && ("+-.eE".IndexOf(_s[_i]) >= 0 || char.IsDigit(_s[_i]))) _i++;
        var t = _s[start.._i];
        if (t.IndexOfAny(new[] { '.', 'e', 'E' }) < 0 && long.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l)) return l;
        return double.Parse(t, CultureInfo.InvariantCulture);
    }

    private Collections.Array List()
    {
        Expect('[');
        var a = new Collections.Array();
        while (Peek() != ']')
        {
            a.AddObject(Value());
            if (Peek() == ',') _i++;
        }
        _i++;
        return a;
    }

    private Collections.Dictionary Dict()
    {
        Expect('{');
        var d = new Collections.Dictionary();
        while (Peek() != '}')
        {
            var k = Value();
            Expect(':');
            d[Variant.CreateFrom(k)] = Variant.CreateFrom(Value());
            if (Peek() == ',') _i++;
        }
        _i++;
        return d;
    }

    private List<object> Args()
    {
        var list = new List<object>();
        while (Peek() != ')')
        {
            list.Add(Value());
            if (Peek() == ',') _i++;
        }
        return list;
    }

    private object Constructor(string name)
    {
        if (name == "Object") return ObjectValue();
        if (name == "Array") return List();
        var args = Args();
        switch (name)
        {
            case "ExtResource": return new ResourceRef(true, args[0].ToString());
            case "SubResource": return new ResourceRef(false, args[0].ToString());
            case "NodePath": return new NodePath((string)args[0]);
            case "StringName": return new StringName((string)args[0]);
            case "PackedStringArray": return args.Select(a => (string)a).ToArray();
            case "PackedInt32Array": return args.Select(Convert.ToInt32).ToArray();
            case "PackedInt64Array": return args.Select(Convert.ToInt64).ToArray();
            case "PackedFloat32Array": return args.Select(a => Convert.ToSingle(a, CultureInfo.InvariantCulture)).ToArray();
            case "PackedFloat64Array": return args.Select(a => Convert.ToDouble(a, CultureInfo.InvariantCulture)).ToArray();
            case "PackedByteArray": return args.Select(Convert.ToByte).ToArray();
        }
        if (name.StartsWith("Packed") && name.EndsWith("Array"))
            return Grouped(name["Packed".Length..^"Array".Length], args);
        return Construct(name, args);
    }

    /// <summary>PackedVector3Array(1, 2, 3, 4, 5, 6) -> Vector3[2].</summary>
    private static object Grouped(string elementName, List<object> args)
    {
        var type = MathType(elementName);
        int n = type.GetConstructors().Where(c => c.GetParameters().All(p => p.ParameterType == typeof(float))).Max(c => c.GetParameters().Length);
        if (elementName == "Color") n = 4;
        var arr = Array.CreateInstance(type, args.Count / n);
        for (int i = 0; i < arr.Length; i++) arr.SetValue(Construct(elementName, args.Skip(i * n).Take(n).ToList()), i);
        return arr;
    }

    private static Type MathType(string name)
    {
        if (name.EndsWith("i")) name = name[..^1] + "I"; // Vector2i -> Vector2I
        if (name == "AABB") name = "Aabb";
        return typeof(GodotObject).Assembly.GetType("Godot." + name) ?? throw new FormatException("Unknown value type " + name);
    }

    /// <summary>Vector3(1, 2, 3), Color(1, 0, 0, 1), Transform3D(12 numbers)... through the struct's flat constructor.</summary>
    private static object Construct(string name, List<object> args)
    {
        var type = MathType(name);
        var ctor = type.GetConstructors().FirstOrDefault(c => c.GetParameters().Length == args.Count
            && c.GetParameters().All(p => p.ParameterType == typeof(float) || p.ParameterType == typeof(int) || p.ParameterType == typeof(double)));
        if (ctor == null) throw new FormatException($"No constructor {name} with {args.Count} numbers");
        return ctor.Invoke(ctor.GetParameters().Select((p, i) => Convert.ChangeType(args[i], p.ParameterType, CultureInfo.InvariantCulture)).ToArray());
    }

    /// <summary>Object(InputEventKey,"keycode":65,...) -> an instance with those properties set.</summary>
    private object ObjectValue()
    {
        var className = Word();
        var type = typeof(GodotObject).Assembly.GetType("Godot." + className);
        var obj = type == null ? null : (GodotObject)Activator.CreateInstance(type);
        while (Peek() == ',')
        {
            _i++;
            if (Peek() == ')') break;
            var key = Str();
            Expect(':');
            var value = Value();
            if (obj != null && NameResolver.FindMember(type, key) != null)
            {
                try { obj.Set(key, Variant.CreateFrom(value)); } catch (Exception) { /* a value the stand-in does not model */ }
            }
        }
        return obj;
    }

    // ---- writing (ConfigFile) ----
    internal static string Write(object value) => value switch
    {
        null => "null",
        Variant v => Write(v.Obj),
        bool b => b ? "true" : "false",
        string s => Quote(s),
        StringName sn => "&" + Quote(sn.ToString()),
        NodePath np => "NodePath(" + Quote(np.ToString()) + ")",
        float f => Float(f),
        double d => Float(d),
        Enum e => Convert.ToInt64(e).ToString(CultureInfo.InvariantCulture),
        IConvertible c when value.GetType().IsPrimitive => c.ToString(CultureInfo.InvariantCulture),
        string[] sa => "PackedStringArray(" + string.Join(", ", sa.Select(Quote)) + ")",
        Collections.Dictionary d => "{\n" + string.Join(",\n", d.Select(p => Write(p.Key) + ": " + Write(p.Value))) + "\n}",
        System.Collections.IEnumerable list => "[" + string.Join(", ", list.Cast<object>().Select(Write)) + "]",
        _ => StructText(value),
    };

    private static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"";

    private static string Float(double d)
    {
        var t = d.ToString("R", CultureInfo.InvariantCulture);
        // Infinities and NaN come out as .NET's Infinity, -Infinity and NaN rather than Godot's
        // inf, inf_neg and nan, and Parse does not accept those words.
        return t.Contains('.') || t.Contains('E') || t.Contains("Infinity") || t.Contains("NaN") ? t : t + ".0";
    }

    private static string StructText(object value)
    {
        var fields = value.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
        var name = value.GetType().Name;
        if (name.EndsWith("I")) name = name[..^1] + "i";
        return name + "(" + string.Join(", ", fields.Select(f => f.GetValue(value) is float x ? Float(x) : Convert.ToString(f.GetValue(value), CultureInfo.InvariantCulture))) + ")";
    }
}
