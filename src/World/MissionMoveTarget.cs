/*
 * Builds a clickable move target inside an objective area and keeps it in step with that objective
 * every frame. ForArea copies the area's first box-shape transform and footprint before the node
 * enters the tree. _Ready then adds a thin pick cylinder, a ring and a label. Refresh polls
 * Available each frame to toggle visibility and the collision layer. ArrivalPosition spreads units
 * over corner offsets kept inside the footprint.
 */
using System;
using System.Text.RegularExpressions;
using Godot;

namespace CortexZero.World;

// A move-order target anchored to an objective Area3D. It parks a visible, clickable ring and
// arrival point at the floor of the area's box shape. Availability is fed by a state probe, so
// only a live objective takes the click layer.
public partial class MissionMoveTarget : Area3D, IMoveOrderTarget
{
    public string DisplayName { get; set; } = "DESTINATION";
    public Vector2 ArrivalSize { get; set; } = new(5, 5);
    public float Radius { get; set; } = 1.6f;
    public bool ShowLabel { get; set; } = true;
    public Func<bool> Available { get; set; }
    public Func<string> Hint { get; set; }
    public string MoveLabel => DisplayName;
    /// <summary>
    /// The fallback text is used when Hint is unset or returns null.
    /// </summary>
    public string MoveHint => Hint?.Invoke() ?? "move the selected Enforcers into the marked area";

    private Label3D _label;

    public override void _Ready()
    {
        // With no mask and monitoring off, the area detects nothing and is found only by picking
        // against its collision layer.
        CollisionMask = 0;
        Monitoring = false;
        Monitorable = false;

        AddChild(new CollisionShape3D { Shape = new CylinderShape3D { Radius = Radius, Height = 0.2f }, Position = Vector3.Up * 0.1f });

        var ring = new MeshInstance3D { Mesh = new TorusMesh { InnerRadius = Radius - 0.2f, OuterRadius = Radius }, Position = Vector3.Up * 0.07f, Scale = new Vector3(1, 0.15f, 1) };
        ring.MaterialOverride = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, AlbedoColor = new Color("#FF9E00") };
        AddChild(ring);

        _label = new Label3D
        {
            Text = DisplayName,
            Position = Vector3.Up * 1.2f,
            FontSize = 32,
            PixelSize = 0.01f,
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            Shaded = false,
            NoDepthTest = true,
            Modulate = new Color("#FF9E00"),
            OutlineSize = 8,
        };
        AddChild(_label);
        // Refresh reads _label, so it must run after the label is created; calling it here sets
        // state before the first frame.
        Refresh();
    }

    public override void _Process(double delta) => Refresh();

    private void Refresh()
    {
        // An unset Available counts as open.
        bool open = Available?.Invoke() ?? true;
        _label.Visible = ShowLabel;
        if (Visible != open)
        {
            Visible = open;
        }

        // A closed target drops to layer 0, so pick queries no longer hit it.
        uint layer = open ? 80u : 0u;
        if (CollisionLayer != layer)
        {
            CollisionLayer = layer;
        }
    }

    public Vector3 ArrivalPosition(int index, int count)
    {
        // For the default 5x5 footprint, half is 1.8 per axis and the ±0.7 offsets pass unchanged.
        // For a 1x1 footprint, half is -0.2, so it is raised to zero and every unit lands at the
        // centre.
        var half = ArrivalSize * 0.5f - Vector2.One * 0.7f;
        half = half.Max(Vector2.Zero);
        var offsets = new[] { new Vector2(-0.7f, -0.7f), new Vector2(0.7f, -0.7f), new Vector2(-0.7f, 0.7f), new Vector2(0.7f, 0.7f) };
        // A lone unit goes to the centre. Index 4 wraps to the first corner and shares that spot.
        var o = count == 1 ? Vector2.Zero : offsets[index % offsets.Length];

        return ToGlobal(new Vector3(Mathf.Clamp(o.X, -half.X, half.X), 0, Mathf.Clamp(o.Y, -half.Y, half.Y))); // arrival sits on the slab, not on the ring core
    }

    public static MissionMoveTarget ForArea(Area3D area, string label, Func<bool> available, Func<string> hint)
    {
        var target = new MissionMoveTarget { Name = "MissionTarget", DisplayName = label, Available = available, Hint = hint };
        // Only the first box shape is used. Without one, the target stays at the area origin with
        // the default 5x5 footprint.
        foreach (Node child in area.GetChildren())
        {
            if (child is CollisionShape3D shape && shape.Shape is BoxShape3D box)
            {
                target.Transform = shape.Transform;
                // For a box 2 units tall, this moves the target 1 unit down along the shape's own
                // up axis.
                target.Position -= shape.Basis.Y * (box.Size.Y * 0.5f); // park on the slab's floor, not inside it
                target.ArrivalSize = new Vector2(box.Size.X, box.Size.Z);
                break;
            }
        }
        area.AddChild(target);
        return target;
    }

    // "NexusPlinth" -> "NEXUS PLINTH"
    public static string FriendlyName(string name) =>
        Regex.Replace(name, "([a-z])([A-Z0-9])", "$1 $2").ToUpperInvariant();
}
