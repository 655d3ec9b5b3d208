// Stand-in for the Godot engine, written from the game's callers: Callable wraps a delegate or an object method name.
using System;
using System.Reflection;

namespace Godot;

public readonly struct Callable
{
    private readonly Delegate _delegate;
    private readonly GodotObject _target;
    private readonly StringName _method;

    public Callable(GodotObject target, StringName method) { _target = target; _method = method; _delegate = null; }
    private Callable(Delegate d) { _delegate = d; _target = d.Target as GodotObject; _method = d.Method.Name; }

    public GodotObject Target => _target;
    public StringName Method => _method;
    public Delegate Delegate => _delegate;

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

    public static Callable From(Action action) => new(action);
    public static Callable From<T0>(Action<T0> action) => new(action);
    public static Callable From<T0, T1>(Action<T0, T1> action) => new(action);
    public static Callable From<T0, T1, T2>(Action<T0, T1, T2> action) => new(action);
    public static Callable From<T0, T1, T2, T3>(Action<T0, T1, T2, T3> action) => new(action);
    public static Callable From<TResult>(Func<TResult> func) => new(func);
    public static Callable From<T0, TResult>(Func<T0, TResult> func) => new(func);
    public static Callable From<T0, T1, TResult>(Func<T0, T1, TResult> func) => new(func);
}
