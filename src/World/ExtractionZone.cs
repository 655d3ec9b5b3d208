using System.Linq;
using Godot;
using CortexZero.Core;
using CortexZero.Squad;

namespace CortexZero.World;

/// <summary>
/// Holographic extraction zone. Tracks squad agents standing inside it and shows
/// whether extraction is locked or ready.
/// </summary>
public partial class ExtractionZone : Area3D, IMoveOrderTarget
{
    /// <summary>
    /// Radius is read in _Ready to size the collision, click and visual shapes; changing it later
    /// moves only ContainsPayload and ArrivalPosition.
    /// </summary>
    [Export] public float Radius { get; set; } = 3.2f;
    [Export] public string Label { get; set; } = "EXTRACTION";
    public bool IsArmed { get; private set; }
    /// <summary>
    /// Membership comes from BodyEntered and BodyExited only, so freed or dead agents can stay in
    /// the set; both readers below filter them.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<EnforcerAgent> _inside = new();
    public string MoveLabel => Label;
    public string MoveHint => IsArmed ? "assemble the squad to extract" : "extraction locked · complete mission objectives";

    /// <summary>Per-member arrival slot in the zone.
    /// A lone member goes to the zone's true center; otherwise members are spread
    /// on an inner disc of at most 1.25 m from center — close enough to sit
    /// squarely inside the zone radius.</summary>
    public Vector3 ArrivalPosition(int index, int count)
    {
        if (count == 1) return GlobalPosition;
        // Slots are evenly spaced by index, e.g. count 4 gives angles of 0, 90, 180 and 270
        // degrees.
        var angle = Mathf.Tau * index / count;
        // Place arrival slots on an inner disc of at most 1.25 m so that even a
        // small-radius zone (which shrinks the usable inner band) still keeps
        // every slot strictly inside it.
        var usable = Mathf.Min(1.25f, Mathf.Max(0f, Radius - 0.8f));
        return GlobalPosition + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * usable;
    }
    public int AgentsInside => _inside.Count(a => Godot.GodotObject.IsInstanceValid(a) && a.IsAlive);
    public bool ContainsAgent(EnforcerAgent agent) => _inside.Contains(agent) && agent.IsAlive;
    /// <summary>Measure the actual carried gear package, not the carrier's vertical offset.</summary>
    public bool ContainsPayload(Vector3 position)
    {
        var local = position - GlobalPosition;
        // Horizontal check uses the full radius, while height allows 1.5 m above or below the zone
        // origin.
        return new Vector2(local.X, local.Z).LengthSquared() <= Radius * Radius && Mathf.Abs(local.Y) <= 1.5f;
    }
    private StandardMaterial3D _mat = null!;
    private ShaderMaterial _beamMat = null!;
    private OmniLight3D _light = null!;
    private Label3D _label = null!;
    private MeshInstance3D _ring = null!;
    private float _t;

    public override void _Ready()
    {
        // Layer 0 keeps the zone itself undetectable; mask 2 lets it see bodies on that layer.
        CollisionLayer = 0;
        CollisionMask = 2; // world
        AddChild(new CollisionShape3D
        {
            Shape = new CylinderShape3D { Radius = Radius, Height = 4f },
            Position = new Vector3(0, 2, 0),
        });
        // Flat click target so the zone can be picked as a move-order objective.
        var clickArea = new Area3D { Name = "ClickArea",
            CollisionLayer = 1u << 4, CollisionMask = 0, Monitoring = false, Monitorable = false };
        clickArea.AddChild(new CollisionShape3D
        {
            Shape = new CylinderShape3D { Radius = Radius, Height = 0.2f },
            Position = new Vector3(0f, 0.1f, 0f),
        });
        AddChild(clickArea);

        // The cue plays only on entry while armed, and re-entry after leaving plays it again.
        BodyEntered += b => { if (b is EnforcerAgent a) { _inside.Add(a);                 if (IsArmed) AudioManager.Instance?.PlayAt("interact_ack", GlobalPosition, volumeDb: -2f, pitchJitter: 0.06f, minInterval: 0.04f); } };
        BodyExited += b => { if (b is EnforcerAgent a) _inside.Remove(a); };

        _mat = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BlendMode = BaseMaterial3D.BlendModeEnum.Add,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            AlbedoColor = new Color(1f, 0.12f, 0.26f, 0.5f),
        };
        _ring = new MeshInstance3D
        {
            Mesh = new TorusMesh { InnerRadius = Radius - 0.18f, OuterRadius = Radius, Rings = 48, RingSegments = 4 },
            MaterialOverride = _mat,
            Position = new Vector3(0, 0.06f, 0),
            Scale = new Vector3(1, 0.1f, 1),
        };
        AddChild(_ring);

        _beamMat = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/holo_beam.gdshader") };
        _beamMat.SetShaderParameter("fade_top", 0.6f);
        var beam = new MeshInstance3D
        {
            Mesh = new CylinderMesh { TopRadius = Radius * 0.95f, BottomRadius = Radius, Height = 5f, CapTop = false, CapBottom = false },
            MaterialOverride = _beamMat,
            Position = new Vector3(0, 2.5f, 0),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        AddChild(beam);

        _light = new OmniLight3D { LightEnergy = 2f, OmniRange = Radius * 2.2f, Position = new Vector3(0, 1.5f, 0), LightVolumetricFogEnergy = 0.15f };
        AddChild(_light);

        _label = new Label3D
        {
            Text = Label + " · LOCKED",
            FontSize = 56, PixelSize = 0.01f,
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            Position = new Vector3(0, 4.2f, 0), Shaded = false,
            NoDepthTest = true, OutlineSize = 12,
        };
        AddChild(_label);

        // Called last because SetArmed writes every material, light and label created above.
        SetArmed(false);
    }

    public void SetArmed(bool armed)
    {
        IsArmed = armed;
        var c = armed ? new Color("#00F0FF") : new Color("#FF1E42");
        _mat.AlbedoColor = new Color(c, 0.55f);
        _beamMat.SetShaderParameter("beam_color", c);
        _beamMat.SetShaderParameter("intensity", armed ? 0.35f : 0.15f);
        _light.LightColor = c;
        _label.Modulate = c;
        _label.Text = Label + (armed ? " · READY" : " · LOCKED");
    }

    public override void _Process(double delta)
    {
        _t += (float)delta;
        _ring.RotateY((float)delta * 0.6f);
        _light.LightEnergy = 1.6f + Mathf.Sin(_t * 3f) * 0.5f;
    }
}
