// Stand-in for the Godot engine, written from the game's callers: res:// and user:// paths, ProjectSettings, OS,
// FileAccess, DirAccess, ConfigFile.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Godot;

/// <summary>Stand-in plumbing: an ini-style text file ([section] headers with attributes, key=value lines).</summary>
internal static class IniText
{
    internal sealed class Section
    {
        public string Name = "";
        public Dictionary<string, object> Attributes = new();
        public List<KeyValuePair<string, object>> Values = new();
    }

    internal static List<Section> Read(string text)
    {
        var sections = new List<Section> { new Section() };
        int i = 0;
        while (i < text.Length)
        {
            while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
            if (i >= text.Length) break;
            if (text[i] == ';' || text[i] == '#') { i = LineEnd(text, i); continue; }
            if (text[i] == '[')
            {
                int end = text.IndexOf(']', i, LineEnd(text, i) - i);
                if (end < 0) throw new FormatException("A section header without ']'.");
                var header = text[(i + 1)..end];
                i = end + 1;
                var section = new Section();
                var parts = header.Split(' ', 2);
                section.Name = parts[0];
                if (parts.Length > 1) ReadAttributes(parts[1], section.Attributes);
                sections.Add(section);
                continue;
            }
            int eq = text.IndexOf('=', i, LineEnd(text, i) - i);
            if (eq < 0) throw new FormatException("A key without '='.");
            var key = text[i..eq].Trim();
            int pos = eq + 1;
            object value;
            try { value = VariantText.Parse(text, ref pos); }
            catch (FormatException) { pos = LineEnd(text, eq); value = text[(eq + 1)..pos].Trim(); }
            sections[^1].Values.Add(new(key, value));
            i = pos;
        }
        return sections;
    }

    private static int LineEnd(string text, int i)
    {
        int n = text.IndexOf('\n', i);
        return n < 0 ? text.Length : n + 1;
    }

    private static void ReadAttributes(string text, Dictionary<string, object> into)
    {
        int i = 0;
        while (i < text.Length)
        {
            while (i < text.Length && text[i] == ' ') i++;
            int eq = text.IndexOf('=', i);
            if (eq < 0) break;
            var key = text[i..eq].Trim();
            int pos = eq + 1;
            into[key] = VariantText.Parse(text, ref pos);
            i = pos;
        }
    }
}

public static class ProjectSettings
{
    internal static string ResRoot = Directory.GetCurrentDirectory();
    internal static string UserRoot = Path.Combine(Path.GetTempPath(), "godot-user");
    private static readonly Dictionary<string, Variant> _settings = new();
    internal static IReadOnlyDictionary<string, Variant> All => _settings;

    internal static int ViewportWidth => GetSetting("display/window/size/viewport_width", 1152).AsInt32();
    internal static int ViewportHeight => GetSetting("display/window/size/viewport_height", 648).AsInt32();

    public static Variant GetSetting(string name, Variant defaultValue = default) =>
        _settings.TryGetValue(name, out var v) ? v : defaultValue;
    public static bool HasSetting(string name) => _settings.ContainsKey(name);

    public static string GlobalizePath(string path)
    {
        if (path.StartsWith("res://")) return Path.Combine(ResRoot, path["res://".Length..]);
        if (path.StartsWith("user://")) return Path.Combine(UserRoot, path["user://".Length..]);
        return path;
    }

    /// <summary>Stand-in: loads project.godot into the settings and the [input] section into InputMap.</summary>
    internal static void LoadProject(string file)
    {
        foreach (var section in IniText.Read(File.ReadAllText(file)))
            foreach (var (key, value) in section.Values)
            {
                var name = section.Name.Length == 0 ? key : section.Name + "/" + key;
                _settings[name] = Variant.CreateFrom(value);
                if (section.Name == "input" && value is Collections.Dictionary action)
                {
                    InputMap.AddAction(key, action.TryGetValue("deadzone", out var dz) ? dz.AsSingle() : 0.5f);
                    if (action.TryGetValue("events", out var events))
                        foreach (var e in events.AsGodotArray())
                            if (e.Obj is InputEvent ev) InputMap.ActionAddEvent(key, ev);
                }
            }
        if (HasSetting("physics/common/physics_ticks_per_second"))
            Engine.PhysicsTicksPerSecond = GetSetting("physics/common/physics_ticks_per_second").AsInt32();
    }

    internal static void Reset() => _settings.Clear();
}

public static class OS
{
    internal static string[] UserArgs = Array.Empty<string>();
    public static string[] GetCmdlineUserArgs() => UserArgs;
    public static string GetModelName() => "GenericDevice";
    /// <summary>
    /// The tag list is fixed whatever machine runs it; Godot answers from the platform and build it
    /// actually runs on.
    /// </summary>
    public static bool HasFeature(string tagName) => tagName is "pc" or "linux" or "x86_64" or "64" or "debug";
}

public class FileAccess : RefCounted
{
    public enum ModeFlags { Read = 1, Write = 2, ReadWrite = 3 }

    private static Error _openError;
    private readonly string _path;
    private readonly StringBuilder _pending;

    private FileAccess(string path, bool write) { _path = path; _pending = write ? new StringBuilder() : null; }

    public static FileAccess Open(string path, ModeFlags flags)
    {
        var full = ProjectSettings.GlobalizePath(path);
        bool write = flags != ModeFlags.Read;
        if (!write && !File.Exists(full)) { _openError = Error.FileNotFound; return null; }
        if (write && !Directory.Exists(Path.GetDirectoryName(full))) { _openError = Error.FileBadPath; return null; }
        _openError = Error.Ok;
        var f = new FileAccess(full, write);
        // ReadWrite keeps the old text and appends each store after it, while Godot's READ_WRITE
        // starts at position 0 and overwrites from there.
        if (flags == ModeFlags.ReadWrite) f._pending.Append(File.ReadAllText(full));
        return f;
    }

    public static Error GetOpenError() => _openError;
    public static bool FileExists(string path) => File.Exists(ProjectSettings.GlobalizePath(path));
    public static string GetFileAsString(string path)
    {
        var full = ProjectSettings.GlobalizePath(path);
        return File.Exists(full) ? File.ReadAllText(full) : "";
    }

    /// <summary>
    /// Every store rewrites the whole file from the buffered text, so with Write the file on disk
    /// is created or emptied only at the first store, Flush or dispose, not at Open as in Godot.
    /// </summary>
    public bool StoreString(string @string) { _pending?.Append(@string); Flush(); return _pending != null; }
    public void Flush() { if (_pending != null) File.WriteAllText(_path, _pending.ToString()); }
    public override void Dispose(bool disposing) => Flush();
}

public class DirAccess : RefCounted
{
    public static string[] GetFilesAt(string path)
    {
        var full = ProjectSettings.GlobalizePath(path);
        if (!Directory.Exists(full)) { GD.PushError($"Couldn't open directory at path \"{path}\"."); return Array.Empty<string>(); }
        return Directory.GetFiles(full).Select(Path.GetFileName).Where(n => !n.StartsWith(".")).OrderBy(n => n, StringComparer.Ordinal).ToArray();
    }

    public static Error MakeDirRecursiveAbsolute(string path)
    {
        // Any failure throws from Directory.CreateDirectory instead of coming back as an Error
        // code as in Godot.
        Directory.CreateDirectory(ProjectSettings.GlobalizePath(path));
        return Error.Ok;
    }

    public static Error RemoveAbsolute(string path)
    {
        var full = ProjectSettings.GlobalizePath(path);
        if (File.Exists(full)) File.Delete(full);
        else if (Directory.Exists(full) && !Directory.EnumerateFileSystemEntries(full).Any()) Directory.Delete(full);
        else return Error.Failed;
        return Error.Ok;
    }
}

public class ConfigFile : RefCounted
{
    private readonly List<(string Section, List<(string Key, Variant Value)> Keys)> _data = new();

    private List<(string Key, Variant Value)> SectionKeys(string section, bool create)
    {
        foreach (var s in _data) if (s.Section == section) return s.Keys;
        if (!create) return null;
        var keys = new List<(string, Variant)>();
        _data.Add((section, keys));
        return keys;
    }

    public Variant GetValue(string section, string key, Variant @default = default)
    {
        var keys = SectionKeys(section, false);
        if (keys != null) foreach (var (k, v) in keys) if (k == key) return v;
        // A missing section or key gives the default without a message, even when that default is
        // nil; Godot pushes an error in that case.
        return @default;
    }

    public bool HasSectionKey(string section, string key) => SectionKeys(section, false)?.Any(k => k.Key == key) == true;

    public void SetValue(string section, string key, Variant value)
    {
        var keys = SectionKeys(section, true);
        int i = keys.FindIndex(k => k.Key == key);
        if (i >= 0) keys[i] = (key, value); else keys.Add((key, value));
    }

    public Error Load(string path)
    {
        var full = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(full)) return Error.FileNotFound;
        _data.Clear();
        List<IniText.Section> sections;
        try { sections = IniText.Read(File.ReadAllText(full)); }
        catch (FormatException) { return Error.ParseError; }
        foreach (var s in sections)
            foreach (var (k, v) in s.Values) SetValue(s.Name, k, Variant.CreateFrom(v));
        return Error.Ok;
    }

    public Error Save(string path)
    {
        var full = ProjectSettings.GlobalizePath(path);
        if (!Directory.Exists(Path.GetDirectoryName(full))) return Error.FileCantOpen;
        var sb = new StringBuilder();
        foreach (var (section, keys) in _data)
        {
            if (sb.Length > 0) sb.Append('\n');
            sb.Append('[').Append(section).Append("]\n\n");
            foreach (var (k, v) in keys) sb.Append(k).Append('=').Append(VariantText.Write(v.Obj)).Append('\n');
        }
        File.WriteAllText(full, sb.ToString());
        return Error.Ok;
    }
}
