// Stand-in for the Godot engine, written from the game's callers: ResourceLoader (.tres text resources with
// [Export] properties), PackedScene (scenes registered in code by the host; a missing .glb model is an empty
// Node3D), Shader and plain files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Godot;

public static class ResourceLoader
{
    public enum CacheMode { Ignore = 0, Reuse = 1, IgnoreDeep = 3 }

    private static readonly Dictionary<string, Resource> _cache = new();
    internal static readonly Dictionary<string, Func<Node>> Scenes = new();

    public static bool Exists(string path, string typeHint = "") =>
        Scenes.ContainsKey(path) || File.Exists(ProjectSettings.GlobalizePath(path));

    public static T Load<T>(string path, string typeHint = null, CacheMode cacheMode = CacheMode.Reuse) where T : class =>
        Load(path, typeHint ?? "", cacheMode) as T;

    /// <summary>
    /// typeHint is ignored here: the loader goes only by the registered scene paths and the file
    /// extension, whereas Godot uses the hint to pick a loader.
    /// </summary>
    public static Resource Load(string path, string typeHint = "", CacheMode cacheMode = CacheMode.Reuse)
    {
        if (cacheMode == CacheMode.Reuse && _cache.TryGetValue(path, out var cached)) return cached;
        var res = LoadUncached(path);
        if (res == null) { GD.PushError($"Failed loading resource: {path}."); return null; }
        res.ResourcePath = path;
        if (cacheMode != CacheMode.Ignore && cacheMode != CacheMode.IgnoreDeep) _cache[path] = res;
        return res;
    }

    private static Resource LoadUncached(string path)
    {
        if (Scenes.TryGetValue(path, out var factory)) return new PackedScene { Factory = factory };
        var full = ProjectSettings.GlobalizePath(path);
        // Missing art is a blank placeholder: an imported model absent from the repository loads as an empty Node3D.
        if (!File.Exists(full))
            return path.StartsWith("res://assets/models/") && path.EndsWith(".glb") ? new PackedScene { Factory = () => new Node3D() } : null;
        switch (Path.GetExtension(path))
        {
            case ".tres": return TresLoader.Load(full);
            case ".gdshader":
                var shader = (Resource)CreateEngineType("Shader");
                shader?.Set("code", File.ReadAllText(full));
                return shader;
            case ".png": case ".jpg": case ".jpeg": case ".webp": case ".svg":
                return (Resource)CreateEngineType("ImageTexture"); // blank: no image decoding
            case ".ogg": return (Resource)CreateEngineType("AudioStreamOggVorbis");
            case ".wav": return (Resource)CreateEngineType("AudioStreamWav");
            default: return null; // .tscn/.glb: only scenes the host registered can be instanced
        }
    }

    internal static GodotObject CreateEngineType(string name)
    {
        var type = typeof(GodotObject).Assembly.GetType("Godot." + name);
        return type == null || type.IsAbstract ? null : (GodotObject)Activator.CreateInstance(type, true);
    }

    /// <summary>The game class a script file declares: the type named after the file, among loaded assemblies.</summary>
    internal static Type ScriptType(string scriptPath)
    {
        var name = Path.GetFileNameWithoutExtension(scriptPath);
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (asm.IsDynamic) continue;
            Type[] types;
            try { types = asm.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (var t in types)
                if (t.Name == name && typeof(GodotObject).IsAssignableFrom(t) && !t.IsAbstract && !t.IsNested) return t;
        }
        return null;
    }

    internal static void Reset() { _cache.Clear(); Scenes.Clear(); }
}

/// <summary>Reads a .tres: ext_resources, sub_resources and the [resource] section, set through [Export] names.</summary>
internal static class TresLoader
{
    internal static Resource Load(string fullPath)
    {
        var sections = IniText.Read(File.ReadAllText(fullPath));
        var ext = new Dictionary<string, object>();
        var sub = new Dictionary<string, Resource>();
        Resource main = null;
        foreach (var s in sections)
        {
            switch (s.Name)
            {
                case "gd_resource":
                    break;
                case "ext_resource":
                    var id = s.Attributes["id"].ToString();
                    var path = s.Attributes["path"].ToString();
                    ext[id] = (s.Attributes.TryGetValue("type", out var type) ? type.ToString() : "") == "Script"
                        ? ResourceLoader.ScriptType(path)
                        : ResourceLoader.Exists(path) ? ResourceLoader.Load(path) : null;
                    break;
                case "sub_resource":
                    var r = Build(s.Attributes["type"].ToString(), s.Values, ext, sub);
                    sub[s.Attributes["id"].ToString()] = r;
                    break;
                case "resource":
                    var top = sections.First(x => x.Name == "gd_resource");
                    main = Build(top.Attributes.TryGetValue("type", out var t) ? t.ToString() : "Resource", s.Values, ext, sub);
                    break;
            }
        }
        return main;
    }

    private static Resource Build(string typeName, List<KeyValuePair<string, object>> values, Dictionary<string, object> ext, Dictionary<string, Resource> sub)
    {
        var script = values.FirstOrDefault(v => v.Key == "script").Value is VariantText.ResourceRef sref && sref.External
            ? ext.GetValueOrDefault(sref.Id) as Type : null;
        var res = script != null ? (Resource)Activator.CreateInstance(script, true) : (Resource)ResourceLoader.CreateEngineType(typeName) ?? new Resource();
        foreach (var (key, raw) in values)
        {
            if (key == "script") continue;
            var value = Resolve(raw, ext, sub);
            if (key.StartsWith("metadata/")) { res.SetMeta(key["metadata/".Length..], Variant.CreateFrom(value)); continue; }
            if (res is Theme theme && key.Contains('/')) { theme.SetItem(key, value); continue; } // "Type/kind/name" items
            var member = NameResolver.FindMember(res.GetType(), key);
            if (member == null) continue; // a property the stand-in does not model
            NameResolver.SetValue(member, res, Variant.ConvertTo(value, NameResolver.MemberType(member)));
        }
        return res;
    }

    private static object Resolve(object raw, Dictionary<string, object> ext, Dictionary<string, Resource> sub) => raw switch
    {
        VariantText.ResourceRef r => r.External ? ext.GetValueOrDefault(r.Id) : sub.GetValueOrDefault(r.Id),
        Collections.Array a => new Collections.Array(a.Select(v => Variant.CreateFrom(Resolve(v.Obj, ext, sub)))),
        _ => raw,
    };
}

public class PackedScene : Resource
{
    public enum GenEditState { Disabled = 0 }

    internal Func<Node> Factory;

    public Node Instantiate(GenEditState editState = GenEditState.Disabled)
    {
        var root = Factory?.Invoke();
        if (root == null) return null;
        foreach (var n in root.Descendants()) n.Owner ??= root; // the scene root owns its nodes, so %Name works
        return root;
    }

    public T Instantiate<T>(GenEditState editState = GenEditState.Disabled) where T : class => (T)(object)Instantiate(editState);
}
