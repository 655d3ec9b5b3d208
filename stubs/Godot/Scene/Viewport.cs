// Stand-in for the Godot engine, written from the game's callers: Viewport, Window and World3D (nothing renders).
using System;
using System.Linq;

namespace Godot;

public partial class Viewport : Node
{
    public new class SignalName : Node.SignalName
    {
        public static readonly StringName SizeChanged = "size_changed";
    }

    public event Action SizeChanged;
    private bool _inputHandled;
    private World3D _world3D;

    protected override bool RaiseGodotSignal(StringName signal, Variant[] args)
    {
        if (signal != SignalName.SizeChanged) return base.RaiseGodotSignal(signal, args);
        SizeChanged?.Invoke();
        return true;
    }

    public World3D World3D { get => _world3D ??= new World3D(); set => _world3D = value; }

    /// <summary>The current camera, else the first camera inside this viewport.</summary>
    public Camera3D GetCamera3D()
    {
        var current = Camera3D.CurrentCamera;
        if (IsInstanceValid(current) && current.IsInsideTree() && current.GetViewport() == this) return current;
        return Descendants().OfType<Camera3D>().FirstOrDefault(c => c.GetViewport() == this);
    }

    /// <summary>A blank image of the visible size: nothing renders.</summary>
    public ViewportTexture GetTexture() => new() { Size = GetVisibleRect().Size };

    /// <summary>The project's viewport size, or the content scale size when the window scales in Viewport mode.</summary>
    public Rect2 GetVisibleRect()
    {
        if (this is Window w && w.ContentScaleMode != Window.ContentScaleModeEnum.Disabled && w.ContentScaleSize.X > 0)
            return new Rect2(0, 0, w.ContentScaleSize.X, w.ContentScaleSize.Y);
        return new Rect2(0, 0, ProjectSettings.ViewportWidth, ProjectSettings.ViewportHeight);
    }

    public void SetInputAsHandled() => _inputHandled = true;
    public bool IsInputHandled() => _inputHandled;

    /// <summary>_Input in reverse tree order, then the GUI, then _UnhandledInput in reverse tree order.</summary>
    public void PushInput(InputEvent @event, bool inLocalCoords = false)
    {
        _inputHandled = false;
        var nodes = Descendants().Prepend(this).Reverse().ToList();
        foreach (var n in nodes)
        {
            if (_inputHandled) return;
            if (n.IsInsideTree() && n.CanProcess() && n.IsProcessingInput()) SceneTree.Guard(() => n._Input(@event));
        }
        if (_inputHandled) return;
        GuiInput(@event);
        foreach (var n in nodes)
        {
            if (_inputHandled) return;
            if (n.IsInsideTree() && n.CanProcess() && n.IsProcessingUnhandledInput()) SceneTree.Guard(() => n._UnhandledInput(@event));
        }
    }

    /// <summary>The GUI pass of PushInput; the Control part of the stand-in implements it (with GuiGetFocusOwner,
    /// GuiGetHoveredControl, GuiReleaseFocus) in its own part of this partial class.</summary>
    partial void GuiInput(InputEvent @event);
}

public partial class Window : Viewport
{
    public enum ContentScaleModeEnum { Disabled = 0, Viewport = 2 }
    public enum ContentScaleAspectEnum { Ignore = 0 }

    public float ContentScaleFactor { get; set; } = 1;
    public ContentScaleModeEnum ContentScaleMode { get; set; }
    public ContentScaleAspectEnum ContentScaleAspect { get; set; }
    public Vector2I ContentScaleSize { get; set; }
}

public partial class World3D : Resource
{
    private PhysicsDirectSpaceState3D _space;
    private Rid _navigationMap;
    public PhysicsDirectSpaceState3D DirectSpaceState => _space ??= new PhysicsDirectSpaceState3D();
    public Rid NavigationMap => _navigationMap.IsValid ? _navigationMap : _navigationMap = Rid.Create();
}

public partial class ViewportTexture : Texture2D
{
    internal Vector2 Size;
    public override Image GetImage() => Image.CreateEmpty(Math.Max(1, (int)Size.X), Math.Max(1, (int)Size.Y), false, Image.Format.Rgba8);
}
