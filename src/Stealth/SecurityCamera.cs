/*
 * Drives a sweeping security camera: each frame it swings the head's yaw back and forth around its
 * starting angle and tints the light and lens by the vision sensor's suspicion. When the sensor
 * spots a target, it raises an alarm and asks the mission for a dispatch, with warnings
 * rate-limited by a cooldown. A terminal signal or Disable stops sweeping and sensing.
 */
using Godot;
using CortexZero.Core;
using CortexZero.World;

namespace CortexZero.Stealth
{
    public partial class SecurityCamera : Node3D, ITerminalSignalReceiver
    {
        [Export] public float SweepDegrees { get; set; } = 40.0f;
        [Export] public float SweepPeriod { get; set; } = 7.0f;
        [Export] public string LinkGroup { get; set; } = "";
        public bool IsDisabled { get; private set; }

        private VisionConeSensor _sensor;
        private OmniLight3D _light;
        private Node3D _head;
        private float _baseYaw;
        private float _time;
        private float _warningCooldown;
        private StandardMaterial3D _lensMaterial;

        public override void _Ready()
        {
            if (!string.IsNullOrEmpty(LinkGroup)) AddToGroup(LinkGroup);
            _head = GetNode<Node3D>("Head");
            _sensor = GetNode<VisionConeSensor>("Head/VisionConeSensor");
            _light = GetNodeOrNull<OmniLight3D>("Head/StatusLight");
            MeshInstance3D lens = GetNodeOrNull<MeshInstance3D>("Head/Lens");
            if (lens?.GetActiveMaterial(0) is StandardMaterial3D mat)
            {
                // Duplicating gives this camera its own material, so recoloring the lens does not
                // tint other meshes sharing the resource.
                _lensMaterial = (StandardMaterial3D)mat.Duplicate(false);
                lens.MaterialOverride = _lensMaterial;
            }
            _baseYaw = _head.Rotation.Y;
            _sensor.TargetSpotted += OnSpotted;
            // Starts at a random phase within one period, so cameras do not all sweep in step.
            _time = GD.Randf() * SweepPeriod;
            SetTelemetry(new Color("#FF1E42"));
        }

        private void OnSpotted(Node3D target)
        {
            if (IsDisabled || MissionController.Current?.IsFinished == true) return;
            EventBus.RaiseAlarm(target.GlobalPosition, target);
            bool dispatched = MissionController.Current?.RequestCameraDispatch(target.GlobalPosition) ?? false;
            // The alarm and dispatch request fire on every sighting. Only the sound and text
            // warning wait out the 10-second cooldown, and the text is skipped when a dispatch was
            // accepted.
            if (_warningCooldown <= 0f)
            {
                if (!dispatched) EventBus.Notify("contact", "Camera spotted the squad. Grid alarm is live - move!",
                    EventBus.IncidentAt(target.GlobalPosition), "spotted", LyraPriority.Tactical, 20f);
                AudioManager.Instance?.Play("spotted", -2f, 0.03f, 0.05f);
                _warningCooldown = 10f;
            }
            _sensor.ResetSuspicion();
        }

        /// <summary>A hacked terminal of the camera's LinkGroup blinds it.</summary>
        public void OnTerminalSignal(HackableTerminal terminal) => Disable();

        public void Disable()
        {
            IsDisabled = true;
            AudioManager.Instance?.PlayAt("glitch_short", _head.GlobalPosition, -2f);
            _sensor.SensorEnabled = false;
            SetTelemetry(new Color("#00F0FF"));
        }

        public override void _Process(double delta)
        {
            if (IsDisabled) return;
            _warningCooldown = Mathf.Max(0f, _warningCooldown - (float)delta);
            _time += (float)delta;
            // With 40 degrees and a 7-second period, at 1.75 seconds the sine is 1, so the yaw is
            // base plus about 0.698 rad, the far edge of the sweep.
            float yaw = _baseYaw + Mathf.DegToRad(SweepDegrees) * Mathf.Sin(_time / SweepPeriod * Mathf.Tau);
            _head.Rotation = new Vector3(_head.Rotation.X, yaw, _head.Rotation.Z);
            // Amber once suspicion exceeds 0.05, otherwise idle red.
            SetTelemetry(_sensor.Suspicion > 0.05f ? new Color("#FF9E00") : new Color("#FF1E42"));
        }

        private void SetTelemetry(Color color)
        {
            if (_light != null) _light.LightColor = color;
            if (_lensMaterial == null) return;
            _lensMaterial.AlbedoColor = color;
            _lensMaterial.Emission = color;
        }
    }
}
