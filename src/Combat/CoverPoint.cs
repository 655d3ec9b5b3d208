using Godot;

namespace CortexZero.Combat;

/// <summary>
/// Cover position registered in the "cover_points" group. Seekers stand at
/// it; it hides nothing by itself.
/// </summary>
public partial class CoverPoint : Marker3D
{
    /// <summary>Full cover rather than half cover.</summary>
    [Export] public bool IsFullCover { get; set; }
    /// <summary>
    /// Intact until something smashes it: a broken cover stops counting in the
    /// hit curve and its seekers look elsewhere.
    /// </summary>
    public bool IsIntact { get; set; } = true;
    /// <summary>The seeker currently standing in the cover (null on a free lot).</summary>
    public Node3D Occupant { get; set; }

    /// <summary>
    /// Horizontal outward direction of the cover (local -Z). Falls back to the
    /// world forward when it has no horizontal component.
    /// </summary>
    public Vector3 ProtectDirection
    {
        get
        {
            // Local -Z is the node's forward axis, so rotating the marker turns the protected
            // side.
            Vector3 direction = -GlobalBasis.Z;
            direction.Y = 0f;
            // The 0.001 threshold catches a marker tilted nearly vertical, whose flattened forward
            // would be too short to normalize reliably.
            return direction.LengthSquared() > 0.001f
                ? direction.Normalized()
                : Vector3.Forward;
        }
    }

    public override void _EnterTree()
    {
        // Joined on entering the tree so CoverSystem's group query sees every cover placed in the
        // scene.
        AddToGroup("cover_points");
    }
}
