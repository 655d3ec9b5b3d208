using Godot;

namespace CortexZero.Stealth;

/// <summary>
/// A region Enforcers may not enter. Registered in the "restricted_zones" group, it counts the
/// Enforcers inside it and can draw a red floor border so the no-go zone is legible.
/// </summary>
public partial class RestrictedZone : Area3D
{
    public const string GroupName = "restricted_zones";

    [Export] public string ZoneName { get; set; } = "RESTRICTED";
    [Export] public bool ShowBorder { get; set; } = true;

    public override void _Ready()
    {
        AddToGroup(GroupName);
        // Layer 0 with Monitorable off means nothing detects the zone; it only watches bodies on
        // mask 2.
        CollisionLayer = 0; CollisionMask = 2;   // detectable by the unit layer
        Monitorable = false;
        // The count rather than a flag handles an Enforcer standing in overlapping zones: leaving
        // one keeps it above zero.
        BodyEntered += b => { if (b is Squad.EnforcerAgent ea) ea.RestrictedZoneCount++; };
        // Clamped at zero so an exit without a matching enter never drives the count negative.
        BodyExited += b => { if (b is Squad.EnforcerAgent ea) ea.RestrictedZoneCount = Mathf.Max(0, ea.RestrictedZoneCount - 1); };
        if (ShowBorder) BuildBorder();
    }

    BoxShape3D Box => GetNodeOrNull<CollisionShape3D>("CollisionShape3D")?.Shape as BoxShape3D;

    /// <summary>Containment test against the box collider, in the collider's local space.</summary>
    public bool ContainsPoint(Vector3 worldPoint)
    {
        // With no box collider the zone contains nothing.
        if (Box is not BoxShape3D b) return false;
        // Transforming into the collider's space makes rotated or scaled zones test correctly,
        // since the box half-extents are axis-aligned there.
        Vector3 local = GetNode<CollisionShape3D>("CollisionShape3D").GlobalTransform.AffineInverse() * worldPoint;
        Vector3 h = b.Size * 0.5f;
        return Mathf.Abs(local.X) <= h.X && Mathf.Abs(local.Y) <= h.Y && Mathf.Abs(local.Z) <= h.Z;
    }

    public static bool IsRestricted(SceneTree tree, Vector3 point)
    {
        foreach (var n in tree.GetNodesInGroup(GroupName))
            if (n is RestrictedZone rz && rz.ContainsPoint(point)) return true;
        return false;
    }

    /// <summary>A red floor perimeter that fits the zone's box collider.</summary>
    void BuildBorder()
    {
        if (Box is not BoxShape3D b) return;
        var col = GetNode<CollisionShape3D>("CollisionShape3D");
        var mat = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            AlbedoColor = new Color(1f, 0.12f, 0.26f, 0.55f), Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            EmissionEnabled = true, Emission = new Color("#FF1E42"), EmissionEnergyMultiplier = 1.5f };
        Vector3 h = b.Size * 0.5f;
        // Strips sit 0.04 above the box's bottom face to avoid z-fighting with a floor at that
        // level.
        float y = -h.Y + 0.04f;
        (Vector3 pos, Vector3 size)[] strips =
        {
            (new Vector3(0, y, -h.Z), new Vector3(b.Size.X, 0.02f, 0.12f)),
            (new Vector3(0, y,  h.Z), new Vector3(b.Size.X, 0.02f, 0.12f)),
            (new Vector3(-h.X, y, 0), new Vector3(0.12f, 0.02f, b.Size.Z)),
            (new Vector3( h.X, y, 0), new Vector3(0.12f, 0.02f, b.Size.Z)),
        };
        foreach (var (pos, size) in strips)
        {
            var mi = new MeshInstance3D { Mesh = new BoxMesh { Size = size }, MaterialOverride = mat,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
            // Parented to the collider so the border follows its transform, matching the space
            // ContainsPoint uses.
            col.AddChild(mi); mi.Position = pos;
        }
    }
}
