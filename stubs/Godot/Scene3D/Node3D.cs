// Stand-in for the Godot engine, written from the game's callers: Node3D with real transforms through the parent chain.
using System;

namespace Godot;

public partial class Node3D : Node
{
    // Position, Euler rotation (YXZ) and scale are kept apart, so what was set reads back.
    private Vector3 _position, _rotation, _scale = Vector3.One;
    private bool _visible = true;

    public Vector3 Position { get => _position; set => _position = value; }
    public Vector3 Rotation { get => _rotation; set => _rotation = value; }
    public Vector3 RotationDegrees
    {
        get => new(Mathf.RadToDeg(_rotation.X), Mathf.RadToDeg(_rotation.Y), Mathf.RadToDeg(_rotation.Z));
        set => _rotation = new(Mathf.DegToRad(value.X), Mathf.DegToRad(value.Y), Mathf.DegToRad(value.Z));
    }
    public Vector3 Scale { get => _scale; set => _scale = value; }
    public bool TopLevel { get; set; }

    public Basis Basis
    {
        get => Compose(_rotation, _scale);
        // Scale comes from column lengths, so it is never negative here and a mirrored basis reads
        // back unmirrored; Godot gives the scale the determinant's sign.
        set { _scale = new(value.X.Length(), value.Y.Length(), value.Z.Length()); _rotation = EulerOf(value); }
    }

    public Transform3D Transform
    {
        get => new(Basis, _position);
        set { Basis = value.Basis; _position = value.Origin; }
    }

    public Transform3D GlobalTransform
    {
        get { var p = SpaceParent(); return p == null ? Transform : p.GlobalTransform * Transform; }
        set { var p = SpaceParent(); Transform = p == null ? value : p.GlobalTransform.AffineInverse() * value; }
    }

    public Vector3 GlobalPosition
    {
        get => GlobalTransform.Origin;
        set { var p = SpaceParent(); _position = p == null ? value : p.GlobalTransform.AffineInverse() * value; }
    }

    public Basis GlobalBasis { get => GlobalTransform.Basis; set => GlobalTransform = new(value, GlobalPosition); }

    public Node3D GetParentNode3D() => GetParent() as Node3D;
    private Node3D SpaceParent() => TopLevel ? null : GetParentNode3D();

    public Vector3 ToLocal(Vector3 globalPoint) => GlobalTransform.AffineInverse() * globalPoint;
    public Vector3 ToGlobal(Vector3 localPoint) => GlobalTransform * localPoint;

    public void LookAt(Vector3 target, Vector3? up) => LookAt(target, up, false);
    public void LookAt(Vector3 target, Vector3? up = null, bool useModelFront = false)
    {
        var origin = GlobalPosition;
        var scale = _scale;
        GlobalTransform = new(Basis.LookingAt(target - origin, up ?? Vector3.Up, useModelFront), origin);
        _scale = scale;
    }

    public void RotateY(float angle)
    {
        var b = Basis;
        Basis = new Basis(b.X.Rotated(Vector3.Up, angle), b.Y.Rotated(Vector3.Up, angle), b.Z.Rotated(Vector3.Up, angle));
    }

    public void RotateObjectLocal(Vector3 axis, float angle) => Basis = Basis * new Basis(axis, angle);

    public bool Visible { get => _visible; set => _visible = value; }
    public bool IsVisibleInTree()
    {
        for (Node3D n = this; n != null; n = n.GetParentNode3D())
            if (!n._visible) return false;
        return IsInsideTree();
    }

    public World3D GetWorld3D() => GetViewport()?.World3D;

    // Basis from YXZ Euler angles (Ry * Rx * Rz), columns scaled.
    internal static Basis Compose(Vector3 r, Vector3 s)
    {
        float cx = MathF.Cos(r.X), sx = MathF.Sin(r.X), cy = MathF.Cos(r.Y), sy = MathF.Sin(r.Y), cz = MathF.Cos(r.Z), sz = MathF.Sin(r.Z);
        return new Basis(
            new Vector3(cy * cz + sy * sx * sz, cx * sz, -sy * cz + cy * sx * sz) * s.X,
            new Vector3(-cy * sz + sy * sx * cz, cx * cz, sy * sz + cy * sx * cz) * s.Y,
            new Vector3(sy * cx, -sx, cy * cx) * s.Z);
    }

    // YXZ Euler angles of a basis, scale removed.
    internal static Vector3 EulerOf(Basis b)
    {
        Vector3 c0 = b.X.Normalized(), c1 = b.Y.Normalized(), c2 = b.Z.Normalized();
        float m12 = c2.Y;
        if (MathF.Abs(m12) < 0.9999999f)
            return new(MathF.Asin(-m12), MathF.Atan2(c2.X, c2.Z), MathF.Atan2(c0.Y, c1.Y));
        return new(m12 < 0 ? Mathf.Pi / 2 : -Mathf.Pi / 2, MathF.Atan2(-c0.Z, c0.X), 0);
    }
}

public partial class Marker3D : Node3D { }

public partial class AudioListener3D : Node3D
{
    /// <summary>
    /// Does nothing here; in Godot this makes the listener the current one for its viewport.
    /// </summary>
    public void MakeCurrent() { }
}
