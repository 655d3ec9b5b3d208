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

public enum PropertyHint
{
    None = 0, Range = 1, Enum = 2, EnumSuggestion = 3, ExpEasing = 4, Link = 5, Flags = 6, Layers2DRender = 7,
    Layers2DPhysics = 8, Layers2DNavigation = 9, Layers3DRender = 10, Layers3DPhysics = 11, Layers3DNavigation = 12,
    LayersAvoidance = 37, File = 13, Dir = 14, GlobalFile = 15, GlobalDir = 16, ResourceType = 17, MultilineText = 18,
    Expression = 19, PlaceholderText = 20, ColorNoAlpha = 21, ObjectId = 22, TypeString = 23, NodePathToEditedNode = 24,
    ObjectTooBig = 25, NodePathValidTypes = 26, SaveFile = 27, GlobalSaveFile = 28, IntIsObjectid = 29, IntIsPointer = 30,
    ArrayType = 31, DictionaryType = 38, LocaleId = 32, LocalizableString = 33, NodeType = 34, HideQuaternionEdit = 35,
    Password = 36, ToolButton = 39, Oneshot = 40, Max = 42
}

public enum Error
{
    Ok = 0, Failed = 1, Unavailable = 2, Unconfigured = 3, Unauthorized = 4, ParameterRangeError = 5, OutOfMemory = 6,
    FileNotFound = 7, FileBadDrive = 8, FileBadPath = 9, FileNoPermission = 10, FileAlreadyInUse = 11, FileCantOpen = 12,
    FileCantWrite = 13, FileCantRead = 14, FileUnrecognized = 15, FileCorrupt = 16, FileMissingDependencies = 17,
    FileEof = 18, CantOpen = 19, CantCreate = 20, QueryFailed = 21, AlreadyInUse = 22, Locked = 23, Timeout = 24,
    CantConnect = 25, CantResolve = 26, ConnectionError = 27, CantAcquireResource = 28, CantFork = 29, InvalidData = 30,
    InvalidParameter = 31, AlreadyExists = 32, DoesNotExist = 33, DatabaseCantRead = 34, DatabaseCantWrite = 35,
    CompilationFailed = 36, MethodNotFound = 37, LinkFailed = 38, ScriptFailed = 39, CyclicLink = 40,
    InvalidDeclaration = 41, DuplicateSymbol = 42, ParseError = 43, Busy = 44, Skip = 45, Help = 46, Bug = 47,
    PrinterOnFire = 48
}
