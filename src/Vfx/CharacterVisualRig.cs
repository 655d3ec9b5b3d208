using Godot;

namespace CortexZero.Vfx;

/// <summary>
/// Procedural figure on a character's Model: joints found by name under Model/BlenderCharacter
/// (a bare figure is built when the model has none), a tinted visor, and a stepping gait driven
/// by the body's actual displacement: a planted boot stays put on the floor line until it trails
/// its hip by a stride, then swings over to it.
/// </summary>
public partial class CharacterVisualRig : Node3D
{
    private const float FloorLine = 0.0805f, HipWidth = 0.12f, Stride = 0.3f, SwingSeconds = 0.3f, Lift = 0.12f;
    // A boot further than this from its hip was teleported with the body, so it is set down at once.
    private const float SnapDistance = 5f;

    private CharacterBody3D _body = null!;
    private MeshInstance3D _visor;
    private readonly Node3D[] _ankles = new Node3D[2];
    private readonly Vector3[] _plant = new Vector3[2], _swingFrom = new Vector3[2];
    private readonly float[] _swing = { -1f, -1f };   // below 0 = planted, else 0..1 through the step
    private Vector3 _lastPosition, _velocity;

    public static CharacterVisualRig Attach(CharacterBody3D body, Node3D model, Color accent)
    {
        if (model.GetNodeOrNull<Node3D>("BlenderCharacter") is null) model.AddChild(BuildFigure());
        var rig = new CharacterVisualRig { Name = "CharacterVisualRig", _body = body };
        rig._visor = model.FindChild("Visor", true, false) as MeshInstance3D;
        rig._ankles[0] = (Node3D)model.FindChild("AnkleL", true, false);
        rig._ankles[1] = (Node3D)model.FindChild("AnkleR", true, false);
        model.AddChild(rig);
        for (int i = 0; i < 2; i++) rig._plant[i] = rig.Home(i);
        rig._lastPosition = body.GlobalPosition;
        rig.SetVisorColor(accent);
        return rig;
    }

    /// <summary>Foot 0 is AnkleL, 1 is AnkleR; true while that boot is planted.</summary>
    public bool IsFootSupporting(int foot) => _swing[foot] < 0f;

    /// <summary>Each rig gets its own material, so recolouring one character leaves the others.</summary>
    public void SetVisorColor(Color c)
    {
        if (_visor is null) return;
        _visor.MaterialOverride = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            AlbedoColor = c, EmissionEnabled = true, Emission = c, EmissionEnergyMultiplier = 4f
        };
    }

    public override void _Process(double delta)
    {
        float dt = (float)delta, scale = _body.Scale.Y;
        var moved = _body.GlobalPosition - _lastPosition;
        _lastPosition = _body.GlobalPosition;
        _velocity = moved.Length() < SnapDistance * scale ? moved / dt : Vector3.Zero;
        int trailing = -1;
        float worst = Stride * scale;
        for (int i = 0; i < 2; i++)
        {
            float behind = Home(i).DistanceTo(_plant[i]);
            if (behind > SnapDistance * scale) { _plant[i] = Home(i); _swing[i] = -1f; }
            else if (behind > worst && _swing[0] < 0f && _swing[1] < 0f) { trailing = i; worst = behind; }
        }
        // One boot steps at a time, the one trailing furthest.
        if (trailing >= 0) { _swing[trailing] = 0f; _swingFrom[trailing] = _plant[trailing]; }
        for (int i = 0; i < 2; i++)
        {
            if (_swing[i] >= 0f)
            {
                _swing[i] = Mathf.Min(1f, _swing[i] + dt / SwingSeconds);
                // Lands a little ahead of the hip so the stride keeps up with the body.
                var target = Home(i) + _velocity * (SwingSeconds * 0.5f);
                _plant[i] = _swingFrom[i].Lerp(target, _swing[i]) + Vector3.Up * (Mathf.Sin(Mathf.Pi * _swing[i]) * Lift * scale);
                if (_swing[i] >= 1f) _swing[i] = -1f;
            }
            if (_ankles[i] is not null) _ankles[i].GlobalPosition = _plant[i];
        }
    }

    private Vector3 Home(int foot) => _body.GlobalTransform * new Vector3(foot == 0 ? -HipWidth : HipWidth, FloorLine, 0f);

    /// <summary>Bare joints for a model that has no imported figure; they render nothing.</summary>
    private static Node3D BuildFigure()
    {
        var figure = new Node3D { Name = "BlenderCharacter" };
        var pelvis = new Node3D { Name = "Pelvis", Position = new Vector3(0f, 0.95f, 0f) };
        figure.AddChild(pelvis);
        foreach (var (side, x) in new[] { ("L", -HipWidth), ("R", HipWidth) })
        {
            pelvis.AddChild(new Node3D { Name = "Leg" + side, Position = new Vector3(x, -0.05f, 0f) });
            pelvis.AddChild(new Node3D { Name = "Forearm" + side, Position = new Vector3(x * 2.2f, 0.3f, 0f) });
            figure.AddChild(new Node3D { Name = "Ankle" + side, Position = new Vector3(x, FloorLine, 0f) });
        }
        pelvis.AddChild(new MeshInstance3D { Name = "Visor", Position = new Vector3(0f, 0.72f, -0.12f), Mesh = new BoxMesh { Size = new Vector3(0.22f, 0.05f, 0.04f) } });
        return figure;
    }
}
