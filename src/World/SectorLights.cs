using System.Collections.Generic;
using System.Linq;
using Godot;
using CortexZero.AI;
using CortexZero.Core;

namespace CortexZero.World;

/// <summary>
/// A bank of lights. Every Light3D child is switched on or off together.
/// A hacked terminal toggles the bank. When the sector goes dark, living
/// guards within <see cref="Radius"/> have their sensor range multiplied by
/// <see cref="DarkVisionMultiplier"/>.
/// </summary>
public partial class SectorLights : Node3D, ITerminalSignalReceiver
{
    [Export] public string LinkGroup { get; set; } = "";
    [Export] public bool StartLit { get; set; } = true;
    [Export] public float Radius { get; set; } = 18f;
    [Export] public float DarkVisionMultiplier { get; set; } = 0.55f;
    [Export(PropertyHint.MultilineText)] public string SwitchLine { get; set; } = "";

    /// <summary>When set, the sector goes dark once this objective is complete.</summary>
    [Export] public string DarkOnObjective { get; set; } = "";

    public bool IsLit { get; private set; }

    private readonly Dictionary<GuardBrain, float> _dimmedGuards = new();

    public override void _Ready()
    {
        if (!string.IsNullOrEmpty(LinkGroup)) AddToGroup(LinkGroup);
        IsLit = StartLit;
        // Passing false sets the initial lights without cutting guard sight at load, even when
        // StartLit is false.
        Apply(false);
    }

    public override void _Process(double delta)
    {
        // This only acts while lit. If a terminal relights the bank after the objective is done,
        // it goes dark again on the next frame.
        if (!IsLit || string.IsNullOrEmpty(DarkOnObjective)
            || MissionController.Current?.IsObjectiveComplete(DarkOnObjective) != true) return;
        IsLit = false;
        Apply();
        if (!string.IsNullOrWhiteSpace(SwitchLine))
            EventBus.Lyra(SwitchLine);
    }

    public void OnTerminalSignal(HackableTerminal terminal)
    {
        IsLit = !IsLit;
        Apply();
        if (!string.IsNullOrWhiteSpace(SwitchLine))
            EventBus.Lyra(SwitchLine);
    }

    private void Apply(bool switched = true)
    {
        foreach (var light in GetChildren(false).OfType<Light3D>())
            light.Visible = IsLit;
        // Sight is cut when switching to dark and restored to its prior range when relit.
        if (!switched) return;
        if (IsLit)
        {
            foreach (var (guard, range) in _dimmedGuards)
                if (IsInstanceValid(guard)) guard.Sensor.Range = range;
            _dimmedGuards.Clear();
            return;
        }
        foreach (var node in GetTree().GetNodesInGroup("guards"))
        {
            if (node is not GuardBrain g || !g.IsAlive) continue;
            // Distance is measured from this node's origin, not from each light.
            if (g.GlobalPosition.DistanceTo(GlobalPosition) <= Radius && !_dimmedGuards.ContainsKey(g))
            {
                _dimmedGuards[g] = g.Sensor.Range;
                g.Sensor.Range *= DarkVisionMultiplier;
            }
        }
    }
}
