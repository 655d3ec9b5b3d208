// Stand-in for the Godot engine, written from the game's callers: navigation walks straight to its target and a
// navmesh bake finishes at once.
namespace Godot;

public partial class NavigationAgent3D : Node
{
    public new class SignalName : Node.SignalName
    {
        public static readonly StringName VelocityComputed = "velocity_computed";
    }

    public delegate void VelocityComputedEventHandler(Vector3 safeVelocity);
    public event VelocityComputedEventHandler VelocityComputed;

    private Vector3 _target, _velocity;
    private bool _finished = true, _echoQueued;

    public bool AvoidanceEnabled { get; set; }
    public float AvoidancePriority { get; set; } = 1f;
    public float MaxSpeed { get; set; } = 10f;
    public float PathDesiredDistance { get; set; } = 1f;
    public float Radius { get; set; } = 0.5f;
    public float TargetDesiredDistance { get; set; } = 1f;

    public Vector3 TargetPosition
    {
        get => _target;
        set { _target = value; _finished = false; }
    }

    // With avoidance on, the wanted velocity comes back unchanged in VelocityComputed later in the physics step.
    public Vector3 Velocity
    {
        get => _velocity;
        set
        {
            _velocity = value;
            if (!AvoidanceEnabled || _echoQueued) return;
            _echoQueued = true;
            Callable.From(() => { _echoQueued = false; EmitSignal(SignalName.VelocityComputed, _velocity); }).CallDeferred();
        }
    }

    private Vector3 OwnerPosition => (GetParent() as Node3D)?.GlobalPosition ?? _target;

    public bool IsNavigationFinished()
    {
        if (!_finished && OwnerPosition.DistanceTo(_target) <= PathDesiredDistance) _finished = true;
        return _finished;
    }

    public Vector3 GetNextPathPosition() => IsNavigationFinished() ? OwnerPosition : _target;
    public Vector3 GetFinalPosition() => _target;
    /// <summary>
    /// Always true here, whereas Godot reports true only when the path's final point is within
    /// TargetDesiredDistance of the target.
    /// </summary>
    public bool IsTargetReachable() => true;
    public Vector3[] GetCurrentNavigationPath() => _finished ? System.Array.Empty<Vector3>() : new[] { OwnerPosition, _target };

    protected override bool RaiseGodotSignal(StringName signal, Variant[] args)
    {
        if (signal != SignalName.VelocityComputed) return base.RaiseGodotSignal(signal, args);
        VelocityComputed?.Invoke(args[0].As<Vector3>());
        return true;
    }
}

public partial class NavigationMesh : Resource { }

public partial class NavigationRegion3D : Node3D
{
    public new class SignalName : Node3D.SignalName
    {
        public static readonly StringName BakeFinished = "bake_finished";
    }

    public event System.Action BakeFinished;

    public NavigationMesh NavigationMesh { get; set; }

    // Finishes in this frame's deferred pass, so a caller can still await BakeFinished after asking.
    public void BakeNavigationMesh(bool onThread = true) => Callable.From(() => EmitSignal(SignalName.BakeFinished)).CallDeferred();

    protected override bool RaiseGodotSignal(StringName signal, Variant[] args)
    {
        if (signal != SignalName.BakeFinished) return base.RaiseGodotSignal(signal, args);
        BakeFinished?.Invoke();
        return true;
    }
}

public static class NavigationServer3D
{
    /// <summary>
    /// Returns the point unchanged; Godot snaps it to the nearest point on the map's navmesh.
    /// </summary>
    public static Vector3 MapGetClosestPoint(Rid map, Vector3 toPoint) => toPoint;
    // Never 0: the map counts as synced from the start.
    public static uint MapGetIterationId(Rid map) => 1;
    public static Vector3[] MapGetPath(Rid map, Vector3 origin, Vector3 destination, bool optimize, uint navigationLayers = 1) =>
        new[] { origin, destination };
    /// <summary>
    /// Always the origin here, whereas Godot picks a point on the map's navmesh for the given
    /// layers.
    /// </summary>
    public static Vector3 MapGetRandomPoint(Rid map, uint navigationLayers, bool uniformly) => Vector3.Zero;
}
