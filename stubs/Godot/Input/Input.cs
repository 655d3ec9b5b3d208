// Stand-in for the Godot engine, written from the game's callers: Input (action state), InputMap and the event classes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public static class Input
{
    public enum CursorShape { Arrow = 0, Ibeam = 1, PointingHand = 2, Cross = 3, Wait = 4, Busy = 5, Drag = 6, CanDrop = 7, Forbidden = 8, Vsize = 9, Hsize = 10, Bdiagsize = 11, Fdiagsize = 12, Move = 13, Vsplit = 14, Hsplit = 15, Help = 16 }

    private sealed class ActionState { public bool Pressed; public float Strength; public ulong Frame; }
    private static readonly System.Collections.Generic.Dictionary<StringName, ActionState> _actions = new();

    public static bool IsActionPressed(StringName action, bool exactMatch = false) =>
        Known(action) && _actions.TryGetValue(action, out var s) && s.Pressed;

    public static float GetActionStrength(StringName action, bool exactMatch = false) =>
        Known(action) && _actions.TryGetValue(action, out var s) && s.Pressed ? s.Strength : 0;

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
        if (!s.Pressed) s.Frame = Engine.ProcessFrames + 1; // counts as just pressed in the coming frame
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
    public static void AddAction(StringName action, float deadzone = 0.2f) => _map[action] = new Action { Deadzone = deadzone };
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
    None = 0, Special = 4194304, Escape = 4194305, Tab = 4194306, Backtab = 4194307, Backspace = 4194308, Enter = 4194309, KpEnter = 4194310, Insert = 4194311, Delete = 4194312,
    Pause = 4194313, Print = 4194314, Sysreq = 4194315, Clear = 4194316, Home = 4194317, End = 4194318, Left = 4194319, Up = 4194320, Right = 4194321, Down = 4194322,
    Pageup = 4194323, Pagedown = 4194324, Shift = 4194325, Ctrl = 4194326, Meta = 4194327, Alt = 4194328, Capslock = 4194329, Numlock = 4194330, Scrolllock = 4194331, F1 = 4194332,
    F2 = 4194333, F3 = 4194334, F4 = 4194335, F5 = 4194336, F6 = 4194337, F7 = 4194338, F8 = 4194339, F9 = 4194340, F10 = 4194341, F11 = 4194342,
    F12 = 4194343, F13 = 4194344, F14 = 4194345, F15 = 4194346, F16 = 4194347, F17 = 4194348, F18 = 4194349, F19 = 4194350, F20 = 4194351, F21 = 4194352,
    F22 = 4194353, F23 = 4194354, F24 = 4194355, F25 = 4194356, F26 = 4194357, F27 = 4194358, F28 = 4194359, F29 = 4194360, F30 = 4194361, F31 = 4194362,
    F32 = 4194363, F33 = 4194364, F34 = 4194365, F35 = 4194366, KpMultiply = 4194433, KpDivide = 4194434, KpSubtract = 4194435, KpPeriod = 4194436, KpAdd = 4194437, Kp0 = 4194438,
    Kp1 = 4194439, Kp2 = 4194440, Kp3 = 4194441, Kp4 = 4194442, Kp5 = 4194443, Kp6 = 4194444, Kp7 = 4194445, Kp8 = 4194446, Kp9 = 4194447, Menu = 4194370,
    Hyper = 4194371, Help = 4194373, Back = 4194376, Forward = 4194377, Stop = 4194378, Refresh = 4194379, Volumedown = 4194380, Volumemute = 4194381, Volumeup = 4194382, Mediaplay = 4194388,
    Mediastop = 4194389, Mediaprevious = 4194390, Medianext = 4194391, Mediarecord = 4194392, Homepage = 4194393, Favorites = 4194394, Search = 4194395, Standby = 4194396, Openurl = 4194397, Launchmail = 4194398,
    Launchmedia = 4194399, Launch0 = 4194400, Launch1 = 4194401, Launch2 = 4194402, Launch3 = 4194403, Launch4 = 4194404, Launch5 = 4194405, Launch6 = 4194406, Launch7 = 4194407, Launch8 = 4194408,
    Launch9 = 4194409, Launcha = 4194410, Launchb = 4194411, Launchc = 4194412, Launchd = 4194413, Launche = 4194414, Launchf = 4194415, Globe = 4194416, Keyboard = 4194417, JisEisu = 4194418,
    JisKana = 4194419, Unknown = 8388607, Space = 32, Exclam = 33, Quotedbl = 34, Numbersign = 35, Dollar = 36, Percent = 37, Ampersand = 38, Apostrophe = 39,
    Parenleft = 40, Parenright = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47, Key0 = 48, Key1 = 49,
    Key2 = 50, Key3 = 51, Key4 = 52, Key5 = 53, Key6 = 54, Key7 = 55, Key8 = 56, Key9 = 57, Colon = 58, Semicolon = 59,
    Less = 60, Equal = 61, Greater = 62, Question = 63, At = 64, A = 65, B = 66, C = 67, D = 68, E = 69,
    F = 70, G = 71, H = 72, I = 73, J = 74, K = 75, L = 76, M = 77, N = 78, O = 79,
    P = 80, Q = 81, R = 82, S = 83, T = 84, U = 85, V = 86, W = 87, X = 88, Y = 89,
    Z = 90, Bracketleft = 91, Backslash = 92, Bracketright = 93, Asciicircum = 94, Underscore = 95, Quoteleft = 96, Braceleft = 123, Bar = 124, Braceright = 125,
    Asciitilde = 126, Yen = 165, Section = 167
}

public enum MouseButton { None = 0, Left = 1, Right = 2, Middle = 3, WheelUp = 4, WheelDown = 5, WheelLeft = 6, WheelRight = 7, Xbutton1 = 8, Xbutton2 = 9 }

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
