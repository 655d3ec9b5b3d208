// Stand-in for the Godot engine, written from the game's callers: StringName, NodePath, Rid.
using System;
using System.Collections.Generic;

namespace Godot;

public sealed class StringName : IEquatable<StringName>
{
    private readonly string _value;
    public StringName() { _value = ""; }
    public StringName(string name) { _value = name ?? ""; }
    public bool IsEmpty => _value.Length == 0;
    public static implicit operator StringName(string from) => from == null ? null : new StringName(from);
    public static implicit operator string(StringName from) => from?._value;
    public override string ToString() => _value;
    public bool Equals(StringName other) => other is not null && other._value == _value;
    public override bool Equals(object obj) => obj is StringName s ? Equals(s) : obj is string t && t == _value;
    public override int GetHashCode() => _value.GetHashCode();
    public static bool operator ==(StringName a, StringName b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(StringName a, StringName b) => !(a == b);
    public static bool operator ==(StringName a, string b) => a is null ? b is null : a._value == b;
    public static bool operator !=(StringName a, string b) => !(a == b);
    public static bool operator ==(string a, StringName b) => b == a;
    public static bool operator !=(string a, StringName b) => !(b == a);
}

/// <summary>
/// No conversion from NodePath back to string is defined here, though Godot's NodePath converts to
/// string implicitly.
/// </summary>
public sealed class NodePath : IEquatable<NodePath>
{
    private readonly string _path;
    public NodePath() { _path = ""; }
    public NodePath(string path) { _path = path ?? ""; }
    public bool IsEmpty => _path.Length == 0;
    public static implicit operator NodePath(string from) => from == null ? null : new NodePath(from);
    public override string ToString() => _path;
    public bool Equals(NodePath other) => other is not null && other._path == _path;
    public override bool Equals(object obj) => obj is NodePath p && Equals(p);
    public override int GetHashCode() => _path.GetHashCode();
    public static bool operator ==(NodePath a, NodePath b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(NodePath a, NodePath b) => !(a == b);

    // "a/b:c:d" -> names ["a","b"], sub-names ["c","d"].
    internal string NamesPart => _path.Contains(':') ? _path[.._path.IndexOf(':')] : _path;
}

public readonly struct Rid : IEquatable<Rid>
{
    private static ulong _next;
    public ulong Id { get; }
    public Rid(ulong id) { Id = id; }
    internal static Rid Create() => new Rid(++_next);
    public bool IsValid => Id != 0;
    public bool Equals(Rid other) => other.Id == Id;
    public override bool Equals(object obj) => obj is Rid r && Equals(r);
    public override int GetHashCode() => Id.GetHashCode();
    public static bool operator ==(Rid a, Rid b) => a.Id == b.Id;
    public static bool operator !=(Rid a, Rid b) => a.Id != b.Id;
    public override string ToString() => $"RID({Id})";
}
