// Stand-in for the Godot engine, written from the game's callers: Control. Its rect follows Godot's rules from
// anchors, offsets, grow directions and minimum size (or its Container parent), worked out when read; theme items
// come from overrides, then the Themes of the control and its ancestors.
using System;
using System.Collections.Generic;

namespace Godot;

public partial class Control : CanvasItem
{
    public new class SignalName : CanvasItem.SignalName
    {
        public static readonly StringName GuiInput = "gui_input";
        public static readonly StringName MouseEntered = "mouse_entered";
        public static readonly StringName Resized = "resized";
    }
    public new class MethodName : CanvasItem.MethodName { }

    public enum FocusModeEnum : long { None = 0, All = 2 }
    public enum GrowDirection : long { Begin = 0, End = 1, Both = 2 }
    public enum LayoutPreset : long
    {
        TopLeft = 0, TopRight = 1, BottomLeft = 2, BottomRight = 3, CenterLeft = 4, CenterTop = 5, CenterRight = 6,
        CenterBottom = 7, Center = 8, LeftWide = 9, TopWide = 10, RightWide = 11, BottomWide = 12, VcenterWide = 13,
        HcenterWide = 14, FullRect = 15,
    }
    public enum LayoutPresetMode : long { Minsize = 0, KeepWidth = 1, KeepHeight = 2 }
    public enum MouseFilterEnum : long { Stop = 0, Pass = 1, Ignore = 2 }
    [Flags]
    public enum SizeFlags : long { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3, ShrinkCenter = 4, ShrinkEnd = 8 }

    public delegate void GuiInputEventHandler(InputEvent @event);
    public event GuiInputEventHandler GuiInput;
    public event Action MouseEntered;
    public event Action Resized;

    protected override bool RaiseGodotSignal(StringName signal, Variant[] args)
    {
        if (signal == SignalName.GuiInput) GuiInput?.Invoke(args[0].As<InputEvent>());
        else if (signal == SignalName.MouseEntered) MouseEntered?.Invoke();
        else if (signal == SignalName.Resized) Resized?.Invoke();
        else return base.RaiseGodotSignal(signal, args);
        return true;
    }

    // Indexed by side: left, top, right, bottom.
    private readonly float[] _anchor = new float[4];
    private readonly float[] _offset = new float[4];
    private Vector2 _lastSize;
    private bool _sizeSeen;

    public Control() { }

    public float AnchorLeft { get => _anchor[0]; set => SetAnchor(0, value); }
    public float AnchorTop { get => _anchor[1]; set => SetAnchor(1, value); }
    public float AnchorRight { get => _anchor[2]; set => SetAnchor(2, value); }
    public float AnchorBottom { get => _anchor[3]; set => SetAnchor(3, value); }
    public float OffsetLeft { get => _offset[0]; set { _offset[0] = value; CheckResized(); } }
    public float OffsetTop { get => _offset[1]; set { _offset[1] = value; CheckResized(); } }
    public float OffsetRight { get => _offset[2]; set { _offset[2] = value; CheckResized(); } }
    public float OffsetBottom { get => _offset[3]; set { _offset[3] = value; CheckResized(); } }

    public GrowDirection GrowHorizontal { get; set; } = GrowDirection.End;
    public GrowDirection GrowVertical { get; set; } = GrowDirection.End;
    public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
    public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;
    public Vector2 CustomMinimumSize { get; set; }
    public Vector2 Scale { get; set; } = Vector2.One;
    public Vector2 PivotOffset { get; set; }
    public bool ClipContents { get; set; }
    public string TooltipText { get; set; } = "";
    public MouseFilterEnum MouseFilter { get; set; } = MouseFilterEnum.Stop;
    public FocusModeEnum FocusMode { get; set; } = FocusModeEnum.None;
    public Theme Theme { get; set; }
    public StringName ThemeTypeVariation { get; set; } = "";

    // ---- rect ----

    // The rect anchors refer to: the parent control's, else the viewport's visible rect.
    private Vector2 ParentSize() => GetParent() switch
    {
        Control parent => parent.Size,
        _ => IsInsideTree() ? GetViewport()?.GetVisibleRect().Size ?? Vector2.Zero : Vector2.Zero,
    };

    private float AnchorRange(int side) => side % 2 == 0 ? ParentSize().X : ParentSize().Y;

    private Rect2 ComputeRect()
    {
        // While the child is visible, a container's slot wins, so offsets set on such a child stay
        // stored but unused until the child is hidden or leaves the container. Godot instead
        // overwrites the child's rect when the container sorts.
        if (GetParent() is Container container && Visible && container.ChildRect(this) is Rect2 slot) return slot;
        var parent = ParentSize();
        float left = _anchor[0] * parent.X + _offset[0], top = _anchor[1] * parent.Y + _offset[1];
        float right = _anchor[2] * parent.X + _offset[2], bottom = _anchor[3] * parent.Y + _offset[3];
        var pos = new Vector2(left, top);
        var size = new Vector2(right - left, bottom - top);
        var min = GetCombinedMinimumSize();
        if (min.X > size.X)
        {
            if (GrowHorizontal == GrowDirection.Begin) pos.X += size.X - min.X;
            else if (GrowHorizontal == GrowDirection.Both) pos.X += 0.5f * (size.X - min.X);
            size.X = min.X;
        }
        if (min.Y > size.Y)
        {
            if (GrowVertical == GrowDirection.Begin) pos.Y += size.Y - min.Y;
            else if (GrowVertical == GrowDirection.Both) pos.Y += 0.5f * (size.Y - min.Y);
            size.Y = min.Y;
        }
        return new Rect2(pos, size);
    }

    // Offsets that put the control at rect with its current anchors.
    private void SetOffsetsFor(Rect2 rect)
    {
        var parent = ParentSize();
        _offset[0] = rect.Position.X - _anchor[0] * parent.X;
        _offset[1] = rect.Position.Y - _anchor[1] * parent.Y;
        _offset[2] = rect.End.X - _anchor[2] * parent.X;
        _offset[3] = rect.End.Y - _anchor[3] * parent.Y;
        CheckResized();
    }

    public Vector2 Position
    {
        get => ComputeRect().Position;
        set => SetOffsetsFor(new Rect2(value, Size));
    }

    public Vector2 Size
    {
        get
        {
            var size = ComputeRect().Size;
            SizeKnown(size);
            return size;
        }
        set => SetOffsetsFor(new Rect2(Position, value.Max(GetCombinedMinimumSize())));
    }

    internal override Transform2D LocalTransform
    {
        get
        {
            // No rotation enters the transform, only Scale about PivotOffset and then Position,
            // whereas Godot also rotates about the pivot.
            var t = new Transform2D(0, Scale, 0, Position + PivotOffset);
            t.Origin -= t.BasisXform(PivotOffset);
            return t;
        }
    }

    public Vector2 GlobalPosition
    {
        get => GetGlobalTransform().Origin;
        set => Position = GetParent() is CanvasItem parent ? parent.GetGlobalTransform().AffineInverse() * value : value;
    }

    public Rect2 GetGlobalRect()
    {
        var t = GetGlobalTransform();
        return new Rect2(t.Origin, new Vector2(t.X.Length(), t.Y.Length()) * Size);
    }

    // What the control needs at least (text, children, margins); CustomMinimumSize is added on top.
    internal virtual Vector2 MinimumSize() => Vector2.Zero;
    public Vector2 GetCombinedMinimumSize() => MinimumSize().Max(CustomMinimumSize);

    // Godot's set_anchor: without keepOffset the rect stays where it is; a crossed opposite anchor is pushed along.
    private void SetAnchor(int side, float value, bool keepOffset = false)
    {
        int opposite = (side + 2) % 4;
        float range = AnchorRange(side);
        float previous = _offset[side] + _anchor[side] * range, previousOpposite = _offset[opposite] + _anchor[opposite] * range;
        _anchor[side] = value;
        if ((side < 2 && _anchor[side] > _anchor[opposite]) || (side >= 2 && _anchor[side] < _anchor[opposite]))
            _anchor[opposite] = value;
        if (!keepOffset)
        {
            _offset[side] = previous - _anchor[side] * range;
            _offset[opposite] = previousOpposite - _anchor[opposite] * range;
        }
        CheckResized();
    }

    private static (float l, float t, float r, float b) PresetAnchors(LayoutPreset p) => p switch
    {
        LayoutPreset.TopLeft => (0, 0, 0, 0),
        LayoutPreset.TopRight => (1, 0, 1, 0),
        LayoutPreset.BottomLeft => (0, 1, 0, 1),
        LayoutPreset.BottomRight => (1, 1, 1, 1),
        LayoutPreset.CenterLeft => (0, 0.5f, 0, 0.5f),
        LayoutPreset.CenterTop => (0.5f, 0, 0.5f, 0),
        LayoutPreset.CenterRight => (1, 0.5f, 1, 0.5f),
        LayoutPreset.CenterBottom => (0.5f, 1, 0.5f, 1),
        LayoutPreset.Center => (0.5f, 0.5f, 0.5f, 0.5f),
        LayoutPreset.LeftWide => (0, 0, 0, 1),
        LayoutPreset.TopWide => (0, 0, 1, 0),
        LayoutPreset.RightWide => (1, 0, 1, 1),
        LayoutPreset.BottomWide => (0, 1, 1, 1),
        LayoutPreset.VcenterWide => (0.5f, 0, 0.5f, 1),
        LayoutPreset.HcenterWide => (0, 0.5f, 1, 0.5f),
        _ => (0, 0, 1, 1),
    };

    public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false)
    {
        var (l, t, r, b) = PresetAnchors(preset);
        SetAnchor(0, l, keepOffsets);
        SetAnchor(1, t, keepOffsets);
        SetAnchor(2, r, keepOffsets);
        SetAnchor(3, b, keepOffsets);
    }

    public void SetAnchorsAndOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0)
    {
        SetAnchorsPreset(preset);
        var size = Size;
        var min = GetCombinedMinimumSize();
        if (resizeMode is LayoutPresetMode.Minsize or LayoutPresetMode.KeepHeight) size.X = min.X;
        if (resizeMode is LayoutPresetMode.Minsize or LayoutPresetMode.KeepWidth) size.Y = min.Y;
        var parent = ParentSize();
        // Per axis: a wide preset spans the parent less the margin; otherwise the control sits at its anchor point.
        (float begin, float end) Axis(float a0, float a1, float extent, float range)
        {
            if (a0 != a1) return (margin, range - margin);
            float begin = a0 == 0 ? margin : a0 == 1 ? range - extent - margin : range * 0.5f - extent / 2;
            return (begin, begin + extent);
        }
        var (x0, x1) = Axis(_anchor[0], _anchor[2], size.X, parent.X);
        var (y0, y1) = Axis(_anchor[1], _anchor[3], size.Y, parent.Y);
        _offset[0] = x0 - _anchor[0] * parent.X;
        _offset[2] = x1 - _anchor[2] * parent.X;
        _offset[1] = y0 - _anchor[1] * parent.Y;
        _offset[3] = y1 - _anchor[3] * parent.Y;
        CheckResized();
    }

    // Resized: emitted when a size change is seen (on a setter, or each frame while someone listens).
    private void SizeKnown(Vector2 size)
    {
        // The first read only records a baseline. A later change is caught only when Size is read,
        // which happens in an offset or anchor setter or each frame, and only while a C# handler
        // is attached. Godot emits resized as the rect itself changes, whether or not anything
        // listens.
        bool changed = _sizeSeen && size != _lastSize;
        _lastSize = size;
        _sizeSeen = true;
        if (changed && IsInsideTree()) EmitSignal(SignalName.Resized);
    }

    private void CheckResized()
    {
        if (Resized != null && IsInsideTree()) _ = Size;
    }

    internal override void EngineProcess(double delta)
    {
        base.EngineProcess(delta);
        CheckResized();
    }

    // ---- focus and input ----
    public void GrabFocus()
    {
        if (FocusMode == FocusModeEnum.None || !IsInsideTree()) return;
        GetViewport()?.GuiSetFocus(this);
    }

    public bool HasFocus() => GetViewport()?.GuiGetFocusOwner() == this;
    public void AcceptEvent() => GetViewport()?.SetInputAsHandled();

    public virtual void _GuiInput(InputEvent @event) { }
    // The engine's own handling of GUI input (buttons, sliders), after the script's _GuiInput.
    internal virtual void EngineGuiInput(InputEvent @event) { }

    // ---- theme ----
    private Dictionary<string, object> _overrides;

    private void Override(string kind, string name, object value) => (_overrides ??= new())[kind + "/" + name] = value;
    public void AddThemeColorOverride(StringName name, Color color) => Override("colors", name, color);
    public void AddThemeConstantOverride(StringName name, int constant) => Override("constants", name, constant);
    public void AddThemeFontSizeOverride(StringName name, int fontSize) => Override("font_sizes", name, fontSize);
    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => Override("styles", name, stylebox);

    // The type names looked up in themes: the variation, then the class and its engine base classes.
    private IEnumerable<string> ThemeTypes()
    {
        if (ThemeTypeVariation is not null && !ThemeTypeVariation.IsEmpty) yield return ThemeTypeVariation;
        for (var t = GetType(); t != null && t != typeof(CanvasItem); t = t.BaseType)
            if (t.Namespace == "Godot") yield return t.Name;
    }

    /// <summary>
    /// Only overrides and the Themes of this control and its ancestors are searched. A missing
    /// color gives opaque black, a font size gives ThemeDB.FallbackFontSize and a stylebox gives
    /// null. Godot instead falls back to the project theme and then the engine's default theme.
    /// </summary>
    private bool TryThemeItem(string kind, StringName name, StringName themeType, out object value)
    {
        bool own = themeType is null || themeType.IsEmpty || themeType == GetType().Name || themeType == ThemeTypeVariation;
        if (own && _overrides != null && _overrides.TryGetValue(kind + "/" + name, out value)) return true;
        var types = themeType is null || themeType.IsEmpty ? ThemeTypes() : new[] { (string)themeType };
        for (Node n = this; n != null; n = n.GetParent())
        {
            if (n is Control { Theme: Theme theme })
                foreach (var type in types)
                    if (theme.TryGetItem(type, kind, name, out value)) return true;
        }
        value = null;
        return false;
    }

    public Color GetThemeColor(StringName name, StringName themeType = null) =>
        TryThemeItem("colors", name, themeType, out var v) ? (Color)v : new Color(0, 0, 0);
    public int GetThemeFontSize(StringName name, StringName themeType = null) =>
        TryThemeItem("font_sizes", name, themeType, out var v) ? (int)v : ThemeDB.FallbackFontSize;
    public StyleBox GetThemeStylebox(StringName name, StringName themeType = null) =>
        TryThemeItem("styles", name, themeType, out var v) ? (StyleBox)v : null;
    public Font GetThemeDefaultFont()
    {
        for (Node n = this; n != null; n = n.GetParent())
            if (n is Control { Theme.DefaultFont: Font font }) return font;
        return ThemeDB.FallbackFont;
    }

    // Theme constant with Godot's default-theme value when neither an override nor a theme sets it.
    internal int ThemeConstantOr(string name, int fallback) =>
        TryThemeItem("constants", name, null, out var v) ? (int)v : fallback;
}
