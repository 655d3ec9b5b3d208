// Stand-in for the Godot engine, written from the game's callers: Input (action state), InputMap and the event classes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public static class Input
{
    public enum CursorShape { Arrow = 0 }

    private sealed class ActionState { public bool Pressed; public float Strength; }
    private static readonly System.Collections.Generic.Dictionary<StringName, ActionState> _actions = new();

    /// <summary>
    /// exactMatch is ignored here; in Godot it makes extra modifiers on the event prevent a match.
    /// </summary>
    public static bool IsActionPressed(StringName action, bool exactMatch = false) =>
        Known(action) && _actions.TryGetValue(action, out var s) && s.Pressed;

    public static float GetActionStrength(StringName action, bool exactMatch = false) =>
        Known(action) && _actions.TryGetValue(action, out var s) && s.Pressed ? s.Strength : 0;

    /// <summary>
    /// Unlike Godot, a deadzone of -1 means a fixed 0.2 here, not the average of the actions'
    /// deadzones. Lengths between the deadzone and 1 are also not rescaled to run from 0 at the
    /// deadzone up to 1.
    /// </summary>
    public static Vector2 GetVector(StringName negativeX, StringName positiveX, StringName negativeY, StringName positiveY, float deadzone = -1)
    {
        float x = GetActionStrength(positiveX) - GetActionStrength(negativeX);
        float y = GetActionStrength(positiveY) - GetActionStrength(negativeY);
        float len = MathF.Sqrt(x * x + y * y);
        if (deadzone < 0) deadzone = 0.2f;
        if (len <= deadzone) return new Vector2(0, 0);
        if (len > 1) { x /= len; y /= len; }
        return new Vector2(x, y);
    }

    public static void ActionPress(StringName action, float strength = 1)
    {
        if (!_actions.TryGetValue(action, out var s)) _actions[action] = s = new ActionState();
        s.Pressed = true;
        s.Strength = strength;
    }

    public static void ActionRelease(StringName action)
    {
        if (_actions.TryGetValue(action, out var s)) { s.Pressed = false; s.Strength = 0; }
    }

    /// <summary>Updates the action state the event maps to, then sends it through the root viewport.</summary>
    public static void ParseInputEvent(InputEvent @event)
    {
        foreach (var action in InputMap.ActionsOf(@event))
        {
            if (@event.IsPressed()) ActionPress(action, @event is InputEventAction a ? a.Strength : 1);
            else ActionRelease(action);
        }
        SceneTree.Current?.Root.PushInput(@event);
    }

    /// <summary>
    /// The body is empty in this stub, so the cursor never changes, unlike Godot.
    /// </summary>
    public static void SetCustomMouseCursor(Resource image, CursorShape shape = CursorShape.Arrow, Vector2? hotspot = null) { }

    private static bool Known(StringName action)
    {
        if (InputMap.HasAction(action)) return true;
        GD.PushError($"The InputMap action \"{action}\" doesn't exist.");
        return false;
    }

    internal static void Reset() => _actions.Clear();
}

public static class InputMap
{
    private sealed class Action { public float Deadzone; public readonly List<InputEvent> Events = new(); }
    private static readonly System.Collections.Generic.Dictionary<StringName, Action> _map = new();

    public static bool HasAction(StringName action) => _map.ContainsKey(action);
    /// <summary>
    /// An existing action is replaced here, along with its events; Godot refuses a duplicate and
    /// reports an error.
    /// </summary>
    public static void AddAction(StringName action, float deadzone = 0.2f) => _map[action] = new Action { Deadzone = deadzone };
    /// <summary>
    /// An unknown action throws KeyNotFoundException here, where Godot reports an error instead.
    /// </summary>
    public static void ActionAddEvent(StringName action, InputEvent @event) => _map[action].Events.Add(@event);

    public static bool EventIsAction(InputEvent @event, StringName action, bool exactMatch = false)
    {
        if (@event is InputEventAction ia) return ia.Action == action;
        if (!_map.TryGetValue(action, out var a)) { GD.PushError($"The InputMap action \"{action}\" doesn't exist."); return false; }
        return a.Events.Any(e => e.Matches(@event));
    }

    internal static IEnumerable<StringName> ActionsOf(InputEvent @event) =>
        @event is InputEventAction ia ? new[] { ia.Action } : _map.Where(p => p.Value.Events.Any(e => e.Matches(@event))).Select(p => p.Key).ToList();

    /// <summary>Godot's built-in ui_* actions the game names.</summary>
    internal static void Reset()
    {
        _map.Clear();
        // After a reset only these two actions and their keyboard events exist, unlike Godot's
        // default map, which has many ui_* actions and joypad events.
        AddAction("ui_accept", 0.5f);
        ActionAddEvent("ui_accept", new InputEventKey { Keycode = Key.Enter });
        ActionAddEvent("ui_accept", new InputEventKey { Keycode = Key.KpEnter });
        ActionAddEvent("ui_accept", new InputEventKey { Keycode = Key.Space });
        AddAction("ui_cancel", 0.5f);
        ActionAddEvent("ui_cancel", new InputEventKey { Keycode = Key.Escape });
    }

    static InputMap() => Reset();
}

public enum Key
{
    None = 0, Escape = 4194305, Tab = 4194306, Enter = 4194309, KpEnter = 4194310, Left = 4194319, Up = 4194320, Right = 4194321, Down = 4194322, Shift = 4194325, Ctrl = 4194326, F1 = 4194332, F8 = 4194339,
    KpSubtract = 4194435, KpAdd = 4194437, Space = 32, Plus = 43, Minus = 45, Key1 = 49, Key2 = 50, Key3 = 51, Key4 = 52, Key5 = 53, Key6 = 54, Key7 = 55, Equal = 61, A = 65, B = 66, C = 67, D = 68, E = 69,
    F = 70, Q = 81, R = 82, S = 83, V = 86, W = 87, X = 88
}

public enum MouseButton { None = 0, Left = 1, Right = 2, Middle = 3, WheelUp = 4, WheelDown = 5 }

public class InputEventAction : InputEvent
{
    public StringName Action { get; set; } = "";
    public bool Pressed { get; set; }
    public float Strength { get; set; } = 1;
    public override bool IsPressed() => Pressed;
}

public class InputEventFromWindow : InputEvent
{
}

public class InputEventWithModifiers : InputEventFromWindow
{
    public bool ShiftPressed { get; set; }
}

public class InputEventKey : InputEventWithModifiers
{
    public Key Keycode { get; set; }
    public Key PhysicalKeycode { get; set; }
    public bool Pressed { get; set; }
    public bool Echo { get; set; }
    public override bool IsPressed() => Pressed;
    public override bool IsEcho() => Echo;
    internal override bool Matches(InputEvent other) => other is InputEventKey k
        && ((Keycode != Key.None && (k.Keycode == Keycode || k.PhysicalKeycode == Keycode))
            || (PhysicalKeycode != Key.None && (k.PhysicalKeycode == PhysicalKeycode || k.Keycode == PhysicalKeycode)));
}

public class InputEventMouse : InputEventWithModifiers
{
    public Vector2 Position { get; set; }
    public Vector2 GlobalPosition { get; set; }
}

public class InputEventMouseButton : InputEventMouse
{
    public MouseButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }
    public bool DoubleClick { get; set; }
    public float Factor { get; set; } = 1;
    public override bool IsPressed() => Pressed;
    internal override bool Matches(InputEvent other) => other is InputEventMouseButton m && m.ButtonIndex == ButtonIndex;
}

public class InputEventMouseMotion : InputEventMouse
{
    public Vector2 Relative { get; set; }
}

public class InputEventScreenTouch : InputEventFromWindow
{
    public int Index { get; set; }
    public Vector2 Position { get; set; }
    public bool Pressed { get; set; }
    public bool Canceled { get; set; }
    public override bool IsPressed() => Pressed;
}

public class InputEventScreenDrag : InputEventFromWindow
{
    public int Index { get; set; }
    public Vector2 Position { get; set; }
    public Vector2 Relative { get; set; }
}

public class InputEventGesture : InputEventWithModifiers
{
    public Vector2 Position { get; set; }
}

public class InputEventMagnifyGesture : InputEventGesture
{
    public float Factor { get; set; } = 1;
}

public class InputEventPanGesture : InputEventGesture
{
    public Vector2 Delta { get; set; }
}
