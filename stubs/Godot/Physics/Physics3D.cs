// Stand-in for the Godot engine, written from the game's callers: bodies, areas and shapes keep their values;
// queries hit nothing. A character body moves by its velocity and rests on the ground plane y = 0.
using Godot.Collections;

namespace Godot;

public partial class CollisionObject3D : Node3D
{
    private Rid _rid;

    public uint CollisionLayer { get; set; } = 1;
    public uint CollisionMask { get; set; } = 1;
    public Rid GetRid() => _rid.IsValid ? _rid : _rid = Rid.Create();
}

public partial class PhysicsBody3D : CollisionObject3D { }

public partial class StaticBody3D : PhysicsBody3D { }

public partial class RigidBody3D : PhysicsBody3D
{
    public float Mass { get; set; } = 1f;
    /// <summary>
    /// Empty body: the impulse is dropped. In Godot it changes the body's linear velocity by
    /// impulse divided by mass.
    /// </summary>
    public void ApplyCentralImpulse(Vector3 impulse) { }
}

public partial class CharacterBody3D : PhysicsBody3D
{
    private bool _onFloor;

    public Vector3 Velocity { get; set; }

    public bool MoveAndSlide()
    {
        var p = GlobalPosition + Velocity * (float)GetPhysicsProcessDeltaTime();
        _onFloor = p.Y <= 0f && Velocity.Y <= 0f;
        if (_onFloor) { p.Y = 0f; Velocity = new Vector3(Velocity.X, 0f, Velocity.Z); }
        GlobalPosition = p;
        return _onFloor;
    }

    public bool IsOnFloor() => _onFloor;
    /// <summary>
    /// Fixed values here; Godot reports the wall contacts found by the last MoveAndSlide.
    /// </summary>
    public bool IsOnWall() => false;
    public Vector3 GetWallNormal() => Vector3.Zero;
}

public partial class Area3D : CollisionObject3D
{
    public new class SignalName : CollisionObject3D.SignalName
    {
        public static readonly StringName BodyEntered = "body_entered";
        public static readonly StringName BodyExited = "body_exited";
    }

    public delegate void BodyEnteredEventHandler(Node3D body);
    public delegate void BodyExitedEventHandler(Node3D body);
    public event BodyEnteredEventHandler BodyEntered;
    public event BodyExitedEventHandler BodyExited;

    public bool Monitorable { get; set; } = true;
    public bool Monitoring { get; set; } = true;
    private readonly System.Collections.Generic.List<Node3D> _overlap = new();
    public Array<Node3D> GetOverlappingBodies() => new(_overlap);

    // Each physics tick: the bodies on the mask whose origin lies inside one of the area's shapes enter or exit.
    internal override void EnginePhysicsProcess(double delta)
    {
        if (!Monitoring) return;
        var now = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(System.Linq.Enumerable.OfType<PhysicsBody3D>(GetTree().AllNodes()),
            b => (b.CollisionLayer & CollisionMask) != 0 && Contains(b.GlobalPosition)));
        foreach (var gone in _overlap.FindAll(b => !now.Contains(b as PhysicsBody3D))) { _overlap.Remove(gone); EmitSignal(SignalName.BodyExited, gone); }
        foreach (var body in now.FindAll(b => !_overlap.Contains(b))) { _overlap.Add(body); EmitSignal(SignalName.BodyEntered, body); }
    }

    private bool Contains(Vector3 point)
    {
        foreach (var child in Children)
        {
            if (child is not CollisionShape3D { Disabled: false } shape) continue;
            var p = shape.GlobalTransform.AffineInverse() * point;
            // A capsule is tested here as a cylinder of the full Height. Godot's capsule Height
            // includes the rounded ends, so points near a capsule's rim count as inside here but
            // not in Godot.
            if (shape.Shape switch
                {
                    BoxShape3D box => Mathf.Abs(p.X) <= box.Size.X / 2 && Mathf.Abs(p.Y) <= box.Size.Y / 2 && Mathf.Abs(p.Z) <= box.Size.Z / 2,
                    CylinderShape3D c => p.X * p.X + p.Z * p.Z <= c.Radius * c.Radius && Mathf.Abs(p.Y) <= c.Height / 2,
                    CapsuleShape3D c => p.X * p.X + p.Z * p.Z <= c.Radius * c.Radius && Mathf.Abs(p.Y) <= c.Height / 2,
                    _ => false,
                }) return true;
        }
        return false;
    }

    protected override bool RaiseGodotSignal(StringName signal, Variant[] args)
    {
        if (signal == SignalName.BodyEntered) BodyEntered?.Invoke(args[0].As<Node3D>());
        else if (signal == SignalName.BodyExited) BodyExited?.Invoke(args[0].As<Node3D>());
        else return base.RaiseGodotSignal(signal, args);
        return true;
    }
}

public partial class CollisionShape3D : Node3D
{
    public bool Disabled { get; set; }
    public Shape3D Shape { get; set; }
}

public partial class Shape3D : Resource { }

public partial class BoxShape3D : Shape3D
{
    public Vector3 Size { get; set; } = new Vector3(1, 1, 1);
}

public partial class CapsuleShape3D : Shape3D
{
    public float Height { get; set; } = 2f;
    public float Radius { get; set; } = 0.5f;
}

public partial class CylinderShape3D : Shape3D
{
    public float Height { get; set; } = 2f;
    public float Radius { get; set; } = 0.5f;
}

public partial class PhysicsDirectSpaceState3D : GodotObject
{
    public Dictionary IntersectRay(PhysicsRayQueryParameters3D parameters) => new();
    public Array<Dictionary> IntersectShape(PhysicsShapeQueryParameters3D parameters, int maxResults = 32) => new();
}

public partial class PhysicsRayQueryParameters3D : RefCounted
{
    public Vector3 From { get; set; }
    public Vector3 To { get; set; }
    public uint CollisionMask { get; set; } = uint.MaxValue;
    public Array<Rid> Exclude { get; set; } = new();
    public bool CollideWithAreas { get; set; }
    public bool HitFromInside { get; set; }

    public static PhysicsRayQueryParameters3D Create(Vector3 from, Vector3 to, uint collisionMask = 4294967295, Array<Rid> exclude = null) =>
        new() { From = from, To = to, CollisionMask = collisionMask, Exclude = exclude ?? new() };
}

public partial class PhysicsShapeQueryParameters3D : RefCounted
{
    public uint CollisionMask { get; set; } = uint.MaxValue;
    public Array<Rid> Exclude { get; set; } = new();
    public Resource Shape { get; set; }
    public Transform3D Transform { get; set; } = Transform3D.Identity;
}
