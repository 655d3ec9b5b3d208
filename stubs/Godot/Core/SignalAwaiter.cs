// Stand-in for the Godot engine, written from the game's callers: await ToSignal(...) resumes inside the emission.
using System;
using System.Runtime.CompilerServices;

namespace Godot;

public interface IAwaiter<out TResult> : INotifyCompletion
{
    bool IsCompleted { get; }
    TResult GetResult();
}

public class SignalAwaiter : IAwaiter<Variant[]>
{
    private bool _completed;
    private Variant[] _result;
    private Action _continuation;

    /// <summary>
    /// target is ignored here. Godot makes the connection on behalf of target, tying the wait to
    /// that object.
    /// </summary>
    public SignalAwaiter(GodotObject source, StringName signal, GodotObject target)
    {
        source.ConnectRaw(signal, args =>
        {
            _completed = true;
            _result = args;
            var c = _continuation;
            _continuation = null;
            c?.Invoke();
        }, oneShot: true);
    }

    public bool IsCompleted => _completed;
    public Variant[] GetResult() => _result;
    public void OnCompleted(Action continuation) => _continuation = continuation;
    public IAwaiter<Variant[]> GetAwaiter() => this;
}
