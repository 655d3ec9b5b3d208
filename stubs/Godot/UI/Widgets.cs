// Stand-in for the Godot engine, written from the game's callers: Label, the buttons, ranges, sliders, ColorRect and
// TextureRect. Their signals behave as in Godot (Pressed on a click's release, Toggled, ValueChanged on a change).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class Label : Control
{
    private string _text = "";
    private float _visibleRatio = 1;
    [ThreadStatic] private static bool _measuring;

    public Label()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
    }

    public string Text
    {
        get => _text;
        set => _text = value ?? "";
    }

    public TextServer.AutowrapMode AutowrapMode { get; set; }
    public bool ClipText { get; set; }
    public HorizontalAlignment HorizontalAlignment { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }
    public TextServer.OverrunBehavior TextOverrunBehavior { get; set; }
    public TextServer.VisibleCharactersBehavior VisibleCharactersBehavior { get; set; }

    public float VisibleRatio
    {
        get => _visibleRatio;
        set => _visibleRatio = Math.Clamp(value, 0, 1);
    }

    private int FontSize => GetThemeFontSize("font_size");
    public int GetLineHeight(int line = -1) => Font.LineHeight(FontSize);
    public int GetLineCount() => Lines(AutowrapMode == TextServer.AutowrapMode.Off ? 0 : Size.X).Count;

    // The text broken into lines; with a width, paragraphs wrap at words (or anywhere for Arbitrary).
    private List<string> Lines(float width)
    {
        var result = new List<string>();
        int perLine = width > 0 ? Math.Max(1, (int)(width / Font.Advance(FontSize))) : int.MaxValue;
        foreach (var paragraph in _text.Split('\n'))
        {
            if (paragraph.Length <= perLine) { result.Add(paragraph); continue; }
            if (AutowrapMode == TextServer.AutowrapMode.Arbitrary)
            {
                for (int i = 0; i < paragraph.Length; i += perLine) result.Add(paragraph.Substring(i, Math.Min(perLine, paragraph.Length - i)));
                continue;
            }
            var line = "";
            // A word longer than a whole line stays unbroken on its own line and runs past the
            // width. Godot's WordSmart mode force-breaks such a word.
            foreach (var word in paragraph.Split(' '))
            {
                if (line.Length > 0 && line.Length + 1 + word.Length > perLine) { result.Add(line); line = word; }
                else line = line.Length == 0 ? word : line + " " + word;
            }
            result.Add(line);
        }
        return result;
    }

    // A wrapping label needs one character of width and the height of its lines at its current width.
    internal override Vector2 MinimumSize()
    {
        // The label's "normal" stylebox is ignored here, whereas Godot adds its margins to the
        // minimum size.
        int spacing = ThemeConstantOr("line_spacing", 3), height = Font.LineHeight(FontSize);
        float width = 0;
        if (AutowrapMode != TextServer.AutowrapMode.Off && !_measuring)
        {
            _measuring = true;
            try { width = Size.X; } finally { _measuring = false; }
        }
        var lines = Lines(width);
        int shown = ClipText ? 1 : lines.Count;
        var min = new Vector2(0, shown * height + spacing * (shown - 1));
        if (AutowrapMode != TextServer.AutowrapMode.Off) min.X = 1;
        else if (!ClipText && TextOverrunBehavior == TextServer.OverrunBehavior.NoTrimming)
            min.X = lines.Max(l => l.Length) * Font.Advance(FontSize);
        return min;
    }
}

public partial class BaseButton : Control
{
    public new class SignalName : Control.SignalName
    {
        public static readonly StringName Pressed = "pressed";
        public static readonly StringName Toggled = "toggled";
    }

    public delegate void ToggledEventHandler(bool toggledOn);
    public event Action Pressed;
    public event ToggledEventHandler Toggled;

    private bool _pressed, _pressAttempt;

    public BaseButton() { FocusMode = FocusModeEnum.All; }

    protected override bool RaiseGodotSignal(StringName signal, Variant[] args)
    {
        if (signal == SignalName.Pressed) Pressed?.Invoke();
        else if (signal == SignalName.Toggled) Toggled?.Invoke(args[0].As<bool>());
        else return base.RaiseGodotSignal(signal, args);
        return true;
    }

    public bool Disabled { get; set; }
    public bool ToggleMode { get; set; }

    // Only a toggle button holds a pressed state; a change emits Toggled.
    public bool ButtonPressed
    {
        get => _pressed;
        set
        {
            if (!ToggleMode || _pressed == value) return;
            _pressed = value;
            EmitSignal(SignalName.Toggled, value);
        }
    }

    public void SetPressedNoSignal(bool pressed)
    {
        if (ToggleMode) _pressed = pressed;
    }

    // A left click inside the button (or ui_accept while focused) presses it on release.
    internal override void EngineGuiInput(InputEvent @event)
    {
        if (Disabled) return;
        bool press, release;
        if (@event is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left)
        {
            press = mb.Pressed;
            release = !mb.Pressed && new Rect2(Vector2.Zero, Size).HasPoint(mb.Position);
            if (!press && !release) { _pressAttempt = false; return; }
        }
        else if (@event is not InputEventMouse && @event.IsAction("ui_accept"))
        {
            press = @event.IsPressed();
            release = !press;
        }
        else return;
        if (press) { _pressAttempt = true; return; }
        if (!release || !_pressAttempt) return;
        _pressAttempt = false;
        if (ToggleMode) ButtonPressed = !_pressed;
        EmitSignal(SignalName.Pressed);
    }
}

public partial class Button : BaseButton
{
    public Button() { }

    public string Text { get; set; } = "";
    public Texture2D Icon { get; set; }
    public HorizontalAlignment Alignment { get; set; } = HorizontalAlignment.Center;
    public bool ClipText { get; set; }
    public bool ExpandIcon { get; set; }

    internal override Vector2 MinimumSize()
    {
        // The icon adds nothing to the minimum here, whereas Godot widens it by the icon and the
        // h_separation constant.
        var text = Font.Measure(Text, GetThemeFontSize("font_size"));
        if (ClipText) text.X = 0;
        var style = GetThemeStylebox("normal");
        return style == null ? text : text + new Vector2(style.Margin(0) + style.Margin(2), style.Margin(1) + style.Margin(3));
    }
}

public partial class CheckButton : Button
{
    public CheckButton() { ToggleMode = true; }
}

public partial class ColorRect : Control
{
    public ColorRect() { }

    public Color Color { get; set; } = Colors.White;
}

public partial class TextureRect : Control
{
    public enum ExpandModeEnum : long { KeepSize = 0, IgnoreSize = 1 }
    public enum StretchModeEnum : long { Scale = 0, KeepAspectCentered = 5, KeepAspectCovered = 6 }

    public TextureRect() { MouseFilter = MouseFilterEnum.Pass; }

    /// <summary>
    /// The texture gives no minimum size here, since MinimumSize stays zero. In Godot's KeepSize
    /// expand mode, the texture's size is the minimum.
    /// </summary>
    public Texture2D Texture { get; set; }
    public ExpandModeEnum ExpandMode { get; set; }
    public StretchModeEnum StretchMode { get; set; }
}

public partial class Range : Control
{
    public new class SignalName : Control.SignalName
    {
        public static readonly StringName ValueChanged = "value_changed";
    }

    public delegate void ValueChangedEventHandler(double value);
    public event ValueChangedEventHandler ValueChanged;

    private double _min, _max = 100, _value;

    protected override bool RaiseGodotSignal(StringName signal, Variant[] args)
    {
        if (signal != SignalName.ValueChanged) return base.RaiseGodotSignal(signal, args);
        ValueChanged?.Invoke(args[0].As<double>());
        return true;
    }

    public double MinValue
    {
        get => _min;
        set { _min = value; _max = Math.Max(_max, _min); Value = _value; }
    }

    public double MaxValue
    {
        get => _max;
        set { _max = Math.Max(value, _min); Value = _value; }
    }

    public double Step { get; set; } = 1;

    // Snapped to Step from MinValue, clamped to the range; a change emits ValueChanged.
    public double Value
    {
        get => _value;
        set
        {
            if (Step > 0) value = Math.Round((value - _min) / Step) * Step + _min;
            value = Math.Clamp(value, _min, _max);
            if (_value == value) return;
            _value = value;
            EmitSignal(SignalName.ValueChanged, value);
        }
    }
}

public partial class Slider : Range
{
    public new class SignalName : Range.SignalName
    {
        public static readonly StringName DragStarted = "drag_started";
        public static readonly StringName DragEnded = "drag_ended";
    }

    public event Action DragStarted;

    private bool _dragging;
    private double _dragFrom;

    public Slider() { FocusMode = FocusModeEnum.All; }

    protected override bool RaiseGodotSignal(StringName signal, Variant[] args)
    {
        if (signal != SignalName.DragStarted) return base.RaiseGodotSignal(signal, args);
        DragStarted?.Invoke();
        return true;
    }

    public bool Editable { get; set; } = true;

    /// <summary>
    /// The pointer's x maps across the full width. Godot first takes off the grabber's width and
    /// centres the grab point, so values near either end differ.
    /// </summary>
    private void ValueAt(Vector2 local) =>
        Value = MinValue + Math.Clamp(local.X / Math.Max(1f, Size.X), 0, 1) * (MaxValue - MinValue);

    // Dragging sets the value from the pointer's x; ui_left and ui_right step it.
    internal override void EngineGuiInput(InputEvent @event)
    {
        if (!Editable) return;
        // Mouse wheel events do nothing here, whereas Godot steps a scrollable slider on the
        // wheel.
        if (@event is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left)
        {
            if (mb.Pressed)
            {
                _dragging = true;
                _dragFrom = Value;
                EmitSignal(SignalName.DragStarted);
                ValueAt(mb.Position);
            }
            else if (_dragging)
            {
                _dragging = false;
                EmitSignal(SignalName.DragEnded, Value != _dragFrom);
            }
        }
        else if (@event is InputEventMouseMotion mm && _dragging) ValueAt(mm.Position);
        else if (@event is not InputEventMouse && @event.IsActionPressed("ui_left", true)) { Value -= Step; AcceptEvent(); }
        else if (@event is not InputEventMouse && @event.IsActionPressed("ui_right", true)) { Value += Step; AcceptEvent(); }
    }
}

public partial class HSlider : Slider
{
    public HSlider() { }
}

public partial class ProgressBar : Range
{
    public ProgressBar() { Step = 0.01; }

    public bool ShowPercentage { get; set; } = true;
}
