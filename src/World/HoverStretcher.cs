using CortexZero.Core;
using CortexZero.Squad;
using CortexZero.Vfx;
using Godot;

namespace CortexZero.World;

/// <summary>
/// Anti-grav field stretcher: a glowing hover platform carrying a body as its passenger. While an
/// Enforcer carries it, it glides to 2 m behind that Enforcer, riding HoverHeight above the ground
/// with a small bob, casting a glow in its accent colour and an optional hologram caption.
///
/// Created in code, not from a .tscn asset.
/// </summary>
public partial class HoverStretcher : Node3D
{
    public const float HoverHeight = 0.55f;

    /// <summary>Cyan field by default.</summary>
    public Color Accent { get; private set; } = new("#00F0FF");

    /// <summary>The body on the field.</summary>
    public Node3D Body { get; private set; }

    /// <summary>The Enforcer carrying this field. Null = nobody carries it.</summary>
    public EnforcerAgent Carrier { get; set; }

    Label3D _label;
    OmniLight3D _glow;
    float _bob;

    /// <summary>
    /// The body must already be inside the scene tree: its tree, world and global position are read
    /// here.
    /// </summary>
    public static HoverStretcher Create(Node3D body, Color accent, string caption = null)
    {
        var node = new HoverStretcher
        {
            Name = $"{body.Name}Stretcher",
            Accent = accent,
            Body = body
        };
        // Must be in the tree before GlobalPosition is set below, or the global transform cannot
        // be resolved.
        body.GetTree().CurrentScene.AddChild(node);

        // Ride at the body's position, snapped to the baked nav map when the closest nav point
        // is found and lies within 3 m.
        var ground = body.GlobalPosition;
        var snapped = NavigationServer3D.MapGetClosestPoint(body.GetWorld3D().NavigationMap,
                                                            body.GlobalPosition);
        // A zero result is treated as no nav map found; a closest point 3 m or more away is
        // rejected so the field never jumps across geometry.
        node.GlobalPosition = snapped != Vector3.Zero && snapped.DistanceTo(ground) < 3f
            ? snapped : ground;
        // Only the yaw is copied, so the field stays level.
        node.Rotation = new Vector3(0, body.Rotation.Y, 0);

        node.Build(caption);
        return node;
    }

    public string Caption
    {
        // Has no effect when the field was built without a caption, since no label exists then.
        set { if (_label != null) { _label.Text = value; } }
    }

    void Build(string caption)
    {
        var dark = new MeshInstance3D
        {
            Name = "Panel",
            Position = new Vector3(0, HoverHeight, 0),
            Mesh = new BoxMesh { Size = new Vector3(0.8f, 0.05f, 2.1f) },
            MaterialOverride = new StandardMaterial3D
            {
                AlbedoColor = new Color("#151922"), Metallic = 0.7f, Roughness = 0.35f
            }
        };
        AddChild(dark);

        var lit = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            AlbedoColor = Accent, EmissionEnabled = true, Emission = Accent,
            EmissionEnergyMultiplier = 2.5f
        };
        // Two glowing edge rails, one on each side of the 0.8 m panel.
        foreach (var x in new[] { -0.41f, 0.41f })
        {
            AddChild(new MeshInstance3D
            {
                Position = new Vector3(x, HoverHeight, 0),
                Mesh = new BoxMesh { Size = new Vector3(0.03f, 0.03f, 2.1f) },
                MaterialOverride = lit,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
            });
        }

        var halo = new MeshInstance3D
        {
            Position = new Vector3(0, 0.03f, 0),
            Mesh = new PlaneMesh { Size = new Vector2(0.9f, 2.2f) },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            MaterialOverride = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                AlbedoColor = new Color(Accent, 0.22f),
                BlendMode = BaseMaterial3D.BlendModeEnum.Add
            }
        };
        AddChild(halo);

        _glow = new OmniLight3D { LightColor = Accent, LightEnergy = 1.2f, OmniRange = 2.6f,
            Position = new Vector3(0, 0.25f, 0) };
        AddChild(_glow);

        // Downlight so a dark floor never swallows the sighting.
        AddChild(new OmniLight3D { LightColor = new Color("#DDF6FF"), LightEnergy = 1.6f,
            OmniRange = 2.4f, Position = new Vector3(0, HoverHeight + 1.3f, 0) });

        if (!string.IsNullOrEmpty(caption))
        {
            _label = new Label3D
            {
                Text = caption, FontSize = 44, PixelSize = 0.010f,
                Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
                Position = new Vector3(0, HoverHeight + 2.05f, 0),
                Shaded = false, NoDepthTest = true, OutlineSize = 10,
                Modulate = Accent
            };
            AddChild(_label);
        }
    }

    public override void _Process(double delta)
    {
        float dt = (float)delta;
        _bob += dt;

        // Drop a carrier that was freed or died so the field stops following and stays where it
        // is.
        if (Carrier != null && (!GodotObject.IsInstanceValid(Carrier) || !Carrier.IsAlive))
        {
            Carrier = null;
        }

        if (Carrier != null)
        {
            // Basis Z is the carrier's local back direction in Godot, so the goal sits 2 m behind
            // it.
            Vector3 goal = Carrier.GlobalPosition + Carrier.GlobalBasis.Z * 2.0f;
            // Framerate-independent smoothing: the fraction 1 - e^(-6·dt) closes about 10% of the
            // gap at 60 fps (dt ≈ 0.0167) and the same share per second at any rate.
            GlobalPosition = GlobalPosition.Lerp(goal, 1f - Mathf.Exp(-6f * dt));
            Rotation = new Vector3(0, Mathf.LerpAngle(Rotation.Y, Carrier.Rotation.Y,
                1f - Mathf.Exp(-4f * dt)), 0);
            // About three frames in ten draw a tether, so the link flickers instead of staying
            // solid.
            if (GD.Randf() < 0.3f)
            {
                // The field is drawn as a thin tether from the carrier to the platform.
                VfxFactory.Link(GetTree().CurrentScene,
                    Carrier.GlobalPosition + Vector3.Up * 1.1f,
                    GlobalPosition + Vector3.Up * HoverHeight, Accent);
            }
        }

        if (Body != null && GodotObject.IsInstanceValid(Body))
        {
            float bob = Mathf.Sin(_bob * 2.2f) * 0.05f;
            // The body rides 0.43 m above the field's origin and bobs ±0.05 m, at 2.2 rad/s of
            // accumulated time.
            Body.GlobalPosition = GlobalPosition + Vector3.Up * (0.43f + bob);
            Body.Rotation = new Vector3(0, Rotation.Y, 0);
        }

        if (_glow != null)
        {
            // Glow pulses between 0.85 and 1.35 energy.
            _glow.LightEnergy = 1.1f + 0.25f * Mathf.Sin(_bob * 5f);
        }
    }

    /// <summary>
    /// Leaves the body where the field is, facing the field's heading, then frees the field; the
    /// body itself is kept.
    /// </summary>
    public void Release()
    {
        if (Body != null && GodotObject.IsInstanceValid(Body))
        {
            Body.GlobalPosition = GlobalPosition;
            Body.Rotation = new Vector3(0, Rotation.Y, 0);
        }
        Body = null;
        Carrier = null;
        QueueFree();
    }
}
