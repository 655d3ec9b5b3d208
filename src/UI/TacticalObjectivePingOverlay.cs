using Godot;

namespace CortexZero.UI;

/// <summary>
/// The objective layer of the tactical overlay: the step the current orders point at, which the
/// outer TacticalPingOverlay keeps in step with the amber target on the radar.
/// </summary>
public partial class TacticalObjectivePingOverlay : Control
{
    public sealed record Step(string Objective, Node3D Sensor);

    /// <summary>Null while no objective target is marked.</summary>
    public Step ActiveStep { get; set; }

    public override void _Ready() => MouseFilter = MouseFilterEnum.Ignore;
}
