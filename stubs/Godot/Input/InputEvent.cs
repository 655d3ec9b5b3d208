// Stand-in for the Godot engine, written from the game's callers: input events (matched to actions through InputMap).
using System;

namespace Godot;

public class InputEvent : Resource
{
    public int Device { get; set; }
    public virtual bool IsPressed() => false;
    public virtual bool IsEcho() => false;
    public bool IsAction(StringName action, bool exactMatch = false) => InputMap.EventIsAction(this, action, exactMatch);
    public bool IsActionPressed(StringName action, bool allowEcho = false, bool exactMatch = false) =>
        IsPressed() && (allowEcho || !IsEcho()) && IsAction(action, exactMatch);
    /// <summary>Stand-in: whether this event (from the input map) matches an incoming one.</summary>
    internal virtual bool Matches(InputEvent other) => false;
}
