// Stand-in for the Godot engine, written from the game's callers: Resource and its [Export]-based Duplicate.
using System;
using System.Linq;
using System.Reflection;

namespace Godot;

public class Resource : RefCounted
{
    public new class SignalName : RefCounted.SignalName { }
    public new class MethodName : RefCounted.MethodName { }
    public new class PropertyName : RefCounted.PropertyName { }

    public string ResourcePath { get; set; } = "";
    public string ResourceName { get; set; } = "";

    /// <summary>A new instance with the same [Export] members (game scripts) or public settable properties (engine classes).</summary>
    public Resource Duplicate(bool subresources = false)
    {
        var copy = (Resource)Activator.CreateInstance(GetType(), true);
        foreach (var m in CopiedMembers(GetType()))
        {
            var value = NameResolver.GetValue(m, this);
            if (subresources && value is Resource r) value = r.Duplicate(true);
            else if (value is Array a) value = a.Clone();
            NameResolver.SetValue(m, copy, value);
        }
        return copy;
    }

    internal static MemberInfo[] CopiedMembers(Type type)
    {
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        var members = type.GetProperties(flags).Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
            .Cast<MemberInfo>().Concat(type.GetFields(flags));
        // Members declared on Resource itself are skipped, so the copy keeps an empty
        // ResourceName. Godot's Duplicate copies the resource name.
        return members.Where(m => m.GetCustomAttribute<ExportAttribute>() != null
            || (m.DeclaringType.Namespace == "Godot" && m is PropertyInfo p && p.GetSetMethod() != null
                && m.DeclaringType != typeof(Resource) && m.DeclaringType != typeof(GodotObject))).ToArray();
    }
}
