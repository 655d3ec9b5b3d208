/*
 * Keeps a weather node floating above the tactical camera rig's focus point and sets the rain's
 * distance fade from the camera distance. It also flashes a scene light named "Moonlight" on a
 * random countdown, with thunder after each flash. _Ready caches the light and the rain material.
 * _Process finds the rig through the "camera_rig" group, moves the node and runs the countdown.
 */
using CortexZero.Camera;
using Godot;

namespace CortexZero.Vfx;

public partial class WeatherController : Node3D
{
    /// <summary>World-space height above the player camera focus point.</summary>
    [Export] public float Height { get; set; } = 24f;

    /// <summary>Moonlight flashes at random intervals.</summary>
    [Export] public bool Lightning { get; set; } = true;
    /// <summary>
    /// X is the minimum and Y the maximum number of seconds between strikes after the first one.
    /// </summary>
    [Export] public Vector2 LightningIntervalSeconds { get; set; } = new(22f, 55f);

    private TacticalCameraRig _rig;
    private BaseMaterial3D _rainMat;
    private DirectionalLight3D _moon;
    /// <summary>
    /// The light energy read at ready; each flash returns to this value.
    /// </summary>
    private float _baseEnergy;
    private float _nextStrike;
    private readonly RandomNumberGenerator _rng = new();

    public override void _Ready()
    {
        _rng.Randomize();
        // The first strike comes after 6 to 14 seconds, whatever LightningIntervalSeconds is set
        // to.
        _nextStrike = _rng.RandfRange(6f, 14f);
        _moon = GetTree().CurrentScene?.FindChild("Moonlight", true, false) as DirectionalLight3D;
        if (_moon is not null) _baseEnergy = _moon.LightEnergy;
        // The fade can only be adjusted when a child "Rain" draws a QuadMesh with a
        // BaseMaterial3D; otherwise _rainMat stays null and the fade updates are skipped.
        _rainMat = GetNodeOrNull<GpuParticles3D>("Rain")?.DrawPass1 is QuadMesh quad
            ? quad.Material as BaseMaterial3D
            : null;
    }

    public override void _Process(double delta)
    {
        // The rig is looked up every frame until one is found, then kept.
        if (_rig is null)
            _rig = GetTree().GetFirstNodeInGroup("camera_rig") as TacticalCameraRig;
        if (_rig is not null)
        {
            GlobalPosition = _rig.FocusPoint + Vector3.Up * Height;
            // keep the streaks visible all the way to the camera
            float distance = _rig.Camera.GlobalPosition.DistanceTo(_rig.FocusPoint);
            if (_rainMat is not null)
            {
                // For example, a camera 60 units from the focus point gives a fade from 20 to 30
                // units.
                _rainMat.DistanceFadeMinDistance = distance - 40f;
                _rainMat.DistanceFadeMaxDistance = distance - 30f;
            }
        }

        // With lightning off or no moonlight found, the countdown stops.
        if (!Lightning || _moon is null) return;
        _nextStrike -= (float)delta;
        if (_nextStrike > 0f) return;
        _nextStrike = _rng.RandfRange(LightningIntervalSeconds.X, LightningIntervalSeconds.Y);
        Strike();
    }

    private void Strike()
    {
        // The tween steps run in sequence: a flash in 0.05 s, back to base in 0.12 s, a second
        // flash at 70% strength, then a slow 0.4 s settle.
        var tween = CreateTween();
        float flash = _baseEnergy + _rng.RandfRange(2.5f, 4.5f);
        tween.TweenProperty(_moon, "light_energy", flash, 0.05);
        tween.TweenProperty(_moon, "light_energy", _baseEnergy, 0.12);
        tween.TweenProperty(_moon, "light_energy", flash * 0.7f, 0.05);
        tween.TweenProperty(_moon, "light_energy", _baseEnergy, 0.4);
        // Thunder plays 0.6 to 2.2 seconds after the flash through a one-shot timer, and is
        // skipped if no AudioManager instance exists.
        GetTree().CreateTimer(_rng.RandfRange(0.6f, 2.2f)).Timeout += () => Core.AudioManager.Instance?.Play("thunder", -8f, 0.08f, 5f);
    }
}
