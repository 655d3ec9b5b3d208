using CortexZero.AI;
using CortexZero.Squad;
using Godot;

namespace CortexZero.World;

/// <summary>
/// Child "Medevac" of a guard who must leave alive: his finishing wound subdues him onto a
/// hover-stretcher, an Enforcer tows it, and towing it into the Destination circle completes
/// ObjectiveId. The guard forwards his interaction here.
/// </summary>
public partial class GuardMedevac : Node3D
{
    [Export] public string ObjectiveId { get; set; } = "medevac";
    [Export] public NodePath DestinationPath { get; set; } = new();
    /// <summary>Landing-circle radius around Destination.</summary>
    [Export] public float Radius { get; set; } = 3f;

    public Node3D Destination { get; private set; }
    public HoverStretcher Stretcher { get; private set; }
    public bool IsReadyForEvac => Stretcher != null && !IsEvacuated;
    public bool IsEvacuated { get; private set; }
    public float Progress { get; private set; }
    public string Prompt => "TOW · " + _guard.DisplayName.ToUpperInvariant();
    public Vector3 InteractionPoint => Stretcher?.GlobalPosition ?? _guard.GlobalPosition;

    private GuardBrain _guard;
    private EnforcerAgent _lastCarrier;

    public void Initialize(GuardBrain guard)
    {
        _guard = guard;
        Destination = GetNodeOrNull<Node3D>(DestinationPath);
        guard.Health.FatalDamageSubdues = true;
    }

    /// <summary>On the pad's floor: within Radius horizontally and 1.5 m vertically.</summary>
    public bool ContainsPayload(Vector3 position)
    {
        var local = position - Destination.GlobalPosition;
        return new Vector2(local.X, local.Z).Length() <= Radius && Mathf.Abs(local.Y) <= 1.5f;
    }

    public bool CanInteract(EnforcerAgent agent) => agent.IsAlive && IsReadyForEvac && Stretcher.Carrier == null;

    /// <summary>Taking hold of the stretcher takes 1.2 seconds; the agent then tows it, slowed.</summary>
    public bool ProgressInteraction(EnforcerAgent agent, float delta)
    {
        if (!CanInteract(agent)) return true;
        Progress += delta / 1.2f;
        if (Progress < 1f) return false;
        Progress = 0f;
        Stretcher.Carrier = agent;
        agent.CarrySpeedMultiplier = 0.7f;
        return true;
    }

    public override void _PhysicsProcess(double delta)
    {
        if (IsEvacuated) return;
        if (Stretcher == null)
        {
            if (_guard.Health.IsSubdued)
                Stretcher = HoverStretcher.Create(_guard, new Color("#00F0FF"), _guard.DisplayName.ToUpperInvariant() + " · ALIVE · TOW TO MEDEVAC");
            return;
        }
        // A carrier who let go or handed over gets normal speed back; the tow stays recoverable.
        var carrier = Stretcher.Carrier;
        if (_lastCarrier != null && carrier != _lastCarrier && GodotObject.IsInstanceValid(_lastCarrier))
            _lastCarrier.CarrySpeedMultiplier = 1f;
        _lastCarrier = carrier;
        if (carrier == null || !ContainsPayload(Stretcher.GlobalPosition)) return;
        IsEvacuated = true;
        carrier.CarrySpeedMultiplier = 1f;
        Stretcher.Carrier = null;
        Stretcher.Caption = _guard.DisplayName.ToUpperInvariant() + " · ALIVE · EVACUATED";
        MissionController.Current?.CompleteObjective(ObjectiveId);
    }
}
