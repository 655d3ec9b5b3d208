// Stand-in for the Godot engine, written from the game's callers: script attributes and small enums.
using System;

namespace Godot;

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public sealed class ExportAttribute : Attribute
{
    public PropertyHint Hint { get; }
    public string HintString { get; }
    public ExportAttribute(PropertyHint hint = PropertyHint.None, string hintString = "") { Hint = hint; HintString = hintString; }
}

[AttributeUsage(AttributeTargets.Delegate)]
public sealed class SignalAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Class)]
public sealed class GlobalClassAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Class)]
public sealed class ToolAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class ScriptPathAttribute : Attribute
{
    public string Path { get; }
    public ScriptPathAttribute(string path) { Path = path; }
}

/// <summary>
/// Only the hints the game uses are named, with Godot's numbers. Godot's PropertyHint, like its
/// Error below, has many more values.
/// </summary>
public enum PropertyHint
{
    None = 0, Range = 1, File = 13, MultilineText = 18
}

public enum Error
{
    Ok = 0, Failed = 1, Unavailable = 2, FileNotFound = 7, FileBadPath = 9, FileCantOpen = 12, FileCantWrite = 13,
    CantOpen = 19, CantCreate = 20, ParseError = 43
}
