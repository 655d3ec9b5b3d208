// Stand-in for the Godot engine, written from the game's callers: CanvasItem, CanvasLayer and the viewport's GUI part
// (focus, hover, input to controls). Nothing is drawn: _Draw runs when asked, the Draw* calls record nothing.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class CanvasItem : Node
{
    public new class SignalName : Node.SignalName
    {
        public static readonly StringName VisibilityChanged = "visibility_changed";
    }
    public new class MethodName : Node.MethodName { }

    public event Action VisibilityChanged;

    private bool _visible = true, _redrawQueued;

    protected override bool RaiseGodotSignal(StringName signal, Variant[] args)
    {
        if (signal != SignalName.VisibilityChanged) return base.RaiseGodotSignal(signal, args);
        VisibilityChanged?.Invoke();
        return true;
    }

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            if (IsInsideTree()) PropagateVisibilityChanged();
        }
    }

    public Color Modulate { get; set; } = Colors.White;
    public Color SelfModulate { get; set; } = Colors.White;
    public Material Material { get; set; }
    public bool ShowBehindParent { get; set; }

    // Visible itself and up through parent items; an item under a CanvasLayer follows the layer.
    public bool IsVisibleInTree()
    {
        if (!IsInsideTree()) return false;
        for (Node n = this; ; n = n.GetParent())
        {
            if (n is CanvasItem ci) { if (!ci._visible) return false; continue; }
            return n is not CanvasLayer layer || layer.Visible;
        }
    }

    internal void PropagateVisibilityChanged()
    {
        if (!IsVisibleInTree()) _redrawQueued = false; else QueueRedraw();
        EmitSignal(SignalName.VisibilityChanged);
        foreach (var c in Children.ToArray())
            if (c is CanvasItem ci && ci._visible) ci.PropagateVisibilityChanged();
    }

    internal override void EngineNotification(int what)
    {
        base.EngineNotification(what);
        if (what == NotificationEnterTree) QueueRedraw();
    }

    // _Draw runs at the next deferred flush, as in Godot, while the item is visible.
    public void QueueRedraw()
    {
        if (_redrawQueued) return;
        _redrawQueued = true;
        SceneTree.Defer(() =>
        {
            if (!_redrawQueued) return;
            _redrawQueued = false;
            if (IsInstanceValid(this) && IsVisibleInTree()) _Draw();
        });
    }

    public virtual void _Draw() { }

    public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1, bool antialiased = false) { }
    public void DrawCircle(Vector2 position, float radius, Color color) { }
    public void DrawColoredPolygon(Vector2[] points, Color color, Vector2[] uvs = null, Texture2D texture = null) { }
    public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1, bool antialiased = false) { }
    public void DrawPolyline(Vector2[] points, Color color, float width = -1, bool antialiased = false) { }
    public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1, bool antialiased = false) { }
    public void DrawRect(Rect2 rect, Color color, bool filled, float width) { }
    public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1, int fontSize = 16,
        Color? modulate = null, TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) { }

    // Local 2D transform relative to the parent item (Controls: position, scale, pivot).
    internal virtual Transform2D LocalTransform => Transform2D.Identity;

    public Transform2D GetGlobalTransform() =>
        GetParent() is CanvasItem parent ? parent.GetGlobalTransform() * LocalTransform : LocalTransform;
    // Canvas layers and the viewport's canvas transform are identity here.
    public Transform2D GetGlobalTransformWithCanvas() => GetGlobalTransform();
    public Rect2 GetViewportRect() => GetViewport()?.GetVisibleRect() ?? new Rect2();
}

public partial class CanvasLayer : Node
{
    public new class SignalName : Node.SignalName
    {
        public static readonly StringName VisibilityChanged = "visibility_changed";
    }
    public new class MethodName : Node.MethodName { }

    private bool _visible = true;

    public int Layer { get; set; } = 1;

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            if (!IsInsideTree()) return;
            EmitSignal(SignalName.VisibilityChanged);
            foreach (var c in Children.ToArray())
                if (c is CanvasItem ci && ci.Visible) ci.PropagateVisibilityChanged();
        }
    }
}

// The GUI part of the viewport: keyboard focus, the hovered control, and input to controls.
public partial class Viewport
{
    private Control _guiFocus, _guiHovered, _guiMouseFocus;

    private static bool Live(Control c) => c != null && IsInstanceValid(c) && c.IsVisibleInTree();

    public Control GuiGetFocusOwner() => Live(_guiFocus) ? _guiFocus : null;
    public Control GuiGetHoveredControl() => Live(_guiHovered) ? _guiHovered : null;
    internal void GuiSetFocus(Control c) => _guiFocus = c;

    partial void GuiInput(InputEvent @event)
    {
        Vector2? point = @event switch
        {
            InputEventMouse m => m.Position,
            InputEventScreenTouch t => t.Position,
            InputEventScreenDrag d => d.Position,
            _ => null,
        };
        if (point is not Vector2 p)
        {
            if (GuiGetFocusOwner() is Control focus) GuiCall(focus, @event, false);
            return;
        }
        var hit = GuiFindControl(p);
        if (@event is InputEventMouseMotion)
        {
            if (hit != _guiHovered)
            {
                // Only the newly hovered control gets mouse_entered here; the control left behind
                // gets no mouse_exited, which Godot emits.
                _guiHovered = hit;
                hit?.EmitSignal(Control.SignalName.MouseEntered);
            }
            if (Live(_guiMouseFocus)) hit = _guiMouseFocus; // a drag keeps going to the pressed control
        }
        else if (@event is InputEventMouseButton mb)
        {
            if (mb.Pressed)
            {
                _guiMouseFocus = hit;
                if (hit != null && mb.ButtonIndex == MouseButton.Left && hit.FocusMode != Control.FocusModeEnum.None) hit.GrabFocus();
            }
            else
            {
                if (Live(_guiMouseFocus)) hit = _guiMouseFocus;
                _guiMouseFocus = null;
            }
        }
        if (hit != null) GuiCall(hit, @event, true);
    }

    // Gives the event to the control, then up through its parents while they pass it on.
    private void GuiCall(Control control, InputEvent @event, bool pointer)
    {
        for (Node n = control; n is CanvasItem; n = n.GetParent())
        {
            if (n is not Control c) continue;
            if (c.MouseFilter != Control.MouseFilterEnum.Ignore)
            {
                var local = pointer ? Localized(@event, c) : @event;
                c.EmitSignal(Control.SignalName.GuiInput, local);
                if (!IsInputHandled()) SceneTree.Guard(() => c._GuiInput(local));
                if (!IsInputHandled()) SceneTree.Guard(() => c.EngineGuiInput(local));
            }
            if (IsInputHandled() || !pointer || !c.IsInsideTree()) return;
            if (c.MouseFilter == Control.MouseFilterEnum.Stop) { SetInputAsHandled(); return; }
        }
    }

    private static InputEvent Localized(InputEvent e, Control c)
    {
        var copy = (InputEvent)e.Duplicate();
        var toLocal = c.GetGlobalTransformWithCanvas().AffineInverse();
        switch (copy)
        {
            case InputEventMouse m: m.Position = toLocal * m.Position; break;
            case InputEventScreenTouch t: t.Position = toLocal * t.Position; break;
            case InputEventScreenDrag d: d.Position = toLocal * d.Position; break;
        }
        return copy;
    }

    // Topmost control under the point: higher canvas layers first, later items above earlier ones, children above parents.
    internal Control GuiFindControl(Vector2 point)
    {
        var roots = new List<(CanvasItem item, int layer, int order)>();
        int order = 0;
        foreach (var n in Descendants())
        {
            if (n is not CanvasItem ci || n.GetParent() is CanvasItem) continue;
            int layer = 0;
            for (var a = n.GetParent(); a != null && a != this; a = a.GetParent())
                if (a is CanvasLayer cl) { if (!cl.Visible) layer = int.MinValue; else layer = cl.Layer; break; }
            if (layer != int.MinValue) roots.Add((ci, layer, order++));
        }
        foreach (var (item, _, _) in roots.OrderByDescending(r => r.layer).ThenByDescending(r => r.order))
            if (FindAt(item, point) is Control hit) return hit;
        return null;
    }

    private static Control FindAt(CanvasItem item, Vector2 point)
    {
        if (!item.Visible) return null;
        var c = item as Control;
        bool inside = c != null && new Rect2(Vector2.Zero, c.Size).HasPoint(c.GetGlobalTransformWithCanvas().AffineInverse() * point);
        if (c == null || !c.ClipContents || inside)
        {
            var kids = item.Children;
            for (int i = kids.Count - 1; i >= 0; i--)
                if (kids[i] is CanvasItem child && FindAt(child, point) is Control hit) return hit;
        }
        return c != null && inside && c.MouseFilter != Control.MouseFilterEnum.Ignore ? c : null;
    }
}
