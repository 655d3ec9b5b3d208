// Stand-in for the Godot engine, written from the game's callers: tweens run linearly over their duration (no easing curves).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Godot;

public class Tween : RefCounted
{
    public new class SignalName : RefCounted.SignalName
    {
        public static readonly StringName Finished = "finished";
    }

    public enum EaseType { In = 0, Out = 1 }
    public enum TransitionType { Linear = 0, Sine = 1, Expo = 5, Cubic = 7, Back = 10 }

    private readonly List<List<Tweener>> _steps = new();
    private Node _bound;
    private bool _bindToNode, _parallelAll, _nextParallel, _killed, _finished, _ignoreTimeScale, _started;
    private int _loops = 1, _loopsDone, _current;

    internal void BindNode(Node node) { _bound = node; _bindToNode = true; }

    public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration) =>
        Append(new PropertyTweener(@object, property.ToString(), finalVal, duration));
    public CallbackTweener TweenCallback(Callable callback) => Append(new CallbackTweener(callback));
    public IntervalTweener TweenInterval(double time) => Append(new IntervalTweener(time));

    private T Append<T>(T tweener) where T : Tweener
    {
        if ((_parallelAll || _nextParallel) && _steps.Count > 0) _steps[^1].Add(tweener);
        else _steps.Add(new List<Tweener> { tweener });
        _nextParallel = false;
        return tweener;
    }

    public Tween Parallel() { _nextParallel = true; return this; }
    public Tween SetParallel(bool parallel = true) { _parallelAll = parallel; return this; }
    public Tween Chain() { _steps.Add(new List<Tweener>()); _nextParallel = false; return this; }
    public Tween SetLoops(int loops = 0) { _loops = loops; return this; }
    public Tween SetIgnoreTimeScale(bool ignore = true) { _ignoreTimeScale = ignore; return this; }
    public void Kill() => _killed = true;

    /// <summary>Advances the tween; false once it is finished or dead.</summary>
    internal bool Step(double delta, double unscaled)
    {
        if (_killed || _finished) return false;
        if (_bindToNode)
        {
            if (!IsInstanceValid(_bound)) { _killed = true; return false; }
            if (!_bound.CanProcess()) return true;
        }
        else if (SceneTree.Current?.Paused == true) return true;
        if (!_started)
        {
            _started = true;
            if (_steps.All(s => s.Count == 0)) { GD.PushError("Tween started with no Tweeners."); _killed = true; return false; }
        }
        double time = _ignoreTimeScale ? unscaled : delta;
        int guard = 0;
        while (!_killed)
        {
            double left = _steps[_current].Count == 0 ? time : double.MaxValue;
            foreach (var t in _steps[_current])
            {
                double rest = t.Run(time);
                left = Math.Min(left, rest);
            }
            if (left < 0) return true; // step still running
            time = left;
            if (++_current < _steps.Count) continue;
            _loopsDone++;
            if (_loops > 0 && _loopsDone >= _loops)
            {
                _finished = true;
                EmitSignal(SignalName.Finished);
                return false;
            }
            _current = 0;
            foreach (var t in _steps.SelectMany(s => s)) t.Reset();
            if (++guard > 1000 || time <= 0) return true; // an infinite loop waits for the next frame
        }
        return false;
    }
}

public abstract class Tweener : RefCounted
{
    /// <summary>Runs for up to <paramref name="time"/> seconds; returns the unused time, or -1 while still running.</summary>
    internal abstract double Run(double time);
    internal virtual void Reset() { }
}

public class PropertyTweener : Tweener
{
    private readonly GodotObject _object;
    private readonly string _property;
    private readonly Variant _final;
    private readonly double _duration;
    private double _elapsed;
    private object _initial;
    private bool _started, _done;

    internal PropertyTweener(GodotObject obj, string property, Variant finalVal, double duration)
    {
        _object = obj; _property = property; _final = finalVal; _duration = duration;
    }

    /// <summary>
    /// Both methods return this without storing the argument, so nothing they set reaches Run,
    /// while Godot shapes the interpolation with the chosen ease and transition.
    /// </summary>
    public PropertyTweener SetEase(Tween.EaseType ease) => this;
    public PropertyTweener SetTrans(Tween.TransitionType trans) => this;

    internal override void Reset() { _started = false; _done = false; _elapsed = 0; }

    internal override double Run(double time)
    {
        if (_done) return time;
        if (!IsInstanceValid(_object)) { _done = true; return time; }
        if (!_started) { _started = true; _initial = NameResolver.Get(_object, _property).Obj; }
        _elapsed += time;
        double w = _duration <= 0 ? 1 : Math.Min(1, _elapsed / _duration);
        _object.Set(_property, Variant.CreateFrom(Lerp(_initial, _final.Obj, w)));
        if (_elapsed < _duration) return -1;
        _done = true;
        return _elapsed - _duration;
    }

    /// <summary>Linear interpolation of numbers, or field by field of float structs (vectors, colors).</summary>
    internal static object Lerp(object from, object to, double w)
    {
        if (w >= 1 || from == null || to == null) return to;
        if (from is float or double or int or long && to is float or double or int or long)
        {
            double a = Convert.ToDouble(from), b = Convert.ToDouble(to);
            return a + (b - a) * w;
        }
        var type = from.GetType();
        if (!type.IsValueType || to.GetType() != type) return w < 1 ? from : to;
        object result = from; // boxed copy
        foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
            if (f.FieldType == typeof(float))
            {
                float a = (float)f.GetValue(from), b = (float)f.GetValue(to);
                f.SetValue(result, (float)(a + (b - a) * w));
            }
        return result;
    }
}

public class CallbackTweener : Tweener
{
    private readonly Callable _callback;
    private bool _done;
    internal CallbackTweener(Callable callback) { _callback = callback; }
    internal override void Reset() => _done = false;
    internal override double Run(double time)
    {
        if (!_done) { _done = true; _callback.Call(); }
        return time;
    }
}

public class IntervalTweener : Tweener
{
    private readonly double _duration;
    private double _elapsed;
    internal IntervalTweener(double time) { _duration = time; }
    internal override void Reset() => _elapsed = 0;
    internal override double Run(double time)
    {
        _elapsed += time;
        return _elapsed < _duration ? -1 : _elapsed - _duration;
    }
}
