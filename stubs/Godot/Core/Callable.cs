// Stand-in for the Godot engine, written from the game's callers: Callable wraps a delegate or an object method name.
using System;
using System.Reflection;

namespace Godot;

public readonly struct Callable
{
    private readonly Delegate _delegate;
    private readonly GodotObject _target;
    private readonly StringName _method;

    private Callable(Delegate d) { _delegate = d; _target = d.Target as GodotObject; _method = d.Method.Name; }

    public Variant Call(params Variant[] args)
    {
        if (_delegate == null)
            return _target != null && GodotObject.IsInstanceValid(_target) ? _target.Call(_method, args) : default;
        if (_target != null && !GodotObject.IsInstanceValid(_target)) return default;
        var result = _delegate.Method.Invoke(_delegate.Target, BindingFlags.DoNotWrapExceptions, null,
            NameResolver.ConvertArgs(_delegate.Method.GetParameters(), args), null);
        return _delegate.Method.ReturnType == typeof(void) ? default : Variant.CreateFrom(result);
    }

    public void CallDeferred(params Variant[] args)
    {
        var self = this;
        SceneTree.Defer(() => self.Call(args));
    }

    /// <summary>
    /// Only the parameterless Action and Func forms exist here. Godot's Callable.From also has
    /// overloads for delegates that take arguments.
    /// </summary>
    public static Callable From(Action action) => new(action);
    public static Callable From<TResult>(Func<TResult> func) => new(func);
}
