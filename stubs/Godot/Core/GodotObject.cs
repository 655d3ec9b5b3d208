// Stand-in for the Godot engine, written from the game's callers: the object model (signals, calls by name, meta, freeing).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Godot;

public class GodotObject : IDisposable
{
    public class SignalName { public SignalName() { } }
    public class MethodName { public MethodName() { } }
    public class PropertyName { public PropertyName() { } }

    private static ulong _nextId = 1;
    /// <summary>
    /// Ids here count up from 1 in creation order. Godot's instance ids are large engine-assigned
    /// values, not a sequence.
    /// </summary>
    private readonly ulong _instanceId = _nextId++;
    private bool _freed;
    private Dictionary<StringName, Variant> _meta;
    private Dictionary<StringName, List<Connection>> _connections;

    private sealed class Connection
    {
        public Action<Variant[]> Invoke;
        public bool OneShot;
    }

    public ulong GetInstanceId() => _instanceId;
    public static bool IsInstanceValid(GodotObject instance) => instance != null && !instance._freed;
    public virtual bool IsQueuedForDeletion() => false;

    /// <summary>Frees the object now: a node leaves its parent and frees its children first.</summary>
    public void Free()
    {
        if (_freed) return;
        Notification((int)NotificationPredelete);
        OnFree();
        _freed = true;
        _connections = null;
    }

    public const long NotificationPredelete = 1;

    /// <summary>Stand-in hook: what freeing does beyond marking the object invalid.</summary>
    internal virtual void OnFree() { }

    public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
    public virtual void Dispose(bool disposing) { }

    /// <summary>
    /// reversed is ignored, so the engine hook always runs before _Notification. Godot uses the
    /// flag to reverse the order through the class hierarchy.
    /// </summary>
    public void Notification(int what, bool reversed = false) { EngineNotification(what); _Notification(what); }
    internal virtual void EngineNotification(int what) { }
    public virtual void _Notification(int what) { }

    // ---- meta ----
    public void SetMeta(StringName name, Variant value) => (_meta ??= new())[name] = value;
    /// <summary>
    /// A missing key silently yields the default here. Godot's GetMeta also prints an error when
    /// the key is missing and no default was given.
    /// </summary>
    public Variant GetMeta(StringName name, Variant @default = default) => _meta != null && _meta.TryGetValue(name, out var v) ? v : @default;
    public bool HasMeta(StringName name) => _meta != null && _meta.ContainsKey(name);

    // ---- signals ----
    /// <summary>Raises the C# event behind a signal. The generator overrides this for [Signal] delegates; engine classes override it for their events.</summary>
    protected virtual bool RaiseGodotSignal(StringName signal, Variant[] args) => false;

    /// <summary>
    /// Ok is returned for any name, even one the object has no signal for and one with nothing
    /// connected. Godot returns Unavailable in those cases and reports an error for an unknown
    /// name.
    /// </summary>
    public Error EmitSignal(StringName signal, params Variant[] args)
    {
        if (_freed) return Error.Unavailable;
        args ??= System.Array.Empty<Variant>();
        try { RaiseGodotSignal(signal, args); }
        catch (Exception e) { GD.ReportException(e); }
        if (_connections != null && _connections.TryGetValue(signal, out var list))
        {
            foreach (var c in list.ToArray())
            {
                if (c.OneShot) list.Remove(c);
                try { c.Invoke(args); }
                catch (Exception e) { GD.ReportException(e); }
            }
        }
        return Error.Ok;
    }

    /// <summary>Stand-in plumbing: a raw connection, used by ToSignal.</summary>
    internal void ConnectRaw(StringName signal, Action<Variant[]> handler, bool oneShot)
    {
        _connections ??= new();
        if (!_connections.TryGetValue(signal, out var list)) _connections[signal] = list = new();
        list.Add(new Connection { Invoke = handler, OneShot = oneShot });
    }

    public SignalAwaiter ToSignal(GodotObject source, StringName signal) => new SignalAwaiter(source, signal, this);

    // ---- calls and properties by name ----
    public Variant Call(StringName method, params Variant[] args) => NameResolver.Call(this, method, args);

    public Variant CallDeferred(StringName method, params Variant[] args)
    {
        SceneTree.Defer(() => { if (IsInstanceValid(this)) NameResolver.Call(this, method, args); });
        return default;
    }

    public bool HasMethod(StringName method) => NameResolver.FindMethod(GetType(), method, -1) != null;
    /// <summary>
    /// Set here also follows ':' sub-names such as modulate:a. In Godot that is the work of
    /// SetIndexed, while Set takes the whole string as one name.
    /// </summary>
    public void Set(StringName property, Variant value) => NameResolver.Set(this, property, value);
    public void SetDeferred(StringName property, Variant value) => SceneTree.Defer(() => { if (IsInstanceValid(this)) Set(property, value); });

    public override string ToString() => $"<{GetType().Name}#{_instanceId}>";
}

/// <summary>
/// Nothing counts references here, so an instance is never freed when its last reference goes, as a
/// Godot RefCounted is.
/// </summary>
public class RefCounted : GodotObject
{
}

/// <summary>Resolves engine (snake_case) or C# member names to reflection members.</summary>
internal static class NameResolver
{
    private const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;

    /// <summary>"add_child" -> "AddChild", "_ready" -> "_Ready"; names with capitals are kept.</summary>
    internal static string ToPascal(string name)
    {
        if (name.Any(char.IsUpper)) return name;
        var parts = name.Split('_');
        var lead = name.StartsWith("_") ? "_" : "";
        return lead + string.Concat(parts.Where(p => p.Length > 0).Select(p => char.ToUpperInvariant(p[0]) + p[1..]));
    }

    // An exact (C#) name matches any member; a snake_case engine name matches only members of engine classes,
    // as in Godot, where "stop" reaches AudioStreamPlayer.stop but not a script's own Stop().
    private static IEnumerable<(string Name, bool EngineOnly)> Candidates(string name) =>
        ToPascal(name) == name ? new[] { (name, false) } : new[] { (name, false), (ToPascal(name), true) };

    private static bool Visible(MemberInfo m, bool engineOnly) => !engineOnly || m.DeclaringType.Namespace == "Godot";

    internal static MethodInfo FindMethod(Type type, string name, int argc)
    {
        // The exact name is tried first, so a PascalCase engine name such as AddChild also
        // resolves here. Godot registers engine methods only under their snake_case names.
        foreach (var (candidate, engineOnly) in Candidates(name))
            for (var t = type; t != null; t = t.BaseType)
                foreach (var m in t.GetMethods(All | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != candidate || m.IsGenericMethodDefinition || !Visible(m, engineOnly)) continue;
                    var ps = m.GetParameters();
                    if (argc < 0 || ps.Any(IsParams) || (argc <= ps.Length && argc >= ps.Count(p => !p.IsOptional))) return m;
                }
        return null;
    }

    private static bool IsParams(ParameterInfo p) => p.GetCustomAttribute<ParamArrayAttribute>() != null;

    internal static Variant Call(GodotObject target, string method, Variant[] args)
    {
        var m = FindMethod(target.GetType(), method, args.Length);
        if (m == null) { GD.PushError($"Method not found: {target.GetType().Name}.{method}"); return default; }
        var result = m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, ConvertArgs(m.GetParameters(), args), null);
        return m.ReturnType == typeof(void) ? default : Variant.CreateFrom(result);
    }

    internal static object[] ConvertArgs(ParameterInfo[] ps, Variant[] args)
    {
        var result = new object[ps.Length];
        for (int i = 0; i < ps.Length; i++)
        {
            if (IsParams(ps[i]))
            {
                var elem = ps[i].ParameterType.GetElementType();
                var rest = System.Array.CreateInstance(elem, Math.Max(0, args.Length - i));
                for (int j = i; j < args.Length; j++) rest.SetValue(Variant.ConvertTo(args[j], elem), j - i);
                result[i] = rest;
            }
            else if (i < args.Length) result[i] = Variant.ConvertTo(args[i], ps[i].ParameterType);
            else result[i] = ps[i].HasDefaultValue && ps[i].DefaultValue != null ? ps[i].DefaultValue
                : ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null;
        }
        return result;
    }

    internal static MemberInfo FindMember(Type type, string name)
    {
        foreach (var (candidate, engineOnly) in Candidates(name))
            for (var t = type; t != null; t = t.BaseType)
            {
                var p = t.GetProperty(candidate, All | BindingFlags.DeclaredOnly);
                if (p != null && p.GetIndexParameters().Length == 0 && Visible(p, engineOnly)) return p;
                var f = t.GetField(candidate, All | BindingFlags.DeclaredOnly);
                if (f != null && Visible(f, engineOnly)) return f;
            }
        return null;
    }

    internal static Type MemberType(MemberInfo m) => m is PropertyInfo p ? p.PropertyType : ((FieldInfo)m).FieldType;
    internal static object GetValue(MemberInfo m, object target) => m is PropertyInfo p ? p.GetValue(target) : ((FieldInfo)m).GetValue(target);
    internal static void SetValue(MemberInfo m, object target, object value)
    {
        if (m is PropertyInfo p) p.SetValue(target, value); else ((FieldInfo)m).SetValue(target, value);
    }

    /// <summary>"modulate:a" reads Modulate.A; "position" reads Position.</summary>
    internal static Variant Get(object target, string path)
    {
        var parts = path.Split(':');
        var member = FindMember(target.GetType(), parts[0]);
        if (member == null) return default;
        object value = GetValue(member, target);
        for (int i = 1; i < parts.Length && value != null; i++)
        {
            var sub = FindSubMember(value.GetType(), parts[i]);
            value = sub == null ? null : GetValue(sub, value);
        }
        return Variant.CreateFrom(value);
    }

    internal static void Set(object target, string path, Variant value)
    {
        var parts = path.Split(':');
        var member = FindMember(target.GetType(), parts[0]);
        if (member == null) return;
        SetValue(member, target, SetPath(GetValue(member, target), MemberType(member), parts, 1, value));
    }

    private static object SetPath(object current, Type type, string[] parts, int index, Variant value)
    {
        if (index == parts.Length) return Variant.ConvertTo(value, type);
        var sub = FindSubMember(type, parts[index]);
        object boxed = current; // boxed copy of a struct (or the object itself)
        SetValue(sub, boxed, SetPath(GetValue(sub, boxed), MemberType(sub), parts, index + 1, value));
        return boxed;
    }

    private static MemberInfo FindSubMember(Type type, string name) =>
        (MemberInfo)type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase)
        ?? type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
}
