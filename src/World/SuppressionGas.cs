/*
 * Ramps a fog volume up while the mission alarm is red, warning the pilot first, and hurts squad
 * agents standing inside it. Each physics tick it checks the current mission controller: the alarm
 * must be red, the mission unfinished and no ventilation signal received. While that holds, alarm
 * time builds up, and once it passes WarningSeconds the fog density climbs toward 0.25. Otherwise
 * the timer resets and the density drains back to zero.
 */
using System.Linq;
using CortexZero.Core;
using CortexZero.Squad;
using Godot;
using MC = CortexZero.World.MissionController;
namespace CortexZero.World;

/// <summary>A slow suppression bank. If the pilot ignores the warning, fog floods the lab.</summary>
public partial class SuppressionGas : Node3D, ITerminalSignalReceiver
{
    [Export] public string VentilationGroup { get; set; } = "lab_ventilation";
    [Export] public float WarningSeconds { get; set; } = 6f;
    public bool Ventilated { get; private set; }
    public void OnTerminalSignal(HackableTerminal terminal) { Ventilated = true; }
    [Export] public Vector3 Size { get; set; } = new(16, 4, 12);
    [Export] public float DamagePerSecond { get; set; } = 9f;
    public bool Flooded { get; private set; }
    private float _alarmTime;
    private FogVolume? _fog;
    private FogMaterial? _mat;
    private float _density;
    /// <summary>
    /// Static, so one warning is shared by every bank, and each _Ready clears it again.
    /// </summary>
    private static bool _warned;
    public override void _Ready()
    {
        AddToGroup(VentilationGroup);
        _warned = false;
        _mat = new FogMaterial { Density = 0f, Albedo = new Color("#7CFFB2"), Emission = new Color("#0E3A22"), EdgeFade = 0.30f };
        _fog = new FogVolume { Size = Size, Material = _mat, Position = new Vector3(0, Size.Y / 2f, 0) };
        AddChild(_fog);
    }
    public override void _PhysicsProcess(double delta)
    {
        if (MC.Current is not { } mc) return;
        float dt = (float)delta;
        bool alarming = mc.AlarmLevel == MC.AlarmState.Red && !mc.IsFinished && !Ventilated;
        // Any break in the alarm condition restarts the full warning delay.
        _alarmTime = alarming ? _alarmTime + dt : 0f;
        if (alarming && !_warned)
        {
            _warned = true;
            EventBus.Lyra($"Suppression gas priming - {WarningSeconds:0} seconds! Use the ventilation override, break contact or clear the marked halls.");
        }
        // Density moves 0.08 per second, so it takes 0.12 / 0.08 = 1.5 seconds past the warning
        // period to count as flooded and about 3.1 seconds to reach 0.25.
        _density = Mathf.MoveToward(_density, alarming && _alarmTime >= WarningSeconds ? 0.25f : 0f, dt * 0.08f);
        _mat!.Density = _density;
        Flooded = _density > 0.12f;
        if (!Flooded || mc.Squad is null) return;
        Vector3 half = Size / 2f;
        // Iterates over a ToList snapshot of the living agents.
        foreach (EnforcerAgent a in mc.Squad.LivingAgents.ToList())
        {
            Vector3 d = a.GlobalPosition - GlobalPosition;
            // The box is centred on this node in X and Z and runs from 0.5 below it up to Size.Y.
            // Damage scaled by dt makes DamagePerSecond a per-second rate.
            if (Mathf.Abs(d.X) <= half.X && d.Y >= -0.5f && d.Y <= Size.Y && Mathf.Abs(d.Z) <= half.Z)
                a.Health.ApplyDamage(DamagePerSecond * dt, 1f);
        }
    }
}
